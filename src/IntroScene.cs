using System.Collections;
using System.Collections.Generic;
using CMS;
using Localisation;
using Rennelor;
using TMPro;
using Unicorn;
using UnityEngine;

/*
 * The Intro scene loads when the game is opening. It provides the user with Play and Facebook login options
 * */

public class IntroScene : SceneController
{
    /// <summary>
    /// Intro music fades over 1s, then menu music starts after a further 1.75s, i.e. 2.75s after
    /// Init.
    /// </summary>
    private const float kIntroMusicFadeOutTime = 1f;
    private const float kIntroMusicToNormalMusicFadeTime = 1.75f;

    [SerializeField]
    private tk2dUIItem OptionsButton;

    [SerializeField]
    private tk2dUIItem FacebookButton;

    [SerializeField]
    private tk2dUIItem PlayGameButton;

    [SerializeField]
    private tk2dUIItem SettingsButton;

    [SerializeField]
    private TextMeshPro PlayGameText;

    [SerializeField]
    private TextMeshPro FacebookText;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void Init()
    {
        base.Init();

        MusicPlayer.Instance.StopMusic(kIntroMusicFadeOutTime);
        StartCoroutine(StartMenuMusic(kIntroMusicFadeOutTime + kIntroMusicToNormalMusicFadeTime));

        // The stat bar is refreshed before hiding so it shows current values when a later scene
        // re-enables it.
        UserStatUI userStat = MainController.Instance.GetUserStatUI();
        if (userStat != null)
        {
            userStat.ForceUpdate();
            userStat.SetActive(false);
        }

        // Setup buttons and link them to the relevant functions //
        PlayGameButton.OnClick += PressStartGame;
        FacebookButton.OnClick += LoginFacebook;
        OptionsButton.OnClick += ShowOptions;

        // Dialogue finishing on this scene advances the case; any interrupt handler left from a
        // previous scene is cleared.
        SessionState.Instance.OnDialogueFinished = () => MainController.Instance.CaseManager.ProgressCaseElement();
        SessionState.Instance.OnDialogueInterrupted = null;

        MainController.Instance.AndroidBackButton.SetBackButton(OnAndroidBackButtonPressed);

        // The Facebook button is hidden once linked; Update keeps it hidden if linking happens
        // while this scene is open.
        FacebookButton.gameObject.SetActive(!FacebookManager.Instance.IsFacebookLinked());
        // The settings button uses the stat UI's handler, so GetUserStatUI must be non-null here
        // even though it is null-checked above.
        SettingsButton.transform.localPosition = new Vector3(0.55f, -0.5f, SettingsButton.transform.localPosition.z);
        SettingsButton.OnClick += MainController.Instance.GetUserStatUI().SettingsButtonOnClickHandler;

        // Setup buttons tweens //
        LinkTweenToButton(PlayGameButton);
        LinkTweenToButton(FacebookButton);
        LinkTweenToButton(SettingsButton);

        LogoSceneController.DestroyLingeringObjects();

        if (MainController.Instance.User.NewUser)
        {
            // New players get an enlarged Facebook button.
            this.FacebookButton.transform.localScale = Vector3.one * 1.25f;
        }

        Localiser.LocaliseMesh(this.PlayGameText, "button_play");
        Localiser.LocaliseMesh(this.FacebookText, "button_facebook_login");
    }

    private IEnumerator StartMenuMusic(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        MusicPlayer.Instance.PlayMusic(MusicPlayer.MusicType.BrowsingMenus, 0.5f, MusicPlayer.MusicType.Undefined);
    }

    private void Update()
    {
        // If we log in to facebook, recalculate whether or not we should display the button or not
        if (FacebookManager.Instance.IsFacebookLinked())
        {
            FacebookButton.gameObject.SetActive(false);
        }
    }

    private void PressStartGame()
    {
        GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);

