/*
 * Turns gameplay and economy changes into analytics named events and user-property updates sent
 * through the SDK held by SwrveComponent. It also records domain events into an uncommitted list
 * and applies them to the persistent snapshot. The change notifiers raise their matching C# event
 * first, then forward to the analytics senders only when the value actually moved. Local domain
 * events enter through AddEvent, which may queue an EnergyRecharged event ahead of them and then
 * calls ProcessEvent. ProcessEvent dispatches on the event's runtime type to the table built by
 * RegisterEventTypeHandlers, so that table must exist before any event is processed. Server-sent
 * streams are replayed through ProcessEventStream, which also records the server stream version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CMS;
using CaseElement = CMS.CaseElement;
using Rennelor;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.Api.EventHandlers;
using Unicorn.Gateway.Api.Events;
using Unicorn.Gateway.Api.Events.Admin;
using Unicorn.Gateway.Api.Events.Server;
using UnityEngine;

namespace Unicorn
{

    public partial class User
    {
        /// <summary>
        /// Works on MainController.Instance.User rather than this instance; if that user is null,
        /// nothing is sent at all. The reported balance depends on alreadyAddedToTotal: with a
        /// stored count of 3 and quantity 2, true reports "3" and false reports "5".
        /// </summary>
        public void SendPotionAddedEvent(string potionId, int quantity, string swrveDescription, bool alreadyAddedToTotal)
        {
            var user = MainController.Instance.User;
            if (user != null)
            {
                var attributes = new Dictionary<string, string>();

                if (attributes != null)
                {
                    attributes.Add("currency_type", "potion");
                    attributes.Add("potion_acquired", potionId);
                    attributes.Add("quantity", quantity.ToString());
                    attributes.Add("method", swrveDescription);
                    // The dictionary is passed by ref, so the shared default fields are merged
                    // into the event-specific keys already added, and the method may also swap the
                    // instance.
                    user.SetDefaultSwrveData(ref attributes);

                    if (SwrveComponent.Instance != null
                        && SwrveComponent.Instance.SDK != null)
                    {
                        SwrveComponent.Instance.SDK.NamedEvent("inv.potion_acquired", attributes);
                    }
                }

                var userUpdates = new Dictionary<string, string>();

                if (userUpdates != null)
                {
                    var potionData = MainController.Instance.CMSData.PotionData;
                    var potions = CMS.PotionDataUtils.GetUserPotions(user, potionData);

                    // Only the entry whose Id equals potionId writes a balance. If no potion
                    // matches, UserUpdate is still called with an empty dictionary.
                    foreach (KeyValuePair<CMS.Potion, int> item in potions)
                    {
                        // Find the potion type in the array and grab the current balance
                        if (item.Key.Id == potionId)
                        {
                            if (alreadyAddedToTotal)
                            {
                                userUpdates.Add("monetization." + item.Key.Id + "_balance", item.Value.ToString());
                            }
                            else
                            {
                                userUpdates.Add("monetization." + item.Key.Id + "_balance", (item.Value + quantity).ToString());
                            }
                        }
                    }

                    SwrveComponent.Instance.SDK.UserUpdate(userUpdates);
                }
            }
        }

        /// <summary>
        /// Unlike the potion version, this acts on this instance and does not check whether a user
        /// is current.
        /// </summary>
        public void SendPotionIngredientAddedEvent(string potionIngredientId, int quantity, string swrveDescription)
        {                                   
            var attributes = new Dictionary<string, string>();

            if (attributes != null)
            {
                attributes.Add("currency_type", "potion_ingredient");
                attributes.Add("potion_ingredient", potionIngredientId);
                attributes.Add("quantity", quantity.ToString());
                attributes.Add("method", swrveDescription);
                SetDefaultSwrveData(ref attributes);

                if (SwrveComponent.Instance != null
                    && SwrveComponent.Instance.SDK != null)
                {
                    SwrveComponent.Instance.SDK.NamedEvent("inv.potion_ingredient_acquired", attributes);
                }
            }


            // Records the grant as a currency gain keyed by the ingredient id, separately from the
            // named event above.
            SwrveComponent.Instance.SDK.CurrencyGiven(potionIngredientId, quantity);


            var userUpdates = new Dictionary<string, string>();

            if (userUpdates != null)
            {
                 // The balance property is set to the granted quantity itself, not to a total read
                 // back from the inventory.
                 userUpdates.Add("monetization." + potionIngredientId + "_balance", quantity.ToString());
                 SwrveComponent.Instance.SDK.UserUpdate(userUpdates);
            }
        }

        /// <summary>
        /// Reports spending in three forms: a named sink event, an SDK purchase record, and a
        /// user-property balance for the ingredient.
        /// </summary>
        public void SendPotionIngredientSpentEvent(string potionIngredientId, int quantity, string swrveDescription)
        {
            var attributes = new Dictionary<string, string>();

            if (attributes != null)
            {
                attributes.Add("currency_type", "potion_ingredient");
                attributes.Add("potion_ingredient", potionIngredientId);
                attributes.Add("potion_ingredient_spent", quantity.ToString());
                attributes.Add("method", swrveDescription);
                SetDefaultSwrveData(ref attributes);

                if (SwrveComponent.Instance != null
                    && SwrveComponent.Instance.SDK != null)
                {
                    SwrveComponent.Instance.SDK.NamedEvent("sink.potion_ingredient_spent", attributes);
                }
            }

            // Passes the description as the item, the ingredient id as the currency, and a fixed 1
            // followed by the spent quantity.
            SwrveComponent.Instance.SDK.Purchase(swrveDescription, potionIngredientId, 1, quantity);


            var userUpdates = new Dictionary<string, string>();

            if (userUpdates != null)
            {

                // The balance update is sent only if potionIngredientId appears among the known
                // ingredients; otherwise nothing follows the purchase record.
                var potionIngredients = BuildKnownPotionIngredients();

                for (int ingredientIndex = 0; ingredientIndex < potionIngredients.Length; ++ingredientIndex)
                {
                    if (potionIngredients[ingredientIndex].Id == potionIngredientId)
                    {
                        // Subtracts from the current count, so this assumes the inventory has not
                        // yet been reduced. For example, owning 10 and spending 4 reports "6".
                        int newValue = GetNumPotionIngredients(potionIngredients[ingredientIndex]) - quantity;
                        userUpdates.Add("monetization." + potionIngredientId + "_balance", newValue.ToString());
                        SwrveComponent.Instance.SDK.UserUpdate(userUpdates);
                    }
                }
            }
        }
        
        public void SendSwrveDeclineEnergyRefill(string sceneId)
        {
            var attributes = new Dictionary<string, string>();

            if (attributes != null)
            {
                // The case and act keys are added only while a case is active; the scene key is
                // always sent.
                Case currentCase = MainController.Instance.CaseManager.GetCurrentCase();
                
                if (currentCase != null)
                {
                    attributes.Add("case", currentCase.Id);
                    byte actNumber = SwrveGetActNumber(currentCase);

                    // byte plus int yields an int, so act 0 is sent as "1", and even 255 becomes
                    // "256" rather than wrapping.
                    attributes.Add("act", (actNumber + 1).ToString()); // The 0th act is considered "act 1" for end user purposes
                }

                attributes.Add("scene", sceneId);
                SetDefaultSwrveData(ref attributes);

                if (SwrveComponent.Instance != null
                    && SwrveComponent.Instance.SDK != null)
                {
                    SwrveComponent.Instance.SDK.NamedEvent("iam.decline_energy_refill", attributes);
                }
            }
        }

        /// <summary>
        /// Builds the same case and act context as the energy-refill decline event, then adds the
        /// element and its remaining time as a decimal string.
        /// </summary>
        public void SendSwrveExitConsultationInProgress(string elementId, int remainingTime)
        {
            var attributes = new Dictionary<string, string>();

            if (attributes != null)
            {
                Case currentCase = MainController.Instance.CaseManager.GetCurrentCase();
                
                if (currentCase != null)
                {
                    attributes.Add("case", currentCase.Id);
                    byte actNumber = SwrveGetActNumber(currentCase);

                    attributes.Add("act", (actNumber + 1).ToString()); // The 0th act is considered "act 1" for end user purposes
                }

                attributes.Add("element", elementId);
                attributes.Add("time_remaining", remainingTime.ToString());
                SetDefaultSwrveData(ref attributes);

                if (SwrveComponent.Instance != null
                    && SwrveComponent.Instance.SDK != null)
                {
                    SwrveComponent.Instance.SDK.NamedEvent("iam.exit_consultation_in_progress", attributes);
                }
            }
        }

        #region PerformanceEvents

        /// <summary>
        /// add menu flow data to be sent to the server
        /// </summary>
        /// <param name="menuID">Id of the screen that was opened</param>
        public void MenuFlowEvent( string menuID )
        {
            // GUIScreenChanged has a no-op handler, so this event changes nothing in the snapshot.
            // It still advances the stream version, is queued for the server, and can trigger the
            // recharge catch-up in AddEvent.
            var performanceEvent = new GUIScreenChanged { ScreenId = menuID };

            AddEvent(performanceEvent);
        }

        /// <summary>
        /// add performance test data to be sent to the server
        /// </summary>
        /// <param name="averageFPS">Average frames per second</param>
        /// <param name="averageMem">Average memory use</param>
        /// <param name="time">Duration of the sample</param>
        public void PerformanceEvent(float averageFPS, float averageMem, float time)
        {
            // Like the menu event, this is registered with a no-op handler and exists only to be
            // queued and sent.
            var performanceEvent = new PerformanceData { AverageFPS = averageFPS, AverageMem = averageMem, Time = time };

            AddEvent(performanceEvent);
        }
        #endregion

        /// <summary>
        /// Returns the stored "Bucket" value, with 0 when the key is absent. The branch writes 0
        /// whenever the read gives 0, so afterwards the key always exists, but the returned value
        /// is the same either way.
        /// </summary>
        public int GetSavedBucket()
        {
            if (PlayerPrefs.GetInt("Bucket", 0) == 0)
            {
                PlayerPrefs.SetInt("Bucket", 0);
            }

            return PlayerPrefs.GetInt("Bucket");
        }

        public void SetSavedBucket(int bucket)
        {
            PlayerPrefs.SetInt("Bucket", bucket);
        }

        /// <summary>
        /// Listeners are told of every call, even when nothing changed. Analytics fires only for a
        /// nonzero delta, through MainController's current user, with no purchase modal and a null
        /// final argument.
        /// </summary>
        public void EnergyChanged(int oldValue, int newValue, string swrveDescription)
        {
            if (OnEnergyChange != null)
            {
                OnEnergyChange.Invoke(oldValue, newValue);
            }

            var deltaEnergy = newValue - oldValue;

            if (deltaEnergy != 0)
            {
                var user = MainController.Instance.User;

                if (user != null)
                {
                    bool hasPurchaseModal = false;
                    user.SendSwrveEnergyEvent(oldValue, newValue, swrveDescription, false, hasPurchaseModal, null);
                }
            }
        }

        /// <summary>
        /// Listeners receive the total argument, but the analytics stars_balance is read back
        /// through GetStarsForCase(caseId) instead.
        /// </summary>
        public void StarTotalChanged(string caseId, int total)
        {
            if (OnStarTotalChange != null)
            {
                OnStarTotalChange.Invoke(caseId, total);
            }

            if (SwrveComponent.Instance.SDK != null)
            {
                var userUpdates = new Dictionary<string, string>();

                userUpdates.Add("monetization.stars_balance", GetStarsForCase(caseId).ToString());
                SwrveComponent.Instance.SDK.UserUpdate(userUpdates);
            }
        }

        public void LevelProgressChanged(float oldValue, float newValue)
        {
            if (OnLevelProgressChange != null)
            {
                OnLevelProgressChange.Invoke(oldValue, newValue);
            }
        }

        /// <summary>
        /// Analytics needs both a nonzero delta and a non-null description, so callers can pass
        /// null to suppress the analytics event while still notifying listeners.
        /// </summary>
        public void SoftCurrencyChanged(int oldValue, int newValue, string swrveDescription, bool isRealMoneyPurchase)
        {
            if (OnSoftCurrencyChange != null)
            {
                OnSoftCurrencyChange.Invoke(oldValue, newValue);
            }

            var deltaCurrency = newValue - oldValue;

            if (deltaCurrency != 0 && swrveDescription != null)
            {
                SendSwrveSoftCurrencyEvent(oldValue, newValue, swrveDescription, isRealMoneyPurchase, null);
            }
        }

        /// <summary>
        /// Unlike the soft-currency path, only a nonzero delta is required here; a null description
        /// is passed through unchanged.
        /// </summary>
        public void HardCurrencyChanged(int oldValue, int newValue, string swrveDescription, bool isRealMoneyPurchase)
        {
            if (OnHardCurrencyChange != null)
            {
                OnHardCurrencyChange.Invoke(oldValue, newValue);
            }

            var deltaCurrency = newValue - oldValue;

            if (deltaCurrency != 0)
            {
                SendSwrveHardCurrencyEvent(oldValue, newValue, swrveDescription, isRealMoneyPurchase, null);
            }
        }

        /// <summary>
        /// Rebuilds the dispatch table from scratch. Any type left out here is ignored by
        /// ProcessEvent: it still advances the stream version but changes no snapshot state. If a
        /// type is registered twice, the later registration wins because Register uses the indexer.
        /// </summary>
        private void RegisterEventTypeHandlers()
        {
            _eventHandlers = new Dictionary<Type, DomainEventHandler>();

            // All of the user event types MUST be registered here against either
            // a custom method or a handler in the gateway.
            Register<UserInitialised>(EventHandlers.Handle);
            Register<SceneStarted>(EventHandlers.Handle);
            Register<SceneCompleted>(EventHandlers.Handle);
            Register<CaseElementStarted>(UserProfileAggregateEventHandlers.Handle);
            Register<CaseElementCompleted>(EventHandlers.Handle);
            Register<PotionsConsumed>(UserProfileAggregateEventHandlers.Handle);
            Register<MinigameCompleted>(EventHandlers.Handle);
            Register<PotionBrewed>(EventHandlers.Handle);
            Register<InSceneBonusItemFound>(EventHandlers.Handle);
            Register<PartnerActivated>(EventHandlers.Handle);
            // OBSOLETE
            Register<UpgradePurchased>(EventHandlers.Handle);
            Register<UpgradePurchasedV2>(UserProfileAggregateEventHandlers.Handle);
            Register<BeastQuestStarted>(EventHandlers.Handle);
            Register<BeastQuestConditionMet>(EventHandlers.Handle);
            Register<BeastQuestReset>(EventHandlers.Handle);
            Register<BeastQuestCompleted>(EventHandlers.Handle);
            Register<BeastQuestRewardAccepted>(EventHandlers.Handle);
            Register<IdentityChanged>(UserProfileAggregateEventHandlers.Handle);
            Register<TutorialSequenceViewed>(UserProfileAggregateEventHandlers.Handle);
            Register<CaseElementSkipped>(UserProfileAggregateEventHandlers.Handle);
            Register<CaseElementReset>(UserProfileAggregateEventHandlers.Handle);
            Register<EnergyGifted>(EventHandlers.Handle);
            Register<EnergyRecharged>(UserProfileAggregateEventHandlers.Handle);
            Register<MailboxMessageConsumed>(EventHandlers.Handle);
            Register<MailboxMessageDiscarded>(UserProfileAggregateEventHandlers.Handle);
            Register<MailboxMessageReceived>(EventHandlers.Handle);
            Register<GamefuelVersionChanged>(EventHandlers.Handle);
            Register<AnalyticsSetFlag>(UserProfileAggregateEventHandlers.Handle);
            Register<AnalyticsSetString>(UserProfileAggregateEventHandlers.Handle);
            Register<InGameStoreOfferPurchased>(UserProfileAggregateEventHandlers.Handle);
            Register<PotionGranted>(UserProfileAggregateEventHandlers.Handle);
            Register<PotionIngredientGranted>(UserProfileAggregateEventHandlers.Handle);
            Register<SoftCurrencyGranted>(EventHandlers.Handle);
            Register<EnergyGranted>(UserProfileAggregateEventHandlers.Handle);
            Register<UserLevelledUp>(UserProfileAggregateEventHandlers.Handle);
            Register<HardCurrencyPurchased>(UserProfileAggregateEventHandlers.Handle);
            Register<AdminEnergyRewarded>(UserProfileAggregateEventHandlers.Handle);
            Register<AdminHardCurrencyGranted>(UserProfileAggregateEventHandlers.Handle);
            Register<AdminSoftCurrencyGranted>(UserProfileAggregateEventHandlers.Handle);
            Register<AdminXpGranted>(UserProfileAggregateEventHandlers.Handle);

            Register<GatewayVersionUpdated>(UserProfileAggregateEventHandlers.Handle);
            Register<ExternalOfferPurchased>(UserProfileAggregateEventHandlers.Handle);
            Register<CheatEnergyChanged>(EventHandlers.Handle);
            Register<CheatLevelProgressChanged>(EventHandlers.Handle);
            Register<CheatHardCurrencyChanged>(EventHandlers.Handle);
            Register<CheatPotionCountChanged>(EventHandlers.Handle);
            Register<CheatPotionIngredientCountChanged>(EventHandlers.Handle);
            Register<CheatSoftCurrencyChanged>(EventHandlers.Handle);
            // These empty handlers mark events that are recorded and counted but have no effect on
            // the snapshot.
            Register<TutorialSequenceStarted>((snapshot, e) => { });
            Register<HiddenObjectSceneStarted>((snapshot, e) => { });
            Register<GUIScreenChanged>((snapshot, e) => { });
            Register<PerformanceData>((snapshot, e) => { });
            Register<TimeCheatingDetected>((snapshot, e) => { });
            Register<UserLoggedIn>((snapshot, e) => { });

            // Monthly login boards
            Register<MonthlyLoginBoardOpened>(UserProfileAggregateEventHandlers.Handle);
            Register<MonthlyLoginBoardCompleted>(UserProfileAggregateEventHandlers.Handle);
            Register<MonthlyLoginRewardCollected>(UserProfileAggregateEventHandlers.Handle);
            Register<AdminCurrentLoginBoardReset>(UserProfileAggregateEventHandlers.Handle);
            Register<AdminCurrentLoginBoardAdvanced>(UserProfileAggregateEventHandlers.Handle);
        }

        /// <summary>
        /// Wraps a strongly typed handler in the untyped DomainEventHandler stored in the table.
        /// The cast cannot fail from ProcessEvent, because lookup uses the exact runtime type, so a
        /// subclass of a registered type finds no handler.
        /// </summary>
        void Register<TEvent>(Action<UserProfileAggregateSnapshot, TEvent> handler) where TEvent : DomainEvent
        {
            _eventHandlers[typeof(TEvent)] = (snapshot, domainEvent) =>
            {
                var evt = (TEvent)domainEvent;
                handler(snapshot, evt);
            };
        }

        /// <summary>
        /// A fresh Guid per call gives unrelated events distinct activity ids. The overload below
        /// lets callers group several events under one id.
        /// </summary>
        Guid AddEvent(DomainEvent domainEvent)
        {
            var activityId = Guid.NewGuid(); 

            return AddEvent(domainEvent, activityId);
        }

        Guid AddEvent(DomainEvent domainEvent, Guid activityId)
        {
            if (_uncommitedEvents == null)
            {
                _uncommitedEvents = new List<DomainEvent>();
            }

            // Before we add new events we must add an event that reflects any outstanding recharged energy
            if (IsInitialised)
            {
                // The recharge is capped at the room left below MaximumEnergy. For example, with 7
                // points recharged, a maximum of 20 and a stored 15, the delta is min(7, 5) = 5;
                // at full energy it is 0 and no event is added.
                var energyDelta = Mathf.Min(CalculateEnergyRechargedSinceLastModification(), MaximumEnergy - _persistentSnapshot.Energy);

                if (energyDelta > 0)
                {
                    // This event shares the caller's activity id and is queued and processed
                    // before the triggering event, so that event's handler sees the caught-up
                    // energy.
                    var energyFilledEvent = new EnergyRecharged { EnergyDelta = energyDelta, Timestamp = DateTime.UtcNow, ActivityId = activityId };
                    _uncommitedEvents.Add(energyFilledEvent);
                    ProcessEvent(energyFilledEvent);
                }
            }

            // We also need to add the actual event itself
            domainEvent.Timestamp = DateTime.UtcNow;
            domainEvent.ActivityId = activityId;
            _uncommitedEvents.Add(domainEvent);
            ProcessEvent(domainEvent);

            return domainEvent.ActivityId;
        }

        void ProcessEvent(DomainEvent domainEvent)
        {
            // Every processed event bumps the version, whether it was created locally or replayed
            // from the server. Stream.Timestamp takes the event's own timestamp, so replayed
            // events keep their recorded time.
            _persistentSnapshot.Stream.Version++;
            _persistentSnapshot.Stream.Timestamp = domainEvent.Timestamp;

            // Listeners are invoked before the registered handler runs, so they observe the
            // snapshot as it was before this event was applied.
            if (OnDomainEventProcessed != null)
            {
                OnDomainEventProcessed(domainEvent);
            }

            var domainEventType = domainEvent.GetType();

            if (_eventHandlers.ContainsKey(domainEventType))
            {
                _eventHandlers[domainEventType](_persistentSnapshot, domainEvent);
            }

            // Marks the snapshot as needing a save, whichever handler ran or whether none did.
            _saveDirty = true;
        }

        /// <summary>
        /// A null changes object is ignored and leaves _lastSyncStreamVersion untouched. Otherwise
        /// the version is recorded only after every event has been replayed.
        /// </summary>
        void ProcessEventStream(UserProfileAggregateChanges changes)
        {
            if (changes != null)
            {
                ProcessEventStream(changes.Events);
                _lastSyncStreamVersion = changes.ServerStreamVersion;
            }
        }

        /// <summary>
        /// Replayed events are applied directly: they are not added to _uncommitedEvents and do not
        /// trigger the recharge catch-up that AddEvent performs.
        /// </summary>
        void ProcessEventStream(List<DomainEvent> eventStream)
        {
            if (eventStream != null)
            {
                foreach (var domainEvent in eventStream)
                {
                    ProcessEvent(domainEvent);
                }
            }
        }

        /// <summary>
        /// Call when a player has started a case element.
        /// </summary>
        /// <param name="caseDef">Def of case user has started</param>
        /// <param name="caseElementDef">Def of specific case element user has started</param>
        public void StartCaseElement(Case caseDef, CaseElement caseElementDef)
        {
            // Reads the ids before anything is sent, so a null caseDef or caseElementDef throws
            // here with no analytics and no event recorded. Analytics is sent before the domain
            // event is queued and applied.
            var caseStartedEvent = new CaseElementStarted { CaseId = caseDef.Id, ElementId = caseElementDef.Id };

            SendSwrveAdjustProgressEvents(caseDef, caseElementDef);

            AddEvent(caseStartedEvent);
        }
    }
}
