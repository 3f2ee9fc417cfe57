/*
 * Tracks the user's quest progress by turning game events into quest achievements. Init indexes
 * every quest that has a case by case id and tier, and on its first call subscribes to the user's
 * domain-event, level-progress and soft-currency events. Scene completions run through FindQuests
 * with a per-condition scoring delegate; level, skill and spending changes run through
 * CheckGrindQuests. Both pass their results to SetQuestAchievement, which records progress on the
 * user and queues newly completed quests. HasRecentlyCompletedQuest and GetNextCompletedQuest
 * drain that queue. Init must run before scene events arrive, because FindQuests and the
 * completion queue rely on its collections.
 */
using UnityEngine;
using System.Collections.Generic;
using Unicorn;
using Rennelor;

namespace Unicorn
{
public class QuestController
{
    /// <summary>
    /// Scores one quest condition. 0 leaves the quest untouched, a negative value marks the quest
    /// as failed for this event, and a positive value is progress to add.
    /// </summary>
    private delegate int QuestConditionHandler(CMS.QuestCondition condition);

	/// <summary>
	/// Maps case id, then tier, to the quests in that group; every Init call rebuilds it.
	/// </summary>
	private Dictionary<string, Dictionary<CMS.Quest.QuestTier, List<CMS.Quest>>> questsByCaseId;
    private List<CMS.Quest> questsRecentlyCompleted;
    private bool _recentlyCompletedQuest = false;

    public bool HasRecentlyCompletedQuest()
    {
        // Read-and-clear: each call resets the flag, so only the first caller after a completion
        // sees true.
        bool val = _recentlyCompletedQuest;
        _recentlyCompletedQuest = false;
        return val;
    }

    public CMS.Quest GetNextCompletedQuest()
    {
        // First-in, first-out: completed quests come back in the order SetQuestAchievement queued
        // them, and null once the queue is empty.
        if(questsRecentlyCompleted.Count == 0)
        {
            return null;
        }
        CMS.Quest val = questsRecentlyCompleted[0];
        questsRecentlyCompleted.RemoveAt(0);
        return val;
    }

    private bool _initialized = false;

    public void Init()
    {
        questsByCaseId = new Dictionary<string,Dictionary<CMS.Quest.QuestTier,List<CMS.Quest>>>();
        
        questsRecentlyCompleted = new List<CMS.Quest>();
        
		foreach (KeyValuePair<string, CMS.Quest> pair in MainController.Instance.CMSData.QuestsData)
		{
            // Quests without a case are left out of the index, so FindQuests never reaches them.
            if(pair.Value.Case == null)
            {
                continue;
            }
            if (!questsByCaseId.ContainsKey(pair.Value.Case.Id))
			{
				questsByCaseId.Add(pair.Value.Case.Id, new Dictionary<CMS.Quest.QuestTier, List<CMS.Quest>>());
			}
            if(!questsByCaseId[pair.Value.Case.Id].ContainsKey(pair.Value.Tier))
            {
                questsByCaseId[pair.Value.Case.Id].Add(pair.Value.Tier, new List<CMS.Quest>());
            }
            questsByCaseId[pair.Value.Case.Id][pair.Value.Tier].Add(pair.Value);
		}
        // The index and the queue are rebuilt on every call, but this guard keeps the event
        // handlers from being subscribed more than once.
        if (_initialized)
            return; // already initialized.
        _initialized = true;

        MainController.Instance.User.OnDomainEventProcessed += HandleDomainEvent;
        MainController.Instance.User.OnLevelProgressChange += HandleLevelChange;
        MainController.Instance.User.OnSoftCurrencyChange += HandleScChange;
    }

