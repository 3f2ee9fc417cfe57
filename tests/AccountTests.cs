using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Reflection;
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
// the settings handlers the menu's buttons reach, and the sync with the server that every scene
// load starts. Sign-in stand-ins (Facebook, Google Play) log in only where a test says so.
[Collection("Engine")]
public class AccountTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();
	private readonly bool _useDataServices = Rennelor.Config.UseDataServices;
	private GameServer.Server _server;

	public void Dispose()
	{
		FB.LogOut();
		FacebookStandIn.GraphResults.Clear();
		PlayGamesStandIn.SignInForTest(null, null);
		if (Social.localUser is PlayGamesLocalUser player) player.SignOut();
		if (_server != null) _server.Stop();
		typeof(Rennelor.Config).GetProperty("UseDataServices").SetValue(null, _useDataServices);
		TestGame.EndProcess(_dir);
	}

	// The game against the server stand-in, with the scene loader on the persistent object as the
	// Bootstrap scene holds it.
	private MainController BootOnline()
	{
		typeof(Rennelor.Config).GetProperty("UseDataServices").SetValue(null, true);
		_server = TestGame.StartServer();
		MainController main = TestGame.Boot(_server);
		main.gameObject.AddComponent<Unicorn.SceneManager>();
		return main;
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

	private static string PromptTitle(bool errorQueue = false)
	{
		EngineHost.RunFrames(10);
		PopupController popups = MainController.Instance.PopupController;
		PopupUI prompt = (errorQueue ? popups.Error : popups.Game).CurrentPrompt;
		return typeof(PopupUI).GetField("Title", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(prompt) is TextMeshPro title ? title.text : null;
	}

	private static UserProfileAggregateSnapshot ServerSnapshot(MainController main)
	{
		UserProfileAggregateDto dto = null;
		main.UnicornClient.GetUserProfile(d => dto = d, e => Assert.Fail("get failed: " + e.HttpStatusCode));
		TestGame.RunUntil(() => dto != null);
		return dto.Snapshot;
	}

	// What a tap on a settings button reaches: the menu's buttons are clones of templates its
	// prefab holds, so the status bar's handler is called as the clone's click would.
	private static void Press(string handler)
	{
		typeof(UserStatUI).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(MainController.Instance.GetUserStatUI(), null);
	}

	[Fact]
	public void ProfilePage_ShowsTheChosenIdentityLevelAndScore()
	{
		MainController main = TestGame.Boot();
		main.User.ChangeIdentity(new User.Identity { FirstNameId = "fn_ada", SecondNameId = "ln_finch", IdentityType = IdentityType.Witch });

		Load("ProfileDisplayScene");

		Assert.Equal("Ada Finch", Text("PlayerNameText"));
		Assert.Equal("1", Text("PlayerLevelText"));
		Assert.Equal("0", Text("HighScoreNumberText"));
		Assert.True(GameObject.Find("FacebookLoginButton").activeSelf);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void SceneLoad_CommitsTheProfilesNewEventsToTheServer()
	{
		MainController main = BootOnline();
		main.User.ChangeIdentity(new User.Identity { FirstNameId = "fn_bram", SecondNameId = "ln_moss", IdentityType = IdentityType.Wizard });

		Load("ProfileDisplayScene");
		EngineHost.RunFrames(30);

		UserProfileAggregateSnapshot server = ServerSnapshot(main);
		Assert.Equal("fn_bram", server.FirstNameId);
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
		bool loggedIn = false;
		main.UnicornClient.Login(() => loggedIn = true, e => Assert.Fail("login failed"));
		TestGame.RunUntil(() => loggedIn);
		Assert.Equal(FacebookLinkStatus.Linked, main.UnicornClient.FacebookStatus);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void FacebookLogin_WithNobodySignedIn_ShowsTheErrorAndStaysUnlinked()
	{
		MainController main = BootOnline();
		Load("ProfileDisplayScene");

		Assert.True(EngineHost.Click("FacebookLoginButton"));

		Assert.Equal("facebook_error_title", PromptTitle());
		Assert.False(FacebookManager.Instance.IsFacebookLinked());
		Assert.True(GameObject.Find("FacebookLoginButton").activeSelf);
	}

	[Fact]
	public void SettingsFacebookButton_WhenLinked_ConfirmUnlinksAndLogsOut()
	{
		MainController main = BootOnline();
		FacebookStandIn.LogInForTest("fb-1", "token-1");
		bool? linked = null;
		FacebookManager.Instance.Login(ok => linked = ok);
		TestGame.RunUntil(() => linked != null);

		Press("FacebookButtonPressed");
		Assert.Equal("facebook_logout_title", PromptTitle());
		Tap("Confirm");
		TestGame.RunUntil(() => !FacebookManager.Instance.IsFacebookLinked());

		Assert.Null(AccessToken.CurrentAccessToken);
		bool loggedIn = false;
		main.UnicornClient.Login(() => loggedIn = true, e => Assert.Fail("login failed"));
		TestGame.RunUntil(() => loggedIn);
		Assert.Equal(FacebookLinkStatus.Unlinked, main.UnicornClient.FacebookStatus);
	}

	[Fact]
	public void ProfileTrophies_SignInToGooglePlay_ThenSettingsSignOutKeepsItSignedOut()
	{
		MainController main = TestGame.Boot();
		Load("ProfileDisplayScene");
		PlayGamesStandIn.SignInForTest("g-1", "Ada");

		Assert.True(EngineHost.Click("TrophyButton"));
		Assert.Equal("authentication_android_authenticate_title", PromptTitle());
		Tap("Confirm");
		TestGame.RunUntil(() => main.Achievements.HasEverSuccessfullyAuthenticated);
		Assert.True(main.Achievements.IsAuthenticated);
		Assert.True(main.User.GetAnalyticsFlag(User.Analytics.Flag.FirstGooglePlaySignin));

		TestGame.RunUntil(() => !main.PopupController.Game.IsPromptVisible());
		Press("SignOutButtonPressed");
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

		Press("SignInButtonPressed");
		TestGame.RunUntil(() => main.Achievements.HasFailedToAuthenticate);

		Assert.Equal("authentication_failed_title", PromptTitle());
		Assert.False(main.Achievements.HasEverSuccessfullyAuthenticated);
		Assert.True(main.Achievements.ShouldNotAutoLogin);
	}

	[Fact]
	public void SettingsMusicAndSfx_FlipTheirPreferenceAndMuteTheirPlayers()
	{
		MainController main = TestGame.Boot();
		Assert.Equal(1, PlayerPrefs.GetInt("BMG", -1));
		Assert.Equal(1, PlayerPrefs.GetInt("SFX", -1));

		Press("MusicButtonPressed");
		Assert.Equal(0, PlayerPrefs.GetInt("BMG"));
		Assert.False(main.GetMusicStatus());
		Assert.All(MusicPlayer.Instance.GetComponents<AudioSource>(), s => Assert.True(s.mute));
		Assert.True(main.GetSFXStatus());

		Press("SFXButtonPressed");
		Assert.Equal(0, PlayerPrefs.GetInt("SFX"));
		Press("MusicButtonPressed");
		Assert.Equal(1, PlayerPrefs.GetInt("BMG"));
		Assert.All(MusicPlayer.Instance.GetComponents<AudioSource>(), s => Assert.False(s.mute));
		Assert.False(main.GetSFXStatus());
	}

	private static void Sync(User user)
	{
		User.SynchronisationResult? synced = null;
		user.SynchroniseToServer(r => synced = r, e => Assert.Fail("sync failed: " + e.Type));
		TestGame.RunUntil(() => synced != null);
	}

	// A server with no record of this player's history (its data lost): the next commit is refused
	// as invalid history; the player's OK drops the local save and reloads the profile.
	[Fact]
	public void Commit_TheServerHasNoHistoryFor_AsksThenReplacesTheLocalSave()
	{
		MainController main = BootOnline();
		main.User.ChangeIdentity(new User.Identity { FirstNameId = "fn_ada", SecondNameId = "ln_finch", IdentityType = IdentityType.Witch });
		Sync(main.User);
		EngineHost.RunFrames(2);
		Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "profile.dat")));
		_server.Stop();
		_server = new GameServer.Server(new Uri(_server.Url).Port, Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
		_server.Start();

		main.User.ChangeIdentity(new User.Identity { FirstNameId = "fn_robin", SecondNameId = "ln_moss", IdentityType = IdentityType.Witch });
		ErrorResult error = null;
		main.User.SynchroniseToServer(r => {}, e => error = e);
		TestGame.RunUntil(() => PromptTitle(true) == "user_conflict_error");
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
		Sync(main.User);
		_server.Stop();

		var unavailable = new HttpListener();
		unavailable.Prefixes.Add(_server.Url.TrimEnd('/') + "/");
		unavailable.Start();
		Task.Run(() => { while (unavailable.IsListening) { try { HttpListenerContext c = unavailable.GetContext(); c.Response.StatusCode = 503; c.Response.Close(); } catch (HttpListenerException) {} } });
		main.User.ChangeIdentity(new User.Identity { FirstNameId = "fn_ada", SecondNameId = "ln_finch", IdentityType = IdentityType.Witch });
		ErrorResult error = null;
		main.User.SynchroniseToServer(r => {}, e => error = e);
		TestGame.RunUntil(() => error != null);
		unavailable.Close();
		Assert.Equal(HttpStatusCode.ServiceUnavailable, error.HttpStatusCode);
		Assert.True(main.UnicornClient.OfflineMode);

		_server = new GameServer.Server(port, content, data);
		_server.Start();
		Sync(main.User);
		Assert.False(main.UnicornClient.OfflineMode);
		Assert.Equal("fn_ada", ServerSnapshot(main).FirstNameId);
	}
}