        // A pending token refresh takes priority; StartGame runs after the refresh whether it
        // succeeded or not.
        if (FacebookManager.Instance.NeedsTokenRefresh())
        {
            FacebookManager.Instance.RefreshToken(HandleFacebookRefresh);
        }
        else if (!Application.isMobilePlatform || MainController.Instance.Achievements.ShouldNotAutoLogin)
        {
            // Off mobile, or when auto login is disabled, the game starts without authenticating.
            StartGame();
            // on iOS/desktop, if we're setting this to false where before it was true that means that we've
            // gone from not authenticated to authenticated right now. so send the swrve event and refresh our achievement list progress
            if (MainController.Instance.Achievements.IsAuthenticated)
            {
                MainController.Instance.Achievements.SetSwrveAuthenticatedEvent();
                MainController.Instance.Achievements.RefreshProgressInXSecondsIfAuthenticated();
            }
        }
        else
        {
            // only need to authenticate with game center on ios, google play silently logs you in
            MainController.Instance.Achievements.Authenticate(StartGame, ShowCantAuthenticateMessage);
        }
    }

    /// <summary>
    /// Can be reached from several paths: direct start, after authentication, after a failed
    /// authentication prompt, or after a Facebook login attempt.
    /// </summary>
    private void StartGame()
    {
        MusicPlayer.Instance.PlayMusic(MusicPlayer.MusicType.BrowsingMenus, 0.5f, MusicPlayer.MusicType.Undefined);

        // start up fetching the facebook friends list
        FacebookManager.Instance.GetFriendsList(null);

        User user = MainController.Instance.User;
        if (user != null)
        {
            Dictionary<string, string> dicUser = new Dictionary<string, string>();
            if (dicUser != null)
            {
                dicUser.Add("level", user.GetLevel().ToString());

                // Send User Data Event
                SwrveComponent.Instance.SDK.UserUpdate(dicUser);
            }

            Dictionary<string, string> dic = new Dictionary<string, string>();
            if (dic != null && MainController.Instance.UnicornClient != null)
            {
                dic.Add("gamefuel_id", MainController.Instance.UnicornClient.UserId);
                user.SetDefaultSwrveData(ref dic);

                if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null)
                {
                    SwrveComponent.Instance.SDK.NamedEvent("login.app_login", dic);
                }
            }
        }

        // a user may be able to purchase the multiplier x2 upgrade, but have not viewed its tutorial
        // if so, mark it as viewed
        if (!user.HasSeenUpgradesTutorial() && user.IsUpgradePurchased(MainController.Instance.CMSData.UpgradeDefinitionsData["score_multiplier_increase_01"]))
        {
            user.TutorialSequenceViewed("upgrades");
        }

        // if it's time to ask the player to rate the game, do it NOW
        MainController.Instance.RateAppController.Init();

        // jump to an active case
        bool jumpToActiveCase = MainController.Instance.User.IsTutorialInProgressButNotComplete() || !user.IsTutorialSequenceViewed("hidden_object_scene");
        if (jumpToActiveCase)
        {
            Case tutorialCase = MainController.Instance.CMSData.CasesData["hippogriff_01"];

            // if we're seeing the intro case, we trim all progress dave has make so we can start again at the first character
            if (!user.IsTutorialSequenceViewed("hidden_object_scene"))
            {
                CaseElement introCaseElement = MainController.Instance.CMSData.CaseElementsData["hippogriff01_act1_case_intro"];
                user.ResetCaseElement(tutorialCase, introCaseElement);
                MainController.Instance.CaseManager.Init(tutorialCase);
                return;
            }

            // if only the first character is seen but not second, reset the last case element so we start again with mira
            if (user.IsTutorialSequenceViewed("hidden_object_scene") && !user.IsTutorialSequenceViewed("case_hub_01"))
            {
                CaseElement caseElement = MainController.Instance.CMSData.CaseElementsData["hippogriff01_act1_keeper_consult"];
                if (user.IsCaseElementInProgress(tutorialCase, caseElement))
                {
                    user.ResetCaseElement(tutorialCase, caseElement);
                }
            }

            // try to go direct to a case but failed, go to the case hub instead
            if (!MainController.Instance.CaseManager.Init(tutorialCase))
            {
                global::Unicorn.SceneManager.LoadScene(global::Unicorn.SceneManager.SceneName.CaseHub);
            }
        }
        else
        {
            global::Unicorn.SceneManager.LoadScene(global::Unicorn.SceneManager.SceneName.CaseSelect);
        }
    }

    private void ShowCantAuthenticateMessage()
    {
        // show can't authenticate message
        if (!MainController.Instance.Achievements.HasEverSuccessfullyAuthenticated)
        {
            StartGame();
        }
        else
        {
            string title = Localisation.Localiser.Localise("authentication_failed_title");
            string msg = Localisation.Localiser.Localise("authentication_android_failed_start_msg");
            MainController.Instance.PopupController.Error.ShowPrompt(title, msg, Localisation.Localiser.Localise("button_start_game"), StartGame, Localisation.Localiser.Localise("authentication_failed_back"),
                delegate { },
                delegate { MainController.Instance.AndroidBackButton.SetBackButton(OnAndroidBackButtonPressed); });
        }
    }

    private void ShowOptions()
    {
        global::Unicorn.SceneManager.LoadScene(global::Unicorn.SceneManager.SceneName.Options);
    }

    private void LoginFacebook()
    {
        FacebookManager.Instance.Login(HandleFacebookLogin, true);
    }

    /// <summary>
    /// A failed login still offers to continue into the game; cancelling leaves the player on the
    /// title screen.
    /// </summary>
    private void HandleFacebookLogin(bool success)
    {
        if (success == false)
        {
            MainController.Instance.PopupController.Game.ShowPrompt(
                Localiser.Localise("facebook_no_connection_title"),
                Localiser.Localise("facebook_no_connection_text"),
                Localiser.Localise("button_continue"),
                StartGame, Localiser.Localise("button_cancel"), delegate { });
        }
        else
        {
            User user = MainController.Instance.User;

            if (user != null)
            {
                user.SendFBSignupEvent("start_screen");
            }

            StartGame();
        }
    }

    private void HandleFacebookRefresh(bool success)
    {
        StartGame();
    }

    private void OnAndroidBackButtonPressed()
    {
        // Quitting is skipped in the editor, where Application.Quit has no effect.
        if (Application.isEditor == false)
        {
            Application.Quit();
        }
    }

    private void LinkTweenToButton(tk2dUIItem buttonToTween)
    {
        if (buttonToTween != null)
        {
            if (buttonToTween.gameObject.activeSelf)
            {
                tk2dUITweenItem tween = buttonToTween.GetComponentInChildren<tk2dUITweenItem>();

                if (tween != null)
                {
                    tween.uiItem = buttonToTween;
                }
            }
        }
    }
}