    void HandleDomainEvent(Unicorn.Gateway.Api.Events.DomainEvent domainEvent)
    {
#region Grindy quests
        // Scene completions go through the per-condition scorer. The other events feed
        // CheckGrindQuests with only the matching grind condition type.
        if (domainEvent is Unicorn.Gateway.Api.Events.SceneCompleted)
        {
            HandleSceneCompleted((Unicorn.Gateway.Api.Events.SceneCompleted)domainEvent);
        }
        else if (domainEvent is Unicorn.Gateway.Api.Events.UpgradePurchased)
        {
            CheckGrindQuests(CMS.QuestCondition.ConditionType.GrindSkill, ((Unicorn.Gateway.Api.Events.UpgradePurchased)domainEvent).UpgradeId);
        }
        else if (domainEvent is Unicorn.Gateway.Api.Events.UpgradePurchasedV2)
        {
            CheckGrindQuests(CMS.QuestCondition.ConditionType.GrindSkill, ((Unicorn.Gateway.Api.Events.UpgradePurchasedV2)domainEvent).UpgradeId);
        }
        else if (domainEvent is Unicorn.Gateway.Api.Events.UserLevelledUp)
        {
            CheckGrindQuests(CMS.QuestCondition.ConditionType.GrindLevel, null, ((Unicorn.Gateway.Api.Events.UserLevelledUp)domainEvent).NewLevel);
        }
        else if (domainEvent is Unicorn.Gateway.Api.Events.CheatLevelProgressChanged)
        {
            // The cheat event is handled like a progress change, so it matters only when the new
            // value is higher.
            var t = (Unicorn.Gateway.Api.Events.CheatLevelProgressChanged)domainEvent;
            HandleLevelChange(t.LevelProgressBalance, t.LevelProgressNewValue);
        }
#endregion
    }

    void HandleLevelChange(float oldLevelProgress, float newLevelProgress)
    {
        // For example, 3.4 to 4.1 passes 4.1 on, and its floor, 4, is compared against each
        // GrindLevel condition's Level.
        if (newLevelProgress <= oldLevelProgress)
        {
            return; // This is not a level-up (it's a level-down!).
        }
        CheckGrindQuests(CMS.QuestCondition.ConditionType.GrindLevel, null, newLevelProgress);
    }

    void HandleScChange(int oldSc, int newSc)
    {
        // Only a drop in soft currency counts as spending. For example, 500 to 350 passes 150 as
        // extra spending, while a rise or no change returns early.
        if(newSc >= oldSc)
        {
            return;
        }
        CheckGrindQuests(CMS.QuestCondition.ConditionType.GrindScSpend, null, -1, oldSc - newSc);
    }

