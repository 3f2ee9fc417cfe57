/*
 * Replays profile events onto a UserProfileAggregateSnapshot: one Handle overload per event type,
 * each changing the snapshot in place. GetCase, GetElement and GetQuest create case, element and
 * quest records on first reference, so an event may name a record that no earlier event made. Item
 * counts go through AddCount, which never lets a count drop below zero. Energy changes go through
 * AddEnergy, and ApplyRewards is the shared path for an event's Rewards. The handlers read only
 * the snapshot and the event, so replaying the same events in the same order from an equal start
 * gives an equal snapshot.
 */
using System;
using System.Collections.Generic;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.Api.Events;
using Unicorn.Gateway.Api.Events.Admin;
using Unicorn.Gateway.Api.Events.Server;

namespace Unicorn.Gateway.Api.EventHandlers
{
    /// <summary>
    /// Applies each event to the profile snapshot. Balance fields on events are the values before
    /// the event and serve only as checks; the snapshot moves by the event's spends and rewards,
    /// so energy recharged just before an event is kept. Every energy change stamps
    /// EnergyLastModified, from which recharge is counted.
    /// </summary>
    public static class UserProfileAggregateEventHandlers
    {
        public static void Handle(UserProfileAggregateSnapshot snapshot, UserInitialised evnt)
        {
            snapshot.Energy = evnt.StartingEnergy;
            snapshot.EnergyLastModified = evnt.Timestamp;
            snapshot.HardCurrency = evnt.StartingHardCurrency;
            snapshot.SoftCurrency = evnt.StartingSoftCurrency;
            snapshot.LevelProgress = evnt.StartingLevelProgress;
            // The level is one above the whole part of the progress: 0.0 gives level 1 and 2.4
            // gives level 3.
            snapshot.LastCheckedLevel = (int)Math.Floor(evnt.StartingLevelProgress) + 1;
            snapshot.GatewayBuildNumber = evnt.GatewayBuildNumber;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, SceneStarted evnt)
        {
            // Called only for its side effect: it makes sure the case exists, stamped with this
            // event's time if it is new.
            GetCase(snapshot, evnt.CaseId, evnt.Timestamp);
            // The delta is negated to spend energy, and AddEnergy applies no floor, so the balance
            // can go below zero.
            AddEnergy(snapshot, -evnt.EnergySpent, evnt.Timestamp);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, SceneCompleted evnt)
        {
            CaseData caseData = GetCase(snapshot, evnt.CaseId, evnt.Timestamp);
            SceneData scene;
            // The first completion of a scene creates its record, starting from zero progress and
            // score.
            if (!caseData.Scenes.TryGetValue(evnt.SceneId, out scene))
            {
                scene = new SceneData();
                caseData.Scenes[evnt.SceneId] = scene;
            }
            // StarProgress adds up across completions, while HighScore keeps the maximum: a high
            // score of 500 and a run of 420 leave 500.
            scene.StarProgress += evnt.StarProgressReward;
            scene.HighScore = Math.Max(scene.HighScore, evnt.ScenePoints);
            // A null ItemsFound adds nothing to the total.
            if (evnt.ItemsFound != null)
            {
                snapshot.TotalSceneObjectsFound += evnt.ItemsFound.Length;
            }
            ApplyRewards(snapshot, caseData, evnt.Reward, evnt.Timestamp);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CaseElementStarted evnt)
        {
            CaseData caseData = GetCase(snapshot, evnt.CaseId, evnt.Timestamp);
            // Starting an element again keeps its first start time, so an analysis timer runs on.
            if (!caseData.CaseElementsIds.ContainsKey(evnt.ElementId))
            {
                caseData.CaseElementsIds[evnt.ElementId] = new CaseElement { State = CaseElementState.InProgress, TimeStarted = evnt.Timestamp };
            }
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CaseElementCompleted evnt)
        {
            CaseData caseData = GetCase(snapshot, evnt.CaseId, evnt.Timestamp);
            // A null spend leaves the case currency unchanged.
            if (evnt.CaseCurrencySpent.HasValue)
            {
                caseData.CaseCurrency -= evnt.CaseCurrencySpent.Value;
            }
            // GetElement creates the element if it was never started, so a completion with no
            // prior start is still recorded.
            GetElement(caseData, evnt.ElementId, evnt.Timestamp).State = CaseElementState.Complete;
            // Only ever set to true here; CaseElementReset is what clears it.
            if (evnt.CompletesCase)
            {
                caseData.AllCaseElementsComplete = true;
            }
            ApplyRewards(snapshot, caseData, evnt.Reward, evnt.Timestamp);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CaseElementSkipped evnt)
        {
            // A null HardCurrencySpent charges nothing.
            snapshot.HardCurrency -= evnt.HardCurrencySpent ?? 0;
            // Creates the case and element if they are missing, then forces the element back to
            // InProgress whatever its state was.
            CaseElement element = GetElement(GetCase(snapshot, evnt.CaseId, evnt.Timestamp), evnt.ElementId, evnt.Timestamp);
            element.State = CaseElementState.InProgress;
            // A skipped analysis stays in progress with its wait over: its start moves back past
            // any analysis length, so the clue panel offers Finish.
            element.TimeStarted = evnt.Timestamp.AddYears(-1);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CaseElementReset evnt)
        {
            CaseData caseData = GetCase(snapshot, evnt.CaseId, evnt.Timestamp);
            // Removing the entry lets a later CaseElementStarted create it again with a fresh
            // start time, which the ContainsKey check would otherwise block.
            caseData.CaseElementsIds.Remove(evnt.ElementId);
            caseData.AllCaseElementsComplete = false;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, MinigameCompleted evnt)
        {
            ApplyRewards(snapshot, GetCase(snapshot, evnt.CaseId, evnt.Timestamp), evnt.Reward, evnt.Timestamp);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, InSceneBonusItemFound evnt)
        {
            ApplyRewards(snapshot, GetCase(snapshot, evnt.CaseId, evnt.Timestamp), evnt.Reward, evnt.Timestamp);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, PotionsConsumed evnt)
        {
            if (evnt.PotionIds != null)
            {
                // Each listed id takes one from its count; AddCount stops at zero and creates a
                // zero entry for an unknown id.
                foreach (string potionId in evnt.PotionIds)
                {
                    AddCount(snapshot.Potions, potionId, -1);
                }
            }
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, PotionBrewed evnt)
        {
            if (evnt.PotionIngredientIds != null)
            {
                // The same ingredient listed twice uses two of it.
                foreach (string ingredientId in evnt.PotionIngredientIds)
                {
                    AddCount(snapshot.PotionIngredients, ingredientId, -1);
                }
            }
            // The brewed potion is added even if the ingredient counts were already zero.
            AddCount(snapshot.Potions, evnt.PotionId, 1);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, PotionGranted evnt)
        {
            AddCount(snapshot.Potions, evnt.PotionId, evnt.Quantity);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, PotionIngredientGranted evnt)
        {
            AddCount(snapshot.PotionIngredients, evnt.PotionIngredientId, evnt.Quantity);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, PartnerActivated evnt)
        {
            // Overwrites any earlier cooldown: activation at 10:00 with 6 hours sets the end to
            // 16:00.
            snapshot.PartnerCooldowns[evnt.PartnerId] = evnt.Timestamp.AddHours(evnt.CooldownTimeHours);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, UpgradePurchased evnt)
        {
            // Shares BuyUpgrade with the V2 event, so both versions charge and record the same
            // way.
            BuyUpgrade(snapshot, evnt.UpgradeId, evnt.SoftCurrencyCost);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, UpgradePurchasedV2 evnt)
        {
            BuyUpgrade(snapshot, evnt.UpgradeId, evnt.SoftCurrencyCost);
            // Ingredient deltas are applied only inside this branch, so a V2 purchase without a
            // potion unlocks no ingredients.
            if (!string.IsNullOrEmpty(evnt.PotionUnlocked))
            {
                AddCount(snapshot.Potions, evnt.PotionUnlocked, evnt.PotionCountDelta);
                if (evnt.PotionIngredientsUnlocked != null)
                {
                    foreach (string ingredientId in evnt.PotionIngredientsUnlocked)
                    {
                        AddCount(snapshot.PotionIngredients, ingredientId, evnt.PotionIngredientDelta);
                    }
                }
            }
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, BeastQuestStarted evnt)
        {
            // Makes sure the quest record exists as Incomplete; it does nothing if the record
            // already exists.
            GetQuest(snapshot, evnt.CaseId, evnt.QuestId, evnt.Timestamp);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, BeastQuestConditionMet evnt)
        {
            // A condition met on a quest with no record creates the record first, then adds to its
            // count from zero.
            GetQuest(snapshot, evnt.CaseId, evnt.QuestId, evnt.Timestamp).ConditionMetCount += evnt.AmountIncreased;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, BeastQuestReset evnt)
        {
            // Only the count resets; the quest's State is left as it was.
            GetQuest(snapshot, evnt.CaseId, evnt.QuestId, evnt.Timestamp).ConditionMetCount = 0;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, BeastQuestCompleted evnt)
        {
            GetQuest(snapshot, evnt.CaseId, evnt.QuestId, evnt.Timestamp).State = BeastQuestState.Complete;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, BeastQuestRewardAccepted evnt)
        {
            GetQuest(snapshot, evnt.CaseId, evnt.QuestId, evnt.Timestamp).State = BeastQuestState.CompleteAndRewarded;
            snapshot.HardCurrency += evnt.HardCurrencyReward;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, UserLevelledUp evnt)
        {
            // The level is set outright, not incremented, so a jump of several levels is one
            // event.
            snapshot.LastCheckedLevel = evnt.NewLevel;
            AddEnergy(snapshot, evnt.EnergyReward, evnt.Timestamp);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, TutorialSequenceViewed evnt)
        {
            // Viewing a sequence twice leaves a single entry.
            if (!snapshot.TutorialSequencesViewed.Contains(evnt.Id))
            {
                snapshot.TutorialSequencesViewed.Add(evnt.Id);
            }
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, EnergyRecharged evnt)
        {
            AddEnergy(snapshot, evnt.EnergyDelta, evnt.Timestamp);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, EnergyGranted evnt)
        {
            AddEnergy(snapshot, evnt.Quantity, evnt.Timestamp);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, EnergyGifted evnt)
        {
            // Gifting lowers this player's energy by the amount sent.
            AddEnergy(snapshot, -evnt.Amount, evnt.Timestamp);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, IdentityChanged evnt)
        {
            snapshot.FirstNameId = evnt.FirstNameId;
            snapshot.SecondNameId = evnt.SecondNameId;
            snapshot.IdentityType = evnt.IdentityType;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, InGameStoreOfferPurchased evnt)
        {
            snapshot.HardCurrency -= evnt.HardCurrencySpent;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, SoftCurrencyGranted evnt)
        {
            snapshot.SoftCurrency += evnt.Quantity;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, MailboxMessageReceived evnt)
        {
            // A null message or a GUID already in the mailbox is ignored, so applying the same
            // receipt twice adds one message.
            if (evnt.Message != null && FindMessage(snapshot, evnt.Message.MessageGuid) < 0)
            {
                snapshot.MailboxMessages.Add(evnt.Message);
            }
        }

