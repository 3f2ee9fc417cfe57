/*
 * Runs the player through the elements of one case. Each element steps through Inactive, then
 * IntroDialogue if it has one, then Active, then OutroDialogue if it has one, then finished;
 * ProgressCaseElement makes each step and is called again as each scene ends. Init must run first,
 * because most methods use _currentCase and the caches it builds. Scene changes pass their data
 * through SessionState before loading, and progress is written to the user object from
 * MainController. After an element finishes, the first unlocked element flagged to trigger
 * automatically starts; otherwise control returns to the case hub.
 */
using System.Collections.ObjectModel;
using Unicorn.Gateway.Api.Dto;

namespace Unicorn
{
    public class CaseManager
    {
        /// <summary>
        /// Null while no element is running; ProgressCaseElement then loads the case hub instead of
        /// advancing.
        /// </summary>
        public CMS.CaseElement ActiveCaseElement { get; private set; }

        /// <summary>
        /// Holds the stats from before the last UpdateCompletionStats call, so callers can compare
        /// old and new progress.
        /// </summary>
        public TaskCompletionStats PreviousCompletionStats { get; private set; }
        public TaskCompletionStats CurrentCompletionStats { get; private set; }



        private enum CaseElementState
        {
            Inactive,
            IntroDialogue,
            Active,
            OutroDialogue
        }

        /// <summary>
        /// A default instance has every field at zero, which UpdateCompletionStats treats as a
        /// finished act.
        /// </summary>
        public struct TaskCompletionStats
        {
            public int ActNumber;
            public int TotalTasks;
            public int TasksCompleted;

            public float GetCompletionRatio()
            {
                // Example: 3 of 8 tasks gives 0.375; with TotalTasks 0 it returns 0 instead of the
                // NaN that 0/0 would give.
                return TotalTasks > 0
                    ? (float) TasksCompleted/TotalTasks
                    : 0;
            }
        }

        // Current case
        private CMS.Case _currentCase;

        // Current element's state
        private CaseElementState _caseElementState;

        // Caches for avoiding lookup of static data that cannot change at runtime
        private ChapterCache _chapterCache;
        private TaskNumberCache _taskNumberCache;



        /// <summary>
        /// Should be called before use, or when advancing to a new chapter
        /// </summary>
        public bool Init(CMS.Case currentCase)
        {
            // Flush all caches
            if (!ReferenceEquals(_currentCase, currentCase))
            {
                // Caches are rebuilt only when a different case object is passed; passing the same
                // instance again keeps the existing caches.
                this._chapterCache = new ChapterCache(currentCase);
                this._taskNumberCache = new TaskNumberCache(currentCase);
            }

            // Init returns true only if it started an element that triggers automatically.
            this._currentCase = currentCase;

            // Opening the app should check for any scenes that unlock from other
            // chapters from these elements
            HOSUtils.RegisterUnlockedScenesForCase(currentCase);
            
            // Trigger any task that should happen immediately
            return TryTriggerAutomaticTask();
        }

        /// <summary>
        /// If the current case is known to be different, initialise
        /// the chapter cache with the new data
        /// </summary>
        public void InitChapterCache(CMS.Case caseToUse)
        {
            // Replaces only the chapter cache; _currentCase and the task number cache stay as they
            // are.
            this._chapterCache = new ChapterCache(caseToUse);
        }

        /// <summary>
        /// Returns the index of the chapter the given task is
        /// associated with
        /// </summary>
        public byte GetChapterIndexForCaseElement(CMS.CaseElement caseElement)
        {
            // Needs a cache built by Init or InitChapterCache; before that, the field is null.
            return this._chapterCache.GetChapterForCaseElement(caseElement);
        }

        /// <summary>
        /// Returns a list of all case elements in a given chapter
        /// </summary>
        public ReadOnlyCollection<CMS.CaseElement> GetElementsInChapter(byte chapter)
        {
            return this._chapterCache.GetElementsInChapter(chapter);
        }

        public byte GetChapterCount()
        {
            return this._chapterCache.GetChapterCount();
        }

        public int GetTaskNumber(CMS.CaseElement task)
        {
            // Task numbers exist only for task elements, so any other element throws.
            if (!task.CaseAction.IsTask)
            {
                throw new System.Exception("Given element is not a task!");
            }
            return this._taskNumberCache.GetNumberForTask(task);
        }

