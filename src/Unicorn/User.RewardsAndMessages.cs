/*
 * Turns player actions (quest completion, identity change, level-up, mailbox messages, energy
 * gifts and requests, monthly bonus collection and external offer redemption) into gateway events
 * queued through AddEvent, usually after sending a named analytics payload. Local actions build
 * and fill an event, let SetDefaultSwrveData enrich a string dictionary, send it through
 * SwrveComponent, then call AddEvent. Server-backed actions go through
 * MainController.Instance.UnicornClient with success and error callbacks, and successful responses
 * feed their Changes into ProcessEventStream. Mailbox messages are consumed one at a time through
 * a recursive chain that waits for each message's callback and stops at the first non-Ok status.
 * The monthly-login getters read _persistentSnapshot.CurrentMonthlyLoginBoard and fall back to
 * fixed defaults when it is null.
 */
using System;
using System.Collections.Generic;
using Facebook.Unity;
using Rennelor;
using Rennelor.Tools.Net;
using Newtonsoft.Json;
using Unicorn.Gateway.Api;
using Unicorn.Gateway.Api.Commands;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.Api.Events;
using Unicorn.Gateway.CompiledProtocol;
using Unicorn.Mailbox;
using Unicorn.Net;
using UnityEngine;
using Random = System.Random;
using com.adjust.sdk;

namespace Unicorn
{
    public partial class User
    {
        #region Quests

        /// <summary>
        /// Sends the beast quest analytics event first, then queues a BeastQuestCompleted event
        /// carrying the case and quest ids.
        /// </summary>
        public void AllQuestConditionsMet(CMS.Case caseDef, CMS.Quest quest)
        {
            BeastQuestCompleted e = new BeastQuestCompleted();
            e.CaseId = caseDef.Id;
            e.QuestId = quest.Id;
            {
                User user;
                user = MainController.Instance.User;
                // reward_received is the ToString of quest.Reward, so a reward of 25 is sent as
                // "25".
                var eventPayload = new Dictionary<string, string> { { "case", caseDef.Id }, { "beast_quest_feature_name", quest.Id }, { "reward_received", quest.Reward.ToString() } };
                var timeToComplete = user.GetAnalyticsString("LastSceneTimeToComplete");
                // time_to_complete reuses the "LastSceneTimeToComplete" analytics string; a null
                // or empty value is sent as "0.0" so the key is present in every payload.
                if (!string.IsNullOrEmpty(timeToComplete))
                {
                    eventPayload.Add("time_to_complete", timeToComplete);
                }
                else
                {
                    eventPayload.Add("time_to_complete", "0.0");
                }
                {
                    // SetDefaultSwrveData takes the payload by ref, so it can add the shared
                    // default fields before the named event is sent.
                    user.SetDefaultSwrveData(ref eventPayload);
                    SwrveComponent.Instance.SDK.NamedEvent("progression.beast_quest", eventPayload);
                }
            }
            AddEvent(e);
        }

        /// <summary>
        /// Queues a BeastQuestRewardAccepted event whose HardCurrencyReward is quest.Reward.
        /// </summary>
        public void AcceptQuestReward(CMS.Case caseDef, CMS.Quest quest)
        {
            BeastQuestRewardAccepted e = new BeastQuestRewardAccepted();
            e.CaseId = caseDef.Id;
            e.QuestId = quest.Id;
            e.HardCurrencyReward = quest.Reward;
            var user = MainController.Instance.User;
            if (user != null)
            {
                // Both balances are computed before AddEvent runs, from the current
                // GetHardCurrency value: with a balance of 100 and a reward of 25 the analytics
                // event reports 100 to 125.
                user.SendSwrveHardCurrencyEvent(user.GetHardCurrency(), user.GetHardCurrency() + quest.Reward, "beast_quest_reward", false, null);
            }
            AddEvent(e);
        }

        #endregion

