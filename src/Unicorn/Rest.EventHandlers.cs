/*
 * Connects gateway events to the Unity client. Each Handle overload takes the user's profile
 * snapshot and one event type, passes both to UserProfileAggregateEventHandlers.Handle to update
 * the snapshot, then tells MainController.Instance.User what changed so its state and analytics
 * follow. Where the client needs a before-and-after pair, the handler reads the snapshot value
 * before the gateway call and again after it, so that order must be kept. Events that carry
 * rewards share HandleRewardCallbacks. Mailbox gifts are split by type into an int path and a
 * float path, which read snapshot fields through small lookup helpers. Star spending and gains are
 * also sent to Swrve, and the first energy gift to Adjust.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rennelor;
using Unicorn.Gateway.Api;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.Api.Events;
using Unicorn.Gateway.Api.EventHandlers;
using UnityEngine;
using CMS;
using com.adjust.sdk;

namespace Unicorn
{
    public static class EventHandlers
    {
        public static void Handle(UserProfileAggregateSnapshot snapshot, UserInitialised evnt)
        {
            // Energy is read before the gateway handler runs, because that handler may change
            // snapshot.Energy; both the old and the new value are kept on CoreState.
            int origEnergy = snapshot.Energy;

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);

            User user = MainController.Instance.User;

            CoreState.sUserInitOldEnergy = origEnergy;
            CoreState.sUserInitEnergy = snapshot.Energy;

            // The seeded starting balances from the event are stored on the user as analytics
            // strings.
            user.SetAnalyticsString("SeededSoftCurrency", evnt.StartingSoftCurrency.ToString());
            user.SetAnalyticsString("SeededHardCurrency", evnt.StartingHardCurrency.ToString());
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, SceneStarted evnt)
        {
            // The gateway handler runs first, so snapshot.Energy read below is already the
            // post-start value.
            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);

            // Expected balance once the scene has started is the event's balance minus the energy
            // it spent, e.g. 20 - 5 = 15.
            int expectedEnergy = evnt.EnergyBalance - evnt.EnergySpent;

            if (snapshot.Energy != expectedEnergy)
            {
            }

            // Reports the change from the event's pre-spend balance to the snapshot's updated
            // energy, tagged scene_start.
            MainController.Instance.User.EnergyChanged(evnt.EnergyBalance, snapshot.Energy, "scene_start");
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, SceneCompleted evnt)
        {
            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);

            // Progress the scene should now have is the prior balance plus the reward, e.g. 1.5 +
            // 0.5 = 2.0.
            float expectedLevelProgress = evnt.StarProgressBalance + evnt.StarProgressReward;
            // Read after the gateway handler, so this is the updated progress for this case and
            // scene.
            float levelProgress = snapshot.GetStarProgress(evnt.CaseId, evnt.SceneId);
            if (levelProgress != expectedLevelProgress)
            {
            }

            // Rewards are reported only after the snapshot has been updated.
            HandleRewardCallbacks(evnt.CaseId, evnt.Reward, "scene_reward");
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CaseElementCompleted evnt)
        {
            if (!Cheats.Instance.InfiniteStars &&
                evnt.CaseCurrencySpent.HasValue &&
                snapshot.GetCaseCurrency(evnt.CaseId) < evnt.CaseCurrencySpent.Value)
            {
            }

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);

            // Rewards from the element are reported before any stars spent on it.
            HandleRewardCallbacks(evnt.CaseId, evnt.Reward, "case_element_reward");

            // INVENTORY STOCKPILE - Stars Spent
            if (evnt.CaseCurrencySpent != null && evnt.CaseCurrencySpent > 0)
            {
                // Update currency
                int expectedCurrency = evnt.CaseCurrencyBalance.Value - evnt.CaseCurrencySpent.Value;
                // expectedCurrency is the event's balance minus the stars spent, e.g. 10 - 3 = 7;
                // that computed value, not the snapshot's, is what StarTotalChanged receives
                // below.
                int caseCurrency = snapshot.GetCaseCurrency(evnt.CaseId);
                if (caseCurrency != expectedCurrency)
                {
                }

                // Removing case currency
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                if (parameters != null &&
                    evnt != null)
                {
                    // The Swrve payload holds the currency type, the source method and the amount
                    // spent as a string; the user's default fields are merged in before sending.
                    parameters.Add("currency_type", "stars");
                    parameters.Add("method", "case_element");
                    parameters.Add("stars_spent", evnt.CaseCurrencySpent.Value.ToString());

                    //Add default parameters
                    User user = MainController.Instance.User;
                    if (user != null)
                    {
                        // Passed by ref, so SetDefaultSwrveData may add to or replace the
                        // dictionary.
                        user.SetDefaultSwrveData(ref parameters);
                    }

                    // Swrve reporting is skipped when the component or its SDK is not present; the
                    // star total update below still runs.
                    if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null)
                    {
                        SwrveComponent.Instance.SDK.NamedEvent("sink.stars_spent", parameters);
                        // Stars spent are also logged as a Swrve purchase of the item case_element
                        // with quantity 1.
                        SwrveComponent.Instance.SDK.Purchase("case_element", "Stars", evnt.CaseCurrencySpent.Value, 1);
                    }
                }

                MainController.Instance.User.StarTotalChanged(evnt.CaseId, expectedCurrency);
            }
        }


        public static void Handle(UserProfileAggregateSnapshot snapshot, MinigameCompleted evnt)
        {
            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);

            HandleRewardCallbacks(evnt.CaseId, evnt.Reward, "mini_game_reward");
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, PotionBrewed evnt)
        {
            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, InSceneBonusItemFound evnt)
        {
            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);

            HandleRewardCallbacks(evnt.CaseId, evnt.Reward, "scene_bonus_item");
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, PartnerActivated evnt)
        {
            if (snapshot.PartnerCooldowns != null && snapshot.PartnerCooldowns.ContainsKey(evnt.PartnerId) && snapshot.PartnerCooldowns[evnt.PartnerId] > DateTime.UtcNow)
            {
            }

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, UpgradePurchased evnt)
        {
            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, BeastQuestStarted evnt)
        {
            if (snapshot.Cases != null && !snapshot.Cases.ContainsKey(evnt.CaseId))
            {
            }

            CaseData caseData = snapshot.Cases[evnt.CaseId];
            if (caseData.BeastQuests != null && caseData.BeastQuests.ContainsKey(evnt.QuestId))
            {
            }

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, BeastQuestConditionMet evnt)
        {
            ValidateBeastQuest(snapshot, evnt.CaseId, evnt.QuestId, BeastQuestState.Incomplete);

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, BeastQuestReset evnt)
        {
            ValidateBeastQuest(snapshot, evnt.CaseId, evnt.QuestId, BeastQuestState.Incomplete);

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, BeastQuestCompleted evnt)
        {
            ValidateBeastQuest(snapshot, evnt.CaseId, evnt.QuestId, BeastQuestState.Incomplete);

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, BeastQuestRewardAccepted evnt)
        {
            ValidateBeastQuest(snapshot, evnt.CaseId, evnt.QuestId, BeastQuestState.Complete);

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        static void ValidateBeastQuest(UserProfileAggregateSnapshot snapshot, string caseId, string questId, BeastQuestState state)
        {
            if (snapshot.Cases != null && !snapshot.Cases.ContainsKey(caseId))
            {
            }

            CaseData caseData = snapshot.Cases[caseId];
            if (caseData.BeastQuests == null || !caseData.BeastQuests.ContainsKey(questId))
            {
                return;
            }

            BeastQuestData questData = caseData.BeastQuests[questId];
            if (questData.State != state)
            {
            }
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CheatEnergyChanged evnt)
        {
            if (snapshot.Energy != evnt.EnergyBalance)
            {
            }

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CheatLevelProgressChanged evnt)
        {
            if (snapshot.LevelProgress != evnt.LevelProgressBalance)
            {
            }

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CheatHardCurrencyChanged evnt)
        {
            if (snapshot.HardCurrency != evnt.HardCurrencyBalance)
            {
            }

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CheatPotionCountChanged evnt)
        {
            if (!snapshot.Potions.ContainsKey(evnt.PotionId))
            {
            }

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CheatPotionIngredientCountChanged evnt)
        {
            if (!snapshot.PotionIngredients.ContainsKey(evnt.PotionIngredientId))
            {
            }

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, CheatSoftCurrencyChanged evnt)
        {
            if (snapshot.SoftCurrency != evnt.SoftCurrencyBalance)
            {
            }

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        /// <summary>
        /// Reports each part of a reward to the user. The balances on Rewards are the values before
        /// the reward, so each new value is balance plus reward. A null reward does nothing.
        /// swrveDescription labels the stars, energy and soft currency reports, while level
        /// progress carries no label.
        /// </summary>
        static void HandleRewardCallbacks(string caseId, Rewards reward, string swrveDescription)
        {
            if (reward != null)
            {
                // INVENTORY STOCKPILE - Stars Acquired
                if (reward.CaseCurrencyReward != null && reward.CaseCurrencyReward > 0)
                {
                    // For example, a balance of 4 and a reward of 2 give a star total of 6.
                    var preCurrency = reward.CaseCurrencyBalance;
                    var postCurrency = preCurrency + reward.CaseCurrencyReward.Value;
                    // Stars are handled only when the reward is positive; a zero or null star
                    // reward also skips the star analytics.
                    MainController.Instance.User.StarTotalChanged(caseId, postCurrency);
                    
                    // Acquiring case currency
                    Dictionary<string, string> parameters = new Dictionary<string, string>();
                    if (parameters != null && reward != null)
                    {
                        parameters.Add("currency_type", "stars");
                        parameters.Add("method", swrveDescription);
                        parameters.Add("stars_acquired", reward.CaseCurrencyReward.Value.ToString());

                        //Add default parameters
                        User user = MainController.Instance.User;
                        if (user != null)
                        {
                            user.SetDefaultSwrveData(ref parameters);
                        }

                        if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null)
                        {
                            // Acquired stars go to Swrve both as a named event and as currency
                            // given.
                            SwrveComponent.Instance.SDK.NamedEvent("inv.stars_acquired", parameters);
                            SwrveComponent.Instance.SDK.CurrencyGiven("Stars", reward.CaseCurrencyReward.Value);
                        }
                    }
                }

                // Energy, level progress and soft currency are reported whenever their reward is
                // non-null, including a reward of zero.
                if (reward.EnergyReward != null)
                {
                    // For example, a balance of 12 and a reward of 3 are reported as a change from
                    // 12 to 15.
                    int initialEnergy = reward.EnergyBalance;
                    int energy = initialEnergy + reward.EnergyReward.Value;
                    MainController.Instance.User.EnergyChanged(initialEnergy, energy, swrveDescription);
                }

                if (reward.LevelProgressReward != null)
                {
                    // Level progress is a float, and its change is reported without a method
                    // label.
                    float initialLevelProgress = reward.LevelProgressBalance;
                    float levelProgress = initialLevelProgress + reward.LevelProgressReward.Value;
                    MainController.Instance.User.LevelProgressChanged(initialLevelProgress, levelProgress);
                }
                
                if (reward.SoftCurrencyReward != null)
                {
                    int preSoftCurrency = reward.SoftCurrencyBalance;
                    int postSoftCurrency = preSoftCurrency + reward.SoftCurrencyReward.Value;
                    // The final false is passed through to SoftCurrencyChanged, while the store
                    // grant below passes true.
                    MainController.Instance.User.SoftCurrencyChanged(preSoftCurrency, postSoftCurrency, swrveDescription, false);
                }
            }
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, EnergyGifted evnt)
        {
            // Energy is read before the gateway handler so the drop caused by sending the gift can
            // be reported as gift_sent.
            int energyBeforeGift = snapshot.Energy;
            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
            MainController.Instance.User.EnergyChanged(energyBeforeGift, snapshot.Energy, "gift_sent");

            User user = MainController.Instance.User;

            // The first gift goes to Adjust once per user: the flag is set after tracking, so
            // later gifts skip this block.
            if (!user.GetAnalyticsFlag(User.Analytics.Flag.FirstEnergyGift) && snapshot != null)
            {
                AdjustEvent adjustEvent = new AdjustEvent("ADJUST_EVENT_TOKEN_FIRST_ENERGY_GIFT");
                // energy_sent is the energy before minus the energy after, e.g. 30 - 25 = 5.
                adjustEvent.addCallbackParameter("energy_sent", (energyBeforeGift - snapshot.Energy).ToString());
                Adjust.trackEvent(adjustEvent);
                user.SetAnalyticsFlag(User.Analytics.Flag.FirstEnergyGift, true);
            }
        }

        /// <summary>
        /// Messages without a gift only update the snapshot. A gift is routed by its type:
        /// LevelProgress goes to the float path and the count-based types go to the int path. Any
        /// other type throws before the snapshot is touched.
        /// </summary>
        public static void Handle(UserProfileAggregateSnapshot snapshot, MailboxMessageConsumed evnt)
        {
            if (evnt.Gift == null)
            {
                UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
            }
            else
            {
                switch (evnt.Gift.Type)
                {
                    case GiftType.LevelProgress:
                        HandleFloatGiftMessageConsumed(snapshot, evnt);
                        break;
                    case GiftType.Energy:
                    case GiftType.HardCurrency:
                    case GiftType.SoftCurrency:
                    case GiftType.PotionIngredient:
                    case GiftType.Potion:
                        HandleIntGiftMessageConsumed(snapshot, evnt);
                        break;
                    default:
                        throw new Exception("Unhandled gift type!");
                }
            }
        }

        /// <summary>
        /// Uses the same read, apply, read pattern as the int path, but with float values. Only
        /// LevelProgress is mapped here, so any other type would throw after the snapshot has
        /// already been updated.
        /// </summary>
        static void HandleFloatGiftMessageConsumed(UserProfileAggregateSnapshot snapshot, MailboxMessageConsumed evnt)
        {
            float preValue = 0;
            if (evnt.Gift != null)
            {
                preValue = GetFloatGiftValue(snapshot, evnt.Gift);
            }

            // apply values from the gateway
            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);

            // do any Unity-specific things
            if (evnt.Gift != null)
            {
                float postValue = GetFloatGiftValue(snapshot, evnt.Gift);

                MainController.Instance.GetUserStatUI();
                switch (evnt.Gift.Type)
                {
                    case GiftType.LevelProgress:
                        MainController.Instance.User.LevelProgressChanged(preValue, postValue);
                        break;
                    default:
                        throw new Exception("Unhandled gift type!");
                }
            }
        }

        /// <summary>
        /// Returns 0 for any type that has no float field.
        /// </summary>
        static float GetFloatGiftValue(UserProfileAggregateSnapshot snapshot, Gift gift)
        {
            switch (gift.Type)
            {
                case GiftType.LevelProgress:
                    return snapshot.LevelProgress;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Captures the gift's value before and after the gateway handler and reports that pair, so
        /// the gateway call must stay between the two reads.
        /// </summary>
        static void HandleIntGiftMessageConsumed(UserProfileAggregateSnapshot snapshot, MailboxMessageConsumed evnt)
        {
            int preValue = 0;
            if (evnt.Gift != null)
            {
                preValue = GetIntGiftValue(snapshot, evnt.Gift);
            }

            // apply values from the gateway
            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);

            // do any Unity-specific things
            if (evnt.Gift != null)
            {
                int postValue = GetIntGiftValue(snapshot, evnt.Gift);

                MainController.Instance.GetUserStatUI();

                // Analytics - use the last mailbox description if applicable
                string method = MainController.Instance.User.GetAnalyticsString("LastMailboxDescription");
                // The stored LastMailboxDescription becomes the analytics method; when it is null
                // or empty, the label falls back to gift_received.
                if (string.IsNullOrEmpty(method))
                {
                    method = "gift_received";
                }

                switch (evnt.Gift.Type)
                {
                    case GiftType.Energy:
                        MainController.Instance.User.EnergyChanged(preValue, postValue, method);
                        break;
                    case GiftType.HardCurrency:
                        MainController.Instance.User.HardCurrencyChanged(preValue, postValue, method, false);
                        break;
                    case GiftType.SoftCurrency:
                        MainController.Instance.User.SoftCurrencyChanged(preValue, postValue, method, false);
                        break;
                    case GiftType.Potion:
                        // Potions and ingredients are reported as the number added, e.g. 5 after
                        // minus 3 before gives 2.
                        int numPotions = postValue - preValue;
                        MainController.Instance.User.SendPotionAddedEvent(evnt.Gift.Id, numPotions, method, true);
                        break;
                    case GiftType.PotionIngredient:
                        int numPotionIngredients = postValue - preValue;
                        MainController.Instance.User.SendPotionIngredientAddedEvent(evnt.Gift.Id, numPotionIngredients, method);
                        break;
                    // A type without a case here gets no report.
                    case GiftType.None:
                        break;
                }
            }
        }

        /// <summary>
        /// Maps a gift type to the snapshot value it changes. Potions and ingredients are looked up
        /// by the gift's Id and read 0 when absent; other types read 0.
        /// </summary>
        static int GetIntGiftValue(UserProfileAggregateSnapshot snapshot, Gift gift)
        {
            switch (gift.Type)
            {
                case GiftType.Energy:
                    return snapshot.Energy;
                case GiftType.HardCurrency:
                    return snapshot.HardCurrency;
                case GiftType.SoftCurrency:
                    return snapshot.SoftCurrency;
                case GiftType.PotionIngredient:
                    return snapshot.GetNumPotionIngredients(gift.Id);
                case GiftType.Potion:
                    return snapshot.GetNumPotions(gift.Id);
                default:
                    return 0;
            }
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, MailboxMessageReceived evnt)
        {
            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, GamefuelVersionChanged evnt)
        {
            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);
        }

        public static void Handle(UserProfileAggregateSnapshot snapshot, SoftCurrencyGranted evnt)
        {
            // Soft currency is read before and after the grant, and the pair is reported with the
            // method store and true as the final argument.
            int preGrantValue = snapshot.SoftCurrency;

            UserProfileAggregateEventHandlers.Handle(snapshot, evnt);

            int postGrantValue = snapshot.SoftCurrency;
            MainController.Instance.User.SoftCurrencyChanged(preGrantValue, postGrantValue, "store", true);
        }
    }
}