        private bool TryTriggerAutomaticTask()
        {
            var unlockedCaseElements = CaseManagerUtils.GetCurrentCaseElements(
                _currentCase,
                MainController.Instance.User.GetCaseProgress(_currentCase.Id),
                true);

            // The first flagged element in the returned order wins, and the others wait until it
            // finishes.
            foreach (var elem in unlockedCaseElements)
            {
                if (elem.CaseAction.TriggerAutomatically)
                {
                    return BeginCaseElement(elem);
                }
            }

            return false;
        }

        public CMS.Case GetCurrentCase()
        {
            return _currentCase;
        }

        public bool IsCaseElementActive()
        {
            return ActiveCaseElement != null;
        }

        public bool IsCaseElementActive(CMS.CaseElement caseElement)
        {
            return ActiveCaseElement == caseElement;
        }

        public void UpdateCompletionStats()
        {
            // Current becomes previous before recomputing, so both snapshots describe consecutive
            // calls.
            PreviousCompletionStats = CurrentCompletionStats;

            // Get current state
            var currentCase = GetCurrentCase();
            var completedTasks = MainController.Instance.User.GetCaseProgress(currentCase.Id);
            var unlockedTasks = CaseManagerUtils.GetCurrentCaseElements(_currentCase, completedTasks, true);

			// The chapter comes from the unlocked elements rather than the completed ones.
			byte chapterNumber = CaseManagerUtils.GetCurrentChapterIndex(currentCase, unlockedTasks);
            var completedCaseElements = CaseManagerUtils.GetCompletedCaseElements(_currentCase, completedTasks);

			CurrentCompletionStats =
				CaseManagerUtils.CalculateChapterCompletionStats(currentCase, chapterNumber, completedCaseElements);

            // Compare and only update if changed and it's time to do so (i.e. we've just finished an act)
            if(PreviousCompletionStats.TasksCompleted == PreviousCompletionStats.TotalTasks
                    && CurrentCompletionStats.ActNumber > PreviousCompletionStats.ActNumber)
            {
                // Once an act is finished and a later act is reached, previous is reset to zero
                // progress in the new act, so comparisons start there. Example: act 1 at 10/10,
                // now act 2 at 2/12, gives previous act 2 at 0/12. The default all-zero stats
                // count as finished, so the first call that sees an act above 0 also resets.
                PreviousCompletionStats = new TaskCompletionStats
									                {
														ActNumber = CurrentCompletionStats.ActNumber,
														TasksCompleted = 0,
														TotalTasks = CurrentCompletionStats.TotalTasks
                                                    };
            }
        }

        public bool BeginCaseElement(CMS.CaseElement caseElement)
        {
            // Check to ensure the CaseElement is currently available
            var completedCaseElements = MainController.Instance.User.GetCaseProgress(_currentCase.Id);
            // A locked element is rejected here with a log, and no state changes.
            if (!CaseManagerUtils.IsCaseElementUnlocked(caseElement, completedCaseElements))
            {
                UnityEngine.Debug.LogError("Requested case element not yet unlocked!");
                return false;
            }

            SessionState.Instance.JustFinishedCase = false;

			// Start is recorded before the element becomes active.
			MainController.Instance.User.StartCaseElement(GetCurrentCase(), caseElement);

            ActiveCaseElement = caseElement;
            // Starting from Inactive lets ProgressCaseElement choose between intro dialogue and
            // direct activation, so this call loads a scene right away.
            _caseElementState = CaseElementState.Inactive;

            ProgressCaseElement();

            return true;
        }

        public void SkipCaseElement(int hardCurrencyPaid)
        {
            MainController.Instance.User.SkipCaseElement(_currentCase, ActiveCaseElement, hardCurrencyPaid);
        }

        public void ProgressCaseElement()
        {
            if (ActiveCaseElement != null)
            {
                switch (_caseElementState)
                {
                    case CaseElementState.Inactive:
                        if (ActiveCaseElement.IntroDialogue != null)
                        {
                            _caseElementState = CaseElementState.IntroDialogue;
							// Cost rule: any star requirement means Stars, otherwise a
							// hidden-object action means Energy, otherwise Free.
							// ShowCaseElementOutroDialogue repeats the same rule.
							CMS.DialogueCostType costType = CMS.DialogueCostType.Free;

							if (ActiveCaseElement.StarsRequired > 0)
							{
								costType = CMS.DialogueCostType.Stars;

							}
							else if (ActiveCaseElement.CaseAction != null && ActiveCaseElement.CaseAction.ActionType == CMS.CaseAction.SceneType.HiddenObject)
							{
								costType = CMS.DialogueCostType.Energy;

							}
                            OpenDialogueScene(ActiveCaseElement.IntroDialogue, costType);
                        } else {
                            // With no intro, activation happens within this same call.
                            ActivateCaseElement();
                        }
                        break;

                    case CaseElementState.IntroDialogue:
                        ActivateCaseElement();
                        break;

                    case CaseElementState.Active:
                        if (ActiveCaseElement.OutroDialogue != null) 
						{
						    ShowCaseElementOutroDialogue();
						} else 
						{
						    FinishCaseElement();
						} 
						break;

                    case CaseElementState.OutroDialogue:
                        FinishCaseElement();
                        break;

                    default:
                        UnityEngine.Debug.LogError("Unhandled state '" + _caseElementState + "'!");
                        break;
                }
            } else {
                // No active element: return to the hub.
                SceneManager.LoadScene(SceneManager.SceneName.CaseHub);
            }
        }