        /// <summary>
        /// Queues an IdentityChanged event that copies the two name ids and the identity type from
        /// the given identity.
        /// </summary>
        public void ChangeIdentity(User.Identity identity)
        {
            IdentityChanged e = new IdentityChanged();
            e.FirstNameId = identity.FirstNameId;
            e.SecondNameId = identity.SecondNameId;
            e.IdentityType = identity.IdentityType;
            {
                Dictionary<string, string> eventPayload;
                eventPayload = new Dictionary<string, string>();
                if (null != eventPayload)
                {
                    eventPayload.Add("avatar_first_name", identity.FirstNameId);
                    eventPayload.Add("avatar_second_name", identity.SecondNameId);
                    // Only IdentityType.Wizard is reported as "male"; every other identity type is
                    // reported as "female".
                    if (IdentityType.Wizard == identity.IdentityType)
                    {
                        eventPayload.Add("avatar_gender", "male");
                    }
                    else
                    {
                        eventPayload.Add("avatar_gender", "female");
                    }
                    {
                        User user = MainController.Instance.User;
                        if (null != user)
                        {
                            user.SetDefaultSwrveData(ref eventPayload);
                        }
                        // The named analytics event and the Adjust event are sent only when both
                        // the Swrve component and its SDK exist; the IdentityChanged event below
                        // is queued either way.
                        if (null != SwrveComponent.Instance && null != SwrveComponent.Instance.SDK)
                        {
                            SwrveComponent.Instance.SDK.NamedEvent("ftue.avatar_customization", eventPayload);
	                        AdjustEvent adjustEvent = new AdjustEvent("ADJUST_EVENT_TOKEN");
	                        Adjust.trackEvent(adjustEvent);
                        }
                    }
                }
            }
            AddEvent(e);
        }

        public void TutorialSequenceViewed(string id)
        {
            TutorialSequenceViewed e = new TutorialSequenceViewed();
            e.Id = id;
            AddEvent(e);
        }

        /// <summary>
        /// Emits at most one UserLevelledUp event per call, covering the whole jump from the cached
        /// level to the current one.
        /// </summary>
        public void LevelUserUp()
		{
			int update = GetLevel();
			int cached = GetCachedLevel();
			// No change or a drop in level returns before any analytics or event. Example: cached
			// 4 and current 6 yields one event with PreviousLevel 4, NewLevel 6 and a single
			// energy award, not one award per level gained.
			if (update <= cached)
			{
				return;
			}
			
			// The configured per-level-up energy is clamped to the hard cap, so the award in
			// analytics and in the event is the clamped value, which can be 0.
			int energyAward = MainController.Instance.CMSData.EnergySettings.EnergyRewardedPerLevelUp;
			energyAward = CMS.EnergyUtils.ClampEnergyDeltaToHardCap(energyAward);
			
			var user = MainController.Instance.User;
			if (user != null)
			{
				{
					Dictionary<string, string> eventPayload = new Dictionary<string, string>();
					eventPayload.Add("level", GetLevel().ToString());
					// Sends the new level as a user property update, separate from the named
					// progression.level_up event that follows.
					SwrveComponent.Instance.SDK.UserUpdate(eventPayload);
				}
				{
					Dictionary<string, string> eventPayload = new Dictionary<string, string>();
					if (eventPayload != null)
					{
						user.SetDefaultSwrveData(ref eventPayload);
						if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null)
						{
							SwrveComponent.Instance.SDK.NamedEvent("progression.level_up", eventPayload);
						}
					}
				}
                // The energy analytics event is skipped when the clamped award is 0; otherwise it
                // reports CurrentEnergy before and after, e.g. 30 to 35 for an award of 5.
                if(energyAward != 0)
				{
					user.SendSwrveEnergyEvent(user.CurrentEnergy, (user.CurrentEnergy + energyAward), "level_up", false, false, null);
				}
			}
			
			// Queued whether or not the MainController user exists, so the analytics block above
			// can be skipped while the event still records the level change.
			Unicorn.Gateway.Api.Events.UserLevelledUp e = new Unicorn.Gateway.Api.Events.UserLevelledUp(); 
			e.EnergyReward = energyAward;
			e.NewLevel = update;
			e.PreviousLevel = cached;
			AddEvent(e);
		}

