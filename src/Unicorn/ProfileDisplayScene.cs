/*
 * Shows a profile page, either the local player's or, when the session has queued a Facebook
 * friend, that friend's, built from their stats plus CMS lookups for location names and quest
 * tiers. Init prepares the mailbox popup, picks one of the two paths, clears the queued friend so
 * it is shown once, and hides the user stat bar. Each path instantiates the profile UI prefab and
 * hands it display strings and callbacks; the back action loads _sceneToReturnTo, which the chosen
 * path sets. While the mailbox is open the Android back button points at its close action, which
 * restores the profile's back action.
 */
using UnityEngine;
using Unicorn.Gateway.Api.Dto;
using Rennelor;
using Localisation;
using System;
using CMS;


namespace Unicorn
{
	public class ProfileDisplayScene : SceneController
	{
		public const float kZOverlay = -5;
		
		Unicorn.Mailbox.MailboxUI _mailboxPopup;
		
		private ProfileDisplayUI _profileDisplayUI;
		/// <summary>
		/// Scene loaded by OnProfileDisplayBack; set by whichever show path ran.
		/// </summary>
		private SceneManager.SceneName _sceneToReturnTo;
		
		protected override void Init()
		{
			base.Init();
			
            // The mailbox popup is created before either profile path so that ShowMailboxUI has it
            // ready.
            SetupMailboxPopup();
            
            if ( SessionState.Instance.FacebookFriendForProfile != null )
            {
                ShowFacebookFriendProfile(SessionState.Instance.FacebookFriendForProfile);
                
                // Cleared after use, so the next time this scene opens it shows the player's own
                // profile unless a friend has been queued again.
                SessionState.Instance.FacebookFriendForProfile = null;
            }
            else
            {
            			
    			ShowProfileDisplayUI();
            }
            
            Rennelor.MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().SetActive(false);
        }

		/// <summary>
		/// Creates the case hub background at depth 2, instantiates the profile prefab from
		/// Resources at z 1, and caches its ProfileDisplayUI; that reference is null if the prefab
		/// lacks the component, which both callers check.
		/// </summary>
		private void InstantiateProfileDisplayUI()
		{
			Rennelor.MonoBehaviourSingleton<MainController>.Instance.BackgroundController.CreateCaseHubBackgroundAtDepth(2f);
			
			GameObject uiGO = UnityEngine.Object.Instantiate(Resources.Load("UI/ProfileDisplay/UI_ProfileDisplay_1920x1080")) as GameObject;

            uiGO.transform.position = Vector3.forward;

            _profileDisplayUI = uiGO.GetComponent<ProfileDisplayUI>();
		}
		
		private void ShowProfileDisplayUI()
		{
			InstantiateProfileDisplayUI();
			
			if ( _profileDisplayUI == null )
			{
				return;
			}
			
			CMSData cmsData = Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData;
			
			User user = Rennelor.MonoBehaviourSingleton<MainController>.Instance.User;
			
			string highestScoringScene = "";
            string highestScoringLocationName = "";
            
			// The out parameter receives the scene key of the best hidden-object score.
			int highestHiddenObjectScore = user.GetHiddenObjectHighScore(out highestScoringScene);

            // Scene keys are looked up in the regular scene definitions first, then in the bonus
            // definitions, which carry their own location name; a key found in neither leaves the
            // name empty.
            if ( highestScoringScene != "" )
            {
                if ( cmsData.HiddenObjectSceneDefinitionsData.ContainsKey(highestScoringScene) )
                {
                    highestScoringLocationName = cmsData.HiddenObjectSceneDefinitionsData[highestScoringScene].Location.Name;
                }
                else if ( cmsData.HiddenObjectSceneBonusDefinitionData.ContainsKey(highestScoringScene) )
                {
                    highestScoringLocationName = cmsData.HiddenObjectSceneBonusDefinitionData[highestScoringScene].LocationNameOverride;
                }
            }
            
            int numberOfBeasts = user.GetBeastsEncounteredNumber(cmsData.CasesData);
            
			// Counts are formatted with "N0" in Locale.Culture, giving group separators and no
			// decimals; for example, 12345 becomes "12,345" in an English culture. The final
			// delegate forces the monthly bonus check.
			_profileDisplayUI.Init(user.GetProfileFullName(), user.GetLevel().ToString(), numberOfBeasts.ToString(),
				user.TotalSceneObjectsFound.ToString("N0", Locale.Culture),
                highestHiddenObjectScore.ToString("N0", Locale.Culture), highestScoringLocationName,
                user.GetQuestsCompletedByTier(Quest.QuestTier.Bronze).ToString(),
                user.GetQuestsCompletedByTier(Quest.QuestTier.Silver).ToString(),
                user.GetQuestsCompletedByTier(Quest.QuestTier.Gold).ToString(),
                Rennelor.MonoBehaviourSingleton<FacebookManager>.Instance.IsFacebookLinked(),
                Rennelor.MonoBehaviourSingleton<FacebookManager>.Instance.GetUserImage(),
                Rennelor.MonoBehaviourSingleton<FacebookManager>.Instance.GetUserBakedImage(),
                OnProfileDisplayBack,
                ShowMailboxUI,
                ShowAchievementsOnMobile,
                LoginToFacebook,
                delegate { Rennelor.MonoBehaviourSingleton<MainController>.Instance.MonthlyBonusController.CheckIfRequired(MonthlyBonusController.ForceShow.True); });
			
			Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(OnProfileDisplayBack);
            
			// Back normally returns to the previous scene. When the profile was opened from the
			// profile button it returns to CaseSelect instead, and the flag is reset so that this
			// override applies only once.
			_sceneToReturnTo = SceneManager.GetPreviousScene();
			
			if(SessionState.Instance.WasProfileSetupFromProfileButton)
			{
				_sceneToReturnTo = SceneManager.SceneName.CaseSelect;
				
                SessionState.Instance.WasProfileSetupFromProfileButton = false;
			}
		}
		
