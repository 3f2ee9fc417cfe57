using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Facebook.Unity;
using GooglePlayGames;
using Popups;
using Rennelor.Tools.Net;
using TMPro;
using Unicorn;
using Unicorn.Gateway.Api.Dto;
using UnityEngine;
using Xunit;

// The account jobs as the player reaches them: the profile page (its Facebook and trophy buttons),
// the settings handlers the menu's buttons reach, the sync with the server that every scene load
// starts and its error paths, Facebook linking across devices, analytics and the cheat flags.
// Sign-in stand-ins (Facebook, Google Play) log in only where a test says so.
[Collection("Engine")]
public class AccountTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();
	private GameServer.Server _server;

	public void Dispose()
	{
		FB.LogOut();
		FacebookStandIn.GraphResults.Clear();
		PlayGamesStandIn.SignInForTest(null, null);
		if (Social.localUser is PlayGamesLocalUser player) player.SignOut();
		if (_server != null) _server.Stop();
		TestGame.EndProcess(_dir);
	}

	// The game against the server stand-in.
	private MainController BootOnline()
	{
		_server = TestGame.StartServer();
		return TestGame.Boot(_server);
	}

	// The same device started anew (a new process): its preferences (saved on quit) and profile
	// file are kept.
	private MainController Restart()
	{
		EngineHost.Quit();
		TestGame.NewProcess(_dir);
		return TestGame.Boot(_server);
	}

	// The player's Facebook log-in (the stand-in accepts it) linking the game account.
	private static void LinkFacebook(bool expectLinked = true)
	{
		FacebookStandIn.LogInForTest("fb-1", "token-1");
		FacebookStandIn.GraphResults["/me"] = "{\"name\":\"Ada Finch\"}";
		bool? linked = null;
		FacebookManager.Instance.Login(ok => linked = ok);
		if (expectLinked)
		{
			TestGame.RunUntil(() => linked == true);
		}
	}

	// The engine's part of a scene load (the loading screen before it needs its prefab's pictures).
	private static void Load(string scene)
	{
		UnityEngine.SceneManagement.SceneManager.LoadScene(scene);
		EngineHost.Step();
	}

	private static string Text(string name)
	{
		return GameObject.Find(name).GetComponent<TextMeshPro>().text;
	}

	// A prompt's button, once its opening animation lets it take taps.
	private static void Tap(string button)
	{
		EngineHost.RunFrames(10);
		Assert.True(EngineHost.Click(button));
	}

	// The prompt with the text of this title string, once it is up.
	private static void WaitForPrompt(string title, bool errorQueue = false)
	{
		PopupController popups = MainController.Instance.PopupController;
		FieldInfo field = typeof(PopupUI).GetField("Title", BindingFlags.Instance | BindingFlags.NonPublic);
		TestGame.RunUntil(() =>
		{
			EngineHost.RunFrames(5);
			PopupUI prompt = (errorQueue ? popups.Error : popups.Game).CurrentPrompt;
			return prompt != null && ((TextMeshPro)field.GetValue(prompt)).text == Localisation.Localiser.Localise(title);
		});
	}

	// A button of the settings menu, tapped as the player does: the stats bar's cog opens the
	// menu (its buttons are clones of its templates) unless it is open.
	private static void Press(string button)
	{
		if (GameObject.Find("SettingsMenu") == null)
		{
			MainController.Instance.GetUserStatUI().SetActive(true);
			Tap("SettingsButton");
		}
		Tap(button);
	}

	// The case map, as the game opens it with the tutorials done.
	private static void OpenMap()
	{
		Cheats.Instance.DisableTutorial = true;
		Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.SceneName.CaseSelect);
		TestGame.RunUntil(() => GameObject.Find("profileButton") != null);
	}

	// A new player's identity as the map's profile button starts it: witch or wizard, the names
	// the two lists stop at, accepted and confirmed; the profile page opens.
	private static void ChooseIdentity(string identityButton)
	{
		OpenMap();
		foreach (string button in new[] { "profileButton", identityButton, "ContinueButton", "AcceptButton", "AcceptButton" })
		{
			TestGame.RunUntil(() => GameObject.Find(button) != null);
			EngineHost.RunFrames(30);
			Assert.True(EngineHost.Click(button), button);
		}
		TestGame.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "ProfileDisplayScene" && GameObject.Find("PlayerNameText") != null);
		EngineHost.RunFrames(5);
	}

	[Fact]
	public void Identity_ANewPlayerChoosesWitchAndAName_ThenSeesTheProfilePage()
	{
		MainController main = TestGame.Boot();
		Assert.False(main.User.IsIdentitySet());

		ChooseIdentity("WitchButton");

		User.Identity identity = main.User.GetIdentity();
		Assert.Equal(IdentityType.Witch, identity.IdentityType);
		Assert.Equal(main.CMSData.ProfileFirstNameData[identity.FirstNameId].FirstName + " " + main.CMSData.ProfileLastNameData[identity.SecondNameId].LastName, Text("PlayerNameText"));
		Assert.Equal("1", Text("PlayerLevelText"));
		Assert.True(GameObject.Find("FacebookLoginButton").activeSelf);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void SceneLoad_CommitsTheProfilesNewEventsToTheServer()
	{
		MainController main = BootOnline();

		ChooseIdentity("WizardButton");
		EngineHost.RunFrames(30);

		UserProfileAggregateSnapshot server = TestGame.ServerSnapshot(main);
		Assert.Equal(main.User.GetIdentity().FirstNameId, server.FirstNameId);
		Assert.Equal(IdentityType.Wizard, server.IdentityType);
		Assert.Equal(main.User.GetTimeStamp(), server.Stream.Timestamp);
	}

	[Fact]
	public void ProfileFacebookButton_LogsInAndLinksTheAccount()
	{
		MainController main = BootOnline();
		Load("ProfileDisplayScene");
		FacebookStandIn.LogInForTest("fb-1", "token-1");
		FacebookStandIn.GraphResults["/me"] = "{\"name\":\"Ada Finch\"}";

		Assert.True(EngineHost.Click("FacebookLoginButton"));
		TestGame.RunUntil(() => FacebookManager.Instance.IsFacebookLinked());

		EngineHost.Step();
		Assert.True(GameObject.Find("FacebookLoggedIn").activeSelf);
		Assert.Equal("Ada Finch", PlayerPrefs.GetString("FacebookName"));
		Assert.Equal("token-1", PlayerPrefs.GetString("AccessToken"));
		// The server keeps the link: a new session reports it.
		TestGame.LogIn(main);
		Assert.Equal(FacebookLinkStatus.Linked, main.UnicornClient.FacebookStatus);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void FacebookLogin_WithNobodySignedIn_ShowsTheErrorAndStaysUnlinked()
	{
		MainController main = BootOnline();
		Load("ProfileDisplayScene");

		Assert.True(EngineHost.Click("FacebookLoginButton"));

		WaitForPrompt("facebook_error_title");
		Assert.False(FacebookManager.Instance.IsFacebookLinked());
		Assert.True(GameObject.Find("FacebookLoginButton").activeSelf);
	}

	[Fact]
	public void SettingsFacebookButton_WhenLinked_ConfirmUnlinksAndLogsOut()
	{
		MainController main = BootOnline();
		LinkFacebook();

		Press("FacebookButton");
		WaitForPrompt("facebook_logout_title");
		Tap("Confirm");
		TestGame.RunUntil(() => !FacebookManager.Instance.IsFacebookLinked());

		Assert.Null(AccessToken.CurrentAccessToken);
		TestGame.LogIn(main);
		Assert.Equal(FacebookLinkStatus.Unlinked, main.UnicornClient.FacebookStatus);
	}

	[Fact]
	public void ProfileTrophies_SignInToGooglePlay_ThenSettingsSignOutKeepsItSignedOut()
	{
		MainController main = TestGame.Boot();
		Load("ProfileDisplayScene");
		PlayGamesStandIn.SignInForTest("g-1", "Ada");

		Assert.True(EngineHost.Click("TrophyButton"));
		WaitForPrompt("authentication_android_authenticate_title");
		Tap("Confirm");
		TestGame.RunUntil(() => main.Achievements.HasEverSuccessfullyAuthenticated);
		Assert.True(main.Achievements.IsAuthenticated);
		Assert.True(main.User.GetAnalyticsFlag(User.Analytics.Flag.FirstGooglePlaySignin));

		TestGame.RunUntil(() => !main.PopupController.Game.IsPromptVisible());
		Press("SignOutButton");
		Tap("Confirm");
		EngineHost.RunFrames(10);
		Assert.False(main.Achievements.IsAuthenticated);
		Assert.True(main.Achievements.HasManuallyLoggedOut);
		Assert.True(main.Achievements.ShouldNotAutoLogin);
	}

	[Fact]
	public void GooglePlaySignIn_WithNobodySignedIn_ShowsTheFailureAndBlocksAutoLogin()
	{
		MainController main = TestGame.Boot();

		Press("SignOutButton");
		TestGame.RunUntil(() => main.Achievements.HasFailedToAuthenticate);

		WaitForPrompt("authentication_failed_title");
		Assert.False(main.Achievements.HasEverSuccessfullyAuthenticated);
		Assert.True(main.Achievements.ShouldNotAutoLogin);
	}

	[Fact]
	public void SettingsMenu_FlipsMusicAndSfx_ShowsCreditsScrollingUpLicencesAndThePlayerId_Closes_AndSwitchesTheLanguage()
	{
		MainController main = BootOnline();
		Assert.Equal(1, PlayerPrefs.GetInt("BMG", -1));
		Assert.Equal(1, PlayerPrefs.GetInt("SFX", -1));

		// The cog opens the menu with the player's id; Music (tapped at its place on the screen, the
		// menu standing before the camera's plane) and SFX flip their preference and mute their players.
		// Privacy policy, in the footer below them, opens the policy's page where look places it.
		main.GetUserStatUI().SetActive(true);
		Tap("SettingsButton");
		EngineHost.RunFrames(10);
		string seen = TestGame.Send("look");
		string music = Regex.Match(seen, @"button: MusicButton 0 .*?@(\d+,\d+)").Groups[1].Value;
		string privacy = Regex.Match(seen, @"button: PrivacyPolicyButton 0 .*?@(\d+,\d+)").Groups[1].Value;
		Assert.DoesNotContain("CreditsText", seen);
		Assert.Equal(new[] { Localisation.Localiser.Localise("privacy_policy_website") }, UrlsOpened(() => TestGame.Send("tap @" + privacy)));
		Assert.Equal(1, PlayerPrefs.GetInt("BMG"));
		TestGame.Send("tap @" + music);
		Assert.Equal(main.UnicornClient.UserId, Text("UserIDNumberText"));
		Assert.Equal(0, PlayerPrefs.GetInt("BMG"));
		Assert.False(main.GetMusicStatus());
		Assert.All(MusicPlayer.Instance.GetComponents<AudioSource>(), s => Assert.True(s.mute));
		Assert.True(main.GetSFXStatus());
		Press("SFXButton");
		Assert.Equal(0, PlayerPrefs.GetInt("SFX"));
		Press("MusicButton");
		Assert.Equal(1, PlayerPrefs.GetInt("BMG"));
		Assert.All(MusicPlayer.Instance.GetComponents<AudioSource>(), s => Assert.False(s.mute));
		Assert.False(main.GetSFXStatus());

		// Credits replace the buttons until Back (tapped at its place), and scroll up by themselves:
		// the later texts come on screen in turn; opened again, they start from the top. The
		// licences replace them too, under no header; Back again closes the menu.
		string back = Regex.Match(seen, @"button: BackButton 0 .*?@(\d+,\d+)").Groups[1].Value;
		Press("CreditsButton");
		seen = TestGame.Send("look");
		Assert.Null(GameObject.Find("MusicButton"));
		Assert.Contains("text: HeaderText \"Credits\"", seen);
		string first = Regex.Match(seen, "text: CreditsText1 \"" + Regex.Escape(Localisation.Localiser.Localise("credits_1")) + "\" @.*").Value;
		Assert.NotEmpty(first);
		Assert.DoesNotContain("CreditsText2", seen);
		TestGame.Send("wait 20");
		Assert.Contains("text: CreditsText2", seen = TestGame.Send("look"));
		Assert.DoesNotContain("CreditsText3", seen);
		TestGame.Send("wait 35");
		seen = TestGame.Send("look");
		Assert.Contains("text: CreditsText3", seen);
		Assert.Contains("text: CreditsText4", seen);
		TestGame.Send("tap @" + back);
		Assert.Contains("text: HeaderText \"Settings\"", TestGame.Send("look"));
		Press("CreditsButton");
		Assert.Contains(first, TestGame.Send("look"));
		TestGame.Send("tap @" + back);
		Press("LicencesButton");
		seen = TestGame.Send("look");
		Assert.Contains("text: LicencesText \"This game is built with", seen);
		Assert.DoesNotContain("HeaderText", seen);
		Assert.DoesNotContain("MusicButton", seen);
		TestGame.Send("tap @" + back);
		Assert.Contains("text: HeaderText \"Settings\"", TestGame.Send("look"));
		Assert.NotNull(GameObject.Find("MusicButton"));
		TestGame.Send("tap @" + back);
		TestGame.RunUntil(() => GameObject.Find("SettingsMenu") == null);

		// Language lists a button per language the content offers; the second switches to it.
		Press("LanguageButton");
		TestGame.RunUntil(() => GameObject.Find("LanguageRight") != null);
		Assert.Equal(main.CMSData.LocaleSettings.Languages.Length, new[] { "LanguageLeft", "LanguageRight" }.Count(b => GameObject.Find(b) != null));
		Tap("LanguageRight");
		TestGame.RunUntil(() => Localisation.Locale.LanguageCode == "ja");
		Assert.Empty(EngineHost.Exceptions);
	}

	// Android's back button on the title screen quits the game (a player past the tutorial); the
	// music switched off before is still off at the next start.
	[Fact]
	public void BackOnTheTitleScreen_QuitsTheGame_TheMusicSwitchedOffStaysOffAtTheNextStart()
	{
		BootOnline();
		Cheats.Instance.DisableTutorial = true;
		Press("MusicButton");
		Tap("BackButton");
		TestGame.RunUntil(() => GameObject.Find("SettingsMenu") == null);
		Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.SceneName.Intro);
		TestGame.RunUntil(() => GameObject.Find("OptionsButton") != null);

		EngineHost.PressKey(KeyCode.Escape);
		TestGame.RunUntil(() => EngineHost.QuitRequested);
		Assert.False(Restart().GetMusicStatus());
	}

	// Japanese, chosen in the settings, fetches its font bundle with the content for that language;
	// a later start of the game in Japanese finds the bundle cached and shows no download.
	[Fact]
	public void Language_JapaneseFetchesItsFontOnce_ALaterStartFindsItCached()
	{
		MainController main = BootOnline();
		Press("LanguageButton");
		TestGame.RunUntil(() => GameObject.Find("LanguageRight") != null);
		Tap("LanguageRight");
		TestGame.RunUntil(() => Localisation.Localiser.GetCurrentLanguage().Id == "ja" && Localisation.Localiser.MaterialsLoaded);
		Assert.True(main.CMSData.LocaleFontData["jpn"].IsBundleCached());

		main = Restart();
		Rennelor.Tools.Gamefuel.GamefuelCMS.LoadDataResult? cached = null;
		main.LoadCMS(Rennelor.Tools.Gamefuel.GamefuelCMS.Source.LocalCached, r => cached = r);
		TestGame.RunUntil(() => cached != null);
		bool? languageLoaded = null;
		Localisation.Localiser.InitWithLoad(main.gameObject, ok => languageLoaded = ok);
		Assert.True(languageLoaded);
		Assert.Null(main.GetComponent<FontAssetDownload>());
		Assert.True(main.CMSData.LocaleFontData["jpn"].IsBundleCached());
	}

	// A server with no record of this player's history (its data lost): the next commit is refused
	// as invalid history; the player's OK drops the local save and reloads the profile.
	[Fact]
	public void Commit_TheServerHasNoHistoryFor_AsksThenReplacesTheLocalSave()
	{
		MainController main = BootOnline();
		main.User.ChangeIdentity(new User.Identity { FirstNameId = "fn_ada", SecondNameId = "ln_finch", IdentityType = IdentityType.Witch });
		TestGame.Sync(main.User);
		_server.Stop();
		_server = new GameServer.Server(new Uri(_server.Url).Port, Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
		_server.Start();

		main.User.ChangeIdentity(new User.Identity { FirstNameId = "fn_robin", SecondNameId = "ln_moss", IdentityType = IdentityType.Witch });
		ErrorResult error = null;
		main.User.SynchroniseToServer(r => {}, e => error = e);
		WaitForPrompt("user_conflict_error", true);
		Tap("SingleConfirm");
		TestGame.RunUntil(() => error != null);

		Assert.Equal(452, (int)error.HttpStatusCode);
		Assert.False(main.User.IsIdentitySet());
	}

	// The server answering "unavailable": the commit retries, then the game goes on offline and
	// keeps the events; once the server is back, the next sync logs in again and commits them.
	[Fact]
	public void Sync_WhileTheServerIsUnavailable_GoesOfflineKeepsTheEventsAndCommitsThemLater()
	{
		MainController main = BootOnline();
		int port = new Uri(_server.Url).Port;
		string content = Path.Combine(AppContext.BaseDirectory, "StreamingAssets"), data = Path.Combine(_dir, "server");
		_server.Stop();
		_server = new GameServer.Server(port, content, data);
		_server.Start();
		TestGame.Sync(main.User);
		_server.Stop();

		var unavailable = new TestGame.Endpoint(r => { r.StatusCode = 503; return "{\"status\":\"success\"}"; }, _server.Url.TrimEnd('/') + "/");
		main.User.ChangeIdentity(new User.Identity { FirstNameId = "fn_ada", SecondNameId = "ln_finch", IdentityType = IdentityType.Witch });
		ErrorResult error = null;
		main.User.SynchroniseToServer(r => {}, e => error = e);
		TestGame.RunUntil(() => error != null);
		unavailable.Dispose();
		Assert.Equal(HttpStatusCode.ServiceUnavailable, error.HttpStatusCode);
		Assert.True(main.UnicornClient.OfflineMode);

		_server = new GameServer.Server(port, content, data);
		_server.Start();
		TestGame.Sync(main.User);
		Assert.False(main.UnicornClient.OfflineMode);
		Assert.Equal("fn_ada", TestGame.ServerSnapshot(main).FirstNameId);
	}

	[Fact]
	public void SettingsSupport_OpensTheSupportSite_AndCustomerServiceAfterItsPrompt()
	{
		MainController main = TestGame.Boot();
		Assert.Equal(new[] { "https://support.example.com", "https://support.example.com/contact" }, UrlsOpened(() =>
		{
			Press("SupportCentreButton");
			Press("ContactCustomerServiceButton");
			WaitForPrompt("customer_support_title");
			Tap("Confirm");
			EngineHost.RunFrames(10);
		}));
	}

	// The pages the game opened (Application.OpenURL) while `act` ran, in order.
	private static System.Collections.Generic.List<string> UrlsOpened(Action act)
	{
		var opened = new System.Collections.Generic.List<string>();
		Application.LogCallback log = (message, trace, type) => { if (message.StartsWith("Application.OpenURL: ")) opened.Add(message.Substring(21)); };
		Application.logMessageReceived += log;
		try
		{
			act();
		}
		finally
		{
			Application.logMessageReceived -= log;
		}
		return opened;
	}

	// The install date the analytics report is stamped at the first start only: the same device
	// started anew reports the same one.
	[Fact]
	public void Analytics_TheInstallDateStampedAtTheFirstStart_IsReportedAgainAtTheNext()
	{
		var reported = new System.Collections.Generic.List<string>();
		Application.LogCallback log = (message, trace, type) => { if (message.StartsWith("Swrve event login.app_launch")) reported.Add(Regex.Match(message, "install_date=([^,]+)").Groups[1].Value); };
		Application.logMessageReceived += log;
		try
		{
			BootOnline();
			UnityEngine.SceneManagement.SceneManager.LoadScene("StartupScene");
			TestGame.RunUntil(() => reported.Count == 1);
			Restart();
			UnityEngine.SceneManagement.SceneManager.LoadScene("StartupScene");
			TestGame.RunUntil(() => reported.Count == 2);
		}
		finally
		{
			Application.logMessageReceived -= log;
		}
		Assert.NotEqual("", reported[0]);
		Assert.Equal(reported[0], reported[1]);
	}

	// Startup's analytics: each domain event the profile processes is reported, e.g. an upgrade
	// bought as a soft-currency purchase with its cost.
	[Fact]
	public void Analytics_ReportTheProfilesDomainEvents()
	{
		MainController main = TestGame.Boot();
		var analytics = new TestGame.Endpoint(r => "{\"status\":\"success\"}");
		using (analytics)
		{
			typeof(Rennelor.Config).GetProperty("AnalyticsURL").SetValue(null, analytics.Url + "analytics");
			main.AnalyticsController.Init();
			main.User.BuyUpgrade(main.CMSData.UpgradeDefinitionsData["score_multiplier_increase_01"]);
			TestGame.RunUntil(() => string.Concat(analytics.Bodies).Contains(UnicornAnalytics.kSoftPurchase));
		}
		Assert.Contains("\"type\":\"softPurchase\",", string.Concat(analytics.Bodies));
		Assert.Contains("\"cost\":100,\"currency\":\"soft\",\"id\":\"score_multiplier_increase_01\"", string.Concat(analytics.Bodies));
	}

	// The cheats object the controller creates: the tutorial hides the status bar's settings cog
	// while it runs, unless the DisableTutorial flag is set.
	[Fact]
	public void SettingsCog_StaysHiddenDuringTheTutorial_UnlessTheTutorialCheatIsSet()
	{
		MainController main = TestGame.Boot();
		CMS.Case tutorial = main.CMSData.CasesData["hippogriff_01"];
		main.CaseManager.InitChapterCache(tutorial);
		main.User.StartCaseElement(tutorial, tutorial.CaseFlow[0]);
		UserStatUI bar = main.GetUserStatUI();
		var cog = (tk2dUIItem)typeof(UserStatUI).GetField("SettingsButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bar);

		bar.SetSettingsIconActive(true);
		Assert.False(cog.gameObject.activeSelf);

		Cheats.Instance.DisableTutorial = true;
		bar.SetSettingsIconActive(true);
		Assert.True(cog.gameObject.activeSelf);
	}

	// Ada's account linked to Facebook, then the device wiped and started anew.
	private MainController LinkThenWipe(out string cloudUser)
	{
		MainController main = BootOnline();
		main.User.ChangeIdentity(new User.Identity { FirstNameId = "fn_ada", SecondNameId = "ln_finch", IdentityType = IdentityType.Witch });
		LinkFacebook();
		cloudUser = main.UnicornClient.UserId;
		PlayerPrefs.DeleteAll();
		User.DeleteLocalSaveData();
		return Restart();
	}

	// A Facebook identity linked on another device: a new player takes its cloud progress without
	// being asked, and the device plays as that account from the next start.
	[Fact]
	public void FacebookLinkedElsewhere_ANewPlayerTakesTheCloudProgress()
	{
		MainController main = LinkThenWipe(out string cloudUser);
		Assert.True(main.User.NewUser);

		LinkFacebook(false);
		WaitForPrompt("facebook_cloud_sync_title");

		main = Restart();
		Assert.Equal("Ada", main.User.GetProfileFirstName());
		Assert.Equal(cloudUser, main.UnicornClient.UserId);
		Assert.True(FacebookManager.Instance.IsFacebookLinked());
	}

	// The same with progress on this device: the clash prompt asks; keeping it (and confirming)
	// moves the Facebook identity to this device's account.
	[Fact]
	public void FacebookLinkedElsewhere_APlayerWithProgressChoosesToKeepIt()
	{
		MainController main = LinkThenWipe(out string cloudUser);
		main.User.ChangeIdentity(new User.Identity { FirstNameId = "fn_bram", SecondNameId = "ln_moss", IdentityType = IdentityType.Wizard });
		TestGame.Sync(main.User);
		main = Restart();
		Assert.False(main.User.NewUser);

		LinkFacebook(false);
		WaitForPrompt("facebook_progress_clash_title");
		Tap("Cancel");
		WaitForPrompt("facebook_progress_clash_keep_title");
		Tap("Confirm");
		WaitForPrompt("facebook_cloud_sync_title");

		main = Restart();
		Assert.Equal("Bram", main.User.GetProfileFirstName());
		Assert.NotEqual(cloudUser, main.UnicornClient.UserId);
		Assert.True(FacebookManager.Instance.IsFacebookLinked());
	}
}