        /// <summary>
        /// Removes the message and grants its gift by RewardQuantity (whole units except level
        /// progress).
        /// </summary>
        public static void Handle(UserProfileAggregateSnapshot snapshot, MailboxMessageConsumed evnt)
        {
            // The message is removed before the gift is checked, so a gift-less message is still
            // consumed; an unknown GUID removes nothing.
            RemoveMessage(snapshot, evnt.MessageGuid);
            if (evnt.Gift == null)
            {
                return;
            }
            // The cast drops any fraction: a RewardQuantity of 2.5 grants 2 energy or currency,
            // but 2.5 level progress below.
            int quantity = (int)evnt.RewardQuantity;
            // Gift types not matched here grant nothing beyond the removal.
            switch (evnt.Gift.Type)
            {
                case GiftType.Energy:
                    AddEnergy(snapshot, quantity, evnt.Timestamp);
                    break;
                case GiftType.HardCurrency:
                    snapshot.HardCurrency += quantity;
                    break;
                case GiftType.SoftCurrency:
                    snapshot.SoftCurrency += quantity;
                    break;
                case GiftType.Potion:
                    AddCount(snapshot.Potions, evnt.Gift.Id, quantity);
                    break;
                case GiftType.PotionIngredient:
                    AddCount(snapshot.PotionIngredients, evnt.Gift.Id, quantity);
                    break;
                case GiftType.LevelProgress:
                    snapshot.LevelProgress += evnt.RewardQuantity;
                    break;
            }
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, MailboxMessageDiscarded evnt)
        {
            RemoveMessage(snapshot, evnt.MessageGuid);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, GamefuelVersionChanged evnt)
        {
            snapshot.GamefuelDataVersion = evnt.NewGamefuelVersion;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, GatewayVersionUpdated evnt)
        {
            snapshot.GatewayBuildNumber = evnt.NewBuildNumber;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, AnalyticsSetFlag evnt)
        {
            // FlagIndex 3 gives bit value 8; setting ORs it into Flags, and clearing ANDs with its
            // complement, so other flags are untouched.
            ulong bit = 1UL << evnt.FlagIndex;
            snapshot.Analytics.Flags = evnt.Value ? snapshot.Analytics.Flags | bit : snapshot.Analytics.Flags & ~bit;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, AnalyticsSetString evnt)
        {
            // A null value deletes the key, so readers never see a null entry.
            if (evnt.Value == null)
            {
                snapshot.Analytics.Strings.Remove(evnt.Key);
            }
            else
            {
                snapshot.Analytics.Strings[evnt.Key] = evnt.Value;
            }
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CheatEnergyChanged evnt)
        {
            // The only cheat that stamps a time, because recharge is counted from
            // EnergyLastModified.
            snapshot.Energy = evnt.EnergyNewValue;
            snapshot.EnergyLastModified = evnt.Timestamp;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CheatLevelProgressChanged evnt)
        {
            snapshot.LevelProgress = evnt.LevelProgressNewValue;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CheatHardCurrencyChanged evnt)
        {
            snapshot.HardCurrency = evnt.HardCurrencyNewValue;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CheatSoftCurrencyChanged evnt)
        {
            snapshot.SoftCurrency = evnt.SoftCurrencyNewValue;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CheatPotionCountChanged evnt)
        {
            // Written directly rather than through AddCount, so no zero floor applies.
            snapshot.Potions[evnt.PotionId] = evnt.PotionCountNewValue;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CheatPotionIngredientCountChanged evnt)
        {
            snapshot.PotionIngredients[evnt.PotionIngredientId] = evnt.PotionIngredientCountNewValue;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, ExternalOfferPurchased evnt)
        {
            // Any external offer marks the player as monetised; a starter pack id is recorded once
            // however often it is bought.
            snapshot.HasMonetised = true;
            if (evnt.IsStarterPack && !snapshot.PurchasedStarterPacks.Contains(evnt.ExternalOfferId))
            {
                snapshot.PurchasedStarterPacks.Add(evnt.ExternalOfferId);
            }
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, HardCurrencyPurchased evnt)
        {
            snapshot.HasMonetised = true;
            snapshot.HardCurrency += evnt.Quantity;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, AdminEnergyRewarded evnt)
        {
            AddEnergy(snapshot, evnt.Quantity, evnt.Timestamp);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, AdminHardCurrencyGranted evnt)
        {
            snapshot.HardCurrency += evnt.Quantity;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, AdminSoftCurrencyGranted evnt)
        {
            snapshot.SoftCurrency += evnt.Quantity;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, AdminXpGranted evnt)
        {
            snapshot.LevelProgress += evnt.LevelProgressReward;
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, MonthlyLoginBoardOpened evnt)
        {
            // Replaces the whole board, so collected counts and mystery indexes start empty.
            snapshot.CurrentMonthlyLoginBoard = new MonthlyLoginBoard { BoardName = evnt.BoardName, BoardLevel = evnt.BoardLevel };
        }

