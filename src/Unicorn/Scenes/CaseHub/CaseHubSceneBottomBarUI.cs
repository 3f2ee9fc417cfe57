/*
 * Runs a bottom bar that has two layouts: a menu with scene, evidence and log buttons, and a map
 * with training, beasts and potions buttons. The Init overload that is called picks the layout.
 * Each Init adds click handlers that play a click sound and then call the action the caller passed
 * in. It then makes button backgrounds transparent, switches between MenuUI and MapUI, sets the
 * shared continue button's label and icon, refreshes the notification badges and fades the bar in.
 * Fades choose arrays from ElementsToFade based on the previous scene and tween only alpha with
 * LeanTween. While the CaseSelect scene is current, Update polls the upgrade count every frame.
 */
using UnityEngine;
using System;
using Rennelor;
using Unicorn;
using TMPro;

namespace Unicorn.Scenes.CaseHub
{
    public class CaseHubSceneBottomBarUI : MonoBehaviour
    {
        #region Member Variables
        /// <summary>
        /// Groups fadeable elements by scene. The fade methods pick one sprite array and one label
        /// array from here based on the previous scene. Every fade also includes the hover sprites
        /// and the glows.
        /// </summary>
        [Serializable]
        public class ElementsCollection
        {
            public tk2dSprite[] CaseSelectSceneSprites;
            public tk2dSprite[] CaseHubSceneSprites;
            /// <summary>
            /// Every fade-in zeroes these, and FadeBottomBar tweens only the ones whose alpha is
            /// not zero, so a fade-in leaves them invisible.
            /// </summary>
            public tk2dSprite[] CaseSelectSceneHoverSprites;
            public tk2dSprite[] FirstFadeInSprites;
            public TextMeshPro[] CaseSelectSceneLabelTexts;
            public TextMeshPro[] CaseHubSceneLabelTexts;
            public TextMeshPro[] FirstFadeInLabelTexts;
            /// <summary>
            /// Glows are tweened to half the target alpha, so they reach 0.5 on a fade-in and 0 on
            /// a fade-out.
            /// </summary>
            public SpriteRenderer[] ProfileContinueButtonsGlows;
        }
        [SerializeField]
        [Header("Fade In_Out Elements")]
        private ElementsCollection ElementsToFade;

        [Header("Menu UI Buttons")]
        [SerializeField]
        private tk2dUIItem MenuSceneButton;
        [SerializeField]
        private tk2dUIItem MenuLogButton;
        [SerializeField]
        private tk2dUIItem MenuEvidenceButton;
        [SerializeField]
        private tk2dSprite MenuSceneSpriteBG;
        [SerializeField]
        private tk2dSprite MenuLogSpriteBG;
        [SerializeField]
        private tk2dSprite MenuEvidenceSpriteBG;
        [SerializeField]
        private tk2dSprite MenuLogIcon;
        [SerializeField]
        private tk2dSprite MenuEvidenceIcon;
        [SerializeField]
        private TextMeshPro MenuLogText;
        [SerializeField]
        private TextMeshPro MenuEvidenceText;

        [SerializeField]
        // Map UI Buttons
        [Header("Map UI Buttons")]
        private tk2dUIItem MapTrainingButton;
        [SerializeField]
        private tk2dUIItem MapBeastsButton;
        [SerializeField]
        private tk2dUIItem MapPotionsButton;
        [SerializeField]
        private tk2dSprite MapTrainingSpriteBG;
        [SerializeField]
        private tk2dSprite MapBeastsSpriteBG;
        [SerializeField]
        private tk2dSprite MapPotionsSpriteBG;

