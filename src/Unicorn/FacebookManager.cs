/*
 * Wraps the Facebook Unity SDK for the game. It logs the player in, links the Facebook token to
 * the game account through MainController's client, caches the profile name and picture in
 * PlayerPrefs and the file cache, loads friends from the game server, and sends app invites and
 * energy requests. Login, token refresh and linking share _callbackLogin and _showLoginErrors, so
 * each new Login or RefreshToken replaces the callback that later link, conflict and force-link
 * handlers report to. A successful SDK login calls FacebookLink. On an identity conflict the code
 * either loads the server snapshot for a new user or asks the player, then force-links with a flag
 * that differs between keeping and replacing progress.
 */
using UnityEngine;
using Rennelor;
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using Facebook.Unity;
using System.Linq;
using Localisation;
using Unicorn;
using Unicorn.Gateway.Api.Dto;
using Rennelor.Tools;

namespace Unicorn
{
	public class FacebookManager : MonoBehaviourSingleton<FacebookManager>
	{
		/// <summary>
		/// Set by Init and never cleared here, so any later Init call returns at once, even after
		/// the SDK has finished initializing.
		/// </summary>
		private bool _initializing = false;
		/// <summary>
		/// Friends returned by the game server. Init and Logout reset it to empty and
		/// ParseFriendsList replaces it. RequestEnergyPopup and FindFriend read it directly, so it
		/// is null until Init has run.
		/// </summary>
		public List<FacebookFriend> ListFriends;

		/// <summary>
		/// The single pending result for the login, refresh and link flow. Each failure path below
		/// invokes it with false, and Link Success invokes it with true. A newer Login or
		/// RefreshToken overwrites it.
		/// </summary>
		private Action<bool> _callbackLogin;
		private bool _showLoginErrors = true;
		private Action _callbackFriends;
		private Action<List<IPartner>> _callbackInvitableFriends;

		public bool IsFacebookLinked()
		{
			// LinkedNeedsRefresh still counts as linked here. Use
			// IsFacebookLinkedAndTokenRefreshed where only a refreshed token will do.
			return MainController.Instance.UnicornClient.FacebookStatus == FacebookLinkStatus.Linked || MainController.Instance.UnicornClient.FacebookStatus == FacebookLinkStatus.LinkedNeedsRefresh;
		}

		public bool HasAvailableFriends()
		{
			return ListFriends != null && ListFriends.Count > 0;
		}

		public bool IsFacebookLinkedAndTokenRefreshed()
		{
			return MainController.Instance.UnicornClient.FacebookStatus == FacebookLinkStatus.Linked;
		}

		public bool NeedsTokenRefresh()
		{
			return MainController.Instance.UnicornClient.FacebookStatus == FacebookLinkStatus.LinkedNeedsRefresh;
		}
	
		//
		// INITIALIZATION
		//

		public void Init()
		{
			if(_initializing)
			{
				return;
			}

			_initializing = true;

			ListFriends = new List<FacebookFriend>();

			// Both SDK callbacks passed here have empty bodies, so nothing happens when
			// initialization completes.
			FB.Init(OnInitComplete, OnHideUnity, null);
		}

		public void OnInitComplete()
		{
		}

		public void OnHideUnity(bool isGameShown)
		{
		}

		/// <summary>
		/// With no current token this falls back to a full login. Otherwise it asks the SDK to
		/// refresh, then stores the token, fetches /me and re-links with the server. On success,
		/// callbackRefresh is answered later by HandleFBLink or HandleFBLinkError, not in this
		/// method.
		/// </summary>
		public void RefreshToken(Action<bool> callbackRefresh = null)
		{
			Debug.Log("Need to refresh token");
			_callbackLogin = callbackRefresh;

			if(AccessToken.CurrentAccessToken == null)
			{
				// A refresh-driven login shows no error popups; failures still reach the callback
				// as false.
				_showLoginErrors = false;
				CallFBLogin();
			}

			else
			{
				FB.Mobile.RefreshCurrentAccessToken(delegate(IAccessTokenRefreshResult result) {

					if(string.IsNullOrEmpty(result.Error) && result.AccessToken != null)
					{
						PlayerPrefs.SetString("AccessToken", result.AccessToken.TokenString);
						FB.API("/me", HttpMethod.GET, HandleMeRequest);

						var userProfile = MainController.Instance.User;
						userProfile.FacebookLink(AccessToken.CurrentAccessToken.TokenString, HandleFBLink, HandleFBLinkError);
				
					}
					else
					{
						// A refresh error, or a result without a token, fails the flow at once
						// without contacting the game server.
						if(_callbackLogin != null)
						{
							_callbackLogin.Invoke(false);
						}
					}

				});
			}
		}