    void HandleSceneCompleted(Unicorn.Gateway.Api.Events.SceneCompleted sceneCompleted)
    {
        bool isTimeManagement = false;
        // Bonus scenes in Time mode count as time management. That fails several skill conditions
        // below and is required by FunTimeSlow.
        if (sceneCompleted.SceneType == Unicorn.Gateway.Api.Dto.SceneType.BonusScene) {
            isTimeManagement = MainController.Instance.CMSData.HiddenObjectSceneBonusDefinitionData[sceneCompleted.SceneId].BonusType 
                == CMS.HiddenObjectSceneBonusDefinition.BonusSceneMode.Time;
        }
        // Each case returns 1 for met, -1 for failed and 0 for a condition this event does not
        // score; GrindPotions returns a count instead.
        FindQuests(sceneCompleted.CaseId, sceneCompleted.SceneId, delegate(CMS.QuestCondition condition) {
            switch (condition.Type)
            {
                case CMS.QuestCondition.ConditionType.SkillHos:
                    {
                        return 1;
                    }
                case CMS.QuestCondition.ConditionType.SkillHosFast:
                    {
                        if (isTimeManagement) {
                            return -1;
                        }
                        // Fails if any single item took longer than the limit, so every item must
                        // be found within Seconds.
                        foreach (Unicorn.Gateway.Api.Events.ItemFound item in sceneCompleted.ItemsFound)
                        {
                            if (item.TimeSeconds > condition.Seconds)
                            {
                                return -1;
                            }
                        }
                        return 1;
                    }
                case CMS.QuestCondition.ConditionType.SkillTimeBonus:
                    {
                        return sceneCompleted.TimeBonus < condition.Points ? -1 : 1;
                    }
                case CMS.QuestCondition.ConditionType.SkillNoMultiplierDrop:
                    {
                        if (isTimeManagement) {
                            return -1;
                        }
                        return sceneCompleted.MultiplierDroppedCount != 0 ? -1 : 1;
                    }
                case CMS.QuestCondition.ConditionType.SkillNoMistap:
                    {
                        return sceneCompleted.MistapCount != 0 ? -1 : 1;
                    }
                case CMS.QuestCondition.ConditionType.SkillNoHints:
                    {
                        return sceneCompleted.HintsUsed != 0 ? -1 : 1;
                    }
                case CMS.QuestCondition.ConditionType.SkillMultiplierLevel:
                    {
                        if (isTimeManagement) {
                            return -1;
                        }
                        // Level is offset by one: with Level 3 the scene needs a MaxMultiplier of
                        // at least 2.
                        return sceneCompleted.MaxMultiplier < condition.Level - 1 ? -1 : 1;
                    }
                case CMS.QuestCondition.ConditionType.SkillMultiplierSustain:
                    {
                        if (isTimeManagement) {
                            return -1;
                        }
                        // The length check comes first so that Level - 1 is a valid index. For
                        // example, with Level 2 and Seconds 10, entry 1 must be at least 10.
                        if (sceneCompleted.MaxSecondsInMultiplier.Length <= condition.Level - 1)
                        {
                            return -1;
                        }
                        if (sceneCompleted.MaxSecondsInMultiplier[condition.Level - 1] >= condition.Seconds)
                        {
                            return 1;
                        }
                        return -1;
                    }
                case CMS.QuestCondition.ConditionType.SkillScore:
                    {
                        return sceneCompleted.ScenePoints < condition.Points ? -1 : 1;
                    }
                case CMS.QuestCondition.ConditionType.SkillFindFast:
                    {
                        foreach (Unicorn.Gateway.Api.Events.ItemFound item in sceneCompleted.ItemsFound)
                        {
                            if (item.TimeSeconds <= condition.Seconds)
                            {
                                return 1;
                            }
                        }
                        return -1;
                    }
                case CMS.QuestCondition.ConditionType.SkillFindFastMultiple:
                    {
                        // Counts items found within Seconds and succeeds as soon as Total of them
                        // is reached; with Total 3, three such items are needed.
                        int satisfyCount = 0;
                        foreach (Unicorn.Gateway.Api.Events.ItemFound item in sceneCompleted.ItemsFound)
                        {
                            if (item.TimeSeconds <= condition.Seconds)
                            {
                                satisfyCount++;
                                if(satisfyCount >= condition.Total)
                                {
                                    return 1;
                                }
                            }
                        }
                        return -1;
                    }
                case CMS.QuestCondition.ConditionType.SkillTime:
                    {
                        return sceneCompleted.TimeRemainingSeconds > 0 ? 1 : -1;
                    }
                case CMS.QuestCondition.ConditionType.SkillTimeFast:
                    {
                        Debug.Log("sceneCompleted.TimeRemainingSeconds "+sceneCompleted.TimeRemainingSeconds);
                        Debug.Log("condition.Seconds "+condition.Seconds);
                        return sceneCompleted.TimeRemainingSeconds >= condition.Seconds ? 1 : -1;
                    }
                case CMS.QuestCondition.ConditionType.ExpHour:
                    {
                        // Reads the timestamp as UTC and adds its distance from UtcNow to Now to
                        // get local time. The hour becomes a fraction, so 14:30 gives 14.5, which
                        // must lie within the inclusive StartTime to EndTime range.
                        var localSceneEndTime = System.DateTime.Now + (sceneCompleted.Timestamp - System.DateTime.UtcNow);
                        float hour = ((float)localSceneEndTime.Hour) + ((float)localSceneEndTime.Minute) / 60.0f;
                        return hour >= condition.StartTime && hour <= condition.EndTime ? 1 : -1;
                    }
                case CMS.QuestCondition.ConditionType.ExpDay:
                    {
                        var localSceneEndTime = System.DateTime.Now + (sceneCompleted.Timestamp - System.DateTime.UtcNow); 
                        return localSceneEndTime.DayOfWeek == condition.Day ? 1 : -1;
                    }
                case CMS.QuestCondition.ConditionType.ExpPotion:
                    {
                        // No recorded potions fails the condition. A condition without a potion
                        // accepts any potion; otherwise the given potion id must be in the list.
                        if (sceneCompleted.PotionsUsed == null)
                        {
                            return -1;
                        }
                        if (condition.Potion == null)
                        {
                            return sceneCompleted.PotionsUsed.Length > 0 ? 1 : -1;
                        }
                        return System.Array.IndexOf(sceneCompleted.PotionsUsed, condition.Potion.Id) != -1 ? 1 : -1;
                    }
                case CMS.QuestCondition.ConditionType.ExpHints:
                    {
                        // Met only once every allowed hint has been used.
                        return sceneCompleted.HintsUsed < sceneCompleted.HintsAllowed ? -1 : 1;
                    }
                case CMS.QuestCondition.ConditionType.GrindObjects:
                    {
                        foreach (Unicorn.Gateway.Api.Events.ItemFound item in sceneCompleted.ItemsFound)
                        {
                            // Found items are matched by id against the hidden object's sprite id.
                            if (item.Id == condition.HiddenObject.SpriteId)
                            {
                                return 1;
                            }
                        }
                        return -1;
                    }
                case CMS.QuestCondition.ConditionType.GrindPotions:
                    {
                        // Returns a count rather than 1, so using two matching potions adds 2
                        // progress. Zero potions returns 0 and leaves the quest untouched.
                        if (sceneCompleted.PotionsUsed == null)
                        {
                            return 0;
                        }
                        if (condition.Potion == null)
                        {
                            return sceneCompleted.PotionsUsed.Length;
                        }
                        int count = 0;
                        foreach (string potionId in sceneCompleted.PotionsUsed)
                        {
                            if (potionId == condition.Potion.Id)
                            {
                                count++;
                            }
                        }
                        return count;
                    }
                case CMS.QuestCondition.ConditionType.FunHosSlow:
                    {
                        foreach (Unicorn.Gateway.Api.Events.ItemFound item in sceneCompleted.ItemsFound)
                        {
                            if (item.TimeSeconds > condition.Seconds)
                            {
                                return 1;
                            }
                        }
                        return -1;
                    }

                case CMS.QuestCondition.ConditionType.FunLowTimeBonus:
                    {
                        return sceneCompleted.TimeBonus > condition.Points ? -1 : 1;
                    }

                case CMS.QuestCondition.ConditionType.FunLowScore:
                    {
                        return sceneCompleted.ScenePoints > condition.Points ? -1 : 1;
                    }
                case CMS.QuestCondition.ConditionType.FunTimeSlow:
                    {
                        // Needs a time-management scene finished with some time left, but no more
                        // than Seconds remaining; running out of time (0) fails.
                        if (!isTimeManagement) {
                            return -1;
                        }

                        if (sceneCompleted.TimeRemainingSeconds > 0 && sceneCompleted.TimeRemainingSeconds <= condition.Seconds) {
                            return 1;
                        }

                        return -1;
                    }
                default:
                    {
                        // Unhandled types, including GrindLevel, GrindSkill and GrindScSpend,
                        // return 0. That stops evaluation and leaves the quest as it is.
                        return 0;
                    }
            }
        });
    }