        /// <summary>
        /// A finished board stays current (all rewards collected) until the next one opens.
        /// </summary>
        public static void Handle(UserProfileAggregateSnapshot snapshot, MonthlyLoginBoardCompleted evnt)
        {
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, MonthlyLoginRewardCollected evnt)
        {
            MonthlyLoginBoard board = snapshot.CurrentMonthlyLoginBoard;
            // A reward collected with no open board is ignored.
            if (board == null)
            {
                return;
            }
            // The time is stamped only when the count is zero, which is also true again after
            // ClearBoard.
            if (board.CollectedRewards == 0)
            {
                board.FirstRewardCollectionTime = evnt.Timestamp;
            }
            board.CollectedRewards++;
            if (evnt.IsMysteryReward)
            {
                board.CollectedMysteryRewardsIndexes.Add(evnt.RewardIndex);
            }
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, AdminCurrentLoginBoardReset evnt)
        {
            if (snapshot.CurrentMonthlyLoginBoard != null)
            {
                ClearBoard(snapshot.CurrentMonthlyLoginBoard);
            }
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, AdminCurrentLoginBoardAdvanced evnt)
        {
            if (snapshot.CurrentMonthlyLoginBoard != null)
            {
                // Advancing moves to the next level and then clears progress, giving the same
                // empty state as a reset.
                snapshot.CurrentMonthlyLoginBoard.BoardLevel++;
                ClearBoard(snapshot.CurrentMonthlyLoginBoard);
            }
        }

