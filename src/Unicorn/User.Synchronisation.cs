/*
 * Keeps a local list of domain events the server has not yet accepted, and either pushes them to
 * the server in pages or pulls the server's newer events. SynchroniseToServer turns the unclaimed
 * tail of that list into a request and runs it at once through HandleRequest or queues it behind
 * the one in flight. HandleRequest pages the range, and CommitPage sends each page and, once it is
 * accepted, removes it from the front of the list. NextPage repeats this until the range is done,
 * after which the next queued request starts. _syncInProgress, _syncHead, _syncQueue and
 * _lastSyncStreamVersion are shared by all of these, and the ClearRequestQueue overloads reset
 * them together.
 */
using CMS;
using Localisation;
using Rennelor;
using Rennelor.Tools;
using Rennelor.Tools.Extensions;
using Rennelor.Tools.Net;
using Rennelor.Tools.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using Unicorn.Gateway.Api.Commands;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.Api.Events;
using UnityEngine;

namespace Unicorn
{
    public partial class User
    {
        public enum SynchronisationResult
        {
            Success,
            NoActionTaken
        }

        public static class Analytics
        {
            public enum Flag
            {
                FirstFacebookSignin,
                FirstGooglePlaySignin,
                FirstGameCenterSignin,
                FirstEnergyGift
            }

            public const string kKeyParatureCustomerId = "ParatureCustomerId";

            public const string kKeySceneAttemptId = "SceneAttemptId";
        }

        /// <summary>
        /// Describes one push covering the inclusive run EventFrom..EventTo of the uncommitted
        /// list, together with the caller's callbacks. The events are looked up again when the
        /// request is handled, because earlier commits shift their indexes.
        /// </summary>
        private class SynchronisationRequest
        {
            public DomainEvent EventFrom;

            public DomainEvent EventTo;

            public Action<SynchronisationResult> OnComplete;

            public HttpUtils.ErrorHandler OnError;
        }

        private delegate void DomainEventHandler(UserProfileAggregateSnapshot snapshot, DomainEvent domainEvent);

        /// <summary>
        /// Matches both the normal and the forced commit calls of the client, so CommitPage can
        /// pick one at run time.
        /// </summary>
        private delegate void CommitEventsDelegate(List<DomainEvent> events, int lastSyncStreamVersion, Action<CommitUserProfileChangesResponse> onComplete, HttpUtils.ErrorHandler onError);

        public delegate void ValueChangedAction(int oldValue, int newValue);

        public struct Identity
        {
            public string FirstNameId;

            public string SecondNameId;

            public IdentityType IdentityType;
        }

        public struct HosStatistics
        {
            public int Score;

            public int TimeBonus;

            public int MuliplierDroppedCount;

            public int MistapCount;

            public int HintsUsed;

            public int HintsAllowed;

            public int MaxMultiplier;

            public float[] MaxSecondsInMultiplier;

            public ItemFound[] ItemsFound;

            public DateTime LocalTime;

            public float TimeRemainingSeconds;

            public string[] PotionsUsed;
        }

        public enum MessageConsumptionStatus
        {
            Ok,
            ErrorConnection,
            ErrorUnknown
        }