    /// <summary>
    /// Covers two cases. A success with a positive amount records progress, first starting the
    /// quest on the user if it has no state. A failure resets progress, but only for consecutive
    /// quests that already have a state. A success with zero amount does nothing.
    /// </summary>
    public void SetQuestAchievement(CMS.Quest quest, bool achieve, int amountAchieved)
    {
        if (achieve && amountAchieved > 0)
        {
            var questState = MainController.Instance.User.GetQuestState(quest);
            if (!questState.HasValue)
            {
                MainController.Instance.User.StartBeastQuest(quest.Case, quest);
            }
            var currentProgress = MainController.Instance.User.GetQuestProgress(quest);

            // Work out if we should cap the achieved so we don't go over the count (very unlikely to happen, but just incase
            var preClampProgress = currentProgress + amountAchieved;
            // For example, progress 8 of 10 plus 5 clamps to 10, so only 2 is reported to the
            // user.
            var newProgress = Mathf.Min(preClampProgress, quest.Count);
            if (preClampProgress != newProgress)
            {
                amountAchieved = quest.Count - currentProgress; // Reduce amount achieved to just the difference in progress (meaning it's at max)
            }

            MainController.Instance.User.MetBeastQuestCondition(quest.Case, quest, amountAchieved);

            // Completion uses the clamped value. Reaching Count queues the quest, sets the
            // read-and-clear flag, informs the user and shows a toast if one exists.
            currentProgress = newProgress;
            if (currentProgress >= quest.Count)
            {
                questsRecentlyCompleted.Add(quest);
                _recentlyCompletedQuest = true;
                MainController.Instance.User.AllQuestConditionsMet(quest.Case, quest);
                ToastNotification tn = MainController.Instance.GetToastNotification();
                if (tn != null)
                {
                  tn.ShowQuestNotification();
                }
            }
        }
        else if (!achieve && quest.Consecutive)
        {
            var questState = MainController.Instance.User.GetQuestState(quest);
            if (questState.HasValue)
            {
                MainController.Instance.User.ResetBeastQuestConditions(quest.Case, quest);
            }
        }
    }