        static void ClearBoard(MonthlyLoginBoard board)
        {
            board.CollectedRewards = 0;
            // default(DateTime) is DateTime.MinValue, the same value a new board starts with.
            board.FirstRewardCollectionTime = default(DateTime);
            board.CollectedMysteryRewardsIndexes.Clear();
        }

        static void ApplyRewards(UserProfileAggregateSnapshot snapshot, CaseData caseData, Rewards reward, DateTime timestamp)
        {
            if (reward == null)
            {
                return;
            }
            // Case currency goes to this case's own balance, not to the snapshot; a null reward
            // adds zero.
            caseData.CaseCurrency += reward.CaseCurrencyReward ?? 0;
            // Energy goes through AddEnergy only when a reward is present, so a reward with no
            // energy leaves EnergyLastModified, and therefore the recharge timing, unchanged.
            if (reward.EnergyReward.HasValue)
            {
                AddEnergy(snapshot, reward.EnergyReward.Value, timestamp);
            }
            snapshot.LevelProgress += reward.LevelProgressReward ?? 0f;
            snapshot.SoftCurrency += reward.SoftCurrencyReward ?? 0;
            if (reward.PotionIngredientsReward != null)
            {
                foreach (string ingredientId in reward.PotionIngredientsReward)
                {
                    AddCount(snapshot.PotionIngredients, ingredientId, 1);
                }
            }
        }