        private void ShowFacebookFriendProfile(FacebookFriend friend)
        {
            if ( friend != null )
            {
    			InstantiateProfileDisplayUI();
    			
                if ( _profileDisplayUI != null )
                {
                    // The friend's best scene is recovered from their highest score, then mapped
                    // to a location name the same way as for the player.
                    string highestScoringScene = friend.GetSceneWithScore(friend.HighestScore);
                    
                    CMSData cmsData = Rennelor.MonoBehaviourSingleton<MainController>.Instance.CMSData;
                    string highestScoringLocationName = "";
                    if ( highestScoringScene != "" )
                    {
                        if ( cmsData.HiddenObjectSceneDefinitionsData.ContainsKey(highestScoringScene) )
                        {
                            highestScoringLocationName = cmsData.HiddenObjectSceneDefinitionsData[highestScoringScene].Location.Name;
                        }
                        else if ( cmsData.HiddenObjectSceneBonusDefinitionData.ContainsKey(highestScoringScene) )
                        {
                            highestScoringLocationName = cmsData.HiddenObjectSceneBonusDefinitionData[highestScoringScene].LocationNameOverride;
                        }
                    }
                    
                    // Friends carry only completed quest names, so tiers are counted by looking
                    // each name up in CMS; names missing from CMS, or with any other tier, are not
                    // counted. For example, [q1, q2, qX] with q1 Bronze, q2 Gold and qX unknown
                    // gives 1, 0, 1.
                    int bronzeQuestsCompleted = 0;
                    int silverQuestsCompleted = 0;
                    int goldQuestsCompleted = 0;
                    if ( friend.BeastQuestsCompleted != null )
                    {
                        for ( int i=0; i<friend.BeastQuestsCompleted.Count; i++ )
                        {
                            string questName = friend.BeastQuestsCompleted[i];
                            if ( cmsData.QuestsData.ContainsKey(questName) )
                            {
                                Quest quest = cmsData.QuestsData[questName];
                                
                                if ( quest.Tier == Quest.QuestTier.Bronze )
                                {
                                    bronzeQuestsCompleted++;
                                }
                                else if ( quest.Tier == Quest.QuestTier.Silver )
                                {
                                    silverQuestsCompleted++;
                                }
                                else if ( quest.Tier == Quest.QuestTier.Gold )
                                {
                                    goldQuestsCompleted++;
                                }
                            }
                        }
                    }
                    
                    _profileDisplayUI.InitForFriend(friend.GetName(), friend.GetLevel().ToString(), friend.BeastsIdentified.ToString(),
                        friend.TotalSceneObjectsFound.ToString("N0", Locale.Culture),
                        friend.HighestScore.ToString("N0", Locale.Culture), highestScoringLocationName,
                        bronzeQuestsCompleted.ToString(),
                        silverQuestsCompleted.ToString(),
                        goldQuestsCompleted.ToString(),
                        friend.GetWebPortrait(), friend.GetBakedPortrait(),
                        OnProfileDisplayBack);
                    
                    Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(OnProfileDisplayBack);
                    
                    // A friend's profile returns to CaseHub whatever the previous scene was.
                    _sceneToReturnTo = SceneManager.SceneName.CaseHub;
                }
            }
        }
		
