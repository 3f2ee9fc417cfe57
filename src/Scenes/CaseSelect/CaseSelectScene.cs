/*
 * Runs the case selection screen. Init starts at most one tutorial controller for the current
 * tutorial id. It then builds the map, skill tree, beast files panel, potion popup and bottom bar
 * from Resources prefabs. Tutorial controllers receive this scene and can store one-shot hooks
 * through the public Setup…Tutorial methods, which Init and the click handlers read later. Picking
 * a case goes HandleCaseSelected, then a permission request and download prompt when assets are
 * missing, then LoadCaseHub, which either opens the Profile scene or plays the exit animation and
 * loads CaseHub. Daily and monthly bonus popups wait in coroutines until the loading screen is
 * gone and no level-up popup exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rennelor;
using CMS;
using Unicorn;
using UnityEngine;
using Unicorn.Scenes.CaseHub;
using Rennelor.Tools.Extensions;
using Tutorial;
using Localisation;
using Unicorn.Gateway.Api.Dto;
using Unicorn.UI;
using Galsatix.UI;

namespace Scenes.CaseSelect
{
    public class CaseSelectScene : SceneController 
    {
        /// <summary>
        /// Z positions for created UI. The potion popup shares the overlay depth, while the
        /// level-up and daily reward popups sit at the most negative values, -15 and -16.25.
        /// </summary>
        const float kZForeground = -3f;
        const float kOverlay = -6f;
        const float kPotionBrewing = kOverlay;
        const float kLevelUpPopup = -15f;
        const float kDailyRewardPopup = -16.25f;

        [SerializeField] GameObject ExitAnimation;
        [SerializeField] ConfidentialUI ConfidentialUI;

        /// <summary>
        /// Caches the ValidateCase result per case id so the bundle checks run once per id. Init
        /// clears it, so every load of this scene re-checks.
        /// </summary>
        Dictionary<string, bool> _caseValidated = new Dictionary<string, bool>();

        PaperFade _paperFade;
        CaseSelectSceneUI _caseSelectSceneUI;
        SkillTreeUI _skillTreeUI;
        CaseHubSceneBottomBarUI _bottomBarUI;
        PotionBrewingPopupUi _potionBrewingPopup;
        BeastFilesPanel _beastFilesUI;
        DailyBonusUI _dailyBonusUI;
        /// <summary>
        /// Stats bar z captured in Init. ShowTrainingSceneUI moves the bar to -14, and
        /// CloseSkillTree or a store close moves it back to this value.
        /// </summary>
        float _userStatOriginalZDepth;
        /// <summary>
        /// Starts false. The first call of the skill tree's last Init callback only sets it, and
        /// later calls reset the upgrade notification state.
        /// </summary>
        bool _showSkillTree;
        GameObject _paperSprite;
        /// <summary>
        /// Stays non-null while the level-up popup exists, which blocks bonus popups in
        /// CanShowBonusScreen. Unity's == null also reports true once the object is destroyed.
        /// </summary>
        GameObject _levelUpPopupGO;

        MonthlyBonusController _monthlyBonus;

        /// <summary>
        /// Hooks a tutorial controller can store through the Setup…Tutorial methods. Some are
        /// cleared after their first use and others fire on every matching action.
        /// </summary>
        Action _onSetupComplete;
        Action _onCaseClicked;
        Action _onUpgradeClicked;
        Action _onSkillClicked;
        Action _onSkillPurchased;
        Action _onPotionsDisplayed;
        Action _onBrewStarted;

        protected override void Awake()
        {
            base.Awake();

            // Registers OnStoreClick on the persistent stats UI, and OnDestroy unregisters it, so
            // a store opened after this scene is gone does not reach it.
            MainController.Instance.GetUserStatUI().RegisterForStoreOpen(OnStoreClick);
            GetNextBonusMessage();
            _monthlyBonus = new MonthlyBonusController();
            _paperFade = ExitAnimation.GetComponentInChildren<PaperFade>(true);
        }

        protected void OnDestroy()
        {
            if (MainController.Instance != null
                && MainController.Instance.GetUserStatUI() != null)
            {
                MainController.Instance.GetUserStatUI().FadeSettingsIcon(false);
                MainController.Instance.GetUserStatUI().UnRegisterForStoreOpen(OnStoreClick);
                // Undoes any store-close registration that OnStoreClick made while the skill tree
                // was open.
                MainController.Instance.StoreManager.UnregisterForOnClose(ReturnStatsBarToOriginalZDepth);
            }
        }

        protected override void Init()
        {
            base.Init();
            // Drops cached validation results from the last visit, so bundles downloaded since
            // then count as available.
            _caseValidated.Clear();

            var tutorial = TutorialUtils.GetCurrentTutorial(MainController.Instance.CMSData.TutorialData,
                SceneManager.SceneName.CaseSelect, MainController.Instance.User, MainController.Instance.CaseManager.GetCurrentCase());

            var newCaseTutorial = false;
            MainController.Instance.GetUserStatUI().EnableInput();
            MusicPlayer.Instance.PlayMusic(MusicPlayer.MusicType.BrowsingMenus, 0.5f);

            // At most one tutorial branch runs, picked by id. Each branch creates the controller
            // prefab named by the tutorial data and passes this scene to it, which is how the
            // Setup…Tutorial hooks get set before the checks further down.
            if (tutorial != null)
            {
                if (tutorial.Id == "in_app_privacy_messages")
                {
                    var tutorialController = (GameObject)Instantiate(Resources.Load("Controllers/" + tutorial.ControllerPrefab));
                    var openingMessagesController = tutorialController.GetComponent<OpeningMessagesController>();
                    openingMessagesController.Init(tutorial);
                    openingMessagesController.SetupCustomCallbacks(this);
                }
                else if (tutorial.Id == "case_select" && MainController.Instance.User.GetProfileFirstName() == string.Empty)
                {
                    var tutorialController = (GameObject)Instantiate(Resources.Load("Controllers/" + tutorial.ControllerPrefab));
                    var caseSelectController = tutorialController.GetComponent<CaseSelectTutorialController>();
                    caseSelectController.Init(tutorial);
                    caseSelectController.SetupCustomCallbacks(this);
                    newCaseTutorial = true;
                }
                else if (tutorial.Id == "upgrades")
                {
                    var tutorialController = (GameObject)Instantiate(Resources.Load("Controllers/" + tutorial.ControllerPrefab));
                    var upgradesController = tutorialController.GetComponent<CaseSelectUpgradeTutorial>();
                    upgradesController.Init(tutorial);
                    // For example, a level 3 user gets autoSelectFirst true and a level 2 user
                    // gets false.
                    var autoSelectFirst = MainController.Instance.User.GetLevel() >= 3; 
                    upgradesController.SetupCustomCallbacks(this, autoSelectFirst);
                }
                else if (tutorial.Id == "potions")
                {
                    // Without the ability to brew this potion, no controller is created and the
                    // tutorial does nothing on this visit.
                    if(MainController.Instance.User.CanUserBrewThisPotion("wit_sharpening"))
                    {
                        var wit_sharpening_tutorial = (GameObject)Instantiate(Resources.Load("Controllers/" + tutorial.ControllerPrefab));
                        var potionController = wit_sharpening_tutorial.GetComponent<PotionsTutorialController>();

                        potionController.Init(tutorial);
                        potionController.SetupCustomCallbacks(this);
                    }
                }
            }

            // The level-up popup only appears when no tutorial is active, so a pending level-up
            // waits for a visit without a tutorial.
            if (MainController.Instance.User.HasPlayerLevelUp() && tutorial == null)
            {
                _levelUpPopupGO = (GameObject)Instantiate(Resources.Load("UI/LevelUp_Popup/UI_1920x1080"));
                _levelUpPopupGO.name = "LevelUpPopup";
                _levelUpPopupGO.transform.SetPositionZ(kLevelUpPopup);
                var levelUpPopup = _levelUpPopupGO.GetComponent<LevelUpPopupUi>();
                levelUpPopup.Init(null);
                MainController.Instance.User.LevelUserUp();
                MainController.Instance.GetUserStatUI().ForceUpdateEnergy();
            }

            ExitAnimation.SetActive(false);

            var bg = MainController.Instance.BackgroundController.CreateCaseHubBackgroundAtDepth(5);

            _paperSprite = bg.GetPaperSprite();
            _paperSprite.SetActive(false);

            var caseSelectUIGameObject = (GameObject)Instantiate(Resources.Load("UI/CaseSelect/UI_1920x1080"));
            _caseSelectSceneUI = caseSelectUIGameObject.GetComponent<CaseSelectSceneUI>();

            var skillTreeUIGameObject = (GameObject)Instantiate(Resources.Load("UI/SkillTree/UI_1920x1080"));
            skillTreeUIGameObject.name = "Training Screen";
            skillTreeUIGameObject.transform.SetPositionZ(-7.5f);
            skillTreeUIGameObject.transform.localScale = new Vector3(1f, 1f, 0.5f);
            _skillTreeUI = skillTreeUIGameObject.GetComponent<SkillTreeUI>();

            var beastFilesUIGameObject = (GameObject)Instantiate(Resources.Load("UI/Journal_CaseList/UI_1920x1080"));
            beastFilesUIGameObject.name = "Beast Files";
            beastFilesUIGameObject.SetActive(false);
            _beastFilesUI = beastFilesUIGameObject.GetComponent<BeastFilesPanel>();

            MainController.Instance.GetUserStatUI().SetActive(true);
            _userStatOriginalZDepth = MainController.Instance.GetUserStatUI().transform.position.z;

            // Sorts map sections by ascending OrderIndex. For indices 3 and 1 the comparer returns
            // 2, so the section with index 1 comes first.
            var mapSections = new List<CMS.MapSection>(MainController.Instance.CMSData.MapSectionsData.Values);
            mapSections.Sort((a, b) => a.OrderIndex - b.OrderIndex);

            // The last argument is true for the case_select tutorial even when the first-name
            // check above kept its controller from being created.
            _caseSelectSceneUI.Init(MainController.Instance.CMSData.CaseSettings.CaseSequence, mapSections.ToArray(), ValidateCase, HandleCaseSelected, newCaseTutorial, (tutorial != null && tutorial.Id == "case_select"));

            SetupPotionBrewingPopup();
            SetupBottomUI();

            // Copied into a local once here. The purchase lambda captures this value, while
            // _onSkillPurchased itself is read when the lambda runs.
            var tutorialPurchase = false;
            if (_onSkillPurchased != null) 
                tutorialPurchase = true;

            _skillTreeUI.Init(MainController.Instance.CMSData.SkillTreeData["skill_tree"].SkillTreeArray, TrainingManager.OnUpgradeSelected,
                () => { TrainingManager.OnUpgradePurchaseSelected(_skillTreeUI, false, tutorialPurchase, _onSkillPurchased) ; }, CloseSkillTree, true,
                delegate()
                {
                    if (_showSkillTree)
                    {
                        SessionState.Instance.ShowUpgradeNotifications = false;
                        SessionState.Instance.PreviousNumberOfAvailableUpgrades = MainController.Instance.User.UnlockableUpgradesCount();
                    }
                    else
                    {
                        _showSkillTree = true;
                    }
                });

            if (_onSkillClicked != null) 
                _skillTreeUI.AddCallbacksForTutorial(_onSkillClicked);

            // These callbacks live on SessionState beyond this scene. ReturnToStartScreen clears
            // them before restarting.
            SessionState.Instance.OnDialogueFinished = delegate ()
            {
                MainController.Instance.CaseManager.ProgressCaseElement();
            };

            SessionState.Instance.OnDialogueInterrupted = delegate ()
            {
                SceneManager.LoadScene(SceneManager.SceneName.CaseSelect);
            };

            // Runs the tutorial's setup hook once, after all UI exists, then clears it so a later
            // Init does not repeat it.
            if (_onSetupComplete != null)
            {
                _onSetupComplete.Invoke();
                _onSetupComplete = null;
            }

            // The Android back button defaults to restarting the game. Panels opened below swap it
            // temporarily and restore it when they close.
            MainController.Instance.AndroidBackButton.SetBackButton(ReturnToStartScreen);
            SessionState.Instance.GoStraightToBeastQuests = false;

            // Asks for a rating only when not arriving from Intro, the CMS setting allows it, and
            // a case was just finished.
            if (SceneManager.GetPreviousScene() != SceneManager.SceneName.Intro)
            {
                var canShowRatingsDialog = MainController.Instance.CMSData.RateAppSettings.TriggerAfterCaseCompletion && SessionState.Instance.JustFinishedCase;
                if (canShowRatingsDialog)
                    MainController.Instance.RateAppController.ShowRatingsAppIfAppropriate();
            }

            MainController.Instance.GetUserStatUI().SetSettingsIconActive(true);
            ShowDailyBonusIfNeeded();
            StartCoroutine(DelayMonthlyBonusUntilLoadComplete());
        }

        /// <summary>
        /// Called by the new-case tutorial. The case-click hook is never cleared, so it fires on
        /// every case selection.
        /// </summary>
        public void SetupNewCaseTutorial(Action onSetupComplete, Action onCaseClicked)
        {
            _onSetupComplete = onSetupComplete;
            _onCaseClicked = onCaseClicked;
        }

        /// <summary>
        /// Called by the upgrades tutorial. _onUpgradeClicked is cleared after one use, while
        /// _onSkillPurchased also switches the purchase call into tutorial mode during Init.
        /// </summary>
        public void SetupUpgradesTutorial(Action onSetupComplete, Action onUpgradeClicked, Action onSkillClicked, Action onSkillPurchased)
        {
            _onSetupComplete = onSetupComplete;
            _onUpgradeClicked = onUpgradeClicked;
            _onSkillClicked = onSkillClicked;
            _onSkillPurchased = onSkillPurchased;
        }

        /// <summary>
        /// Called by the potions tutorial. The display hook fires once, and the brew hook is passed
        /// to the potion popup on each open.
        /// </summary>
        public void SetupPotionsTutorial(Action onSetupComplete, Action onPotionsDisplayed, Action onBrewClicked)
        {
            _onSetupComplete = onSetupComplete;
            _onPotionsDisplayed = onPotionsDisplayed;
            _onBrewStarted = onBrewClicked;
        }

        /// <summary>
        /// Only the displayed soft currency changes here, and only after the trail effect finishes.
        /// For 100 coins held and noCoins 50, the bar shows 150. The first skill node is selected
        /// right away without waiting for the trail.
        /// </summary>
        public void GiftCoinsAndAutoSelectFirstSkill(int noCoins)
        {
            var userCurrencyUi = MainController.Instance.GetUserStatUI();
            MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.SoftCurrency,
                Vector3.right, userCurrencyUi.SoftCurrencyEffectPoint, 1, () =>
                {
                    userCurrencyUi.FakeSoftCurrencyValue(MainController.Instance.User.GetSoftCurrency() + noCoins);
                });

            _skillTreeUI.AutoSelectFirstNodeTutorial();
        }

        /// <summary>
        /// Acts as if the player picked the first case in the CMS sequence, taking the normal
        /// download and load path.
        /// </summary>
        public void EndTutorial1()
        {
            HandleCaseSelected(MainController.Instance.CMSData.CaseSettings.CaseSequence[0]);
        }

        /// <summary>
        /// Skill tree close path used by the tree's own close callback. It restores the stats bar
        /// depth that ShowTrainingSceneUI changed.
        /// </summary>
        void CloseSkillTree()
        {
            ReturnStatsBarToOriginalZDepth();
            HideSkillTree();
        }

        /// <summary>
        /// Rebuilds the potion popup from current user data whenever the tree is hidden, then fades
        /// the tree out.
        /// </summary>
        void HideSkillTree()
        {
            _potionBrewingPopup.RefreshPotionUIs(MainController.Instance.User.GetPotionInfos());
            _skillTreeUI.HideSkillTreeWithBGFade();
        }

        public void ReturnStatsBarToOriginalZDepth()
        {
            var userStatTransform = MainController.Instance.GetUserStatUI().transform;
            userStatTransform.position = userStatTransform.position.WithZ(_userStatOriginalZDepth);
        }

        /// <summary>
        /// Shared by map clicks, the last-open-case button, beast quests and the tutorial end.
        /// Cached cases load at once; others need storage permission and then the download prompt.
        /// </summary>
        void HandleCaseSelected(Case caseData)
        {
            var isTutorial = false;
            if (_onCaseClicked != null)
            {
                _onCaseClicked.Invoke();
                isTutorial = true;
            }

            // When assets are missing and permission is denied, only the flag is updated and the
            // player stays on the map.
            if (caseData.AllAssetsCached())
            {
                LoadCaseHub(caseData);
            }
            else
            {
                if(!MainController.Instance.HasExternalStoragePermission)
                {
                    Action onPermissionRequestApproved = () =>
                    {
                        MainController.Instance.HasExternalStoragePermission = true;
                        ShowCaseAssetDownloadPopup(caseData, isTutorial);
                    };

                    Action onPermissionRequestDenied = () =>
                    {
                        MainController.Instance.HasExternalStoragePermission = false;
                    };

                    RequestExternalStoragePermissionsFlow.RequestPermission("permissions_external_case_assets_msg",
                        onPermissionRequestApproved, onPermissionRequestDenied, true);

                }
                else
                {
                    ShowCaseAssetDownloadPopup(caseData, isTutorial);
                }
            }
                
            // Plays on every selection, including when a permission request or prompt is still
            // pending.
            GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
        }

        /// <summary>
        /// Uses the update wording when the user has finished any element of this case and the
        /// first-download wording otherwise. Confirm downloads and then loads the hub.
        /// </summary>
        void ShowCaseAssetDownloadPopup(Case caseData, bool isTutorial)
        {
            var playedBeforeTitle = "wifi_recommended_title";
            var playedBeforeMessage = "wifi_recommended_case_text";

            bool playedBefore = MainController.Instance.User.AreAnyCaseElementsComplete(caseData);

            if (playedBefore)
            {
                playedBeforeTitle = "wifi_recommended_update_title";
                playedBeforeMessage = "wifi_recommended_case_update_text";
            }

            MainController.Instance.PopupController.Game.ShowPrompt(Localiser.Localise(playedBeforeTitle),
                Localiser.Localise(playedBeforeMessage),
                Localiser.Localise("button_confirm"),
                delegate ()
                {
                    // The download component is attached to this scene's object and loads the hub
                    // when it completes.
                    gameObject.AddComponent<CaseAssetDownload>().Init(caseData, delegate ()
                    {
                        LoadCaseHub(caseData);
                    });
                },
                Localiser.Localise("button_cancel"),
                delegate ()
                {
                    // Cancelling during a tutorial shows the current tutorial step again so the
                    // tutorial does not stall.
                    if(isTutorial)
                    {
                        TutorialView.Instance.ReshowCurrentTutorialElement(false, true);
                    }
                });
        }

        /// <summary>
        /// Unregisters the case buttons first so a second click cannot start another load while
        /// this one runs.
        /// </summary>
        void LoadCaseHub(Case caseData)
        {
            _caseSelectSceneUI.UnregisterCaseButtonsOnSelection();

            var cases = MainController.Instance.CMSData.CaseSettings.CaseSequence;

            // The length check prevents an out-of-range read on a one-case sequence. Picking the
            // second case without an identity set sends the player to Profile, with the flag false
            // to mark that it was not opened by the profile button.
            if(cases.Length > 1 && caseData.Id == cases[1].Id 
                && !MainController.Instance.User.IsIdentitySet())
            {
                SessionState.Instance.WasProfileSetupFromProfileButton = false;
                SceneManager.LoadScene(SceneManager.SceneName.Profile);
            }
            else 
            {
                // The exit animation and CaseHub load only run when CaseManager.Init returns
                // false. On true, nothing more happens here.
                bool caseInProgress = MainController.Instance.CaseManager.Init(caseData);

                if (!caseInProgress)
                {
                    StartCoroutine(PlayExitAnimationAndLoadCaseHub(caseData));
                }
            }
        }

        /// <summary>
        /// A case is valid when every dependency bundle is in StreamingAssets or cached. The first
        /// missing bundle ends the loop, and an empty dependency list counts as valid.
        /// </summary>
        bool ValidateCase(Case caseDef)
        {
            if (!_caseValidated.ContainsKey(caseDef.Id))
            {
                var valid = true;
                var caseAssetBundleDependencies = caseDef.DetermineCaseAssetBundleDependencies();

                for (int i = 0, len = caseAssetBundleDependencies.Count; i < len; i++)
                {
                    if (!caseAssetBundleDependencies[i].IsBundleInStreamingAssets() && !caseAssetBundleDependencies[i].IsBundleCached())
                    {
                        valid = false;
                        break;
                    }
                }

                _caseValidated[caseDef.Id] = valid;
            }

            return _caseValidated[caseDef.Id];
        }

        /// <summary>
        /// Beast files path into a case. The flag tells later scenes to open beast quests, and Init
        /// resets it on the next visit.
        /// </summary>
        void LoadCaseBeastQuests(Case caseData)
        {
            SessionState.Instance.GoStraightToBeastQuests = true;
            HandleCaseSelected(caseData);
        }

        /// <summary>
        /// Shows the confidential title for this case, puts the paper at full alpha, and fades the
        /// bottom bar and map. The 0.8 second wait matches the bottom bar fade before CaseHub
        /// loads.
        /// </summary>
        IEnumerator PlayExitAnimationAndLoadCaseHub(Case caseData)
        {
            int caseIndex = CaseUtils.GetCaseIndexFromCaseId(MainController.Instance.CMSData.CaseSettings.CaseSequence, caseData.Id);
            ConfidentialUI.Init(caseIndex, caseData.DisplayName);

            ConfidentialUI.SetTextActive(true);

            ExitAnimation.SetActive(true);
            _paperFade.SetPaperAlpha(1f);
            FadeOutBottomBar();

            _caseSelectSceneUI.FadeOutMap();

            yield return new WaitForSeconds(0.8f); 

            SceneManager.LoadScene(SceneManager.SceneName.CaseHub);
        }

        void FadeOutBottomBar()
        {
            _bottomBarUI.FadeUIOut(0.8f);
        }

        void SetupPotionBrewingPopup()
        {
            _potionBrewingPopup = PotionBrewingPopupUi.Instantiate(kPotionBrewing);
        }

        void SetupBottomUI()
        {
            var caseScreenBottomBar = Instantiate(Resources.Load("UI/CaseScreenDisplayBar/UI_1920x1080")) as GameObject;
            caseScreenBottomBar.name = "Case Screen Display Bar";
            _bottomBarUI = caseScreenBottomBar.GetComponent<CaseHubSceneBottomBarUI>();
            _bottomBarUI.Init(ShowTrainingSceneUI, ShowBeastsSceneUI, ShowPotionsSceneUI, ShowLastOpenCase, ShowProfileSceneUI);
            caseScreenBottomBar.transform.position += Vector3.forward * kZForeground;
        }

        void ShowTrainingSceneUI()
        {
            ShowTrainingSceneUI(0);
        }

        int _potionLevelForDisplayUpgrades;
        /// <summary>
        /// A potion level of 0 from the bottom bar gives DisplayUpgrades(-1), and level 3 from the
        /// potion popup gives 2. The value goes into a field, so the fade-complete lambda reads
        /// whatever level the latest call stored.
        /// </summary>
        void ShowTrainingSceneUI(int potionLevel)
        {
            var userStatTransform = MainController.Instance.GetUserStatUI().transform;
            // Moves the stats bar to -14 while the tree is shown. CloseSkillTree and the
            // store-close hook put it back.
            userStatTransform.position = userStatTransform.position.WithZ(-14f);

            if (_onUpgradeClicked != null)
            {
                _onUpgradeClicked.Invoke();
                _onUpgradeClicked = null;
            }
            _potionLevelForDisplayUpgrades = potionLevel;
            _skillTreeUI.ShowSkillTreeWithBGFade(() => _skillTreeUI.DisplayUpgrades(_potionLevelForDisplayUpgrades-1));

            // Saves the current back action so pressing back hides the tree and then restores the
            // earlier action.
            var curBackAction = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();

            MainController.Instance.AndroidBackButton.SetBackButton(delegate() { _skillTreeUI.HideSkillTreeWithBGFade();
                        MainController.Instance.AndroidBackButton.SetBackButton(curBackAction);
                    });
        }

        /// <summary>
        /// Confirming downloads the beast dependencies and then calls ShowBeastsSceneUI again,
        /// which re-checks the cache before opening the panel.
        /// </summary>
        void ShowBeastsDownloadPopup()
        {
            MainController.Instance.PopupController.Game.ShowPrompt(Localiser.Localise("wifi_recommended_title"),
                Localiser.Localise("wifi_recommended_beasts_text"),
                Localiser.Localise("button_confirm"),
                delegate ()
                {
                    gameObject.AddComponent<AssetDownload>().Init(BeastFilesUtils.DetermineDependencies, delegate ()
                    {
                        ShowBeastsSceneUI();
                    });
                },
                Localiser.Localise("button_cancel"),
                () => { });
        }

        void ShowBeastsSceneUI()
        {
            // A denied permission request runs an empty callback, leaving the player on the map.
            if (!BeastFilesUtils.AllAssetsCached())
            {
                if (MainController.Instance.HasExternalStoragePermission)
                {
                    ShowBeastsDownloadPopup();
                }
                else
                {
                    RequestExternalStoragePermissionsFlow.RequestPermission("permissions_external_beast_assets_msg",
                                                                            ShowBeastsDownloadPopup, () => { }, true);
                }
            }
            else
            {
                // Closing the panel plays the paper transition again and resets the back button to
                // restart.
                Action onBeastFilesClosed = delegate()
                {
                    PlayBeastFileMapTransition();
                    MainController.Instance.AndroidBackButton.SetBackButton(ReturnToStartScreen);
                };

                _beastFilesUI.Init(LoadCaseBeastQuests, _paperSprite, onBeastFilesClosed);
                _paperSprite.SetActive(true);

                // The paper transition plays while the panel opens, with the paper sprite already
                // active behind it.
                PlayBeastFileMapTransition();
            }
        }

        /// <summary>
        /// When the PaperFade child was not found in Awake, only an error is logged and no
        /// transition plays.
        /// </summary>
        void PlayBeastFileMapTransition()
        {
            if (_paperFade == null)
            {
                Debug.LogError("_paperFade animation not found, what");
            }
            else
            {
                StartCoroutine(PlayPaperFallRoutine());
            }
        }

        /// <summary>
        /// Hides the confidential text, which is only meant for the exit to CaseHub. It then holds
        /// the paper for 1 second, fades it over 0.3 seconds and disables the animation, 1.3
        /// seconds in all.
        /// </summary>
        IEnumerator PlayPaperFallRoutine()
        {

            ConfidentialUI.SetTextActive(false);

            ExitAnimation.SetActive(true);
            _paperFade.SetPaperAlpha(1f);

            yield return new WaitForSeconds(1f);

            _paperFade.FadeOutPaper(0.3f);

            yield return new WaitForSeconds(0.3f);

            ExitAnimation.SetActive(false);
        }

        /// <summary>
        /// Opens the potion popup and passes callbacks for closing, brewing, opening training at a
        /// potion level, and refreshing the bottom bar indicator.
        /// </summary>
        void ShowPotionsSceneUI()
        {
            var user = MainController.Instance.User;

            if (_onPotionsDisplayed != null)
            {
                _onPotionsDisplayed.Invoke();
                _onPotionsDisplayed = null;
            }

            _potionBrewingPopup.gameObject.SetActive(true);
            Action onCloseButtonClick = delegate()
            {
                _potionBrewingPopup.gameObject.SetActive(false);
                MainController.Instance.AndroidBackButton.SetBackButton(ReturnToStartScreen);
            };
            _potionBrewingPopup.Init(user.GetPotionInfos(), onCloseButtonClick, _onBrewStarted, user.BrewPotion, ShowTrainingSceneUI, true, 
                delegate ()
                {
                    // Records the brewable potion count and refreshes the bottom bar indicator to
                    // match.
                    SessionState.Instance.PreviousNumberOfBrewablePotions = MainController.Instance.User.CountBrewablePotions();
                    _bottomBarUI.UpdatePotionIndicator();
                });

            // Back hides the popup while it is open. The close callback restores the restart
            // action.
            MainController.Instance.AndroidBackButton.SetBackButton(_potionBrewingPopup.HideUI);
        }

        /// <summary>
        /// Goes through HandleCaseSelected, so the normal download and permission checks apply.
        /// </summary>
        void ShowLastOpenCase()
        {
            var user = MainController.Instance.User;
            HandleCaseSelected(user.GetCurrentOpenCase());
        }

        void ShowProfileSceneUI()
        {
            var user = MainController.Instance.User;

            // Without an identity the player goes to Profile setup, with the flag true to mark the
            // profile button as the source. Otherwise the profile display scene opens.
            if (!user.IsIdentitySet())
            {
                SessionState.Instance.WasProfileSetupFromProfileButton = true;
                SceneManager.LoadScene(SceneManager.SceneName.Profile);
            }
            else
            {
                SceneManager.LoadScene(SceneManager.SceneName.ProfileDisplay);
            }
        }

        void ReturnToStartScreen()
        {
            // This is not ideal, but we need to clear the callbacks so we don't call the functions after quitting
            SessionState.Instance.OnDialogueFinished = null;
            SessionState.Instance.OnDialogueInterrupted = null;
            // Runs only after both dialogue callbacks are cleared.
            MainController.Instance.RestartGame();
        }

        void OnStoreClick()
        {
            // Acts only while this scene is active and the skill tree is open. The tree is hidden,
            // but the stats bar keeps its raised depth until the store closes and the registered
            // hook restores it.
            if (gameObject.activeInHierarchy && _skillTreeUI.gameObject.activeSelf)
            {
                HideSkillTree();
                MainController.Instance.GetUserStatUI().FadeSettingsIcon(false);
                MainController.Instance.StoreManager.RegisterForOnClose(ReturnStatsBarToOriginalZDepth);
            }
        }

        /// <summary>
        /// Skipped while a monthly login is active. A null message means no daily bonus is pending,
        /// so no popup is queued.
        /// </summary>
        void ShowDailyBonusIfNeeded()
        {
            var user = MainController.Instance.User;
            if (!user.IsMonthlyLoginActive())
            {
                var message = GetNextBonusMessage();
                if (message != null)
                {
                    StartCoroutine(DelayDailyBonusUntilLoadComplete(message));
                }
            }
        }

        /// <summary>
        /// Checks the condition once per frame and shows the popup on the first frame it holds.
        /// </summary>
        IEnumerator DelayDailyBonusUntilLoadComplete(MailboxMessage message)
        {
            while (!CanShowBonusScreen())
                yield return null;

            CreateDailyBonusUI(message);
        }

        /// <summary>
        /// Waits on the same condition as the daily bonus, then lets the shared monthly controller
        /// decide whether to show without forcing it.
        /// </summary>
        IEnumerator DelayMonthlyBonusUntilLoadComplete()
        {
            while (!CanShowBonusScreen())
                yield return null;

            MainController.Instance.MonthlyBonusController.CheckIfRequired(MonthlyBonusController.ForceShow.False);
        }

        /// <summary>
        /// Requires a LoadingScreen instance that is no longer active and no level-up popup. A null
        /// instance keeps the waiting coroutines looping.
        /// </summary>
        bool CanShowBonusScreen()
        {
            return LoadingScreen.Instance != null && !LoadingScreen.Instance.isActiveAndEnabled && _levelUpPopupGO == null;
        }

        /// <summary>
        /// Places the popup at the daily reward depth and passes the completion callback that
        /// destroys it.
        /// </summary>
        void CreateDailyBonusUI(MailboxMessage message)
        {
            var dailyBonus = Instantiate(Resources.Load("UI/DailyBonus/UI_1920x1080")) as GameObject;
            dailyBonus.transform.SetPositionZ(kDailyRewardPopup);
            _dailyBonusUI = dailyBonus.GetComponent<DailyBonusUI>();
            _dailyBonusUI.Show(OnDailyBonusComplete, message);
        }

        /// <summary>
        /// Destroys the current popup before checking again, so another pending daily bonus
        /// message, if the user returns one, gets its own popup.
        /// </summary>
        void OnDailyBonusComplete()
        {
            DestroyDailyBonusUI();
            ShowDailyBonusIfNeeded();
        }

        void DestroyDailyBonusUI()
        {
            Destroy(_dailyBonusUI.gameObject);
        }

        /// <summary>
        /// Returns null when there is no user or no daily bonus message, and callers treat null as
        /// nothing to show.
        /// </summary>
        MailboxMessage GetNextBonusMessage()
        {
            MailboxMessage message = null;

            var user = MainController.Instance.User;
            if (user != null)
            {
                message = user.GetNextMessage(Unicorn.Gateway.Api.Dto.MailboxMessageType.DailyBonus);
            }

            return message;
        }
    }
}