        static void BuyUpgrade(UserProfileAggregateSnapshot snapshot, string upgradeId, int cost)
        {
            // The upgrade id is stored once, but the cost is charged and added to
            // TotalSoftCurrencySpent on every call.
            if (!snapshot.Upgrades.Contains(upgradeId))
            {
                snapshot.Upgrades.Add(upgradeId);
            }
            snapshot.SoftCurrency -= cost;
            snapshot.TotalSoftCurrencySpent += cost;
        }

        static void AddEnergy(UserProfileAggregateSnapshot snapshot, int delta, DateTime timestamp)
        {
            // No clamp here: a delta of -5 on 3 energy gives -2.
            snapshot.Energy += delta;
            snapshot.EnergyLastModified = timestamp;
        }

        static void AddCount(Dictionary<string, int> counts, string id, int delta)
        {
            int count;
            // On a missing id, TryGetValue leaves count at 0, so the entry is created. Count 1
            // with delta -3 stores 0, and an unknown id with delta 2 stores 2.
            counts.TryGetValue(id, out count);
            counts[id] = Math.Max(0, count + delta);
        }

        /// <summary>
        /// The case's record, created (with its start time) by the first event of that case.
        /// </summary>
        static CaseData GetCase(UserProfileAggregateSnapshot snapshot, string caseId, DateTime timestamp)
        {
            CaseData caseData;
            if (!snapshot.Cases.TryGetValue(caseId, out caseData))
            {
                caseData = new CaseData { CaseStartTime = timestamp };
                snapshot.Cases[caseId] = caseData;
            }
            return caseData;
        }

        /// <summary>
        /// A missing element is created as InProgress, started at the event's time.
        /// </summary>
        static CaseElement GetElement(CaseData caseData, string elementId, DateTime timestamp)
        {
            CaseElement element;
            if (!caseData.CaseElementsIds.TryGetValue(elementId, out element))
            {
                element = new CaseElement { State = CaseElementState.InProgress, TimeStarted = timestamp };
                caseData.CaseElementsIds[elementId] = element;
            }
            return element;
        }

        /// <summary>
        /// Goes through GetCase, so a quest event can also be the one that creates its case.
        /// </summary>
        static BeastQuestData GetQuest(UserProfileAggregateSnapshot snapshot, string caseId, string questId, DateTime timestamp)
        {
            CaseData caseData = GetCase(snapshot, caseId, timestamp);
            BeastQuestData quest;
            if (!caseData.BeastQuests.TryGetValue(questId, out quest))
            {
                quest = new BeastQuestData { State = BeastQuestState.Incomplete };
                caseData.BeastQuests[questId] = quest;
            }
            return quest;
        }

        static int FindMessage(UserProfileAggregateSnapshot snapshot, Guid messageGuid)
        {
            // Returns -1 when no message has the GUID, which both callers test for.
            return snapshot.MailboxMessages.FindIndex(m => m.MessageGuid == messageGuid);
        }

        static void RemoveMessage(UserProfileAggregateSnapshot snapshot, Guid messageGuid)
        {
            int index = FindMessage(snapshot, messageGuid);
            if (index >= 0)
            {
                snapshot.MailboxMessages.RemoveAt(index);
            }
        }
    }
}