        // Notifications for all the buttons
        [Header("Notifications")]
        [SerializeField]
        private TextMeshPro ProfileNotificationsText;
        [SerializeField]
        private GameObject ProfileNotificationsGO;
        [SerializeField]
        private GameObject FirstButtonNotificationGO;
        [SerializeField]
        private TextMeshPro FirstButtonNotificationLabel;
        [SerializeField]
        private GameObject SecondButtonNotificationGO;
        [SerializeField]
        private TextMeshPro SecondButtonNotificationLabel;
        [SerializeField]
        private GameObject ThirdButtonNotificationGO;
        [SerializeField]
        private TextMeshPro ThirdButtonNotificationLabel;

        // Extra buttons which dont fit into either menu
        [Header("Other UI Buttons")]
        [SerializeField]
        private tk2dUIItem continueButton;
        [SerializeField]
        private TextMeshPro continueText;
        [SerializeField]
        private tk2dSprite continueSprite;
        [SerializeField]
        private tk2dSprite mapSprite;
        [SerializeField]
        private tk2dUIItem profileButton;
        [SerializeField]
        private tk2dSprite profileSpriteBG;
        [SerializeField]
        private GameObject[] profileHighlightingObjects;


        // Menu UI object
        [SerializeField]
        private GameObject MenuUI;
        // Map UI object
        [SerializeField]
        private GameObject MapUI;

        /// <summary>
        /// Either Init sets this to white with zero alpha. Until then it holds the default all-zero
        /// Color, so the background show and hide tweens depend on Init having run first.
        /// </summary>
        private Color _fadedOutColour;
        #endregion

        #region Unity Lifecycle Methods
        /// <summary>
        /// Runs only while CaseSelect is the current scene. When the stored previous upgrade count
        /// differs from the live count, it sets the notification flag. It never clears the flag
        /// here. It then redraws the first badge on every frame.
        /// </summary>
        void Update()
        {
            if (SceneManager.DetermineCurrentScene() == SceneManager.SceneName.CaseSelect)
            {
                if (SessionState.Instance.PreviousNumberOfAvailableUpgrades != MainController.Instance.User.UnlockableUpgradesCount())
                {
                    SessionState.Instance.ShowUpgradeNotifications = true;
                }
                UpdateUpgradesIndicator();
            }
        }
        #endregion

        #region Setup methods (setting of actions to buttons)
        /// <summary>
        /// Sets up the menu layout. Handlers are added with +=, so each further call to either Init
        /// on this instance adds another handler, and one click then runs each of them. The
        /// continue button is hidden until the tutorial case is complete. The profile button is
        /// hidden while the profile first name is empty.
        /// </summary>
        public void Init(Action onScenePressed, Action onEvidencePressed, Action onLogPressed, Action onMapPressed, Action onProfilePressed,
            int numPotionsToBrew)
        {

            if (!MainController.Instance.User.IsTutorialCaseComplete())
            {
                continueButton.gameObject.SetActive(false);
            }

            if (MainController.Instance.User.GetProfileFirstName() == string.Empty)
            {
                profileButton.gameObject.SetActive(false);
            }

            MenuSceneButton.OnClick += () => { GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click); onScenePressed(); };

