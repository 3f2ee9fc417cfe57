/*
 * Drives one row of the case hub task log: it shows a task's description, its cost in the matching
 * currency and, for timed analysis tasks, a live countdown that becomes a paid instant skip and
 * then a collect prompt. Init stores the case, task and click callback, fills the texts and cost
 * visuals and caches every child sprite and text, which TurnOn then fades in while TurnOff hides
 * the row. A coroutine polls the analysis time once a second and swaps the visuals when it runs
 * out. A click hands the case, task and the seal icon's position to the callback passed to Init.
 */
using System;
using System.Collections;
using CMS;
using Localisation;
using Rennelor;
using Unicorn;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
    public class CaseHubSceneLogTaskUI : MonoBehaviour
    {
        [SerializeField]
        private TMPro.TextMeshPro TaskDescription;
        [SerializeField]
        private TMPro.TextMeshPro TaskCost;
        [SerializeField]
        private tk2dUIItem ActivateTaskButton;
        [SerializeField]
        private tk2dBaseSprite SealIcon;
        [SerializeField]
        private tk2dBaseSprite EnergyIcon;
        [SerializeField]
        private TMPro.TextMeshPro ActionText;
        [SerializeField]
        private TMPro.TextMeshPro DurationText;
        [SerializeField]
        private GameObject TaskButton;
        [SerializeField]
        private GameObject GoUi;
        [SerializeField]
        private GameObject GoUiCost;
        [SerializeField]
        private TMPro.TextMeshPro GoText;
        [SerializeField]
        private tk2dSpriteCollection CommonSpriteCollection;
        [SerializeField]
        private GameObject CompletedUi;
        [SerializeField]
        private GameObject InvestigateUi;

        /// <summary>
        /// Looked up again on every enable, so the button press and release lambdas check it for
        /// null before playing.
        /// </summary>
        private InkButtonGlowFX _inkButtonFlowFX;

        /// <summary>
        /// Both stay null until Init runs; OnEnable tests them so that a row enabled before Init
        /// does nothing.
        /// </summary>
        private Case _representedCase;
        private CaseElement _representedTask;

        // notified when a task wants to be completed
        private Action<CaseHubSceneLogUI.OnTaskArgs> _taskButtonCallback;

        /// <summary>
        /// Small size is used for the in-progress label and big size for the collect label.
        /// </summary>
        private float smallFontSize = 2.9f;
        private float bigFontSize = 4.0f;

        private const float kGemScale = 0.75f;

        /// <summary>
        /// Set when SetTaskDescription starts the countdown coroutine, so that OnEnable does not
        /// start a second one over a running countdown.
        /// </summary>
        private bool _clueBeingTracked = false;

        private tk2dSprite[] _allSprites;

        private TMPro.TextMeshPro[] _allFonts;

        /// <summary>
        /// World position of the seal icon, captured by SetEnergyEffectPoint and sent as the target
        /// point with every click.
        /// </summary>
        private Vector3 _to;

        /// <summary>
        /// True once the instant-skip layout is on screen; it stops SetupSkippableButton from
        /// running again and is cleared when the countdown ends.
        /// </summary>
        private bool _skippable;

        /// <summary>
        /// Unity stops a GameObject's coroutines when it is deactivated, so re-enabling rebuilds
        /// the description and, if an analysis is still running, starts a new countdown.
        /// </summary>
        private void OnEnable()
        {
            if (_representedTask != null && !_clueBeingTracked)
            {
                SetTaskDescription();
            }
            _inkButtonFlowFX = GetComponentInChildren<InkButtonGlowFX>();
            // The skip layout is restored only for a running analysis with time left that does not
            // already show it.
            if (_representedTask != null && _representedCase != null && !_skippable
                && _representedTask.CaseAction.ActionType == CaseAction.SceneType.Analysis
                && MonoBehaviourSingleton<MainController>.Instance.User.IsAnalysisInProgress(_representedCase, _representedTask)
                && GetAnalysisTimeRemaining() > 0)
            {
                SetupSkippableButton(_representedCase, _representedTask);
            }
        }

        /// <summary>
        /// Clears the flag because deactivation has stopped the countdown coroutine, which lets
        /// OnEnable start a new one.
        /// </summary>
        private void OnDisable()
        {
            _clueBeingTracked = false;
        }

        /// <summary>
        /// Must run before TurnOn, because it fills the sprite and text arrays that the fade walks;
        /// finished rows hide the task button and every cost visual.
        /// </summary>
        public void Init(Case caseDef, CaseElement taskToRepresent, Action<CaseHubSceneLogUI.OnTaskArgs> taskButtonCallback, TaskCostDisplay taskCost, bool finished)
        {
            _representedCase = caseDef;
            _representedTask = taskToRepresent;
            _taskButtonCallback = taskButtonCallback;
            _skippable = false;

            SetTaskDescription();
            IntialiseCostUi(caseDef, taskToRepresent, taskCost, finished);
            // The click handler is attached here and again in TurnOn, and TurnOff removes one
            // copy, so the TurnOff/TurnOn pairs keep the count even.
            ActivateTaskButton.OnClick += OnTaskButtonClickedHandler;
            ActivateTaskButton.OnDown += () => { if (_inkButtonFlowFX != null) { _inkButtonFlowFX.PlayOnClickAnimation(); } };
            ActivateTaskButton.OnClick += () => { if (_inkButtonFlowFX != null) { _inkButtonFlowFX.PlayOnClickAnimation(); } };
            ActivateTaskButton.OnRelease += () => { if (_inkButtonFlowFX != null) { _inkButtonFlowFX.PlayOnReleaseAnimation(); } };

            // tag them all, cause we're lazy i mean efficient.
            _allSprites = gameObject.GetComponentsInChildren<tk2dSprite>(true);
            // Passing true also collects inactive children, so elements shown later are still
            // faded by TurnOn.
            _allFonts = gameObject.GetComponentsInChildren<TMPro.TextMeshPro>(true);

            TaskButton.gameObject.SetActive(!finished);
            CompletedUi.gameObject.SetActive(false);
            SetEnergyEffectPoint();
        }

        /// <summary>
        /// Public so the target point can be captured again if the seal icon moves after Init.
        /// </summary>
        public void SetEnergyEffectPoint()
        {
            _to = SealIcon.transform.position;
        }

        public void SetInputEnabled(bool value)
        {
            ActivateTaskButton.enabled = value;
        }

        /// <summary>
        /// Shows the completed visuals and then runs onComplete after the 0.8 second wait in the
        /// coroutine below.
        /// </summary>
        public void ShowCompleteStamp(Action onComplete)
        {
            CompletedUi.gameObject.SetActive(true);
            StartCoroutine(WaitForCompleteStampAnimCoroutine(() => onComplete()));
        }

        private IEnumerator WaitForCompleteStampAnimCoroutine(Action onComplete)
        {
            yield return new WaitForSeconds(0.8f);
            onComplete();
        }

        /// <summary>
        /// Turns the row into an instant-finish offer: the seal icon becomes an energy gem at 0.75
        /// scale and the cost field shows the user's skip cost.
        /// </summary>
        private void SetupSkippableButton(Case caseDef, CaseElement taskToRepresent)
        {
            _skippable = true;
            InvestigateUi.SetActive(false);
            GoUi.SetActive(true);
            SealIcon.gameObject.SetActive(true);
            if (CommonSpriteCollection != null)
            {
                SealIcon.SetSprite(CommonSpriteCollection.spriteCollection, "Energy_Gem_Png");
                SealIcon.scale = new Vector3(kGemScale, kGemScale, kGemScale);
            }

            EnergyIcon.gameObject.SetActive(false);
            DurationText.gameObject.SetActive(false);
            int gemCost = MonoBehaviourSingleton<MainController>.Instance.User.CalculateSkipCost(caseDef, taskToRepresent);
            // The "N0" format drops decimals and adds group separators, so a cost of 1500 shows as
            // "1,500" in an English culture.
            TaskCost.text = gemCost.ToString("N0", Locale.Culture);
            if (GoText != null)
            {
                Localiser.LocaliseMesh(GoText, "evidence_clue_instant");
            }
        }

        // currency specific stuff
        private void IntialiseCostUi(Case caseDef, CaseElement taskToRepresent, TaskCostDisplay taskCost, bool finished)
        {
            // Each currency shows its own icon: energy shows the energy icon at full alpha, stars
            // show the seal icon, time shows a duration and free hides the cost block entirely.
            if (finished == false)
            {
                switch (taskCost.Currency)
                {
                    case Currency.Energy:
                        InvestigateUi.gameObject.SetActive(false);
                        SealIcon.gameObject.SetActive(false);
                        EnergyIcon.color = new Color(EnergyIcon.color.r, EnergyIcon.color.g, EnergyIcon.color.b, 1.0f);
                        EnergyIcon.gameObject.SetActive(true);
                        DurationText.gameObject.SetActive(false);

                        TaskCost.text = taskCost.CostString;
                        break;

                    case Currency.Stars:
                        InvestigateUi.gameObject.SetActive(false);
                        SealIcon.gameObject.SetActive(true);
                        EnergyIcon.gameObject.SetActive(false);
                        DurationText.gameObject.SetActive(false);

                        TaskCost.text = taskCost.CostString;
                        break;

                    case Currency.Time:
                        // A running analysis with time left goes straight to the skip layout, and
                        // only when that did not happen does the duration string take the place of
                        // the Go button.
                        if (MonoBehaviourSingleton<MainController>.Instance.User.IsAnalysisInProgress(_representedCase, _representedTask)
                            && GetAnalysisTimeRemaining() > 0)
                        {
                            SetupSkippableButton(caseDef, taskToRepresent);
                        }
                        if (!_skippable)
                        {
                            GoUi.gameObject.SetActive(false);
                            DurationText.text = taskCost.CostString;
                        }
                        break;

                    case Currency.Free:
                        GoUiCost.gameObject.SetActive(false);
                        InvestigateUi.gameObject.SetActive(false);
                        break;

                    default:
                        // Any currency value not listed here raises an exception instead of
                        // leaving the row half set up.
                        throw new ArgumentException("Unhandled cost type '" + taskCost.Currency + "'!");
                }
            }
            else
            {
                GoUiCost.gameObject.SetActive(false);
                InvestigateUi.gameObject.SetActive(false);
                SealIcon.gameObject.SetActive(false);
                EnergyIcon.gameObject.SetActive(false);
                DurationText.gameObject.SetActive(false);
                TaskCost.text = string.Empty;
            }
        }

        private void SetTaskDescription()
        {
            // Insert ClueName into Description
            AnalysisDefinition analysisDefinition = _representedTask.CaseAction.AnalysisDefinition;
            Localiser.ReassignMeshMaterial(TaskDescription);
            // Descriptions that are not analyses are used as given; analysis texts have the
            // "[ClueName]" placeholder replaced with the clue's name.
            if (_representedTask.CaseAction.ActionType != CaseAction.SceneType.Analysis)
            {
                TaskDescription.text = _representedTask.Description;
            }
            else
            {
                if (MonoBehaviourSingleton<MainController>.Instance.User.IsAnalysisInProgress(_representedCase, _representedTask))
                {
                    // The check uses >= 0, so a remaining time of exactly 0 still takes this
                    // branch; its coroutine then skips the loop and moves straight to the collect
                    // state.
                    if (GetAnalysisTimeRemaining() >= 0)
                    {
                        Localiser.LocaliseMesh(ActionText, "task_list_in_progress");
                        ActionText.fontSize = smallFontSize;
                        // A custom waiting string on the analysis definition wins; otherwise the
                        // shared "waiting_for_analysis" game string is used.
                        if (analysisDefinition.CustomWaitingString != null
                            && analysisDefinition.CustomWaitingString != string.Empty)
                        {
                            TaskDescription.text = analysisDefinition.CustomWaitingString.Replace("[ClueName]", analysisDefinition.ClueToAnalyse.Name);
                        }
                        else
                        {
                            TaskDescription.text = MonoBehaviourSingleton<MainController>.Instance.CMSData.GameStringData["waiting_for_analysis"].Text.Replace("[ClueName]", analysisDefinition.ClueToAnalyse.Name);
                        }
                        StartCoroutine(TrackClueInAnalysis(_representedTask.CaseAction.AnalysisDefinition.ClueToAnalyse.Name));
                        _clueBeingTracked = true;
                    }
                    else
                    {
                        // A negative remaining time means the analysis is already over, so the row
                        // shows collect with a zero duration and the completion text.
                        Localiser.LocaliseMesh(ActionText, "task_list_collect");
                        ActionText.fontSize = bigFontSize;
                        DurationText.text = TaskCostDisplay.GetTimeString(TimeSpan.FromSeconds(0));
                        if (analysisDefinition.CustomCompleteString != null
                            && analysisDefinition.CustomCompleteString != string.Empty)
                        {
                            TaskDescription.text = analysisDefinition.CustomCompleteString.Replace("[ClueName]", analysisDefinition.ClueToAnalyse.Name);
                        }
                        else
                        {
                            TaskDescription.text = MonoBehaviourSingleton<MainController>.Instance.CMSData.GameStringData["analysis_complete"].Text.Replace("[ClueName]", analysisDefinition.ClueToAnalyse.Name);
                        }
                    }
                }
                else
                {
                    TaskDescription.text = _representedTask.Description.Replace("[ClueName]", analysisDefinition.ClueToAnalyse.Name);
                }
            }
        }

        private int GetAnalysisTimeRemaining()
        {
            return MonoBehaviourSingleton<MainController>.Instance.User.GetAnalysisTimeRemaining(_representedCase, _representedTask).Value;
        }

        /// <summary>
        /// Polls every second while time is left and shows the skip layout the first time the value
        /// drops, which means the timer really is counting down.
        /// </summary>
        private IEnumerator TrackClueInAnalysis(string clueName)
        {
            int timeRemaining = GetAnalysisTimeRemaining();
            while (timeRemaining > 0)
            {
                yield return new WaitForSeconds(1.0f);
                int newTimeRemaining = GetAnalysisTimeRemaining();
                if(!_skippable && newTimeRemaining < timeRemaining) {
                    SetupSkippableButton(_representedCase, _representedTask);
                }
                timeRemaining = newTimeRemaining;
            }
            {
                // Forced to zero so the duration shows 0 even when the last poll returned a
                // negative value.
                timeRemaining = 0;
                _skippable = false;
                GoUiCost.gameObject.SetActive(false);
                Localiser.ReassignMeshMaterial(TaskDescription);
                AnalysisDefinition analysisDefinition = _representedTask.CaseAction.AnalysisDefinition;
                if (analysisDefinition.CustomCompleteString != null
                    && analysisDefinition.CustomCompleteString != string.Empty)
                {
                    TaskDescription.text = analysisDefinition.CustomCompleteString.Replace("[ClueName]", analysisDefinition.ClueToAnalyse.Name);
                }
                else
                {
                    TaskDescription.text = MonoBehaviourSingleton<MainController>.Instance.CMSData.GameStringData["analysis_complete"].Text.Replace("[ClueName]", analysisDefinition.ClueToAnalyse.Name);
                }
                Localiser.LocaliseMesh(ActionText, "task_list_collect");
                ActionText.fontSize = bigFontSize;
                ActionText.gameObject.SetActive(true);
                InvestigateUi.SetActive(true);
                GoUi.SetActive(false);
                DurationText.gameObject.SetActive(true);
                DurationText.text = TaskCostDisplay.GetTimeString(TimeSpan.FromSeconds(timeRemaining));
            }
        }

        // the delegate plugging point
        private void OnTaskButtonClickedHandler()
        {
            // No text is set; only the seal icon's position is passed as the currency location.
            CurrencyLocation cur = new CurrencyLocation()
            {
                _pos = _to,
                _text = null,
            };

            CaseHubSceneLogUI.OnTaskArgs onTask = new CaseHubSceneLogUI.OnTaskArgs()
            {
                _to = cur,
                _case = _representedCase,
                _element = _representedTask
            };

            // A null callback makes the click do nothing.
            if (_taskButtonCallback != null)
            {
                _taskButtonCallback(onTask);
            }
        }

        // called from log UI to turn off stuff
        public void TurnOff()
        {
            // Only the named handler can be removed; the animation lambdas added in Init stay
            // attached.
            ActivateTaskButton.OnClick -= OnTaskButtonClickedHandler;
            gameObject.SetActive(false);
        }

        // called from log UI to turn on stuff
        public void TurnOn()
        {
            // Re-attaches the click handler that TurnOff removed, then sets every cached sprite
            // and text to zero alpha before fading them in.
            gameObject.SetActive(true);
            ActivateTaskButton.OnClick += OnTaskButtonClickedHandler;

            Color colourToTweenTo;

            for (int i = 0; i < _allSprites.Length; i++)
            {
                colourToTweenTo = _allSprites[i].color;
                colourToTweenTo.a = 0.0f;
                _allSprites[i].color = colourToTweenTo;
            }
            for (int i = 0; i < _allFonts.Length; i++)
            {
                colourToTweenTo = _allFonts[i].color;
                colourToTweenTo.a = 0.0f;
                _allFonts[i].color = colourToTweenTo;
            }

            // Over one second the tween value goes from 0 to 1 and is written as alpha to every
            // cached sprite and text, keeping their RGB.
            LeanTween.value(gameObject, 0.0f, 1.0f, 1.0f).setOnUpdate((float value) =>
                {
                    for (int i = 0; i < _allSprites.Length; i++)
                    {
                        colourToTweenTo = _allSprites[i].color;
                        colourToTweenTo.a = value;
                        _allSprites[i].color = colourToTweenTo;
                    }
                    for (int i = 0; i < _allFonts.Length; i++)
                    {
                        colourToTweenTo = _allFonts[i].color;
                        colourToTweenTo.a = value;
                        _allFonts[i].color = colourToTweenTo;
                    }
                }
            );
        }
    } // class
} // namespace
