/*
 * Static helpers that turn a case's CaseFlow and a set of completed element Ids into progress
 * views for the player: which elements are available now, which are done, the current chapter,
 * star totals and per-chapter task counts. GetCurrentCaseElements builds the available list that
 * GetCurrentChapterIndex takes, and GetCompletedCaseElements builds the completed list used by
 * CalculateChapterCompletionStats and CalculateIsBeastIdentified. Several methods read shared
 * global state from MainController.Instance (User, CMSData, CaseManager), so that must be set up
 * before they are called. Chapter lookups go through CaseManager's chapter data.
 */
namespace Unicorn
{
    using System.Collections.Generic;
    using CMS;
    using Rennelor;
    using Rennelor.Tools.Extensions;

    public class CaseManagerUtils
    {
        /// <summary>
        /// Star totals for one case; each scene counts for up to 5 stars in TotalStars.
        /// </summary>
        public struct CaseStarStats
        {
            public int TotalStars;
            public int EarnedStars;
        }

        /// <summary>
        /// Returns elements in CaseFlow order that are unlocked but not yet completed, then any
        /// system entries appended after them. The result is never empty, because the high score
        /// entry is added when nothing else qualifies.
        /// </summary>
        public static CaseElement[] GetCurrentCaseElements(Case currentCase, HashSet<string> caseProgress, bool includeAutomaticTasks = true)
        {
            List<CaseElement> unlockedCaseElements = new List<CaseElement>();

            var caseElements = currentCase.CaseFlow;
            int caseElementsCount = caseElements.Length;

            // With null progress nothing from the case qualifies, so the result holds only system
            // entries.
            if (caseProgress != null)
            {
                for (int i = 0; i < caseElementsCount; ++i)
                {
                    CaseElement caseElement = caseElements[i];

                    bool unlocked = IsCaseElementUnlocked(caseElement, caseProgress);
                    bool completed = caseProgress.Contains(caseElement.Id);
                    if (unlocked && !completed)
                    {
                        // When includeAutomaticTasks is false, elements whose action fires on its
                        // own are left out.
                        if (includeAutomaticTasks || !caseElement.CaseAction.TriggerAutomatically)
                        {
                            unlockedCaseElements.Add(caseElement);
                        }
                    }
                }
            }

            // The beast quests entry is added only for the Bronze, Silver and Gold tiers, whatever
            // the progress holds.
            Quest.QuestTier questTier = MainController.Instance.User.GetActiveQuestTier(currentCase);
            if (questTier == Quest.QuestTier.Bronze || questTier == Quest.QuestTier.Silver || questTier == Quest.QuestTier.Gold)
            {
                unlockedCaseElements.Add(MainController.Instance.CMSData.CaseElementsData["system_beast_quests"]);
            }

            // Fallback: for example, when every element is completed and no quest tier is active,
            // the result is just the high score entry.
            if (unlockedCaseElements.Count == 0)
            {
                unlockedCaseElements.Add(MainController.Instance.CMSData.CaseElementsData["system_high_score"]);
            }

            return unlockedCaseElements.ToArray();
        }

        /// <summary>
        /// Picks the first entry in availableTasks whose Id does not start with "system" and asks
        /// CaseManager for its chapter. If there is no such entry, the last chapter is returned.
        /// For example, a list holding only the high score entry gives chapter count minus one.
        /// </summary>
        public static byte GetCurrentChapterIndex(Case currentCase, CaseElement[] availableTasks)
        {
            CaseManager caseManager = MainController.Instance.CaseManager;
            int tasksIndex = 0;
            CaseElement element;
            do
            {
                // Both end-of-list checks break out before the loop condition runs, so the
                // condition never reads Id from a null element.
                if (availableTasks.IsNullOrEmpty())
                {
                    element = null;
                    break;
                }
                else if (availableTasks.Length <= tasksIndex)
                {
                    element = null;
                    break;
                }
                else
                {
                    element = availableTasks[tasksIndex];
                    ++tasksIndex;
                }
            }
            while (element.Id.StartsWith("system") == true);

            if (element == null)
            {
                return (byte)(caseManager.GetChapterCount() - 1);
            }
            else
            {
                return caseManager.GetChapterIndexForCaseElement(element);
            }
        }

        /// <summary>
        /// True only when every dependency's Id is in caseProgress; an element with no dependencies
        /// is always unlocked. caseProgress must not be null here.
        /// </summary>
        public static bool IsCaseElementUnlocked(CaseElement caseElement, HashSet<string> caseProgress)
        {
            var dependencies = caseElement.Dependencies;
            int dependencieCount = dependencies.Length;

            bool unlocked = true;
            for (int index = 0; index < dependencieCount; ++index)
            {
                if (!caseProgress.Contains(dependencies[index].Id))
                {
                    unlocked = false;
                }
            }

            return unlocked;
        }

        /// <summary>
        /// Keeps CaseFlow order, so the last completed element in the array is the latest one in
        /// the flow, not the latest one the player finished.
        /// </summary>
        public static CaseElement[] GetCompletedCaseElements(Case currentCase, HashSet<string> caseProgress)
        {
            List<CaseElement> completedCaseElements = new List<CaseElement>();
            if (caseProgress != null)
            {
                for (int index = 0; index < currentCase.CaseFlow.Length; ++index)
                {
                    CaseElement caseElement = currentCase.CaseFlow[index];
                    if (caseProgress.Contains(caseElement.Id))
                    {
                        completedCaseElements.Add(caseElement);
                    }
                }
            }

            return completedCaseElements.ToArray();
        }

