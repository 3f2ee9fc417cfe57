/*
 * Runs the case-hub tutorials. Each numbered controller passes its own handlers to the
 * CaseHubScene through the matching SetupTutorialN call, and the scene calls them as the player
 * reaches each step. A typical handler hides the element on screen and asks the base
 * TutorialController for the next one, and the final handler hides the element and ends the
 * tutorial. The scene must therefore fire the steps in the order the tutorial data lists its
 * elements. SearchSceneReminderTutorialController instead listens to scene events and uses
 * five-second coroutines to prompt the player, cancelling them whenever the player acts.
 */
using System.Collections;

using UnityEngine;
using Rennelor;
using CMS;
using Unicorn;
using Unicorn.Scenes.CaseHub;

namespace Tutorial
{
    /// <summary>
    /// First case-hub tutorial; beyond stepping through elements, it pauses the consultation timer
    /// and grants gems for the gem-skip step.
    /// </summary>
    public class CaseHubSceneTutorialController01 : TutorialController
    {
        /// <summary>
        /// Kept after setup because the delayed timer pause and the gem award both call back into
        /// the scene.
        /// </summary>
        private CaseHubScene _caseHubScene;
   
        public void SetupCustomCallbacks(CaseHubScene caseHubScene)
        {
            _caseHubScene = caseHubScene;
            // The handlers are positional, so their order must match the parameter order of
            // SetupTutorial1.
            caseHubScene.SetupTutorial1(OnSetupComplete, OnTaskListSelected, OnTaskListItemClicked, OnEvidenceClicked, OnGemSpentClicked, OnGemSpentConfirmed, OnEvidenceFinalised);
            // ShowGemPopup runs when the player continues past a popup, and it removes this
            // registration itself so it fires once.
            MonoBehaviourSingleton<TutorialView>.Instance.RegisterPopupContinueCallback(ShowGemPopup);
        }

        private void OnSetupComplete()
        {
            ShowNextTutorialElement(2.1f);
        }

        private void OnTaskListSelected()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            ShowNextTutorialElement(1f);
        }