        public void InGameStoreOfferPurchased(ShopInGameOffer offer)
        {
            MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.SpendingGems);
            // The price is scaled by the happy-hour cost factor and rounded up. For example, a
            // price of 25 with a factor of 0.75 gives 18.75 and charges 19.
            int hardCurrencySpent = (int)Math.Ceiling((double)(offer.HardCurrencyPrice * MonoBehaviourSingleton<MainController>.Instance.HappyHourController.GetHardCurrencyCostFactor()));
            // The purchase event records the balance before spending. Its id becomes the parent of
            // each grant event below, which ties the grants to this purchase.
            InGameStoreOfferPurchased purchasedEvent = new InGameStoreOfferPurchased
            {
                HardCurrencyPreviousBalance = GetHardCurrency(),
                HardCurrencySpent = hardCurrencySpent,
                StoreOfferId = offer.Id
            };
            Guid parentId = AddEvent(purchasedEvent);
            for (int i = 0; i < offer.ShopItems.Length; i++)
            {
                ShopItem shopItem = offer.ShopItems[i];
                switch (shopItem.ShopItemAction.ActionType)
                {
                    case ShopItemAction.Type.GrantEnergy:
                        // Energy grants are clamped to the hard cap before they are recorded.
                        int energy = EnergyUtils.ClampEnergyDeltaToHardCap(shopItem.ShopItemAction.Amount);
                        AddEvent(new EnergyGranted
                        {
                            Quantity = energy
                        }, parentId);
                        break;
                    case ShopItemAction.Type.GrantPotion:
                        AddEvent(new PotionGranted
                        {
                            PotionId = shopItem.ShopItemAction.Potion.Id,
                            Quantity = shopItem.ShopItemAction.Amount
                        }, parentId);
                        break;
                    case ShopItemAction.Type.GrantPotionIngredient:
                        AddEvent(new PotionIngredientGranted
                        {
                            PotionIngredientId = shopItem.ShopItemAction.PotionIngredient.Id,
                            Quantity = shopItem.ShopItemAction.Amount
                        }, parentId);
                        break;
                    case ShopItemAction.Type.GrantSoftCurrency:
                        AddEvent(new SoftCurrencyGranted
                        {
                            Quantity = shopItem.ShopItemAction.Amount
                        }, parentId);
                        break;
                    // Hard currency grants and unknown types throw; any events already added for
                    // this offer stay in the list.
                    case ShopItemAction.Type.GrantHardCurrency:
                    default:
                        throw new Exception("Unhandled action type: " + shopItem.ShopItemAction.ActionType);
                }
            }
        }

        public List<string> GetStarterPacks()
        {
            // Returns the snapshot's own list object, so changes made by callers alter the
            // snapshot.
            return _persistentSnapshot.PurchasedStarterPacks;
        }

        public DateTime GetCaseStartTime(string caseId)
        {
            if (HasStartedCase(caseId))
            {
                // A started case with no recorded start time (the default DateTime) falls back to
                // the starter pack start date from the CMS settings.
                if (_persistentSnapshot.Cases[caseId].CaseStartTime == default(DateTime))
                {
                    return MonoBehaviourSingleton<MainController>.Instance.CMSData.MiscSettings.StarterPackStartsFrom;
                }
                return _persistentSnapshot.Cases[caseId].CaseStartTime;
            }
            // Cases that were never started also report DateTime.MinValue, the same value as an
            // unset start time.
            return DateTime.MinValue;
        }

        public void SynchroniseToServer(Action<SynchronisationResult> onComplete, HttpUtils.ErrorHandler onError)
        {
            if (Config.UseDataServices)
            {
                // When there are no pending events, or the list is null, the call ends with
                // NoActionTaken and sends nothing.
                int eventCount = _uncommitedEvents != null ? _uncommitedEvents.Count : 0;
                if (eventCount > 0)
                {
                    DomainEvent eventTo = _uncommitedEvents[eventCount - 1];
                    DomainEvent eventFrom;
                    if (_syncInProgress != null)
                    {
                        if (_syncHead == null)
                        {
                            throw new Exception("_syncHead is unset!");
                        }
                        // While a push is running, a new request starts after the last event
                        // already claimed. With e0..e4 pending and the head at e2, the new request
                        // covers e3..e4. With the head at e4, nextIndex 5 equals the count, so
                        // nothing is claimed and the caller gets NoActionTaken.
                        int nextIndex = _uncommitedEvents.IndexOf(_syncHead) + 1;
                        if (nextIndex >= eventCount)
                        {
                            if (onComplete != null)
                            {
                                onComplete(SynchronisationResult.NoActionTaken);
                            }
                            return;
                        }
                        eventFrom = _uncommitedEvents[nextIndex];
                    }
                    else
                    {
                        // With nothing in flight, the request covers the whole list from its first
                        // event.
                        eventFrom = _uncommitedEvents[0];
                    }
                    SynchronisationRequest request = new SynchronisationRequest
                    {
                        EventFrom = eventFrom,
                        EventTo = eventTo,
                        OnComplete = onComplete,
                        OnError = onError
                    };
                    // The head moves to the newest event, so the next call claims only events
                    // added after this point.
                    _syncHead = request.EventTo;
                    if (_syncInProgress == null)
                    {
                        HandleRequest(request);
                    }
                    else
                    {
                        // Queued requests run one by one from HandleRequest's completion callback.
                        _syncQueue.Enqueue(request);
                    }
                }
                else if (onComplete != null)
                {
                    onComplete(SynchronisationResult.NoActionTaken);
                }
            }
            else if (onComplete != null)
            {
                onComplete(SynchronisationResult.NoActionTaken);
            }
        }

