/*
 * Turns player actions into gateway event objects that are passed to AddEvent. These actions
 * include case steps, hidden-object scenes, bonus items, minigames, potions, upgrades, partners,
 * beast quests and version changes. Most events carry a Rewards block whose balance fields are
 * copied from _persistentSnapshot before the event is added, and many methods also send Swrve
 * named events or user updates. HosStarted clears the shared bonusItemsReceived list,
 * InSceneBonusItemFound appends to it, and HosCompleted reads it for scene analytics, so the list
 * covers one scene when calls run in that order. CompleteMinigame calls CompleteCaseElement
 * itself, so the case-element event is added ahead of the minigame event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMS;
using CaseElement = CMS.CaseElement;
using UnityEngine;
using Newtonsoft.Json;
using Rennelor;
using Rennelor.Tools.Extensions;

using Unicorn.Gateway.Api.Events;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Scenes.HiddenObject;

namespace Unicorn
{
    public partial class User
    {
        #region Coarse/Fine Events and snapshot methods

        /// <summary>
        /// Records a paid skip. HardCurrencyBalance is read from the snapshot before AddEvent. The
        /// Swrve call reports a move from the current amount to that amount minus hardCurrencyCost,
        /// e.g. 50 with cost 10 gives 50 → 40.
        /// </summary>
        public void SkipCaseElement(Case caseDef, CaseElement caseElementDef, int hardCurrencyCost)
        {
            var skipCaseElementEvent = new CaseElementSkipped()
            {
                CaseId = caseDef.Id,
                ElementId = caseElementDef.Id,
                HardCurrencySpent = hardCurrencyCost,
                HardCurrencyBalance = _persistentSnapshot.HardCurrency
            };

            // Analytics go through MainController's User, not necessarily this instance. When that
            // user is null the Swrve call is skipped, but the gateway event is still added.
            User user = MainController.Instance.User;

            if (user != null)
            {
                user.SendSwrveHardCurrencyEvent(user.GetHardCurrency(), user.GetHardCurrency() - hardCurrencyCost, "skip_case_element", false, null);
            }

            AddEvent(skipCaseElementEvent);
        }

        /// <summary>
        /// Builds a reset event that carries only the case and element ids, with no reward and no
        /// analytics.
        /// </summary>
        public void ResetCaseElement(Case caseDef, CaseElement caseElementDef)
        {
            var resetCaseEvent = new CaseElementReset()
            {
                CaseId = caseDef.Id,
                ElementId = caseElementDef.Id
            };

            AddEvent(resetCaseEvent);
        }

        /// <summary>
        /// Builds a CaseElementCompleted event with XP and soft-currency rewards, plus
        /// case-currency spend for star-gated steps. It also decides whether this step finishes the
        /// case, sends Swrve progress events and adds the event. CompleteMinigame calls this before
        /// adding its own event.
        /// </summary>
        public void CompleteCaseElement(Case caseDef, CaseElement caseElementDef)
        {
            var completeCaseEvent = new CaseElementCompleted()
            {
                CaseId = caseDef.Id,
                ElementId = caseElementDef.Id,
                IsBeastIdentificationCaseElement = caseElementDef.CaseAction.ActionType == CaseAction.SceneType.BeastIdentification
            };

            // An ActionType not listed here throws, so nothing is sent or added for it.
            switch (caseElementDef.CaseAction.ActionType)
            {
                case CaseAction.SceneType.Analysis:
                    // Analysis steps cancel the local notification scheduled under the element id.
                    MainController.Instance.LocalNotifier.CancelNotification(caseElementDef.Id);
                    break;
                case CaseAction.SceneType.Dialogue:
                case CaseAction.SceneType.HiddenObject:
                case CaseAction.SceneType.Minigame:
                case CaseAction.SceneType.BeastIdentification:
                case CaseAction.SceneType.CompleteCase:
                    // Star cost is recorded only for gated steps, and the balance is the case
                    // currency held before this event. E.g. balance 7 with StarsRequired 3 reports
                    // balance 7 and spent 3.
                    if (caseElementDef.StarsRequired > 0)
                    {
                        completeCaseEvent.CaseCurrencyBalance = _persistentSnapshot.Cases[caseDef.Id].CaseCurrency;
                        completeCaseEvent.CaseCurrencySpent = caseElementDef.StarsRequired;
                    }
                    
                    break;
                default:
                    throw new Exception("Unhandled ActionType '" + caseElementDef.CaseAction.ActionType + "'!");
            }

            // Reward balances come from the snapshot. XP is then turned into level progress, and
            // soft currency is taken from the element definition.
            Rewards reward = CreateEmptyRewards(caseDef);
            int xpReward = GetXpForCaseElement(caseElementDef);
            AddXpReward(reward, xpReward);

            reward.SoftCurrencyReward = GetSoftCurrencyForCaseElement(caseElementDef);

            completeCaseEvent.Reward = reward;

            //Handle the case complete event
            {
                // The remaining steps are the flow ids not in the case progress set; if at most
                // one remains, the step completed now is the last. E.g. flow {A,B,C} with progress
                // {A,B} leaves {C}, count 1, so CompletesCase is true; a count of 0 also sets it.
                HashSet<string> caseProgress = GetCaseProgress(caseDef.Id);
                HashSet<string> currentCaseElementIdSet = new HashSet<string>(caseDef.CaseFlow.Select(element => element.Id));
                HashSet<string> caseProgressBeforeEventApplied = new HashSet<string>(currentCaseElementIdSet.Except(caseProgress));

                if (caseProgressBeforeEventApplied.Count <= 1)
                {
                    completeCaseEvent.CompletesCase = true;
                }
            }
            // Swrve progress events go out before the gateway event is added.
            MainController.Instance.User.SendSwrveAdjustProgressEvents(caseDef, caseElementDef);

            AddEvent(completeCaseEvent);
        }

        /// <summary>
        /// Converts an XP gain into level-progress reward fields. LevelProgressConverter takes the
        /// current LevelProgress, the gain and the configured level thresholds, and returns the new
        /// progress plus any XP that overflows.
        /// </summary>
        void AddXpReward(Rewards rewards, int xpReward)
        {
            float currentXp = _persistentSnapshot.LevelProgress;
            var levelXp = Unicorn.Gateway.Api.LevelProgressConverter.ConvertXpToLevelProgress(currentXp, xpReward, _settingsProvider.PlayerXpSettings.LevelThresholds);
            float newProgress = levelXp.Progress;
            int xpOverflow = levelXp.XpOverflow;

            // These fields are written only for positive values, so a zero result leaves the
            // reward's existing values as they were.
            if (newProgress > 0)
            {
                rewards.LevelProgressReward = newProgress;
            }

            if (xpOverflow > 0)
            {
                rewards.ExperienceOverflowReward = xpOverflow;
            }
        }

        /// <summary>
        /// Creates a Rewards object whose balance fields hold the snapshot's current case currency
        /// for this case, energy, level progress and soft currency. Callers fill in the reward
        /// amounts themselves.
        /// </summary>
        private Rewards CreateEmptyRewards(Case caseDef)
        {
            var reward = new Rewards()
            {
                CaseCurrencyBalance = _persistentSnapshot.Cases[caseDef.Id].CaseCurrency,
                EnergyBalance = _persistentSnapshot.Energy,
                LevelProgressBalance = _persistentSnapshot.LevelProgress,
                SoftCurrencyBalance = _persistentSnapshot.SoftCurrency
            };

            return reward;
        }

        /// <summary>
        /// Adds a version-change event only when the new version differs from the stored one, and
        /// an equal version adds nothing. The event carries both the previous and the new value.
        /// </summary>
        public void ChangeGamefuelVersion(string newVersion)
        {
            if (newVersion != _persistentSnapshot.GamefuelDataVersion)
            {
                var changeGamefuelVersionEvent = new GamefuelVersionChanged()
                {
                    NewGamefuelVersion = newVersion,
                    PreviousGamefuelVersion = _persistentSnapshot.GamefuelDataVersion
                };

                AddEvent(changeGamefuelVersionEvent);
            }
        }

        /// <summary>
        /// Only the Build component of the Version is compared; major and minor are ignored. An
        /// equal build adds nothing, a higher one adds an update event and a lower one throws. A
        /// Version created without a build part has Build -1, so it throws whenever the stored
        /// number is 0 or more.
        /// </summary>
        public void ChangeGatewayVersion(Version newVersion)
        {
            int newBuildNumber = newVersion.Build;

            if (newBuildNumber != _persistentSnapshot.GatewayBuildNumber)
            {
                if (newBuildNumber < _persistentSnapshot.GatewayBuildNumber)
                {
                    throw new Exception("Client gateway has downgraded since save! This should already have been handled.");
                }

                var changeGatewayEvent = new GatewayVersionUpdated()
                {
                    NewBuildNumber = newBuildNumber
                };

                AddEvent(changeGatewayEvent);
            }
        }

        /// <summary>
        /// Core overload shared by the two scene-definition overloads. The item is appended to
        /// bonusItemsReceived first, so HosCompleted can still list it even if the type switch
        /// below throws.
        /// </summary>
        public void InSceneBonusItemFound(Case caseDef, string sceneId, BonusItem bonusItem)
        {
            bonusItemsReceived.Add(bonusItem);
            bool isPotionIngredient = false;

            var bonusItemEvent = new InSceneBonusItemFound()
            {
                CaseId = caseDef.Id,
                SceneId = sceneId
            };

            Rewards reward = CreateEmptyRewards(caseDef);

            switch (bonusItem.TypeId)
            {
                // For XP items, Quantity is treated as the XP gained and converted through
                // AddXpReward.
                case BonusItem.Type.Xp:
                    {
                        AddXpReward(reward, bonusItem.Quantity);
                    }
                    break;
                case BonusItem.Type.SoftCurrency:
                    reward.SoftCurrencyReward = bonusItem.Quantity;
                    break;
                case BonusItem.Type.PotionIngredient:
                    {
                        // The reward lists the ingredient id once; Quantity is passed only to the
                        // analytics call below.
                        reward.PotionIngredientsReward = new List<string>()
                        {
                            bonusItem.Id,
                        };
                        isPotionIngredient = true;
                    }
                    
                    break;
                default:
                    throw new Exception("Unhandled bonus item type '" + bonusItem.TypeId + "'!");
            }

            bonusItemEvent.Reward = reward;

            AddEvent(bonusItemEvent);

            // The potion-ingredient analytics event is sent after the gateway event has been
            // added.
            if (isPotionIngredient)
            {
                SendPotionIngredientAddedEvent(bonusItem.Id, bonusItem.Quantity, "bonus_item_received");
            }

           
        }

        /// <summary>
        /// Forwards with the regular scene's id.
        /// </summary>
        public void InSceneBonusItemFound(Case caseDef, HiddenObjectSceneDefinition sceneDef, BonusItem bonusItem)
        {
            InSceneBonusItemFound(caseDef, sceneDef.Id, bonusItem);
        }

        /// <summary>
        /// Forwards with the bonus scene's id.
        /// </summary>
        public void InSceneBonusItemFound(Case caseDef, HiddenObjectSceneBonusDefinition sceneDef, BonusItem bonusItem)
        {
           InSceneBonusItemFound(caseDef, sceneDef.Id, bonusItem);
        }

        /// <summary>
        /// Builds a MinigameCompleted event whose reward is the earned energy, completes the case
        /// element and sends Swrve analytics. The minigame event is added last, so the
        /// CaseElementCompleted event from CompleteCaseElement comes before it.
        /// </summary>
        public void CompleteMinigame(Case caseDef, CaseElement caseElementDef, int timeMs, int energyEarned)
        {
            var minigameCompletedEvent = new MinigameCompleted()
            {
                CaseId = caseDef.Id,
                CaseElementId = caseElementDef.Id,
                TimeScoreMs = timeMs
            };

            Rewards reward = CreateEmptyRewards(caseDef);
            reward.EnergyReward = energyEarned;
            minigameCompletedEvent.Reward = reward;

            CompleteCaseElement(caseDef, caseElementDef);

            // Converts milliseconds to seconds for analytics, e.g. 12500 ms gives 12.5.
            float totalProgress = timeMs / 1000.0f;

            //
            // Progression length events
            //
            Dictionary<string, string> swrveEventData = new Dictionary<string, string>();
            if (swrveEventData != null && caseDef != null && caseElementDef != null)
            {
                // Minigame types not listed here leave mini_game_type out of the data.
                switch (caseElementDef.CaseAction.MinigameDefinition.TypeDefinitions.Type)
                {
                    case MinigameDefinition.Types.Jigsaw:
                        {
                            swrveEventData.Add("mini_game_type", "Jigsaw");
                        }
                        break;
                    case MinigameDefinition.Types.Rub:
                        {
                            swrveEventData.Add("mini_game_type", "Rub");
                        }
                        break;
                    case MinigameDefinition.Types.Codex:
                        {
                            swrveEventData.Add("mini_game_type", "Codex");
                        }
                        break;
                    default:
                        break;
                }
                swrveEventData.Add("case", caseDef.Id);
                swrveEventData.Add("element", caseElementDef.Id.ToString());
                swrveEventData.Add("time", totalProgress.ToString());
                swrveEventData.Add("energy_received", energyEarned.ToString());

                // Add step number and name
                string stepNumber = Array.IndexOf(caseDef.CaseFlow, caseElementDef).ToString("D2") + "_" + caseElementDef.Description.Replace(' ', '_');
                // step_number is the element's index in CaseFlow as two digits, then its
                // description with spaces replaced by underscores. E.g. index 3 and "Find the key"
                // give "03_Find_the_key"; an element not in the flow gives index -1, formatted
                // "-01".
                swrveEventData.Add("step_number", stepNumber);

                var user = MainController.Instance.User;
                if (user != null)
                {
                    // SetDefaultSwrveData receives the dictionary by ref so it can add shared
                    // fields to it.
                    user.SetDefaultSwrveData(ref swrveEventData);
                }

                // Without a Swrve SDK the named event is dropped, and the gateway event below is
                // still added.
                if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null)
                {
                    SwrveComponent.Instance.SDK.NamedEvent("progression.mini_game", swrveEventData);
                }
            }

            MainController.Instance.User.SendSwrveAdjustProgressEvents(caseDef, caseElementDef);

            AddEvent(minigameCompletedEvent);
        }

        /// <summary>
        /// Core overload. EnergySpent is 0 for free starts, otherwise HappyHourController's energy
        /// cost for the case, and EnergyBalance is the energy before this event. The bonus-item
        /// list is cleared so HosCompleted sees only items found in the scene starting now.
        /// </summary>
        public void HosStarted(Case caseDef, string sceneid, SceneType sceneType, bool isFree = false)
        {
            var sceneStartedEvent = new SceneStarted()
            {
                CaseId = caseDef.Id,
                SceneId = sceneid,
                SceneType = sceneType,
                EnergySpent = isFree ? 0 : MainController.Instance.HappyHourController.GetEnergyCostForCase(caseDef),
                EnergyBalance = _persistentSnapshot.Energy
            };

            bonusItemsReceived.Clear();

            AddEvent(sceneStartedEvent);
        }

        /// <summary>
        /// Regular-scene start. isFree keeps its default, so energy is charged.
        /// </summary>
        public void HosStarted(Case caseDef, HiddenObjectSceneDefinition sceneDef)
        {
            const SceneType sceneType = SceneType.Scene;
            HosStarted(caseDef, sceneDef.Id, sceneType);
        }

        /// <summary>
        /// Bonus-scene start, charged the same way as a regular scene.
        /// </summary>
        public void HosStarted(Case caseDef, HiddenObjectSceneBonusDefinition sceneDef)
        {
            const SceneType sceneType = SceneType.BonusScene;
            HosStarted(caseDef, sceneDef.Id, sceneType);
        }

        /// <summary>
        /// Core overload. Builds a SceneCompleted event from the scene statistics, plus
        /// star-progress, XP, soft-currency and case-currency rewards. Scene, leaderboard and
        /// partner analytics are sent only inside a block that needs a non-null user and case. The
        /// event is added last either way.
        /// </summary>
        public void HosCompleted(Case caseDef, string sceneId, SceneType sceneType, HosStatistics statistics)
        {
            var sceneCompletedEvent = new SceneCompleted()
            {
                CaseId = caseDef.Id,
                SceneId = sceneId,
                SceneType = sceneType,
                ScenePoints = statistics.Score,
                TimeBonus = statistics.TimeBonus,
                MultiplierDroppedCount = statistics.MuliplierDroppedCount,
                MistapCount = statistics.MistapCount,
                HintsUsed = statistics.HintsUsed,
                HintsAllowed = statistics.HintsAllowed,
                MaxMultiplier = statistics.MaxMultiplier,
                MaxSecondsInMultiplier = statistics.MaxSecondsInMultiplier,
                ItemsFound = statistics.ItemsFound,
                LocalTime = statistics.LocalTime,
                TimeRemainingSeconds = statistics.TimeRemainingSeconds,
                PotionsUsed = statistics.PotionsUsed
            };

            float skippedTime = 0;

            // Stars and star progress are read before this event is applied, so they are the
            // baseline for both the delta and the case-currency reward.
            int initialStars = GetStarsEarned(caseDef.Id, sceneId);
            sceneCompletedEvent.StarProgressBalance = this.GetStarProgress(caseDef.Id, sceneId: sceneId);

            
            var cms = MainController.Instance.CMSData;
            // Any other scene type throws before a reward or event is added.
            switch (sceneType)
            {
                case SceneType.BonusScene:
                    {
                        var sceneBonusProgressionDeinition = cms.HiddenObjectSceneBonusDefinitionData[sceneId];
                        // Bonus scenes use their own definition for the star delta but use its
                        // SceneDefinition to find the time limit.
                        var progressDelta = CMS.HiddenObjectSceneBonusDefinitionUtils.CalculateStarDeltaForScore(sceneBonusProgressionDeinition, this.GetStarProgress(caseDef.Id, sceneBonusProgressionDeinition), statistics.Score);
                        sceneCompletedEvent.StarProgressReward = progressDelta;

                        ProgressionDefinition progressionDefinition = HiddenObjectSceneDefinitionUtils.GetProgressionDefinitionFromStarsEarned(sceneBonusProgressionDeinition.SceneDefinition, initialStars);
                        // Time spent in the scene is the limit for the current star level minus
                        // the seconds left, e.g. a 180 limit with 45 remaining gives 135.
                        skippedTime = progressionDefinition.TimeLimit - statistics.TimeRemainingSeconds;
                        break;
                    }
                case SceneType.Scene:
                    {
                        var sceneProgressionDeinition = cms.HiddenObjectSceneDefinitionsData[sceneId];
                        var progressDelta = CMS.HiddenObjectSceneDefinitionUtils.CalculateStarDeltaForScore(sceneProgressionDeinition, this.GetStarProgress(caseDef.Id, sceneProgressionDeinition), statistics.Score);
                        sceneCompletedEvent.StarProgressReward = progressDelta;

                        ProgressionDefinition progressionDefinition = HiddenObjectSceneDefinitionUtils.GetProgressionDefinitionFromStarsEarned(sceneProgressionDeinition, initialStars);
                        skippedTime = progressionDefinition.TimeLimit - statistics.TimeRemainingSeconds;
                        break;
                    }
                default:
                    throw new Exception("Unhandled scene type: " + sceneType);
            }
            sceneCompletedEvent.Reward = CreateEmptyRewards(caseDef);

            // XP and soft currency are both derived from the raw score; XP goes through
            // AddXpReward so it lands as level progress.
            int xpReward = CalculateXPRewardFromScore(statistics.Score);
            AddXpReward(sceneCompletedEvent.Reward, xpReward);

            sceneCompletedEvent.Reward.SoftCurrencyReward = CalculateSoftCurrencyRewardForScore(statistics.Score);           

            float oldScenePoints = this.GetStarProgress(caseDef.Id, sceneId);
            float newScenePoints = oldScenePoints + sceneCompletedEvent.StarProgressReward;
            // Case currency equals the whole stars crossed by this run: floor of old progress plus
            // delta, minus the stars held before. E.g. progress 1.6 with 1 star and a delta of 0.7
            // gives floor(2.3) - 1 = 1; a delta that stays within the same star gives 0.
            var caseCurrencyGiven = Mathf.FloorToInt(newScenePoints) - initialStars;
            sceneCompletedEvent.Reward.CaseCurrencyReward = caseCurrencyGiven;

            var user = MainController.Instance.User;
            if (user != null && caseDef != null)
            {
                Dictionary<string, string> progressiondata = new Dictionary<string, string>();
                if (progressiondata != null)
                {
                    progressiondata.Add("case", caseDef.Id);
                    progressiondata.Add("scene", sceneId);
                    progressiondata.Add("sceneType", sceneType.ToString());
                    byte act = user.SwrveGetActNumber(caseDef);
                    // The act number is reported 1-based.
                    progressiondata.Add("act", (act + 1).ToString());

                    progressiondata.Add("time_score", statistics.TimeBonus.ToString());
                    // hint_score is the number of hints left unused, e.g. 3 allowed and 1 used
                    // gives 2.
                    progressiondata.Add("hint_score", (statistics.HintsAllowed - statistics.HintsUsed).ToString());
                    // potion_01 to potion_03 are always written. Slots past the number of potions
                    // used get an empty string, and a fourth potion is not reported.
                    for (int i = 0; i < 3; i++)
                    {
                        if (statistics.PotionsUsed.Length > i)
                        {
                            progressiondata.Add("potion_0" + (i + 1).ToString(), statistics.PotionsUsed[i]);
                        }
                        else
                        {
                            //nullify for swrvedith
                            progressiondata.Add("potion_0" + (i + 1).ToString(),string.Empty);
                        }
                    }

                    // scene_partner is omitted when there is no SessionState and is empty when no
                    // partner is active.
                    if (SessionState.Instance != null)
                    {
                        progressiondata.Add("scene_partner", SessionState.Instance.ActivePartner == null ? string.Empty : SessionState.Instance.ActivePartner.GetName().Replace(" ", "_"));
                    }

                    progressiondata.Add("time_to_complete", skippedTime.ToString());

                    // The same time value is also stored as an analytics string on the user.
                    user.SetAnalyticsString("LastSceneTimeToComplete", skippedTime.ToString());

                    // Items with a positive Quantity are numbered 01, 02 and so on in list order,
                    // each valued by its type. The numbers left up to the list count are then
                    // filled with empty strings. E.g. three items where the second has Quantity 0
                    // give 01 and 02 with type names and 03 empty.
                    if (bonusItemsReceived != null)
                    {
                        int itemsFound = 0;
                        int maxItems = bonusItemsReceived.Count;
                        for (int i = 0; i < maxItems; i++)
                        {
                            if (i < bonusItemsReceived.Count)
                            {
                                BonusItem items = bonusItemsReceived[i];
                                if (items.Quantity > 0)
                                {
                                    var it = bonusItemsReceived[i];
                                    switch (it.TypeId)
                                    {
                                        case BonusItem.Type.Xp:
                                            progressiondata.Add("bonus_item_received_" + (itemsFound + 1).ToString("D2"), "Xp");
                                            break;
                                        case BonusItem.Type.SoftCurrency:
                                            progressiondata.Add("bonus_item_received_" + (itemsFound + 1).ToString("D2"), "Soft Currency");
                                            break;
                                        case BonusItem.Type.PotionIngredient:
                                            progressiondata.Add("bonus_item_received_" + (itemsFound + 1).ToString("D2"), "Potion Ingredient");
                                            break;
                                    }
                                    itemsFound++;
                                }
                            }
                        }
                        for (int i = itemsFound; i < maxItems; i++)
                        {
                            progressiondata.Add("bonus_item_received_" + (i + 1).ToString("D2"), string.Empty);
                        }
                    }

                    int place = 999; //an obviously large number so we know if it hasn't been set

                    Dictionary<int, int> scores = new Dictionary<int, int>(); //make a list of scores from the fake leaders and the friends of the player

                    if (scores != null)
                    {
                        scores.Add(-1, statistics.Score); //the -1 is a fudge to make sure that if the player gets the same score as the fakeleaders, they still come out as top

                        // Fake leaders and then friends get keys 0, 1, 2 and so on, because Count
                        // - 1 is taken after the player's -1 entry is already in the dictionary.
                        foreach (CMS.FakeLeader indx in MainController.Instance.CMSData.LeaderboardsSettings.FakeLeaders)
                        {
                            scores.Add(scores.Count - 1, indx.Partner.GetScoreForScene(sceneId)); //count -1 for unique key
                        }
                        if (MonoBehaviourSingleton<FacebookManager>.Instance.ListFriends != null)
                            foreach (FacebookFriend incomingFriend in MonoBehaviourSingleton<FacebookManager>.Instance.ListFriends)
                            {
                                scores.Add(scores.Count - 1, incomingFriend.GetScoreForScene(sceneId)); //count -1 for unique key
                            }

                        //sort then find position of player
                        List<int> tempkeys = scores.Keys.ToList();
                        if (tempkeys != null)
                        {
                            // The comparator swaps its arguments, so keys are ordered by score
                            // from highest to lowest. Place is the player's 1-based position, e.g.
                            // the player at 500 with others at 700 and 400 sorts as 700, 500, 400,
                            // giving place 2.
                            tempkeys.Sort((b, a) => scores[a].CompareTo(scores[b]));
                            place = tempkeys.IndexOf(-1) + 1;
                            progressiondata.Add("leaderboard", place.ToString());
                        }
                    }

                    progressiondata.Add("scene_score", statistics.Score.ToString());
                    
                    if (user != null)
                    {
                        user.SetDefaultSwrveData(ref progressiondata);
                    }

                    if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null)
                    {
                        SwrveComponent.Instance.SDK.NamedEvent("progression.scene_success", progressiondata);
                    }
                }


                // Social interaction with partners for this scene
                if (SessionState.Instance != null)
                {
                    // The social event is sent only for an active partner that is not a
                    // CMS.Partner instance. The name is sent twice, once with underscores and once
                    // as is.
                    IPartner activePartner = SessionState.Instance.ActivePartner;
                    if (activePartner != null && !(activePartner is CMS.Partner))
                    {
                        Dictionary<string, string> socialdata = new Dictionary<string, string>();
                        if (socialdata != null)
                        {
                            socialdata.Add("number_of_hints_given", statistics.HintsUsed.ToString());
                            socialdata.Add("scene_partner", activePartner.GetName().Replace(" ", "_"));
                            socialdata.Add("scene_partner_name", activePartner.GetName());

                            if (user != null)
                            {
                                user.SetDefaultSwrveData(ref socialdata);
                            }

                            if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null)
                            {
                                SwrveComponent.Instance.SDK.NamedEvent("social.scene_partner_used", socialdata);
                            }
                        }
                    }
                }
            }

            AddEvent(sceneCompletedEvent);
        }

        /// <summary>
        /// Returns the whole persistent snapshot serialized as indented JSON.
        /// </summary>
        public string GetProfileDump()
        {
            return JsonConvert.SerializeObject(_persistentSnapshot, Formatting.Indented);
        }

        #endregion

        /// <summary>
        /// Adds one PotionsConsumed event with the potions' ids in order. Then, for each potion, it
        /// updates a Swrve balance attribute and sends a sink event. Nothing happens when
        /// IsNullOrEmpty reports the array as null or empty. Here the gateway event is added before
        /// the analytics.
        /// </summary>
        public void ConsumePotions(Potion[] potionsUsed)
        {
            if (!potionsUsed.IsNullOrEmpty())
            {
                string[] potionIds = new string[potionsUsed.Length];
                for (int i = 0; i < potionsUsed.Length; i++)
                {
                    potionIds[i] = potionsUsed[i].Id;
                }

                var potionsConsumedEvent = new PotionsConsumed()
                {
                    PotionIds = potionIds
                };

                AddEvent(potionsConsumedEvent);

                User user = MainController.Instance.User;

                if (user != null)
                {
                    PotionData potionData = MainController.Instance.CMSData.PotionData;
                    // potionDict is keyed by Potion. A potion missing from it still triggers
                    // UserUpdate, but with an empty attribute set.
                    var potionDict = PotionDataUtils.GetUserPotions(user, potionData);

                    //User Attributes
                    for (int i = 0; i < potionsUsed.Length; i++)
                    {
                        Dictionary<string, string> userAttributes = new Dictionary<string, string>();
                        if (userAttributes != null)
                        {
                            if (potionDict.ContainsKey(potionsUsed[i])) userAttributes.Add("monetization." + potionsUsed[i].Id + "_balance", potionDict[potionsUsed[i]].ToString());
                            SwrveComponent.Instance.SDK.UserUpdate(userAttributes);
                        }
                    }

                    //EVENT
                    for (int i = 0; i < potionIds.Length; i++)
                    {
                        // One sink event is sent per id, so the same potion used twice gives two
                        // events.
                        Dictionary<string, string> sinkEvent = new Dictionary<string, string>();
                        if (sinkEvent != null)
                        {
                            sinkEvent.Add("currency_type", "potion");
                            sinkEvent.Add("potion_spent", potionIds[i]);
                            sinkEvent.Add("method", "consumed");
                            
                            user.SetDefaultSwrveData(ref sinkEvent);

                            if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null)
                            {
                                SwrveComponent.Instance.SDK.NamedEvent("sink.potion_spent", sinkEvent);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Regular-scene completion, forwarded with the scene id.
        /// </summary>
        public void HosCompleted(Case caseDef, HiddenObjectSceneDefinition sceneDef, HosStatistics stats)
        {
            const SceneType sceneType = SceneType.Scene;
            HosCompleted(caseDef, sceneDef.Id, sceneType, stats);
        }

        /// <summary>
        /// Bonus-scene completion, forwarded with the bonus scene id.
        /// </summary>
        public void HosCompleted(Case caseDef, HiddenObjectSceneBonusDefinition sceneDef, HosStatistics stats)
        {
            const SceneType sceneType = SceneType.BonusScene;
            HosCompleted(caseDef, sceneDef.Id, sceneType, stats);
        }

        /// <summary>
        /// Reports each ingredient as spent with quantity 1 and the brewed potion as added with
        /// quantity 1. It then adds a PotionBrewed event with the potion id and its ingredient ids.
        /// </summary>
        public void BrewPotion(Potion potion)
        {
            var brewPotionEvent = new PotionBrewed()
            {
                PotionId = potion.Id,
                PotionIngredientIds = BuildPotionIngredientIds(potion)
            };

            for (int i = 0; i < potion.Ingredients.Length; i++)
            {
                SendPotionIngredientSpentEvent(potion.Ingredients[i].Id, 1, "brew");
            }

            MainController.Instance.User.SendPotionAddedEvent(potion.Id, 1, "brew", false);

            AddEvent(brewPotionEvent);
        }

        /// <summary>
        /// Copies the ingredient ids in order; a potion with no ingredients gives an empty array.
        /// </summary>
        static string[] BuildPotionIngredientIds(Potion potion)
        {
            string[] potionIngredientIds = new string[potion.Ingredients.Length];
            for (int i = 0; i < potion.Ingredients.Length; ++i)
            {
                potionIngredientIds[i] = potion.Ingredients[i].Id;
            }
            return potionIngredientIds;
        }

        /// <summary>
        /// Records the chosen partner's id and its cooldown in hours.
        /// </summary>
        public void ActivatePartner(IPartner chosenPartner)
        {
            var activatePartnerEvent = new PartnerActivated
            {
                CooldownTimeHours = chosenPartner.GetCooldownHours(),
                PartnerId = chosenPartner.GetId()
            };

            AddEvent(activatePartnerEvent);
        }

        /// <summary>
        /// Checks funds, builds an UpgradePurchasedV2 event and adds potion unlock data for recipe
        /// upgrades. It then sends Swrve and soft-currency analytics and adds the event last.
        /// Tutorial purchases skip the funds check and record a cost of 0.
        /// </summary>
        public void BuyUpgrade(UpgradeDefinition upgrade, bool isTutorialPurchase = false)
        {
            if (_persistentSnapshot.SoftCurrency < upgrade.Cost && !isTutorialPurchase)
            {
                throw new Exception("User has insufficient currency to purchase upgrade!");
            }

            var upgradePurchasedEvent = new UpgradePurchasedV2()
            {
                UpgradeId = upgrade.Id,
                SoftCurrencyCost = upgrade.Cost
            };

            if (isTutorialPurchase)
            {
                upgradePurchasedEvent.SoftCurrencyCost = 0;
            }

            // Recipe upgrades unlock the potion and its ingredients, with counts taken from the
            // initial user settings. Each ingredient gets an ingredient-added analytics call with
            // the PotionIngredients count.
            if (upgrade.TypeSettings.Type == UpgradeDefinition.Types.potion_recipe)
            {
                Potion potionToUnlock = upgrade.TypeSettings.PotionToUnlock;
                string[] potionIngredientIds = BuildPotionIngredientIds(potionToUnlock);

                upgradePurchasedEvent.PotionUnlocked = potionToUnlock.Id;
                upgradePurchasedEvent.PotionIngredientsUnlocked = potionIngredientIds;
                upgradePurchasedEvent.PotionCountDelta = _settingsProvider.UserInitialSettings.Potions;
                upgradePurchasedEvent.PotionIngredientDelta = _settingsProvider.UserInitialSettings.PotionIngredients;

                int potionDelta = _settingsProvider.UserInitialSettings.PotionIngredients;

                for (int i = 0; i < potionIngredientIds.Length; i++)
                {
                    SendPotionIngredientAddedEvent(potionIngredientIds[i], potionDelta, "upgrade_purchased");
                }
            }

            User user = MainController.Instance.User;
            {
                var swrveEventData = new Dictionary<string, string>() { { "name_of_upgrade", upgrade.Id } };

                // Upgrade types not listed here get no upgrade_type field.
                switch (upgrade.TypeSettings.Type)
                {
                    case UpgradeDefinition.Types.skill:
                        swrveEventData.Add("upgrade_type", "skill");
                        break;
                    case UpgradeDefinition.Types.potion_recipe:
                        swrveEventData.Add("upgrade_type", "potion_recipe");
                        break;
                    case UpgradeDefinition.Types.customisation_item:
                        swrveEventData.Add("upgrade_type", "customisation_item");
                        break;
                }

                //Event
                swrveEventData.Add("sc_spent", upgradePurchasedEvent.SoftCurrencyCost.ToString());
                user.SetDefaultSwrveData(ref swrveEventData);
                SwrveComponent.Instance.SDK.NamedEvent("progression.sc_upgrade", swrveEventData);
            }

            // Both soft-currency calls report the current amount moving to that amount minus the
            // recorded cost, e.g. 500 with cost 120 gives 500 → 380. A tutorial purchase reports
            // no change.
            SendSwrveSoftCurrencyEvent(user.GetSoftCurrency(), user.GetSoftCurrency() - upgradePurchasedEvent.SoftCurrencyCost, "upgrade_purchase", false, null);

            MainController.Instance.User.SoftCurrencyChanged(user.GetSoftCurrency(), user.GetSoftCurrency() - upgradePurchasedEvent.SoftCurrencyCost, null, false);

            AddEvent(upgradePurchasedEvent);
        }

        /// <summary>
        /// Records a quest start with only the case and quest ids.
        /// </summary>
        public void StartBeastQuest(Case caseDef, Quest quest)
        {
            var beastQuestStartedEvent = new BeastQuestStarted()
            {
                CaseId = caseDef.Id,
                QuestId = quest.Id
            };

            AddEvent(beastQuestStartedEvent);
        }

        /// <summary>
        /// AmountIncreased is passed through exactly as given by the caller.
        /// </summary>
        public void MetBeastQuestCondition(Case caseDef, Quest quest, int amountIncreased)
        {
            var beastQuestConditionEvent = new BeastQuestConditionMet()
            {
                CaseId = caseDef.Id,
                QuestId = quest.Id,
                AmountIncreased = amountIncreased,
            };
            
            AddEvent(beastQuestConditionEvent);
        }

        /// <summary>
        /// Records a quest reset with only the case and quest ids.
        /// </summary>
        public void ResetBeastQuestConditions(Case caseDef, Quest quest)
        {
            var beastQuestResetEvent = new BeastQuestReset()
            {
                CaseId = caseDef.Id,
                QuestId = quest.Id
            };

            AddEvent(beastQuestResetEvent);

        }
    }
}
