/*
 * Displays one clue slot on the case hub evidence board and drives its analysis or minigame
 * controls. The owner picks one of three setups: ObtainedInit for a clue tied to a task (or, with
 * no task, shown as solved), CompletedInit for a solved clue, and EmptyInit for a blank slot.
 * Button clicks go out through the AnalysisDelegates callbacks. AnalysisTimerRoutine polls those
 * same callbacks once a second to count down a running analysis, then swaps the skip button for
 * the finish button. OnEnable, SetupButtons, the timer and the click handlers all read the case,
 * case element and delegates stored by ObtainedInit, so ObtainedInit has to run before the buttons
 * or timer are used.
 */
using System;
using System.Collections;
using Localisation;
using Rennelor;
using Rennelor.Tools.Extensions;
using TMPro;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
    public class CaseHubSceneCluePanelUI : MonoBehaviour
    {
        [SerializeField] private GameObject clueDisplayContainer;
        [SerializeField] private tk2dSprite displayImage;
        [SerializeField] private Transform starIcon;

        [SerializeField] private GameObject startAnalysisButtonHolder;
        [SerializeField] private tk2dUIItem startAnalysisButton;
        [SerializeField] private GameObject startAnalysisTextHolder;
        [SerializeField] private GameObject startMinigameTextHolder;
        [SerializeField] private TextMeshPro startAnalysisTime;
        [SerializeField] private TextMeshPro startMinigameLabel;
        [SerializeField] private TextMeshPro startMinigameCostValue;
        [SerializeField] private GameObject startMinigameCostIcon;

        [SerializeField] private GameObject skipAnalysisButtonHolder;
        [SerializeField] private tk2dUIItem skipAnalysisButton;
        [SerializeField] private TextMeshPro skipAnalysisCost;

        [SerializeField] private GameObject finishAnalysisButtonHolder;
        [SerializeField] private tk2dUIItem finishAnalysisButton;

        [SerializeField] private tk2dBaseSprite clueCompleteTick;
        [SerializeField] private tk2dBaseSprite clueBackground;
        [SerializeField] private tk2dBaseSprite panelBackground;
        [SerializeField] private TextMeshPro timeBanner;

        [SerializeField] private GameObject consultationVFX;

        [SerializeField] private GameObject NewIndicator;

        [SerializeField] private ClueElementAnimation ClueElementAnimation;

        private CMS.Clue _clueToDisplay;
        private Vector3 _cachedStarPosition;
        /// <summary>
        /// Set by StopTimer. While it is true the countdown keeps running but no longer rewrites
        /// the banner text.
        /// </summary>
        private bool _timerStopped;

        private CMS.Case _caseDef;
        private CMS.CaseElement _caseElement;
        private CaseHubSceneEvidenceUI.AnalysisDelegates _delegates;

        /// <summary>
        /// When true, the panel starts with its content hidden and reveals it one second after it
        /// is enabled.
        /// </summary>
        public bool IsNew { get; private set; }

        public string RepresentedClueName => (_clueToDisplay != null) ? _clueToDisplay.Name : string.Empty;

        /// <summary>
        /// Reads the value cached at the end of ObtainedInit, not the live transform, so it gives
        /// the position at init time even if the panel moves later.
        /// </summary>
        public Vector3 StarIconPosition => _cachedStarPosition;

        void Awake() {
            // Panels start at half opacity, and ObtainedInit raises this to full only when a clue
            // sprite is shown. Panels without a sprite, and panels set up by CompletedInit, stay
            // dimmed.
            panelBackground.color = panelBackground.color.WithA(0.5f);
        }

        void OnEnable() {
            consultationVFX.SetActive(false);

            startAnalysisButton.OnClick       += this.OnStartAnalysisButtonClick;
            skipAnalysisButton.OnClick        += OnSkipAnalysisButtonClick;
            finishAnalysisButton.OnClick      += OnFinishedAnalysisButtonClick;

            // Unity stops a MonoBehaviour's coroutines when its object is disabled, so a running
            // countdown is restarted on each enable. The test matches the started branch of
            // SetupButtons.
            if (_caseElement != null && _caseElement.CaseAction.AnalysisDefinition != null && _delegates.IsAnalysisStarted(_caseDef, _caseElement))
            {
                StartCoroutine(AnalysisTimerRoutine());
            }

            if (IsNew)
            {
                StartCoroutine(NewAnimCoroutine());
            }
        }

        /// <summary>
        /// ObtainedInit hides the content of a new clue. This coroutine shows it, together with the
        /// new marker, after a one-second delay.
        /// </summary>
        IEnumerator NewAnimCoroutine()
        {
            yield return new WaitForSeconds(1f);

            NewIndicator.SetActive(true);
            clueDisplayContainer.SetActive(true);
        }

        /// <summary>
        /// Removes the handlers added in OnEnable, so that enabling again does not register each
        /// click twice.
        /// </summary>
        void OnDisable() {
            startAnalysisButton.OnClick       -= this.OnStartAnalysisButtonClick ;
            skipAnalysisButton.OnClick        -= this.OnSkipAnalysisButtonClick  ;
            finishAnalysisButton.OnClick      -= this.OnFinishedAnalysisButtonClick;
        }

        /// <summary>
        /// A null caseElement means the clue has no task left, so it is shown with the completion
        /// tick and no buttons.
        /// </summary>
        public void ObtainedInit(CMS.Clue clueToDisplay, CMS.Case caseDef, CMS.CaseElement caseElement, tk2dSpriteCollectionData spriteCollection, CaseHubSceneEvidenceUI.AnalysisDelegates delegates, bool isNew) {
            _clueToDisplay = clueToDisplay;
            _caseDef = caseDef;
            _caseElement = caseElement;
            _delegates = delegates;

            if(!string.IsNullOrEmpty(_clueToDisplay.SpriteId) && spriteCollection != null) {
                SetSprite(_clueToDisplay, spriteCollection);
                panelBackground.color = panelBackground.color.WithA(1f);
            } else {
                displayImage.gameObject.SetActive(false);
            }

            if (caseElement != null) {
                // These settings are provisional: SetupButtons first hides all bottom elements and
                // then decides what stays visible.
                startAnalysisButtonHolder.SetActive(true);
                timeBanner.gameObject.SetActive(true);

                if(caseElement.CaseAction.ActionType == CMS.CaseAction.SceneType.Analysis) {
                    // Assumes an Analysis action carries an AnalysisDefinition. The format prints
                    // hours, minutes and seconds without padding and drops whole days; for
                    // example, 3725 seconds gives "1:2:5".
                    TimeSpan timeSpan = TimeSpan.FromSeconds(caseElement.CaseAction.AnalysisDefinition.TimeToAnalyseSecs);
                    timeBanner.text = string.Format(@"{0:%h\:%m\:%s}", timeSpan);
                    startAnalysisTime.text = string.Format(@"{0:%h\:%m\:%s}", timeSpan);
                } else {
                    timeBanner.text = string.Empty;
                }

                SetupButtons();
            } else {
                // DisableAllBottomElements also hides the tick, so SetComplete(true) has to come
                // after it.
                DisableAllBottomElements();
                SetComplete(true);
            }

            IsNew = isNew;
            clueDisplayContainer.SetActive(!IsNew);
            NewIndicator.SetActive(false);

            _cachedStarPosition = starIcon.position;
        }

        void SetSprite(CMS.Clue clueToDisplay, tk2dSpriteCollectionData spriteCollection) {
            displayImage.gameObject.SetActive(true);
            displayImage.SetSprite(spriteCollection, clueToDisplay.SpriteId);
        }

        void SetComplete(bool complete) {
            clueCompleteTick.gameObject.SetActive(complete);
        }


        /// <summary>
        /// Seeding Random with the evidence number makes the tilt and offset repeatable, so the
        /// same number always gives the same look. Rotate and Translate add to the current
        /// transform, so each call stacks another offset on top of the previous one.
        /// </summary>
        public void SetEvidenceNumber(int number)
        {
            System.Random rand = new System.Random(number);
            float startingRotation = (float)rand.NextDoubleInNegativeToPositiveRange( 2);
            clueBackground.transform.Rotate( 0, 0, startingRotation);

            float startingChipRotation = (float)rand.NextDoubleInNegativeToPositiveRange(10);
            clueCompleteTick     .transform.Rotate(0, 0, startingChipRotation);


            Vector3 t = new Vector3(
                (float)rand.NextDoubleInNegativeToPositiveRange(0.1f),
                (float)rand.NextDoubleInNegativeToPositiveRange(0.1f),
                0f
            );
            clueCompleteTick.transform.Translate(t);
        }

        private float RandInPosNegRange(System.Random random, float max)
        {
            return (float) ((random.NextDouble() * (double) max) * 2.0 - (double) max);
        }

        /// <summary>
        /// Unlike ObtainedInit, this leaves the case element, delegates, IsNew and the background
        /// opacity untouched, so the panel stays at the half opacity set in Awake.
        /// </summary>
        public void CompletedInit(CMS.Clue clue, tk2dSpriteCollectionData spriteCollection) {
            if(!string.IsNullOrEmpty(clue.SpriteId) && spriteCollection != null) {
                SetSprite(clue, spriteCollection);
            } else {
                displayImage.gameObject.SetActive(false);
            }

            DisableAllBottomElements();
            SetComplete(true);

            NewIndicator.SetActive(false);
        }

        /// <summary>
        /// Hides all of the clue content and leaves only the background, as a blank slot.
        /// </summary>
        public void EmptyInit() {
            DisableAllBottomElements();
            SetComplete(false);

            clueDisplayContainer.SetActive(false);
        }

        void DisableAllBottomElements() {
            startAnalysisButtonHolder.SetActive(false);
            skipAnalysisButtonHolder.SetActive(false);
            finishAnalysisButtonHolder.SetActive(false);
            timeBanner.gameObject.SetActive(false);
            SetComplete(false);
        }

        /// <summary>
        /// An analysis takes precedence over a minigame when both definitions exist. Before an
        /// analysis starts, only the start button shows. Once it has started, the skip button and
        /// banner show and the countdown begins.
        /// </summary>
        void SetupButtons() {
            DisableAllBottomElements();

            if(_caseElement.CaseAction.AnalysisDefinition != null) {
                if (!_delegates.IsAnalysisStarted(_caseDef, _caseElement)) {
                    startAnalysisTextHolder.gameObject.SetActive(true);
                    startMinigameTextHolder.gameObject.SetActive(false);
                    startAnalysisButtonHolder.SetActive(true);
                    timeBanner.gameObject.SetActive(false);
                } else {
                    skipAnalysisButtonHolder.SetActive(true);
                    timeBanner.gameObject.SetActive(true);

                    StartCoroutine(AnalysisTimerRoutine());
                }
            } else if (_caseElement.CaseAction.MinigameDefinition != null) {
                // The start button's cost shows the number of stars the case element requires.
                startMinigameCostValue.text = _caseElement.StarsRequired.ToString();
                startAnalysisTextHolder.gameObject.SetActive(false);
                startMinigameTextHolder.gameObject.SetActive(true);
                startAnalysisButtonHolder.SetActive(true);
                timeBanner.gameObject.SetActive(true);
            } else {
                Debug.LogWarningFormat("Unexpected action type '{0}' for case element '{1}'",
                    _caseElement.CaseAction.ActionType, _caseElement.Id);
            }
        }

        /// <summary>
        /// Only freezes the banner text. The loop in AnalysisTimerRoutine keeps polling and keeps
        /// updating the skip cost.
        /// </summary>
        public void StopTimer() {
            _timerStopped = true;
        }

        IEnumerator AnalysisTimerRoutine() {
            // Reads .Value, so a value is needed here. Both callers start this routine only after
            // IsAnalysisStarted has returned true.
            int? remainingTime = _delegates.GetAnalysisTimeRemaining(_caseDef, _caseElement);
            int timeRemaining = remainingTime.Value;
            int skipCostValue = MainController.Instance.User.CalculateSkipCost(_caseDef, _caseElement);

            // The clue element stays faded out for the whole countdown and fades back in once it
            // ends.
            ClueElementAnimation.FadeOut();
            
            // The time is fetched from the delegate each second rather than counted down locally,
            // so changes made elsewhere show up within a second. Example: with 3 seconds left the
            // banner shows "0:0:3", the next polls return 2, 1 and 0, and 0 ends the loop.
            while (timeRemaining > 0) {
                TimeSpan timeSpan = TimeSpan.FromSeconds(timeRemaining);
                if(!_timerStopped) {
                    timeBanner.text = string.Format(@"{0:%h\:%m\:%s}", timeSpan);
                }
                skipAnalysisCost.text = skipCostValue.ToString();
                yield return new WaitForSeconds(1f);

                //Check against the user's actual clue completitions and getting the countdown time
                int? checkAgainstUser = _delegates.GetAnalysisTimeRemaining(_caseDef, _caseElement);
                if (checkAgainstUser.HasValue)
                {
                    timeRemaining = checkAgainstUser.Value;
                    skipCostValue = MainController.Instance.User.CalculateSkipCost(_caseDef, _caseElement); ;
                }
                else
                {
                   // A null result ends the countdown at once, the same as reaching zero.
                   break;
                }
            }

            // However the loop ended, the panel now shows the finish button in place of the timer
            // and the skip button.
            timeBanner.gameObject.SetActive(false);
            skipAnalysisButtonHolder.SetActive(false);
            finishAnalysisButtonHolder.SetActive(true);

            CaseHubPaperDissolve paperDissolve = FindObjectOfType<CaseHubPaperDissolve>();
            // While a CaseHubPaperDissolve in the scene is dissolving, the VFX and fade-in wait
            // 0.8 seconds. If none is found, they run at once.
            if (paperDissolve != null && paperDissolve.isPaperDissolving)
            {
                yield return new WaitForSeconds( 0.8f );
            }
            
            consultationVFX.SetActive(true);
            ClueElementAnimation.FadeIn();
        }

        void OnStartAnalysisButtonClick() {
            // Analysis is checked before minigame, matching SetupButtons. With neither definition
            // the click does nothing and plays no sound.
            if (_caseElement.CaseAction.AnalysisDefinition != null) {
                _delegates.StartAnalysis(_caseElement);
                ClueElementAnimation.FadeOut();
                MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
            } else if (_caseElement.CaseAction.MinigameDefinition != null) {
                _delegates.StartMinigame(_caseElement);
                MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
            }
        }

        void OnSkipAnalysisButtonClick() {
            // The running timer routine picks up the result of the skip on its next poll.
            _delegates.SkipWait(_caseDef, _caseElement);
            MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
        }

        void OnFinishedAnalysisButtonClick() {
            ClueElementAnimation.FadeIn();
            _delegates.CompleteAnalysis(_caseElement);
            MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
        }

        public bool IsForThisCaseElement(CMS.CaseElement caseElement) {
            // Matches by Id, not by reference, and returns false when either element is null.
            return caseElement != null && _caseElement != null ? _caseElement.Id == caseElement.Id : false;
        }
    }
}