        public void SynchroniseFromServer(Action<SynchronisationResult> onComplete, HttpUtils.ErrorHandler onError)
        {
            if (Config.UseDataServices)
            {
                // When local events are pending, this call only pushes them and does not download
                // anything.
                if (_uncommitedEvents != null && _uncommitedEvents.Count > 0)
                {
                    SynchroniseToServer(onComplete, onError);
                }
                else
                {
                    DownloadAndProcessNewServerEvents(onComplete, onError);
                }
            }
            else if (onComplete != null)
            {
                onComplete(SynchronisationResult.NoActionTaken);
            }
        }

        private void HandleRequest(SynchronisationRequest request)
        {
            // The request is marked as running before anything else, so SynchroniseToServer calls
            // made during the commit are queued.
            _syncInProgress = request;
            List<DomainEvent> events = GetUncommitedEventRange(request.EventFrom, request.EventTo);
            // A null range means one of the bounding events is no longer in the uncommitted list.
            // The running request and every queued request then get this error, and the queue is
            // reset.
            if (events == null)
            {
                ClearRequestQueue(new ErrorResult
                {
                    Type = ErrorResult.ErrorType.UnhandledException,
                    Exception = new Exception("Uncommited event range invalid!")
                });
                return;
            }
            PagedList<DomainEvent> eventStream = new PagedList<DomainEvent>(events);
            // Loads the first page, of at most kMaxCommitedEvents events, before committing.
            eventStream.NextPage(kMaxCommitedEvents);
            CommitPage(eventStream, delegate (SynchronisationResult result)
            {
                // The next queued request is started before this request's OnComplete runs, so
                // that callback sees the next request already in progress. The running request and
                // the head are cleared only when the queue is empty.
                if (_syncQueue.Count > 0)
                {
                    HandleRequest(_syncQueue.Dequeue());
                }
                else
                {
                    _syncInProgress = null;
                    _syncHead = null;
                }
                if (request.OnComplete != null)
                {
                    request.OnComplete(result);
                }
            }, delegate (ErrorResult error)
            {
                // Any page failure fails the running request and all queued ones, and resets the
                // sync state.
                ClearRequestQueue(error);
            }, false);
        }

