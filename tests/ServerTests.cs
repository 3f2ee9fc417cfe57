using System;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Rennelor.Tools.Gamefuel;
using Rennelor.Tools.Net;
using TMPro;
using Unicorn;
using UnityEngine;
using Unicorn.Gateway.Api.Commands;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.CompiledProtocol;
using Xunit;

// The game's own DataServicesClient against the server stand-in (stubs/GameServer), started here
// on a free loopback port: the profile is loaded through login and the aggregate endpoint, the
// events the game records are committed and applied by the server with the game's handlers, and
// the server hands them back.
[Collection("Engine")]
public class ServerTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();
	private readonly GameServer.Server _server = TestGame.StartServer();

	public void Dispose()
	{
		_server.Stop();
		TestGame.EndProcess(_dir);
	}

	private static void Play(MainController main, string firstName, IdentityType identity, string upgrade)
	{
		main.User.ChangeIdentity(new User.Identity { FirstNameId = firstName, SecondNameId = "ln_finch", IdentityType = identity });
		if (upgrade != null)
		{
			main.User.BuyUpgrade(main.CMSData.UpgradeDefinitionsData[upgrade]);
		}
	}

	[Fact]
	public void CommittedEvents_AreAppliedByTheServerAndHandedBack()
	{
		MainController main = TestGame.Boot(_server);
		User user = main.User;
		Assert.True(user.NewUser);
		Assert.False(string.IsNullOrEmpty(main.UnicornClient.UserId));
		// A new player's server profile is empty until the first commit.
		Assert.Equal(0, TestGame.ServerSnapshot(main).Stream.Version);

		Play(main, "fn_ada", IdentityType.Witch, "score_multiplier_increase_01");
		TestGame.Sync(user);

		UserProfileAggregateSnapshot server = TestGame.ServerSnapshot(main);
		Assert.True(server.Stream.Version >= 3); // UserInitialised, IdentityChanged, UpgradePurchasedV2...
		Assert.Equal(user.GetTimeStamp(), server.Stream.Timestamp);
		Assert.Equal(user.CurrentEnergy, server.Energy);
		Assert.Equal(user.GetHardCurrency(), server.HardCurrency);
		Assert.Equal(main.CMSData.UserInitialSettings.SoftCurrency - 100, server.SoftCurrency);
		Assert.Equal(user.GetSoftCurrency(), server.SoftCurrency);
		Assert.Equal(new[] { "score_multiplier_increase_01" }, server.Upgrades);
		Assert.Equal("fn_ada", server.FirstNameId);

		// The next commit follows the first in the server's stream.
		int version = server.Stream.Version;
		Play(main, "fn_bram", IdentityType.Wizard, null);
		TestGame.Sync(user);
		server = TestGame.ServerSnapshot(main);
		Assert.Equal(version + 1, server.Stream.Version);
		Assert.Equal("fn_bram", server.FirstNameId);
		Assert.Equal(IdentityType.Wizard, server.IdentityType);
	}

	[Fact]
	public void AFreshInstallOnTheSameDevice_LoadsTheProfileTheServerKept()
	{
		MainController main = TestGame.Boot(_server);
		Play(main, "fn_ada", IdentityType.Witch, "score_multiplier_increase_01");
		TestGame.Sync(main.User);
		int coins = main.User.GetSoftCurrency();

		TestGame.NewProcess(_dir);
		User.DeleteLocalSaveData();
		main = TestGame.Boot(_server);

		Assert.False(main.User.NewUser);
		Assert.Equal(coins, main.User.GetSoftCurrency());
		Assert.True(main.User.IsUpgradePurchased(main.CMSData.UpgradeDefinitionsData["score_multiplier_increase_01"]));
	}

	[Fact]
	public void RemoteContent_IsFetchedFromTheServersContentUrlThenNotModified()
	{
		MainController main = TestGame.Boot(_server);
		Func<GamefuelCMS.LoadDataResult> load = () =>
		{
			GamefuelCMS.LoadDataResult? result = null;
			main.LoadCMS(GamefuelCMS.Source.Remote, r => result = r);
			TestGame.RunUntil(() => result != null);
			return result.Value;
		};

		GamefuelCMS.LoadDataResult first = load();
		Assert.Equal(GamefuelCMS.Result.Success, first.result);
		Assert.Equal(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "LocalCMSData.json")), first.data);
		Assert.Equal("1", first.version.contentVersion);
		Assert.NotNull(first.version.eTag);

		// The cached copy's ETag goes with the next request, and the server answers 304.
		Assert.Equal(GamefuelCMS.Result.Aborted_CachedVersionMatches, load().result);
	}

	// The bundled-content rebuild (an editor tool), started as the editor does, from the server's
	// content URL into a project's assets folder: the content, its version, and the prelocalised
	// strings (the content's strings flagged prelocalised) of the default segment and of the locale
	// segments the server lists (languages with their own character set left out).
	[Fact]
	public void UpdateBundledCms_WritesTheContentItsVersionAndThePrelocalisedStrings()
	{
		string assets = Path.Combine(_dir, "Assets");
		string strings = Directory.CreateDirectory(Path.Combine(assets, "Common", "Resources", "PrelocalisedStrings")).FullName;
		Directory.CreateDirectory(Path.Combine(assets, "StreamingAssets"));
		try
		{
			Assert.Equal(0, EditorMenu.Run("content", _server.Url + "/content", assets));

			string content = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "LocalCMSData.json"));
			Assert.Equal(content, File.ReadAllText(Path.Combine(assets, "StreamingAssets", "LocalCMSData.json")));
			Assert.Equal("1", (string)JObject.Parse(File.ReadAllText(Path.Combine(assets, "StreamingAssets", "LocalCMSVersion.json")))["contentVersion"]);
			var flagged = JObject.Parse(content)["game_strings"].Where(s => (bool?)s["prelocalised"] == true).ToDictionary(s => (string)s["id"], s => (string)s["text"]);
			Assert.NotEmpty(flagged);
			JObject prelocalised = JObject.Parse(File.ReadAllText(Path.Combine(strings, "PrelocalisedStrings.json")));
			Assert.Equal(new[] { "en" }, prelocalised["Segments"].Select(segment => (string)segment["Id"]));
			Assert.Equal(flagged, prelocalised["Segments"][0]["Strings"].ToObject<System.Collections.Generic.Dictionary<string, string>>());
			Assert.Equal(flagged, prelocalised["DefaultSegment"]["Strings"].ToObject<System.Collections.Generic.Dictionary<string, string>>());
			// The game's bundled table is the rebuilt one.
			Assert.Equal(flagged, CMS.CMSLoadingUtils.LoadPrelocalisedStrings().DefaultSegment.Strings);
		}
		finally
		{
			EngineHost.DataPath = AppContext.BaseDirectory.TrimEnd('/', '\\');
			EngineHost.StreamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
		}
	}

	// The error prompt with this title, once it is up, and its OK tapped.
	private static void ConfirmPrompt(string titleId)
	{
		FieldInfo title = typeof(PopupUI).GetField("Title", BindingFlags.Instance | BindingFlags.NonPublic);
		TestGame.RunUntil(() =>
		{
			EngineHost.RunFrames(5);
			PopupUI prompt = MainController.Instance.PopupController.Error.CurrentPrompt;
			return prompt != null && ((TextMeshPro)title.GetValue(prompt)).text == Localisation.Localiser.Localise(titleId);
		});
		EngineHost.RunFrames(10);
		Assert.True(EngineHost.Click("SingleConfirm"));
	}

	// The game booted on version 1 of the content, then the server restarted on its port with
	// other settings: the game's next commit meets them.
	private GameServer.Server RestartServer(MainController main, string content, string minAppVersion)
	{
		main.User.ChangeIdentity(new User.Identity { FirstNameId = "fn_ada", SecondNameId = "ln_finch", IdentityType = IdentityType.Witch });
		Assert.Equal("1", main.UnicornClient.ContentVersion);
		_server.Stop();
		var server = new GameServer.Server(new Uri(_server.Url).Port, content, null, minAppVersion);
		server.Start();
		main.User.SynchroniseToServer(r => {}, e => {});
		return server;
	}

	// A minimum app version above the client's: the call is answered 470, and the game asks for
	// an app update.
	[Fact]
	public void UpdateRequired_AnAppBelowTheServersMinimum_BringsUpTheAppUpdatePrompt()
	{
		MainController main = TestGame.Boot(_server);
		GameServer.Server server = RestartServer(main, Path.Combine(AppContext.BaseDirectory, "StreamingAssets"), "1.1");
		try
		{
			ConfirmPrompt("client_update");
		}
		finally
		{
			server.Stop();
		}
	}

	// Newer content (version 2 beside it): the commit of a client on version 1 is answered 471,
	// and the game's prompt fetches the new content and restarts through Startup (its sync run) to
	// Intro. The game's files name this server, for a player past the age check.
	[Fact]
	public void UpdateRequired_NewerContentOnTheServer_BringsUpTheContentUpdateThatFetchesIt()
	{
		string assets = Directory.CreateDirectory(Path.Combine(_dir, "StreamingAssets")).FullName;
		foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "StreamingAssets")))
			File.WriteAllText(Path.Combine(assets, Path.GetFileName(file)), File.ReadAllText(file).Replace("127.0.0.1:5180", _server.Url.Substring(7)));
		EngineHost.StreamingAssetsPath = assets;
		PlayerPrefs.SetInt("AgeCheck", 1);
		MainController main = TestGame.Boot(_server);
		string newer = Directory.CreateDirectory(Path.Combine(_dir, "newer")).FullName;
		File.Copy(Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "LocalCMSData.json"), Path.Combine(newer, "LocalCMSData.json"));
		File.WriteAllText(Path.Combine(newer, "LocalCMSVersion.json"), "{\"contentVersion\":\"2\"}");
		GameServer.Server server = RestartServer(main, newer, null);
		try
		{
			ConfirmPrompt("cms_update_required");
			TestGame.RunUntil(() => main.UnicornClient.ContentVersion == "2");
			TestGame.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "IntroScene");
		}
		finally
		{
			server.Stop();
			EngineHost.StreamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
		}
	}

	[Fact]
	public void MonthlyLoginRewards_OpenABoardAtLoginAndGiveOneRewardPerCoolDown()
	{
		MainController main = TestGame.Boot(_server);
		typeof(Rennelor.Config).GetProperty("LoginEndpointVersion").SetValue(null, 3);
		User user = main.User;
		TestGame.Sync(user);
		Assert.False(user.IsMonthlyLoginActive());
		// The next login of a player with a history opens the first board of the content.
		TestGame.LogIn(main);
		TestGame.Download(user);
		Assert.True(user.IsMonthlyLoginActive());
		Assert.Equal("board_basic", user.GetBoardName());

		Func<MonthlyLoginDeltas> deltas = () =>
		{
			MonthlyLoginDeltas d = null;
			main.UnicornClient.GetMonthlyBonusDeltas(r => d = r, e => Assert.Fail("deltas failed"));
			TestGame.RunUntil(() => d != null);
			return d;
		};
		MonthlyLoginDeltas fresh = deltas();
		Assert.Equal(200, fresh.StatusCode);
		Assert.Equal(0, fresh.NextAvailableGiftDelta);
		Assert.Equal(-1, fresh.CurrentBoardExpiryDelta);

		// The first item of board_basic is 100 coins, sent as a mailbox message.
		bool collected = false;
		user.CollectMonthlyBonus(() => collected = true, e => Assert.Fail("collect failed: " + e.HttpStatusCode));
		TestGame.RunUntil(() => collected);
		Assert.Equal(1, user.GetCollectedRewards());
		Gift gift = user.GetMailboxMessages().Single().Gift;
		Assert.Equal(GiftType.SoftCurrency, gift.Type);
		Assert.Equal(100f, gift.Quantity);

		MonthlyLoginDeltas waiting = deltas();
		Assert.Equal(200, waiting.StatusCode);
		Assert.InRange(waiting.NextAvailableGiftDelta, 1440 * 60 - 60, 1440 * 60);
		Assert.InRange(waiting.CurrentBoardExpiryDelta, 7 * 86400 - 60, 7 * 86400);
		ErrorResult error = null;
		user.CollectMonthlyBonus(() => Assert.Fail("collected twice"), e => error = e);
		TestGame.RunUntil(() => error != null);
		Assert.Equal(HttpStatusCode.Conflict, error.HttpStatusCode);
	}

	[Fact]
	public void AReceiptRedemption_IsRefusedAsUnverified()
	{
		MainController main = TestGame.Boot(_server);
		int gems = main.User.GetHardCurrency();
		bool paid = false;
		ErrorResult error = null;

		main.User.RedeemExternalOfferPurchase("{\"PurchaseData\":\"{}\",\"Signature\":\"\"}", "", "USD", "0.99", () => paid = true, e => error = e);
		TestGame.RunUntil(() => paid || error != null);

		Assert.False(paid);
		Assert.Equal((HttpStatusCode)(int)RedeemExternalOfferPurchaseStatusCode.Failed_ReceiptVerificationFailed_453, error.HttpStatusCode);
		Assert.Equal(gems, main.User.GetHardCurrency());
	}

	[Fact]
	public void EnergyGiftedByAnotherPlayer_ReachesTheMailboxOnTheNextSync()
	{
		MainController main = TestGame.Boot(_server);
		TestGame.Sync(main.User);
		var serializer = new GatewayProtocolSerializer();
		using var http = new HttpClient { BaseAddress = new Uri(_server.Url) };
		Func<string, object, Type, object> post = (path, body, type) =>
		{
			var stream = new MemoryStream();
			serializer.Serialize(stream, body);
			var content = new ByteArrayContent(stream.ToArray());
			content.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");
			HttpResponseMessage response = http.PostAsync(path, content).Result;
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			return serializer.Deserialize(response.Content.ReadAsStream(), null, type);
		};
		// The friend is another device, and gifting needs its own session.
		Assert.Equal(HttpStatusCode.Unauthorized, http.PostAsync("/api/friend/giftenergy", new ByteArrayContent(new byte[0])).Result.StatusCode);
		var friend = (LoginResult)post("/api/v2/login/device", new LoginWithDeviceId { DeviceId = "friend-device" }, typeof(LoginResult));
		http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", friend.SessionToken);
		var nobody = (GiveEnergyResponse)post("/api/friend/giftenergy", new GiveEnergyRequest { UserIdOfReceiver = Guid.NewGuid().ToString(), MailboxTemplateId = "energy_gift", Energy = 1 }, typeof(GiveEnergyResponse));
		Assert.Equal(GiveEnergyResponseStatusCode.UserDoesNotExist, nobody.StatusCode);
		var gift = new GiveEnergyRequest { UserIdOfReceiver = main.UnicornClient.UserId, MailboxTemplateId = "energy_gift", Energy = 3 };
		Assert.Equal(GiveEnergyResponseStatusCode.Succeeded, ((GiveEnergyResponse)post("/api/friend/giftenergy", gift, typeof(GiveEnergyResponse))).StatusCode);

		TestGame.Download(main.User);

		int count;
		MailboxMessage message = main.User.GetLatestMessage(MailboxMessageType.Gift, out count);
		Assert.Equal(1, count);
		Assert.Equal(friend.UserId, message.SenderUserId);
		Assert.Equal(GiftType.Energy, message.Gift.Type);
		Assert.Equal(3f, message.Gift.Quantity);

		// The client is in step again: its next commit is appended after the server's event.
		int energy = main.User.CurrentEnergy;
		bool consumed = false;
		main.User.ConsumeMailboxMessage(message, r => consumed = r == User.MessageConsumptionStatus.Ok);
		Assert.True(consumed);
		TestGame.Sync(main.User);
		UserProfileAggregateSnapshot server = TestGame.ServerSnapshot(main);
		Assert.Empty(server.MailboxMessages);
		Assert.Equal(main.User.CurrentEnergy, server.Energy);
		Assert.True(main.User.CurrentEnergy > energy);
	}
}
