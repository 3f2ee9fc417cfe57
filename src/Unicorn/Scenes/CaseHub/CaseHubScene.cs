/*
 * Runs the case hub: it builds the case's screens (task log, evidence, scene selection, beast info
 * and the chosen-scene popup) and its popups, loads the case and beast sprite collections from
 * asset bundles, and then picks a starting screen. Awake creates a tutorial controller and hands
 * it this scene. Init builds the parts that need no sprites and starts the bundle load.
 * FinaliseSetup runs after the load, builds the sprite-dependent screens and maps each
 * PrimaryScreen to its GameObject. Later navigation goes through TransitionToPrimaryScreen, which
 * tracks _currentScreen, moves the tutorial along, raises the shown-events and sets the Android
 * back button. Spending energy, stars or gems first plays a trail effect, and the effect's
 * completion callback does the actual state change or scene load.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unicorn.Gateway.Api.Dto;
using UnityEngine;

using Localisation;
using Rennelor;
using Rennelor.Tools.Extensions;
using Popups;
using CMS;
using Unicorn.Store;
using Tutorial;
using Debug = UnityEngine.Debug;
using CaseElement = CMS.CaseElement;

namespace Unicorn.Scenes.CaseHub
{
    public class CaseHubScene : SceneController
    {
        /// <summary>
        /// Z positions used to layer the hub's objects. A smaller z places an object in front:
        /// ShowTrainingUI moves the stat bar to kZTrainingUI - 6 = -13 so it sits over the skill
        /// tree at -7, and prompts lift it to the prompt's z minus 3.
        /// </summary>
        public const float kZBackground = 80f;
        public const float kZScreens = 70f;
        public const float kZPaperDissolve = 60f;
        public const float kZPopupActive = 40f;
        public const float kZForeground = 0f;
        public const float kZOverlay = -5f;
        public const float kZTrainingUI = -7.0f;
        public const float kZProgressPopup = -10f;
        public const float kZLevelUpPopup = -20f;


        /// <summary>
        /// The screens TransitionToPrimaryScreen switches between. Uninitialised has no GameObject
        /// (GetScreenGameObject returns null for it), so a transition away from it has nothing to
        /// hide.
        /// </summary>
        public enum PrimaryScreen
        {
            Uninitialised,
            LogScreen,
            EvidenceScreen,
            SceneScreen,
            BeastInfoScreen,
            SceneSelectedScreen
        }

        /// <summary>
        /// Passed by the log UI to TaskButtonClickedHandler. _from and _to carry the positions and
        /// texts used as the start and end of the star trail effect for elements that cost stars.
        /// </summary>
        public struct TaskButtonClickedArgs
        {
            public CMS.Case _case;
            public CMS.CaseElement _caseElement;
            public CurrencyLocation _to;
            public CurrencyLocation _from;
        }

        /// <summary>
        /// These are raised from transitions and from tutorial-relevant moments, and only when
        /// something has subscribed (each call is null-checked).
        /// </summary>
        public event Action OnBeastInfoShown;
        public event Action OnEvidenceScreenShown;
        public event Action OnTaskListShown;
        public event Action OnSceneSelectShown;
        public event Action OnSceneSelected;
        public event Action<CMS.CaseElement> OnEvidenceElementClicked;
        public event Action OnSceneSetupShown;
        public event Action OnLoadHiddenObjectScene;

        /// <summary>
        /// Init sets this to SceneScreen before any screen exists, so a later request to show
        /// SceneScreen is ignored as a repeat while scene select is already the current screen.
        /// </summary>
        private PrimaryScreen _currentScreen = PrimaryScreen.Uninitialised;


		/// <summary>
		/// Filled in FinaliseSetup. GetScreenGameObject indexes it, so a transition can run only
		/// after that point. The Show* entry points check _spriteCollectionsLoaded, which is set
		/// just before FinaliseSetup is called.
		/// </summary>
		private Dictionary<PrimaryScreen, GameObject> _primaryScreensDictionary;
        [SerializeField]
        CaseHubPaperDissolve PaperDissolve;
        private string _userName;
        /// <summary>
        /// Set only by the SetupTutorialN methods and never cleared in this class. Together with
        /// IsTutorialCaseComplete it decides whether the progress popup and finished-task
        /// animations are replaced by tutorial steps.
        /// </summary>
        private bool _isTutorial;

        /// <summary>
        /// The members are in step order, and several handlers advance with ++, so reordering them
        /// changes behaviour. For example BeginTutorial turns SettingUp5 into
        /// WaitingForTaskListToBeSelected2, and TaskButtonClickedHandler turns
        /// WaitingForStarToBeSpent into Complete2.
        /// </summary>
        private enum TutorialState
        {
            SettingUp1,
            WaitingForTaskListToBeSelected,
            WaitingForTaskItemToBeClicked,
            WaitingForEvidenceAnalysisToStart,
            WaitingForGemToBeSpent,
            WaitingForEvidenceAnalysisToFinalised,
            Complete1,
            SettingUp2,
            WaitingForStarToBeSpent,
            Complete2,
            SettingUp3,
            WaitingForScenesTabToBeClicked,
            WaitingForSceneToBeSelected,
            WaitingForEnergyToBeSpent,
            Complete3,
            SettingUp4,
            WaitingForEvidenceTabToBeSelected,
            WaitingForEvidenceToBeClicked,
            Complete4,
            SettingUp5,
            WaitingForTaskListToBeSelected2,
            WaitingForStarToBeSpent2,
            Complete5,
            SettingUp6,
            WaitingForBeastIdentificationToStart,
            Complete6
        }
        private TutorialState _tutorialState;
        /// <summary>
        /// One-shot tutorial callbacks stored by the SetupTutorialN methods. Most are invoked once
        /// when their step is reached and then set to null. Several are invoked without a null
        /// check, so the matching Setup call must have supplied them before that state is reached.
        /// </summary>
        private Action _onSetupComplete;
        private Action _onTaskListSelected;
        private Action _onTaskListItemClicked;
        private Action _onEvidenceAnalysisStarted;
        private Action _onGemSpendClicked;
        private Action _onGemSpendConfirmed;
        private Action _onEvidenceAnalysisFinalised;
        private Action _onStarSpent;
        private Action _onScenesTabSelected;
        private Action _onSceneSelected;
        private Action _onEnergySpent;
        private Action _onEvidenceTabClicked;
        private Action _onEvidenceClicked;
        private Action _onBeastIdentifyStarted;


        private CaseHubBackground _background;
        private GameObject _sceneSelectUIgameObject;
        private GameObject _evidenceUIGameobject;
        private GameObject _logUIGameobject;
        private GameObject _trainingUIGameobject;
        private GameObject _beastInfoGameobject;

        private CMS.Case _currentCase;
        /// <summary>
        /// One-based position of the case in CaseSettings.CaseSequence: index 0 gives case 1.
        /// </summary>
        private int _currentCaseNum;								// The case number. 1,2,3,etc.
        /// <summary>
        /// Elements the user can act on now. Init computes this, and RefreshEvidenceScreen
        /// recomputes it, from the user's case progress; CanExecuteAnAvailableTask,
        /// LoadHiddenObjectScene and the leave-evidence check read it.
        /// </summary>
        private CMS.CaseElement[] _availableTasks;
        private CMS.CaseElement[] _completedTasks;
        private HashSet<CMS.HiddenObjectBonusScene> _unlockedBonusHosScenes;
        /// <summary>
        /// Used as the chapter shown in the progress popup for finished tasks; chapter transitions
        /// use their own element's chapter instead.
        /// </summary>
        private byte _currentChapterIndex;
        /// <summary>
        /// Count of brewable potions, read once in Init and passed to the bottom bar.
        /// </summary>
        private int _numPotionsToBrew;

        /// <summary>
        /// Instantiated from the case and beast asset bundles in LoadSpriteCollections and handed
        /// to the screens built in FinaliseSetup and to the unlock prompts.
        /// </summary>
        private tk2dSpriteCollectionData _thumbnailSpriteCollection;
        private tk2dSpriteCollectionData _identifiersSpriteCollection;
        private tk2dSpriteCollectionData _cluesSpriteCollection;
        private tk2dSpriteCollectionData _beastSpriteCollection;

        private SkillTreeUI _trainingUIScript;
        private CaseHubSceneLogUI _logUIScript;
        private CaseHubSceneBottomBarUI _bottomBarUI;
        private CaseHubPrimaryScreenController _primaryScreenController;
        private HiddenObjectScenePopup _hiddenObjectScenePopup;
        private ProgressPopupUi _progressPopup;
        private HiddenObjectSceneSetup _hosSetupPopup;
        private PotionBrewingPopupUi _potionBrewingPopup;
        private UserStatUI _userStatUI;
        private CaseHubSceneEvidenceUI _evidenceUI;
        private AbstractBackground _abstractBackground;

        /// <summary>
        /// The stat bar's z at Init. RestoreUIStatPosition returns the bar here after the skill
        /// tree or store has lifted it.
        /// </summary>
        private float _userStatOriginalZDepth;
        private AudioClip _spendStarSound;
        private AudioClip _spendEnergySound;
        private AudioClip _uiTransitionSound;
        private AudioClip _beastInkInTransitionSound;

        /// <summary>
        /// Reset in Awake and set once both bundles are loaded. The Show* methods return without
        /// acting until it is true.
        /// </summary>
        private bool _spriteCollectionsLoaded;

        /// <summary>
        /// True while the potion and partner setup popup is open, and cleared by
        /// HideHiddenObjectSetup. HideSkillTree uses it, with _hosSetupSceneMode, to refresh that
        /// popup's potion list in the same scene mode.
        /// </summary>
        private bool _inHiddenObjectSetupConfirm;
        private HiddenObjectSceneBonusDefinition.BonusSceneMode? _hosSetupSceneMode;

        /// <summary>
        /// Stat bar input stays off while a tutorial is running but unfinished. A tutorial
        /// controller prefab is then chosen for the current tutorial and handed this scene before
        /// base.Awake runs.
        /// </summary>
        protected override void Awake()
        {
            if (MainController.Instance.User.IsTutorialInProgressButNotComplete())
            {
                MainController.Instance.GetUserStatUI().DisableInput();
            }
            else
            {
                MainController.Instance.GetUserStatUI().EnableInput();
            }
            //#tutorial
            var currentTutorial = TutorialUtils.GetCurrentTutorial(MainController.Instance.CMSData.TutorialData,
                SceneManager.SceneName.CaseHub, MainController.Instance.User, MainController.Instance.CaseManager.GetCurrentCase());
            // The reminder tutorial is left out here; it is only reached through the case_hub_05
            // fallback below.
            if (currentTutorial != null &&
                currentTutorial.Id != "case_hub_sceneui_reminder")
            {
                // The controller prefab is loaded from Resources under Controllers/ by the
                // tutorial's ControllerPrefab name. Each branch takes the matching controller
                // component, initialises it with the tutorial data and passes it this scene.
                GameObject inst = (GameObject)Instantiate(Resources.Load("Controllers/" + currentTutorial.ControllerPrefab));
                if (currentTutorial.Id == "case_hub_01")
                {
                    CaseHubSceneTutorialController01 controller = inst.GetComponent<CaseHubSceneTutorialController01>();
                    controller.Init(currentTutorial);
                    controller.SetupCustomCallbacks(this);
                }
                else if (currentTutorial.Id == "case_hub_02")
                {
                    CaseHubSceneTutorialController02 controller = inst.GetComponent<CaseHubSceneTutorialController02>();
                    controller.Init(currentTutorial);
                    controller.SetupCustomCallbacks(this);

                }
                else if (currentTutorial.Id == "case_hub_03")
                {

                    CaseHubSceneTutorialController03 controller = inst.GetComponent<CaseHubSceneTutorialController03>();
                    controller.Init(currentTutorial);
                    controller.SetupCustomCallbacks(this);

                }
                else if (currentTutorial.Id == "case_hub_04")
                {
                    // case_hub_04 runs only once the user has stars for case "hippogriff_01". With
                    // zero stars its instance is destroyed and case_hub_03's controller is created
                    // in its place.
                    if (MainController.Instance.User.GetStarsForCase("hippogriff_01") > 0)
                    {
                        CaseHubSceneTutorialController04 controller = inst.GetComponent<CaseHubSceneTutorialController04>();
                        controller.Init(currentTutorial);
                        controller.SetupCustomCallbacks(this);
                    }
                    else
                    {
                        Destroy(inst);
                        currentTutorial = MainController.Instance.CMSData.TutorialData["case_hub_03"];
                        inst = (GameObject)Instantiate(Resources.Load("Controllers/" + currentTutorial.ControllerPrefab));
                        CaseHubSceneTutorialController03 controller = inst.GetComponent<CaseHubSceneTutorialController03>();
                        controller.Init(currentTutorial);
                        controller.SetupCustomCallbacks(this);
                    }


                }
                else if (currentTutorial.Id == "case_hub_05")
                {
                    // With stars, case_hub_05 runs. Without them, its instance is replaced by the
                    // scene UI reminder controller only when the reminder's parent sequence has
                    // already been viewed; otherwise no controller is initialised here.
                    if (MainController.Instance.User.GetStarsForCase("hippogriff_01") > 0)
                    {
                        CaseHubSceneTutorialController05 controller = inst.GetComponent<CaseHubSceneTutorialController05>();
                        controller.Init(currentTutorial);
                        controller.SetupCustomCallbacks(this);
                    }
                    else
                    {
                        currentTutorial = MainController.Instance.CMSData.TutorialData["case_hub_sceneui_reminder"];
                        if (MainController.Instance.User.IsTutorialSequenceViewed(currentTutorial.Parent.Id))
                        {
                            Destroy(inst);
                            currentTutorial = MainController.Instance.CMSData.TutorialData["case_hub_sceneui_reminder"];
                            inst = (GameObject)Instantiate(Resources.Load("Controllers/" + currentTutorial.ControllerPrefab));
                            SearchSceneReminderTutorialController controller = inst.GetComponent<SearchSceneReminderTutorialController>();
                            controller.Init(currentTutorial);
                            controller.SetupCustomCallbacks(this);

                        }


                    }
                }
                else if (currentTutorial.Id == "case_hub_06")
                {

                    CaseHubSceneTutorialController06 controller = inst.GetComponent<CaseHubSceneTutorialController06>();
                    controller.Init(currentTutorial);
                    controller.SetupCustomCallbacks(this);

                }
            }
            base.Awake();
            // Because this is reset on every Awake, Init always takes the bundle-loading path.
            _spriteCollectionsLoaded = false;
            _spendStarSound = (AudioClip)Resources.Load("sfx_projectunicorn_spending_star");
            _spendEnergySound = (AudioClip)Resources.Load("sfx_projectunicorn_spending_energy");
            _uiTransitionSound = (AudioClip)Resources.Load("sfx_projectunicorn_fade_ui_transition");
			DebugMenu.AddCaseHubContext (new DebugMenu.CaseHubArgs ());

            // Created hidden at depth 0. It is later shown behind the setup popup and the skill
            // tree, and is positioned relative to the setup popup each time.
            _abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(0f);
            _abstractBackground.gameObject.SetActive(false);
            // OnStoreClick hides the skill tree when the store opens; OnDestroy undoes this
            // registration.
            MainController.Instance.GetUserStatUI().RegisterForStoreOpen(OnStoreClick);
		}
		
		/// <summary>
		/// Each unregistration is guarded because the main controller, the stat UI or the store
		/// manager may already be gone when the scene is torn down. RestoreUIStatPosition was
		/// registered by OnStoreClick.
		/// </summary>
		protected void OnDestroy()        
		{
            if (MainController.Instance != null)
                {
                    if (MainController.Instance.IsUserStatUISetup())
                        MainController.Instance.GetUserStatUI().UnRegisterForStoreOpen(OnStoreClick);
                    if (MainController.Instance.StoreManager != null)
                    MainController.Instance.StoreManager.UnregisterForOnClose(RestoreUIStatPosition);
                }

            DebugMenu.RemoveCaseHubContext();
        }

        /// <summary>
        /// Loads the case bundle and the beast bundle as one group, keyed by bundle URI with each
        /// bundle's cache version, and calls callback only after both are in. From the case bundle
        /// it picks assets by name. From the beast bundle it takes the first asset. If the two URIs
        /// are equal, the dictionary holds one entry carrying the beast's cache version.
        /// </summary>
        private void LoadSpriteCollections(CMS.Case caseDef, Action callback)
        {
            string clueAssetName = "Clues";
            string identiferAssetName = "Identifiers";
            string thumbnailsAssetName = "Thumbnails";

            CMS.Beast beast = CaseManagerUtils.FindBeast(caseDef);
            var caseSpritesUrl = caseDef.GetAssetBundleUri();
            var beastSpritesUrl = beast.GetAssetBundleUri();

            Dictionary<string, int> assetsToLoad = new Dictionary<string, int>();
            assetsToLoad[caseSpritesUrl] = caseDef.GetAssetBundleCacheVersion();
            assetsToLoad[beastSpritesUrl] = beast.GetAssetBundleCacheVersion();

            AssetBundleManager.LoadGroupFromCacheOrDownload(assetsToLoad, (assetBundles) =>
            {
                var caseAssetBundle = assetBundles[caseSpritesUrl];
                var caseSpriteAssets = caseAssetBundle.LoadAllAssets();
                // Each of the three names is matched against every asset. A name not found leaves
                // its field unchanged, which is null on a fresh scene.
                foreach (var asset in caseSpriteAssets)
                {
                    if (thumbnailsAssetName == asset.name)
                        _thumbnailSpriteCollection = ((GameObject)Instantiate(asset)).GetComponent<tk2dSpriteCollectionData>();
                    if (identiferAssetName == asset.name)
                        _identifiersSpriteCollection = ((GameObject)Instantiate(asset)).GetComponent<tk2dSpriteCollectionData>();
                    if (clueAssetName == asset.name)
                        _cluesSpriteCollection = ((GameObject)Instantiate(asset)).GetComponent<tk2dSpriteCollectionData>();
                }

                var beastAssetBundle = assetBundles[beastSpritesUrl];
                // Uses the first asset in the beast bundle as the beast's sprite collection.
                var beastSpriteAsset = beastAssetBundle.LoadAllAssets()[0];
                _beastSpriteCollection = ((GameObject)Instantiate(beastSpriteAsset)).GetComponent<tk2dSpriteCollectionData>();
                // Set before the callback so that FinaliseSetup and the screen guards already see
                // the sprites as available.
                _spriteCollectionsLoaded = true;
                callback.Invoke();
            }, true, true);
        }

        /// <summary>
        /// Registers the seven step callbacks of the first hub tutorial and starts at SettingUp1.
        /// BeginTutorial later invokes the setup callback and moves to
        /// WaitingForTaskListToBeSelected. Setting _isTutorial diverts the progress popup into the
        /// tutorial while the tutorial case is incomplete.
        /// </summary>
        public void SetupTutorial1(Action onSetupComplete,
                                   Action onTaskListSelected,
                                   Action onTaskListItemClicked,
                                   Action onEvidenceAnalysed,
                                   Action onGemSpent,
                                   Action onGemSpentConfirmed,
                                   Action onEvidenceFinished)
        {
            _isTutorial = true;
            _onSetupComplete = onSetupComplete;
            _onTaskListSelected = onTaskListSelected;
            _onTaskListItemClicked = onTaskListItemClicked;
            _onEvidenceAnalysisStarted = onEvidenceAnalysed;
            _onGemSpendClicked = onGemSpent;
            _onGemSpendConfirmed = onGemSpentConfirmed;
            _onEvidenceAnalysisFinalised = onEvidenceFinished;
            _tutorialState = TutorialState.SettingUp1;
        }

        /// <summary>
        /// Starts at SettingUp2. BeginTutorial shows the evidence screen briefly for this state and
        /// then moves on to WaitingForStarToBeSpent.
        /// </summary>
        public void SetupTutorial2(Action onSetupComplete, Action onStarSpent)
        {
            _isTutorial = true;
            _onSetupComplete = onSetupComplete;
            _onStarSpent = onStarSpent;
            _tutorialState = TutorialState.SettingUp2;
        }
        /// <summary>
        /// Starts at SettingUp3. After the brief evidence screen, the state waits for the scenes
        /// tab, then for a scene, then for energy to be spent.
        /// </summary>
        public void SetupTutorial3(Action onSetupComplete,
                                   Action onSceneTabSelected,
                                   Action onSceneSelected,
                                   Action onEnergySpent)
        {
            _isTutorial = true;
            _onSetupComplete = onSetupComplete;
            _onScenesTabSelected = onSceneTabSelected;
            _onSceneSelected = onSceneSelected;
            _onEnergySpent = onEnergySpent;
            _tutorialState = TutorialState.SettingUp3;
        }
        /// <summary>
        /// Starts at SettingUp4. BeginTutorial moves it to WaitingForEvidenceTabToBeSelected and
        /// shows scene select.
        /// </summary>
        public void SetupTutorial4(Action onSetupComplete,
                                   Action onEvidenceTabClicked,
                                   Action onEvidenceClicked)
        {
            _isTutorial = true;

            _onSetupComplete = onSetupComplete;
            _onEvidenceTabClicked = onEvidenceTabClicked;
            _onEvidenceClicked = onEvidenceClicked;
            _tutorialState = TutorialState.SettingUp4;
        }
        /// <summary>
        /// Stores no setup-complete callback, so BeginTutorial skips that call unless an earlier
        /// one is still stored. Advancing from SettingUp5 goes to WaitingForTaskListToBeSelected2
        /// and opens the log screen.
        /// </summary>
        public void SetupTutorial5(Action onTasklistEnter, Action onStarSpent)
        {
            _isTutorial = true;

            _onTaskListSelected = onTasklistEnter;
            _onStarSpent = onStarSpent;
            _tutorialState = TutorialState.SettingUp5;

        }

        /// <summary>
        /// Starts at SettingUp6. BeginTutorial opens the log screen at
        /// WaitingForBeastIdentificationToStart, and TaskButtonClickedHandler fires the callback
        /// for a dialogue or beast identification element.
        /// </summary>
        public void SetupTutorial6(Action onSetupComplete,Action onBeastIdentifyStarted)
        {
            _isTutorial = true;

            _onSetupComplete = onSetupComplete;
            _onBeastIdentifyStarted = onBeastIdentifyStarted;
            _tutorialState = TutorialState.SettingUp6;

        }

        /// <summary>
        /// Chooses the case (the case manager's current case, or the fixed "case_002" in standalone
        /// mode), reads the user's progress, and builds the parts that need no sprites. It then
        /// starts the bundle load, with FinaliseSetup as its continuation.
        /// </summary>
        protected override void Init()
        {
            CaseManager caseManager = MainController.Instance.CaseManager;
            User user = MainController.Instance.User;
            

            _userStatUI = MainController.Instance.GetUserStatUI();
            _userStatUI.gameObject.SetActive(true);
            _userStatOriginalZDepth = _userStatUI.transform.position.z;
            MusicPlayer.Instance.PlayMusic(MusicPlayer.MusicType.BrowsingMenus, 0.5f);

            if (!_standaloneMode)
            {
                _currentCase = caseManager.GetCurrentCase();
            }
            else
            {
                _currentCase = MainController.Instance.CMSData.CasesData["case_002"];
                caseManager.Init(_currentCase);

                // In standalone mode, finishing a dialogue advances the case element and
                // interrupting one reloads the hub.
                SessionState.Instance.OnDialogueFinished = () =>
                        {
                            MainController.Instance.CaseManager.ProgressCaseElement();
                        };
                SessionState.Instance.OnDialogueInterrupted = () =>
                        {
                            SceneManager.LoadScene(SceneManager.SceneName.CaseHub);
                        };
            }

            base.Init();

            _userName = user.GetProfileFullName();
            // Example: a case found at index 2 of the sequence becomes case number 3.
            _currentCaseNum = CaseUtils.GetCaseIndexFromCaseId(MainController.Instance.CMSData.CaseSettings.CaseSequence, _currentCase.Id) + 1;
            HashSet<string> caseProgress = user.GetCaseProgress(_currentCase.Id);
            // The available and completed lists both come from the same progress set, and the
            // current chapter is derived from the available list, so this order is required.
            _availableTasks = CaseManagerUtils.GetCurrentCaseElements(_currentCase, caseProgress, true);
            _completedTasks = CaseManagerUtils.GetCompletedCaseElements(_currentCase, caseProgress);
            _currentChapterIndex = CaseManagerUtils.GetCurrentChapterIndex(_currentCase, _availableTasks);
            _numPotionsToBrew = user.CountBrewablePotions();

            caseManager.UpdateCompletionStats();

            // The popups and bottom bar are created here, before FinaliseSetup. SetupLogUI needs
            // _progressPopup and the background's paper sprite, and SetupEvidenceUI and
            // ShowStartingScreen need _bottomBarUI.
            _primaryScreenController = gameObject.AddComponent<CaseHubPrimaryScreenController>();
            _currentScreen = PrimaryScreen.SceneScreen;
            SetupBackground();
            SetupHiddenObjectScenePopup();
            SetupProgressPopup();
            SetupTrainingUI();
            SetupHosSetupConfirm();
            SetupPotionBrewingPopup();
            SetupBottomUI();
            
            PaperDissolve.transform.position = PaperDissolve.transform.position.WithZ(kZPaperDissolve);
            _primaryScreenController.Init(PaperDissolve);
            PaperDissolve.PlayInitialReveal();

            if (!_spriteCollectionsLoaded)
                LoadSpriteCollections(_currentCase, FinaliseSetup);
            else
                FinaliseSetup();            // We will always load the sprites on return from facebook hub because we are not persistent Scenes
        }

        /// <summary>
        /// Builds the sprite-dependent screens and maps each screen to its GameObject. It then
        /// picks where to start, in priority order: the beast quests shortcut, a scene popup stored
        /// from the profile screen, a pending level-up popup, or the normal starting screen.
        /// </summary>
        private void FinaliseSetup()
        {
            SetupLogUI();
            SetupBeastInfoUI();
            SetupHiddenObjectSelectUI();
            SetupEvidenceUI();

            _primaryScreensDictionary = new Dictionary<PrimaryScreen, GameObject>();
            _primaryScreensDictionary.Add(PrimaryScreen.LogScreen, _logUIGameobject);
            _primaryScreensDictionary.Add(PrimaryScreen.EvidenceScreen, _evidenceUIGameobject);
            _primaryScreensDictionary.Add(PrimaryScreen.SceneScreen, _sceneSelectUIgameObject);
            _primaryScreensDictionary.Add(PrimaryScreen.BeastInfoScreen, _beastInfoGameobject);
            _primaryScreensDictionary.Add(PrimaryScreen.SceneSelectedScreen, _hiddenObjectScenePopup.gameObject);

            // The quests shortcut is dropped when the case has no quests, so the branch below is
            // only taken when there is something to show.
            if (MainController.Instance.User.HasQuests(_currentCase) == false)
                SessionState.Instance.GoStraightToBeastQuests = false;

            if (SessionState.Instance.GoStraightToBeastQuests)
            {
                // The log screen is activated directly rather than through a transition, with
                // _currentScreen updated by hand so that later transitions start from it.
                _currentScreen = PrimaryScreen.LogScreen;
                GetScreenGameObject(PrimaryScreen.LogScreen).SetActive(true);
                _logUIScript.SetQuestsVisible(true);
            }
            else if (SessionState.Instance.ScenePopupToReturnTo != null)
            {
                ShowHiddenObjectSceneUI();
            }
            else if (MainController.Instance.User.HasPlayerLevelUp())
            {
                // The level-up popup continues to ShowStartingScreen when it is done. The user is
                // levelled up straight away, and the energy shown is refreshed after that.
                var levelUpPopup = (GameObject)Instantiate(Resources.Load("UI/LevelUp_Popup/UI_1920x1080"));
                levelUpPopup.name = "LevelUpPopup";
                levelUpPopup.transform.SetPositionZ(kZLevelUpPopup);
                levelUpPopup.GetComponent<LevelUpPopupUi>().Init(ShowStartingScreen);
                MainController.Instance.User.LevelUserUp();
                MainController.Instance.GetUserStatUI().ForceUpdateEnergy();
            }
            else
            {
                ShowStartingScreen();
            }
        }
         
        /// <summary>
        /// Advances a tutorial once the hub is ready. For SettingUp2 and SettingUp3 it hands over
        /// to the brief evidence screen instead. Otherwise it fires the setup callback once and
        /// increments the state; the new state decides whether the log screen opens or scene select
        /// is activated.
        /// </summary>
        private void BeginTutorial()
        {
            if (_tutorialState == TutorialState.SettingUp2 || _tutorialState == TutorialState.SettingUp3)
            {
                StartCoroutine(ShowEvidenceScreenBriefly());
                return;
            }
            if (_onSetupComplete != null)
            {
                _onSetupComplete();
                _onSetupComplete = null;
            }
            _tutorialState++;
            // SettingUp5 becomes WaitingForTaskListToBeSelected2, so the transition to the log
            // screen also fires the task-list callback and moves on to WaitingForStarToBeSpent2.
            // SettingUp6 becomes WaitingForBeastIdentificationToStart, which the transition does
            // not check.
            if (_tutorialState == TutorialState.WaitingForTaskListToBeSelected2 ||
                _tutorialState == TutorialState.WaitingForBeastIdentificationToStart)
            {
                TransitionToPrimaryScreen(PrimaryScreen.LogScreen);
                return;
            }
            // Reached for SettingUp1 (now WaitingForTaskListToBeSelected) and SettingUp4 (now
            // WaitingForEvidenceTabToBeSelected). Scene select is activated without a transition.
            _sceneSelectUIgameObject.SetActive(true);

        }

        /// <summary>
        /// Blocks tutorial input, shows the evidence screen for 2.4 seconds, then switches to the
        /// log screen and fires the setup callback. The ++ turns SettingUp2 into
        /// WaitingForStarToBeSpent and SettingUp3 into WaitingForScenesTabToBeClicked.
        /// </summary>
        private System.Collections.IEnumerator ShowEvidenceScreenBriefly()
        {
            //"waiting for consult time to complete" - tutorial state will be switched when this is complete
            TutorialView.Instance.BlockInput();
            
            TransitionToPrimaryScreen(PrimaryScreen.EvidenceScreen);
            yield return new WaitForSeconds(2.4f);
            TransitionToPrimaryScreen(PrimaryScreen.LogScreen);
            if (_onSetupComplete != null)
            {
                _onSetupComplete();
                _onSetupComplete = null;
            }
            _tutorialState++;
        }

        /// <summary>
        /// Shows the rewards for the case element just finished, then calls onComplete: either when
        /// the popup finishes, directly when there is nothing to show, or not at all on the
        /// tutorial path, which hands over to BeginTutorial.
        /// </summary>
        private void ShowProgressPopupIfRelevant(Action onComplete)
        {
            if (_isTutorial && !MainController.Instance.User.IsTutorialCaseComplete())
            {
                BeginTutorial();
                _userStatUI.ForceUpdateXp();
                _userStatUI.ForceUpdateSoftCurrency();
                return;
            }

            var caseManager = MainController.Instance.CaseManager;

            // The element completed in the last scene, either a Scene, or a Task Intro/Outro
            var finishedCaseElement = SessionState.Instance.FinishedCaseElement;

            // Clear session state so we won't continue to show this
            SessionState.Instance.FinishedCaseElement = null;

            // We are a victory note screen, the log UI will pick that up
            SessionState.Instance.JustFinishedCase = true;

            // Only chapter transitions and tasks produce a popup. Other finished elements, or
            // none, just refresh the XP bar and continue.
            if (finishedCaseElement != null && (finishedCaseElement.CaseAction.IsChapterTransition || finishedCaseElement.CaseAction.IsTask))
            {
                float completionRatio;
                int chapterIndex = _currentChapterIndex;

                if (finishedCaseElement.CaseAction.IsChapterTransition)
                {
                    // A chapter transition shows its own chapter as full (ratio 1). A task shows
                    // the current chapter at the case manager's current completion ratio.
                    completionRatio = 1;
                    chapterIndex = caseManager.GetChapterIndexForCaseElement(finishedCaseElement);
                }
                else
                {
                    completionRatio = caseManager.CurrentCompletionStats.GetCompletionRatio();
                }

                var rewards = new List<ProgressPopupUi.Reward>();
                var user = MainController.Instance.User;
                var xpReward = user.GetXpForCaseElement(finishedCaseElement);
                if (xpReward > 0)
                {
                    rewards.Add(new ProgressPopupUi.Reward
                    {
                        _type = ProgressPopupUi.Reward.Type.Xp,
                        _amount = xpReward
                    });
                }

                var uiDisplayedSc = MainController.Instance.GetUserStatUI().GetCurrentDisplayedSC();
                // The soft currency reward is the gap between the user's balance and what the stat
                // bar still shows. Example: a balance of 1500 shown as 1200 gives a reward of 300.
                // A gap of zero or less adds no reward.
                var scReward = MainController.Instance.User.GetSoftCurrency() - uiDisplayedSc;
                if (scReward > 0)
                {
                    rewards.Add(new ProgressPopupUi.Reward
                    {
                        _type = ProgressPopupUi.Reward.Type.SoftCurrency,
                        _amount = scReward
                    });
                }

                // When there is no reward to show, the progress popup is skipped and onComplete
                // is called directly.
                if (rewards.Count > 0)
                {
                    var parameters = new ProgressPopupUi.Params
                    {
                        CaseNumber = _currentCaseNum,
                        CaseTitle = _currentCase.DisplayName,
                        ChapterIndex = chapterIndex,
                        ChapterProgressRatio = completionRatio,
                        OnComplete = onComplete,
                        Rewards = rewards.ToArray()
                    };

                    _progressPopup.Init(parameters);
                    // The trail effects start once the popup has faded in. The popup itself runs
                    // onComplete, which was passed in its Params.
                    _progressPopup.FadeInProgressPopup(PlayCaseProgressTrailEffects);
                    return;
                }
                if (onComplete != null)
                {
                    onComplete();
                }
                return;
            }

            _userStatUI.ForceUpdateXp();

            if (onComplete != null)
            {
                onComplete();
            }
        }

        /// <summary>
        /// Plays a one-second trail from each reward's point on the progress popup to the matching
        /// stat bar point, and refreshes that stat when the trail lands. The bar glow is scheduled
        /// by name through Invoke with the same one-second delay, so it lands together with the
        /// trail.
        /// </summary>
        private void PlayCaseProgressTrailEffects()
        {
            for (int i = 0; i < _progressPopup.Rewards.Length; i++)
            {
                switch (_progressPopup.Rewards[i].Type)
                {
                    case ProgressPopupUi.Reward.Type.Xp:
                        MainController.Instance.GlobalFXController.PlayTrailEffect(
                            GlobalFXController.FXTrails.XP, _progressPopup.Rewards[i].XPEffectPoint,
                            _userStatUI.XpEffectPoint, 1.0f, () =>
                            {
                                _userStatUI.ForceUpdateXp();
                            });
                        _userStatUI.Invoke("PlayXPBarGlow", 1.0f);

                        break;
                    case ProgressPopupUi.Reward.Type.SoftCurrency:
                        MainController.Instance.GlobalFXController.PlayTrailEffect(
                            GlobalFXController.FXTrails.SoftCurrency, _progressPopup.Rewards[i].SoftCurrencyEffectPoint,
                            _userStatUI.SoftCurrencyEffectPoint, 1.0f, () =>
                            {
                                _userStatUI.ForceUpdateSoftCurrency();
                            });
                        _userStatUI.Invoke("PlaySoftCurrencyBarGlow", 1.0f);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Queues one modal prompt for each identifier found in the finished task, each newly
        /// unlocked scene and each newly unlocked bonus scene, and shows them all. Only the last
        /// prompt's confirm continues to the progress popup and the task log. Example: two
        /// identifiers and one new scene give three prompts, and only the third continues. With
        /// none, the flow continues at once.
        /// </summary>
        private void ShowStartingScreen()
        {
            List<PromptData> promptDataList = new List<PromptData>();

            if (SessionState.Instance.FinishedTask != null)
            {
                Identifier[] identifersFound = DialogueDataUtils.GetIdentifiersFromCaseElement(SessionState.Instance.FinishedTask);
                foreach (Identifier identifier in identifersFound)
                {
                    Popups.PromptData prompt = new PromptData(
                        Localiser.Localise("new_identifier_found"),
                        null,
                        Localiser.Localise("add_to_case_files"),
                        null,
                        null,
                        null,
                        null,
                        modal: true,
                        spriteCollection: _identifiersSpriteCollection,
                        spriteId: identifier.SpriteId,
						imageTitle: identifier.Name,
                        popupAddress: "UI/GenericPopup/UI_1920x1080"
                    );
                    promptDataList.Add(prompt);
                }
            }
            
            // Reads the entries built in SetupHiddenObjectSelectUI, so this must run after
            // FinaliseSetup has created scene select.
            HiddenObjectSceneEntry[] hosEntries = _sceneSelectUIgameObject.GetComponent<HiddenObjectSelectionUI>().GetSceneEntries();
            HiddenObjectSceneEntry[] hosBonusGameEntries = _sceneSelectUIgameObject.GetComponent<HiddenObjectSelectionUI>().GetBonusSceneEntries();

            int newSceneCount = 0;

            for (int i = 0; i < hosEntries.Length; i++)
            {
                var entry = hosEntries[i];
                if (entry.IsSet(HiddenObjectSceneEntry.Flag.IsRecentlyUnlocked))
                {

                    string defaultSpriteName = entry.Definition.ThumbnailSpriteId;     //better to use thumbnail, don't care if missing bonus

                    Popups.PromptData prompt = new PromptData(Localiser.Localise("new_location_unlocked"), null, Localiser.Localise("add_to_case_files"), null, null, null, null, modal: true, spriteCollection: _thumbnailSpriteCollection, spriteId: defaultSpriteName, popupAddress: "UI/GenericPopup/UI_1920x1080");
                    promptDataList.Add(prompt);
					newSceneCount++;
                }
            }

            for (int i = 0; i < hosBonusGameEntries.Length; i++)
            {
                var entry = hosBonusGameEntries[i];
                if (entry.IsSet(HiddenObjectSceneEntry.Flag.IsRecentlyUnlocked))
                {
                    // A bonus entry takes its thumbnail from its own definition, or else from its
                    // bonus scene's definition. With neither, the prompt is given a null sprite
                    // id.
                    string defaultSpriteName = null;
                    if (entry.Definition != null)
                    {
                        defaultSpriteName = entry.Definition.ThumbnailSpriteId;
                    }
                    else if (entry.BonusScene != null)
                    {
                        defaultSpriteName = entry.BonusScene.BonusSceneDefinition.SceneDefinition.ThumbnailSpriteId;
                    }

                    Popups.PromptData prompt = new PromptData(Localiser.Localise("new_bonus_scene"), null, Localiser.Localise("add_to_case_files"), null, null, null, null, modal: true, spriteCollection: _thumbnailSpriteCollection, spriteId: defaultSpriteName, popupAddress: "UI/GenericPopup/UI_1920x1080");
                    promptDataList.Add(prompt);
					newSceneCount++;
                }
            }

			// The new-scene badge count is not set for case "hippogriff_01".
			if (_currentCase.Id != "hippogriff_01")
			{
				_bottomBarUI.SetSceneNotificationNumber (newSceneCount);
			}

            if (promptDataList.Count > 0)
            {
                for (int i = 0; i < promptDataList.Count; i++)
                {
                    PromptData currentPrompt = promptDataList[i];

                    // Only the final prompt should call through to the case element completion progress
                    if (i == promptDataList.Count - 1)
                    {
                        currentPrompt.OnConfirm = () => ShowProgressPopupIfRelevant(ShowTasksComplete);
                    }

                    MainController.Instance.PopupController.Game.ShowPrompt(currentPrompt);
                }
            }
            else
            {
                ShowProgressPopupIfRelevant(ShowTasksComplete);
            }
        }

        /// <summary>
        /// Chooses what follows the start-up prompts. After a finished task it opens the log and
        /// plays the finish animations, then returns to case select if nothing is left, or checks
        /// for log tutorials. If some task is affordable, or the case has no progress yet, it opens
        /// the log. Otherwise it stays on scene select.
        /// </summary>
        private void ShowTasksComplete()
        {
            // If something just finished - show the log screen with an overlay
            if (SessionState.Instance.FinishedTask != null)
            {
                // Computed before the callback so that the callback sees whether the case was
                // already complete when this ran.
                bool caseComplete = _availableTasks.IsNullOrEmpty<CMS.CaseElement>();

                Action onFinished = () =>
                    {
                        if (caseComplete)
                        {
                            HandleReturnToCaseSelect();
                            AudioClip caseCompleteSfx = (AudioClip)Resources.Load("sfx_projectunicorn_case_closed");
                            AudioLib.Instance.PlayOneShotSFX(caseCompleteSfx, 1);
                        }
                        else
                        {
                            _logUIScript.CheckForTutorials();
                        }
                    };

                ShowLogUI(() =>
                    _logUIScript.DoTaskFinishedAnimations(onFinished));
                // Cleared after the log has been asked to show. SetupLogUI and SetupEvidenceUI
                // have already read it during FinaliseSetup.
                SessionState.Instance.FinishedTask = null;
            }
            else if (CanExecuteAnAvailableTask() ||
                MainController.Instance.User.GetCaseProgress(_currentCase.Id).Count == 0) // If never viewed the log scene (e.g. because they want to play the first Task) then show that first
            {
                ShowLogUI();
                _logUIScript.CheckForTutorials();
            }
            else
            {
                // _currentScreen is already SceneScreen, so scene select is activated and its
                // bottom bar button highlighted directly, without a transition.
                _sceneSelectUIgameObject.SetActive(true);
				_bottomBarUI.ShowButtonBackGround (PrimaryScreen.SceneScreen);
                
                //tutorial - if on reminder tutorial, then check for futher reminders, otherwise do reminder task list
                if (_logUIScript.TryTriggerEnergyTutorial() == false)
                {
                    if (OnSceneSelectShown != null)
                    OnSceneSelectShown();
                    
                }

            }
        }

        private void SetupBackground()
        {
            _background = MainController.Instance.BackgroundController.CreateCaseHubBackgroundAtDepth(CaseHubScene.kZBackground);
        }

        /// <summary>
        /// Builds scene select from the available hidden object scenes and the bonus scenes, orders
        /// them by the case's scene order when possible, and leaves the screen hidden until a
        /// transition shows it.
        /// </summary>
        private void SetupHiddenObjectSelectUI()
        {
            _sceneSelectUIgameObject = Instantiate(Resources.Load("UI/HiddenObject_Selection/UI_1920x1080")) as GameObject;
            _sceneSelectUIgameObject.name = "Hidden Object Scene Select";
            _sceneSelectUIgameObject.transform.position += Vector3.forward * kZScreens;
            HiddenObjectSelectionUI selectionUI = _sceneSelectUIgameObject.GetComponent<HiddenObjectSelectionUI>();

            List<HiddenObjectSceneEntry> bonusEntries = new List<HiddenObjectSceneEntry>();
            HOSUtils.AddBonusScenesToEntryList(bonusEntries);
            List<HiddenObjectSceneEntry> sceneEntries = new List<HiddenObjectSceneEntry>();
            HOSUtils.AddScenesToEntryList(sceneEntries, _availableTasks);

            // Before we start displaying this new list of scenes, set their state as unlocked on the device to compare against next time we launch CaseHub
            HOSUtils.RegisterUnlockedScenesForCase(_currentCase);

            // Cleared here, after the unlocked scenes for this case have been registered.
            SessionState.Instance.SessionJustStarted = false;

            // Sort according to order in CaseDefinition
            if (_currentCase.HiddenObjectSceneOrder != null && _currentCase.HiddenObjectSceneOrder.Length > 0)
            {
                List<HiddenObjectSceneDefinition> order = new List<HiddenObjectSceneDefinition>(_currentCase.HiddenObjectSceneOrder);

                // What if we've got more than that - e.g. we've unlocked extra scenes? Then throw a warning
                bool bMissingScenes = false;
                StringBuilder missingScenes = new StringBuilder();
                foreach (var entry in sceneEntries)
                {
                    if (!order.Contains(entry.Definition))
                    {
                        bMissingScenes = true;
                        missingScenes.Append(entry.Definition.Id);
                        missingScenes.Append(", ");
                    }
                }

                if (!bMissingScenes)
                {
                    // Orders entries by their position in the case's list. Example: with order [A,
                    // B, C], comparing C to A gives 2 - 0 = 2, which is positive, so C goes after
                    // A.
                    sceneEntries.Sort((HiddenObjectSceneEntry a, HiddenObjectSceneEntry b) =>
                        {
                            int indexA = order.IndexOf(a.Definition);
                            int indexB = order.IndexOf(b.Definition);

                            return indexA - indexB;
                        });
                }
                else
                {
                    Debug.LogWarningFormat("Not all Hidden Object Scenes in specified order for case '{0}', missing scenes: {1}", _currentCase.Id, missingScenes.ToString());
                }
            }
            else
            {
                //probably applicable if only one scene
                Debug.LogWarning("Case has no ordering provided, using scene order as appears in case elements");
            }

            // The value passed as starCost is the user's current star count for this case.
            var starCost = MainController.Instance.User.GetStarsForCase(_currentCase.Id);
            selectionUI.Init(
                sceneEntries.ToArray(),
                bonusEntries.ToArray(),
                HandleHiddenObjectSceneSelected,
                HandleBonusSceneSelected,
                ShowHiddenObjectScenePopup,
                ShowHiddenObjectSceneUI,
                HandleFacebookButton,
                _thumbnailSpriteCollection,
                _currentCaseNum,
                starCost);
            selectionUI.gameObject.SetActive(false);
        }

        /// <summary>
        /// Spends energy on a regular scene once the user has at least the case's energy cost. An
        /// energy trail runs from the stat bar to the scene popup. When it lands, the scene start
        /// is recorded, and then one of three things happens: the tutorial step completes and the
        /// scene loads; the scene loads directly while the tutorial case is incomplete; or the
        /// potion and partner setup popup opens first. Without enough energy, the not-enough-energy
        /// popup is shown.
        /// </summary>
        private void HandleHiddenObjectSceneSelected(HiddenObjectSceneDefinition selectedSceneDefinition)
        {
            var user = MainController.Instance.User;
            var currentEnergy = MainController.Instance.HappyHourController.GetEnergyCostForCase(_currentCase); ;
            if (user.CurrentEnergy >= currentEnergy)
            {
                AudioLib.Instance.PlayOneShotSFX(_spendEnergySound, 1);

                MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.Energy,
                    _userStatUI.EnergyEffectPoint,
                    _hiddenObjectScenePopup.EnergyEffectEndPoint, 0.8f,
                    () =>
                    {
                        user.HosStarted(_currentCase, selectedSceneDefinition);

                        //Update the energy value on the UI before the potion screen is shown
                        _userStatUI.ForceUpdateEnergy();

                        if (_isTutorial && _tutorialState == TutorialState.WaitingForEnergyToBeSpent)
                        {
                            _onEnergySpent();
                            _onEnergySpent = null;
                            _tutorialState = TutorialState.Complete3;
                            // The energy tutorial step fires its callback once and is marked
                            // Complete3 before the scene loads.
                            LoadHiddenObjectScene(selectedSceneDefinition);
                            return;
                        }
                        else if (!MainController.Instance.User.IsTutorialCaseComplete())
                        {
                            LoadHiddenObjectScene(selectedSceneDefinition);
                            return;
                        }
                        // The setup popup's continue callback consumes the chosen potions,
                        // activates the chosen partner if any, and stores both in session state
                        // before loading the scene.
                        ShowHosSetupConfirmPopup((chosenPotions, chosenPartner) => {
                            user.ConsumePotions(chosenPotions);
                            //Create a temporary list of activated potions including the unlimitedPotion if active
                            var selectedPotions = new List<Potion>(Potion.kAllowedPotionIds.Length); 
                            selectedPotions.AddRange(chosenPotions);

                            //Re-adding the unlimited potion after chosen potions are cleared during last HOS play
                            Potion unlimitedPot = MainController.Instance.HappyHourController.GetUnlimitedPotion();
                            // When the unlimited potion is active, it is added to the session's
                            // active potions next to the chosen ones.
                            if (unlimitedPot != null)
                                selectedPotions.Add(unlimitedPot);

                            SessionState.Instance.ActivePotions = selectedPotions.ToArray();
                            SessionState.Instance.ActivePartner = chosenPartner;
                            if (chosenPartner != null)
                                user.ActivatePartner(chosenPartner);

                            LoadHiddenObjectScene(selectedSceneDefinition);
                            _hosSetupPopup.gameObject.SetActive(false);

                            _abstractBackground.FadeOutAbstractBackground(2.5f, null);
                        }
                        );
                    });
            }

            else
            {
                MainController.Instance.PopupController.Game.ShowNotEnoughEnergyPopup(selectedSceneDefinition.Id, OnFacebookLogin);
            }
        }

        /// <summary>
        /// Raises OnLoadHiddenObjectScene first. If an available case element uses the same scene
        /// id, the first such element is begun through the case manager. Otherwise the scene is
        /// loaded as free play, with session state set to a regular, non-bonus scene. The scene
        /// attempt event is sent in both cases.
        /// </summary>
        private void LoadHiddenObjectScene(HiddenObjectSceneDefinition selectedSceneDefinition)
        {
            //tutorial - the HOS tutorial will run first
            if (OnLoadHiddenObjectScene != null)
            {
                OnLoadHiddenObjectScene();
            }

            bool foundEquivalentCaseElement = false;
            for (int i = 0; i < _availableTasks.Length; i++)
            {
                if (_availableTasks[i].CaseAction.HiddenObjectSceneDefinition != null && _availableTasks[i].CaseAction.HiddenObjectSceneDefinition.Id.Equals(selectedSceneDefinition.Id))
                {
                    foundEquivalentCaseElement = true;
                    MainController.Instance.CaseManager.BeginCaseElement(_availableTasks[i]);
                    break;
                }
            }
            if (!foundEquivalentCaseElement)
            {
                SessionState.Instance.HiddenObjectSceneDefinition = selectedSceneDefinition;
                SessionState.Instance.HiddenObjectSceneBonusDefinition = null;
                SessionState.Instance.IsBonusMode = false;

                SceneManager.LoadScene(SceneManager.SceneName.HiddenObject);
            }
            MainController.Instance.User.SendSwrveSceneAttemptEvent(_currentCase, selectedSceneDefinition.Id, SceneType.Seek);
        }

        /// <summary>
        /// Follows the same energy and trail flow as HandleHiddenObjectSceneSelected, with no
        /// tutorial step. The bonus type is passed to the setup popup, and the session's active
        /// potions are exactly the chosen potions.
        /// </summary>
        private void HandleBonusSceneSelected(HiddenObjectSceneBonusDefinition bonusScene)
        {
            var user = MainController.Instance.User;
            var energyCost = MainController.Instance.HappyHourController.GetEnergyCostForCase(_currentCase);
            if (user.CurrentEnergy >= energyCost)
            {
                AudioLib.Instance.PlayOneShotSFX(_spendEnergySound, 1);

                MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.Energy,
                    _userStatUI.EnergyEffectPoint,
                    _hiddenObjectScenePopup.EnergyEffectEndPoint, 0.8f,
                    () =>
                    {
                        user.HosStarted(_currentCase, bonusScene);

                        //Update the energy value on the UI before the potion screen is shown
                        _userStatUI.ForceUpdateEnergy();

                        if (!MainController.Instance.User.IsTutorialCaseComplete())
                        {
                            LoadBonusScene(bonusScene);
                            return;
                        }

                        ShowHosSetupConfirmPopup((chosenPotions, chosenPartner) => {
                            SessionState.Instance.ActivePotions = chosenPotions;
                            user.ConsumePotions(chosenPotions);
                            SessionState.Instance.ActivePartner = chosenPartner;
                            if (chosenPartner != null)
                                user.ActivatePartner(chosenPartner);

                            LoadBonusScene(bonusScene);
                            _hosSetupPopup.gameObject.SetActive(false);

                            _abstractBackground.FadeOutAbstractBackground(2.5f, null);
                        }, 
                        bonusScene.BonusType
                        );
                    });
            }
            else
            {
                MainController.Instance.PopupController.Game.ShowNotEnoughEnergyPopup(bonusScene.Id, OnFacebookLogin);
            }
        }

        /// <summary>
        /// Session state is filled in before the scene load so that the hidden object scene finds
        /// the bonus definition in bonus mode.
        /// </summary>
        private void LoadBonusScene(HiddenObjectSceneBonusDefinition bonusScene)
        {
            SessionState.Instance.HiddenObjectSceneBonusDefinition = bonusScene;
            SessionState.Instance.IsBonusMode = true;
            SceneManager.LoadScene(SceneManager.SceneName.HiddenObject);
            MainController.Instance.User.SendSwrveSceneAttemptEvent(_currentCase, bonusScene.Id, SceneType.Seek);
        }

        /// <summary>
        /// Builds the evidence screen from the completed and available tasks and the clue and
        /// identifier sprites. The screen is initialised while active and then hidden. Its
        /// new-identifier count goes to the bottom bar badge, except for case "hippogriff_01".
        /// </summary>
        private void SetupEvidenceUI()
        {
            _evidenceUIGameobject = Instantiate(Resources.Load("UI/EvidenceScreen/UI_1920x1080")) as GameObject;
            _evidenceUIGameobject.name = "Evidence";
            _evidenceUIGameobject.transform.SetPositionZ(kZScreens);

            var starsAvailableForCase = MainController.Instance.User.GetStarsForCase(_currentCase.Id);
            _evidenceUI = _evidenceUIGameobject.GetComponent<CaseHubSceneEvidenceUI>();

            _evidenceUI.gameObject.SetActive(true);

            CaseElement finishedTask = SessionState.Instance.FinishedTask;

			_evidenceUI.Init(_currentCase, _currentCaseNum, _completedTasks, _availableTasks, finishedTask, _cluesSpriteCollection, _identifiersSpriteCollection, OnEvidenceClosePressed, GetEvidenceDelegates(), starsAvailableForCase);
            _evidenceUI.gameObject.SetActive(false);
            if (_currentCase.Id != "hippogriff_01")
			{
				_bottomBarUI.SetEvidenceNotificationNumber (_evidenceUI.GetNumberOfNewIdentifiers ());
			}
        }

        /// <summary>
        /// Restores the bottom bar buttons and moves the highlight from evidence to scenes. It does
        /// not start a screen transition itself.
        /// </summary>
        private void OnEvidenceClosePressed()
        {
            HideCurrentPopup();
            _bottomBarUI.HideEvidenceButtonBackground();
            _bottomBarUI.ShowSceneButtonBackground();
        }

        /// <summary>
        /// Called by the evidence screen to start an analysis. The tutorial step completes first,
        /// then OnEvidenceElementClicked is raised. With enough stars for the element, the element
        /// is started, the evidence screen is rebuilt and a local notification is scheduled for
        /// when it finishes; otherwise the not-enough-stars popup is shown.
        /// </summary>
        private void StartAnalysis(CaseElement caseElement)
        {
            if (_isTutorial && _tutorialState == TutorialState.WaitingForEvidenceAnalysisToStart)
            {
                _onEvidenceAnalysisStarted();
                _onEvidenceAnalysisStarted = null;
                _tutorialState = TutorialState.WaitingForGemToBeSpent;
            }
            
            if (OnEvidenceElementClicked != null)
            {
                OnEvidenceElementClicked(caseElement);
            }
            var user = MainController.Instance.User;
            var starsRewired = caseElement.StarsRequired;
            if (user.GetStarsForCase(_currentCase.Id) >= starsRewired)
            {
                SessionState.Instance.GoStraightToBeastQuests = false;
                user.StartCaseElement(_currentCase, caseElement);
                RefreshEvidenceScreen();

                MainController.Instance.LocalNotifier.ScheduleAnalysisCompleteNotification(caseElement);
            }
            else
            {
                ShowNotEnoughStarsPopup();
            }
        }

        /// <summary>
        /// The action passed to the popup re-enables the bottom bar buttons and moves to scene
        /// select.
        /// </summary>
        public void ShowNotEnoughStarsPopup()
        {
            MainController.Instance.PopupController.Game.ShowNotEnoughStarsPopup(() =>
                {
                    HideCurrentPopup();
                    TransitionToPrimaryScreen(PrimaryScreen.SceneScreen);
                });
        }

        /// <summary>
        /// Finishes an analysis through the case manager and recomputes the completion stats. In a
        /// tutorial it completes step 1 when that step is waiting; outside a tutorial it clears the
        /// analysis's local notification.
        /// </summary>
        private void CompleteAnalysis(CaseElement caseElement)
        {
            SessionState.Instance.GoStraightToBeastQuests = false;

            // Clear out notification
            if (_isTutorial)
            {
                if (_tutorialState == TutorialState.WaitingForEvidenceAnalysisToFinalised)
                {
                    _onEvidenceAnalysisFinalised();
                    _onEvidenceAnalysisFinalised = null;
                    _tutorialState = TutorialState.Complete1;
                }
            }
            else
            {
                MainController.Instance.LocalNotifier.CompleteAnalysis(caseElement);
            }

            CaseManager caseManager = MainController.Instance.CaseManager;
            caseManager.CompleteAnalysis(caseElement);
            caseManager.UpdateCompletionStats();
        }

        /// <summary>
        /// Plays a gem trail to the stat bar, and on arrival shows the balance plus noGems.
        /// Example: 40 held and 5 awarded shows 45. Only the displayed value is set here.
        /// </summary>
        public void AwardFreeGem(int noGems, Vector3 gemOriginPoint)
        {
            MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.HardCurrency, gemOriginPoint, MainController.Instance.GetUserStatUI().HardCurrencyEffectPoint, 1f, () =>
            {
                MainController.Instance.GetUserStatUI().FakeHardCurrencyValue(MainController.Instance.User.GetHardCurrency() + noGems);
            });
        }

        public void PauseConsulationTimer()
        {
            _evidenceUI.PauseConsultation();
        }

        /// <summary>
        /// Offers to skip a running analysis for the gem cost the user calculates. A null element
        /// or a cost of zero or less does nothing. With enough gems, or in a tutorial, a confirm
        /// prompt appears; without them, the not-enough-gems popup offers the gem store. The stat
        /// bar is lifted 3 units in front of the prompt so that the gem count shows over it, and is
        /// put back afterwards.
        /// </summary>
        private void SkipAnalysis(CMS.Case caseDef, CaseElement caseElement)
        {
            if (caseElement != null)
            {
                User user = MainController.Instance.User;
                int skipCost = user.CalculateSkipCost(caseDef, caseElement);

                if (skipCost > 0)
                {
                	UserStatUI userStatUi = MainController.Instance.GetUserStatUI();
					float previousUserStatZDepth = userStatUi.transform.position.z;
                	
                    // In a tutorial the prompt appears even when the user lacks the gems, and the
                    // cost is set to zero on confirm.
                    if (user.GetHardCurrency() >= skipCost || _isTutorial)
                    {
                        if (_onGemSpendClicked != null)
                        {
                            _onGemSpendClicked();
                            _onGemSpendClicked = null;
                        }

                        MainController.Instance.PopupController.Game.ShowPrompt(delegate (PopupUI prompt)
                        {
                            // Show prompt
                            prompt.Init(
                                Localiser.Localise("skip_analysis_popup_title"),
                                Localiser.Localise("skip_analysis_popup_message", new string[] { skipCost.ToString("N0", Locale.Culture), Localiser.Localise("hard_currency_name") }),
                                Localiser.Localise("skip_analysis_popup_confirm"),
                                skipCost,
                                true,
                                Localiser.Localise("skip_analysis_popup_cancel"),
                                false,
                                _isTutorial
                            );

                            userStatUi.transform.position = userStatUi.transform.position.WithZ(prompt.transform.position.z - 3.0f);

                            // On confirm, the tutorial's gem callback fires once and the state
                            // moves to WaitingForEvidenceAnalysisToFinalised. A gem trail then
                            // runs from the stat bar to the prompt's currency icon, and only on
                            // arrival is the element skipped, the gem count refreshed, the stat
                            // bar returned to its depth and the prompt hidden.
                            prompt.OnConfirm += delegate()
                            {
                                if (_onGemSpendConfirmed != null)
                                {
                                    _onGemSpendConfirmed();
                                    _onGemSpendConfirmed = null;
                                    _tutorialState = TutorialState.WaitingForEvidenceAnalysisToFinalised;
                                }
                                MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.HardCurrency,
                                    userStatUi.HardCurrencyEffectPoint,
                                    MainController.Instance.PopupController.Game.CurrencyIconPosition, 1f, () =>
                                    {
                                        if (_isTutorial)
                                        {
                                            // skipCost is the variable captured by this whole
                                            // handler, so zeroing it here affects the skip charge
                                            // made on the next line.
                                            skipCost = 0;
                                        }

                                        MainController.Instance.User.SkipCaseElement(_currentCase, caseElement, skipCost);
                                        userStatUi.ForceUpdateHardCurrency();
                                        userStatUi.transform.position = userStatUi.transform.position.WithZ(previousUserStatZDepth);

                                        MainController.Instance.PopupController.Game.HidePrompt();
                                    });
                                GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.SpendingGems);
                            };
                            prompt.OnCancel += () =>
                            {
                                userStatUi.transform.position = userStatUi.transform.position.WithZ(previousUserStatZDepth);
                                // In a tutorial, cancelling leaves the prompt open.
                                if (!_isTutorial)
                                {
                                    MainController.Instance.PopupController.Game.HidePrompt();
								}
							};

                            MainController.Instance.PopupController.Game.ShowPrompt(prompt);
                        });
                    }
                    else
                    {
                    	// The current back action is captured so that the store, opened at
                    	// kZProgressPopup depth, can hand it back. Cancelling restores the stat
                    	// bar's depth.
                    	System.Action currentBackButtonAction = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
                        MainController.Instance.PopupController.Game.ShowNotEnoughHardCurrencyPopup (
                        	() => {
                            	MainController.Instance.StoreManager.Open(StoreManager.Sections.Gems, currentBackButtonAction, CaseHubScene.kZProgressPopup); 
                            
                            }, () => {
                            	userStatUi.transform.position = userStatUi.transform.position.WithZ(previousUserStatZDepth);
                            });
						// Lifts the stat bar 3 units in front of the not-enough-gems popup that
						// was just shown.
						userStatUi.transform.position = userStatUi.transform.position.WithZ(MainController.Instance.PopupController.Game.CurrentPrompt.transform.position.z - 3.0f);
                    }
                }
            }
        }

        /// <summary>
        /// Called by the evidence screen to start a minigame. The tutorial step 4 callback fires
        /// once, then OnEvidenceElementClicked is raised. With enough stars, a star trail runs from
        /// the evidence screen's star counter to the element, carrying its star count, and the
        /// element begins when the trail lands.
        /// </summary>
        private void StartMinigame(CaseElement caseElement)
        {
            //closes the evidence popup and returns to case hub
            if (_isTutorial && _tutorialState == TutorialState.WaitingForEvidenceToBeClicked)
            {
                _onEvidenceClicked();
                _onEvidenceClicked = null;
                _tutorialState = TutorialState.Complete4;
            }

            if (OnEvidenceElementClicked != null)
            {
                OnEvidenceElementClicked(caseElement);
            }
            
            var user = MainController.Instance.User;
            var caseManager = MainController.Instance.CaseManager;

            if (user.GetStarsForCase(_currentCase.Id) < caseElement.StarsRequired)
            {
                ShowNotEnoughStarsPopup();
            }
            else
            {
                SessionState.Instance.GoStraightToBeastQuests = false;

                MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.Star,
                    _evidenceUI.StarIconPosition,
                    _evidenceUI.GetStarPositionFromCaseElement(caseElement), 1f,
                    () =>
                    {
                        caseManager.BeginCaseElement(caseElement);
                    }, caseElement.StarsRequired, _evidenceUI.StarCountText);
            }
        }

        /// <summary>
        /// Gathers the callbacks the evidence screen uses to act on analyses and minigames. The
        /// running-state and time queries go straight to the user object, and the rest come back
        /// into this scene.
        /// </summary>
        private CaseHubSceneEvidenceUI.AnalysisDelegates GetEvidenceDelegates()
        {
            var delegates = new CaseHubSceneEvidenceUI.AnalysisDelegates
            {
                StartAnalysis = StartAnalysis,
                CompleteAnalysis = CompleteAnalysis,
                StartMinigame = StartMinigame,
                IsAnalysisStarted = MainController.Instance.User.IsAnalysisInProgress,
                GetAnalysisTimeRemaining = MainController.Instance.User.GetAnalysisTimeRemaining,
                SkipWait = SkipAnalysis
            };
            return delegates;
        }

        /// <summary>
        /// Builds the skill tree at kZTrainingUI with its z scale halved. Upgrades come from the
        /// "skill_tree" entry and are handled by TrainingManager, and closing goes through
        /// CloseSkillTree.
        /// </summary>
        private void SetupTrainingUI()
        {
            _trainingUIGameobject = Instantiate(Resources.Load("UI/SkillTree/UI_1920x1080")) as GameObject;
            _trainingUIGameobject.name = "Training Screen";
            _trainingUIGameobject.transform.SetPositionZ(kZTrainingUI);
            _trainingUIGameobject.transform.localScale = new Vector3(1f, 1f, 0.5f);

            _trainingUIScript = _trainingUIGameobject.GetComponent<SkillTreeUI>();

            var upgrades = MainController.Instance.CMSData.SkillTreeData["skill_tree"].SkillTreeArray;
            _trainingUIScript.Init(upgrades, 
                TrainingManager.OnUpgradeSelected,
                () => { TrainingManager.OnUpgradePurchaseSelected(_trainingUIScript, false); },
                CloseSkillTree, true);
        }

        /// <summary>
        /// Returns the stat bar to its original depth, which ShowTrainingUI had raised, and then
        /// hides the tree.
        /// </summary>
        private void CloseSkillTree()
        {
            RestoreUIStatPosition ();
            HideSkillTree();
        }

        //Restore UI stat bar depth
        private void RestoreUIStatPosition() {
            _userStatUI.transform.position = _userStatUI.transform.position.WithZ (_userStatOriginalZDepth);
        }

        /// <summary>
        /// Hides the skill tree in one of two ways. When the setup popup is open, the popup's
        /// potions are refreshed and shown first. If the popup is still active, the tree hides
        /// without its background fade and the abstract background is moved 3 units behind the
        /// popup and shown.
        /// </summary>
        private void HideSkillTree()
        {
            if (_inHiddenObjectSetupConfirm) {
                RefreshKnownPotions(_hosSetupSceneMode);
            }

            //Handle deferred transition to the skill tree from Hidden Object Setup
            if (_hosSetupPopup.gameObject.activeInHierarchy)
            {
                _trainingUIScript.HideSkillTreeWithoutBGFade();
                _abstractBackground.transform.position = _abstractBackground.transform.position.WithZ(_hosSetupPopup.transform.position.z + 3.0f);
                _abstractBackground.gameObject.SetActive(true);            
            }
            else
            {
                _trainingUIScript.HideSkillTreeWithBGFade();
            }
        }

        /// <summary>
        /// Builds the beast info journal for the case's correct beast and its identifiers, with the
        /// quests button hidden. Closing it returns to the log screen, and the screen is hidden
        /// until a transition shows it.
        /// </summary>
        private void SetupBeastInfoUI()
        {
            BeastIdentificationSceneDefinition beastIdentificationDef = CaseManagerUtils.FindBeastIdentificationSceneDefinition(_currentCase);
            _beastInfoGameobject = Instantiate(Resources.Load("UI/Journal_BeastInfo/UI_1920x1080")) as GameObject;
            BeastInfoJournalPanel beastInfoPanel = _beastInfoGameobject.GetComponent<BeastInfoJournalPanel>();

            beastInfoPanel.HideQuestsButton();
            beastInfoPanel.InitBase(_currentCase, _identifiersSpriteCollection, null, new Action(() => {
                TransitionToPrimaryScreen(PrimaryScreen.LogScreen);
            }));
            beastInfoPanel.SetCaseNumber(_currentCaseNum);
            beastInfoPanel.SetBeast(beastIdentificationDef.CorrectBeast, beastIdentificationDef.Identifiers, _beastSpriteCollection);
            _beastInfoGameobject.name = "Beast Info Screen";
            _beastInfoGameobject.transform.SetPositionZ(kZScreens);
            _beastInfoGameobject.SetActive(false);
        }

        /// <summary>
        /// Builds the task log with the available tasks, the finished task and both the previous
        /// and current completion stats. It passes in the handlers for task buttons, quests, the
        /// quests toggle and close. Its last two callbacks open beast info, but only once the beast
        /// counts as identified, and scene select.
        /// </summary>
        private void SetupLogUI()
        {
            _logUIGameobject = Instantiate(Resources.Load("UI/Log/UI_1920x1080")) as GameObject;
            _logUIGameobject.name = "Task Log Screen";
            _logUIGameobject.transform.SetPositionZ(kZScreens);

            var caseManager = MainController.Instance.CaseManager;

            CaseElement finishedTask = SessionState.Instance.FinishedTask;
            // As in ShowProgressPopupIfRelevant, a hub tutorial set up once the tutorial case is
            // complete leaves the finished task's popup and animations to run as usual.
            if (_isTutorial && !MainController.Instance.User.IsTutorialCaseComplete())
            {
                finishedTask = null; //Tutorial doesn't want the finishedTask logic when you initially quit it. However, leaving SessionState.Instance.FinishedTask unset causes the statistics to display 0 %. 
            }
            
            var starsAvailableForCase = MainController.Instance.User.GetStarsForCase(_currentCase.Id);
            _logUIScript = _logUIGameobject.GetComponent<CaseHubSceneLogUI>();
            _logUIScript.Init(_currentCase, _availableTasks, finishedTask, _beastSpriteCollection, TaskButtonClickedHandler, QuestGoClickedHandler, ToggleBeastQuestsUI, OnCloseLogPressed, _primaryScreenController, _progressPopup, caseManager.PreviousCompletionStats, caseManager.CurrentCompletionStats, _currentCaseNum, starsAvailableForCase, _background.GetPaperSprite().transform, delegate()
            {
                if (CaseManagerUtils.CalculateIsBeastIdentified(_currentCase))
                {
                    TransitionToPrimaryScreen(PrimaryScreen.BeastInfoScreen);
                }
            }, delegate()
            {
                TransitionToPrimaryScreen(PrimaryScreen.SceneScreen);
            });
        }
        
        /// <summary>
        /// Handles a task button in the log. The tutorial reacts first: the item-click step moves
        /// on to WaitingForEvidenceAnalysisToStart, and a star step fires its callback and
        /// increments. Hidden object elements need the case's energy cost. Other elements need
        /// their stars, unless an analysis is already running for them. The element's action type
        /// then decides what opens.
        /// </summary>
        private void TaskButtonClickedHandler(TaskButtonClickedArgs args)
        {
            // First give tutorial chance to react to click - e.g. mark current step complete before we show progress popup (or gain SC section of it)
            if (_isTutorial)
            {
                if (_tutorialState == TutorialState.WaitingForTaskItemToBeClicked)
                {
                    _onTaskListItemClicked();
                    _onTaskListItemClicked = null;
                    _tutorialState = TutorialState.WaitingForEvidenceAnalysisToStart;
                }
                //star usage tutorial
                else if (_tutorialState == TutorialState.WaitingForStarToBeSpent || _tutorialState == TutorialState.WaitingForStarToBeSpent2)
                {
                    _onStarSpent();
                    _onStarSpent = null;
                    // WaitingForStarToBeSpent becomes Complete2, and WaitingForStarToBeSpent2
                    // becomes Complete5.
                    _tutorialState++;
                }
            }

            var user = MainController.Instance.User;
            var popupController = MainController.Instance.PopupController;
            var caseManager = MainController.Instance.CaseManager;
            var currentEnergy = MainController.Instance.HappyHourController.GetEnergyCostForCase(_currentCase);
            if (args._caseElement.CaseAction.ActionType == CaseAction.SceneType.HiddenObject && user.CurrentEnergy < currentEnergy)
            {
                if (args._caseElement.CaseAction.HiddenObjectSceneDefinition != null)
                {
                    popupController.Game.ShowNotEnoughEnergyPopup(args._caseElement.CaseAction.HiddenObjectSceneDefinition.Id, OnFacebookLogin);
                }
                else
                {
                    popupController.Game.ShowNotEnoughEnergyPopup(null, OnFacebookLogin);
                }

                return;
            }
            // A running analysis bypasses the star check, so it can still be opened or skipped.
            if (!user.IsAnalysisInProgress(args._case, args._caseElement) && user.GetStarsForCase(_currentCase.Id) < args._caseElement.StarsRequired)
            {
                ShowNotEnoughStarsPopup();
                return;
            }

            // The star sound plays for every element that passes both checks, including those
            // requiring zero stars.
            AudioLib.Instance.PlayOneShotSFX(_spendStarSound, 1);

            switch (args._caseElement.CaseAction.ActionType)
            {
                case CaseAction.SceneType.Dialogue:
                case CaseAction.SceneType.BeastIdentification:
                    if (_onBeastIdentifyStarted != null)
                    {
                        _onBeastIdentifyStarted();
                        _onBeastIdentifyStarted = null;
                    }
                    // Dialogue and beast identification elements begin through the case manager,
                    // after a star trail when they cost stars. If the dialogue is interrupted, the
                    // whole hub reloads.
                    Action triggerCaseElement = () =>
                        {
                            caseManager.BeginCaseElement(args._caseElement);
                        };

                    // If user goes back, on dialogue, reload UI instead to be safe
                    SessionState.Instance.OnDialogueInterrupted = () =>
                    {
                        SceneManager.LoadScene(SceneManager.SceneName.CaseHub);
                    };

                    if (args._caseElement.StarsRequired > 0)
                    {
                        var fx = MainController.Instance.GlobalFXController;
                        fx.PlayTrailEffect(GlobalFXController.FXTrails.Star, args._from._pos, args._to._pos, 1f, triggerCaseElement, args._caseElement.StarsRequired, args._from._text, args._to._text);
                    }
                    else
                    {
                        triggerCaseElement();
                    }

                    break;
                case CaseAction.SceneType.HiddenObject:
                    ShowHiddenObjectSceneUI();
                    break;
                case CaseAction.SceneType.Analysis:
                    {
                        if (_isTutorial)
                        {
                            ShowEvidenceUI();
                            break;
                        }
                        // Outside the tutorial, an analysis with time left opens the skip prompt.
                        // One with no time left, or no timer, opens the evidence screen at its
                        // page. In the tutorial, the evidence screen opens as it is.
                        int? remainingTime = MainController.Instance.User.GetAnalysisTimeRemaining(args._case, args._caseElement);
                        if (remainingTime != null && remainingTime > 0)
                        {
                            SkipAnalysis(args._case, args._caseElement);
                        }
                        else
                        {
                            ShowEvidenceUI();
                            _evidenceUI.GoToPageShowing(args._caseElement);
                        }
                    }
                    break;
                case CaseAction.SceneType.Minigame:
                    ShowEvidenceUI();
                    _evidenceUI.GoToPageShowing(args._caseElement);
                    break;
                case CaseAction.SceneType.BeastQuests:
                    _logUIScript.SetQuestsVisible(true);
                    break;
                // Completing the case starts and completes the element at once and returns to case
                // select, after a star trail when it costs stars.
                case CaseAction.SceneType.CompleteCase:
                    if (args._caseElement.StarsRequired > 0)
                    {
                        var fx = MainController.Instance.GlobalFXController;
                        fx.PlayTrailEffect(GlobalFXController.FXTrails.Star, args._from._pos, args._to._pos, 1f, () =>
                            {
                                user.StartCaseElement(caseManager.GetCurrentCase(), args._caseElement);
                                user.CompleteCaseElement(caseManager.GetCurrentCase(), args._caseElement);
                                HandleReturnToCaseSelect();
                            }, args._caseElement.StarsRequired, args._from._text, args._to._text);
                    }
                    else
                    {
                        user.StartCaseElement(caseManager.GetCurrentCase(), args._caseElement);
                        user.CompleteCaseElement(caseManager.GetCurrentCase(), args._caseElement);
                        HandleReturnToCaseSelect();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles a quest's go button. Skill quests open the skill tree. Scene quests and bonus
        /// scene quests open the scene popup with star progress and points to the next star. Any
        /// other quest opens scene select.
        /// </summary>
        private void QuestGoClickedHandler(Quest quest)
        {
            SessionState.Instance.GoStraightToBeastQuests = false;
            if (quest.IsSkill())
            {
                ShowTrainingUI();
                return;
            }
                        // Work out the star progress for this category or bonus mission
            if (quest.Scene != null)
            {
                float starProgress = MainController.Instance.User.GetStarProgress(_currentCase.Id, quest.Scene);
                int pointsForNextStar = HiddenObjectSceneDefinitionUtils.GetPointsUntilNextStar(quest.Scene, starProgress);

                ShowHiddenObjectScenePopup(new HiddenObjectScenePopup.Params
                {
                    Entry = new HiddenObjectSceneEntry(quest.Scene, 0, starProgress, pointsForNextStar, null),
                    ThumbnailSprites = _thumbnailSpriteCollection,
                    OnPlay = delegate(HiddenObjectSceneEntry entry)
                    {
                        HandleHiddenObjectSceneSelected(quest.Scene);
                    },
                    OnBack = ShowHiddenObjectSceneUI,
                    OnLogin = HandleFacebookButton

                });
            }
            else if (quest.BonusScene != null)
            {
                HiddenObjectBonusScene bonusScene = null;
                // Finds the case's bonus scene whose definition matches the quest; with several
                // matches, the last one wins. With no match, nothing opens.
                foreach (HiddenObjectBonusScene caseBonusScene in _currentCase.BonusScenes)
                {
                    if (caseBonusScene.BonusSceneDefinition == quest.BonusScene)
                    {
                        bonusScene = caseBonusScene;
                    }
                }
                if (bonusScene == null)
                {
                    return;
                }
                float starProgress = MainController.Instance.User.GetStarProgress(_currentCase.Id, quest.BonusScene);
                int pointsForNextStar = HiddenObjectSceneDefinitionUtils.GetPointsUntilNextStar(quest.BonusScene.SceneDefinition, starProgress);

                ShowHiddenObjectScenePopup(new HiddenObjectScenePopup.Params
                {
                    Entry = new HiddenObjectSceneEntry(null, HiddenObjectSceneEntry.Flag.IsBonus, starProgress, pointsForNextStar, bonusScene),
                    ThumbnailSprites = _thumbnailSpriteCollection,
                    OnPlay = delegate(HiddenObjectSceneEntry entry)
                    {
                        HandleBonusSceneSelected(quest.BonusScene);
                    },
                    OnBack = ShowHiddenObjectSceneUI,
                    OnLogin = HandleFacebookButton

                });
            }
            else
            {
                ShowHiddenObjectSceneUI();
            }
        }

        /// <summary>
        /// Restores the bottom bar buttons and moves the highlight from the log to scenes, without
        /// a transition.
        /// </summary>
        private void OnCloseLogPressed()
        {
            HideCurrentPopup();
            _bottomBarUI.HideLogButtonBackground ();
            _bottomBarUI.ShowSceneButtonBackground();
        }

        /// <summary>
        /// True as soon as one available task is affordable: a hidden object task when energy
        /// covers the case's cost, or any other task when the user's stars cover its requirement.
        /// Example: energy 3 against a cost of 5 fails, but a 2-star task with 2 stars passes. An
        /// empty list gives false.
        /// </summary>
        private bool CanExecuteAnAvailableTask()
        {
            var user = MainController.Instance.User;
            var currentEnergy = MainController.Instance.HappyHourController.GetEnergyCostForCase(_currentCase);
            for (int i = 0; i < _availableTasks.Length; i++)
            {
                if (_availableTasks[i].CaseAction.ActionType == CaseAction.SceneType.HiddenObject)
                {
                    if (user.CurrentEnergy >= currentEnergy)
                        return true;
                }
                else
                {
                    if (user.GetStarsForCase(_currentCase.Id) >= _availableTasks[i].StarsRequired)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Recomputes the completed and available lists from the user's progress and re-initialises
        /// the evidence screen with them. The scene-wide _availableTasks is replaced as well.
        /// </summary>
        private void RefreshEvidenceScreen()
        {
            HashSet<string> caseProgress = MainController.Instance.User.GetCaseProgress(_currentCase.Id);
            _completedTasks = CaseManagerUtils.GetCompletedCaseElements(_currentCase, caseProgress);
            _availableTasks = CaseManagerUtils.GetCurrentCaseElements(_currentCase, caseProgress,true);
            var starsAvailableForCase = MainController.Instance.User.GetStarsForCase(_currentCase.Id); 
            var finishedTask = SessionState.Instance.FinishedTask;
            _evidenceUIGameobject.GetComponent<CaseHubSceneEvidenceUI>().Init(_currentCase, _currentCaseNum, _completedTasks, _availableTasks, finishedTask, _cluesSpriteCollection, _identifiersSpriteCollection, OnEvidenceClosePressed, GetEvidenceDelegates(), starsAvailableForCase);
        }

        private void SetupBottomUI()
        {
            var bottomBarUI = Instantiate(Resources.Load("UI/CaseScreenDisplayBar/UI_1920x1080")) as GameObject;
            bottomBarUI.name = "Case Screen Display Bar";
            bottomBarUI.transform.position += Vector3.forward * kZForeground;
            _bottomBarUI = bottomBarUI.GetComponent<CaseHubSceneBottomBarUI>();
            // The bottom bar's buttons open scenes, evidence, the log, case select and the
            // profile, and the bar also receives the brewable potion count.
            _bottomBarUI.Init(ShowHiddenObjectSceneUI, ShowEvidenceUI, ShowLogUI, HandleReturnToCaseSelect, ShowProfileScene, _numPotionsToBrew);
        }

        /// <summary>
        /// The single path for switching screens. A request for the current screen, or one made
        /// while a transition is still running, is ignored, and no tutorial step fires for it.
        /// Otherwise the tutorial tab steps are checked, the shown-event is raised, the bottom bar
        /// highlight moves, and the screen controller transitions from the old screen to the new
        /// one.
        /// </summary>
        private void TransitionToPrimaryScreen(PrimaryScreen primaryScreen, Action onComplete = null)
        {
            if (primaryScreen == _currentScreen)
            {
                return;
            }

            if (_primaryScreenController.IsTransitioning())
            {
                return;
            }

			// Handle tutorial transitions here
			if (_isTutorial)
			{
				if ((_tutorialState == TutorialState.WaitingForTaskListToBeSelected ||
                    _tutorialState == TutorialState.WaitingForTaskListToBeSelected2) && 
                    primaryScreen == PrimaryScreen.LogScreen)
				{
					_onTaskListSelected();
					// WaitingForTaskListToBeSelected becomes WaitingForTaskItemToBeClicked, and
					// WaitingForTaskListToBeSelected2 becomes WaitingForStarToBeSpent2. This
					// callback is kept rather than nulled.
					_tutorialState++;
				}
				else if (_tutorialState == TutorialState.WaitingForScenesTabToBeClicked && primaryScreen == PrimaryScreen.SceneScreen)
				{
					_onScenesTabSelected();
					_onScenesTabSelected = null;
					_tutorialState = TutorialState.WaitingForSceneToBeSelected;
				}
				else if (_tutorialState == TutorialState.WaitingForEvidenceTabToBeSelected && primaryScreen == PrimaryScreen.EvidenceScreen)
				{
					_onEvidenceTabClicked();
					_onEvidenceTabClicked = null;
					_tutorialState = TutorialState.WaitingForEvidenceToBeClicked;
				}
			}

			switch (primaryScreen)
            {
				case PrimaryScreen.BeastInfoScreen:
					if (OnBeastInfoShown != null) 
						OnBeastInfoShown ();
					break;
				case PrimaryScreen.EvidenceScreen:
                    if (OnEvidenceScreenShown != null) 
						OnEvidenceScreenShown ();
					break;
                case PrimaryScreen.LogScreen:
                    if (OnTaskListShown != null) 
						OnTaskListShown ();
					break;
                case PrimaryScreen.SceneScreen:
                    if (OnSceneSelectShown != null) 
						OnSceneSelectShown ();
					break;
				case PrimaryScreen.SceneSelectedScreen:
					if (OnSceneSelected != null) 
						OnSceneSelected ();
					break;
            }

            AudioLib.Instance.PlayOneShotSFX(_uiTransitionSound, 1);

            if (_bottomBarUI != null)
            {
                _bottomBarUI.HideButtonBackground(_currentScreen);
                _bottomBarUI.ShowButtonBackGround(primaryScreen);
            }


            // from is null when the current screen is Uninitialised.
            GameObject from = GetScreenGameObject(_currentScreen);
            GameObject to = GetScreenGameObject(primaryScreen);

            _primaryScreenController.TransitionBetweenScreens(from, to, onComplete);

            // NOTE: should probably listen for whether we're out, however messed up as tweening over two - from out then in
            if (_currentScreen == PrimaryScreen.EvidenceScreen)
            {
                for (var i = 0; i < _availableTasks.Length; i++)
                {
                    if (MainController.Instance.User.IsAnalysisInProgress(_currentCase, _availableTasks[i]))
                    {
                        var analysisTimeRemaining = MainController.Instance.User.GetAnalysisTimeRemaining(_availableTasks[i]);
                        
                        if (analysisTimeRemaining != null)
                            MainController.Instance.User.SendSwrveExitConsultationInProgress(_availableTasks[i].Id, (int)analysisTimeRemaining);
                    }
                }
            }

            // Updated before AllowMessageDisplay is called, because that method reads
            // _currentScreen; in-app messages are allowed only on scene select.
            _currentScreen = primaryScreen;
            SetupAndroidBackButtonBehaviour(primaryScreen);
            SwrveComponent.Instance.SDK.EnableShowMessages = AllowMessageDisplay();
        }

        private GameObject GetScreenGameObject(PrimaryScreen primaryScreen)
        {
            if (primaryScreen == PrimaryScreen.Uninitialised)
            {
                return null;
            }

            return _primaryScreensDictionary[primaryScreen];
        }

        /// <summary>
        /// Rebuilds the scene popup from the entry stored when the user left for the profile
        /// screen. Its play button picks the bonus path when the entry has a bonus scene with a
        /// definition, and the regular path otherwise.
        /// </summary>
        private void ShowScenePopupOnReturnFromProfileScreen()
        {
            if (SessionState.Instance.ScenePopupToReturnTo != null)
            {

                var parameters = new HiddenObjectScenePopup.Params
                {
                    Entry = (HiddenObjectSceneEntry)SessionState.Instance.ScenePopupToReturnTo,
                    ThumbnailSprites = _thumbnailSpriteCollection,
                    OnPlay = delegate(HiddenObjectSceneEntry entry)
                    {
                        if (entry.BonusScene != null && entry.BonusScene.BonusSceneDefinition != null)
                            HandleBonusSceneSelected(entry.BonusScene.BonusSceneDefinition);
                        else
                            HandleHiddenObjectSceneSelected(entry.Definition);
                    },
                    OnBack = ShowHiddenObjectSceneUI,
                    OnLogin = HandleFacebookButton

                };
                // With the current screen set to Uninitialised, the transition to the popup has no
                // old screen to hide and cannot be skipped as a repeat.
                _currentScreen = PrimaryScreen.Uninitialised;
                ShowHiddenObjectScenePopup(parameters);
                _bottomBarUI.FadeUIIn();
                // Cleared so that the next call to ShowHiddenObjectSceneUI goes to scene select.
                SessionState.Instance.ScenePopupToReturnTo = null;
            }
        }

        /// <summary>
        /// Clears the new-scene badge and re-enables the profile button. It reopens a stored scene
        /// popup if there is one, and otherwise goes to scene select.
        /// </summary>
        private void ShowHiddenObjectSceneUI()
        {
            // Like the other Show* entry points, this does nothing while the log's finish
            // animation plays or before the sprites have loaded.
            if (_logUIScript.AnimatingFinishTask || !_spriteCollectionsLoaded)
                return;
            _bottomBarUI.SetSceneNotificationNumber(0);
            _bottomBarUI.SetProfileButtonActive(true);
            if (SessionState.Instance.ScenePopupToReturnTo != null)
            {
                ShowScenePopupOnReturnFromProfileScreen();
            }
            else
            {
                TransitionToPrimaryScreen(PrimaryScreen.SceneScreen);
            }
        }

        private void ShowEvidenceUI()
        {
            if (_logUIScript.AnimatingFinishTask || !_spriteCollectionsLoaded)
                return;
			_bottomBarUI.SetEvidenceNotificationNumber (0);
			TransitionToPrimaryScreen(PrimaryScreen.EvidenceScreen);
		}

        /// <summary>
        /// Hides the quests part of the log before the transition. onFinished runs only if the
        /// transition happens.
        /// </summary>
        private void ShowLogUI(Action onFinished)
        {
            if (_logUIScript.AnimatingFinishTask || !_spriteCollectionsLoaded)
                return;
            _logUIScript.SetQuestsVisible(false);
            TransitionToPrimaryScreen(PrimaryScreen.LogScreen, onFinished);
        }

        private void ShowSceneSelectedUI()
        {
            if (_logUIScript.AnimatingFinishTask || !_spriteCollectionsLoaded)
                return;
            _bottomBarUI.SetLogAndEvidenceButtonsActive(true);
            TransitionToPrimaryScreen(PrimaryScreen.SceneSelectedScreen);
        }

        private void ShowLogUI()
        {
            ShowLogUI(null);
        }

        /// <summary>
        /// Transitions the log screen to itself, and toggleUIElements is passed to the controller
        /// to switch the log's contents.
        /// </summary>
        private void ToggleBeastQuestsUI(Action toggleUIElements)
        {
            if (_logUIScript.AnimatingFinishTask || !_spriteCollectionsLoaded)
                return;
            _primaryScreenController.TransitionBetweenScreens(_logUIGameobject, _logUIGameobject, null, toggleUIElements);
        }

        /// <summary>
        /// Users without an identity go to the profile setup scene; others go to the profile
        /// display.
        /// </summary>
        private void ShowProfileScene()
        {
            if (_logUIScript.AnimatingFinishTask || !_spriteCollectionsLoaded)
                return;
            if (!MainController.Instance.User.IsIdentitySet())
            {
                SceneManager.LoadScene(SceneManager.SceneName.Profile);
            }
            else
            {
                SceneManager.LoadScene(SceneManager.SceneName.ProfileDisplay);
            }
        }

        private void SetupHiddenObjectScenePopup()
        {
            GameObject hosPopupGo = Instantiate(Resources.Load("UI/HiddenObject_ScenePopup/UI_1920x1080")) as GameObject;
            hosPopupGo.name = "HiddenObject_ScenePopup";
            hosPopupGo.transform.position = hosPopupGo.transform.position.WithZ(kZScreens);
            _hiddenObjectScenePopup = hosPopupGo.GetComponent<HiddenObjectScenePopup>();
            _hiddenObjectScenePopup.gameObject.SetActive(false);
        }

        private void SetupProgressPopup()
        {
            GameObject progressPopupGo = Instantiate(Resources.Load("UI/ProgressPopup/UI_ProgressPopup_1920x1080")) as GameObject;
            progressPopupGo.name = "ProgressPopup";
            // The progress popup is placed at the origin at kZProgressPopup depth, not at its
            // prefab position.
            progressPopupGo.transform.position = Vector3.forward * kZProgressPopup;
            _progressPopup = progressPopupGo.GetComponent<ProgressPopupUi>();
            _progressPopup.gameObject.SetActive(false);
        }

        private void SetupHosSetupConfirm()
        {
            GameObject confirmSetupGo = Instantiate(Resources.Load("UI/HiddenObject_ConfirmationOfSetup/UI_1920x1080")) as GameObject;
            confirmSetupGo.transform.position = confirmSetupGo.transform.position.WithZ(kZOverlay);
            _hosSetupPopup = confirmSetupGo.GetComponent<HiddenObjectSceneSetup>();
            _hosSetupPopup.name = "HosSetupConfirm";
            _hosSetupPopup.gameObject.SetActive(false);
        }
        
        private void SetupPotionBrewingPopup()
        {
            _potionBrewingPopup = PotionBrewingPopupUi.Instantiate(kZOverlay);
        }

        /// <summary>
        /// Ignored while the log's finish animation plays. Otherwise the bottom bar fades out and
        /// case select loads.
        /// </summary>
        private void HandleReturnToCaseSelect()
        {
            if (_logUIScript.AnimatingFinishTask)
                return;
            _bottomBarUI.FadeUIOut();
            SceneManager.LoadScene(SceneManager.SceneName.CaseSelect);

        }

        /// <summary>
        /// Fades the bottom bar out and calls the callback 0.8 seconds later.
        /// </summary>
        private IEnumerator FadeOutBottomBar(Action callback)
        {
            _bottomBarUI.FadeUIOut();
            yield return new WaitForSeconds(0.8f);

            if (callback != null)
                callback();
        }

        /// <summary>
        /// Only re-enables the bottom bar's log, evidence and profile buttons; the popup itself is
        /// hidden by the screen transition.
        /// </summary>
        private void HideCurrentPopup()
        {
            _bottomBarUI.SetLogAndEvidenceButtonsActive(true);
            _bottomBarUI.SetProfileButtonActive(true);
        }

        /// <summary>
        /// Completes the tutorial's scene-select step when it is waiting. It disables the log and
        /// evidence buttons while the popup is shown, and fills the popup with the case number,
        /// paper sprite, current time and the user's name.
        /// </summary>
        private void ShowHiddenObjectScenePopup(HiddenObjectScenePopup.Params parameters)
        {
            if (_isTutorial && _tutorialState == TutorialState.WaitingForSceneToBeSelected)
            {
                _onSceneSelected();
                _onSceneSelected = null;
                _tutorialState = TutorialState.WaitingForEnergyToBeSpent;

            }
            
            _bottomBarUI.SetLogAndEvidenceButtonsActive(false);
            _hiddenObjectScenePopup.Init(parameters, _currentCaseNum, _background.GetPaperSprite(), DateTime.Now, _userName);
            ShowSceneSelectedUI();

            // Set after the transition's own back button setup, so the popup's back action
            // replaces it.
            MainController.Instance.AndroidBackButton.SetBackButton(parameters.OnBack);
        }

        /// <summary>
        /// Opens the potion and partner setup popup over the abstract background. It records the
        /// scene mode so that later refreshes use it. The last Init argument is true only for
        /// time-mode bonus scenes; a null mode gives false.
        /// </summary>
        private void ShowHosSetupConfirmPopup(Action<Potion[], IPartner> onContinue, HiddenObjectSceneBonusDefinition.BonusSceneMode? sceneMode = null)
        {
            var user = MainController.Instance.User;
            var potionData = MainController.Instance.CMSData.PotionData;
            var ownedPotions = PotionDataUtils.GetUserPotions(user, potionData);
      
            _inHiddenObjectSetupConfirm = true;
            _hosSetupSceneMode = sceneMode;
            _hosSetupPopup.Init(
                onContinue,
                ownedPotions,
                ShowEnergyDepletionWarning,
                () => ShowPotionsSceneUI(sceneMode),
                HideHiddenObjectSetup,
                ()=> RefreshKnownPotions (sceneMode),
                user.CanUserBrewThisPotion,
                sceneMode == HiddenObjectSceneBonusDefinition.BonusSceneMode.Time && sceneMode != null);

            if (OnSceneSetupShown != null)
			{
				OnSceneSetupShown();
			}
            _abstractBackground.transform.position = _abstractBackground.transform.position.WithZ(_hosSetupPopup.transform.position.z + 5.0f);
            // The background is placed 5 units behind the popup and fades in over 0.5 seconds, and
            // the popup shows only after the fade completes.
            _abstractBackground.FadeInAbstractBackground(0.5f, () => _hosSetupPopup.Show());
	    }

        /// <summary>
        /// Raises the stat bar in front of the skill tree. When opened from the setup popup, it
        /// hides the popup, shows the tree without a fade at upgrade index potionLevel - 1 (level 2
        /// shows index 1, the default 0 gives -1), and back closes the tree. Otherwise the tree
        /// fades in. In both cases the previous back action is restored when back is pressed.
        /// </summary>
        private void ShowTrainingUI(int potionLevel = 0)
        {
            _userStatUI.transform.position = _userStatUI.transform.position.WithZ(kZTrainingUI - 6.0f); //Raise the userstat with the skill tree
            
            //Handle deferred transition to the Skill tree from Hidden Object Setup
            if (_hosSetupPopup.gameObject.activeInHierarchy)
            {
                _hosSetupPopup.gameObject.SetActive(false);
                _trainingUIScript.ShowSkillTreeWithoutBGFade();
                _trainingUIScript.DisplayUpgrades(potionLevel - 1);
                var curBackAction = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
                MainController.Instance.AndroidBackButton.SetBackButton(() =>
                {
                    CloseSkillTree();
                    MainController.Instance.AndroidBackButton.SetBackButton(curBackAction);
                });
            }

            else
            {
                _trainingUIScript.ShowSkillTreeWithBGFade();
                var curBackAction = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
                MainController.Instance.AndroidBackButton.SetBackButton(() =>
                {
                    _trainingUIScript.HideSkillTreeWithBGFade();
                    MainController.Instance.AndroidBackButton.SetBackButton(curBackAction);
                });
            }
        }

        /// <summary>
        /// Users who have not seen the potions tutorial confirm first, and cancel does nothing.
        /// Others go straight to the skill tree.
        /// </summary>
        private void ShowEnergyDepletionWarning(int potionLevel = 0)
        {
            //#tutorial - showmessage - if tutorial has been seen, skip straight to potion tree
            if (!MainController.Instance.User.HasSeenPotionsTutorial())
            {
                MainController.Instance.PopupController.Game.ShowPrompt(
                    Localiser.Localise("are_you_sure"),
                    Localiser.Localise("exit_to_case_files_query_energy_msg"),
                    Localiser.Localise("button_ok"),
                    () => ShowTrainingUI(potionLevel),
                    Localiser.Localise("cancel"),
                    () => { return;}
                    );
            }
            else
            {
                ShowTrainingUI(potionLevel);
            }
        }

        /// <summary>
        /// Swaps the setup popup for the potion brewing screen. Closing, or upgrading a potion,
        /// hides brewing and refreshes the setup popup, which shows it again. An upgrade also
        /// points the skill tree at index potionLevel - 1.
        /// </summary>
        private void ShowPotionsSceneUI(HiddenObjectSceneBonusDefinition.BonusSceneMode? sceneMode = null)
        {
            var user = MainController.Instance.User;
            _potionBrewingPopup.gameObject.SetActive(true);
            Action closePotionSceneAction = () => HidePotionsSceneUIAndRefreshKnownPotions(sceneMode);
            Action<int> onPotionUpgrade = (potionLevel) =>
            {
                HidePotionsSceneUIAndRefreshKnownPotions(sceneMode);
                _trainingUIScript.DisplayUpgrades(potionLevel - 1);
            };
            _potionBrewingPopup.Init(user.GetPotionInfos(), closePotionSceneAction, null, user.BrewPotion, onPotionUpgrade, false);
            MainController.Instance.AndroidBackButton.SetBackButton(closePotionSceneAction);
            _hosSetupPopup.gameObject.SetActive(false);
        }

        private void HidePotionsSceneUIAndRefreshKnownPotions(HiddenObjectSceneBonusDefinition.BonusSceneMode? sceneMode = null)
        {
            _potionBrewingPopup.gameObject.SetActive(false);

            //Refresh the Hidden Object Setup Popup once the Potion Brewing screen data has been saved.
            RefreshKnownPotions(sceneMode);
        }

        /// <summary>
        /// Reloads the user's potions into the setup popup, with the same time-mode flag rule as
        /// ShowHosSetupConfirmPopup, and shows it.
        /// </summary>
        private void RefreshKnownPotions(HiddenObjectSceneBonusDefinition.BonusSceneMode? sceneMode)
        {
            var user = MainController.Instance.User;
            var potionData = MainController.Instance.CMSData.PotionData;
            var ownedPotions = PotionDataUtils.GetUserPotions(user, potionData);

            _hosSetupPopup.RefreshPotions(ownedPotions, sceneMode == HiddenObjectSceneBonusDefinition.BonusSceneMode.Time && sceneMode != null); //Refresh owned potions.
            _hosSetupPopup.Show();
        }

        protected override bool AllowMessageDisplay()
        {
            return base.AllowMessageDisplay() && _currentScreen == PrimaryScreen.SceneScreen;
        }

        /// <summary>
        /// Starts a login only when no account is linked.
        /// </summary>
        private void HandleFacebookButton()
        {
            if (FacebookManager.Instance.IsFacebookLinked())
            {
                // if fb linked leaderboard pane should be appearing
            }
            else
            {
                FacebookManager.Instance.Login(OnFacebookLogin, true);
            }
        }

        /// <summary>
        /// On a successful login, sends the signup event tagged "HOSPopup" and refreshes the scene
        /// popup's leaderboard.
        /// </summary>
        private void OnFacebookLogin(bool success)
        {
            if (success)
            {
                var user = MainController.Instance.User;
                if (user != null)
                {
                    user.SendFBSignupEvent("HOSPopup");
                }

                if (_hiddenObjectScenePopup != null)
                {
                    _hiddenObjectScenePopup.RefreshLeaderboardPostFBLogin();
                }
            }
        }

        /// <summary>
        /// Sets what the Android back button does on each screen. Evidence and the chosen-scene
        /// popup go back to scene select, beast info goes back to the log, and scene select returns
        /// to case select. The log goes to scene select, or to case select when it was opened by
        /// the quests shortcut.
        /// </summary>
        private void SetupAndroidBackButtonBehaviour(PrimaryScreen primaryScreen)
        {
            switch (primaryScreen)
            {
                case PrimaryScreen.EvidenceScreen:
                    MainController.Instance.AndroidBackButton.SetBackButton(() =>
                    {
                        TransitionToPrimaryScreen(PrimaryScreen.SceneScreen);
                    });
                    break;
                case PrimaryScreen.LogScreen:
                    if (SessionState.Instance.GoStraightToBeastQuests)
                    {
                        MainController.Instance.AndroidBackButton.SetBackButton(() =>
                        {
                            SessionState.Instance.GoStraightToBeastQuests = false;
                            SceneManager.LoadScene(SceneManager.SceneName.CaseSelect);
                        });
                    }
                    else
                    {
                        MainController.Instance.AndroidBackButton.SetBackButton(() =>
                        {
                            // Hides the quests part of the log once the transition to scene select
                            // finishes.
                            TransitionToPrimaryScreen(PrimaryScreen.SceneScreen, () => _logUIScript.SetQuestsVisible(false));
                        });
                    }
                    break;
                case PrimaryScreen.BeastInfoScreen:
                    MainController.Instance.AndroidBackButton.SetBackButton(() =>
                    {
                        TransitionToPrimaryScreen(PrimaryScreen.LogScreen);
                    });
                    break;
                    case PrimaryScreen.SceneScreen:
                    MainController.Instance.AndroidBackButton.SetBackButton(HandleReturnToCaseSelect);
                    break;
                    case PrimaryScreen.SceneSelectedScreen:
                    MainController.Instance.AndroidBackButton.SetBackButton(() =>
                    {
                        TransitionToPrimaryScreen(PrimaryScreen.SceneScreen);
                    });
                    break;
            }
        }

        //called when clicking return to scenes button on leaderboard fb pane
        private void HideHOSScenePopup()
        {
            // Only acts while the popup exists and is visible; back then returns to case select.
            if (_hiddenObjectScenePopup != null && _hiddenObjectScenePopup.gameObject.activeInHierarchy)
            {
                _hiddenObjectScenePopup.gameObject.SetActive(false);
                MainController.Instance.AndroidBackButton.SetBackButton(HandleReturnToCaseSelect);
            }
        }

        /// <summary>
        /// Closes the setup popup. The abstract background fades out over 0.5 seconds before back
        /// restores scene select's behaviour. The flag is cleared even when the popup is already
        /// hidden.
        /// </summary>
        private void HideHiddenObjectSetup()
        {
            _inHiddenObjectSetupConfirm = false;
            if (_hosSetupPopup.gameObject.activeInHierarchy)
            {
                _hosSetupPopup.gameObject.SetActive(false);
                _abstractBackground.FadeOutAbstractBackground(0.5f, () => SetupAndroidBackButtonBehaviour(PrimaryScreen.SceneScreen));
            }
        }

        /// <summary>
        /// When the store opens over this scene while the skill tree is active, the tree is hidden,
        /// and the stat bar's depth is restored only once the store closes.
        /// </summary>
        private void OnStoreClick()
        {
            if ( (gameObject.activeInHierarchy) && (_trainingUIScript.gameObject.activeSelf ))
            {
                HideSkillTree();
                MainController.Instance.StoreManager.RegisterForOnClose(RestoreUIStatPosition);
            }
        }
    }
}