		//
		// FACEBOOK LOGIN / LINK
		//

		public void Login(Action<bool> callbackLogin = null, bool showErrors = true)
		{
			_callbackLogin = callbackLogin;
			// With showErrors false, failures are only logged and reported to the callback, with
			// no popup.
			_showLoginErrors = showErrors;

			CallFBLogin();
		}

		// Logout
		public void Logout()
		{
			// Clears the cached friends before the SDK logout so no stale friends remain for
			// FindFriend or the energy popup.
			this.ListFriends = new List<FacebookFriend>();
			FB.LogOut();
		}

		private void CallFBLogin()
		{
			List<string> perms = new List<string>();
			perms.Add("public_profile");
			perms.Add("user_friends");

			// Both permissions are read permissions. The result goes to HandleFBLogin, which is
			// shared with the publish login.
			FB.LogInWithReadPermissions(perms, HandleFBLogin);
		}

		private void HandleFBLogin(IResult result)
		{
			// Checks run in order: null, error, cancelled, then success. Each failure logs, shows
			// a popup only when _showLoginErrors is set, and reports false.
			if(result == null)
			{
				Debug.LogWarning("FB Login returned a null value");

				if(_showLoginErrors)
				{
					Error("FB Login returned a null value");
				}

				if(_callbackLogin != null)
				{
					_callbackLogin.Invoke(false);
				}

			}

			else if(!string.IsNullOrEmpty(result.Error))
			{
				Debug.LogWarning("FB Login returned an error: " + result.Error);

				if(_showLoginErrors)
				{
					Error("FB Login returned an error: " + result.Error);
				}

				if(_callbackLogin != null)
				{
					_callbackLogin.Invoke(false);
				}
			}

			else if(result.Cancelled)
			{
				Debug.LogWarning("FB Login returned a cancelled response: " + result.RawResult);

				if(_showLoginErrors)
				{
					Error("FB Login returned a cancelled response: " + result.RawResult);
				}

				if(_callbackLogin != null)
				{
					_callbackLogin.Invoke(false);
				}
			}		

			else
			{
				Debug.Log("Success");

				Debug.Log("Access Token received");
				// The token is persisted and also sent to the server below; the name and picture
				// requests run alongside the link call and do not delay it.
				PlayerPrefs.SetString("AccessToken", AccessToken.CurrentAccessToken.TokenString);

				FB.API("/me", HttpMethod.GET, HandleMeRequest);
				FB.API("/me/picture?type=large", HttpMethod.GET, HandlePictureRequest);

				var userProfile = MainController.Instance.User;
				// The login callback is not invoked here. It fires only once the server link
				// answers in HandleFBLink or HandleFBLinkError.
				userProfile.FacebookLink(AccessToken.CurrentAccessToken.TokenString, HandleFBLink, HandleFBLinkError);
			}
		}