        /// <summary>
        /// Asks the server to collect the monthly bonus; the given onError also receives transport
        /// failures straight from the client.
        /// </summary>
        public void CollectMonthlyBonus(Action onComplete, HttpUtils.ErrorHandler onError)
        {
            DataServicesClient unicornClient = MainController.Instance.UnicornClient;
            unicornClient.MonthlyBonusCollect(
                (LoginRewardsResponse response) =>
            {
                // Only status 200 counts as success: its Changes are applied through
                // ProcessEventStream before onComplete runs.
                if(response.StatusCode == 200)
                {
                    ProcessEventStream(response.Changes);
                    if(onComplete != null)
                    {
                        onComplete();
                    }
                }
                else
                {
                    if(onError != null)
                    {
                        // Any other status code becomes an HttpError ErrorResult carrying that
                        // code, passed to onError when it is set.
                        onError(new ErrorResult { Type = ErrorResult.ErrorType.HttpError, HttpStatusCode = (System.Net.HttpStatusCode)response.StatusCode});
                    }
                }
            }, onError);
        }

		/// <summary>
		/// Runs the link only after DoAfterSynchronisation; the error handler is passed both to the
		/// synchronisation and to the link request.
		/// </summary>
		public void FacebookLink(string accessToken, Action<FacebookLinkResult> onComplete, HttpUtils.ErrorHandler onError)
		{
			DoAfterSynchronisation(() =>
				{
					DataServicesClient unicornClient = MainController.Instance.UnicornClient;
					// The token sent is AccessToken.CurrentAccessToken.TokenString, read when the
					// deferred action runs.
					unicornClient.FacebookLink(AccessToken.CurrentAccessToken.TokenString,
						onComplete,
						onError);
				}, onError);
		}
        /// <summary>
        /// Shows an in-progress game popup and sends the gift from the callback that initialises
        /// it; every outcome hides that popup and then shows either a success or an error prompt.
        /// </summary>
        public void GiftEnergyToFriend(string userId, int amount, Action<bool> onComplete)
        {
            // onComplete receives false or true only when the player confirms the prompt, not when
            // the server answers.
            Action showError = () => MainController.Instance.PopupController.Error.ShowPrompt(Localisation.Localiser.Localise("dialogue_heading_error"),
                Localisation.Localiser.Localise("energy_sending_error"),
                Localisation.Localiser.Localise("button_confirm"),
                () => onComplete(false));
            
            Action showSuccess = () => MainController.Instance.PopupController.Error.ShowPrompt(Localisation.Localiser.Localise("dialogue_heading_energy_sent"),
                Localisation.Localiser.Localise("energy_sending_success"),
                Localisation.Localiser.Localise("button_confirm"),
                () => onComplete(true));

            MainController.Instance.PopupController.Game.ShowPrompt(popupUI =>
                {
                    popupUI.Init(Localisation.Localiser.Localise("energy_sending_in_progress"),
                                    null,
                                    null,
                                    null,
                                    true);
                    MainController.Instance.UnicornClient.GiftEnergyToFriend(userId, amount,
                        (GiveEnergyResponse response) =>
                        {
                            MainController.Instance.PopupController.Game.HidePrompt();
                            switch (response.StatusCode)
                            {
                                // On success the EnergyGifted event is queued and the success
                                // prompt shown before the social.energy_gift_sent analytics event
                                // is sent.
                                case GiveEnergyResponseStatusCode.Succeeded:
                                    EnergyGifted e = new EnergyGifted();
                                    e.Amount = amount;
                                    // userId must be a GUID string here; new Guid throws a
                                    // FormatException otherwise, inside the response callback
                                    // after the server has reported success.
                                    e.RecipientGuid = new Guid(userId);
                                    AddEvent(e);
                                    showSuccess();
                                    {
                                        Dictionary<string, string> eventPayload;
                                        eventPayload = new Dictionary<string, string>();
                                        if (null != eventPayload)
                                        {
                                            eventPayload.Add("player_sent_to", userId);
                                            eventPayload.Add("amount", amount.ToString());
                                            {
                                                User user = MainController.Instance.User;
                                                if (null != user)
                                                {
                                                    user.SetDefaultSwrveData(ref eventPayload);
                                                }
                                            }
                                            if (null != SwrveComponent.Instance && null != SwrveComponent.Instance.SDK)
                                            {
                                                SwrveComponent.Instance.SDK.NamedEvent("social.energy_gift_sent", eventPayload);
                                            }
                                        }
                                    }
                                    break;
                                // The three named refusal statuses and any other status all lead
                                // to the same error prompt and onComplete(false).
                                case GiveEnergyResponseStatusCode.NoEnergyOfSpecifiedType:
                                case GiveEnergyResponseStatusCode.UserDoesNotExist:
                                case GiveEnergyResponseStatusCode.OtherPlayerAlreadyHasMaxEnergy:
                                    showError();
                                    break;
                                default:
                                    showError();
                                    break;
                            }
                        }, (ErrorResult errorResult) =>
                        {
                            // A request error also hides the progress popup and shows the error
                            // prompt, so onComplete(false) follows the player's confirmation.
                            MainController.Instance.PopupController.Game.HidePrompt();
                            showError();
                        });
                }, "UI/GenericPopup/UI_1920x1080");
        }

