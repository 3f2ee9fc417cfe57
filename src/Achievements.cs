/*
 * Signs the player in to Google Play Games through Unity's Social API and keeps achievement
 * progress in step with the number of beasts the player has encountered. Authenticate shows a
 * spinner, starts sign-in with an optional CMS timeout, and sends the outcome to
 * OnAuthenticateResult. That handler saves sign-in flags in PlayerPrefs, runs the caller's
 * callbacks, sends a one-time analytics event and starts a progress refresh. A refresh loads the
 * platform's achievement states asynchronously and queues only changed percentages in
 * _achievementsToUpdate. Update must run each frame while signed in, and it sends that queue one
 * report at a time.
 */
using System.Collections;
using System.Collections.Generic;
using GooglePlayGames;
using UnityEngine;
using UnityEngine.SocialPlatforms;
using Localisation;
using Swrve;
using Unicorn;

public class Achievements
{
    /// <summary>
    /// HasFailedToAuthenticate is kept only in memory, so each new instance may try auto-login
    /// again, unlike the flags stored in PlayerPrefs.
    /// </summary>
    public Achievements() { HasFailedToAuthenticate = false;}

    public bool IsAuthenticated
    {
        get { return Social.localUser != null && Social.localUser.authenticated; }
    }

    /// <summary>
    /// True once sign-in has succeeded, has failed during this instance's life, or was ended by
    /// SignOutAndroid; any of these stops an automatic attempt.
    /// </summary>
    public bool ShouldNotAutoLogin
    {
        get { return IsAuthenticated || HasFailedToAuthenticate || HasManuallyLoggedOut; }
    }

    public bool HasFailedToAuthenticate { get; private set; }
    public bool HasEverSuccessfullyAuthenticated 
    {
        // Stored in PlayerPrefs; this class sets it to 1 on a successful sign-in and never resets
        // it.
        get { return  PlayerPrefs.GetInt( kAuthenticatedOnceAlready, 0 ) == 1; }
    }
    public bool HasManuallyLoggedOut
    {
        // SignOutAndroid sets this to 1, and the next successful sign-in sets it back to 0.
        get { return PlayerPrefs.GetInt(kManuallyLoggedOut, 0) == 1; }
    }

    /// <summary>
    /// These are the callbacks from the latest Authenticate call; a later call replaces them, so
    /// only the newest caller hears the result.
    /// </summary>
    private System.Action _onFailedToAuthenticate;
    private System.Action _onAuthenticated;

    /// <summary>
    /// Seconds the spinner stays up after a result, counted in frame deltas by
    /// HideActivityIndicator.
    /// </summary>
    private const float kSpinnerHideTime = 0.13f;
    private const string kAuthenticatedOnceAlready = "SuccessfullyAuthenticated";
    private const string kManuallyLoggedOut = "ManuallyLoggedOut";

    public void Authenticate(System.Action onAuthenticated, System.Action onFailedToAuthenticate)
    {
        _onAuthenticated = onAuthenticated;
        _onFailedToAuthenticate = onFailedToAuthenticate;

        PlayGamesPlatform.Activate();
        
        // The spinner is hidden only by OnAuthenticateResult, through HideActivityIndicator.
        MainController.Instance.PopupController.ShowSpinner();

        float timeOut = 0;

        if (MainController.Instance.CMSData != null)
        {
            timeOut = MainController.Instance.CMSData.MiscSettings.AchievementsManualTimeout;
        }

        // A positive CMS timeout runs the guarded coroutine; zero, a negative value or missing CMS
        // data waits on the platform with no limit.
        if (timeOut > 0)
        {
            MainController.Instance.StartCoroutine(AttemptAuthenticateRoutine(timeOut));
        }
        else
        {
            Social.localUser.Authenticate(OnAuthenticateResult);
        }
    }


    /// <summary>
    /// Races the platform callback against a timer, and whichever finishes first delivers the
    /// result. For example, with a timeout of 5 and a reply after 7 seconds, failure is reported at
    /// 5 and the late success is dropped.
    /// </summary>
    private IEnumerator AttemptAuthenticateRoutine(float manualTimeout)
    {
        bool timedOut = false;
        bool authCompleted = false;

        Social.localUser.Authenticate(
            (bool success) =>
            {
                authCompleted = true;
                if (!timedOut)
                {
                    OnAuthenticateResult(success);
                }
            });

        // The routine waits the full timeout even after an early reply; authCompleted then stops a
        // second result from being delivered.
        yield return new WaitForSeconds( manualTimeout );

        timedOut = true;

        if (!authCompleted)
        {
            OnAuthenticateResult(false);
        }
    }