        private void ActivateCaseElement()
        {
            // Each branch stores its definition in SessionState before loading the scene that
            // reads it.
            switch (ActiveCaseElement.CaseAction.ActionType)
            {
                case CMS.CaseAction.SceneType.Dialogue:
					OpenDialogueScene(ActiveCaseElement.CaseAction.DialogueData, ActiveCaseElement.StarsRequired > 0? CMS.DialogueCostType.Stars : CMS.DialogueCostType.Free);
                    break;

                case CMS.CaseAction.SceneType.HiddenObject:
                    SessionState.Instance.HiddenObjectSceneDefinition = ActiveCaseElement.CaseAction.HiddenObjectSceneDefinition;
                    // Clearing the bonus fields keeps a previous bonus run from carrying into a
                    // normal scene.
                    SessionState.Instance.HiddenObjectSceneBonusDefinition = null;
                    SessionState.Instance.IsBonusMode = false;
                    SceneManager.LoadScene(SceneManager.SceneName.HiddenObject);
                    break;

                case CMS.CaseAction.SceneType.Minigame:

                    // Update session state
                    SessionState.Instance.MinigameSpell = ActiveCaseElement.CaseAction.MinigameDefinition.Spell;

                    // Load type specific scene
                    switch (ActiveCaseElement.CaseAction.MinigameDefinition.TypeDefinitions.Type)
                    {
                        case CMS.MinigameDefinition.Types.Jigsaw:
                            SessionState.Instance.JigsawSceneDefinition = ActiveCaseElement.CaseAction.MinigameDefinition.TypeDefinitions.JigsawSceneDefinition;
                            SceneManager.LoadScene(SceneManager.SceneName.Jigsaw);
                            break;

                        case CMS.MinigameDefinition.Types.Rub:
                            SessionState.Instance.RubSceneDefinition = ActiveCaseElement.CaseAction.MinigameDefinition.TypeDefinitions.RubSceneDefinition;
                            SceneManager.LoadScene(SceneManager.SceneName.Rub);
                            break;

                        case CMS.MinigameDefinition.Types.Codex:
                            SessionState.Instance.CodexDefinition = ActiveCaseElement.CaseAction.MinigameDefinition.TypeDefinitions.CodexDefinition;
                            SceneManager.LoadScene(SceneManager.SceneName.Codex);
                            break;

                        default:
                            UnityEngine.Debug.LogError("Minigame type " + ActiveCaseElement.CaseAction.MinigameDefinition.TypeDefinitions.Type + " not yet implemented!");
                            break;
                    }

                    // This runs for every minigame type, including one that only logged an error
                    // and loaded no scene.
                    MusicPlayer.Instance.PlayMusic(MusicPlayer.MusicType.SpellCasting);

                    break;

                case CMS.CaseAction.SceneType.BeastIdentification:
                    SessionState.Instance.BeastIdentificationSceneDefinition = ActiveCaseElement.CaseAction.BeastIdentificationDefinition;
                    SceneManager.LoadScene(SceneManager.SceneName.BeastIdentification);
                    break;

                // No scene is loaded for this type, so the next ProgressCaseElement call finishes
                // the element.
                case CMS.CaseAction.SceneType.CompleteCase:
                    break;

                default:
                    UnityEngine.Debug.Log("Unexpected scene type: " + ActiveCaseElement.CaseAction.ActionType);
                    break;
            }
            // Set after every branch, including unexpected types, so the next step is always outro
            // or finish.
            _caseElementState = CaseElementState.Active;
        }

        public void CompleteAnalysis(CMS.CaseElement caseElement)
        {
            // Skips the unlock check and the start record of BeginCaseElement and goes straight to
            // outro or finish.
            ActiveCaseElement = caseElement;
            _caseElementState = CaseElementState.Active;
            ProgressCaseElement();
        }