        /// <summary>
        /// Each distinct hidden object scene adds 5 to the total, plus 5 for each bonus scene. For
        /// example, 3 scenes plus 1 bonus gives TotalStars 20. Earned stars come from the current
        /// user.
        /// </summary>
        public static CaseStarStats CountEarnedStars(Case cmsCase)
        {
            var user = MainController.Instance.User;
            var stats = new CaseStarStats();

            // A set, so a scene used by several elements is counted once.
            var scenes = new HashSet<CMS.HiddenObjectSceneDefinition>();
            var caseFlow = cmsCase.CaseFlow;
            for (int i = 0; i < caseFlow.Length; i++)
            {
                CaseElement caseElement = caseFlow[i];
                if (caseElement.CaseAction.ActionType == CaseAction.SceneType.HiddenObject)
                {
                    var hiddenObject = caseElement.CaseAction.HiddenObjectSceneDefinition;
                    if (!scenes.Contains(hiddenObject))
                    {
                        scenes.Add(hiddenObject);
                    }
                }
            }

            foreach (var scene in scenes)
            {
                stats.TotalStars += 5;
                stats.EarnedStars += user.GetStarsEarned(cmsCase.Id, scene);
            }

            foreach (var bonusScene in cmsCase.BonusScenes)
            {
                var sceneDef = bonusScene.BonusSceneDefinition;

                stats.TotalStars += 5;
                // Bonus progress is cast to int, which drops any fractional part.
                stats.EarnedStars += (int)MainController.Instance.User.GetStarProgress(cmsCase.Id, sceneDef);
            }

            // This one case has a fixed total that replaces the computed value.
            if (cmsCase.Id == "hippogriff_01")
            {
                stats.TotalStars = 15;
            }

            return stats;
        }

        /// <summary>
        /// Counts task elements in chapter actIndex and how many of them appear in completedTasks;
        /// ActNumber is one-based. If none are completed, it falls back to earlier chapters.
        /// </summary>
        public static CaseManager.TaskCompletionStats CalculateChapterCompletionStats(Case caseDef, byte actIndex, CaseElement[] completedTasks)
        {
            var stats = new CaseManager.TaskCompletionStats
            {
                ActNumber = actIndex + 1
            };

            CaseManager caseManager = MainController.Instance.CaseManager;
            var caseElements = caseManager.GetElementsInChapter(actIndex);
            int count = caseElements.Count;

            for (int i = 0; i < count; ++i)
            {
                CaseElement element = caseElements[i];
                if (element.CaseAction.IsTask == true)
                {
                    ++stats.TotalTasks;

                    for (int j = 0; j < completedTasks.Length; ++j)
                    {
                        CaseElement completedElement = completedTasks[j];
                        if (completedElement.CaseAction.IsTask == true)
                        {
                            // Elements are matched with ==, not by Id.
                            if (completedElement == element)
                            {
                                ++stats.TasksCompleted;
                                break;
                            }
                        }
                    }
                }
            }

            // Goes back one chapter at a time until a chapter has a completed task or chapter 0 is
            // reached. For example, actIndex 2 with none done and chapter 1 with 3 of 5 done gives
            // ActNumber 2, TotalTasks 5, TasksCompleted 3.
            if (stats.TasksCompleted == 0 && actIndex > 0)
            {
                return CalculateChapterCompletionStats(caseDef, (byte)(actIndex - 1), completedTasks);
            }

            return stats;
        }

        public static bool CalculateIsBeastIdentified(Case caseDef)
        {
            CaseElement[] completedTasks = GetCompletedCaseElements(caseDef, MainController.Instance.User.GetCaseProgress(caseDef.Id));
            // Returns true as soon as any completed element is a beast identification step.
            for (int i = completedTasks.Length - 1; i >= 0; --i)
            {
                CaseElement completedElement = completedTasks[i];
                if (completedElement.CaseAction.ActionType == CaseAction.SceneType.BeastIdentification)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Throws through FindBeastIdentificationSceneDefinition when the case has no
        /// identification step.
        /// </summary>
        public static CMS.Beast FindBeast(Case caseDef)
        {
            return FindBeastIdentificationSceneDefinition(caseDef).CorrectBeast;
        }

        /// <summary>
        /// Returns the first beast identification action in CaseFlow order, or throws when there is
        /// none.
        /// </summary>
        public static BeastIdentificationSceneDefinition FindBeastIdentificationSceneDefinition(Case caseDef)
        {
            CaseElement[] caseElements = caseDef.CaseFlow;
            for (int i = 0; i < caseElements.Length; ++i)
            {
                if (caseElements[i].CaseAction.ActionType == CaseAction.SceneType.BeastIdentification)
                {
                    return caseElements[i].CaseAction.BeastIdentificationDefinition;
                }
            }

            throw new System.Exception("No beast identification found!");
        }
    }
}