        /// <summary>
        /// Dispatches on the message template type. Gift, Reward, Community, DailyBonus and
        /// MonthlyBonus messages are consumed locally and report Ok before returning; Request
        /// messages first send energy back to the sender and report later from the server callback;
        /// any other type reports ErrorUnknown and queues no event.
        /// </summary>
        public void ConsumeMailboxMessage(MailboxMessage message, Action<MessageConsumptionStatus> onComplete)
        {
            // Builds and queues the MailboxMessageConsumed event with the given quantity; the
            // local branch passes the clamped reward, the Request branch passes 0.
            Action<float> consumeMessage = (float quantity) => 
                {
                    MailboxMessageConsumed e = new MailboxMessageConsumed();
                    e.Gift = message.Gift;
                    e.MessageGuid = message.MessageGuid;
                    e.RewardQuantity = quantity;
                    {
                        CMS.MailboxTemplate messageTemplate = message.GetTemplate();
                        // Received-energy analytics are sent only for Gift templates whose gift is
                        // energy; for other types this block only queues the event.
                        if (MailboxMessageType.Gift == messageTemplate.Type && null != message && null != message.Gift && GiftType.Energy == message.Gift.Type)
                        {
                            Dictionary<string, string> eventPayload = new Dictionary<string, string>();
                            
                            if (null != eventPayload)
                            {
                                eventPayload.Add("player_sent_from", message.SenderUserId);
                                // quantity is a float, so its ToString is what the payload
                                // carries, e.g. "5" for 5f.
                                eventPayload.Add("amount", quantity.ToString());
                                {
                                    User user = MainController.Instance.User;
                                    if (null != user)
                                    {
                                        user.SetDefaultSwrveData(ref eventPayload);
                                    }
                                }
                                if (null != SwrveComponent.Instance && null != SwrveComponent.Instance.SDK)
                                {
                                    SwrveComponent.Instance.SDK.NamedEvent("social.energy_gift_received", eventPayload);
                                }
                            }
                        }
                        AddEvent(e);
                    }
                };

            CMS.MailboxTemplate mailboxTemplate = message.GetTemplate();
            switch (mailboxTemplate.Type)
            {
                case (MailboxMessageType.Gift):
                case (MailboxMessageType.Reward):
                case (MailboxMessageType.Community):
                case (MailboxMessageType.DailyBonus):
                case (MailboxMessageType.MonthlyBonus):
                    {
                        // Reward stays 0 for messages without a gift. Energy gifts are truncated
                        // to int and then clamped to the hard cap, so a quantity of 12.7 becomes
                        // 12 before clamping; other gift types keep their float quantity.
                        float reward = 0f;
                        if(null != message.Gift)
                        {
                            reward = message.Gift.Quantity;
                            if(message.Gift.Type == GiftType.Energy)
                            {
                                reward = CMS.EnergyUtils.ClampEnergyDeltaToHardCap((int)reward);
                            }
                        }

                        // Records which kind of mailbox reward was taken last, for later
                        // analytics; DailyBonus and MonthlyBonus share the
                        // "daily_bonus" label.
                        switch (mailboxTemplate.Type)
                        {
                            case (MailboxMessageType.Gift):
                                {
                                    MainController.Instance.User.SetAnalyticsString("LastMailboxDescription", "gift_received");
                                }
                                break;
                            case (MailboxMessageType.Reward):
                                {
                                    MainController.Instance.User.SetAnalyticsString("LastMailboxDescription", "admin_gift");
                                }
                                break;
                            case (MailboxMessageType.Community):
                                {
                                    MainController.Instance.User.SetAnalyticsString("LastMailboxDescription", "broadcast_message");
                                }
                                break;
                            case (MailboxMessageType.DailyBonus):
                            case (MailboxMessageType.MonthlyBonus):
                                {
                                    MainController.Instance.User.SetAnalyticsString("LastMailboxDescription", "daily_bonus");
                                }
                                break;
                        }
                        
                        // Both DailyBonus and MonthlyBonus send login.daily_bonus, reporting the
                        // reward after any energy clamping.
                        if (MailboxMessageType.DailyBonus == mailboxTemplate.Type || MailboxMessageType.MonthlyBonus == mailboxTemplate.Type)
                        {
                            Dictionary<string, string> eventPayload;
                            eventPayload = new Dictionary<string, string>();
                            if (null != eventPayload)
                            {
                                eventPayload.Add("value_bonus_received", reward.ToString());
                                // The bonus type is sent only when the message carries a gift.
                                if (null != message.Gift)
                                {
                                    eventPayload.Add("bonus_type_received", message.Gift.Type.ToString());
                                }
                                {
                                    User user = MainController.Instance.User;
                                    if (null != user)
                                    {
                                        user.SetDefaultSwrveData(ref eventPayload);
                                    }
                                }
                                if (null != SwrveComponent.Instance && null != SwrveComponent.Instance.SDK)
                                {
                                    SwrveComponent.Instance.SDK.NamedEvent("login.daily_bonus", eventPayload);
                                }
                            }
                        }
                        // The consumption event is queued before onComplete reports Ok, so the
                        // caller's callback runs with the consumption already recorded.
                        consumeMessage(reward);

                        if(onComplete != null)
                        {
                            onComplete(MessageConsumptionStatus.Ok);
                        }
                    }
                    break;
                case (MailboxMessageType.Request):
                    {
                        // Request messages gift the configured EnergyGiftedToFriend amount to the
                        // sender through GiftEnergyToFriendRequest, which shows no popup of its
                        // own.
                        MainController.Instance.User.GiftEnergyToFriendRequest(message.SenderUserId, 
                            MainController.Instance.CMSData.EnergySettings.EnergyGiftedToFriend, 
                            (MessageConsumptionStatus result) =>
                            {
                                switch(result)
                                {
                                    case MessageConsumptionStatus.Ok:
                                        // The message is marked consumed (with quantity 0) only
                                        // when onComplete is set; with a null callback no
                                        // MailboxMessageConsumed event is queued.
                                        if(onComplete != null)
                                        {
                                            consumeMessage(0f);
                                            onComplete(MessageConsumptionStatus.Ok);
                                        }
                                        break;
                                    // Failures pass the status through unchanged and queue no
                                    // consumption event, leaving the message unconsumed.
                                    case MessageConsumptionStatus.ErrorConnection:
                                    case MessageConsumptionStatus.ErrorUnknown:
                                    default:
                                        if(onComplete != null)
                                        {
                                            onComplete(result);
                                        }
                                        break;
                                }
                            });
                    }
                    break;
                // Template types not listed above report ErrorUnknown without touching the
                // message.
                default:
                    {
                        if(onComplete != null)
                        {
                            onComplete(MessageConsumptionStatus.ErrorUnknown);
                        }
                    }
                    break;
            }
        }
        