        public CMS.CaseElement FindAnalysisCaseElementForClue(CMS.Clue clue)
        {
            var unlockedCE = CaseManagerUtils.GetCurrentCaseElements(_currentCase, MainController.Instance.User.GetCaseProgress(_currentCase.Id), true);
            foreach(var ce in unlockedCE)
            {
                // Matches by clue Id among unlocked elements; returns the first match, or null if
                // none.
                if(ce.CaseAction.AnalysisDefinition != null && ce.CaseAction.AnalysisDefinition.ClueToAnalyse.Id == clue.Id)
                 {
                    return ce;
                 }
            }
            return null;
        }

        public bool IsCurrentCaseElementOutroDialogue()
        {
            return _caseElementState == CaseElementState.OutroDialogue;
        }

        private static void OpenDialogueScene(CMS.Dialogue dialogue, CMS.DialogueCostType costType)
        {
            // The definition must be in place before the Dialogue scene loads.
            SessionState.Instance.SetDialogueDefinition(dialogue, costType);
            SceneManager.LoadScene(SceneManager.SceneName.Dialogue);
        }

        private void ShowCaseElementOutroDialogue()
        {
            // Non-hidden-object elements are marked complete before their outro plays.
            // Hidden-object elements are not marked here or in FinishCaseElement.
            if (ActiveCaseElement.CaseAction.ActionType != CMS.CaseAction.SceneType.HiddenObject)
            {
                MarkCaseElementAsComplete();
            }
			CMS.DialogueCostType costType = CMS.DialogueCostType.Free;

			if (ActiveCaseElement.StarsRequired > 0)
			{
				costType = CMS.DialogueCostType.Stars;

			}
			else if (ActiveCaseElement.CaseAction != null && ActiveCaseElement.CaseAction.ActionType == CMS.CaseAction.SceneType.HiddenObject)
			{
				costType = CMS.DialogueCostType.Energy;

			}
            OpenDialogueScene(ActiveCaseElement.OutroDialogue, costType);
            // Marks the outro stage so that the next ProgressCaseElement call finishes the
            // element.
            _caseElementState = CaseElementState.OutroDialogue;
        }

        private void FinishCaseElement()
        {
            CMS.TutorialUtils.CheckForTutorialsToEnd(ActiveCaseElement, MainController.Instance.User, MainController.Instance.CMSData.TutorialData);
            if (ActiveCaseElement.CaseAction.IsTask)
            {
                SessionState.Instance.FinishedTask = ActiveCaseElement;
            }

            SessionState.Instance.FinishedCaseElement = ActiveCaseElement;
            // Elements with an outro were already marked in ShowCaseElementOutroDialogue, so this
            // avoids marking them twice.
            if (ActiveCaseElement.OutroDialogue == null && ActiveCaseElement.CaseAction.ActionType != CMS.CaseAction.SceneType.HiddenObject)
            {
                MarkCaseElementAsComplete();
            }

            MainController.Instance.User.SendSwrveAdjustProgressEvents(_currentCase, ActiveCaseElement);
            // The active element is cleared before TryTriggerAutomaticTask, because a triggered
            // element sets its own state and ActiveCaseElement.
            _caseElementState = CaseElementState.Inactive;
            ActiveCaseElement = null;

            if (!TryTriggerAutomaticTask())
            {
                // Until the hidden-object tutorial has been viewed, the second flow element of the
                // first case sequence is started directly.
                if (!MainController.Instance.User.IsTutorialSequenceViewed("hidden_object_scene"))
                {
                    var hoScene = MainController.Instance.CMSData.CaseSettings.CaseSequence[0].CaseFlow[1];
                    MainController.Instance.User.HosStarted(GetCurrentCase(), hoScene.CaseAction.HiddenObjectSceneDefinition.Id, SceneType.Scene, true);
                    MainController.Instance.CaseManager.BeginCaseElement(hoScene);
                }
                else
                {
                    // Nothing else to run: return to the hub with menu music.
                    SceneManager.LoadScene(SceneManager.SceneName.CaseHub);
                    MusicPlayer.Instance.PlayMusic(MusicPlayer.MusicType.BrowsingMenus);
                }
            }
        }

        public void MarkCaseElementAsComplete()
        {
            // minigames complete themselves on their own

            if (ActiveCaseElement.CaseAction.ActionType != CMS.CaseAction.SceneType.Minigame)
            {
                MainController.Instance.User.CompleteCaseElement(_currentCase, ActiveCaseElement);
            }
        }
    }
}