        private void CommitPage(PagedList<DomainEvent> eventStream, Action<SynchronisationResult> onComplete, HttpUtils.ErrorHandler onError, bool forceCommit)
        {
            List<DomainEvent> currentPage = eventStream.CurrentPage;
            int eventStreamCount = currentPage.Count;
            GetVersionNumberOf(currentPage[eventStreamCount - 1]);
            CommitEventsDelegate commitEvents = MonoBehaviourSingleton<MainController>.Instance.UnicornClient.CommitUserProfileChanges;
            // A forced commit is used only when the player takes the cancel choice of the account
            // clash popup.
            if (forceCommit)
            {
                commitEvents = MonoBehaviourSingleton<MainController>.Instance.UnicornClient.ForceCommitUserProfileChanges;
            }
            commitEvents(currentPage, _lastSyncStreamVersion, delegate (CommitUserProfileChangesResponse response)
            {
                switch (response.StatusCode)
                {
                    case CommitUserProfileChangesStatusCode.Created:
                        // On success, both the saved snapshot's version and the sync version take
                        // the server's new version. The committed page is then removed from the
                        // front of the list, which relies on the page holding the oldest pending
                        // events.
                        _persistentSnapshot.Stream.Version = response.ServerStreamVersion;
                        _lastSyncStreamVersion = response.ServerStreamVersion;
                        _uncommitedEvents.RemoveRange(0, eventStreamCount);
                        // Marks the local data as needing to be saved.
                        _saveDirty = true;
                        NextPage(eventStream, onComplete, onError);
                        break;
                    case CommitUserProfileChangesStatusCode.Accepted:
                        // Accepted differs from Created only in that the server's new events are
                        // applied locally first, before the version is advanced.
                        ProcessEventStream(response.NewEvents);
                        _persistentSnapshot.Stream.Version = response.ServerStreamVersion;
                        _lastSyncStreamVersion = response.ServerStreamVersion;
                        _uncommitedEvents.RemoveRange(0, eventStreamCount);
                        _saveDirty = true;
                        NextPage(eventStream, onComplete, onError);
                        break;
                    case CommitUserProfileChangesStatusCode.InvalidHistory:
                        // After the player dismisses the error, local save data is deleted and the
                        // user is loaded again. The player is then sent back to the splash screen,
                        // and the caller gets an HTTP error with status 452 carrying the response.
                        MonoBehaviourSingleton<MainController>.Instance.PopupController.Error.ShowPrompt(Localiser.Localise("user_conflict_error"), Localiser.Localise("user_invalid_history_message"), Localiser.Localise("button_ok"), delegate
                        {
                            DeleteLocalSaveData();
                            LoadUser(delegate
                            {
                                BootUserBackToSplash();
                                onError(new ErrorResult
                                {
                                    Type = ErrorResult.ErrorType.HttpError,
                                    HttpStatusCode = (HttpStatusCode)452,
                                    HttpResponse = response
                                });
                            });
                        }, null, null, null, true, null, null, null, 1f, "UI/GenericPopup/UI_1920x1080");
                        break;
                    // A render blocker stays up from when the popup is shown until either choice
                    // is taken.
                    case CommitUserProfileChangesStatusCode.AccountClash:
                        MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(delegate (PopupUI prompt)
                        {
                            prompt.Init(Localiser.Localise("facebook_progress_clash_title"), Localiser.Localise("facebook_progress_clash_text"), Localiser.Localise("facebook_progress_clash_button_replace"), Localiser.Localise("facebook_progress_clash_button_keep"), false);
                            prompt.OnConfirm += delegate
                            {
                                MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.HidePrompt();
                                // Confirming drops the running and queued requests without calling
                                // their callbacks, takes the server snapshot as local state,
                                // discards every pending local event and returns to the splash
                                // screen.
                                ClearRequestQueue();
                                _persistentSnapshot = response.ServerSnapshot;
                                _uncommitedEvents = new List<DomainEvent>();
                                _lastSyncStreamVersion = response.ServerStreamVersion;
                                _saveDirty = true;
                                BootUserBackToSplash();
                                MonoBehaviourSingleton<LoadingScreen>.Instance.RemoveRenderBlocker();
                            };
                            prompt.OnCancel += delegate
                            {
                                MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.HidePrompt();
                                // Cancelling resends the same page as a forced commit, after which
                                // the normal success or error path continues.
                                CommitPage(eventStream, onComplete, onError, true);
                                MonoBehaviourSingleton<LoadingScreen>.Instance.RemoveRenderBlocker();
                            };
                            // While the popup is open, the Android back button only re-registers
                            // itself, so a back press has no other effect.
                            MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(RecursiveBackButtonRegistration);
                            AccountClashDataHolder clashDataHolder = prompt.GetComponent<AccountClashDataHolder>();
                            clashDataHolder.Init(response.ServerSnapshot);
                            MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(prompt, true, 1f);
                            MonoBehaviourSingleton<LoadingScreen>.Instance.AddRenderBlocker();
                        }, "UI/ProgressClash/UI_1920x1080");
                        break;
                    default:
                        // Any other status code sends the player to the splash screen and reports
                        // an unhandled exception.
                        string message = "Unhandled status code '" + response.StatusCode + "'!";
                        BootUserBackToSplash();
                        onError(new ErrorResult
                        {
                            Type = ErrorResult.ErrorType.UnhandledException,
                            Exception = new Exception(message)
                        });
                        break;
                }
            }, onError);
        }

