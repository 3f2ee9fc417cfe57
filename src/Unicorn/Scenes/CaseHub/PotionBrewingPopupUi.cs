/*
 * Runs a potion-brewing popup. The static Instantiate loads the prefab hidden at a chosen depth,
 * and Init wires the caller's callbacks and fills one row per potion, building the rows on the
 * first call only and reusing them afterwards. A row press goes through HandlePotionButtonPressed,
 * which either brews, offers the store, or reports an unlock level. Brewing switches off tk2d
 * input for the whole game, ghosts the other rows and plays the chosen row's animation; the
 * completion callback restores everything and reports the potion. Back fades the background and
 * calls the caller's onBack; HideUI itself never deactivates the popup.
 */
namespace Unicorn.Scenes.CaseHub
{
    using CMS;
    using Localisation;
    using Rennelor;
    using Store;
    using Rennelor.Tools.Extensions;
    using UnityEngine;
    using System;

    public class PotionBrewingPopupUi : MonoBehaviour
    {

        [SerializeField] private tk2dUIItem BackButton;
        [SerializeField] private PotionBrewingPotionUi PotionRowPrefab;
        /// <summary>
        /// Added to the y position for each successive row: with the prefab at y 100 and an offset
        /// of -50, rows sit at 100, 50, 0 and so on.
        /// </summary>
        [SerializeField] private float PotionRowOffset;

        private PotionInfo[] _potions;
        /// <summary>
        /// Created once in InitialSetup, one per allowed potion id, and matched to _potions by
        /// index.
        /// </summary>
        private PotionBrewingPotionUi[] _potionUis;

        /// <summary>
        /// Created on the first Init, placed 3 units further along z than the popup, and reused by
        /// later calls.
        /// </summary>
        private AbstractBackground _abstractBackground;

        public struct IngredientInfo
        {
            public PotionIngredient Ingredient;
            public int Count;

            public IngredientInfo(PotionIngredient ingredient, int count)
            {
                this.Ingredient = ingredient;
                this.Count = count;
            }
        }


        public struct PotionInfo
        {
            public bool HasReceipe;
            public Potion Potion;
            public int Count;
            public IngredientInfo[] Ingredients;

            public PotionInfo(bool hasReceipe, Potion potion, int count, IngredientInfo[] ingredients)
            {
                this.HasReceipe = hasReceipe;
                this.Potion = potion;
                this.Count = count;
                this.Ingredients = ingredients;
            }
        }


        /// <summary>
        /// Internal wrapper around the back action, kept so the same delegate can be unsubscribed
        /// from BackButton; _onBackPassedIn is the caller's action it ends with.
        /// </summary>
        private Action _onBack;
        private Action _onBackPassedIn;
        private Action _onBrewingStarted;
        private Action<Potion> _onPotionBrewed;
        private Action<int> _onPotionGetPressed;

        private SkillTreeUI _skillTreeUI;

        /// <summary>
        /// Removes the wrapper so the button holds no delegate into a destroyed popup.
        /// </summary>
        private void OnDestroy()
        {
            if (_onBack != null)
            {
                BackButton.OnClick -= _onBack;
            }
        }

        /// <summary>
        /// Turns tk2d input back on in case the popup is disabled mid-brew, while input is still
        /// switched off; the settings icon is reactivated only in the CaseSelect scene.
        /// </summary>
        void OnDisable() {
            if (SceneManager.DetermineCurrentScene() == SceneManager.SceneName.CaseSelect) {
                MainController.Instance.GetUserStatUI().SetSettingsIconActive(true);
            }
            tk2dUIManager.Instance.enabled = true;
        }
        
        public void Init(PotionInfo[] potions, System.Action onBack, Action onBrewingStarted, Action<Potion> onPotionBrewed, Action<int> onPotionGetPressed, bool fadeInBackground, Action updatePotionNotifications = null)
        {
            // Hides the settings icon while the popup is open; OnDisable brings it back.
            MainController.Instance.GetUserStatUI().FadeSettingsIcon(false); 
            if (_abstractBackground == null)
            {
                _abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(transform.position.z + 3);
            }
            if (fadeInBackground)
            {
                _abstractBackground.FadeInAbstractBackground(0.5f);
            }

            // Rows are built lazily, so RefreshPotionUIs does nothing before the first Init.
            if (_potionUis == null)
            {
                InitialSetup();
            }

            _potions = potions;

            // Drops the previous wrapper so repeated Init calls don't stack back handlers.
            if (_onBack != null)
            {
                BackButton.OnClick -= _onBack;
            }
			if (updatePotionNotifications != null) {
				updatePotionNotifications ();
			}
            _onBackPassedIn = onBack;

            _onBack = () =>
            {
                HideUI();

                GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
            };
            BackButton.OnClick += _onBack;

            // HandlePotionBrewed clears this after calling it, so it fires at most once per Init.
            _onBrewingStarted = onBrewingStarted;
            _onPotionBrewed = onPotionBrewed;
            _onPotionGetPressed = onPotionGetPressed;

            // Entry i of potions goes to row i, so potions should not have more entries than there
            // are rows.
            for (int i = 0; i < _potions.Length; i++)
            {
                _potionUis[i].Init(_potions[i], HandlePotionButtonPressed);
            }
        }