		private void HandleFBLink(FacebookLinkResult result)
		{
			switch(result.FacebookLinkStatusCode)
			{
			
				case(FacebookLinkStatusCode.Success):
				{
					Debug.Log("Link Success");
					if(_callbackLogin != null)
					{
						_callbackLogin.Invoke(true);
					}
				} break;

				// The Facebook identity is already tied to another game account, whose snapshot
				// comes with the result.
				case(FacebookLinkStatusCode.IdentityConflict):
				{
					// New User automatically links
					if(MainController.Instance.User.NewUser)
					{
						// A new user has no local progress to lose, so the server snapshot
						// overwrites local data without asking.
						CloudLoad(result.ConflictedUserProfileAggregateSnapshot);
					}

					// Current account has progress, show popup
					else
					{

						// Loads the progress-clash prompt. Replace leads to ConfirmCloudLoad and
						// Keep leads to ConfirmCloudWrite, and each asks a second yes/no question
						// before anything is overwritten. The Android back button gives up,
						// reporting false.
						MainController.Instance.PopupController.Game.ShowPrompt(delegate(PopupUI prompt) {

							prompt.Init(Localiser.Localise("facebook_progress_clash_title"),
							            Localiser.Localise("facebook_progress_clash_text"),
							            Localiser.Localise("facebook_progress_clash_button_replace"),
							            Localiser.Localise("facebook_progress_clash_button_keep"),
							            false);
						
							// Replace
							prompt.OnConfirm += delegate() {

								MainController.Instance.PopupController.Game.HidePrompt();

								ConfirmCloudLoad(result.ConflictedUserProfileAggregateSnapshot);

							};

							// Keep Current
							prompt.OnCancel += delegate() {
								
								MainController.Instance.PopupController.Game.HidePrompt();

								ConfirmCloudWrite();

							};


							MainController.Instance.AndroidBackButton.SetBackButton(delegate() {

								MainController.Instance.PopupController.Game.HidePrompt();
								GiveUp();
							});


							// Assign Progress
							AccountClashDataHolder popupShellHolder = prompt.GetComponent<AccountClashDataHolder>();
							// Gives the prompt the conflicting account's progress so the player
							// can compare it with the current one.
							popupShellHolder.Init(result.ConflictedUserProfileAggregateSnapshot);							

							MainController.Instance.PopupController.Game.ShowPrompt(prompt);


						}, "UI/ProgressClash/UI_1920x1080");

					}

				} break;

				// Any status other than Success and IdentityConflict reports failure to the login
				// callback.
				default:
				{
					Debug.Log("Link Error: invalid access token");
					if(_callbackLogin != null)
					{
						_callbackLogin.Invoke(false);
					}
				} break;

			}
		}

		private void ConfirmCloudLoad(UserProfileAggregateSnapshot snapshot)
		{
			// Second confirmation before replacing. Yes loads the cloud snapshot; No and the third
			// delegate both give up and report false.
			MainController.Instance.PopupController.Game.ShowPrompt(Localiser.Localise("facebook_progress_clash_replace_title"),
			                                                        Localiser.Localise("facebook_progress_clash_replace_text"),
			                                                        Localiser.Localise("yes"),
			                                                        delegate() {
				CloudLoad(snapshot);
			},
			                                                        Localiser.Localise("no"),
			                                                        delegate() {
				GiveUp();
			},
			                                                        delegate() {
				GiveUp();
			} );
		}

		private void ConfirmCloudWrite()
		{
			// Mirror of ConfirmCloudLoad. Yes force-links keeping the current progress; the other
			// two choices give up.
			MainController.Instance.PopupController.Game.ShowPrompt(Localiser.Localise("facebook_progress_clash_keep_title"),
			                                                        Localiser.Localise("facebook_progress_clash_keep_text"),
			                                                        Localiser.Localise("yes"),
			                                                        CloudWrite,
			                                                        Localiser.Localise("no"),
			                                                        delegate() {
				GiveUp();
			},
			                                                        delegate() {
				GiveUp();
			} );
			
		}

		/// <summary>
		/// Overwrites the local snapshot before the server call, so local data is already replaced
		/// even if the force link then fails. The boolean is false here and true in CloudWrite;
		/// that is the only difference between the two server calls.
		/// </summary>
		void CloudLoad(UserProfileAggregateSnapshot snapshot)
		{
			MainController.Instance.User.OverwriteLocalSnapshot(snapshot);
			Unicorn.Net.DataServicesClient client = MainController.Instance.UnicornClient;
			client.FacebookForceLink(AccessToken.CurrentAccessToken.TokenString,
                         false,
                         HandleForceLink,
                         HandleForceLinkError);
		}

		void CloudWrite()
		{
			Unicorn.Net.DataServicesClient client = MainController.Instance.UnicornClient;
			client.FacebookForceLink(AccessToken.CurrentAccessToken.TokenString,
                         true,
                         HandleForceLink,
                         HandleForceLinkError);
		}