        /// <summary>
        /// Consumes queued messages in order and, whether the chain ends in success or failure,
        /// hides the game popup before forwarding the final status to onComplete.
        /// </summary>
        public void ConsumeMailboxMessageQueue(Queue<MailboxMessage> messageQueue, Action<MailboxMessage> onConsumed, Action<MessageConsumptionStatus> onComplete)
        {
            // The queue must hold at least one message: the first step calls Dequeue without
            // checking, and Queue.Dequeue throws InvalidOperationException on an empty queue.
            ConsumeNextMessageInInQueue(messageQueue, onConsumed, (MessageConsumptionStatus result) =>
            {
                MainController.Instance.PopupController.Game.HidePrompt();
                if (onComplete != null)
                {
                    onComplete(result);
                }
            });
        }

        /// <summary>
        /// Dequeues one message and recurses only from that message's Ok callback, so each message
        /// finishes before the next starts. onConsumed fires once per successful message and the
        /// first failure ends the chain with that status, leaving later messages in the queue; with
        /// three messages where the second fails, onConsumed runs once and one message remains.
        /// </summary>
        private void ConsumeNextMessageInInQueue(Queue<MailboxMessage> messageQueue, Action<MailboxMessage> onConsumed, Action<MessageConsumptionStatus> onComplete)
        {
            MailboxMessage message = messageQueue.Dequeue();
            
            ConsumeMailboxMessage(message, (MessageConsumptionStatus status) => 
                {
                    switch(status)
                    {
                        case MessageConsumptionStatus.Ok:
                            {
                                if(null != onConsumed)
                                {
                                    onConsumed(message);
                                }
                            
                                if(messageQueue.Count > 0)
                                {
                                    // Local message types report Ok before ConsumeMailboxMessage
                                    // returns, so for them each step runs nested inside the
                                    // previous call and the call depth grows with the queue
                                    // length.
                                    ConsumeNextMessageInInQueue(messageQueue, onConsumed, onComplete);
                                }
                                else if(null != onComplete)
                                {
                                    onComplete(MessageConsumptionStatus.Ok);
                                }
                            }
                            break;
                        case MessageConsumptionStatus.ErrorConnection:
                        case MessageConsumptionStatus.ErrorUnknown:
                        default:
                            {
                                if(null != onComplete)
                                {
                                    onComplete(status);
                                }
                            }
                            break;
                    }

                });
        }
        
