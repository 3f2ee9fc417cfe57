/*
 * Runs one hidden-object search, from loading its assets to returning to the case flow. Init loads
 * the scene and location bundles, and only then does SetUpScene build the items, clues, bonus
 * drops, clock, multiplier, hints and HUD. BeginPlay and StartGame then start the search,
 * directly, after a countdown, or when the tutorial hands over. During play, Update drives the
 * clock and the multiplier decay. Taps arrive through OnItemTapped, and misses are detected one
 * frame later from the global gesture release. _tapHandledFrame is the shared marker that keeps a
 * handled tap from also counting as a miss. GameComplete runs once and freezes the state, works
 * out the bonuses, records the completion on the user, and shows the results, whose buttons
 * replay, continue or leave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CMS;
using Localisation;
using Rennelor;
using Unicorn.Gateway.Api.Events;
using UnityEngine;

namespace Unicorn.Scenes.HiddenObject
{
    /// <summary>
    /// Runs one hidden-object scene in one of its four modes: builds the items and the HUD, takes
    /// taps, mistaps, hints and potions, keeps score, multiplier and time, records the start and
    /// the completion on the profile, shows the results and returns to the case flow.
    /// </summary>
    public class HiddenObjectScene : SceneController
    {
        /// <summary>
        /// The mode decides the scoring rule, the clock, whether a multiplier exists and how items
        /// are chosen. Standard is used for every non-bonus scene.
        /// </summary>
        public enum GameMode
        {
            Standard,
            Mirror,
            TimeAttack,
            SpotTheDifference
        }

        public struct RewardSoftCurrencyArgs
        {
            /// <summary>
            /// The world point where the reward trail effect starts.
            /// </summary>
            public Vector3 _from;
        }

        public struct RewardXpArgs
        {
            public Vector3 _from;
        }

        private const string kHudPrefab = "UI/HiddenObject_HUD/UI_1920x1080";
        private const string kResultsPrefab = "UI/HiddenObject_Results/UI_1920x1080";
        private const string kPausePrefab = "UI/PauseMenu/UI_1920x1080";
        /// <summary>
        /// Seconds the hint highlight is shown on the hinted item.
        /// </summary>
        private const float kHintFXDuration = 1.5f;
        /// <summary>
        /// Seconds between the end of play and the results popup, which leaves time for the
        /// game-complete banner.
        /// </summary>
        private const float kResultsDelay = 2.5f;

        /// <summary>
        /// Raised with the results popup before it is initialised, so a listener such as a tutorial
        /// can attach to it first.
        /// </summary>
        public event Action<ScorePopup> OnSpawnScorePopup;
        public event Action OnPlayAgainClicked;
        public event Action OnContinueClicked;

        #pragma warning disable 0649
        [SerializeField] private HiddenObjectSceneGameContent GameContent;
        [SerializeField] private PinchAndZoom PinchAndZoom;
        #pragma warning restore 0649

        private User _user;
        private CMSData _cms;
        private HiddenObjectSceneSettings _settings;
        private HiddenObjectSceneGameOptions _options;
        private Case _case;
        private HiddenObjectSceneDefinition _sceneDef;
        private HiddenObjectSceneBonusDefinition _bonusDef;
        private GameMode _gameMode;
        private string _sceneId;
        /// <summary>
        /// Star progress before this play, for example 2.4. Its whole part gives _starsEarned,
        /// which picks the difficulty; the results animate from this value.
        /// </summary>
        private float _previousStarProgress;
        private int _starsEarned;

        private HiddenObjectUI _ui;
        private PausePopupUI _pausePopup;
        private tk2dSpriteCollectionData _spriteCollection;
        private AudioClip _hintSound;

        /// <summary>
        /// Items still to find, clues first. Found items are removed, and an empty list ends the
        /// game as complete.
        /// </summary>
        private List<HiddenObject> _targets = new List<HiddenObject>();
        /// <summary>
        /// Targets not yet shown in a label slot, in the order they will be shown.
        /// </summary>
        private List<HiddenObject> _unlisted = new List<HiddenObject>();
        /// <summary>
        /// Which target each HUD label slot shows. A null entry is an empty slot, and the array is
        /// sized from the HUD in SetUpScene.
        /// </summary>
        private HiddenObject[] _labels = new HiddenObject[0];
        private int _totalTargets;
        private readonly List<ItemFound> _itemsFound = new List<ItemFound>();

        private bool _isInPlay;
        private bool _paused;
        /// <summary>
        /// The index returned when music is paused, handed back to resume the same music.
        /// </summary>
        private int _pausedMusic = -1;
        /// <summary>
        /// Frame of the last tap handled by an item, the hint button or pause. A release in that
        /// same frame is not counted as a miss.
        /// </summary>
        private int _tapHandledFrame = -1;
        /// <summary>
        /// Seconds of play, excluding paused frames.
        /// </summary>
        private float _elapsed;
        /// <summary>
        /// Seconds since the last find. It drives the per-item time bonus and the tutorial pulse.
        /// </summary>
        private float _sinceLastFind;
        private float _timeLimit;
        private float _timeLeft;
        private bool _timeFrozen;
        private bool _timerPulsing;

        private int _baseScore;
        private int _timeBonus;
        private int _hintBonus;
        private int _mistapCount;

        /// <summary>
        /// Zero-based multiplier level: level N scores as xN+1.
        /// </summary>
        private int _multiplierLevel;
        /// <summary>
        /// Highest level allowed. 0 means no multiplier, and int.MaxValue means no cap.
        /// </summary>
        private int _maxMultiplierLevel;
        private int _maxMultiplierReached;
        private int _multiplierDroppedCount;
        private float _multiplierTimer;
        /// <summary>
        /// Decay time of the current level. _multiplierTimer counts down from it, and reaching zero
        /// drops one level.
        /// </summary>
        private float _multiplierCooldown;
        /// <summary>
        /// Seconds spent at the current level since it was last entered.
        /// </summary>
        private float _secondsInLevel;
        private float[] _maxSecondsInMultiplier;

        /// <summary>
        /// Length of the current time-attack item set. _itemSetTimer counts it down.
        /// </summary>
        private float _itemSetTime;
        private float _itemSetTimer;
        /// <summary>
        /// Finds in a row inside time-attack item sets. It picks the time added per find and resets
        /// on a miss or when a set times out.
        /// </summary>
        private int _successLevel;

        private int _hintsLeft;
        private int _hintsAllowed;
        private int _hintsUsed;
        /// <summary>
        /// True while the hint button may be used. Each use clears it until a cooldown or recharge
        /// sets it again.
        /// </summary>
        private bool _hintReady;

        private CMS.Tutorial _tutorial;
        private HiddenObjectSceneTutorialController _tutorialController;
        private bool _isTutorial;
        private Action _onTutorialBegin;
        private Action _onTutorialFirstItemFound;
        private Action _onTutorialHintReady;
        private Action _onTutorialFirstHintUsed;
        /// <summary>
        /// The item hinted by the tutorial's first hint. Finding it triggers the zoom tutorial.
        /// </summary>
        private HiddenObject _tutorialHintedItem;
        /// <summary>
        /// The single item made to pulse in the tutorial. Once set it is never cleared, so at most
        /// one item pulses per scene.
        /// </summary>
        private HiddenObjectItem _pulsingItem;

        #region Set up

        /// <summary>
        /// Collects the session's scene and bonus definitions, mode and star progress, starts the
        /// music, then loads both asset bundles. Everything after that runs in the load callback,
        /// so no scene content exists until the bundles arrive.
        /// </summary>
        protected override void Init()
        {
            MainController main = MainController.Instance;
            _user = main.User;
            _cms = main.CMSData;
            _settings = _cms.HiddenObjectSceneSettings;
            _options = SessionState.Instance.GameOptions.HiddenObjectSceneGameOptions;
            main.GetUserStatUI().SetActive(false);

            _case = main.CaseManager.GetCurrentCase();
            _bonusDef = SessionState.Instance.IsBonusMode ? SessionState.Instance.HiddenObjectSceneBonusDefinition : null;
            _sceneDef = _bonusDef != null ? _bonusDef.SceneDefinition : SessionState.Instance.HiddenObjectSceneDefinition;
            _gameMode = GetGameMode(_bonusDef);
            _sceneId = _bonusDef != null ? _bonusDef.Id : _sceneDef.Id;
            _previousStarProgress = _bonusDef != null ? _user.GetStarProgress(_case.Id, _bonusDef) : _user.GetStarProgress(_case.Id, _sceneDef);
            // The floor of the star progress picks the difficulty; for example, 2.4 gives 2 stars.
            _starsEarned = Mathf.FloorToInt(_previousStarProgress);
            _hintSound = Resources.Load("sfx_projectunicorn_hint_pulse") as AudioClip;

            MusicPlayer.Instance.PlayMusic(_sceneDef.Music, 0.5f);

            string sceneUri = _sceneDef.GetAssetBundleUri();
            string locationUri = _sceneDef.Location.GetAssetBundleUri();
            // Keys are bundle URIs and values are their cache versions. Both bundles load as one
            // group, and the callback receives them keyed the same way.
            var bundles = new Dictionary<string, int>();
            bundles[sceneUri] = _sceneDef.GetAssetBundleCacheVersion();
            bundles[locationUri] = _sceneDef.Location.GetAssetBundleCacheVersion();

            AssetBundleManager.LoadGroupFromCacheOrDownload(bundles, loaded =>
            {
                AssetBundle sceneBundle = loaded[sceneUri];
                TextAsset layout = sceneBundle.LoadAsset(_sceneDef.ItemsMarkup) as TextAsset;
                UnityEngine.Object spritesAsset = sceneBundle.LoadAsset(_sceneDef.ItemsSpriteCollection);
                _spriteCollection = ((GameObject)Instantiate(spritesAsset)).GetComponent<tk2dSpriteCollectionData>();
                UnityEngine.Object locationAsset = loaded[locationUri].LoadAllAssets()[0];

                // The scene finishes initialising only once its content exists.
                base.Init();
                SetUpScene(layout, locationAsset);
            }, true, true);
        }

        /// <summary>
        /// A null bonus definition means a normal scene. An unknown bonus type throws rather than
        /// guessing a mode.
        /// </summary>
        private static GameMode GetGameMode(HiddenObjectSceneBonusDefinition bonusDef)
        {
            if (bonusDef == null)
            {
                return GameMode.Standard;
            }
            switch (bonusDef.BonusType)
            {
                case HiddenObjectSceneBonusDefinition.BonusSceneMode.Time:
                    return GameMode.TimeAttack;
                case HiddenObjectSceneBonusDefinition.BonusSceneMode.Mirror:
                    return GameMode.Mirror;
                case HiddenObjectSceneBonusDefinition.BonusSceneMode.SpotTheDifference:
                    return GameMode.SpotTheDifference;
                default:
                    throw new Exception("Unhandled bonus scene mode '" + bonusDef.BonusType + "'!");
            }
        }

        /// <summary>
        /// Fills the background and item lists, wires taps and bonus drops onto tappable items,
        /// then sets up the clock, multiplier, tutorial, HUD, hints, pause popup and input
        /// listeners. The order matters: the HUD reads _timeLeft and _multiplierLevel, and its Init
        /// receives _isTutorial, so time, multiplier and tutorial are set up before it.
        /// </summary>
        private void SetUpScene(TextAsset layout, UnityEngine.Object locationAsset)
        {
            GameContent.InitBackground(locationAsset, _gameMode);

            var display = new List<HiddenObject>();
            var toFind = new List<HiddenObject>();
            var clues = new List<HiddenObject>();
            if (_gameMode == GameMode.SpotTheDifference)
            {
                BuildSpotTheDifferenceSets(layout, display, toFind);
                // The unchanged items are only shown; the differences are the tappable ones.
                GameContent.InitObjects(_spriteCollection, display, _settings, _gameMode, false);
                GameContent.InitObjects(_spriteCollection, toFind, _settings, _gameMode);
                // From here on only the differences get tap handlers and bonus rolls.
                display = toFind;
            }
            else
            {
                // Fills display, toFind and clues through ref, based on the stars earned, the
                // case's clues and the shuffle option.
                HiddenObjectUtils.GenerateHiddenObjectSets(ref display, ref toFind, ref clues, layout, _sceneDef, _starsEarned, _gameMode, GetCaseClues(), _options.AreObjectShuffled);
                GameContent.InitObjects(_spriteCollection, display, _settings, _gameMode);
            }

            // Clues count as items to find and are listed first.
            _targets.AddRange(clues);
            _targets.AddRange(toFind);
            _totalTargets = _targets.Count;

            DroprateDefinition droprate = _bonusDef != null ? _bonusDef.DroprateDefinition : _sceneDef.DroprateDefinition;
            // Items without a scene object are skipped. Decoys get a tap handler, so tapping them
            // counts as a miss in OnItemTapped, but only targets can carry a bonus item.
            foreach (HiddenObject hiddenObject in display)
            {
                GameObject itemObject = GameContent.GetHiddenObjectBySpriteId(hiddenObject.SpriteId);
                if (itemObject == null)
                {
                    continue;
                }
                HiddenObjectItem item = itemObject.GetComponent<HiddenObjectItem>();
                itemObject.GetComponent<tk2dUIItem>().OnClick += () => OnItemTapped(item);
                BonusItem? bonusItem = _targets.Contains(hiddenObject) ? RollBonusItem(droprate) : null;
                if (bonusItem.HasValue)
                {
                    item.SetBonusItem(bonusItem.Value);
                }
            }

            SetUpTimeAndMultiplier();
            SetUpTutorialController();

            _ui = (Instantiate(Resources.Load(kHudPrefab)) as GameObject).GetComponent<HiddenObjectUI>();
            _ui.Init(_options.ObjectSearchMode, _options.ItemDisplayOption, SessionState.Instance.ActivePotions, UseHint, Pause, _gameMode, PinchAndZoom, _isTutorial);
            _ui.SetItemHolderActive(_gameMode != GameMode.SpotTheDifference);
            // One label per text slot in the HUD's item holder.
            _labels = new HiddenObject[CountLabelSlots()];
            _ui.SetPartner(SessionState.Instance.ActivePartner);
            _ui.SetTime(Mathf.CeilToInt(_timeLeft));
            _ui.SetMultiplier(_multiplierLevel, false);
            if (_gameMode == GameMode.SpotTheDifference)
            {
                PinchAndZoom.SetAsSpotTheDifferenceMode();
                _ui.SetupSpotTheDifferenceSeparators(_totalTargets);
                _ui.SetNumberOfItemsFound(0, _totalTargets);
            }
            else
            {
                _ui.SetNumberOfItemsToFind(_totalTargets);
            }

            SetUpHints();

            _pausePopup = (Instantiate(Resources.Load(kPausePrefab)) as GameObject).GetComponent<PausePopupUI>();
            _pausePopup.Init(ExitScene, true);
            _pausePopup.gameObject.SetActive(false);
            MainController.Instance.AndroidBackButton.SetBackButton(Pause);
            MainController.Instance.RegisterForApplicationPause(OnAppPause);
            // Global release events feed miss detection. OnDestroy removes both subscriptions.
            IT_Gesture.onMouse1UpE += OnTapReleased;
            IT_Gesture.onTouchUpPosE += OnTapReleased;

            // Play begins only once the HUD has finished tweening in.
            _ui.TweenInUI(BeginPlay, _gameMode == GameMode.SpotTheDifference);
        }

        /// <summary>
        /// Clues apply only to a normal scene played as the active case element. Otherwise the
        /// result is an empty array, never null.
        /// </summary>
        private Clue[] GetCaseClues()
        {
            CaseElement element = MainController.Instance.CaseManager.ActiveCaseElement;
            if (_bonusDef == null && IsElementOfThisScene(element) && element.CaseAction.Clues != null)
            {
                return element.CaseAction.Clues;
            }
            return new Clue[0];
        }

        /// <summary>
        /// Sorts layout items into the pool of possible differences and the shown-only items. A
        /// sprite id in both sets goes to the pool, and an id in neither is left out. It then moves
        /// a random pick from the pool into differences. The number is taken from the settings by
        /// star count, clamped to the last entry: with 3 entries and 5 stars, index 2 is used. The
        /// pick never exceeds the pool size.
        /// </summary>
        private void BuildSpotTheDifferenceSets(TextAsset layout, List<HiddenObject> display, List<HiddenObject> differences)
        {
            SpotTheDifferenceDefinition definition = _bonusDef.SpotTheDifferenceDefinition;
            var displayIds = new HashSet<string>(definition.ItemsToDisplay.Items.Select(item => item.SpriteId));
            var poolIds = new HashSet<string>(definition.HiddenItemsPool.Items.Select(item => item.SpriteId));
            var pool = new List<HiddenObject>();
            foreach (HiddenObject hiddenObject in HiddenObjectUtils.ParseLayoutJSON(layout.text))
            {
                if (poolIds.Contains(hiddenObject.SpriteId))
                {
                    pool.Add(hiddenObject);
                }
                else if (displayIds.Contains(hiddenObject.SpriteId))
                {
                    display.Add(hiddenObject);
                }
            }

            int[] numbers = _cms.SpotTheDifferenceSettings.NumberOfDifferences;
            int count = SpotTheDifferenceSettingsUtils.GetNumberOfDifferences(_cms.SpotTheDifferenceSettings, Mathf.Min(_starsEarned, numbers.Length - 1));
            HiddenObjectUtils.RandomlyMoveElementsToSelectedItems(pool, differences, Mathf.Min(count, pool.Count));
        }

        /// <summary>
        /// Sets the clock from the star count (time attack clamps to its last table entry) and the
        /// highest multiplier level per mode. Spot-the-difference uses one level per
        /// MultiplierTimes entry, and time attack has no multiplier. _timeFrozen starts from the
        /// infinite-time cheat.
        /// </summary>
        private void SetUpTimeAndMultiplier()
        {
            if (_gameMode == GameMode.TimeAttack)
            {
                int[] timePerStar = _cms.BonusModeTimeAttackSettings.TimePerStar;
                _timeLimit = BonusModeTimeAttackSettingsUtils.GetTimeLimitFromStarsEarned(timePerStar, Mathf.Min(_starsEarned, timePerStar.Length - 1));
            }
            else
            {
                _timeLimit = HiddenObjectSceneDefinitionUtils.GetProgressionDefinitionFromStarsEarned(_sceneDef, _starsEarned).TimeLimit;
            }
            _timeLeft = _timeLimit;
            _timeFrozen = Cheats.Instance.InfiniteHiddenObjectTime;

            if (_gameMode == GameMode.SpotTheDifference)
            {
                _maxMultiplierLevel = _cms.SpotTheDifferenceSettings.MultiplierTimes.Length;
            }
            else if (_gameMode == GameMode.TimeAttack)
            {
                _maxMultiplierLevel = 0;
            }
            else
            {
                // The base cap is the highest multiplier shown (x N is level N - 1); the
                // cap-increase skill raises it.
                int maxMultiplier = _settings.MaxMultiplierBase + _user.CalculateMostRecentPurchasedSkillIncrease(Skill.Types.score_multiplier_cap_increase);
                // For example, base 5 plus a skill increase of 1 gives x6, which is level 5 when
                // capped.
                _maxMultiplierLevel = _options.IsMultiplierCapped ? Mathf.Max(0, maxMultiplier - 1) : int.MaxValue;
            }
            // Without a cap, the levels past the base cap share the last entry.
            _maxSecondsInMultiplier = new float[Mathf.Min(_maxMultiplierLevel, Mathf.Max(_settings.MaxMultiplierBase, 1)) + 1];
        }

        /// <summary>
        /// Counts only the first ItemNameHolder found, and gives 0 when the HUD has none or its
        /// TextItems is null.
        /// </summary>
        private int CountLabelSlots()
        {
            foreach (ItemNameHolder holder in _ui.GetComponentsInChildren<ItemNameHolder>())
            {
                return holder.TextItems == null ? 0 : holder.TextItems.Length;
            }
            return 0;
        }

        /// <summary>
        /// Starts from the partner's stored hints, or the default when no partner is active. The
        /// max-out potion overrides this. For example, with MaxHintsAvailable 8, any start is
        /// clamped to 5. _hintsAllowed keeps the clamped start for the statistics.
        /// </summary>
        private void SetUpHints()
        {
            IPartner partner = SessionState.Instance.ActivePartner;
            _hintsLeft = partner != null ? partner.GetStoredHints() : _settings.HintsAvailable;
            if (HasPotion(Potion.Types.MaxOutHints))
            {
                _hintsLeft = _settings.MaxHintsAvailable;
            }
            // The HUD shows at most five hint stars.
            _hintsLeft = Mathf.Clamp(_hintsLeft, 0, Mathf.Min(_settings.MaxHintsAvailable, 5));
            _hintsAllowed = _hintsLeft;
            _ui.SetHintsLeft(_hintsLeft, false);
        }

        /// <summary>
        /// Loads the current tutorial's controller prefab. An in-scene controller also switches
        /// pinch-and-zoom into tutorial mode. A results controller only hooks in its callbacks.
        /// </summary>
        private void SetUpTutorialController()
        {
            _tutorial = TutorialUtils.GetCurrentTutorial(_cms.TutorialData, SceneManager.SceneName.HiddenObject, _user, _case);
            if (_tutorial == null)
            {
                return;
            }

            GameObject controllerObject = Instantiate(Resources.Load("Controllers/" + _tutorial.ControllerPrefab)) as GameObject;
            _tutorialController = controllerObject.GetComponent<HiddenObjectSceneTutorialController>();
            if (_tutorialController != null)
            {
                _tutorialController.Init(_tutorial);
                _tutorialController.SetupCustomCallbacks(this);
                PinchAndZoom.SetAsTutorial();
                return;
            }

            HiddenObjectResultsTutorialController resultsController = controllerObject.GetComponent<HiddenObjectResultsTutorialController>();
            if (resultsController != null)
            {
                resultsController.Init(_tutorial);
                resultsController.SetupCustomCallbacks(this);
            }
        }

        #endregion

        #region Tutorial

        /// <summary>
        /// Stores one-shot callbacks that fire at the tutorial's milestones. Setting _isTutorial
        /// stops the clock and the app-pause popup, and it limits the results to Continue.
        /// </summary>
        public void SetUpTutorial(Action beginTutorial, Action firstItemFound, Action hintReady, Action firstHintUsed)
        {
            _isTutorial = true;
            _onTutorialBegin = beginTutorial;
            _onTutorialFirstItemFound = firstItemFound;
            _onTutorialHintReady = hintReady;
            _onTutorialFirstHintUsed = firstHintUsed;
        }

        /// <summary>
        /// The tutorial hands input to the player: the search starts here.
        /// </summary>
        public void BeginTutorial()
        {
            StartGame();
        }

        /// <summary>
        /// The sequence is also marked viewed in GameComplete, which checks first that it has not
        /// already been recorded.
        /// </summary>
        public void TutorialOver()
        {
            PinchAndZoom.EndTutorial();
            if (_tutorial != null)
            {
                _user.TutorialSequenceViewed(_tutorial.Id);
            }
        }

        /// <summary>
        /// Clears the stored callback before invoking it, so each callback runs at most once, even
        /// if it triggers the same milestone again.
        /// </summary>
        private static void Fire(ref Action callback)
        {
            Action toCall = callback;
            callback = null;
            if (toCall != null)
            {
                toCall();
            }
        }

        #endregion

        #region Play

        /// <summary>
        /// Called when the HUD tween-in ends. In the tutorial, play waits for BeginTutorial; the
        /// skip-countdown cheat starts at once; otherwise StartGame runs when the countdown ends.
        /// </summary>
        private void BeginPlay()
        {
            if (_isTutorial)
            {
                Fire(ref _onTutorialBegin);
            }
            else if (Cheats.Instance.SkipCountdown)
            {
                StartGame();
            }
            else
            {
                _ui.PlayCountdownAnimation(StartGame);
            }
        }

        /// <summary>
        /// The guard makes repeat calls (countdown plus tutorial) harmless. It fills the label
        /// slots, records the start on the user, applies the active potions, and starts the first
        /// hint delay.
        /// </summary>
        private void StartGame()
        {
            if (_isInPlay)
            {
                return;
            }
            _isInPlay = true;
            _elapsed = 0f;
            _sinceLastFind = 0f;

            _unlisted.AddRange(_targets);
            // Fills slots from 0 upwards and stops at the first slot that cannot be filled.
            for (int i = 0; i < _labels.Length && FillNextLabel(i); i++) { }
            ResetItemSetTimer();

            _user.StartHiddenObjectSceneEvent(_sceneId, _previousStarProgress, _timeLimit, _gameMode, _targets.Select(target => target.SpriteId).ToArray());

            Potion[] potions = SessionState.Instance.ActivePotions;
            if (potions != null)
            {
                foreach (Potion potion in potions)
                {
                    _ui.UsePotion(potion, null);
                }
            }
            if (HasPotion(Potion.Types.MaxOutMultiplier) && _maxMultiplierLevel > 0)
            {
                // Without a cap, the potion sets level MaxMultiplierBase; with a cap, it sets the
                // cap level.
                SetMultiplierLevel(_maxMultiplierLevel == int.MaxValue ? _settings.MaxMultiplierBase : _maxMultiplierLevel, true);
            }
            if (HasPotion(Potion.Types.FreezeTime))
            {
                _timeFrozen = true;
            }

            StartCoroutine(HintActivationRoutine());
        }

        /// <summary>
        /// Moves the front unlisted target into the slot and shows its display name. It returns
        /// false when no target is left, or when a time-attack slot is at or beyond
        /// MaxNumOfObjects, so the slot stays empty.
        /// </summary>
        private bool FillNextLabel(int slot)
        {
            HiddenObject next = _unlisted.Count > 0 ? _unlisted[0] : null;
            if (next == null || (_gameMode == GameMode.TimeAttack && slot >= _cms.BonusModeTimeAttackSettings.MaxNumOfObjects))
            {
                return false;
            }
            _unlisted.Remove(next);
            _labels[slot] = next;
            _ui.SetItemsToFind(slot, HiddenObjectSceneDefinitionUtils.GetDisplayNameFromSpriteId(_sceneDef, next.SpriteId));
            return true;
        }

        /// <summary>
        /// Nothing advances before play or while paused. The multiplier and tutorial pulse advance
        /// even in the tutorial or with time frozen, but the clock does not.
        /// </summary>
        private void Update()
        {
            if (!_isInPlay || _paused)
            {
                return;
            }

            float dt = Time.deltaTime;
            _elapsed += dt;
            _sinceLastFind += dt;
            UpdateMultiplier(dt);
            UpdateTutorialPulse();

            if (_gameMode == GameMode.TimeAttack)
            {
                _itemSetTimer -= dt;
                // When an item set times out, the chain of success resets and a new set timer
                // starts.
                if (_itemSetTimer <= 0f)
                {
                    _successLevel = 0;
                    ResetItemSetTimer();
                }
                _ui.SetItemTime(_itemSetTimer, _itemSetTime);
            }

            if (_isTutorial || _timeFrozen)
            {
                return;
            }

            _timeLeft = Mathf.Max(0f, _timeLeft - dt);
            _ui.SetTime(Mathf.CeilToInt(_timeLeft));
            // The warning threshold comes from the time-attack settings in every mode.
            if (!_timerPulsing && _timeLeft <= _cms.BonusModeTimeAttackSettings.TimeFromWhichWarningAppears)
            {
                _timerPulsing = true;
                _ui.StartTimerPulse();
            }
            if (_timeLeft <= 0f)
            {
                GameComplete(false);
            }
        }

        /// <summary>
        /// Ignores taps outside play and on items already found. A tapped decoy counts as a miss.
        /// For a target, it records the find, scores it at the multiplier level in force before the
        /// tap raises it, updates labels and HUD, and ends the game when no targets are left.
        /// </summary>
        private void OnItemTapped(HiddenObjectItem item)
        {
            if (!_isInPlay || _paused || item == null || item.GetIsFound())
            {
                return;
            }
            _tapHandledFrame = Time.frameCount;

            HiddenObject hiddenObject = item.GetHiddenObject();
            if (!_targets.Contains(hiddenObject))
            {
                Mistap(item.transform.position);
                return;
            }

            item.SetIsFound(true);
            item.StopPulse();
            _targets.Remove(hiddenObject);
            _unlisted.Remove(hiddenObject);
            _itemsFound.Add(new ItemFound { Id = hiddenObject.SpriteId, TimeSeconds = _elapsed });

            int points = ScoreForItem();
            _baseScore += points;
            if (_gameMode == GameMode.Standard || _gameMode == GameMode.Mirror)
            {
                // The gap is shared out across multiplier levels: 6 seconds at level 2 gives 2
                // seconds per item, which is then turned into points.
                float secondsPerItem = _sinceLastFind / (_multiplierLevel + 1);
                _timeBonus += Mathf.RoundToInt(HiddenObjectSceneSettingsUtils.GetTimeBonus(_settings, secondsPerItem) * SkillBoost(Skill.Types.time_bonus_boost));
            }
            if (Cheats.Instance.ShowHiddenObjectCalculationLogs)
            {
                Debug.Log("HOS item '" + hiddenObject.SpriteId + "': " + points + " points at multiplier level " + _multiplierLevel + " after " + _sinceLastFind + "s");
            }
            _sinceLastFind = 0f;
            RaiseMultiplier();
            OnTimeAttackItemFound();

            BonusItem? bonusItem = item.GetBonusItem();
            if (bonusItem.HasValue)
            {
                if (_bonusDef != null)
                {
                    _user.InSceneBonusItemFound(_case, _bonusDef, bonusItem.Value);
                }
                else
                {
                    _user.InSceneBonusItemFound(_case, _sceneDef, bonusItem.Value);
                }
            }

            // If the item was in a label, its slot takes the next unlisted target. When none is
            // left, the slot is shown as inactive.
            int slot = Array.IndexOf(_labels, hiddenObject);
            if (slot >= 0)
            {
                _labels[slot] = null;
                if (!FillNextLabel(slot))
                {
                    _ui.SetItemToFindInactive(slot);
                }
            }

            _ui.SetScore(_baseScore);
            if (_gameMode == GameMode.SpotTheDifference)
            {
                _ui.SetNumberOfItemsFound(_totalTargets - _targets.Count, _totalTargets);
            }

            OnTutorialItemFound(hiddenObject);

            if (_targets.Count == 0)
            {
                GameComplete(true);
            }

            // Last: outside spot-the-difference the effect replaces (destroys) the item object.
            _ui.ShowVFXForItem(item, _spriteCollection, _targets.Count, _gameMode);
        }

        /// <summary>
        /// For example, BaseScorePerItem 100, a 1.2 skill boost and level 2 give 100 × 1.2 × 3 =
        /// 360. Time attack ignores the multiplier.
        /// </summary>
        private int ScoreForItem()
        {
            switch (_gameMode)
            {
                case GameMode.TimeAttack:
                    return Mathf.RoundToInt(_cms.BonusModeTimeAttackSettings.BaseTimeAttackItemPoints * SkillBoost(Skill.Types.timed_object_base_score_boost));
                case GameMode.Mirror:
                    return Mathf.RoundToInt(_settings.BaseScorePerItem * SkillBoost(Skill.Types.mirrored_object_base_score_boost) * (_multiplierLevel + 1));
                case GameMode.SpotTheDifference:
                    return Mathf.RoundToInt(_settings.BaseScorePerItem * SkillBoost(Skill.Types.difference_object_base_score_boost) * (_multiplierLevel + 1));
                default:
                    return Mathf.RoundToInt(_settings.BaseScorePerItem * SkillBoost(Skill.Types.hidden_object_base_score_boost) * (_multiplierLevel + 1));
            }
        }

        private void OnTapReleased(Vector2 screenPosition)
        {
            if (_isInPlay && !_paused)
            {
                StartCoroutine(CheckForMistapRoutine(screenPosition, Time.frameCount));
            }
        }

        /// <summary>
        /// Waits a frame so a tap that reached an item or a HUD button is not also counted as a
        /// miss; taps that end a pinch or drag are ignored.
        /// </summary>
        private IEnumerator CheckForMistapRoutine(Vector2 screenPosition, int frame)
        {
            yield return null;
            if (_isInPlay && !_paused && _tapHandledFrame < frame && !PinchAndZoom.IsInCooldown())
            {
                Mistap(GUICamera.Instance.GetCamera().ScreenToWorldPoint(screenPosition));
            }
        }

        /// <summary>
        /// Every miss counts and breaks the time-attack chain. The penalty depends on the option.
        /// TimeOnly takes a fraction of the decay time off the timer, for example 0.25 of 8 seconds
        /// is 2 seconds. The other options drop one level or drop all levels, and each level
        /// dropped counts in _multiplierDroppedCount.
        /// </summary>
        private void Mistap(Vector3 worldPosition)
        {
            _mistapCount++;
            _successLevel = 0;
            switch (_options.MistapPenaltyOption)
            {
                case HiddenObjectSceneGameOptions.MistapPenaltyMode.TimeOnly:
                    _multiplierTimer -= _settings.MistapPenalty * _multiplierCooldown;
                    break;
                case HiddenObjectSceneGameOptions.MistapPenaltyMode.MultiplierDropOneLevel:
                    DropMultiplier();
                    break;
                case HiddenObjectSceneGameOptions.MistapPenaltyMode.MultiplierReset:
                    while (_multiplierLevel > 0)
                    {
                        DropMultiplier();
                    }
                    break;
            }
            _ui.SpawnMistapIcon(worldPosition);
        }

        #endregion

        #region Multiplier and time attack

        /// <summary>
        /// Level 0 has no decay, so UpdateMultiplier leaves it alone.
        /// </summary>
        private float GetCooldown(int level)
        {
            if (level <= 0)
            {
                return 0f;
            }
            return _gameMode == GameMode.SpotTheDifference
                ? SpotTheDifferenceSettingsUtils.GetMultiplierCooldown(_cms.SpotTheDifferenceSettings, level)
                : HiddenObjectSceneSettingsUtils.GetCooldownAtLevel(_settings, level);
        }

        /// <summary>
        /// At the cap the level stays the same, but SetMultiplierLevel still restarts its decay
        /// timer, so each find refreshes it.
        /// </summary>
        private void RaiseMultiplier()
        {
            if (_maxMultiplierLevel > 0)
            {
                SetMultiplierLevel(Mathf.Min(_multiplierLevel + 1, _maxMultiplierLevel), true);
            }
        }

        private void DropMultiplier()
        {
            if (_multiplierLevel > 0)
            {
                _multiplierDroppedCount++;
                SetMultiplierLevel(_multiplierLevel - 1, false);
            }
        }

        /// <summary>
        /// Stores the time spent at the old level before switching. A new level starts with a full
        /// timer, and its progress bar starts at 0; level 0 shows a full bar.
        /// </summary>
        private void SetMultiplierLevel(int level, bool pulse)
        {
            RecordSecondsInLevel();
            _multiplierLevel = level;
            _maxMultiplierReached = Mathf.Max(_maxMultiplierReached, level);
            _multiplierCooldown = GetCooldown(level);
            _multiplierTimer = _multiplierCooldown;
            _ui.SetMultiplier(level, pulse);
            _ui.SetMultiplierFraction(level > 0 ? 0f : 1f);
        }

        /// <summary>
        /// Keeps the longest stretch per level. Levels past the array's end share its last entry.
        /// </summary>
        private void RecordSecondsInLevel()
        {
            int index = Mathf.Min(_multiplierLevel, _maxSecondsInMultiplier.Length - 1);
            _maxSecondsInMultiplier[index] = Mathf.Max(_maxSecondsInMultiplier[index], _secondsInLevel);
            _secondsInLevel = 0f;
        }

        private void UpdateMultiplier(float dt)
        {
            _secondsInLevel += dt;
            if (_multiplierLevel <= 0 || _multiplierCooldown <= 0f)
            {
                return;
            }
            // The bar fills as the timer runs down: with a cooldown of 10 and 4 seconds left, it
            // shows 0.6. A timer pushed below zero by a miss drops a level on the next frame.
            _multiplierTimer -= dt;
            if (_multiplierTimer <= 0f)
            {
                DropMultiplier();
            }
            else
            {
                _ui.SetMultiplierFraction(1f - _multiplierTimer / _multiplierCooldown);
            }
        }

        /// <summary>
        /// Time attack lists a set of items with its own short timer; each find inside it raises
        /// the success level and adds that level's time to the clock.
        /// </summary>
        private void OnTimeAttackItemFound()
        {
            if (_gameMode != GameMode.TimeAttack)
            {
                return;
            }
            // With ItemTimePerSuccess [2, 3, 5], successive finds add 2, 3, 5, 5 and so on seconds
            // until the chain breaks.
            float[] timePerSuccess = _cms.BonusModeTimeAttackSettings.ItemTimePerSuccess;
            if (timePerSuccess != null && timePerSuccess.Length > 0)
            {
                _timeLeft += timePerSuccess[Mathf.Min(_successLevel, timePerSuccess.Length - 1)];
            }
            _successLevel++;
            ResetItemSetTimer();
        }

        /// <summary>
        /// The set time scales with the number of items listed, which is capped by MaxNumOfObjects
        /// and by the targets left. It is at least 1 item and at least MinTimePerItemSet seconds.
        /// For example, 4 seconds per item with 2 items gives 8 seconds.
        /// </summary>
        private void ResetItemSetTimer()
        {
            BonusModeTimeAttackSettings settings = _cms.BonusModeTimeAttackSettings;
            int listed = Mathf.Max(1, Mathf.Min(settings.MaxNumOfObjects, _targets.Count));
            _itemSetTime = Mathf.Max(settings.MinTimePerItemSet, settings.TimePerItemTime * listed);
            _itemSetTimer = _itemSetTime;
        }

        #endregion

        #region Hints

        /// <summary>
        /// BaseHintActivationTime is in milliseconds. With no hints at all, the player must wait
        /// for a recharge instead.
        /// </summary>
        private IEnumerator HintActivationRoutine()
        {
            yield return new WaitForSeconds(_settings.BaseHintActivationTime / 1000f);
            if (_hintsLeft > 0)
            {
                SetHintReady();
            }
            else
            {
                yield return RechargeHintRoutine();
            }
        }

        /// <summary>
        /// The cooldown is shortened by the hint speed skill, for example 30 / 1.5 = 20 seconds. It
        /// grants exactly one hint, then readies the button.
        /// </summary>
        private IEnumerator RechargeHintRoutine()
        {
            float cooldown = _settings.HintCooldownDuration / SkillBoost(Skill.Types.hint_speed_boost);
            yield return StartCoroutine(_ui.DisableHintButtonForDuration(Mathf.CeilToInt(cooldown)));
            _hintsLeft = 1;
            _ui.SetHintsLeft(_hintsLeft, false);
            SetHintReady();
        }

        /// <summary>
        /// Does nothing once play has ended, so a cooldown that finishes after the game leaves the
        /// button off.
        /// </summary>
        private void SetHintReady()
        {
            if (!_isInPlay)
            {
                return;
            }
            _hintReady = true;
            _ui.ShowHintButton();
            _ui.EnableHintButton();
            Fire(ref _onTutorialHintReady);
        }

        /// <summary>
        /// Marks the frame first, so even an ignored press on the hint button is never counted as a
        /// miss.
        /// </summary>
        private void UseHint()
        {
            _tapHandledFrame = Time.frameCount;
            if (!_isInPlay || _paused || !_hintReady || _hintsLeft <= 0 || _targets.Count == 0)
            {
                return;
            }

            _hintReady = false;
            _hintsLeft--;
            _hintsUsed++;
            _ui.ShowHintDepleteAnimation(_hintsLeft);
            _ui.DisableHintButton();

            // Prefers a remaining target that is shown in a label, and otherwise takes the first
            // remaining target.
            HiddenObject target = _targets.FirstOrDefault(t => Array.IndexOf(_labels, t) >= 0) ?? _targets[0];
            HiddenObjectItem item = GameContent.GetHiddenObjectBySpriteId(target.SpriteId).GetComponent<HiddenObjectItem>();
            _ui.ShowHintUsedVFX(item, PinchAndZoom.GetApparentPositionFromWorldPosition(item.transform.position), kHintFXDuration, _hintSound);

            if (_onTutorialFirstHintUsed != null)
            {
                _tutorialHintedItem = target;
                Fire(ref _onTutorialFirstHintUsed);
            }

            // With hints left, it waits for the cooldown. With none left, the recharge both waits
            // and restores one hint.
            StartCoroutine(_hintsLeft > 0 ? HintCooldownRoutine() : RechargeHintRoutine());
        }

        private IEnumerator HintCooldownRoutine()
        {
            yield return new WaitForSeconds(_settings.HintCooldownDuration / SkillBoost(Skill.Types.hint_speed_boost));
            SetHintReady();
        }

        /// <summary>
        /// The first find fires the tutorial callback once. Finding the item shown by the first
        /// hint opens the zoom tutorial.
        /// </summary>
        private void OnTutorialItemFound(HiddenObject hiddenObject)
        {
            if (!_isTutorial)
            {
                return;
            }
            Fire(ref _onTutorialFirstItemFound);
            if (_tutorialHintedItem == hiddenObject && _tutorialController != null)
            {
                _tutorialHintedItem = null;
                PinchAndZoom.EndTutorial();
                PinchAndZoom.RegisterOnZoomCallback(_tutorialController.OnZoomUsed);
                _tutorialController.ShowZoomTutorial();
            }
        }

        /// <summary>
        /// In the tutorial an item starts pulsing once the player has found nothing for a while.
        /// </summary>
        private void UpdateTutorialPulse()
        {
            if (!_isTutorial || _pulsingItem != null || _settings.SecondsToWaitForPulseHint <= 0 || _sinceLastFind < _settings.SecondsToWaitForPulseHint || _targets.Count == 0)
            {
                return;
            }
            GameObject itemObject = GameContent.GetHiddenObjectBySpriteId(_targets[0].SpriteId);
            _pulsingItem = itemObject.GetComponent<HiddenObjectItem>();
            _pulsingItem.SetPulseLoop(_settings.SecondsBetweenHintPulses, _hintSound);
        }

        #endregion

        #region Results

        /// <summary>
        /// Runs once whether all items were found or time ran out. The bonuses must be worked out
        /// before RecordCompletion, because the total score includes them. The banner and the
        /// delayed results then run side by side.
        /// </summary>
        private void GameComplete(bool allItemsFound)
        {
            if (!_isInPlay)
            {
                return;
            }
            _isInPlay = false;
            _hintReady = false;
            RecordSecondsInLevel();

            CalculateBonuses();
            RecordCompletion();
            if (_isTutorial && _tutorial != null && !_user.IsTutorialSequenceViewed(_tutorial.Id))
            {
                _user.TutorialSequenceViewed(_tutorial.Id);
            }
            StartCoroutine(ShowResultsRoutine());
            StartCoroutine(ShowGameCompleteRoutine(allItemsFound));
        }

        /// <summary>
        /// Runs one frame later, after the tap handler that may have ended the game has finished.
        /// </summary>
        private IEnumerator ShowGameCompleteRoutine(bool allItemsFound)
        {
            yield return null;
            _ui.StopHintVFX();
            if (_timerPulsing)
            {
                _ui.StopTimerPulse();
            }
            Potion[] potions = SessionState.Instance.ActivePotions;
            if (potions != null)
            {
                foreach (Potion potion in potions)
                {
                    _ui.EndPotion(potion);
                }
            }
            PinchAndZoom.ZoomOutAndHold();
            _ui.SetGameCompleteElements(Localiser.Localise(allItemsFound ? "hidden_object_hud_scene_complete" : "hidden_object_hud_time_up"));
            _ui.AnimateGameCompleteElements();
        }

        /// <summary>
        /// Time attack uses its own settings for both bonuses and returns early.
        /// Spot-the-difference picks the tightest time level its average reaches. With levels of 5,
        /// 10 and 20 seconds and an average of 7, the 10-second level applies. With no finds, no
        /// level applies and the bonus is 0. Standard and Mirror keep the time bonus built up per
        /// find. For example, 12.7 seconds left at 10 points per second gives 120.
        /// </summary>
        private void CalculateBonuses()
        {
            switch (_gameMode)
            {
                case GameMode.TimeAttack:
                    _timeBonus = Mathf.RoundToInt(Mathf.Floor(_timeLeft) * _cms.BonusModeTimeAttackSettings.BaseTimeAttackPointsPerSecondsLeft * SkillBoost(Skill.Types.time_bonus_boost));
                    _hintBonus = Mathf.RoundToInt(_hintsLeft * _cms.BonusModeTimeAttackSettings.BasePointsHintsBonus * SkillBoost(Skill.Types.hint_bonus_boost));
                    return;
                case GameMode.SpotTheDifference:
                    float secondsPerItem = _itemsFound.Count > 0 ? _elapsed / _itemsFound.Count : float.MaxValue;
                    TimeBonus level = _cms.SpotTheDifferenceSettings.TimeBonusLevels.OrderBy(bonus => bonus.UpToSeconds).FirstOrDefault(bonus => secondsPerItem <= bonus.UpToSeconds);
                    _timeBonus = level == null ? 0 : Mathf.RoundToInt(level.Points * SkillBoost(Skill.Types.time_bonus_boost));
                    break;
            }
            _hintBonus = Mathf.RoundToInt(_hintsLeft * _settings.BaseScorePerHintLeft * SkillBoost(Skill.Types.hint_bonus_boost));
        }

        private int TotalScore
        {
            get { return _baseScore + _timeBonus + _hintBonus; }
        }

        private void RecordCompletion()
        {
            var stats = new User.HosStatistics
            {
                Score = TotalScore,
                TimeBonus = _timeBonus,
                MuliplierDroppedCount = _multiplierDroppedCount,
                MistapCount = _mistapCount,
                HintsUsed = _hintsUsed,
                HintsAllowed = _hintsAllowed,
                MaxMultiplier = _maxMultiplierReached + 1,
                MaxSecondsInMultiplier = _maxSecondsInMultiplier,
                ItemsFound = _itemsFound.ToArray(),
                LocalTime = DateTime.Now,
                TimeRemainingSeconds = _timeLeft,
                PotionsUsed = SessionState.Instance.ActivePotions == null ? new string[0] : SessionState.Instance.ActivePotions.Select(potion => potion.Id).ToArray()
            };

            if (_bonusDef != null)
            {
                _user.HosCompleted(_case, _bonusDef, stats);
            }
            else
            {
                _user.HosCompleted(_case, _sceneDef, stats);
            }
        }

        /// <summary>
        /// Star progress is read after HosCompleted, so the popup animates from the progress before
        /// this play to the new value. The two callbacks count the HUD score and clock down to zero
        /// as the popup's tally runs from 0 to 1.
        /// </summary>
        private IEnumerator ShowResultsRoutine()
        {
            yield return new WaitForSeconds(kResultsDelay);
            _ui.FadeOutGameCompleteElements(0.5f);

            float currentStarProgress = _bonusDef != null ? _user.GetStarProgress(_case.Id, _bonusDef) : _user.GetStarProgress(_case.Id, _sceneDef);
            int pointsUntilNextStar = _bonusDef != null
                ? HiddenObjectSceneDefinitionUtils.GetPointsUntilNextBoundary(currentStarProgress, _bonusDef.ModifiedScoreBoundaries)
                : HiddenObjectSceneDefinitionUtils.GetPointsUntilNextStar(_sceneDef, currentStarProgress);
            int score = TotalScore;
            float timeShown = _timeLeft;

            ScorePopup popup = (Instantiate(Resources.Load(kResultsPrefab)) as GameObject).GetComponent<ScorePopup>();
            MainController.Instance.AndroidBackButton.SetBackButton(Continue);
            if (OnSpawnScorePopup != null)
            {
                OnSpawnScorePopup(popup);
            }
            popup.Init(_baseScore, _hintBonus, _timeBonus, _previousStarProgress, currentStarProgress, pointsUntilNextStar,
                _user.GetStarsForCase(_case.Id), _user.CalculateSoftCurrencyRewardForScore(score), _user.CalculateXPRewardFromScore(score),
                PlayAgain, Continue, _ui.ScoreValueLabelPosition, _ui.TimeValueLabelPosition, _ui.HintButtonPosition, _hintsLeft,
                value => _ui.SetScore(Mathf.RoundToInt(_baseScore * (1f - value))),
                value => _ui.SetTime(Mathf.CeilToInt(timeShown * (1f - value))),
                hintsLeft => _ui.ShowHintDepleteAnimation(hintsLeft),
                _ui.TweenOutUI,
                _isTutorial ? ScorePopup.ButtonSetup.ContinueOnly : ScorePopup.ButtonSetup.ContineOrPlayAgain,
                RewardSoftCurrency, RewardXp, _case, _bonusDef == null ? _sceneDef : null, _bonusDef);
        }

        /// <summary>
        /// Shows the stat bar, then sends the trail. The displayed balance is forced to update when
        /// the trail arrives.
        /// </summary>
        private void RewardSoftCurrency(RewardSoftCurrencyArgs args)
        {
            UserStatUI userStatUI = MainController.Instance.GetUserStatUI();
            userStatUI.SetActive(true);
            MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.SoftCurrency, args._from, userStatUI.SoftCurrencyEffectPoint, 0.8f, userStatUI.ForceUpdateSoftCurrency);
        }

        private void RewardXp(RewardXpArgs args)
        {
            UserStatUI userStatUI = MainController.Instance.GetUserStatUI();
            userStatUI.SetActive(true);
            MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.XP, args._from, userStatUI.XpEffectPoint, 0.8f, userStatUI.ForceUpdateXp);
        }

        /// <summary>
        /// Replaying costs energy again; potions were used up by the play that just ended.
        /// </summary>
        private void PlayAgain()
        {
            if (OnPlayAgainClicked != null)
            {
                OnPlayAgainClicked();
            }

            // Without enough energy for the case, which may be reduced by happy hour, the player
            // stays on the results.
            if (_user.CurrentEnergy < MainController.Instance.HappyHourController.GetEnergyCostForCase(_case))
            {
                MainController.Instance.PopupController.Game.ShowNotEnoughEnergyPopup(_sceneId, loggedIn => { });
                return;
            }

            if (_bonusDef != null)
            {
                _user.HosStarted(_case, _bonusDef);
            }
            else
            {
                _user.HosStarted(_case, _sceneDef);
            }
            SessionState.Instance.ActivePotions = null;
            SceneManager.LoadScene(SceneManager.SceneName.HiddenObject);
        }

        /// <summary>
        /// Hidden-object elements are completed by this scene, never by the case manager; the case
        /// flow then moves on (outro dialogue or the next step). A free replay goes back to the hub.
        /// </summary>
        private void Continue()
        {
            if (OnContinueClicked != null)
            {
                OnContinueClicked();
            }

            // Potions and partner apply to one play only, so they are cleared before leaving.
            SessionState.Instance.ActivePotions = null;
            SessionState.Instance.ActivePartner = null;

            CaseManager caseManager = MainController.Instance.CaseManager;
            CaseElement element = caseManager.ActiveCaseElement;
            if (_bonusDef == null && IsElementOfThisScene(element))
            {
                if (!_user.HasCompletedCaseElement(_case, element))
                {
                    _user.CompleteCaseElement(_case, element);
                }
                caseManager.ProgressCaseElement();
            }
            else
            {
                SceneManager.LoadScene(SceneManager.SceneName.CaseHub);
            }
        }

        /// <summary>
        /// Compares with _sceneDef, so callers first check that this is not a bonus scene.
        /// </summary>
        private bool IsElementOfThisScene(CaseElement element)
        {
            return element != null && element.CaseAction.ActionType == CaseAction.SceneType.HiddenObject
                && element.CaseAction.HiddenObjectSceneDefinition != null && element.CaseAction.HiddenObjectSceneDefinition.Id == _sceneDef.Id;
        }

        #endregion

        #region Pause and exit

        /// <summary>
        /// Marks the frame so the pause press is not also counted as a miss. The music index is
        /// kept for Unpause.
        /// </summary>
        private void Pause()
        {
            _tapHandledFrame = Time.frameCount;
            if (_paused || !_isInPlay)
            {
                return;
            }
            _paused = true;
            _pausePopup.gameObject.SetActive(true);
            _pausePopup.Pause(Unpause);
            _pausedMusic = MusicPlayer.Instance.PauseActiveMusic();
        }

        private void Unpause()
        {
            if (!_paused)
            {
                return;
            }
            _paused = false;
            MusicPlayer.Instance.UnPauseMusic(_pausedMusic);
            // The back button points at Pause again.
            MainController.Instance.AndroidBackButton.SetBackButton(Pause);
        }

        /// <summary>
        /// Pauses when the app comes back to the foreground, except in the tutorial.
        /// </summary>
        private void OnAppPause(bool pauseStatus)
        {
            if (!pauseStatus && !_isTutorial)
            {
                Pause();
            }
        }

        private void ExitScene()
        {
            _isInPlay = false;
            SessionState.Instance.ActivePotions = null;
            SceneManager.LoadScene(SceneManager.SceneName.CaseHub);
        }

        /// <summary>
        /// The gesture events are global, so they are removed here. MainController may already be
        /// gone at shutdown.
        /// </summary>
        private void OnDestroy()
        {
            IT_Gesture.onMouse1UpE -= OnTapReleased;
            IT_Gesture.onTouchUpPosE -= OnTapReleased;
            if (MainController.InstanceExists)
            {
                MainController.Instance.DeregisterForApplicationPause(OnAppPause);
            }
        }

        #endregion

        #region Helpers

        private bool HasPotion(Potion.Types type)
        {
            Potion[] potions = SessionState.Instance.ActivePotions;
            // Tolerates a missing potion array and null entries.
            return potions != null && potions.Any(potion => potion != null && potion.TypeSettings.Type == type);
        }

        private float SkillBoost(Skill.Types skill)
        {
            return _user.CalculateMostRecentPurchasedSkillMultiplier(skill);
        }

        /// <summary>
        /// Rolls ingredient, soft currency and then XP, and gives at most one item per target.
        /// Rates are percentages: 10 with a 1.5 boost gives a 15% chance. A successful ingredient
        /// roll that finds no ingredient falls through to the currency roll. XP has no skill boost.
        /// </summary>
        private BonusItem? RollBonusItem(DroprateDefinition droprate)
        {
            if (droprate == null)
            {
                return null;
            }
            // Drop rates are percentages, raised by the discovery skills.
            if (UnityEngine.Random.Range(0f, 100f) < droprate.BasePotionDropRate * SkillBoost(Skill.Types.bonus_ingredient_discovery_chance_boost))
            {
                PotionIngredient ingredient = DroprateDefinitionUtils.GetPotionIngredientFromDroprateDefinition(droprate, _user);
                if (ingredient != null)
                {
                    return new BonusItem(BonusItem.Type.PotionIngredient, 1, ingredient.Id);
                }
            }
            if (UnityEngine.Random.Range(0f, 100f) < droprate.BaseSoftCurrencyDropRate * SkillBoost(Skill.Types.bonus_sc_discovery_chance_boost))
            {
                return new BonusItem(BonusItem.Type.SoftCurrency, PickQuantity(droprate.CurrencyRewardProbabilities));
            }
            if (UnityEngine.Random.Range(0f, 100f) < droprate.BaseXpDropRate)
            {
                return new BonusItem(BonusItem.Type.Xp, PickQuantity(droprate.XpRewardProbabilities));
            }
            return null;
        }

        /// <summary>
        /// A weighted pick. With weights 50, 30 and 20 for 10, 20 and 50, a roll of 65 passes 50
        /// and stops at 80, giving 20. An empty or null table gives 0. The last quantity is the
        /// fallback if rounding leaves the roll above the final sum.
        /// </summary>
        private static int PickQuantity(RewardQuantityProbability[] rewards)
        {
            if (rewards == null || rewards.Length == 0)
            {
                return 0;
            }
            float roll = UnityEngine.Random.Range(0f, rewards.Sum(reward => reward.ProbabilityPercentage));
            float sum = 0f;
            foreach (RewardQuantityProbability reward in rewards)
            {
                sum += reward.ProbabilityPercentage;
                if (roll <= sum)
                {
                    return reward.Quantity;
                }
            }
            return rewards[rewards.Length - 1].Quantity;
        }

        #endregion
    }
}