		void HandleForceLink(ForceLinkWithFacebookResult result)
		{
			// Only ErrorGeneric is treated as failure; any other status shows the sync prompt. The
			// success path never invokes _callbackLogin. After the player presses continue, game
			// systems are cleaned up and the game restarts.
			if(result.StatusCode == FacebookForceLinkStatusCode.ErrorGeneric)
			{
				HandleForceLinkError(null);
				return;
			}

			MainController.Instance.PopupController.Game.ShowPrompt(Localiser.Localise("facebook_cloud_sync_title"),
			                                                        Localiser.Localise("facebook_cloud_sync_text"),
			                                                        Localiser.Localise("button_continue"),
			                                                        delegate()
			                                          {
				MainController.Instance.CleanupGameSystems();
				MainController.Instance.RestartGame();
			} );
		}

		void HandleForceLinkError(Rennelor.Tools.Net.ErrorResult result)
		{
			Debug.Log("Force Link Error: " + (result != null ? result.ToString() : "null"));
			if(_callbackLogin != null)
			{
				_callbackLogin.Invoke(false);
			}
		}

		/// <summary>
		/// Backing out of the conflict is reported like a link error with a null result, so the
		/// login callback receives false.
		/// </summary>
		void GiveUp()
		{
			HandleFBLinkError(null);
		}

		private void HandleFBLinkError(Rennelor.Tools.Net.ErrorResult result)
		{
			Debug.Log("Link Error: " + (result != null ? result.ToString() : "null"));
			if(_callbackLogin != null)
			{
				_callbackLogin.Invoke(false);
			}
		}

		/// <summary>
		/// Requests publish permission and sends the result through the same HandleFBLogin. A
		/// successful publish login therefore stores the token and re-links the account as well.
		/// </summary>
		private void CallFBLoginForPublish()
		{
			var perms = new List<string>(){"publish_actions"};
			FB.LogInWithPublishPermissions(perms, HandleFBLogin);
		}

		private void HandleMeRequest(IResult result)
		{
			if(result == null)
			{
				Debug.LogWarning("Could not get /me from facebook API");
			}

			else
			{
				// The name is stored only when the response carries it; GetUserName reads it back.
				if(result.ResultDictionary.ContainsKey("name"))
				{
					PlayerPrefs.SetString("FacebookName", (string)result.ResultDictionary["name"]);
				}
			}
		}

		private void HandlePictureRequest(IGraphResult result)
		{
			if(result == null)
			{
				Debug.LogWarning("Could not get /me/picture from facebook API");
			}

			else
			{
				// Silhouette placeholders delete the stored picture key and return, so their
				// texture is never cached. Otherwise the URL is stored first and may then be
				// replaced by the texture check below.
				if(result.ResultDictionary != null && result.ResultDictionary.ContainsKey("data"))
				{
					Dictionary<string, object> resultData = (Dictionary<string, object>)result.ResultDictionary["data"];

					if(resultData.ContainsKey("is_silhouette") && (bool)resultData["is_silhouette"])
					{
						PlayerPrefs.DeleteKey("FacebookPicture");
						return;
					}

					else
					{
						PlayerPrefs.SetString("FacebookPicture", (string)resultData["url"]);
					}
				}

				Texture2D profilePic = result.Texture;

				if(profilePic != null)
				{
					// Only square textures are cached. For example, a 200x200 image is written as
					// JPG and the key becomes "cached", while a 200x150 image clears the key, so
					// GetUserImage returns null.
					if(profilePic.width != profilePic.height)
					{
						PlayerPrefs.DeleteKey("FacebookPicture");
					}

					else
					{
						PlayerPrefs.SetString("FacebookPicture", "cached");
						FileManager.WriteFileToCache("User/FacebookPicture.jpg", result.Texture.EncodeToJPG());
					}
				}
			}
		}

		//
		// FRIENDS
		//