    /// <summary>
    /// All parameters are optional. conditionType limits which conditions are checked. The other
    /// values let the event's own data count alongside what the user object reports: the passed
    /// skill, the passed level progress, and spending added to the recorded total.
    /// </summary>
    public void CheckGrindQuests(CMS.QuestCondition.ConditionType? conditionType = null, string recentlyUnlockedSkill = null, float currentLevelProgress = -1f, int additionalScSpent = 0)
    {
        foreach (CMS.Case cs in MainController.Instance.CMSData.CaseSettings.CaseSequence)
		{
            var activeTier = MainController.Instance.User.GetActiveQuestTier(cs);
            // Cases with no active tier, or a completed one, are skipped. For the others, every
            // quest data entry is scanned for quests in that case's active tier.
            if (activeTier == CMS.Quest.QuestTier.None || activeTier == CMS.Quest.QuestTier.Complete)
				continue;
			foreach (KeyValuePair<string, CMS.Quest> pair in MainController.Instance.CMSData.QuestsData)
			{
                var quest = pair.Value;
                if (quest.Case == null || quest.Case.Id != cs.Id)
                    continue;
                if (quest.Tier != activeTier)
                    continue;
                if (quest.Conditions.Length > 1)
                {
                    continue; // This is only for the quests where all conditions need to be met at once!!
                }
                var questState = MainController.Instance.User.GetQuestState(quest);
                // Quests with no state yet are still evaluated.
                if (questState.HasValue)
                {
                    if (questState != Unicorn.Gateway.Api.Dto.BeastQuestState.Incomplete || !questState.HasValue)
                    {
                        continue; // Already achieved or unachievable, next!
                    }
                }

                bool allConditionsMet = true;
                bool canAllConditionsBeMet = true;
                int maxAmountAchieved = 0; // Track the highest value satisfying any conditions

                foreach (var condition in quest.Conditions)
                {
                    int conditionProgress = 0;
                    // Conditions of another type are skipped without failing. If every condition
                    // is skipped, the quest reaches SetQuestAchievement with amount 0, which has
                    // no effect.
                    if (conditionType.HasValue)
                    {
                        if (condition.Type != conditionType || !conditionType.HasValue)
                        {
                            continue; // Not the right condition to check!
                        }
                    }
                    switch (condition.Type)
                    {
                        case CMS.QuestCondition.ConditionType.GrindLevel:
                            {
                                // Check whether the given condition has been met!
                                if (MainController.Instance.User.GetLevel() >= condition.Level || (currentLevelProgress > 0f && ((int)Mathf.Floor(currentLevelProgress)) >= condition.Level))
                                {
                                    // Met when the user's level reaches Level, or when the floor
                                    // of the passed progress does; for example, 4.9 counts as
                                    // level 4.
                                    conditionProgress = 1;
                                }
                                break;
                            }
                        case CMS.QuestCondition.ConditionType.GrindScSpend:
                            {
                                // This quest's progress holds the soft currency already counted,
                                // so the gain is the difference. For example, 1200 spent plus 150
                                // new against progress 1000 gives 350.
                                int totalSCSpent = MainController.Instance.User.TotalSoftCurrencySpent() + additionalScSpent;
                                int currentQuestProgress = MainController.Instance.User.GetQuestProgress(quest);
                                if ((MainController.Instance.User.TotalSoftCurrencySpent() + additionalScSpent) > currentQuestProgress)  // Have we spent more SC than we had before?
                                {
                                    conditionProgress = 1;
                                    // Because conditionProgress is 1, this larger amount is what
                                    // remains as the amount reported below.
                                    maxAmountAchieved = totalSCSpent - currentQuestProgress;
                                }
                                break;
                            }
                        case CMS.QuestCondition.ConditionType.GrindSkill:
                            {
                                // Check whether the given condition has been met!
                                if (condition.Skill.Id == recentlyUnlockedSkill || MainController.Instance.User.HasSkillUnlocked(condition.Skill.Id))
                                {
                                    // The passed skill id counts as unlocked, in addition to
                                    // skills the user already has.
                                    conditionProgress = 1;
                                }
                                break;
                            }
                        default:
                            {
                                // A non-grind condition ends evaluation of this quest, since its
                                // progress stays 0.
                                allConditionsMet = false;
                                break;
                            }
                    }
                    if (conditionProgress == 0)
                    {
                        allConditionsMet = false;
                        break; // Conditions haven't been met!
                    }
                    else if (conditionProgress < 0)
                    {
                        canAllConditionsBeMet = false;
                    }
                    else if (maxAmountAchieved < conditionProgress)
                    {
                        maxAmountAchieved = conditionProgress;
                    }
                }
                if (allConditionsMet)
                {
                    SetQuestAchievement(quest, canAllConditionsBeMet, maxAmountAchieved);
                }
            }
        }
    }
    