            MenuEvidenceButton.OnClick += () => { GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click); onEvidencePressed(); };
            MenuLogButton.OnClick += () => { GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click); onLogPressed(); };

            // In this layout the continue button acts as the map button and calls onMapPressed.
            continueButton.OnClick += () => { GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click); onMapPressed(); };
            profileButton.OnClick += () => { GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click); onProfilePressed(); };

            // Only the scene and evidence backgrounds start transparent here. The log background
            // keeps whatever colour it already has.
            _fadedOutColour = new Color(1, 1, 1, 0);

            MenuSceneSpriteBG.color = _fadedOutColour;
            MenuEvidenceSpriteBG.color = _fadedOutColour;

            MenuUI.SetActive(true);
            MapUI.SetActive(false);

            // Shows the map label key and the map icon instead of the continue icon, so the same
            // button reads as a map button.
            continueText.gameObject.SetActive(true);
            Localisation.Localiser.LocaliseMesh(continueText, "case_hub_bottom_bar_map");
            continueSprite.gameObject.SetActive(false);
            mapSprite.gameObject.SetActive(true);

            UpdateProfileIndicator();

            // Fades in over 0.8 seconds using the arrays chosen by the previous scene.
            FadeUIIn(0.8f);
        }

        /// <summary>
        /// Sets up the map layout. Unlike the menu Init, it does not hide the continue or profile
        /// buttons based on user state. It also refreshes the potion badge, which the menu layout
        /// never does.
        /// </summary>
        public void Init(Action onTrainingPressed, Action onBeastsPressed, Action onPotionsPressed,
            Action onContinuePressed, Action onProfilePressed)
        {
            MapTrainingButton.OnClick += () =>
            {
                // The training button also calls the user stat UI's FadeSettingsIcon(false) before
                // the sound and the callback.
                MainController.Instance.GetUserStatUI().FadeSettingsIcon(false);
                GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
                onTrainingPressed();
            };
            MapBeastsButton.OnClick += () => { GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click); onBeastsPressed(); };
            MapPotionsButton.OnClick += () => { GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click); onPotionsPressed(); };
            continueButton.OnClick += () => { GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click); onContinuePressed(); };
            profileButton.OnClick += () => { GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click); onProfilePressed();  };

            // All three map backgrounds start transparent so that hover tweens can fade them in.
            _fadedOutColour = new Color(1, 1, 1, 0);
            MapTrainingSpriteBG.color = _fadedOutColour;
            MapBeastsSpriteBG.color = _fadedOutColour;
            MapPotionsSpriteBG.color = _fadedOutColour;

            MenuUI.SetActive(false);
            MapUI.SetActive(true);

            // Uses the continue label key and shows the continue icon, the reverse of the menu
            // layout.
            continueText.gameObject.SetActive(true);
            Localisation.Localiser.LocaliseMesh(continueText, "case_hub_bottom_bar_continue");
            continueSprite.gameObject.SetActive(true);
            mapSprite.gameObject.SetActive(false);

            UpdateProfileIndicator();
            UpdatePotionIndicator();

            FadeUIIn(0.8f);
        }
        #endregion

        #region Methods for updating notifications
        /// <summary>
        /// Runs mailbox expiration before reading the viewable message count. For example, a count
        /// of 3 shows the profile badge with "3", and a count of 0 hides it. The label text is left
        /// as it was when the badge is hidden.
        /// </summary>
        public void UpdateProfileIndicator()
        {
            Unicorn.Mailbox.MailboxUtils.HandleMailboxExpiration();
            int mailboxcount = MainController.Instance.User.GetViewableMessageCount();

            if (mailboxcount > 0)
            {
                ProfileNotificationsText.text = mailboxcount.ToString();
                ProfileNotificationsGO.SetActive(true);
            }
            else
            {
                ProfileNotificationsGO.SetActive(false);
            }
        }

        /// <summary>
        /// Reads the session flag instead of a count comparison. When the flag is set, it writes
        /// the current unlockable upgrade count to the first badge. The first badge is shared with
        /// SetSceneNotificationNumber, so whichever runs last decides what it shows.
        /// </summary>
        public void UpdateUpgradesIndicator()
        {
            if (SessionState.Instance.ShowUpgradeNotifications)
            {
                FirstButtonNotificationLabel.text = MainController.Instance.User.UnlockableUpgradesCount().ToString();
                FirstButtonNotificationGO.SetActive(true);
            }
            else
            {
                FirstButtonNotificationGO.SetActive(false);
            }
        }

        /// <summary>
        /// Recomputes the session flag on every call and writes the result back to SessionState.
        /// For example, previous 2 and now 3 shows "3" on the third badge, while previous 3 and now
        /// 3 hides it. A count of 0 is always hidden. The stored previous count is not updated
        /// here.
        /// </summary>
        public void UpdatePotionIndicator()
        {
            var brewablePotions = MainController.Instance.User.CountBrewablePotions();

            SessionState.Instance.ShowPotionNotifications =
                brewablePotions > SessionState.Instance.PreviousNumberOfBrewablePotions && brewablePotions > 0;

            if (SessionState.Instance.ShowPotionNotifications)
            {
                ThirdButtonNotificationLabel.text = brewablePotions.ToString();
                ThirdButtonNotificationGO.SetActive(true);
            }
            else
            {
                ThirdButtonNotificationGO.SetActive(false);
            }

        }
        #endregion

        #region UI Fading
        /// <summary>
        /// Casts a ray from the GUI camera through the screen point for 100 units. Only colliders
        /// on the "UICaseBar" layer can register a hit.
        /// </summary>
        private bool HitUICaseBar(Vector2 touchPosition)
        {
            Ray ray = MonoBehaviourSingleton<GUICamera>.Instance.GetCamera().ScreenPointToRay(touchPosition);
            return Physics.Raycast(ray, 100, (1 << LayerMask.NameToLayer("UICaseBar")));
        }

        /// <summary>
        /// Tests only the button's BoxCollider, with the same 100-unit ray from the GUI camera. A
        /// button with no BoxCollider always returns false.
        /// </summary>
        private bool HitButton(tk2dUIItem button, Vector2 touchPosition)
        {
            Collider buttonCollider = button.gameObject.GetComponent<BoxCollider>();

            if (null != buttonCollider)
            {
                RaycastHit hit = new RaycastHit();
                Ray ray = MonoBehaviourSingleton<GUICamera>.Instance.GetCamera().ScreenPointToRay(touchPosition);

                return buttonCollider.Raycast(ray, out hit, 100);
            }
            return false;
        }

        /// <summary>
        /// Zeroes the alpha of the chosen arrays, all glows and all hover sprites before tweening.
        /// This makes every fade-in start from fully transparent, whatever the current alpha is.
        /// </summary>
        private void PrepareBottomBarUIForFadeIn(tk2dSprite[] bottomBarSprites, TextMeshPro[] bottomBarLabelTexts)
        {
            foreach (var sprite in bottomBarSprites)
            {
                SetAlphaToZero(sprite);
            }

            foreach (var label in bottomBarLabelTexts)
            {
                SetAlphaToZero(label);
            }

            foreach (var glow in ElementsToFade.ProfileContinueButtonsGlows)
            {
                SetAlphaToZero(glow);
            }

            foreach(var sprite in ElementsToFade.CaseSelectSceneHoverSprites)
            {
                SetAlphaToZero(sprite);
            }
        }

        /// <summary>
        /// Keeps RGB and sets only alpha. The overloads below do the same for text and for
        /// SpriteRenderer.
        /// </summary>
        private void SetAlphaToZero(tk2dSprite sprite)
        {
            Color sColor = sprite.color;
            sprite.color = new Color(sColor.r, sColor.g, sColor.b, 0);
        }

        private void SetAlphaToZero(TextMeshPro text)
        {
            Color tColor = text.color;
            text.color = new Color(tColor.r, tColor.g, tColor.b, 0);
        }

        private void SetAlphaToZero(SpriteRenderer renderer)
        {
            Color rColor = renderer.color;
            renderer.color = new Color(rColor.r, rColor.g, rColor.b, 0);
        }

        
        /// <summary>
        /// The argument is the tween duration in seconds. For example, a previous scene of CaseHub
        /// uses the CaseHubScene arrays. Any scene other than CaseSelect or CaseHub falls to the
        /// FirstFadeIn arrays. Buttons that FadeUIOut disabled are not re-enabled here.
        /// </summary>
        public void FadeUIIn(float lenght = 0.8f)
        {
            // Find all the sprites to fade in
            tk2dSprite[] bottomBarSprites;
            TextMeshPro[] bottomBarLabelTexts;

            switch (SceneManager.GetPreviousScene())
            {
                case SceneManager.SceneName.CaseSelect:
                    bottomBarSprites = ElementsToFade.CaseSelectSceneSprites;
                    bottomBarLabelTexts = ElementsToFade.CaseSelectSceneLabelTexts;
                    break;
                case SceneManager.SceneName.CaseHub:
                    bottomBarSprites = ElementsToFade.CaseHubSceneSprites;
                    bottomBarLabelTexts = ElementsToFade.CaseHubSceneLabelTexts;
                    break;
                default:
                    bottomBarSprites = ElementsToFade.FirstFadeInSprites;
                    bottomBarLabelTexts = ElementsToFade.FirstFadeInLabelTexts;
                    break;
            }

            PrepareBottomBarUIForFadeIn(bottomBarSprites, bottomBarLabelTexts);
            FadeBottomBar(lenght, 1, bottomBarSprites, bottomBarLabelTexts);
        }

        /// <summary>
        /// Disables only the tk2dUIItem component, not the GameObject. Null references are skipped,
        /// so it is fine if one layout's buttons are not assigned.
        /// </summary>
        private void DisableButton(tk2dUIItem button)
        {
            if (button != null)
            {
                button.enabled = false;
            }
        }

        /// <summary>
        /// Disables the six menu and map buttons first, so they stop taking clicks during the fade.
        /// The continue and profile buttons stay enabled. Any previous scene other than CaseSelect
        /// or CaseHub falls back to the CaseHub arrays, not the FirstFadeIn arrays. Alpha is not
        /// zeroed first, so each element tweens from its current alpha down to 0.
        /// </summary>
        public void FadeUIOut(float lenght = 0.8f)
        {
            DisableButton(MenuLogButton);
            DisableButton(MenuSceneButton);
            DisableButton(MenuEvidenceButton);
            DisableButton(MapTrainingButton);
            DisableButton(MapBeastsButton);
            DisableButton(MapPotionsButton);

            tk2dSprite[] bottomBarSprites;
            TextMeshPro[] bottomBarLabelTexts;


            switch (SceneManager.GetPreviousScene())
            {
                case SceneManager.SceneName.CaseSelect:
                    bottomBarSprites = ElementsToFade.CaseSelectSceneSprites;
                    bottomBarLabelTexts = ElementsToFade.CaseSelectSceneLabelTexts;
                    break;
                case SceneManager.SceneName.CaseHub:
                    bottomBarSprites = ElementsToFade.CaseHubSceneSprites;
                    bottomBarLabelTexts = ElementsToFade.CaseHubSceneLabelTexts;
                    break;
                default:
                    bottomBarSprites = ElementsToFade.CaseHubSceneSprites;
                    bottomBarLabelTexts = ElementsToFade.CaseHubSceneLabelTexts;
                    break;
            }

            FadeBottomBar(lenght, 0, bottomBarSprites, bottomBarLabelTexts);
        }

        /// <summary>
        /// Tweens every sprite and label in the chosen arrays to targetAlpha. Hover sprites are
        /// tweened only when they are currently visible. Glows are tweened to half the target.
        /// </summary>
        private void FadeBottomBar(float length, float targetAlpha, tk2dSprite[] bottomBarSprites, TextMeshPro[] bottomBarLabelTexts)
        {
            foreach (var sprite in bottomBarSprites)
            {
                FadeElement(sprite, length, targetAlpha);
            }

            foreach (var label in bottomBarLabelTexts)
            {
                FadeElement(label, length, targetAlpha);
            }

            foreach (var hoverSprite in ElementsToFade.CaseSelectSceneHoverSprites)
            {
                if (hoverSprite.color.a != 0)
                {
                    FadeElement(hoverSprite, length, targetAlpha);
                }
            }

            foreach(var glow in ElementsToFade.ProfileContinueButtonsGlows)
            {
                FadeElement(glow, length, targetAlpha / 2);
            }
        }

        /// <summary>
        /// Captures the starting colour once. Each tween update keeps those RGB values and changes
        /// only alpha, so any RGB change made to the element while the tween runs is overwritten.
        /// The tween is tied to the element's GameObject.
        /// </summary>
        void FadeElement(tk2dSprite sprite, float length, float targetAlpha)
        {
            var c = sprite.color;
            LeanTween.value(sprite.gameObject, c.a, targetAlpha, length).setOnUpdate((float value) =>
            {
                sprite.color = new Color(c.r, c.g, c.b, value);
            });
        }

        void FadeElement(TextMeshPro text, float length, float targetAlpha)
        {
            var c = text.color;
            LeanTween.value(text.gameObject, c.a, targetAlpha, length).setOnUpdate((float value) =>
            {
                text.color = new Color(c.r, c.g, c.b, value);
            });
        }

        void FadeElement(SpriteRenderer renderer, float length, float targetAlpha)
        {
            var c = renderer.color;
            LeanTween.value(renderer.gameObject, c.a, targetAlpha, length).setOnUpdate((float value) =>
            {
                renderer.color = new Color(c.r, c.g, c.b, value);
            });
        }

        #endregion

        #region Menu UI Buttons
        /// <summary>
        /// Maps the primary screen to its button background and fades it out. Screen values other
        /// than these three do nothing.
        /// </summary>
        public void HideButtonBackground(CaseHubScene.PrimaryScreen primaryScreen)
        {
            switch (primaryScreen)
            {
                case CaseHubScene.PrimaryScreen.EvidenceScreen:
                    HideEvidenceButtonBackground();
                    break;
                case CaseHubScene.PrimaryScreen.LogScreen:
                    HideLogButtonBackground();
                    break;
                case CaseHubScene.PrimaryScreen.SceneScreen:
                    HideSceneButtonBackground();
                    break;
            }
        }

        public void ShowButtonBackGround(CaseHubScene.PrimaryScreen primaryScreen)
        {
            switch (primaryScreen)
            {
                case CaseHubScene.PrimaryScreen.EvidenceScreen:
                    ShowEvidenceButtonBackground();
                    break;
                case CaseHubScene.PrimaryScreen.LogScreen:
                    ShowLogButtonBackground();
                    break;
                case CaseHubScene.PrimaryScreen.SceneScreen:
                    ShowSceneButtonBackground();
                    break;
            }
        }

        /// <summary>
        /// Sets the log and evidence icons and labels to 0.6 alpha when inactive and 1.0 when
        /// active, keeping their RGB. It then enables or disables both buttons' tk2dUIItem
        /// components. The backgrounds are left unchanged.
        /// </summary>
        public void SetLogAndEvidenceButtonsActive(bool isActive)
        {
            float value = !isActive
                ? 0.6f
                : 1.0f;

            MenuLogIcon.color = new Color(MenuLogIcon.color.r, MenuLogIcon.color.g, MenuLogIcon.color.b, value);
            MenuEvidenceIcon.color = new Color(MenuEvidenceIcon.color.r, MenuEvidenceIcon.color.g, MenuEvidenceIcon.color.b, value);
            MenuLogText.color = new Color(MenuLogText.color.r, MenuLogText.color.g, MenuLogText.color.b, value);
            MenuEvidenceText.color = new Color(MenuEvidenceText.color.r, MenuEvidenceText.color.g, MenuEvidenceText.color.b, value);

            MenuLogButton.enabled = isActive;
            MenuEvidenceButton.enabled = isActive;
        }

        /// <summary>
        /// Uses the same 0.6 or 1.0 alpha on the profile background. It also shows or hides each
        /// highlighting object, skipping null entries in the array.
        /// </summary>
        public void SetProfileButtonActive(bool isActive)
        {
            float value = !isActive
                ? 0.6f
                : 1.0f;

            profileSpriteBG.color = new Color(profileSpriteBG.color.r, profileSpriteBG.color.g, profileSpriteBG.color.b, value);

            profileButton.enabled = isActive;

            foreach (var go in profileHighlightingObjects)
            {
                if (go != null)
                {
                    go.SetActive(isActive);
                }
            }
        }

        /// <summary>
        /// Shows the number on the first badge when it is above zero and hides the badge otherwise.
        /// The upgrades indicator uses the same badge.
        /// </summary>
        public void SetSceneNotificationNumber(int newSceneNumber)
        {
            if (newSceneNumber>0)
            {
                FirstButtonNotificationGO.SetActive(true);
                FirstButtonNotificationLabel.text = newSceneNumber.ToString();
            }
            else
            {
                FirstButtonNotificationGO.SetActive(false);
            }
        }

        /// <summary>
        /// Drives the second badge with the same rule: a number above zero is shown, and zero or
        /// less hides the badge.
        /// </summary>
        public void SetEvidenceNotificationNumber(int newEvidenceNumber)
        {
            if (newEvidenceNumber > 0)
            {
                SecondButtonNotificationGO.SetActive(true);
                SecondButtonNotificationLabel.text = newEvidenceNumber.ToString();
            }
            else
            {
                SecondButtonNotificationGO.SetActive(false);
            }
        }

        /// <summary>
        /// Animates only when the background is exactly transparent, so calling it while the
        /// background is visible does nothing. The log and evidence versions below have no such
        /// check and always restart from transparent.
        /// </summary>
        public void ShowSceneButtonBackground()
        {
            // Check to see if element is already shown
            if (MenuSceneSpriteBG.color.a != 0)
            {
                return;
            }

            // Animate the hover element fading in
            LeanTween.value(MenuSceneSpriteBG.gameObject, _fadedOutColour, Color.white, 0.5f).onUpdateColor = (Color currentColour) =>
            {
                MenuSceneSpriteBG.color = currentColour;
            };
        }

        /// <summary>
        /// Always starts from opaque white whatever the current colour is, then fades to
        /// transparent white over 0.5 seconds.
        /// </summary>
        public void HideSceneButtonBackground()
        {
            // Animate the hover element fading out
            LeanTween.value(MenuSceneSpriteBG.gameObject, Color.white, _fadedOutColour, 0.5f).onUpdateColor = (Color currentColour) =>
            {
                MenuSceneSpriteBG.color = currentColour;
            };
        }

        public void ShowLogButtonBackground()
        {
            // Animate the hover element fading in
            LeanTween.value(MenuLogSpriteBG.gameObject, _fadedOutColour, Color.white, 0.5f).onUpdateColor = (Color currentColour) =>
            {
                MenuLogSpriteBG.color = currentColour;
            };
        }

        public void HideLogButtonBackground()
        {
            // Animate the hover element fading out
            LeanTween.value(MenuLogSpriteBG.gameObject, Color.white, _fadedOutColour, 0.5f).onUpdateColor = (Color currentColour) =>
            {
                MenuLogSpriteBG.color = currentColour;
            };
        }

        public void ShowEvidenceButtonBackground()
        {
            // Animate the hover element fading in
            LeanTween.value(MenuEvidenceSpriteBG.gameObject, _fadedOutColour, Color.white, 0.5f).onUpdateColor = (Color currentColour) =>
            {
                MenuEvidenceSpriteBG.color = currentColour;
            };
        }

        public void HideEvidenceButtonBackground()
        {
            // Animate the hover element fading out
            LeanTween.value(MenuEvidenceSpriteBG.gameObject, Color.white, _fadedOutColour, 0.5f).onUpdateColor = (Color currentColour) =>
            {
                MenuEvidenceSpriteBG.color = currentColour;
            };
        }
        #endregion
    }
}