        /// <summary>
        /// Clones the prefab row under a new "Potions" object that is its sibling, then hides the
        /// prefab, which only serves as a template.
        /// </summary>
        private void InitialSetup()
        {
            int numPotions = Potion.kAllowedPotionIds.Length;

            _potionUis = new PotionBrewingPotionUi[numPotions];

            GameObject potions = new GameObject("Potions");
            potions.transform.SetParent(PotionRowPrefab.transform.parent, false);

            float currentYPos = PotionRowPrefab.transform.localPosition.y;
            for (int i = 0; i < numPotions; i++)
            {
                _potionUis[i] = Instantiate(PotionRowPrefab);
                _potionUis[i].transform.SetParent(potions.transform, false);
                _potionUis[i].transform.localPosition = _potionUis[i].transform.localPosition.WithY(currentYPos);
                currentYPos += PotionRowOffset;
            }
            
            PotionRowPrefab.gameObject.SetActive(false);
        }

        /// <summary>
        /// With a recipe and enough ingredients, brews at once. With a recipe but no means to brew,
        /// shows a prompt whose store option opens the potion section and hides this popup. With no
        /// recipe, reports the required unlock level, only when the user is at that level and a
        /// callback exists.
        /// </summary>
        private void HandlePotionButtonPressed(Potion potion)
        {
            if (MainController.Instance.User.HasPotionReceipe(potion))
            {
                if (MainController.Instance.User.CanUserBrewThisPotion(potion.Id))
                {
                    HandlePotionBrewed(potion);
                }
                else
                {
                    MainController.Instance.PopupController.Game.ShowPrompt(
                        Localiser.Localise("potion_brewing_cannot_brew_potion"),
                        Localiser.Localise("potion_brewing_store_or_close"),
                        Localiser.Localise("potion_brewing_go_to_store"), () =>
                        {
                            StoreManager storeManager = MainController.Instance.StoreManager;
                            // The current Android back action is captured before opening the store
                            // and handed to it.
                            var backButtonAction = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
                            storeManager.Open(StoreManager.Sections.Potions, null, -10, null, null,
                                backButtonAction);
                            HideUI();
                        },
                        Localiser.Localise("potion_brewing_close"),
                        () => { MainController.Instance.PopupController.Game.HidePrompt(); }
                    );
                }
            }
            else
            {
                if (MainController.Instance.User.AtLevelRequiredForPotionUnlock(potion.Id) && _onPotionGetPressed != null)
                {
                    _onPotionGetPressed(MainController.Instance.User.GetLevelRequiredForPotionUnlock(potion.Id));
                }
            }
        }

        /// <summary>
        /// Disables every row and ghosts all but the one whose PotionDef equals the brewed potion,
        /// then brews that row.
        /// </summary>
        void HandlePotionBrewed(Potion potion) {
            if (_onBrewingStarted != null)
            {
                _onBrewingStarted();
                _onBrewingStarted = null;
            }

            // Blocks all tk2d input during the animation; the completion callback re-enables it.
            tk2dUIManager.Instance.enabled = false;

            PotionBrewingPotionUi brewedPotionUi = null;

            for (int i = 0; i < _potionUis.Length; i++)
            {
                PotionBrewingPotionUi potionUi = _potionUis[i];
                potionUi.ButtonEnabled = false;

                if (potionUi.PotionDef == potion)
                {
                    brewedPotionUi = potionUi;
                }
                else
                {
                    potionUi.GhostPotionAndIngredients();
                }
            }
            GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);

            // The brewed row is activated if it is hidden, so its animation can play.
            if (!brewedPotionUi.gameObject.activeInHierarchy)
            {
                brewedPotionUi.gameObject.SetActive(true);
            }

            // Runs after the animation: grants the potion, restores and un-ghosts all rows,
            // reports the potion, and reopens input last.
            brewedPotionUi.StartBrewingAnimation(() =>
            {
                brewedPotionUi.Gain();

                SetAllButtonsEnabled(true);

                for (int i = 0; i < _potionUis.Length; i++)
                {
                    PotionBrewingPotionUi potionUi = _potionUis[i];
                    potionUi.UnGhostPotionAndIngredients();
                }

                if (_onPotionBrewed != null)
                {
                    _onPotionBrewed(potion);
                }

                tk2dUIManager.Instance.enabled = true;
            });
        }

        private void SetAllButtonsEnabled(bool enabled)
        {
            for (int i = 0; i < _potionUis.Length; i++)
            {
                _potionUis[i].ButtonEnabled = enabled;
            }
        }

        /// <summary>
        /// Updates each row's look from the entry at the same index; newPotionInfos must hold at
        /// least one entry per row.
        /// </summary>
        public void RefreshPotionUIs(PotionInfo[] newPotionInfos)
        {
            if (_potionUis != null)
            {
                for (int i = 0; i < _potionUis.Length; i++)
                {
                    _potionUis[i].RefreshPotionAppearance(newPotionInfos[i]);
                }
            }
        }

        /// <summary>
        /// Returns the popup inactive; the caller must activate it and call Init before use.
        /// </summary>
        public static PotionBrewingPopupUi Instantiate(float zDepth)
        {
            GameObject uiPrefab = Instantiate(Resources.Load("UI/PotionBrewing/UI_1920x1080")) as GameObject;
            uiPrefab.transform.position = uiPrefab.transform.position.WithZ(zDepth);

            PotionBrewingPopupUi potionBrewing = uiPrefab.GetComponent<PotionBrewingPopupUi>();
            potionBrewing.name = "PotionBrewing";

            uiPrefab.SetActive(false);

            return potionBrewing;
        }


        /// <summary>
        /// Fades the background out over 0.5 seconds, then hands control to the caller's onBack,
        /// which is left to close or deactivate the popup.
        /// </summary>
        public void HideUI()
        {

            if (_abstractBackground != null)
            {
                _abstractBackground.FadeOutAbstractBackground(0.5f);
            }

            if (_onBackPassedIn != null)
            {
                _onBackPassedIn();
            }
        }


    }
}