    public bool IsQuestFulfillable(CMS.Quest quest)
    {
        // Only day and hour conditions are checked, against the current local time. Every other
        // condition type leaves the quest fulfillable, as does a quest with no conditions.
        foreach (CMS.QuestCondition questCondition in quest.Conditions)
        {
            switch (questCondition.Type)
            {
                case CMS.QuestCondition.ConditionType.ExpDay:
                    {
                        System.DateTime t = System.DateTime.Now;
                        if (t.DayOfWeek != questCondition.Day)
                        {
                            return false;
                        }
                        break;
                    }
                case CMS.QuestCondition.ConditionType.ExpHour:
                    {
                        System.DateTime t = System.DateTime.Now;
                        // For example, 21:45 gives 21.75, and the quest stays fulfillable only if
                        // that lies within StartTime to EndTime inclusive.
                        var hour = ((float)t.Hour) + (System.DateTime.Now.Minute/60.0f);
                        if (hour < questCondition.StartTime || hour > questCondition.EndTime)
                        {
                            return false;
                        }
                        break;
                    }
            }
        }

        return true;
    }

    public List<CMS.Quest> AvailableQuests()
    {
        var results = new List<CMS.Quest>();
		// Lists quests in their case's active tier that have no state or are still Incomplete;
		// quests without a case are excluded.
		foreach (KeyValuePair<string, CMS.Quest> pair in MainController.Instance.CMSData.QuestsData)
		{
            if (pair.Value.Case == null)
                continue;

            var activeTier = MainController.Instance.User.GetActiveQuestTier(pair.Value.Case);
			if (pair.Value.Tier != activeTier)
				continue;

            var questState = MainController.Instance.User.GetQuestState(pair.Value);
            if (questState.HasValue)
            {
                if(questState != Unicorn.Gateway.Api.Dto.BeastQuestState.Incomplete || !questState.HasValue)
                {
                    continue; // Already achieved or unachievable, next!
                }
            }
            results.Add(pair.Value);
        }
        return results;
    }

    private void FindQuests(string caseId, string sceneId, QuestConditionHandler questConditionHandler)
    {
        // caseId must be a known case with quests indexed for its active tier. Both lookups use
        // dictionary indexers, which throw KeyNotFoundException for a missing key.
        var activeTier = MainController.Instance.User.GetActiveQuestTier(MainController.Instance.CMSData.CasesData[caseId]);        
		if (activeTier == CMS.Quest.QuestTier.None || activeTier == CMS.Quest.QuestTier.Complete)
			return;

		foreach (CMS.Quest quest in questsByCaseId[caseId][activeTier])
		{
			// A quest tied to a scene or a bonus scene applies only when that id matches. A quest
			// with neither, or a null sceneId, matches every scene.
			if (sceneId != null && 
			    ((quest.Scene != null && sceneId != quest.Scene.Id) 
			 ||
                (quest.BonusScene != null && sceneId != quest.BonusScene.Id)))
				continue;

            var questState = MainController.Instance.User.GetQuestState(quest);
            if (questState.HasValue)
            {
                if (questState != Unicorn.Gateway.Api.Dto.BeastQuestState.Incomplete || !questState.HasValue)
                {
                    continue; // Already achieved or unachievable, next!
                }
            }
            bool allConditionsMet = true;
            bool canAllConditionsBeMet = true;
            int maxAmountAchieved = 0; // Track the highest value satisfying any conditions
            foreach (var condition in quest.Conditions)
            {
                // 0 stops the loop and skips the quest. A negative value lets the loop go on but
                // turns the result into a failure. Among positive values, the largest becomes the
                // amount. For example, scores 1, 3 and -1 call SetQuestAchievement with failure
                // and 3.
                var conditionProgress = questConditionHandler(condition);
                if (conditionProgress == 0)
                {
                    allConditionsMet = false;
                    break; // Conditions haven't been met!
                }
                else if (conditionProgress < 0)
                {
                    canAllConditionsBeMet = false;
                }
                else if (maxAmountAchieved < conditionProgress)
                {
                    maxAmountAchieved = conditionProgress;
                }
            }
            if (allConditionsMet)
            {
                SetQuestAchievement(quest, canAllConditionsBeMet, maxAmountAchieved);
                
            }
        }
    }
}
}