		public void GetFriendsList(Action callbackFriends = null)
		{
			// When not linked, this returns without storing or invoking the callback. A server
			// error is only logged and never calls the callback either.
			if(!IsFacebookLinked())
			{
				return;
			}

			_callbackFriends = callbackFriends;

			Unicorn.Net.DataServicesClient client = MainController.Instance.UnicornClient;
			client.GetFacebookFriends(ParseFriendsList, delegate (Rennelor.Tools.Net.ErrorResult result) {
				Debug.LogError("error: couldn't load friends " + result.HttpResponse);
			});
		}

		private void ParseFriendsList(FacebookFriendsResult result)
		{
			// A null friends array keeps the previous list and skips the callback.
			if(result.Friends == null)
			{
				return;
			}

			this.ListFriends = new List<FacebookFriend>();

			foreach(FacebookFriendResult friendResult in result.Friends)
			{
				FacebookFriend friend = new FacebookFriend();
				friend.Id = friendResult.UserId;
				friend.IdentityType = friendResult.IdentityType;
				friend.FacebookId = friendResult.FacebookId;
				friend.Name = friendResult.FacebookName;
				friend.BeastsIdentified = friendResult.BeastsIdentified;
				friend.SceneScores = friendResult.SceneScores;
				friend.Silhouette = false;
				friend.BeastQuestsCompleted = friendResult.BeastQuestsCompleted;
				friend.HighestScore = friendResult.HighestScore;
				friend.LevelProgress = friendResult.LevelProgress;
				friend.TotalSceneObjectsFound = friendResult.TotalSceneObjectsFound;

				// Stored hints default to 1. Only for a friend who last logged in less than a day
				// ago do consecutive playing days count, clamped to 1..MaxHintsAvailable. With 5
				// days and a max of 3 the result is 3, with 0 days it is 1, and with a login 30
				// hours ago it is 1.
				var elapsedTime = (DateTime.UtcNow - friendResult.LastLoginTimeUtc);
				// The TimeSpan is one day (1 day, 0 hours), so the cutoff above is 24 hours.
				var oneDay = new TimeSpan(1, 0, 0, 0);

				friend.StoredHints = 1;
				if(elapsedTime < oneDay)
				{
					friend.StoredHints = Mathf.Clamp(friendResult.LastConsecutivePlayingDays, 1, MainController.Instance.CMSData.HiddenObjectSceneSettings.MaxHintsAvailable);
				}

				this.ListFriends.Add(friend);

				// Pictures are cached under the server user Id but fetched by FacebookId.
				// Silhouette stays true until a square image is downloaded. The download runs
				// asynchronously, so _callbackFriends below can fire before Silhouette flips to
				// false.
				if(!FileManagerUtils.DoesFileExistInCache("Friends/" + friend.Id + ".jpg"))
				{
					friend.Silhouette = true;

					FB.API("/" + friendResult.FacebookId + "/picture?type=large", HttpMethod.GET, delegate(IGraphResult fbResult) {

						if(fbResult.Texture != null)
						{
							if(fbResult.Texture.width != fbResult.Texture.height)
							{
								friend.Silhouette = true;
							}

							else
							{
								FileManager.WriteFileToCache("Friends/" + friend.Id + ".jpg", fbResult.Texture.EncodeToJPG());
								friend.Silhouette = false;
							}
						}
					});
				}
			}

			if(_callbackFriends != null)
			{
				_callbackFriends();
			}
		}

		public string GetUserName()
		{
			if(!IsFacebookLinked())
			{
				return null;
			}
			
			if(!PlayerPrefs.HasKey("FacebookName"))
			{
				return null;
			}
			
			return PlayerPrefs.GetString("FacebookName");
		}

		public string GetUserBakedImage()
		{
			var identity = MainController.Instance.User.GetIdentity();
			// Depends only on the game identity type, not on any Facebook data: witch, wizard, or
			// neutral for anything else.
			if(identity.IdentityType == IdentityType.Witch)
			{
				return "witch_png";
			}
			else if(MainController.Instance.User.GetIdentity().IdentityType == IdentityType.Wizard)
			{
				return "wizard_png";
			}
			return "neutral_png";
		}

