/*
 * Decides once per session whether to offer the rate-the-app popup, keeping its state in
 * PlayerPrefs. Init reads the CMS rating settings and counts down sessions. It then checks the
 * days since the last prompt and since the first check, all as whole days since 1970 in UTC.
 * ShowRatingsAppIfAppropriate runs Init if needed and shows the popup only after tutorial
 * progress, or when forced. The popup's rate, later and refuse callbacks write back to the same
 * keys, which the next Init reads.
 */
using System;
using UnityEngine;
using Rennelor;
using Unicorn;
using System.Collections.Generic;
using CMS;

public class RateAppController
{
    private static bool kForceShow = false;
    private const string kReviewedKey = "Rate_NeverShowAgain";
    private const string kLastShownKey = "Rate_LastShown";
    private const string kFirstCheckedKey = "Rate_FirstChecked";
    private const string kSessionsRemainingUntilShow = "Rate_SessionsTillShow";
    private const string kNumTimesMaybeLatered = "Rate_NumTimesMaybeLatered";
    /// <summary>
    /// Epoch used by GetDaysSince1970; day numbers are stored in PlayerPrefs as ints.
    /// </summary>
    private static DateTime k1970 = new DateTime(1970, 1, 1);

    /// <summary>
    /// Set from the stored flag in Init; once true, SaveSessionsUntilCanShow stops writing and the
    /// popup is not offered this session.
    /// </summary>
    private bool _reviewedAlreadyOrRefused;
    private DateTime _lastShownPopup;
    private DateTime _firstChecked;
    private int _sessionsUntilCanShow;
    /// <summary>
    /// Cleared at the start of Init and by every popup callback; only the day checks in Init set
    /// it.
    /// </summary>
    private bool _canShowThisSession;
    private bool _initialised;
    
    private void SetCanShowThisSession(bool canShow)
    {
        LogInternal("Setting can show = " + canShow);
        _canShowThisSession = canShow;
    }

    /// <summary>
    /// One key covers reviewed, refused and reaching the maybe-later limit, and each write is saved
    /// immediately.
    /// </summary>
    private void SetReviewedValue(bool reviewed)
    {
        PlayerPrefs.SetInt(kReviewedKey, reviewed ? 1 : 0);
        PlayerPrefs.Save();
        LogInternal("Setting reviewed: " + reviewed);
    }

    /// <summary>
    /// Needs CMSData loaded, since it reads the rating settings directly.
    /// </summary>
    public void Init()
    {
        RateAppSettings appSettings = MainController.Instance.CMSData.RateAppSettings;
        SetCanShowThisSession(false);;
        if (IsDeviceCanShowOn())
        {
            // Disabled prompting still marks the controller initialised, so
            // ShowRatingsAppIfAppropriate does not re-run Init.
            if (!appSettings.AndroidEnabled)
            {
                _initialised = true;
                LogInternal("RateAppController Disabled on Android!");
                return;
            }
            
            // On a first run, first-checked and last-shown are both set to today and the countdown
            // is seeded, so the prompt cannot appear this session.
            if (!PlayerPrefs.HasKey(kFirstCheckedKey))
            {
                int dayOfFirstCheck = GetDaysSince1970();
                PlayerPrefs.SetInt(kFirstCheckedKey, dayOfFirstCheck);
                PlayerPrefs.SetInt(kLastShownKey, dayOfFirstCheck);
                SetReviewedValue(false);
                SaveSessionsUntilCanShow(appSettings.SessionsBetweenPrompts);
                _reviewedAlreadyOrRefused = false;
                LogInternal("First setup done");
                PlayerPrefs.Save();
            }
            else
            {
                int alreadyReviewedCheckOne = PlayerPrefs.HasKey(kReviewedKey) ? PlayerPrefs.GetInt(kReviewedKey, 0) : 0;
                bool alreadyReviewedStored = alreadyReviewedCheckOne == 1;
                LogInternal("HasKey check = " + PlayerPrefs.HasKey(kReviewedKey) + ", Content of alreadyReviewedStored = " + alreadyReviewedCheckOne + ", Straight check = " + PlayerPrefs.GetInt(kReviewedKey, 0));
                
                if (alreadyReviewedStored == false)
                {
                    LogInternal("[RATE_APP_CHECK] NOT reviewed!");
                    
                    int numMaybeLaters = PlayerPrefs.GetInt(kNumTimesMaybeLatered, 0);
                    // Example: with the check on and a limit of 3, the third maybe-later causes
                    // the next Init to store the reviewed flag. That session stays non-showable,
                    // and later sessions read the flag as refused.
                    if (appSettings.CheckMaybeLaterLimit && numMaybeLaters >= appSettings.MaybeLaterLimit)
                    {
                        LogInternal("Player has see the app rating box enough and never reviewed, don't bug them again!");
                        SetReviewedValue(true);
                    }
                    else
                    {
                        // Example: with 3 sessions between prompts, the first run saves 3 and the
                        // next sessions save 2 and then 1. The following session reaches 0, which
                        // is not saved. The stored 1 therefore brings every later session to 0 and
                        // the day checks until a maybe-later resets it.
                        int sessionsUntilShow = PlayerPrefs.GetInt(kSessionsRemainingUntilShow, appSettings.SessionsBetweenPrompts);
                        sessionsUntilShow--;

                        if (sessionsUntilShow > 0)
                        {
                            SaveSessionsUntilCanShow(sessionsUntilShow);
                            LogInternal("Saving sessions until can be shown, currently: " + sessionsUntilShow);
                        }
                        else
                        {
                            int daysSince1970 = GetDaysSince1970();
                            int lastDayShown = PlayerPrefs.GetInt(kLastShownKey, daysSince1970);
                            LogInternal("Day Last Shown = " + lastDayShown + ", daysSince1970 = " + daysSince1970 + ", minDaysBetween = " + appSettings.DaysBetweenPrompts);

                            // Example: last shown on day 19000 with 5 days between prompts allows
                            // showing from day 19005. It also requires at least
                            // DaysUntilFirstShown days since the first check.
                            int nextDayCanShow = lastDayShown + appSettings.DaysBetweenPrompts;
                            if (daysSince1970 >= nextDayCanShow)
                            {
                                LogInternal("nextDayCanShow = " + nextDayCanShow + ", daysSince1970 = " + daysSince1970);
                                int daySinceFirstShown = PlayerPrefs.GetInt(kFirstCheckedKey, daysSince1970);
                                int daysSinceFirstCheck = daysSince1970 - daySinceFirstShown;
                                LogInternal("DaysUntilFirstShown = " + appSettings.DaysUntilFirstShown);
                                if (daysSinceFirstCheck >= appSettings.DaysUntilFirstShown)
                                {
                                    SetCanShowThisSession(true);
                                }
                                else
                                {
                                    LogInternal("Not Enough days until can show, since first shown =  " + (daysSince1970 - lastDayShown));
                                }
                            }
                            else
                            {
                                LogInternal("Next day can show: " + nextDayCanShow);
                            }
                        }
                    }
                }
                else
                {
                    LogInternal("ALREADY reviewed or refused! alreadyReviewed = " + alreadyReviewedStored);
                    _reviewedAlreadyOrRefused = true;
                }
            }
        }
        else
        {
            LogInternal("Can't show on this device");
        }
        _initialised = true;
    }