		private void OnProfileDisplayBack()
		{
			Rennelor.MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
			
			SceneManager.LoadScene(_sceneToReturnTo);
		}
		
		private void LoginToFacebook()
		{
			// On a successful login, the signup event is sent tagged with this screen's source if
			// a user exists, and the profile's Facebook status is refreshed; a failed login
			// changes nothing here.
			Rennelor.MonoBehaviourSingleton<FacebookManager>.Instance.Login(delegate(Boolean success){
				if(success)
				{	
					User user = Rennelor.MonoBehaviourSingleton<MainController>.Instance.User;
					if( user != null )
					{
						user.SendFBSignupEvent("profile_display");
					}
									
					OnFacebookLogin();
				}
			}, true);
		}
		
		private void OnFacebookLogin()
		{
            // Pushes the linked state and the current user images to the profile UI; the mailbox's
            // own Facebook login callback also uses this.
            _profileDisplayUI.SetFacebookStatus(true, Rennelor.MonoBehaviourSingleton<FacebookManager>.Instance.GetUserImage(), Rennelor.MonoBehaviourSingleton<FacebookManager>.Instance.GetUserBakedImage());
		}
		
		/// <summary>
		/// Setup Methods
		/// </summary>
		private void SetupMailboxPopup()
		{
            // The popup is instantiated once per scene Init; ShowMailboxUI only activates and
            // re-initialises it.
            _mailboxPopup = Unicorn.Mailbox.MailboxUI.Instantiate(kZOverlay);
		}
		
		/// <summary>
		/// Mailbox Methods
		/// </summary>
		private void ShowMailboxUI()
		{
		    UnityEngine.Debug.Log("ShowMailboxUI called!");
            
            // Re-initialised on every open so it lists the user's current messages; after this,
            // the Android back button closes the mailbox instead of leaving the profile.
            InitMailbox();
            
			Rennelor.MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
			
			Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(HideMailboxUI);
		}

		private void InitMailbox()
		{
			User user = Rennelor.MonoBehaviourSingleton<MainController>.Instance.User;
            _mailboxPopup.gameObject.SetActive(true);
            _mailboxPopup.Init(user.GetMailboxMessages(),
                new Unicorn.Mailbox.MailboxUI.Callbacks {
                    _onAccept = AcceptMessage,
                    _onDecline = DeclineMessage,
                    _onBack = HideMailboxUI,
                    _onFacebookLogin = delegate {
                        OnFacebookLogin();
                    }});           
		}

		void AcceptMessage(MailboxMessage message)
		{
		}
		
		void DeclineMessage(MailboxMessage message)
		{
		}

		void HideMailboxUI()
		{
		    // Refreshes the profile's mailbox indicator so it reflects the mailbox after use, then
		    // hides the popup and hands the Android back button back to the profile.
		    _profileDisplayUI.UpdateMailboxIndicator();
			
			_mailboxPopup.gameObject.SetActive(false);
            
			Rennelor.MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
			
			Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(OnProfileDisplayBack);
		}
		
		private void ShowAchievementsOnMobile()
		{
			// There are three outcomes: off mobile, a fixed prompt explains the restriction; on
			// mobile, an authenticated player sees the achievements UI directly; otherwise a
			// prompt runs Authenticate on OK and does nothing on cancel.
			if (Application.isMobilePlatform)
			{
                if ( Rennelor.MonoBehaviourSingleton<MainController>.Instance.Achievements.IsAuthenticated )
                {
				    Rennelor.MonoBehaviourSingleton<MainController>.Instance.Achievements.ShowAchievementsUI();
                }
                else
                {
                    string titleMsg = Localiser.Localise("authentication_android_authenticate_title");
                    string textMsg = Localiser.Localise("authentication_android_authenticate_msg");
                    string mainButtonText = Localiser.Localise("button_ok");
                    string cancelButtonText = Localiser.Localise("button_cancel");
                    
                    Rennelor.MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(titleMsg, textMsg, mainButtonText, Authenticate, cancelButtonText,delegate{});
                }
			}
			else
			{
				Rennelor.MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt("Device Only", "You only have Achievements on iOS or Android");
			}
		}

        private void Authenticate()
        {
            // Shows the achievements UI once authentication succeeds, or the authentication
            // failure message if it fails.
            Rennelor.MonoBehaviourSingleton<MainController>.Instance.Achievements.Authenticate(delegate
                                        {
                                            Rennelor.MonoBehaviourSingleton<MainController>.Instance.Achievements.ShowAchievementsUI();
                                        },
                                        delegate
                                        {
                                            Rennelor.MonoBehaviourSingleton<MainController>.Instance.Achievements.ShowAuthenticationFailedMsg();
                                        });
        }
	}
}