        private void NextPage(PagedList<DomainEvent> eventStream, Action<SynchronisationResult> onComplete, HttpUtils.ErrorHandler onError)
        {
            // Continues while pages remain. Success is reported only after the last page is
            // committed, and never if a page fails.
            if (!eventStream.IsEmpty)
            {
                eventStream.NextPage(kMaxCommitedEvents);
                CommitPage(eventStream, onComplete, onError, false);
            }
            else if (onComplete != null)
            {
                onComplete(SynchronisationResult.Success);
            }
        }

        private int GetVersionNumberOf(DomainEvent syncEventFrom)
        {
            int index = _uncommitedEvents.IndexOf(syncEventFrom);
            if (index < 0)
            {
                throw new Exception("Event not found in uncommited events!");
            }
            // Gives the version the event would have once every event before it is committed. For
            // example, with a last synced version of 40 and the event at index 2, this gives 43.
            return _lastSyncStreamVersion + index + 1;
        }

        private List<DomainEvent> GetUncommitedEventRange(DomainEvent from, DomainEvent to)
        {
            int fromIndex = _uncommitedEvents.IndexOf(from);
            int toIndex = _uncommitedEvents.IndexOf(to);
            // Returns null when either end has already left the pending list.
            if (fromIndex < 0 || toIndex < 0)
            {
                return null;
            }
            // The range is inclusive, so going from index 1 to index 3 gives 3 events.
            int count = toIndex - fromIndex + 1;
            return _uncommitedEvents.GetRange(fromIndex, count);
        }

        private void DoAfterSynchronisation(Action onComplete, HttpUtils.ErrorHandler onError)
        {
            // Runs onComplete after the push finishes, whether or not anything was sent; errors go
            // to onError instead.
            SynchroniseToServer(delegate (SynchronisationResult result)
            {
                switch (result)
                {
                    case SynchronisationResult.Success:
                    case SynchronisationResult.NoActionTaken:
                        onComplete();
                        break;
                    default:
                        throw new Exception("Unhandled synchronisation result: " + result);
                }
            }, onError);
        }

        private void ClearRequestQueue(ErrorResult error)
        {
            // Every waiting request, running or queued, gets the same error. All sync state is
            // then reset, so the next push starts from the first pending event.
            if (_syncInProgress != null && _syncInProgress.OnError != null)
            {
                _syncInProgress.OnError(error);
            }
            foreach (SynchronisationRequest request in _syncQueue)
            {
                if (request.OnError != null)
                {
                    request.OnError(error);
                }
            }
            _syncQueue.Clear();
            _syncInProgress = null;
            _syncHead = null;
        }

        private void ClearRequestQueue(SynchronisationResult result)
        {
            // Works like the error overload but reports a result through OnComplete.
            if (_syncInProgress != null && _syncInProgress.OnComplete != null)
            {
                _syncInProgress.OnComplete(result);
            }
            foreach (SynchronisationRequest request in _syncQueue)
            {
                if (request.OnComplete != null)
                {
                    request.OnComplete(result);
                }
            }
            _syncQueue.Clear();
            _syncInProgress = null;
            _syncHead = null;
        }

        private void ClearRequestQueue()
        {
            // Resets the sync state without notifying any request.
            _syncQueue.Clear();
            _syncInProgress = null;
            _syncHead = null;
        }

        private void DownloadAndProcessNewServerEvents(Action<SynchronisationResult> onSuccess, HttpUtils.ErrorHandler onError)
        {
            // Asks for events newer than the last synced version. When events arrive, they are
            // applied and the sync version moves to the server's; a null event list is reported as
            // NoActionTaken.
            MonoBehaviourSingleton<MainController>.Instance.UnicornClient.GetNewEventsFromServer(_lastSyncStreamVersion, delegate (UserProfileAggregateDto aggregate)
            {
                if (aggregate.Events != null)
                {
                    ProcessEventStream(aggregate.Events);
                    _lastSyncStreamVersion = aggregate.ServerStreamVersion;
                    onSuccess(SynchronisationResult.Success);
                }
                else
                {
                    onSuccess(SynchronisationResult.NoActionTaken);
                }
            }, onError);
        }

        private void RecursiveBackButtonRegistration()
        {
            // Because it registers itself as the handler, each back press only repeats the
            // registration.
            MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(RecursiveBackButtonRegistration);
        }
    }
}