        private void OnTaskListItemClicked()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            ShowNextTutorialElement(1f);
        }

        private void OnEvidenceClicked()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            // The three-second wait in the routine below matches the 3f passed here.
            ShowNextTutorialElement(3f, true);
            StartCoroutine(PauseConsultationAfterDelayRoutine());
        }

        /// <summary>
        /// The consultation timer keeps running for three seconds after the evidence click and is
        /// paused only then.
        /// </summary>
        private IEnumerator PauseConsultationAfterDelayRoutine()
        {
            yield return new WaitForSeconds(3);
            _caseHubScene.PauseConsulationTimer();
        }

        private void ShowGemPopup()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            ShowNextTutorialElement(2.4f);
            // Removing the callback stops later popup continues from awarding gems again.
            MonoBehaviourSingleton<TutorialView>.Instance.RemoveCallback();

            var caseDef = MonoBehaviourSingleton<MainController>.Instance.CMSData.CaseElementsData["hippogriff01_act1_keeper_consult"];
            // The analysis time is converted from minutes to hours before asking for the skip
            // cost, so a 90-minute consult analysis passes 1.5 to GetSkipCost.
            int freeGemsAmount = MonoBehaviourSingleton<MainController>.Instance.User.SettingsProvider.AnalysisSettings.GetSkipCost(caseDef.CaseAction.AnalysisDefinition.TimeToAnalyseMins / 60f);
            // The gems are awarded at the world position of the TutorialView gem transform.
            _caseHubScene.AwardFreeGem(freeGemsAmount, MonoBehaviourSingleton<TutorialView>.Instance.GetGemTransform().position);
        }

        private void OnGemSpentClicked()
        {
            // Only hides the element; the next one appears when the spend is confirmed.
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
        }

        private void OnGemSpentConfirmed()
        {
            ShowNextTutorialElement(2.4f);
        }

        private void OnEvidenceFinalised()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            EndTutorial();
        }
    }

    /// <summary>
    /// Second tutorial: a single element, which ends once a star is spent.
    /// </summary>
    public class CaseHubSceneTutorialController02 : TutorialController
    {
        public void SetupCustomCallbacks(CaseHubScene caseHubScene)
        {
            caseHubScene.SetupTutorial2(OnSetupComplete, OnStarSpent);
        }

        private void OnSetupComplete()
        {
            ShowNextTutorialElement(0.8f);
        }

        private void OnStarSpent()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            EndTutorial();
        }
    }

    /// <summary>
    /// Third tutorial: three elements, advanced by opening the scene tab and picking a scene, and
    /// ended by spending energy.
    /// </summary>
    public class CaseHubSceneTutorialController03 : TutorialController
    {
        public void SetupCustomCallbacks(CaseHubScene caseHubScene)
        {
            caseHubScene.SetupTutorial3(OnSetupComplete, OnSceneTabSelected, OnSceneSelected, OnEnergySpent);
        }

        private void OnSetupComplete()
        {
            ShowNextTutorialElement(1.5f);
        }

        private void OnSceneTabSelected()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            ShowNextTutorialElement(3.5f);
        }

        private void OnSceneSelected()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            ShowNextTutorialElement(1.5f);
        }

        private void OnEnergySpent()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            EndTutorial();
        }
    }

    public class CaseHubSceneTutorialController04 : TutorialController
    {
        public void SetupCustomCallbacks(CaseHubScene caseHubScene)
        {
            // Input is blocked before the scene receives its handlers, so it is already in place
            // when the first element is shown.
            MonoBehaviourSingleton<TutorialView>.Instance.BlockInput();
            caseHubScene.SetupTutorial4(OnSetupComplete, OnEvidenceTabSelected, OnEvidenceClicked);
        }

        private void OnSetupComplete()
        {
            ShowNextTutorialElement(1.5f);
        }

        private void OnEvidenceTabSelected()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            ShowNextTutorialElement(1.5f);
        }

        private void OnEvidenceClicked()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            EndTutorial();
        }
    }

    public class CaseHubSceneTutorialController05 : TutorialController
    {
        public void SetupCustomCallbacks(CaseHubScene caseHubScene)
        {
            // No setup-complete handler: the first element appears only when the task list is
            // selected.
            caseHubScene.SetupTutorial5(OnTasklistSelected, OnStarSpent);
        }

        private void OnTasklistSelected()
        {
            ShowNextTutorialElement(1.5f);
        }

        private void OnStarSpent()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            EndTutorial();
        }
    }

    public class CaseHubSceneTutorialController06 : TutorialController
    {
        public void SetupCustomCallbacks(CaseHubScene caseHubScene)
        {
            caseHubScene.SetupTutorial6(OnSetupComplete, OnBeastIdentifyStarted);
        }

        private void OnSetupComplete()
        {
            ShowNextTutorialElement(1.5f);
        }

        private void OnBeastIdentifyStarted()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            EndTutorial();
        }
    }
   
    /// <summary>
    /// Reminder flow: it restarts five-second timers as the player changes tabs and cancels them on
    /// any meaningful action.
    /// </summary>
    public class SearchSceneReminderTutorialController : TutorialController
    {
        private CaseHubScene _caseHubScene;
        private CMS.Tutorial _tutorial;

        /// <summary>
        /// Unregistering here undoes the store-open registration made in SetupCustomCallbacks; the
        /// null check matches the one used there.
        /// </summary>
        void OnDisable()
        {
            var userStatUI = MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI();
            if (userStatUI != null)
            {
                userStatUI.UnRegisterForStoreOpen(CancelCoroutines);
            }
        }

        public void SetupCustomCallbacks(CaseHubScene caseHubScene)
        {
            // The reminder's element list is read from this tutorial entry: element 0 is shown on
            // the scenes tab and element 1 after its prompt delay.
            _tutorial = MonoBehaviourSingleton<MainController>.Instance.CMSData.TutorialData["case_hub_sceneui_reminder"];
            _caseHubScene = caseHubScene;
            _caseHubScene.OnEvidenceScreenShown += OnEvidenceTabShown;
            _caseHubScene.OnTaskListShown += OnTaskListShown;
            _caseHubScene.OnSceneSelectShown += OnScenesTabShown;
            _caseHubScene.OnLoadHiddenObjectScene += OnLoadHiddenObjectScene;
            // This anonymous delegate adapts the CaseElement event to CancelCoroutines; because it
            // has no name, it cannot be removed later by reference.
            _caseHubScene.OnEvidenceElementClicked += delegate(CaseElement evidence)
            {
                CancelCoroutines();
            };
            _caseHubScene.OnBeastInfoShown += CancelCoroutines;
            _caseHubScene.OnSceneSelected += OnSceneSelected;

            var userStatUI = MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI();
            if (userStatUI != null)
            {
                // Opening the store cancels any pending reminder.
                userStatUI.RegisterForStoreOpen(CancelCoroutines);
            }
        }

        private IEnumerator ShowNotEnoughStarsRoutine()
        {
            yield return new WaitForSeconds(5f);
            _caseHubScene.ShowNotEnoughStarsPopup();
        }

        private IEnumerator StartSceneSearchPromptRoutine()
        {
            yield return new WaitForSeconds(5f);
            // Only element 1 is shown here; if the tutorial has fewer than two elements, the
            // prompt is skipped instead of indexing past the array.
            if (_tutorial.TutorialElements.Length > 1)
            {
                MonoBehaviourSingleton<TutorialView>.Instance.ShowTutorialElement(_tutorial.TutorialElements[1]);
            }
        }

        void OnSceneSelected()
        {
            MonoBehaviourSingleton<TutorialView>.Instance.HideCurrentTutorialElement();
            CancelCoroutines();
        }

        /// <summary>
        /// StopAllCoroutines stops every coroutine on this component, including those started by
        /// name, so any pending stars popup or prompt is dropped.
        /// </summary>
        private void CancelCoroutines()
        {
            StopAllCoroutines();
        }

        /// <summary>
        /// Because the timer is restarted, the popup appears only after five uninterrupted seconds;
        /// switching tabs resets the wait.
        /// </summary>
        private void OnTaskListShown()
        {
            StopAllCoroutines();
            // Started by method name, so the string must match the routine's name exactly.
            StartCoroutine("ShowNotEnoughStarsRoutine");
        }

        private void OnEvidenceTabShown()
        {
            StopAllCoroutines();
            StartCoroutine("ShowNotEnoughStarsRoutine");
        }

        /// <summary>
        /// Element 0 is shown at once; when the player continues past it, the five-second prompt
        /// for element 1 is started and the continue callback is removed so it runs once.
        /// </summary>
        private void OnScenesTabShown()
        {
            StopAllCoroutines();
            // Start Scene Search and Analyze popup sequence
            var firstTutorialElement = _tutorial.TutorialElements[0];
            MonoBehaviourSingleton<TutorialView>.Instance.RegisterPopupContinueCallback(() =>
            {
                StartCoroutine("StartSceneSearchPromptRoutine");
                MonoBehaviourSingleton<TutorialView>.Instance.RemoveCallback();
            });
            MonoBehaviourSingleton<TutorialView>.Instance.ShowTutorialElement(firstTutorialElement);
        }

        /// <summary>
        /// When a hidden-object scene loads, the sequence is recorded as viewed and an event is
        /// sent with the first element.
        /// </summary>
        private void OnLoadHiddenObjectScene()
        {
            var firstTutorialElement = _tutorial.TutorialElements[0];

            User user = MonoBehaviourSingleton<MainController>.Instance.User;
            user.TutorialSequenceViewed("case_hub_sceneui_reminder");
            user.SendSwrveTutorialEvent(_tutorial, firstTutorialElement);
        }
    }
}