		public string GetUserImage()
		{
			if(!IsFacebookLinked())
			{
				return null;
			}
			
			// A path is returned only when the account is linked, the PlayerPrefs key exists and
			// the JPG is actually in the cache.
			if(!PlayerPrefs.HasKey("FacebookPicture"))
			{
				return null;
			}

			if(!FileManagerUtils.DoesFileExistInCache("User/FacebookPicture.jpg"))
			{
				return null;
			}

			return FileIO.GetCachePath(true) + "/User/FacebookPicture.jpg";
		}



		//
		// REQUEST / INVITE 
		//

		// Invite Pop Up

		public bool IsFriendRequestable(IPartner friend)
		{
			// RequestEnergy writes these keys as round-trip ISO timestamps. A friend is
			// requestable when no key exists, when at least a day has passed, or when parsing
			// fails. For example, a request at 10:00 allows another from 10:00 the next day.
			if(!PlayerPrefs.HasKey("requested_" + friend.GetId()))
			{
				return true;
			}

			string ISO = PlayerPrefs.GetString("requested_" + friend.GetId());

			Debug.Log(ISO);
			DateTimeOffset result;

			bool isRequestable = false;

			try
			{
				result = DateTimeOffset.Parse(ISO, CultureInfo.InvariantCulture);
				isRequestable = result.AddDays(1) <=  DateTimeOffset.Now;

			}

			catch(Exception ex)
			{
				Debug.LogWarning(string.Format("FacebookManager Exception: {0}", ex));
				isRequestable = true;
			}

			return isRequestable;
		}


		public void InviteFriendsPopup(float z)
		{
			// Runs only once the client has a connection. A token marked for refresh is refreshed
			// first, and the invite is sent only if that succeeds.
			MainController.Instance.UnicornClient.DoWithConnection( delegate() {
			
				// Attempt To Refresh Brief Tokens
				if(NeedsTokenRefresh())
				{
					
					MonoBehaviourSingleton<FacebookManager>.Instance.RefreshToken( delegate(bool success) {
						if(success) {
							
							HandleInviteFriends();
						} else {
						
							Error("couldn't refresh token");
						}

					} );
				}
				
				// No Refresh Needed
				else
				{
					HandleInviteFriends();
				}

			}, delegate (Rennelor.Tools.Net.ErrorResult result) {
				Error(result.HttpResponse.ToString());
			});		
		}
	
		private void HandleInviteFriends()
		{
			// The invite URL is always used. The preview image is attached only when an image URL
			// is configured, and is passed as null otherwise.
			if (MainController.Instance.CMSData.RateAppSettings.AppImageURL != null && MainController.Instance.CMSData.RateAppSettings.AppImageURL != string.Empty) {
				FB.Mobile.AppInvite(
					new Uri(MainController.Instance.CMSData.RateAppSettings.AppInviteURL),
					new Uri(MainController.Instance.CMSData.RateAppSettings.AppImageURL),
					HandleNewCallbackInviteFriends);
			} else {
				FacebookDelegate<IAppInviteResult> handleNewCallbackInviteFriends = HandleNewCallbackInviteFriends;
				FB.Mobile.AppInvite(
					new Uri(MainController.Instance.CMSData.RateAppSettings.AppInviteURL),
					null,
					handleNewCallbackInviteFriends);
			}
		}
	
		private void HandleNewCallbackInviteFriends(IResult result) {
			// An invite error shows a popup but does not stop the method. The analytics event is
			// sent whenever the result dictionary is non-null.
			if (result.Error != null) {
				Error(result.Error);
			}
				
			IDictionary<string, object> inviteResult = result.ResultDictionary;
			if (inviteResult != null) {
				User user = MainController.Instance.User;
				if (user != null) {
					Dictionary<string, string> payload = new Dictionary<string, string>();
					if (payload != null) {
						user.SetDefaultSwrveData (ref payload);
						if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null) {
							SwrveComponent.Instance.SDK.NamedEvent("social.friend_requested", payload);
						}
					}
				}
			}
		}

		// Request Energy