    /// <summary>
    /// Sends the login.googleplay_signup event at most once per user, guarded by a saved analytics
    /// flag that needs a user snapshot. The flag is set even when the Swrve SDK is unavailable, so
    /// a skipped event is not sent later.
    /// </summary>
    public void SetSwrveAuthenticatedEvent()
    {
        if (IsAuthenticated)
        {
            Unicorn.User user = MainController.Instance.User;

            if (user != null && user.HasSnapshot())
            {
                if (GooglePlayGames.PlayGamesPlatform.Instance != null)
                {
                    if (!user.GetAnalyticsFlag(Unicorn.User.Analytics.Flag.FirstGooglePlaySignin))
                    {
                        Dictionary<string, string> sessionCounts = new Dictionary<string, string>();

                        if (sessionCounts != null)
                        {
                            sessionCounts.Add("display_name", GooglePlayGames.PlayGamesPlatform.Instance.GetUserDisplayName());
                            sessionCounts.Add("user_id", GooglePlayGames.PlayGamesPlatform.Instance.GetUserId());

                            user.SetDefaultSwrveData(ref sessionCounts);

                            if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null)
                            {
                                SwrveComponent.Instance.SDK.NamedEvent("login.googleplay_signup", sessionCounts);
                            }
                        }

                        user.SetAnalyticsFlag(Unicorn.User.Analytics.Flag.FirstGooglePlaySignin, true );
                    }
                }
            }
        }
    }

    /// <summary>
    /// Handles every sign-in outcome. Success saves the flags, sends the analytics event, runs the
    /// success callback and refreshes progress; failure runs only the failure callback. Both paths
    /// then hide the spinner after kSpinnerHideTime.
    /// </summary>
    private void OnAuthenticateResult(bool success)
    {
        HasFailedToAuthenticate = !success;

        if (success)
        {
            PlayerPrefs.SetInt(kAuthenticatedOnceAlready, 1);
            PlayerPrefs.SetInt(kManuallyLoggedOut, 0);

            // Writes the flags to disk now instead of waiting for a normal application exit.
            PlayerPrefs.Save();

            SetSwrveAuthenticatedEvent();

            if (_onAuthenticated != null)
            {
                _onAuthenticated();
            }
            else
            {
                Debug.LogError("On Authenticated callback was null");
            }

            // Goes through the Achievements instance held by MainController rather than through
            // this object.
            MainController.Instance.Achievements.RefreshProgressIfAuthenticated();
        }
        else
        {
            if (_onFailedToAuthenticate != null)
            {
                _onFailedToAuthenticate();
            }
            else
            {
                Debug.LogError("On Failed to Authenticate callback was null");
            }
        }

        MainController.Instance.StartCoroutine(HideActivityIndicator(kSpinnerHideTime));
    }

    /// <summary>
    /// Adds frame deltas until time is reached, so the spinner stays for at least one frame; 0.13 s
    /// is about 8 frames at 60 fps.
    /// </summary>
    private IEnumerator HideActivityIndicator(float time)
    {
        float currTime = 0;
        while (currTime < time)
        {
            currTime += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        MainController.Instance.PopupController.HideSpinner();
    }

    public void ShowAchievementsUI()
    {
		// Nothing opens in the editor or before sign-in.
		if (Application.isEditor == false && IsAuthenticated)
        {
            Social.ShowAchievementsUI();
        }
    }

    private void UpdateAchievementProgress(int numBeastsFound)
    {
        // Off mobile this check is skipped, but ReportProgress then queues nothing because it acts
        // only on mobile platforms.
        if (IsAuthenticated == false && Application.isMobilePlatform == true )
        {
            return;
        }

        ReportProgress( numBeastsFound );
    }

    /// <summary>
    /// Pairs a platform achievement ID with a completion percentage.
    /// </summary>
    private class IDToProgress
    {
        public string ID;
        public double Progress;

        public IDToProgress(string id, double prog)
        {
            ID = id;
            Progress = prog;
        }
    }

    private void ReportProgress(int numBeastsFound)
    {
        // Clearing drops queued reports not yet sent; a report already in flight still finishes
        // and resets _reportingProgress.
        _achievementsToUpdate.Clear();

        if( Application.isMobilePlatform == true )
        {
            Social.LoadAchievements(
                (IAchievement[] achievementsLoaded)=>
                {
                    //pre-fill all IDToProgress with 0%, since depending on the version of the achievement we want, they may not be in our API...
                    Dictionary<string, IDToProgress> progressDefs = new Dictionary<string, IDToProgress>(MainController.Instance.CMSData.AchievementData.Count);

                    foreach( CMS.AchievementsDefinitions def in MainController.Instance.CMSData.AchievementData.Values )
                    {
                        if( def == null )
                        {
                            continue;
                        }

                        // Keyed by the current ID, so definitions sharing an ID collapse into one
                        // entry that starts at 0.
                        progressDefs[def.GetCurrentID()] = new IDToProgress( def.GetCurrentID(), 0 );
                    }

                    //cross-check the achievements GPS said are complete, and set relevent progress from it
                    for (int i = 0; i < achievementsLoaded.Length; ++i)
                    {
                        IAchievement achievement = achievementsLoaded[i];
                        if (progressDefs.ContainsKey(achievement.id))
                        {
                            // IDs the platform returns that no definition uses are ignored.
                            progressDefs[achievement.id].Progress = achievement.percentCompleted;
                        }
                    }
            
                    //loop through each progress def and figure out if we need to report progress
                    foreach (CMS.AchievementsDefinitions achProgressDef in MainController.Instance.CMSData.AchievementData.Values)
                    {
                        //this handles for DLC that wasnt present when we requested the def (since it is dynamically loaded)
                        //no need to decide to upload data if we dont have it...
                        if( achProgressDef == null )
                        {
                            continue;
                        }

                        //calculate %
                        double percentCompleted = System.Math.Min(((float)Mathf.CeilToInt(100.0f * ((float)numBeastsFound / (float)achProgressDef.NumBeastsToID))), 100);

                        if ( Application.isMobilePlatform == true)
                        {
                            string id = achProgressDef.GetCurrentID();
                            if (progressDefs.ContainsKey(id))
                            {
                                IDToProgress achProgress = progressDefs[id];
                                // Only changed values are queued; a stored 35 against a computed
                                // 35 is skipped, so repeated refreshes send nothing new.
                                if (achProgress != null && achProgress.Progress != percentCompleted)
                                {
                                    _achievementsToUpdate.Add(new IDToProgress(id, percentCompleted));
                                }
                            }
                        }
                    }
                });
        }
    }    
    
    /// <summary>
    /// True while a Social.ReportProgress call waits for its callback, which blocks the next send.
    /// </summary>
    private bool _reportingProgress = false;
    private List<IDToProgress> _achievementsToUpdate = new List<IDToProgress>();    
    /// <summary>
    /// Sends one report at a time and must be called every frame. The entry sent is removed only
    /// when its callback fires, whatever the result, so failed reports are not retried.
    /// </summary>
    public void Update()
    {
        if ( !IsAuthenticated )
        {
            return;
        }

        if(!_reportingProgress && _achievementsToUpdate.Count > 0)
        {
            // Always sends the oldest entry; the lambda captures that object, so Remove takes out
            // exactly that entry even if more were added meanwhile.
            IDToProgress achProgress = _achievementsToUpdate[0];

            if( achProgress != null )
            {
                _reportingProgress = true;

                Social.ReportProgress( 
                    achProgress.ID, 
                    achProgress.Progress, 
                    (bool result)=>
                    {
                        _reportingProgress = false;
                        _achievementsToUpdate.Remove(achProgress);                    
                    });
            }
        }
    }

    /// <summary>
    /// Off mobile the sign-in check is bypassed, matching UpdateAchievementProgress, and nothing
    /// happens until CMS data is present.
    /// </summary>
    private void RefreshProgressIfAuthenticated()
    {
        CMS.CMSData CMSData = MainController.Instance.CMSData;

        if (IsAuthenticated || Application.isMobilePlatform == false)
        {            
            if( CMSData != null )
            {
                UpdateAchievementProgress(MainController.Instance.User.GetBeastsEncounteredNumber(CMSData.CasesData));
            }
        }
    }


    /// <summary>
    /// The refresh is delayed by a fixed 2 seconds and runs on MainController, which hosts the
    /// coroutine.
    /// </summary>
    public void RefreshProgressInXSecondsIfAuthenticated()
    {
        MainController.Instance.StartCoroutine(WaitXSecondsThenRefreshProgress());
    }

    private IEnumerator WaitXSecondsThenRefreshProgress()
    {
        yield return new WaitForSeconds(2.0f);
        RefreshProgressIfAuthenticated();
    }

    public void ShowAuthenticationFailedMsg()
    {
        string achTitleTxt = Localiser.Localise("authentication_failed_title");
        string achInfoTxt = Localiser.Localise("authentication_android_failed_msg");

        MainController.Instance.PopupController.Game.ShowPrompt(
			achTitleTxt, achInfoTxt, Localiser.Localise("button_ok"), null, null, null, null, true, null, null, null, 1f, "UI/GenericPopup/UI_1920x1080" );
    }

    public void SignOutAndroid()
    {
        if (IsAuthenticated)
        {
            // The cast assumes the Play Games platform activated by Authenticate owns
            // Social.localUser; any other user type throws InvalidCastException.
            GooglePlayGames.PlayGamesLocalUser gpsUser = ((GooglePlayGames.PlayGamesLocalUser)Social.localUser);
            if (gpsUser != null)
            {
                gpsUser.SignOut();                
                // Saving the logout keeps ShouldNotAutoLogin true across restarts until the next
                // successful sign-in.
                PlayerPrefs.SetInt(kManuallyLoggedOut, 1);
                PlayerPrefs.Save();
            }
        }
    }
}