        /// <summary>
        /// Queues only a MailboxMessageDiscarded event carrying the message GUID; no server call is
        /// made and no reward is granted.
        /// </summary>
        public void DeclineMailboxMessage(MailboxMessage message)
        {
            MailboxMessageDiscarded e = new MailboxMessageDiscarded();
            e.MessageGuid = message.MessageGuid;
            AddEvent(e);
        }
        
        /// <summary>
        /// Sends energy to a friend for the mailbox Request branch and maps the server result onto
        /// MessageConsumptionStatus.
        /// </summary>
        private void GiftEnergyToFriendRequest(string userId, int amount, Action<MessageConsumptionStatus> onComplete)
        {
            MainController.Instance.UnicornClient.GiftEnergyToFriend(userId, amount,
                (GiveEnergyResponse response) =>
                {
                    // The game popup is hidden on every server response; the error callback below
                    // does not hide it, though ConsumeMailboxMessageQueue's final handler does
                    // when the call comes through the queue.
                    MainController.Instance.PopupController.Game.HidePrompt();
                    switch (response.StatusCode)
                    {
                        case GiveEnergyResponseStatusCode.Succeeded:
                            {
                                // Ok is reported before the social.energy_gift_sent analytics
                                // event is sent.
                                onComplete(MessageConsumptionStatus.Ok);
                                {                                
                                    Dictionary<string, string> eventPayload;
                                    eventPayload = new Dictionary<string, string>();
                                    if (null != eventPayload)
                                    {
                                        eventPayload.Add("player_sent_to", userId);
                                        eventPayload.Add("amount", amount.ToString());
                                        {
                                            User user = MainController.Instance.User;
                                            if (null != user)
                                            {
                                                user.SetDefaultSwrveData(ref eventPayload);
                                            }
                                        }
                                        if (null != SwrveComponent.Instance && null != SwrveComponent.Instance.SDK)
                                        {
                                            SwrveComponent.Instance.SDK.NamedEvent("social.energy_gift_sent", eventPayload);
                                        }
                                    }
                                }

                            }
                            break;
                        // The three named refusals are reported as ErrorConnection, the same
                        // status as a request error, while unlisted statuses become ErrorUnknown.
                        case GiveEnergyResponseStatusCode.NoEnergyOfSpecifiedType:
                        case GiveEnergyResponseStatusCode.UserDoesNotExist:
                        case GiveEnergyResponseStatusCode.OtherPlayerAlreadyHasMaxEnergy:
                            {
                                onComplete(MessageConsumptionStatus.ErrorConnection);
                            }
                            break;
                        default:
                            {
                                onComplete(MessageConsumptionStatus.ErrorUnknown);
                            }
                            break;
                    }
                }, (ErrorResult errorResult) =>
                {
                    onComplete(MessageConsumptionStatus.ErrorConnection);
                });
        }

