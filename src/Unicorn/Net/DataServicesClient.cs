/*
 * Sends the game's HTTP calls to the data service one at a time, and handles login, request
 * headers, retries and offline mode. Each public call wraps its work in DoWithConnection. That
 * method first logs in with the device id when no session token is held. Get or Post then builds
 * an HttpUtilsRequest, and SubmitRequest either hands it to HttpUtils or queues it while another
 * request is in flight. A pre-send callback adds auth, HMAC and user headers, and a post-receive
 * callback records the server's content version. On success the cast response reaches the caller
 * through CallbackSynchroniser, after which the next queued request is sent; failures are sorted
 * by HTTP status or WebExceptionStatus into backoff retries, restart prompts, a fresh login or
 * offline mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using CMS;
using Fabric.Crashlytics;
using Localisation;
using Rennelor;
using Rennelor.Tools.Gamefuel;
using Rennelor.Tools.Net;
using Popups;
using Unicorn.Gateway.Api.Commands;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.Api.Events;
using UnityEngine;
using HttpUtils = Rennelor.Tools.Net.HttpUtils;

namespace Unicorn.Net
{
    /// <summary>
    /// A MonoBehaviour so it can use Awake and StartCoroutine for delayed retries. Login state
    /// (session token, user id, bucket, install date and the server clock pair) lives here, and
    /// every request reads it.
    /// </summary>
    public class DataServicesClient : MonoBehaviour
    {
        /// <summary>
        /// The endpoint for requesting and commiting aggregates from the server
        /// </summary>
        private const string kUserProfileAggregateEndpoint = "/api/userprofileaggregate";

        /// <summary>
        /// The endpoint for forcing a commit.
        /// </summary>
        private const string kForceUserProfileAggregateEndpoint = "/api/userprofileaggregate/force";

        /// <summary>
        /// The endpoint for redeeming an IAP purchase
        /// </summary>
        private const string kShopRedeemReceiptEndpoint = "/api/v2/shop/redeemReceipt";
        /// <summary>
        /// Plain link posts the device id and a Facebook access token; only a Success status marks
        /// FacebookStatus as Linked.
        /// </summary>
        private const string kFacebookLinkEndpoint = "/api/facebook/link";

        /// <summary>
        /// Force-link posts the same fields plus a ForceLinkTarget picked from the caller's
        /// CurrentDevice flag.
        /// </summary>
        private const string kFacebookForceLinkEndpoint = "/api/facebook/forcelink";

        /// <summary>
        /// Unlink is posted with no body.
        /// </summary>
        private const string kFacebookUnlinkEndpoint = "/api/facebook/unlink";

        /// <summary>
        /// The endpoint for retrieving a friends aggregate
        /// </summary>
        private const string kFacebookFriendsEndpoint = "/api/facebook/friends";

        /// <summary>
        /// Gift and request calls both carry a mailbox template id read from the loaded CMS data.
        /// </summary>
        private const string kGiftEnergyEndpoint = "/api/friend/giftenergy";

        private const string kRequestEnergyEndpoint = "/api/friend/requestenergy";

        /// <summary>
        /// Fetched with GET.
        /// </summary>
        private const string kRequestMonthlyBonusDeltasEndpoint = "/api/LoginRewards/deltas";

        /// <summary>
        /// Posted with a null body.
        /// </summary>
        private const string kMonthlyBonusCollectEndpoint = "/api/LoginRewards/collect";

        /// <summary>
        /// Queried with POST and a null body rather than GET, so it goes through the POST header
        /// path, including HMAC when enabled.
        /// </summary>
        private const string kQueryContentVersionEndpoint = "/api/userprofileaggregate/contentversion";

        /// <summary>
        /// The endpoint for logging in with the device id and retrieving a session token
        /// </summary>
        private const string kPostLoginDeviceEndpoint = "/api/v{0}/login/device";

        /// <summary>
        /// HTTP 429 Too Many Requests, which HandleCustomHttpStatusCode handles together with 461
        /// by going offline.
        /// </summary>
        private const int kTooManyRequests = 429;

        /// <summary>
        /// FIFO of requests waiting for the single in-flight slot. SubmitRequest appends at the end
        /// and SubmitNextRequest takes index 0.
        /// </summary>
        private List<HttpUtilsRequest> _pendingRequests;

        /// <summary>
        /// True from the moment a request is handed to HttpUtils until its success or error
        /// callback runs. While it is true, SubmitRequest queues instead of sending.
        /// </summary>
        private bool _requestInProgress = false;

        /// <summary>
        /// Session token from the login response, holding the bare token rather than the full
        /// header value. Null means not logged in, and DoWithConnection then logs in first. The
        /// token is also the source of the HMAC key bytes. It is cleared when going offline and
        /// when a re-login fails.
        /// </summary>
        private string _authHeader;

        /// <summary>
        /// Setup internal mechanisms.
        /// </summary>
        private void Awake()
        {
            // Capacity 2 is only a starting size; the list grows as requests queue up.
            _pendingRequests = new List<HttpUtilsRequest>(2);

            // Read from the assembly that defines DomainEvent and sent as ProtocolVersion in
            // Login.
            GatewayVersion = typeof (DomainEvent).Assembly.GetName().Version;

            // These hooks forward HttpUtils log items to Elastic when the Remote flag is set.
            HttpUtils.Instance.OnRequestLogged += OnRequestLogged;
            HttpUtils.Instance.OnResponseLogged += OnResponseLogged;
        }

        /// <summary>
        /// Reference to the CallbackSynchroniser from the main controller.
        /// </summary>
        public CallbackSynchroniser CallbackSynchroniser { get; set; }

        /// <summary>
        /// The url to the data service, also referred to as the gateway service
        /// </summary>
        public string ServerUrl { get; set; }

        /// <summary>
        /// The current version number of the content that is loaded
        ///  Set from:
        ///    Offline mode
        ///        on boot from EmbeddedCMSData
        ///           On Login, to the server's version number
        ///    Online mode
        ///        On Login from  the server's version number
        ///        On a successfull post, server's version number might get changed if the server says the client is invalid (http error)
        ///      
        /// </summary>
        public string ContentVersion { get; set; }

        /// <summary>
        /// The id of the logged in user, set on login
        /// </summary>
        public string UserId { get; private set; }

        /// <summary>
        /// When this user first logged in, according to the server
        /// </summary>
        public DateTime InstallDate { get; private set; }

        public string GamefuelVersion { get; private set; }

        /// <summary>
        /// Server clock taken from the login response; with ClientLoginTimeUtc it forms the anchor
        /// pair for ProjectedServerTime.
        /// </summary>
        public DateTime ServerLoginTimeUtc { get; private set; }

        /// <summary>
        /// Local UTC time taken at the moment the login response was handled.
        /// </summary>
        public DateTime ClientLoginTimeUtc { get; private set; }

        /// <summary>
        /// Adds the client time elapsed since login to the server's login time, so only the
        /// difference between device readings matters, not the device clock's offset. Example: the
        /// server reported T at login; 90 seconds of client time later this returns T plus 90
        /// seconds. Before any login both stored values are default(DateTime), so the result equals
        /// DateTime.UtcNow.
        /// </summary>
        public DateTime ProjectedServerTime { get { return ServerLoginTimeUtc + (DateTime.UtcNow - ClientLoginTimeUtc); } }

        /// <summary>
        /// The Facebook link status of this user.
        /// </summary>
        public FacebookLinkStatus FacebookStatus { get; private set; }

        /// <summary>
        /// The cohort of testing we are in.
        /// </summary>
        public int Bucket { get; private set; }

        /// <summary>
        /// The content version reported by the server in the latest response
        /// </summary>
        public string ServerCmsVersion { get; private set; }

        /// <summary>
        /// The settings to retry download etc.
        /// </summary>
        public ISettingsProvider SettingsProvider { get; set; }

        /// <summary>
        /// True if no communication with data services has occured.
        /// There is no requirement that we actually hit the server.
        /// </summary>
        public bool OfflineMode { get; private set; }

        /// <summary>
        /// Assigned in Awake and sent on every login as the protocol version string.
        /// </summary>
        public Version GatewayVersion { get; private set; }

        /// <summary>
        /// Null until the first login; when the login result carries settings, their timeout is
        /// copied into GamefuelCMS.TimeoutMs.
        /// </summary>
        public GamefuelNetworkSettings GamefuelNetworkSettings { get; private set; }
        
        /// <summary>
        /// Posts the client's new domain events together with the stream version it last synced.
        /// onComplete must be non-null, because the response lambda calls it without a check.
        /// </summary>
        public void CommitUserProfileChanges(List<DomainEvent> events, int lastSyncStreamVersion,
            System.Action<CommitUserProfileChangesResponse> onComplete, HttpUtils.ErrorHandler onError)
        {
            // The command is built inside the completion, so when a login is needed it is created
            // and posted only after the login succeeds.
            System.Action completion = () =>
            {
                CommitUserProfileChanges request = new CommitUserProfileChanges();
                request.LastSyncStreamVersion = lastSyncStreamVersion;
                request.NewEvents = events;

                Post<CommitUserProfileChanges, CommitUserProfileChangesResponse>(kUserProfileAggregateEndpoint, request,
                    "application/x-protobuf", response =>
                    {
                        onComplete(response);
                    },
                    onError);
            };

            // onError reaches the login request, if one is made, as well as this request.
            DoWithConnection(completion, onError);
        }

        /// <summary>
        /// Same payload as CommitUserProfileChanges, but sent as a ForceCommitUserProfileChanges
        /// command to the force endpoint. The response type is shared.
        /// </summary>
        public void ForceCommitUserProfileChanges(List<DomainEvent> events, int lastSyncStreamVersion,
           System.Action<CommitUserProfileChangesResponse> onComplete, HttpUtils.ErrorHandler onError)
        {
            System.Action completion = () =>
            {
                ForceCommitUserProfileChanges request = new ForceCommitUserProfileChanges();
                request.LastSyncStreamVersion = lastSyncStreamVersion;
                request.NewEvents = events;

                Post<ForceCommitUserProfileChanges, CommitUserProfileChangesResponse>(kForceUserProfileAggregateEndpoint, request,
                    "application/x-protobuf", response =>
                    {
                        onComplete(response);
                    },
                    onError);
            };

            DoWithConnection(completion, onError);
        }

        /// <summary>
        /// Fetches the whole aggregate with GET on the same path that commits POST to.
        /// </summary>
        public void GetUserProfile(System.Action<UserProfileAggregateDto> onComplete, HttpUtils.ErrorHandler onError)
        {
            System.Action completion = () =>
            {
                Get<UserProfileAggregateDto>(kUserProfileAggregateEndpoint,
                    response =>
                    {
                        onComplete(response);
                    },
                    onError);
            };

            DoWithConnection(completion, onError);
        }

        public void GetNewEventsFromServer(int lastSyncStreamVersion, System.Action<UserProfileAggregateDto> onComplete, HttpUtils.ErrorHandler onError)
        {
            Action completion = () =>
            {
                // Asks only for events after the last synced one: a lastSyncStreamVersion of 41
                // gives "?fromVersion=42".
                int nextEvent = lastSyncStreamVersion + 1;
                string fromVersionOfStream = "?fromVersion=" + nextEvent;
                // The response type is given on the lambda parameter, so Get's type argument is
                // inferred from it.
                Get(kUserProfileAggregateEndpoint + fromVersionOfStream,
                    (UserProfileAggregateDto response) =>
                    {
                        onComplete(response);
                    },
                    onError);
            };

            DoWithConnection(completion, onError);
        }

        /// <summary>
        /// Posts the store receipt with price and currency as strings. iosTransactionId is copied
        /// into the command as given.
        /// </summary>
        public void RedeemExternalOfferPurchase(string receipt, string iosTransactionId, string currencyCode,
            string price, Action<RedeemExternalOfferPurchaseResponse> onComplete, HttpUtils.ErrorHandler onError)
        {
            System.Action completion = () =>
            {
                var command = new RedeemExternalOfferPurchase();
                command.Receipt = receipt;
                command.CurrencyCode = currencyCode;
                command.Price = price;
                command.IosTransactionId = iosTransactionId;
                Post<RedeemExternalOfferPurchase, RedeemExternalOfferPurchaseResponse>(kShopRedeemReceiptEndpoint, command, "application/x-protobuf",
                    response =>
                    {
                        onComplete(response);
                    },
                    onError);
            };

            DoWithConnection(completion, onError);
        }

        public void FacebookLink(string accessToken, Action<FacebookLinkResult> onComplete,
            HttpUtils.ErrorHandler onError)
        {
            // The device id is read at call time, before any login the completion may wait for.
            string deviceId = User.GetDeviceId();
            System.Action completion = () =>
            {
                LinkWithFacebook request = new LinkWithFacebook();
                request.DeviceId = deviceId;
                request.FacebookAccessToken = accessToken;

                Post<LinkWithFacebook, FacebookLinkResult>(kFacebookLinkEndpoint,
                                                           request,
                                                           "application/x-protobuf",
                                                           response =>
                                                           {
                                                               // Only a Success status flips FacebookStatus to
                                                               // Linked. Other statuses leave it unchanged but
                                                               // still reach onComplete.
                                                               if(response.FacebookLinkStatusCode == FacebookLinkStatusCode.Success)
                                                               {
                                                                   FacebookStatus = FacebookLinkStatus.Linked;
                                                               }

                                                               onComplete(response);
                                                           },
                                                           onError);
            };

            DoWithConnection(completion, onError);
        }

        public void FacebookForceLink(string accessToken, bool CurrentDevice, Action<ForceLinkWithFacebookResult> onComplete,
            HttpUtils.ErrorHandler onError)
        {
            // Device id is captured now, as in FacebookLink.
            string deviceId = User.GetDeviceId();
            System.Action completion = () =>
            {
                ForceLinkWithFacebook request = new ForceLinkWithFacebook();
                request.DeviceId = deviceId;
                request.FacebookAccessToken = accessToken;
                // CurrentDevice true maps to ForceLinkTarget.Local and false maps to Remote.
                request.Target = !CurrentDevice ? ForceLinkTarget.Remote : ForceLinkTarget.Local;

                Post<ForceLinkWithFacebook, ForceLinkWithFacebookResult>(kFacebookForceLinkEndpoint,
                                                           request,
                                                           "application/x-protobuf",
                                                           response =>
                                                           {
                                                               // Only a Success status marks the user as Linked;
                                                               // the result reaches onComplete either way.
                                                               if(response.StatusCode == FacebookForceLinkStatusCode.Success)
                                                               {
                                                                   FacebookStatus = FacebookLinkStatus.Linked;
                                                               }

                                                               onComplete(response);
                                                           },
                                                           onError);
            };

            DoWithConnection(completion, onError);
        }

        public void FacebookUnlink(Action<FacebookUnlinkStatusCode> onComplete, HttpUtils.ErrorHandler onError)
        {
            System.Action completion = () =>
            {
                // Posted with no body. Any successful response sets FacebookStatus to Unlinked,
                // whatever status code it carries.
                Post<object, FacebookUnlinkStatusCode>(kFacebookUnlinkEndpoint, null, null,
                                                       response =>
                                                       {
                                                           FacebookStatus = FacebookLinkStatus.Unlinked;
                                                           onComplete(response);
                                                       },
                                                       onError);
            };

            DoWithConnection(completion, onError);
        }

        public void GetFacebookFriends(Action<FacebookFriendsResult> onComplete, HttpUtils.ErrorHandler onError)
        {
            System.Action completion = () =>
            {
                // Plain authorised GET; the result is passed through unchanged.
                Get<FacebookFriendsResult>(kFacebookFriendsEndpoint, response =>
                {
                    onComplete(response);
                }, onError);
            };

            DoWithConnection(completion, onError);
        }

        public void GiftEnergyToFriend(string userId, int amount, Action<GiveEnergyResponse> onComplete, HttpUtils.ErrorHandler onError)
        {
            System.Action completion = () =>
                                       {
                                           GiveEnergyRequest request = new GiveEnergyRequest();
                                           request.UserIdOfReceiver = userId;
                                           // The template id is read from MainController's CMS
                                           // data when the request is built, so CMS data with
                                           // mailbox settings must be loaded by then. Gifts use
                                           // EnergyGivenTemplate, while requests use
                                           // EnergyRequestTemplate.
                                           request.MailboxTemplateId = Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.MailboxSettings.EnergyGivenTemplate.Id;
                                           request.Energy = amount;

                                           Post<GiveEnergyRequest, GiveEnergyResponse>(kGiftEnergyEndpoint, request, "application/x-protobuf",
                                                                                       response =>
                                                                                       {
                                                                                           onComplete(response);
                                                                                       },
                                                                                       onError);
                                       };

            DoWithConnection(completion, onError);
        }

        public void RequestEnergyFromFriend(string userId, Action<AskForEnergyResponse> onComplete, HttpUtils.ErrorHandler onError)
        {
            System.Action completion = () =>
                                       {
                                           AskForEnergyRequest request = new AskForEnergyRequest();
                                           request.RequestedFromUserId = userId;
                                           // Same pattern as gifting, but with no amount and with
                                           // the request template.
                                           request.MailboxTemplateId = Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData.MailboxSettings.EnergyRequestTemplate.Id;

                                           Post<AskForEnergyRequest, AskForEnergyResponse>(kRequestEnergyEndpoint, request, "application/x-protobuf",
                                                                                           response =>
                                                                                           {
                                                                                               onComplete(response);
                                                                                           },
                                                                                           onError);
                                       };

            DoWithConnection(completion, onError);
        }

        public void GetMonthlyBonusDeltas(Action<MonthlyLoginDeltas> onComplete, HttpUtils.ErrorHandler onError)
        {
            System.Action completion = () =>
                                       {
                                           // Plain authorised GET of the login reward deltas.
                                           Get<MonthlyLoginDeltas>(kRequestMonthlyBonusDeltasEndpoint, response =>
                                                                                                       {
                                                                                                           onComplete(response);
                                                                                                       }, onError);
                                       };

            DoWithConnection(completion, onError);
        }

        public void MonthlyBonusCollect(Action<LoginRewardsResponse> onComplete, HttpUtils.ErrorHandler onError)
        {
            System.Action completion = () =>
                                       {
                                           Post<object, LoginRewardsResponse>(kMonthlyBonusCollectEndpoint, null, null, response =>
                                                                                                                        {
                                                                                                                            // onComplete may be null here, unlike in most calls
                                                                                                                            // above.
                                                                                                                            if (onComplete != null)
                                                                                                                            {
                                                                                                                                onComplete(response);
                                                                                                                            }
                                                                                                                        }, onError);
                                       };

            DoWithConnection(completion, onError);
        }

        public void QueryServerContentVersion(Action<GameContentInfo> onComplete, HttpUtils.ErrorHandler onError)
        {
            System.Action completion = () =>
                                       {
                                           Post<object, GameContentInfo>(kQueryContentVersionEndpoint, null, null, response =>
                                                                                                                   {
                                                                                                                       // A null onComplete is allowed here too; the queue
                                                                                                                       // still advances through the success callback.
                                                                                                                       if (onComplete != null)
                                                                                                                       {
                                                                                                                           onComplete(response);
                                                                                                                       }
                                                                                                                   }, onError);
                                       };

            DoWithConnection(completion, onError);
        }

        /// <summary>
        /// Displays an error prompt that can be confirmed.
        /// </summary>
        /// <param name="errorMessage"> The body of the error prompt.</param>
        /// <param name="header"> The header of the error prompt.</param>
        /// <param name="confirmLabel"> The text to display on the confirm button.</param>
        /// <param name="onConfirm"> The function to invoke when confirm is pressed.</param>
        private void ShowErrorPrompt(string errorMessage, string header, string confirmLabel, System.Action onConfirm)
        {
            // The confirm handler is reused as the dismiss handler, so closing the prompt any
            // other way has the same effect as confirming.
            var onDismiss = onConfirm;
            Rennelor.MonoBehaviourSingleton<MainController>.Instance.PopupController.Error.ShowPrompt(header, errorMessage, confirmLabel, onConfirm, null, null, onDismiss);
        }

        private void BootUserBackToMainScreen()
        {
            // Restarting is the recovery path used by the unrecoverable error and max-retry
            // prompts.
            Rennelor.MonoBehaviourSingleton<MainController>.Instance.RestartGame();    // Restart game to create new instance
        }

        private void HideSpinner()
        {
            Rennelor.MonoBehaviourSingleton<MainController>.Instance.PopupController.HideSpinner();
        }

        private void ShowSpinner()
        {
            Rennelor.MonoBehaviourSingleton<MainController>.Instance.PopupController.ShowSpinner();
        }

        private void AnalyticsError(string errorType, string statusCode, string name)
        {
        }

        /// <summary>
        /// Runs onComplete at once when a session token is held. Otherwise it logs in first and
        /// runs onComplete from the login success callback. Two calls made before the first login
        /// finishes both see a null token, so both start a login.
        /// </summary>
        public void DoWithConnection(Action onComplete, HttpUtils.ErrorHandler onError)
        {
            if (_authHeader == null)
            {
                this.Login(new System.Action(() => onComplete()), onError);
            }
            else
            {
                onComplete();
            }
        }

        /// <summary>
        /// POST a HTTP GET request
        /// </summary>
        /// <typeparam name="TResponse">The type of the response body</typeparam>
        /// <param name="path">The endpoint path</param>
        /// <param name="callback">The callback to call on success</param>
        /// <param name="errorCallback">The callback to call on type specific error</param>
        /// <param name="authorised">Should this request be authorised</param>
        private void Get<TResponse>(string path, Action<TResponse> callback,
                                    HttpUtils.ErrorHandler errorCallback = null, bool authorised = true)
        {
            // Create uri
            string uri = BuildUri(path);

            /* Create request */
            HttpUtilsRequest request = CreateRequest(callback, errorCallback, "GET", authorised, uri);

            // May queue the request instead of sending it, if another request is in flight.
            SubmitRequest(request);
        }

        /// <summary>
        /// POST a HTTP Post request
        /// </summary>
        /// <typeparam name="TResponse">The type of the response body</typeparam>
        /// <param name="path">The endpoint path</param>
        /// <param name="requestData">The type of the request body</param>
        /// <param name="contentType">The content type of request body</param>
        /// <param name="callback">The callback to call on success</param>
        /// <param name="errorCallback">The callback to call on type specific error</param>
        /// <param name="authorised">Should this request be authorised</param>
        private void Post<TRequest, TResponse>(string path, TRequest requestData, string contentType,
                                               Action<TResponse> callback,
                                               HttpUtils.ErrorHandler errorCallback = null, bool authorised = true)
        {
            // Create uri
            string uri = BuildUri(path);

            /* Create request */
            HttpUtilsRequest request = CreateRequest(callback, errorCallback, "POST", authorised, uri);
            request.Content = requestData;

            // Goes through the same single-flight queue as GET.
            SubmitRequest(request);
        }

        /// <summary>
        /// Creates a request with the timeout and retry settings for the current mode.
        /// </summary>
        private HttpUtilsRequest CreateRequest<TResponse>(Action<TResponse> callback, HttpUtils.ErrorHandler errorCallback, string method,bool authorised, string uri)
        {
            // Used when no SettingsProvider is set.
            int timeOut = 5000;

            if (SettingsProvider != null)
            {
                timeOut = SettingsProvider.NetworkSettings.TimeOutMs;
            }

            /* Create request */
            HttpUtilsRequest request = new HttpUtilsRequest
            {
                Uri = uri,
                ResponseType = typeof (TResponse),
                ExpectedStatus = HttpStatusCode.OK,
                ErrorCallback = errorCallback,
                Callback = CreateSuccessCallback(callback),
                Method = method,
                Authorised = authorised,
                RequestId = Guid.NewGuid().ToString(),
                TimeOutMs = timeOut
            };

            // Retry limits are fixed when the request is created: 3 and 3 without settings, the
            // offline limits when OfflineMode is true at that moment, and the online limits
            // otherwise. A request keeps its limits after the mode changes, because retries
            // resubmit this same object.
            if (SettingsProvider == null)
            {
                request.AutomaticRetryCount = 3;
                request.MaxRetryCount = 3;
            }
            else if (OfflineMode)
            {
                request.AutomaticRetryCount = SettingsProvider.NetworkSettings.AutomaticRetryCountOffline;
                request.MaxRetryCount = SettingsProvider.NetworkSettings.MaxRetryCountOffline;
            }
            else
            {
                request.AutomaticRetryCount = SettingsProvider.NetworkSettings.AutomaticRetryCount;
                request.MaxRetryCount = SettingsProvider.NetworkSettings.MaxRetryCount;
            }

            // The same object, with its RequestId GUID, is resubmitted on every retry, so the
            // X-Request-ID header stays the same across attempts.
            return request;
        }

        /// <summary>
        /// Posts the device id and protocol version with authorised set to false, so no bearer,
        /// HMAC, install-date or bucket headers are attached. The success callback stores the
        /// session and user details before onComplete runs, so the completion always sees a
        /// logged-in client.
        /// </summary>
        public void Login(Action onComplete, HttpUtils.ErrorHandler onError)
        {
		    var deviceId = User.GetDeviceId();

		    var login = new LoginWithDeviceId { DeviceId = deviceId, ProtocolVersion = GatewayVersion.ToString() };

		    // The endpoint version comes from Config.LoginEndpointVersion; a value of 2 would give
		    // "/api/v2/login/device". HandleCustomHttpStatusCode builds the same string to
		    // recognise a 401 on the login call.
		    Post<LoginWithDeviceId, LoginResult>(string.Format(kPostLoginDeviceEndpoint, Config.LoginEndpointVersion), login, "application/x-protobuf", loginResult =>
		    {
		        // From here on, authorised requests carry this token, and DoWithConnection stops
		        // logging in.
		        _authHeader = loginResult.SessionToken;
                    UserId = loginResult.UserId;
                    Bucket = loginResult.Bucket;
                    FacebookStatus = loginResult.FacebookLinkStatus;
                    InstallDate = loginResult.InstallDate;

                    // Server time and local UTC are captured in the same callback, so their
                    // difference reflects only the response handling delay.
                    ServerLoginTimeUtc = loginResult.ServerUtcTime;
                    ClientLoginTimeUtc = DateTime.UtcNow;
                    GamefuelNetworkSettings = loginResult.GamefuelNetworkSettings;

                    if (GamefuelNetworkSettings != null)
                    {
                        GamefuelCMS.TimeoutMs = GamefuelNetworkSettings.GamefuelTimeoutMs;
                    }

                    // A successful login leaves offline mode, so requests created afterwards use
                    // the online retry limits.
                    OfflineMode = false;

                    // Happy hour is recomputed once a fresh server time and bucket are known.
                    MainController.Instance.HappyHourController.UpdateActiveHappyHour();

                    // Store the bucket the server assigned to this user.
                    var user = MainController.Instance.User;

                    if (user != null)
                    {
                        // The server-assigned bucket is saved only when a local user already
                        // exists.
                        user.SetSavedBucket(loginResult.Bucket);
                    }

                    if (onComplete != null)
                    {
                        onComplete();
                    }
		    }, onError, false);
        }

        /// <summary>
        /// Plain concatenation. Endpoints start with "/", so ServerUrl is expected without a
        /// trailing slash. A null ServerUrl yields just the path, because string concatenation
        /// treats null as empty.
        /// </summary>
        private string BuildUri(string endpoint)
        {
            return ServerUrl + endpoint;
        }

	    /// <summary>
        /// Send a HTTP request to data services.
        /// Requests are queued while another request is in progress.
        /// </summary>
        private void SubmitRequest(HttpUtilsRequest request)
        {
            // Single-flight: one request goes out at a time, and a call made while one is in
            // flight is appended to the queue.
            if (!_requestInProgress)
            {
                // The start time is reset on every submission, retries included, so
                // AnalyticOnComplete measures from the latest attempt.
                request.TimeStartedUtc = DateTime.UtcNow;
                // AnalyticStart runs before Attempts is incremented below, so only a first
                // submission reports Start.
                AnalyticStart(request);

                // ToUpper makes the method match case-insensitive here.
                if (request.Method.ToUpper() == "GET")
                {
                    _requestInProgress = true;

                    ShowSpinner();
                    // Attempts counts sends; HandleRequestRetry compares it with the request's
                    // retry limits.
                    request.Attempts++;

                    HttpUtils.Instance.Get(request.Uri,
                                            request.ResponseType,
                                            request.ExpectedStatus,
                                            CreateErrorCallback(request),
                                            request.TimeOutMs,
                                            CreatePostProcessRequestCallback(request),
                                            CreatePostProcessResponseCallback(request),
                                            response =>
                                            {
                                                // GET success reports a Complete analytics event
                                                // before the chained success callback clears the
                                                // flag and dispatches to the caller.
                                                AnalyticOnComplete(request, AnalyticsController.DownloadAction.Complete);
                                                request.Callback(response);
                                            },
                                            HttpUtils.LoggingFlags.All);
                }
                else if (request.Method.ToUpper() == "POST")
                {
                    _requestInProgress = true;

                    ShowSpinner();
                    // Incremented before sending, so a failure seen by HandleRequestRetry already
                    // counts this attempt.
                    request.Attempts++;

                    var postReqCall = CreatePostProcessRequestCallback(request);

                    // Unlike GET, the success callback is passed without an analytics wrapper.
                    HttpUtils.Instance.Post(request.Uri,
                                    request.Content,
                                    "application/x-protobuf",
                                    request.ResponseType,
                                    request.ExpectedStatus,
                                    CreateErrorCallback(request),
                                    request.TimeOutMs,
                                    null,
                                    postReqCall,
                                    CreatePostProcessResponseCallback(request),
                                    request.Callback,
                                    HttpUtils.LoggingFlags.All);
                }
                else
                {
                    // Only GET and POST are accepted. The flag is still false at this point, so a
                    // throw here does not block the queue.
                    throw new UnityException("Unsupported HTTP Method");
                }
            }
            else
            {
                // A queued request keeps its settings and is sent later, in order, by
                // SubmitNextRequest.
                _pendingRequests.Add(request);
            }
        }

        /// <summary>
        /// Send the attempt to the server.
        /// Only called for the first attempt of a request.
        /// </summary>
        /// <param name="request"></param>
        private void AnalyticStart(HttpUtilsRequest request)
        {
            // Attempts is 0 only before the first send, because SubmitRequest increments it right
            // after this call.
            if (request.Attempts == 0)
            {
                Rennelor.MonoBehaviourSingleton<MainController>.Instance.AnalyticsController.DownloadOfData(AnalyticsController.DownloadAction.Start, AnalyticsController.Server.DataService, request.Uri, 0, 0);
            }
        }
        
        /// <summary>
        /// Send the summary to the server, called at end of success or failure.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="action"></param>
        private void AnalyticOnComplete(HttpUtilsRequest request, AnalyticsController.DownloadAction action)
        {
            // Elapsed time since the latest submission, in whole milliseconds: 1.2 seconds gives
            // 1200, and the cast drops any fraction.
            var totalTime = (int)(DateTime.UtcNow - request.TimeStartedUtc).TotalMilliseconds;

            MainController.Instance.AnalyticsController.DownloadOfData(
                action,
                AnalyticsController.Server.DataService,
                request.Uri,
                request.Attempts + 1,
                totalTime);
        }
        

        /// <summary>
        /// Callback that assembles the HTTP Request
        /// </summary>
        private HttpUtils.PostProcessRequest CreatePostProcessRequestCallback(HttpUtilsRequest request)
        {
            return (httpRequest, contentBytes) =>
            {
                // Auth headers are added only when the request is marked authorised and a token is
                // held, so login requests get none of these four.
                if (request.Authorised && _authHeader != null)
                {
                    httpRequest.Headers["Authorization"] = "Bearer " + _authHeader;

                    // HMAC covers non-GET requests and needs the serialized body bytes. That is
                    // why it is built in this pre-send callback rather than in Post.
                    if (Config.HmacEnabled && request.Method != "GET")
                    {
                        httpRequest.Headers["X-HMAC"] = BuildHmacHeader(request, contentBytes);
                    }

                    // Install date formatted as eight digits: year, month, day.
                    httpRequest.Headers["User-Install-Date"] = string.Format("{0:yyyyMMdd}", InstallDate);
                    httpRequest.Headers["User-Bucket"] = Bucket.ToString();
                }

                /* Request Id */
                if (request.RequestId != null)
                {
                    // RequestId is set once in CreateRequest, so every retry sends the same value.
                    httpRequest.Headers["X-Request-ID"] = request.RequestId;
                }

                // ContentVersion is sent as-is. A version in the response header updates
                // ServerCmsVersion, not this property.
                if (ContentVersion != null)
                {
                    httpRequest.Headers["User-Content-Version"] = ContentVersion;
                }

                // The headers from here down are added to every request, login included.
                User localUser = MainController.Instance.User;
                if (localUser.HasSnapshot())
                {
                    httpRequest.Headers["User-Monetised"] = localUser.HasMonetised().ToString();
                }
                httpRequest.Headers["User-Lang"] = Locale.LanguageCode;
                httpRequest.Headers["User-Locale"] = Locale.LocaleCMSCode;
                httpRequest.Headers["User-Platform"] = Platform.Type.ToString();
                httpRequest.Headers["User-App-Version"] = Application.version;
                httpRequest.Headers["User-Device"] = SystemInfo.deviceModel;
                // Asks the server for protobuf responses.
                httpRequest.Accept = "application/x-protobuf";
            };
        }

        private string BuildHmacHeader(HttpUtilsRequest request, byte[] contentBytes)
        {
            // The signature is built from the request, the body bytes, the configured public key
            // and a key derived from the session token.
            RequestSignature requestSignature = SignatureFactory.CreateSignature(request, contentBytes, Config.HmacPublicKey, GetPrivateKey());
            string hmacHeader = requestSignature.ToHeaderString();
            return hmacHeader;
        }

        private byte[] GetPrivateKey()
        {
            // Reached only from the header callback after its token check, so this throw marks a
            // call from outside that path.
            if (_authHeader == null)
            {
                throw new Exception("Attempting to use HMAC authentication when not logged in!");
            }

            // The buffer is HmacPrivateKeyByteCount bytes long, but only count minus one
            // characters of the token are copied, one ASCII byte each, so the final byte stays 0.
            // Example: a count of 33 copies the first 32 characters into bytes 0 to 31. The token
            // must have at least count minus one characters, or GetBytes throws
            // ArgumentOutOfRangeException.
            var privateKeyBytes = new byte[Config.HmacPrivateKeyByteCount];
            System.Text.Encoding.ASCII.GetBytes(_authHeader, 0, Config.HmacPrivateKeyByteCount - 1, privateKeyBytes, 0);
            return privateKeyBytes;
        }

        /// <summary>
        /// Callback that parses the HTTP Response for the facilities we want.
        /// </summary>
        private HttpUtils.PostProcessResponse CreatePostProcessResponseCallback(HttpUtilsRequest request)
        {
            // Runs on each response HttpUtils processes for this request. ServerCmsVersion keeps
            // its last value when the header is absent.
            return httpWebResponse =>
            {
                /* Try and grab an updated version number, always catch it where we can */
                string newContentVersion = httpWebResponse.Headers["User-Content-Version"];

                if (newContentVersion != null)
                {
                    ServerCmsVersion = newContentVersion;
                }
            };
        }

        /// <summary>
        /// Callback that casts the HTTP Response to the expected type,
        /// then pop and send the next request
        /// </summary>
        private HttpUtils.SuccessHandler CreateSuccessCallback<TResponse>(Action<TResponse> callback)
        {
            return response =>
            {
                // The flag is cleared before the caller's callback runs. A request submitted from
                // inside that callback is therefore sent at once, ahead of anything already
                // queued.
                _requestInProgress = false;
                HideSpinner();

                /* Pass response parsing back to requester */
                TResponse responseInfo = default(TResponse);
                try
                {
                    // This is only a cast of the object HttpUtils returned, not parsing. On
                    // failure, responseInfo stays default(TResponse), which is null for reference
                    // types, and the callback still receives it.
                    responseInfo = (TResponse)response;
                }
                catch (Exception ex)
                {
                    AnalyticsError("server_response_parse_error", "200", typeof (TResponse).Name);
                    // The cast failure is recorded to Crashlytics and logged, then the flow
                    // continues as if it had succeeded.
                    Crashlytics.RecordCustomException("server_response_parse_error", ex.Message, ex.StackTrace);
                    Debug.LogErrorFormat("Could not serialize response body to {0}\n\nResponse Body: {1}", typeof (TResponse).Name, response);
                    Debug.LogError(ex.Message);
                }

                /* Submmit next request after the main callback for this response has been called, in case of order dependency */
                if (callback != null)
                {
                    // The queue advances only after the caller's callback has run. If that
                    // callback itself sent a request, SubmitNextRequest finds the flag set, and
                    // the dequeued request is appended to the end of the queue again.
                    CallbackSynchroniser.AddCallback(() =>
                                                     {
                                                         callback(responseInfo);
                                                         SubmitNextRequest();
                                                     });
                }
                else
                {
                    // Even without a callback, the queue advances through the synchroniser, so
                    // ordering relative to other queued callbacks is kept.
                    CallbackSynchroniser.AddCallback(SubmitNextRequest);
                }
            };
        }

        /// <summary>
        /// Sets up the error callback, so the next request is sent after the original callback is processed.
        /// </summary>
        private HttpUtils.ErrorHandler CreateErrorCallback(HttpUtilsRequest request)
        {
            AnalyticOnComplete(request, AnalyticsController.DownloadAction.Fail);

            return errorResult =>
            {
                // The flag is cleared on every error, but the queue is not advanced here. Pending
                // requests wait for a later success, a retry's completion or
                // ContinueOfflineDueToError.
                _requestInProgress = false;
                HideSpinner();

                switch (errorResult.Type)
                {
                    case ErrorResult.ErrorType.HttpError:
                        HttpStatusCode statusCode = errorResult.HttpStatusCode;
                        // True means a special case has taken over (re-login, an update prompt or
                        // offline mode). False falls through to the status range checks below.
                        bool recoverable = HandleCustomHttpStatusCode(errorResult, request, errorResult.HttpResponse);

                        if (!recoverable)
                        {
                            // Statuses 400 to 499 show the restart dialog, and anything else goes
                            // to retry handling. Example: 404 shows the dialog; 502 retries and,
                            // once limits run out, can go offline.
                            bool isClientError = (int) statusCode >= 400 && (int) statusCode < 500;
                            if (isClientError)
                            {
                                ShowUnrecoverableErrorDialogue(errorResult);
                            }
                            else
                            {
                                HandleRequestRetry(request, errorResult);
                            }
                        }

                        break;

                    case ErrorResult.ErrorType.WebException:
                        switch (errorResult.WebExceptionStatus)
                        {
                            // An error callback carrying a Success status is treated as a broken
                            // invariant and thrown.
                            case WebExceptionStatus.Success:
                                throw new Exception("Error callback called with success exception status!");
                            
                            // Transient network errors and we retry connecting
                            case WebExceptionStatus.NameResolutionFailure:
                            // Transient network failures: the timeout is extended and the same
                            // request goes through the retry logic.
                            case WebExceptionStatus.ConnectFailure:
                            case WebExceptionStatus.ReceiveFailure:
                            case WebExceptionStatus.SendFailure:
                            case WebExceptionStatus.PipelineFailure:
                            case WebExceptionStatus.RequestCanceled:
                            case WebExceptionStatus.ConnectionClosed:
                            case WebExceptionStatus.SecureChannelFailure:
                            case WebExceptionStatus.KeepAliveFailure:
                            case WebExceptionStatus.Timeout:
                            case WebExceptionStatus.ProxyNameResolutionFailure:
                                // Extend the timeout just incase something went wrong and it retried too quickly

                                int timeoutIncrease = 500;

                                if (SettingsProvider != null)
                                {
                                    timeoutIncrease = SettingsProvider.NetworkSettings.TimeOutFailIncreaseMs;
                                }
                                // The extra time stays on the request, so it adds up. With 5000 ms
                                // and a 500 ms step, successive failures retry at 5500 ms and then
                                // 6000 ms.
                                request.TimeOutMs += timeoutIncrease;
                                HandleRequestRetry(request, errorResult);
                                break;
                            
                            // Something unrecoverable has happened
                            case WebExceptionStatus.ProtocolError:
                            // Protocol, trust, cache and policy failures are not retried and go
                            // straight to the restart dialog.
                            case WebExceptionStatus.TrustFailure:
                            case WebExceptionStatus.ServerProtocolViolation:
                            case WebExceptionStatus.Pending:
                            case WebExceptionStatus.UnknownError:
                            case WebExceptionStatus.MessageLengthLimitExceeded:
                            case WebExceptionStatus.CacheEntryNotFound:
                            case WebExceptionStatus.RequestProhibitedByCachePolicy:
                            case WebExceptionStatus.RequestProhibitedByProxy:
                                ShowUnrecoverableErrorDialogue(errorResult);
                                break;
                                
                            default:
                                // Any status not listed above throws, carrying the original
                                // exception as the inner exception.
                                throw new Exception("Unhandled WebExceptionStatus!:" + errorResult.WebExceptionStatus, errorResult.Exception);
                        }

                        break;

                    case ErrorResult.ErrorType.UnhandledException:
                    default:
                        // Unhandled exceptions reported by HttpUtils, and unknown error types, are
                        // rethrown wrapped.
                        throw new Exception("Unhandled exception!", errorResult.Exception);
                }
            };
        }

        /// <summary>
        /// Chooses between automatic retry, a manual retry prompt, offline mode and restart by
        /// comparing Attempts with AutomaticRetryCount and MaxRetryCount. With limits of 3 and 5:
        /// after attempts 1 and 2 it retries automatically; after attempts 3 and 4, network or 5xx
        /// errors retry automatically and other errors prompt the user; after attempt 5, network or
        /// 5xx errors go offline and others prompt a restart. With no SettingsProvider both limits
        /// are 3, so the third failure goes straight to the offline-or-restart branch.
        /// </summary>
        private void HandleRequestRetry(HttpUtilsRequest request, ErrorResult errorResult)
        {
            if (request.Attempts < request.AutomaticRetryCount)
            {
                // WaitAndRetry waits a backoff delay, then resubmits the same request object.
                StartCoroutine(WaitAndRetry(request));
            }
            else
            {
                bool shouldGoOffline = ShouldContinueOffline(errorResult);
                bool exceededMaxAttempts = request.Attempts >= request.MaxRetryCount;
                bool canRetryManually = !exceededMaxAttempts;

                if (canRetryManually)
                {
                    if (shouldGoOffline)
                    {
                        StartCoroutine(WaitAndRetry(request));
                    }
                    else
                    {
                        string message = Localiser.Localise("communication_error_message");
                        string buttonLabel = Localiser.Localise("button_retry");

                        // The prompt's retry also goes through WaitAndRetry, so a user-chosen
                        // retry still waits the backoff delay.
                        ShowErrorPrompt(message, Localiser.Localise("connection_error"), buttonLabel, () => StartCoroutine(WaitAndRetry(request)));
                    }
                }
                else
                {
                    if (shouldGoOffline)
                    {
                        // Out of attempts on a network or 5xx failure: switch to offline mode
                        // rather than blocking the user.
                        ContinueOfflineDueToError(request, errorResult);
                    }
                    else
                    {
                        string message = Localiser.Localise("max_retry_message");
                        string buttonLabel = Localiser.Localise("button_restart");
                        // Out of attempts on any other error: the only choice offered is
                        // restarting the game.
                        ShowErrorPrompt(message, Localiser.Localise("connection_error"), buttonLabel, () => BootUserBackToMainScreen());
                    }
                }
            }
        }

        /// <summary>
        /// Puts the client into offline mode. Clearing the token makes the next DoWithConnection
        /// log in again, and setting OfflineMode makes requests created later use the offline retry
        /// limits. This method and the 471 case are where the caller's error handler gets called.
        /// </summary>
        private void ContinueOfflineDueToError(HttpUtilsRequest request, ErrorResult errorResult)
        {
            _authHeader = null;
            OfflineMode = true;

            /* Trigger the original callback error handler for things like showing loader alerts */
            if (request.ErrorCallback != null)
            {
                request.ErrorCallback(errorResult);
            }

            // Submit any other requests that may already be queued and will therefore
            // have the same issue.
            if (_pendingRequests.Count > 0)
            {
                // Only one queued request is sent here. The rest follow as each one completes, or,
                // if each hits the same failure, they pass through this method one by one.
                SubmitNextRequest();
            }
        }

        /// <summary>
        /// Network-level failures and HTTP 5xx count as reasons to continue offline; for example,
        /// 503 gives true and 302 gives false.
        /// </summary>
        private static bool ShouldContinueOffline(ErrorResult errorResult)
        {
            bool shouldGoOffline = false;

            if (errorResult.Type == ErrorResult.ErrorType.WebException)
            {
                // These can only be recovered by trying again.
                shouldGoOffline = true;
            }

            // Server errors (500 and above) are treated the same way.
            if (errorResult.Type == ErrorResult.ErrorType.HttpError && (int) errorResult.HttpStatusCode >= 500)
            {
                shouldGoOffline = true;
            }
            return shouldGoOffline;
        }

        private IEnumerator WaitAndRetry(HttpUtilsRequest request)
        {
            // This is the number of the upcoming send, since SubmitRequest increments Attempts
            // when it sends.
            int attemptNum = request.Attempts + 1;
            int retryBaseMs = 750;

            if (SettingsProvider != null)
            {
                retryBaseMs = SettingsProvider.NetworkSettings.RetryBaseMs;
            }

            // NetUtils.CalculateRetryDelaySecs turns the base milliseconds and the attempt number
            // into a delay in seconds.
            float delay = NetUtils.CalculateRetryDelaySecs(retryBaseMs, attemptNum);

            yield return new WaitForSeconds(delay);

            // The flag has been false during the wait, so other requests may have gone out
            // meanwhile. If one is still in flight, this retry joins the back of the queue.
            SubmitRequest(request);
        }

        /// <summary>
        /// Fire off the next request in the "queue".
        /// </summary>
        private void SubmitNextRequest()
        {
            //Move to next pending request if there is one
            if (_pendingRequests.Count > 0)
            {
                // Oldest first: the head of the list is removed before it is submitted.
                HttpUtilsRequest nextRequest = _pendingRequests[0];
                _pendingRequests.RemoveAt(0);

                SubmitRequest(nextRequest);
            }
        }


        /// <summary>
        /// Handle the HTTP Status codes that we want to handle in a specific way.
        /// </summary>
        private bool HandleCustomHttpStatusCode(ErrorResult errorResult, HttpUtilsRequest request, object response)
        {
            bool handled = false;

            switch (errorResult.HttpStatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    // The login call is recognised by its URL suffix, built from the same
                    // formatted endpoint that Login posts to.
                    bool isLoginRequest = request.Uri.EndsWith(string.Format(kPostLoginDeviceEndpoint, Config.LoginEndpointVersion));
                    if (!isLoginRequest)
                    {
                        handled = true;
                        // Marked handled so the caller skips its 4xx handling. Reauthenticate gets
                        // a new token and then resends this request.
                        Reauthenticate(request);
                    }
                    else
                    {
                        // A 401 on the login call itself cannot be solved by logging in again.
                        ShowUnrecoverableErrorDialogue(errorResult);
                    }
                    break;

                case HttpStatusCode.Forbidden:
                    ShowUnrecoverableErrorDialogue(errorResult);
                    break;

                // 470 means the app must be updated, and 471 means the CMS content must be
                // updated. Both are handled, with no retry; a 471 fails the request, so the user's
                // sync is not left in flight across the update's restart.
                case (HttpStatusCode)470:
                    handled = true;
                    // App update required: handled with no retry and no call to the caller's error
                    // handler.
                    CMSLoadingUtils.ShowAppUpdateRequired();
                    break;

                case (HttpStatusCode)471:
                    handled = true;
                    CMSLoadingUtils.ShowCmsUpdateRequired();
                    // Of the special statuses, only 471 calls the caller's error handler directly.
                    if (request.ErrorCallback != null)
                    {
                        request.ErrorCallback(errorResult);
                    }
                    break;

                case (HttpStatusCode) kTooManyRequests:
                // Status 461 shares this branch with 429. Either one sends the client offline at
                // once, with no retry.
                case (HttpStatusCode) 461:
                    handled = true;
                    // Throttled, so switch to offline mode
                    ContinueOfflineDueToError(request, errorResult);
                    break;
            }

            // False for every status not matched above, and also for 401 on the login call and for
            // 403.
            return handled;
        }

        /// <summary>
        /// Shows a dialogue that informs the user we could not download their data for some reason, and they should select
        /// a button to restart the game.
        /// 
        /// </summary>
        /// <param name="errorResult"></param>
        private void ShowUnrecoverableErrorDialogue(ErrorResult errorResult)
        {
            string message = Localiser.Localise("communication_error_message");

            // Both confirming and dismissing the prompt restart the game.
            ShowErrorPrompt(message, Localiser.Localise("connection_error"), Localiser.Localise("button_restart"), BootUserBackToMainScreen);
        }

        /// <summary>
        /// Log in again to get a new session token, then retry the original request.
        /// </summary>
        /// <param name="request">The latest request.</param>
        public void Reauthenticate(HttpUtilsRequest request)
        {
            // On success, the original request is resubmitted unchanged, keeping its Attempts and
            // RequestId. On failure, only the token is cleared, and the original request's error
            // handler is not called. The login goes through the same queue, and because the error
            // callback has already cleared the flag, it is sent at once.
            Login(() => SubmitRequest(request),
                         errorResult => { _authHeader = null; });
        }

        /// <summary>
        /// Provides analytics summary of request object
        /// </summary>
        /// <param name="loggingFlags">Logging flags</param>
        /// <param name="logItem">Request log information</param>
        private static void OnRequestLogged(HttpUtils.LoggingFlags loggingFlags, HttpLogItem logItem)
        {
            //Logging to own elastic server
            if ((loggingFlags & HttpUtils.LoggingFlags.Remote) != 0)
            {
                // Only log items flagged Remote are forwarded; other flags are ignored here.
                Elastic.Send(logItem);
            }
        }

        /// <summary>
        /// Provides analytics summary of request object
        /// </summary>
        /// <param name="loggingFlags">Logging flags</param>
        /// <param name="errorResult">Error result object</param>
        /// <param name="logItem">Request log information</param>
        private static void OnResponseLogged(HttpUtils.LoggingFlags loggingFlags, ErrorResult errorResult, HttpLogItem logItem)
        {
            //Logging to own elastic server
            if ((loggingFlags & HttpUtils.LoggingFlags.Remote) != 0)
            {
                // Response logs follow the same Remote-only rule as request logs; errorResult is
                // not used.
                Elastic.Send(logItem);
            }
        }

        private static bool ShouldSendToCrashlytics(ErrorResult errorResult)
        {
            bool send = true;

            switch (errorResult.Type)
            { 
                case ErrorResult.ErrorType.HttpError:
                    HttpStatusCode httpStatusCode = errorResult.HttpStatusCode;

                    if (httpStatusCode == (HttpStatusCode) 470 || httpStatusCode == (HttpStatusCode) 471 || httpStatusCode == HttpStatusCode.Unauthorized)
                    {
                        send = false;
                    }

                    break;
            }

            return send;
        }

        private static void SendErrorToCrashlytics(ErrorResult errorResult, HttpLogItem logItem)
        {
            Crashlytics.SetKeyValue("data_services_uri", logItem.Uri.ToString());
            Crashlytics.SetKeyValue("data_services_method", logItem.Method);
            Crashlytics.SetKeyValue("data_services_headers", logItem.Headers);
            Crashlytics.SetKeyValue("data_services_response_time", logItem.ResponseTimeMs.ToString());

			string exceptionMessage;
			string stackTrace;

			if (errorResult.Exception != null)
			{
				exceptionMessage = errorResult.Exception.Message;
				stackTrace = errorResult.Exception.StackTrace;
			}
			else
			{
				exceptionMessage = errorResult.ToString();
				stackTrace = Environment.StackTrace;
			}

            Crashlytics.RecordCustomException("data_services_unrecoverable_error", exceptionMessage, stackTrace);
        }
    }
}
