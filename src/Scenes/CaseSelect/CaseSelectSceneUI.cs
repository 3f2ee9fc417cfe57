/*
 * Builds and drives the scrollable case-selection map. Init records the case and section
 * sequences, derives each section's first case index from its button count, and requests every
 * section's asset bundle. When the bundles arrive, HandleAssetBundleLoad instantiates them
 * inactive, and FinaliseSetup enables the first sections, spawns drifting clouds, auto-scrolls
 * toward the user's open case and refreshes the arrows. As the player scrolls, OnMapScroll keeps
 * only the sections around the visible one active and configures the case buttons of each newly
 * enabled section from the user's completion state. Unlocks mark PlayerPrefs dirty, and the flag
 * is flushed after setup and after each scroll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Rennelor;
using Unicorn;

namespace Scenes.CaseSelect
{
    public class CaseSelectSceneUI : MonoBehaviour
    {
        /// <summary>
        /// Duration in seconds of every scroll tween. FinaliseSetup and OnMapScroll also pass it to
        /// newly enabled sections as their delay while an auto scroll is under way.
        /// </summary>
        public const float kScrollTime = 1f;

        /// <summary>
        /// Step by which the arrow buttons move the normalised 0 to 1 scroll value; for example,
        /// from 0.5 ScrollRight targets 0.7.
        /// </summary>
        private const float kScrollAmount = 0.2f; // percent

        [SerializeField] private TextMeshPro BeastsEncounteredCount;
        [SerializeField] private GameObject CaseButtonHolder;
        [SerializeField] private GameObject WorldsUi;

        /// <summary>
        /// Names of prefabs under Resources/Clouds; CreateClouds picks one at random for each
        /// cloud.
        /// </summary>
        [SerializeField] private string[] MapCloudPrefabNames = { "Cloud_A", "Cloud_B", "Cloud_C" };
        /// <summary>
        /// Clouds per map section; a value of zero or less makes CreateClouds spawn none.
        /// </summary>
        [SerializeField] private int NumCloudsToSpawnPerSection;
        /// <summary>
        /// Crossing time per section; CreateClouds multiplies it by the section count to get the
        /// time a cloud takes to cross the whole content length.
        /// </summary>
        [SerializeField] private float CloudSecondsPerSection = 5;

        [SerializeField] private tk2dUIScrollableArea ScrollArea;
        [SerializeField] private tk2dUIItem LeftArrowButton;
        [SerializeField] private tk2dUIItem RightArrowButton;

        [SerializeField] private tk2dSprite[] PaperSprites;

        [SerializeField] private FacebookFriendMarker PrefabMarker;

        [SerializeField] private Material CaseTextOutlinedMaterial;
        [SerializeField] private Material CaseTextDownloadOutlinedMaterial;
        /// <summary>
        /// World width of one map section. The scroll content length is this times the section
        /// count, and CreateClouds uses it to bound each cloud's starting x.
        /// </summary>
        private float _mapSectionWidth = 11.5f;

        private CMS.Case[] _caseSequence;
        private CMS.MapSection[] _mapSectionSequence;
        /// <summary>
        /// Button count per section, copied in Init; its length serves throughout as the section
        /// count.
        /// </summary>
        private int[] _mapSectionButtonCount;

        private Action<CMS.Case> _buttonCallback;
        private Func<CMS.Case, bool> _validateCasePredicate;
        /// <summary>
        /// When set, the case at index 0 is initialised without its completion percentage.
        /// </summary>
        private bool _disablePercentageOnFirstCase;

        /// <summary>
        /// True while the automatic scroll toward the open case runs; any scroll tween that
        /// completes clears it.
        /// </summary>
        private bool _autoScrolling;
        /// <summary>
        /// Set when an enabled section reports a newly unlocked case; SavePrefsIfDirty flushes
        /// PlayerPrefs and clears it.
        /// </summary>
        private bool _dirtiedPrefs;
        /// <summary>
        /// Maps a section index to the index in _caseSequence of that section's first button.
        /// </summary>
        private Dictionary<int, int> _mapSectionIndexToCaseSequenceIndex;
        /// <summary>
        /// Sections instantiated from asset bundles, indexed like _mapSectionSequence; an entry
        /// stays null if no bundle asset matched that section's id.
        /// </summary>
        private MapSection[] _instantiatedSections;
        /// <summary>
        /// Section index last derived from the scroll value; a change in OnMapScroll triggers a
        /// recheck of which sections are active.
        /// </summary>
        private int _currentMapSectionIndex;
        /// <summary>
        /// Negated world position of the scroll content container; it is added to each section's x
        /// position so that sections are placed relative to the container.
        /// </summary>
        private Vector3 _sectionSpawnOffset;

        /// <summary>
        /// Ids of cases whose buttons have been initialised once. When a section is re-enabled its
        /// buttons are told so, which keeps the walking animation from replaying.
        /// </summary>
        private HashSet<string> _alreadyInstantiatedCaseSelectButtons;

        private AudioClip _caseUnlockedSound = null;

        /// <summary>
        /// Every button configured by EnableMapSection, kept so UnregisterCaseButtonsOnSelection
        /// can reach them.
        /// </summary>
        private List<CaseSelectButton> _cachedButtons;

        #region Resources

        /// <summary>
        /// Each resource property loads on first access and caches the result. A null cache,
        /// including a destroyed Unity object, triggers a fresh Resources.Load.
        /// </summary>
        private UnityEngine.Object _buttonCompletionResource;
        public UnityEngine.Object ButtonCompletionResource
        {
            get
            {
                if (_buttonCompletionResource == null)
                {
                    _buttonCompletionResource = Resources.Load("MapSubButtons/Completion");
                }

                return _buttonCompletionResource;
            }
        }

        private UnityEngine.Object _playerNameResource;
        public UnityEngine.Object PlayerNameResource
        {
            get
            {
                if (_playerNameResource == null)
                {
                    _playerNameResource = Resources.Load("MapSubButtons/PlayerName");
                }

                return _playerNameResource;
            }
        }

        private UnityEngine.Object _downloadButtonResource;
        public UnityEngine.Object DownloadButtonResource
        {
            get
            {
                if (_downloadButtonResource == null)
                {
                    _downloadButtonResource = Resources.Load("MapSubButtons/DownloadButton");
                }

                return _downloadButtonResource;
            }
        }

        private UnityEngine.Object _lockedIconResource;
        public UnityEngine.Object LockedIconResource
        {
            get
            {
                if (_lockedIconResource == null)
                {
                    _lockedIconResource = Resources.Load("MapSubButtons/LockedIcon");
                }

                return _lockedIconResource;
            }
        }

        #endregion

        #region Unity Callbacks

        /// <summary>
        /// Set once the friend markers have been built, so Update builds them only once.
        /// </summary>
        private bool _facebookInitialized;
        /// <summary>
        /// Set in HandleAssetBundleLoad just before FinaliseSetup; Update waits for it before
        /// building friend markers.
        /// </summary>
        private bool _sectionsLoaded;

        private void Awake()
        {
            // The cast to Vector2 drops z, so the offset shifts sections only in x and y.
            _sectionSpawnOffset = -(Vector2)ScrollArea.contentContainer.transform.position;
            _cachedButtons = new List<CaseSelectButton>();
        }

        private void OnEnable()
        {
            // Scroll events drive section activation, arrow visibility and pref saving; the
            // handler is removed in OnDestroy.
            ScrollArea.OnScroll += OnMapScroll;
        }

        private void OnDestroy()
        {
            ScrollArea.OnScroll -= OnMapScroll;
        }
        #endregion


        #region Public
        /// <summary>
        /// Must run before the bundles load, because HandleAssetBundleLoad, FinaliseSetup and
        /// OnMapScroll read the arrays and dictionaries it creates. The button callback and the
        /// validation predicate are handed on to every case button.
        /// </summary>
        public void Init(CMS.Case[] caseSequence, CMS.MapSection[] orderedMapSections, Func<CMS.Case, bool> validateCasePredicate, Action<CMS.Case> buttonCallback, bool disablePercentageOnFirstCase = false, bool disableScrolling = false)
        {
            _caseSequence = caseSequence;
            _mapSectionSequence = orderedMapSections;
            _buttonCallback = buttonCallback;
            _validateCasePredicate = validateCasePredicate;
            _disablePercentageOnFirstCase = disablePercentageOnFirstCase;
            _mapSectionIndexToCaseSequenceIndex = new Dictionary<int, int>();
            _alreadyInstantiatedCaseSelectButtons = new HashSet<string>();
            _dirtiedPrefs = false;

            _mapSectionButtonCount = new int[orderedMapSections.Length];
            for (int i = 0, l = orderedMapSections.Length; i < l; ++i)
            {
                _mapSectionButtonCount[i] = orderedMapSections[i].ButtonCount;
            }

            // With scrolling disabled, the area's collider and UI item stop taking input and both
            // arrows are hidden. Otherwise, arrow clicks are wired to the scroll methods.
            if (disableScrolling)
            {
                ScrollArea.GetComponent<BoxCollider>().enabled = false;
                ScrollArea.GetComponent<tk2dUIItem>().enabled = false;
                LeftArrowButton.gameObject.SetActive(false);
                RightArrowButton.gameObject.SetActive(false);
            }
            else
            {
                LeftArrowButton.OnClick += ScrollLeft;
                RightArrowButton.OnClick += ScrollRight;
            }

            SetBeastsEncountered(caseSequence);

            // Sized for every section but filled only as bundles arrive.
            _instantiatedSections = new MapSection[_mapSectionButtonCount.Length];
            int caseIndexOffset = 0;
            // A running total of button counts gives each section's first case index; for example,
            // counts 5, 5 and 3 give offsets 0, 5 and 10.
            for (int i = 0, l = _mapSectionButtonCount.Length; i < l; ++i)
            {
                _mapSectionIndexToCaseSequenceIndex[i] = caseIndexOffset;
                caseIndexOffset += _mapSectionButtonCount[i];
            }

            _caseUnlockedSound = (AudioClip)Resources.Load("sfx_projectunicorn_new_case_unlocked");
            
            WorldsUi.gameObject.SetActive(false);

            // Maps each section's bundle URI to its cache version; Dictionary.Add throws if two
            // sections share a URI.
            var mapUriLookup = new Dictionary<string, int>();
            for (int i = 0, l = orderedMapSections.Length; i < l; ++i)
            {
                mapUriLookup.Add(orderedMapSections[i].GetAssetBundleUri(), orderedMapSections[i].GetAssetBundleCacheVersion());
            }

            // The group loads as one request, and HandleAssetBundleLoad receives all the bundles
            // together and completes setup.
            Rennelor.AssetBundleManager.LoadGroupFromCacheOrDownload(mapUriLookup, HandleAssetBundleLoad, true, true);

            // A coming-soon piece is parented to the scroll content at the position set in the CMS
            // case settings, independently of section loading.
            var newObject = Resources.Load("MapSections/ComingSoon");
            var instantiatedResource = Instantiate(newObject) as GameObject;
            instantiatedResource.transform.parent = ScrollArea.contentContainer.transform;
            instantiatedResource.transform.localPosition = MonoBehaviourSingleton<MainController>.Instance.CMSData.CaseSettings.MapComingSoonPosition;

            // The unlock sound plays on every Init, whatever the user's unlock state.
            MonoBehaviourSingleton<AudioLib>.Instance.PlayOneShotSFX(_caseUnlockedSound, 1f, 0);
        }
        #endregion

        /// <summary>
        /// Only the first asset in each bundle is used. It is matched to a section by comparing its
        /// name with the section Id, and the matched section is instantiated but kept inactive
        /// until it is enabled.
        /// </summary>
        private void HandleAssetBundleLoad(Dictionary<string, AssetBundle> bundles)
        {
            foreach (var url in bundles.Keys)
            {
                var uObj = bundles[url].LoadAllAssets()[0];

                bool foundMatch = false;
                for (int i = 0, l = _mapSectionSequence.Length; i < l; ++i)
                {
                    if (uObj.name == _mapSectionSequence[i].Id)
                    {
                        foundMatch = true;
                        _instantiatedSections[i] = (Instantiate(uObj) as GameObject).GetComponent<MapSection>();
                        _instantiatedSections[i].gameObject.SetActive(false);

                        break;
                    }
                }

                if (!foundMatch)
                {
                    Debug.LogError("Unable to find matching map section for asset bundle with url: " + url);
                }
            }

            // FinaliseSetup enables up to the first two sections, skipping any that did not load.
            _sectionsLoaded = true;
            FinaliseSetup();
        }

        private void FinaliseSetup()
        {
            // Decided before any scrolling: sections enabled here get kScrollTime as their delay
            // when an auto scroll will follow, and zero otherwise.
            bool willAutoScroll = WillMapAutoScroll();

            float movementTimeForFullDistance = !willAutoScroll ? 0 : kScrollTime;

            // For example, 4 sections of width 11.5 give a content length of 46.
            ScrollArea.ContentLength = _mapSectionButtonCount.Length * _mapSectionWidth;
            for (int i = 0; i < 2 && i < _instantiatedSections.Length; ++i)
            {
                if (_instantiatedSections[i] != null)
                {
                    EnableMapSection(i, movementTimeForFullDistance);
                }
            }
            // Reset before the auto scroll so that the first OnMapScroll compares against section
            // 0.
            _currentMapSectionIndex = 0;

            // Clouds read the ContentLength set above, and the arrows are refreshed from the value
            // as it stands before the tween moves it.
            CreateClouds();
            ScrollToCurrentCaseSection();
            RefreshArrowButtons();

            // Flushes any unlocks recorded by the EnableMapSection calls above.
            SavePrefsIfDirty();
        }

        /// <summary>
        /// Uses the same rule as ScrollToCurrentCaseSection: returns true only when there is an
        /// open case whose index in _caseSequence is above 1. If the case's id is absent, the count
        /// runs to the sequence length, so any sequence of two or more cases also gives true.
        /// </summary>
        private bool WillMapAutoScroll()
        {
            CMS.Case openCase = MonoBehaviourSingleton<MainController>.Instance.User.GetCurrentOpenCase();
            if (openCase != null)
            {
                string caseId = openCase.Id;

                int caseNumber = 0;
                for (int i = 0; i < _caseSequence.Length; i++)
                {
                    if (_caseSequence[i].Id == caseId)
                    {
                        caseNumber = i;
                        break;
                    }

                    caseNumber++;
                }

                if (_mapSectionButtonCount.Length > 0 && caseNumber > 1)
                {
                    return true;
                }
            }

            return false;
        }

        private void SavePrefsIfDirty()
        {
            if (_dirtiedPrefs)
            {
                // PlayerPrefs.Save writes pending preference changes to disk.
                PlayerPrefs.Save();
                _dirtiedPrefs = false;
            }
        }

        #region Map Scroll Management

        private void ScrollToValueOverTime(float newVal)
        {
            if (ScrollArea != null)
            {
                // Tweens from the current value with an ease-out cubic curve, writing each step to
                // ScrollArea.Value.
                var tween = LeanTween.value(gameObject, ScrollArea.Value, newVal, kScrollTime);
                tween.setEase(LeanTweenType.easeOutCubic);
                tween.setOnUpdate((float value) =>
                {
                    ScrollArea.Value = value;
                });

                // Any finishing tween clears the auto-scroll flag, including one started by an
                // arrow.
                tween.setOnComplete(() =>
                {
                    _autoScrolling = false;
                });
            }
        }

        /// <summary>
        /// Returns the open case's index in _caseSequence. It returns 0 when no case is open, and
        /// the sequence length when the case's id is not found.
        /// </summary>
        private int GetCurrentCaseIndex()
        {
            int caseNumber = 0;
            CMS.Case openCase = MonoBehaviourSingleton<MainController>.Instance.User.GetCurrentOpenCase();
            if (openCase != null)
            {
                string caseId = openCase.Id;
                for (int i = 0; i < _caseSequence.Length; i++)
                {
                    if (_caseSequence[i].Id == caseId)
                    {
                        caseNumber = i;
                        break;
                    }

                    caseNumber++;
                }
            }

            return caseNumber;
        }

        private void ScrollToCurrentCaseSection()
        {
            int targetCaseIndex = GetCurrentCaseIndex();

            if (_mapSectionButtonCount.Length > 0 && targetCaseIndex > 1)
            {
                _autoScrolling = true;

                // Per-case spacing uses section 0's button count for all sections; for example, 4
                // sections of 5 buttons give a step of 1/15, so case index 6 scrolls to 5/15,
                // about 0.33.
                float stepSize = 1.0f / ((_mapSectionButtonCount.Length - 1) * _mapSectionButtonCount[0]);

                float scrollToValue = stepSize * (targetCaseIndex - 1);
                ScrollToValueOverTime(scrollToValue);
            }
            else
            {
                _autoScrolling = false;
            }
        }

        private void RefreshArrowButtons()
        {
            if (LeftArrowButton != null)
            {
                // Each arrow shows only while there is room to scroll its way: at 0 the left one
                // hides, and at 1 the right one hides.
                LeftArrowButton.gameObject.SetActive(ScrollArea.Value > 0.0f);
            }

            if (RightArrowButton != null)
            {
                RightArrowButton.gameObject.SetActive(ScrollArea.Value < 1.0f);
            }
        }

        private void ScrollLeft()
        {
            if (ScrollArea.Value > 0.0f)
            {
                // Clamped to the range; for example, from 0.1 ScrollLeft targets 0 rather than
                // -0.1.
                float scrollToValue = Mathf.Max(0, ScrollArea.Value - kScrollAmount);
                ScrollToValueOverTime(scrollToValue);
            }
        }

        private void ScrollRight()
        {
            if (ScrollArea.Value < 1.0f)
            {
                float scrollToValue = Mathf.Min(1, ScrollArea.Value + kScrollAmount);
                ScrollToValueOverTime(scrollToValue);
            }
        }
        #endregion

        private void CreateClouds()
        {
            int numCloudNames = MapCloudPrefabNames.Length;

            // Clouds need the content container, a positive per-section count and at least one
            // prefab name.
            if (ScrollArea != null && ScrollArea.contentContainer != null && NumCloudsToSpawnPerSection > 0 && MapCloudPrefabNames.Length > 0)
            {
                float totalCloudMovementTime = CloudSecondsPerSection * _mapSectionButtonCount.Length;
                int nextMapSectionIndex = 0;

                int totalClouds = NumCloudsToSpawnPerSection * _mapSectionButtonCount.Length;
                float cloudOffset = 0.0f;

                // Start ranges cycle through the sections in turn to spread the clouds along the
                // map, while every cloud travels between 0 and the full ContentLength.
                for (int i = 0; i <= totalClouds; ++i)
                {
                    var newObject = Resources.Load("Clouds/" + MapCloudPrefabNames[UnityEngine.Random.Range(0, numCloudNames)]);
                    MapCloud newCloud = (Instantiate(newObject) as GameObject).GetComponent<MapCloud>();
                    if (newCloud != null)
                    {
                        newCloud.transform.SetParent(ScrollArea.contentContainer.transform);

                        // For example, section 2 with width 11.5 gives a start range of 23 to
                        // 34.5.
                        float minimum = nextMapSectionIndex * _mapSectionWidth;
                        float maximum = minimum + _mapSectionWidth;

                        newCloud.Init(0, ScrollArea.ContentLength, minimum, maximum, totalCloudMovementTime, cloudOffset);
                        nextMapSectionIndex++;

                        // Each later cloud gets a z offset 0.001 lower, so the clouds keep a fixed
                        // depth order.
                        cloudOffset += -0.001f;
                        if (nextMapSectionIndex >= _mapSectionButtonCount.Length)
                        {
                            nextMapSectionIndex = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forwards the chosen case to the callback given to Init; a null callback is ignored.
        /// </summary>
        private void CaseButtonPressed(CMS.Case caseDef)
        {
            if (_buttonCallback != null)
            {
                _buttonCallback(caseDef);
            }
        }

        /// <summary>
        /// Walks the cases in order, so lastCompletedCaseIndex ends on the last case of the leading
        /// run whose elements are all complete, or stays -1. Returns false only when the first
        /// incomplete case already has some element complete; with no open case, or every case
        /// complete, it returns true. For example, cases 0 and 1 done and case 2 untouched give
        /// index 1 and true.
        /// </summary>
        private bool ShouldShowWalkingAnimation(out int lastCompletedCaseIndex)
        {
            bool showRuby = true;

            lastCompletedCaseIndex = -1;

            CMS.Case openCase = MonoBehaviourSingleton<MainController>.Instance.User.GetCurrentOpenCase();
            if (openCase != null)
            {
                for (int i = 0; i < _caseSequence.Length; i++)
                {
                    CMS.Case caseSequence = _caseSequence[i];

                    if (!MonoBehaviourSingleton<MainController>.Instance.User.AllCaseElementsComplete(caseSequence))
                    {
                        showRuby = !MonoBehaviourSingleton<MainController>.Instance.User.AreAnyCaseElementsComplete(caseSequence);
                        break;
                    }

                    lastCompletedCaseIndex = i;
                }
            }

            return showRuby;
        }
        /// <summary>
        /// Runs once, from Update. It gives every button in each loaded section its absolute case
        /// index, the section offset plus the button position, for placing friend markers.
        /// </summary>
        private void InitFriendMarkers()
        {
            for (int sectionIndex = 0; sectionIndex < _instantiatedSections.Length; ++sectionIndex)
            {
                if (!_mapSectionIndexToCaseSequenceIndex.ContainsKey(sectionIndex))
                {
                    continue;
                }

                int caseIndexOffset = _mapSectionIndexToCaseSequenceIndex[sectionIndex];

                var section = _instantiatedSections[sectionIndex];
                if (section == null)
                {
                    continue;
                }

                for (int buttonIndex = 0; buttonIndex < section.CaseButtons.Length; buttonIndex++)
                {
                    if (section.CaseButtons[buttonIndex] == null)
                    {
                        continue;
                    }

                    CaseSelectButton selectButton = section.CaseButtons[buttonIndex].GetComponent<CaseSelectButton>();
                    if (selectButton != null)
                    {
                        selectButton.InitFriendMarkers(caseIndexOffset + buttonIndex, PrefabMarker);
                    }
                }
            }
        }

        /// <summary>
        /// Parents, positions and activates the section, then initialises its buttons. Case indices
        /// come from the section's offset plus the button position, and buttons past the end of
        /// _caseSequence show as coming soon. FinaliseSetup and OnMapScroll can call this more than
        /// once for the same section, so each button is told whether it was already initialised.
        /// </summary>
        private void EnableMapSection(int sectionIndex, float autoScrollDelay = 0.0f)
        {
            // Init creates a key for every section index, so this fires only for an index outside
            // that range or before Init.
            if (!_mapSectionIndexToCaseSequenceIndex.ContainsKey(sectionIndex))
            {
                throw new UnityException("Unable to instantiate map section as _mapSectionIndexToCaseSequenceIndex dictionary has not been initialised with section index " + sectionIndex);
            }

            var section = _instantiatedSections[sectionIndex];
            section.transform.parent = ScrollArea.contentContainer.transform;
            section.transform.localPosition = _sectionSpawnOffset + _mapSectionSequence[sectionIndex].XPosition * Vector3.right;
            section.gameObject.SetActive(true);

            CaseSelectButton[] selectButtons = new CaseSelectButton[section.CaseButtons.Length];
            for (int buttonIndex = 0, l = selectButtons.Length; buttonIndex < l; ++buttonIndex)
            {
                // A CaseSelectButton is added where one is missing, so every case button can be
                // initialised below.
                selectButtons[buttonIndex] = section.CaseButtons[buttonIndex].GetComponent<CaseSelectButton>();

                if (selectButtons[buttonIndex] == null)
                {
                    selectButtons[buttonIndex] = section.CaseButtons[buttonIndex].gameObject.AddComponent<CaseSelectButton>();
                }

                _cachedButtons.Add(selectButtons[buttonIndex]);
            }

            // A mismatch is only logged, and the case offsets of later sections still come from
            // the configured counts.
            if (selectButtons.Length != _mapSectionButtonCount[sectionIndex])
            {
                Debug.LogErrorFormat("Incorrect value in MapSectionButtonsCount for sectionIndex '{0}', was '{1}' expected '{2}'", sectionIndex, selectButtons.Length, _mapSectionButtonCount[sectionIndex]);
            }

            int caseSequenceOffset = _mapSectionIndexToCaseSequenceIndex[sectionIndex];
            bool hasJustBeenUnlocked = false;

            for (int buttonIndex = 0, l = selectButtons.Length; buttonIndex < l; ++buttonIndex)
            {
                CMS.Case caseDef = null;

                int caseIndex = caseSequenceOffset + buttonIndex;
                if (caseIndex < _caseSequence.Length)
                {
                    caseDef = _caseSequence[caseIndex];

                    int lastCompletedCaseIndex;
                    bool hasAlreadyBeenInitialised = _alreadyInstantiatedCaseSelectButtons.Contains(caseDef.Id);

                    // The walking animation shows only on the first initialisation of the case
                    // right after the completed run; for example, with last completed index 1,
                    // only case 2 shows it.
                    bool displayRuby = ShouldShowWalkingAnimation(out lastCompletedCaseIndex) && !hasAlreadyBeenInitialised && lastCompletedCaseIndex + 1 == caseIndex;
                    // Cases up to and including that next case are active and use the height
                    // offset; later ones stay inactive.
                    bool useHeightOffset = lastCompletedCaseIndex + 1 >= caseIndex;
                    bool showPercentageCompleted = !(_disablePercentageOnFirstCase && caseIndex == 0);
                    bool isActive = lastCompletedCaseIndex + 1 >= caseIndex;
                    // An unlock reported by any button in the section marks prefs dirty.
                    hasJustBeenUnlocked |= selectButtons[buttonIndex].Init(caseDef, caseIndex, _validateCasePredicate, _buttonCallback, showPercentageCompleted, isActive, PrefabMarker, autoScrollDelay, hasAlreadyBeenInitialised, displayRuby, useHeightOffset, CaseTextOutlinedMaterial, CaseTextDownloadOutlinedMaterial);

                    if (!_alreadyInstantiatedCaseSelectButtons.Contains(caseDef.Id))
                    {
                        _alreadyInstantiatedCaseSelectButtons.Add(caseDef.Id);
                    }
                }
                else
                {
                    selectButtons[buttonIndex].SetComingSoon(CaseTextOutlinedMaterial, CaseTextDownloadOutlinedMaterial);
                }
            }

            if (hasJustBeenUnlocked)
            {
                _dirtiedPrefs = true;
            }
        }

        /// <summary>
        /// Counts the cases whose beast is identified across the whole sequence, not only the
        /// loaded sections, and shows the total.
        /// </summary>
        private void SetBeastsEncountered(CMS.Case[] caseSequence)
        {
            int beastsFound = 0;

            foreach (CMS.Case caseDef in caseSequence)
            {
                bool isBeastIdentified = CaseManagerUtils.CalculateIsBeastIdentified(caseDef);
                if (isBeastIdentified)
                {
                    beastsFound++;
                }
            }

            BeastsEncounteredCount.text = beastsFound.ToString();
        }

        #region Callbacks

        private void OnMapScroll(tk2dUIScrollableArea scrollArea)
        {
            // Maps the 0 to 1 value onto a section: value 0.5 with 4 sections gives section 2, and
            // value 1 gives 4, one past the last section.
            int scrollSectionIndex = Mathf.FloorToInt(scrollArea.Value * _mapSectionButtonCount.Length);
            if (scrollSectionIndex != _currentMapSectionIndex)
            {
                List<MapSection> previousActiveSections = new List<MapSection>();

                _currentMapSectionIndex = scrollSectionIndex;
                for (int i = 0, l = _mapSectionButtonCount.Length; i < l; ++i)
                {
                    if (_instantiatedSections[i] == null)
                    {
                        continue;
                    }

                    // Keeps the current section and its neighbours. At value 1 the index equals
                    // the count, so the last two sections are kept, for example sections 2 and 3
                    // of 4.
                    bool shouldEnableMapSection =
                        i >= _currentMapSectionIndex - 1 && i <= _currentMapSectionIndex + 1 ||
                        _currentMapSectionIndex == _mapSectionButtonCount.Length && i == _currentMapSectionIndex - 2;

                    if (!shouldEnableMapSection)
                    {
                        // Sections to hide are collected here and deactivated only after the
                        // enabling pass.
                        if (_instantiatedSections[i].gameObject.activeInHierarchy)
                        {
                            previousActiveSections.Add(_instantiatedSections[i]);
                        }
                        continue;
                    }

                    if (!_instantiatedSections[i].gameObject.activeInHierarchy)
                    {
                        EnableMapSection(i, !_autoScrolling ? 0.0f : kScrollTime); // Auto scroll position can change being when pressing an arrow, want to activate immediately
                    }
                }

                if (previousActiveSections.Count > 0)
                {
                    for (int i = 0, l = previousActiveSections.Count; i < l; ++i)
                    {
                        previousActiveSections[i].gameObject.SetActive(false);
                    }
                }
            }
            
            // Runs on every scroll event, even when the section index has not changed.
            RefreshArrowButtons();
            SavePrefsIfDirty();
        }
        #endregion

        /** TUT */
        public void FadeOutMap()
        {
            // Fades the paper sprites out over 0.6 seconds.
            StartCoroutine(StartMapFadeRoutine(0.6f));
        }

        /// <summary>
        /// Alpha falls linearly with elapsed time; for example, 0.3 seconds into a 0.6 second fade,
        /// every paper sprite is white at alpha 0.5.
        /// </summary>
        private IEnumerator StartMapFadeRoutine(float fadeTime)
        {
            float startTime = Time.time;
            float fadeFraction = 0f;
            while (Time.time < startTime + fadeTime)
            {
                fadeFraction = (Time.time - startTime)/fadeTime;
                for (int i = 0, l = PaperSprites.Length; i < l; ++i)
                {
                    PaperSprites[i].color = new Color(1f, 1f, 1f, 1f - fadeFraction);
                }

                yield return new WaitForEndOfFrame();
            }
        }

        /// <summary>
        /// Calls UnregisterOnSelection on every button configured so far, skipping destroyed ones.
        /// </summary>
        public void UnregisterCaseButtonsOnSelection()
        {
            if (_cachedButtons != null)
            {
                for (int i = 0; i < _cachedButtons.Count; ++i)
                {
                    if (_cachedButtons[i] != null)
                    {
                        _cachedButtons[i].UnregisterOnSelection();
                    }
                }
            }
        }

        /// <summary>
        /// Friend markers are built once, on the first frame after the sections have loaded and the
        /// friend list is non-empty. A list that stays empty never triggers them.
        /// </summary>
        private void Update()
        {
            if ((!_facebookInitialized) && _sectionsLoaded && MonoBehaviourSingleton<FacebookManager>.Instance.ListFriends != null && MonoBehaviourSingleton<FacebookManager>.Instance.ListFriends.Count > 0)
            {
                _facebookInitialized = true;
                InitFriendMarkers();
            }
        }
    }
}