    private bool IsDeviceCanShowOn()
    {
        return true;
    }

    private int GetDaysSince1970()
    {
        // TimeSpan.Days truncates, so the day number changes at midnight UTC.
        return (DateTime.UtcNow - k1970).Days;
    }

    private void SaveSessionsUntilCanShow(int sessions)
    {
        if (!_reviewedAlreadyOrRefused)
        {
            PlayerPrefs.SetInt(kSessionsRemainingUntilShow, sessions);
            PlayerPrefs.Save();
        }
    }

    public void ShowRatingsAppIfAppropriate()
    {
        if (!_initialised)
        {
            Init();
        }

        Case secondCase = null;
        if (MainController.Instance.CMSData != null && MainController.Instance.CMSData.CaseSettings.CaseSequence.Length > 1)
        {
            secondCase = MainController.Instance.CMSData.CaseSettings.CaseSequence[1];
        }


        // Because && binds tighter than ||, the static force flag or the cheat flag shows the
        // popup regardless of every other condition. Otherwise the tutorial case must be complete
        // and, when the sequence has a second case, at least one of its elements too.
        if (_canShowThisSession && !_reviewedAlreadyOrRefused && MainController.Instance.User != null &&
            MainController.Instance.User.IsTutorialCaseComplete() &&
            (secondCase == null || MainController.Instance.User.AreAnyCaseElementsComplete(secondCase))
            || (kForceShow || (Cheats.InstanceExists && Cheats.Instance.ForceAppRating)))
        {
            ShowPopup();
        }
        else
        {
            LogInternal("CAN'T show, _canShowThisSession = " + _canShowThisSession + ", _reviewedAlreadyOrRefused = " + _reviewedAlreadyOrRefused);
        }
    }


    private void ShowPopup()
    {
        RateAppPopup popup = RateAppPopup.Instantiate();
        if (popup != null)
        {
            popup.Init(OnRated, OnReminded, OnRefused);
        }
        else
        {
            LogInternal("Failed To Instantiate RateAppPopup");
        }
    }
    
    /// <summary>
    /// Stores the reviewed flag before leaving for the store, sends an analytics event with the
    /// user's default attributes when the SDK exists, and opens the store URL from the CMS
    /// settings.
    /// </summary>
    private void OnRated()
    {
        SetReviewedValue(true);
        SetCanShowThisSession(false);
        var attributes = new Dictionary<string, string>();
        if (attributes != null)
        {
            var user = MainController.Instance.User;          
            if (user != null)
            {
                user.SetDefaultSwrveData(ref attributes);
            }
            if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null)
            {
                SwrveComponent.Instance.SDK.NamedEvent("general.rate_app", attributes);
            }
        }
        
        string url = MainController.Instance.CMSData.RateAppSettings.AndroidURL;
        LogInternal("Opening URL: " + url);
        Application.OpenURL(url);
    }

    /// <summary>
    /// Restarts the session countdown and the day gap from today, and increments the count checked
    /// against the maybe-later limit.
    /// </summary>
    private void OnReminded()
    {
        LogInternal("Maybe later!");
        PlayerPrefs.SetInt(kSessionsRemainingUntilShow, MainController.Instance.CMSData.RateAppSettings.SessionsBetweenPrompts);
        PlayerPrefs.SetInt(kLastShownKey, GetDaysSince1970());
        int numTimesMaybeLatered = PlayerPrefs.GetInt(kNumTimesMaybeLatered, 0);
        PlayerPrefs.SetInt(kNumTimesMaybeLatered, numTimesMaybeLatered + 1);
        SetReviewedValue(false);
        SetCanShowThisSession(false);
    }
    
    /// <summary>
    /// Stores the reviewed flag, so later Init calls treat the prompt as handled and it only
    /// appears again when forced.
    /// </summary>
    private void OnRefused()
    {
        LogInternal("Refused to review");
        SetReviewedValue(true);
        SetCanShowThisSession(false);
    }
    

    private void LogInternal(string msg)
    {
    }
}