		public void RequestEnergyPopup(float z)
		{
			// Friends are passed as IPartner. IsFriendRequestable lets the list mark friends asked
			// within the last day, and the selected friends come back through
			// HandleCallbackRequestEnergy.
			FacebookFriendsList friendsList = FacebookFriendsList.Instantiate(z);
			friendsList.Init(Localiser.Localise("request_energy_title"),
			                 Localiser.Localise("request_energy_button"),
			                 ListFriends.ConvertAll<IPartner>((FacebookFriend friend) => { return friend; }),
			                 HandleCallbackRequestEnergy,
			                 MonoBehaviourSingleton<FacebookManager>.Instance.IsFriendRequestable,
			                 Localiser.Localise("request_energy_already_requested"),
			                 Localiser.Localise("request_energy_empty"));
			
			friendsList.gameObject.SetActive(true);
		}

		private void HandleCallbackRequestEnergy(List<IPartner> friends)
		{
			RequestEnergy(friends);
		}
		
		/// <summary>
		/// The counters are captured by every response lambda, and the popup closes when the last
		/// reply arrives, whether it succeeded or failed. For example, with 3 friends and one
		/// failure, the third reply shows the error popup. An empty list returns before any popup
		/// is shown.
		/// </summary>
		public void RequestEnergy(List<IPartner> friends)
		{
			int friendsParsed = 0;
			int friendsTotal = friends.Count;
			int friendsError = 0;
			bool httpError = false;

			if(friends.Count == 0)
			{
				return;
			}

			MainController.Instance.PopupController.Game.ShowPrompt(delegate(PopupUI ui) {
				MainController.Instance.PopupController.Game.FadeInAbstractBackgroundForPrompt(ui);
			
				ui.Init("", Localiser.Localise("energy_requesting_in_progress", new string[]{"0"}), Localiser.Localise("button_ok"));
				// The OK button stays hidden, so the progress popup can only be closed by
				// CloseRequestPopup.
				ui.GetSingleConfirmButton().gameObject.SetActive(false);

			}, "UI/GenericPopup/UI_1920x1080");

			foreach(IPartner friend in friends)
			{
				// The timestamp is written before the request is sent, so a friend counts as
				// requested for a day even if the request fails.
				PlayerPrefs.SetString("requested_" + friend.GetId(), DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture));

				MainController.Instance.UnicornClient.RequestEnergyFromFriend(friend.GetId(), (AskForEnergyResponse response) => {

					friendsParsed++;

					if(response.StatusCode != EnergyRequestResponseStatusCode.Succeeded)
					{
						friendsError++;
					}

					if(friendsParsed >= friendsTotal)
					{
						CloseRequestPopup(friendsError > 0);
					}

				}, (Rennelor.Tools.Net.ErrorResult error) => { 
					friendsParsed++;
					friendsError++;

					if(friendsParsed >= friendsTotal)
					{
						CloseRequestPopup(friendsError > 0);
					}

					if(httpError)
					{
						return;
					}

				});
			}
		}

		private void CloseRequestPopup(bool error)
		{	
			// The progress popup is hidden first, then a single error popup is shown if any
			// request failed, otherwise a success popup.
			MainController.Instance.PopupController.Game.HidePrompt();

			if(error)
			{
				MainController.Instance.PopupController.Error.ShowPrompt(Localiser.Localise("dialogue_heading_error"),
				                                                         Localiser.Localise("energy_requesting_error"),
				                                                         Localiser.Localise("button_ok"));
			}
			
			else
			{
				MainController.Instance.PopupController.Game.ShowPrompt(Localiser.Localise("dialogue_heading_energy_request_sent"),
				                                                    Localiser.Localise("energy_requesting_success"),
				                                                    Localiser.Localise("button_ok"));
			}
		}

		//
		// UTILS
		//

		public FacebookFriend FindFriend(string userId)
		{
			// Returns the first friend whose id matches, or null when there is none.
			return ListFriends.Find((FacebookFriend entry) => { return entry.GetId() == userId; });
		}

		private void Error(string text)
		{
			// The detailed text goes only to the log; the player sees a generic localized error
			// prompt.
			Debug.LogError(text);
			MainController.Instance.PopupController.Game.ShowPrompt(Localiser.Localise("facebook_error_title"), Localiser.Localise("facebook_error_text"), Localiser.Localise("button_ok"));
		}

	}
}