        /// <summary>
        /// Follows the same popup flow as GiftEnergyToFriend but queues no gateway event;
        /// onComplete takes no result and runs after the player confirms either the success or the
        /// error prompt, so callers cannot tell the outcome from it.
        /// </summary>
        public void RequestEnergyFromFriend(string userId, Action onComplete)
        {
            Action showError = () => MainController.Instance.PopupController.Error.ShowPrompt(Localisation.Localiser.Localise("dialogue_heading_error"),
                Localisation.Localiser.Localise("energy_requesting_error"),
                Localisation.Localiser.Localise("button_confirm"),
                () => onComplete());

            Action showSuccess = () => MainController.Instance.PopupController.Error.ShowPrompt(Localisation.Localiser.Localise("dialogue_heading_energy_request_sent"),
                Localisation.Localiser.Localise("energy_requesting_success"),
                Localisation.Localiser.Localise("button_confirm"),
                () => onComplete());

            MainController.Instance.PopupController.Game.ShowPrompt((PopupUI popupUI) =>
            {
                popupUI.Init(Localisation.Localiser.Localise("energy_requesting_in_progress"),
                                null,
                                null,
                                null,
                                true);
                MainController.Instance.UnicornClient.RequestEnergyFromFriend(userId,
                    (AskForEnergyResponse response) =>
                    {
                        MainController.Instance.PopupController.Game.HidePrompt();
                        switch (response.StatusCode)
                        {
                            case EnergyRequestResponseStatusCode.Succeeded:
                                showSuccess();
                                break;
                            // The named refusal statuses and any unlisted status all share the
                            // error prompt.
                            case EnergyRequestResponseStatusCode.NoEnergyOfSpecifiedType:
                            case EnergyRequestResponseStatusCode.UserDoesNotExist:
                            case EnergyRequestResponseStatusCode.OtherPlayerAlreadyHasMaxEnergy:
                                showError();
                                break;
                            default:
                                showError();
                                break;
                        }
                    }, (ErrorResult errorResult) =>
                    {
                        // A request error hides the progress popup and shows the same error prompt
                        // as a refused request.
                        MainController.Instance.PopupController.Game.HidePrompt();
                        showError();
                    });
            }, "UI/GenericPopup/UI_1920x1080");
        }

        /// <summary>
        /// Returns Basic when there is no current monthly board; otherwise BoardLevel is cast
        /// straight to BoardType, so levels map by the enum's numeric values.
        /// </summary>
        public CMS.MonthlyBoard.BoardType GetBoardType()
        {
            var boardType = CMS.MonthlyBoard.BoardType.Basic;
            if (_persistentSnapshot.CurrentMonthlyLoginBoard != null)
            {
                boardType = (CMS.MonthlyBoard.BoardType)_persistentSnapshot.CurrentMonthlyLoginBoard.BoardLevel;
            }
            return boardType;
        }

        /// <summary>
        /// Returns 0 when there is no current monthly board.
        /// </summary>
        public int GetCollectedRewards()
        {
            int collectedRewards = 0;
            if (_persistentSnapshot.CurrentMonthlyLoginBoard != null)
            {
                collectedRewards = _persistentSnapshot.CurrentMonthlyLoginBoard.CollectedRewards;
            }
            return collectedRewards;
        }

        /// <summary>
        /// Returns DateTime.MaxValue when there is no current monthly board, which compares later
        /// than any real collection time.
        /// </summary>
        public DateTime GetFirstRewardCollectionTime()
        {
            DateTime firstRewardTime = DateTime.MaxValue;
            if (_persistentSnapshot.CurrentMonthlyLoginBoard != null)
            {
                firstRewardTime = _persistentSnapshot.CurrentMonthlyLoginBoard.FirstRewardCollectionTime;
            }
            return firstRewardTime;
        }

        /// <summary>
        /// Active only when a board exists and Config.LoginEndpointVersion is at least 3; the other
        /// getters here ignore the version and read the board whenever it exists.
        /// </summary>
        public bool IsMonthlyLoginActive()
        {
            return _persistentSnapshot.CurrentMonthlyLoginBoard != null && Config.LoginEndpointVersion >= 3;
        }

        /// <summary>
        /// Returns null when there is no current monthly board.
        /// </summary>
        public string GetBoardName()
        {
            string boardName = null;
            if (_persistentSnapshot.CurrentMonthlyLoginBoard != null)
            {
                boardName = _persistentSnapshot.CurrentMonthlyLoginBoard.BoardName;
            }
            return boardName;
        }

        /// <summary>
        /// Returns null, not an empty list, when there is no current monthly board.
        /// </summary>
        public List<int> GetCollectedMysteryRewardsIndexes()
        {
            List<int> mysteryRewards = null;
            if (_persistentSnapshot.CurrentMonthlyLoginBoard != null)
            {
                mysteryRewards = _persistentSnapshot.CurrentMonthlyLoginBoard.CollectedMysteryRewardsIndexes;
            }
            return mysteryRewards;
        }

        /// <summary>
        /// With data services enabled, waits for synchronisation, sends the receipt details and
        /// hands the response to HandleRedemptionResult; every parameter defaults to an empty
        /// string or null.
        /// </summary>
        public void RedeemExternalOfferPurchase(String receipt = "", String iosTransactionId = "", String currencyCode = "", String price = "", Action onSuccess = null, HttpUtils.ErrorHandler onError = null)
        {
            if (Config.UseDataServices)
			{
				DoAfterSynchronisation(() =>
					{
						DataServicesClient unicornClient = MainController.Instance.UnicornClient;
						unicornClient.RedeemExternalOfferPurchase(receipt, iosTransactionId, currencyCode, price, (response) =>
							{
								HandleRedemptionResult(response, onSuccess, onError);
							}, onError);
					}, onError);
			}
			else
			{
				// With data services off no server is contacted: onSuccess runs at once and no
				// changes are applied.
				if (onSuccess != null)
				{
					onSuccess();
				}
			}
		}

		/// <summary>
		/// Only Succeeded_200 applies the response's Changes and reports success. Each failure
		/// reaches onError with the response attached: 451, 452 and 453 as HttpError, anything else
		/// as UnhandledException.
		/// </summary>
		private void HandleRedemptionResult(RedeemExternalOfferPurchaseResponse response, Action onSuccess, HttpUtils.ErrorHandler onError)
		{
			switch (response.StatusCode)
			{
				case RedeemExternalOfferPurchaseStatusCode.Succeeded_200:
					{
						ProcessEventStream(response.Changes);

						if(onSuccess != null)
						{
							onSuccess();
						}
					}
					break;
				case RedeemExternalOfferPurchaseStatusCode.Failed_OutdatedGameEventStream_451:
					// On an outdated event stream, newer server events are downloaded and
					// processed first, and the 451 error is reported after that whatever the
					// SynchronisationResult; the outer onError is also passed as the download's
					// own error handler.
					DownloadAndProcessNewServerEvents((User.SynchronisationResult result) =>
					{
						if(onError != null)
						{
							onError(new ErrorResult { 
										Type = ErrorResult.ErrorType.HttpError, 
										HttpStatusCode = (System.Net.HttpStatusCode)response.StatusCode, 
										HttpResponse = response });
						}
					}, onError);
					break;
				// Duplicate and unverified receipts go straight to onError without any
				// resynchronisation.
				case RedeemExternalOfferPurchaseStatusCode.Failed_DuplicateReceipt_452:
				case RedeemExternalOfferPurchaseStatusCode.Failed_ReceiptVerificationFailed_453:
					{
						if(onError != null)
						{
							onError(new ErrorResult { 
										Type = ErrorResult.ErrorType.HttpError, 
										HttpStatusCode = (System.Net.HttpStatusCode)response.StatusCode, 
										HttpResponse = response });
						}
					}
					break;
				default:
					{
						// Any unlisted status is reported as UnhandledException rather than
						// HttpError, still carrying the status code and response.
						ErrorResult errorResult = new ErrorResult { Type = ErrorResult.ErrorType.UnhandledException, HttpStatusCode = (System.Net.HttpStatusCode)response.StatusCode, HttpResponse = response };
						if(onError != null)
						{
							onError(errorResult);
						}
					}
					break;
			}
		}

        /// <summary>
        /// Queues an EnergyGranted event whose quantity is the delta that would bring energy to its
        /// maximum plus CurrentEnergy.
        /// </summary>
        public void TutorialStoreEnergyPurchased()
        {
            // Example: a delta of 20 with CurrentEnergy 30 gives a Quantity of 50.
            int energyTopUpAmount = CMS.EnergyUtils.GetEnergyDeltaToMaximiseEnergy() + CurrentEnergy;
            Unicorn.Gateway.Api.Events.EnergyGranted e = new Unicorn.Gateway.Api.Events.EnergyGranted();
            e.Quantity = energyTopUpAmount;
            AddEvent(e);
        }
    }
}
