using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Net.Http.Headers;
using CMS;
using Galsatix.UI;
using Unicorn;
using Unicorn.Gateway.Api.Commands;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.CompiledProtocol;
using Unicorn.Mailbox;
using UnityEngine;
using Xunit;

// Rewards, messages and notifications: the daily bonus and monthly login reward the server hands
// out at login, the mailbox, energy asked of and sent to another player, the energy-full reminder
// and the rating prompt, each through the game's own UI code and the server stand-in.
[Collection("Engine")]
public class RewardsTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();
	private GameServer.Server _server;

	public void Dispose()
	{
		_server?.Stop();
		TestGame.EndProcess(_dir);
	}

	// A player with a history logging in again (commit, login, download), as the next start does:
	// the server's login rewards (version 3) or daily bonus (below 3) arrive with the download.
	private MainController BootAndLogInAgain(int loginVersion)
	{
		_server = TestGame.StartServer();
		MainController main = TestGame.Boot(_server);
		typeof(Rennelor.Config).GetProperty("LoginEndpointVersion").SetValue(null, loginVersion);
		TestGame.Sync(main.User);
		TestGame.LogIn(main);
		TestGame.Download(main.User);
		return main;
	}

	// The profile display scene, where the mailbox and daily bonus buttons are.
	private static void LoadProfileDisplay()
	{
		Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.SceneName.ProfileDisplay);
		TestGame.RunUntil(() => UnityEngine.Object.FindObjectOfType<ProfileDisplayUI>() != null);
		EngineHost.RunFrames(5);
	}

	// The profile as the server keeps it once the client's new events are committed.
	private static UserProfileAggregateSnapshot ServerSnapshot(MainController main)
	{
		TestGame.Sync(main.User);
		return TestGame.ServerSnapshot(main);
	}

	// A button that takes a tap once its animator has reached its Active state (and no coin trail
	// holds the screen's input).
	private static void TapWhenActive(string button)
	{
		tk2dUIItem item = null;
		bool tapped = false;
		TestGame.RunUntil(() => tapped || (tapped = (item = GameObject.Find(button)?.GetComponentInChildren<tk2dUIItem>()) != null && item.enabled && EngineHost.Click(button)));
	}

	[Fact]
	public void DailyBonus_TheMapShowsTheDaysBonusAndItsCollectButtonPaysIt()
	{
		MainController main = BootAndLogInAgain(2);
		User user = main.User;
		Assert.False(user.IsMonthlyLoginActive());
		Assert.Equal("0", user.GetNextMessage(MailboxMessageType.DailyBonus).Parameters["day"]);
		int coins = user.GetSoftCurrency();

		// The map opens the popup; Collect shows once the day's slot has played into its active state.
		Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.SceneName.CaseSelect);
		TestGame.RunUntil(() => UnityEngine.Object.FindObjectOfType<DailyBonusUI>() != null);
		TapWhenActive("CollectButton");
		TestGame.RunUntil(() => user.GetNextMessage(MailboxMessageType.DailyBonus) == null);

		Assert.Equal(coins + 50, user.GetSoftCurrency());
		// The slot's collected state fades the popup out and the map takes it down.
		TestGame.RunUntil(() => UnityEngine.Object.FindObjectOfType<DailyBonusUI>() == null);
		UserProfileAggregateSnapshot server = ServerSnapshot(main);
		Assert.Empty(server.MailboxMessages);
		Assert.Equal(coins + 50, server.SoftCurrency);
	}

	[Fact]
	public void MonthlyBonus_TheNewBoardPromptOpensTheBoardAndACellCollectsTheDaysReward()
	{
		MainController main = BootAndLogInAgain(3);
		User user = main.User;
		int coins = user.GetSoftCurrency();
		Func<PopupUI> prompt = () => UnityEngine.Object.FindObjectsOfType<PopupUI>().FirstOrDefault(p => p.isActiveAndEnabled);

		// The profile's daily bonus button; it asks the server only after the daily bonus tutorial.
		LoadProfileDisplay();
		Assert.True(EngineHost.Click("DailyBonusButton"));
		EngineHost.RunFrames(30);
		Assert.Null(prompt());
		user.TutorialSequenceViewed(main.CMSData.DailyBonusSettings.Tutorial.Id);
		Assert.True(EngineHost.Click("DailyBonusButton"));
		TestGame.RunUntil(() => prompt() != null);
		Assert.Equal(MonthlyBonusController.BoardState.CollectReward, main.MonthlyBonusController.State);
		Assert.True(EngineHost.Click("SingleConfirm"));
		var board = UnityEngine.Object.FindObjectOfType<Unicorn.UI.MonthlyBonusUI>();
		Assert.NotNull(board);

		// The day's cell takes a tap at the place look gives its day once its button's animator is
		// active; the day's reward shows, and its Continue, tapped where look places it, closes it.
		string day = null;
		TestGame.RunUntil(() =>
		{
			string seen = TestGame.Send("look");
			day = Regex.Match(seen, @"text: DayText ""1"" (@\d+,\d+)").Groups[1].Value;
			return day != "" && Regex.IsMatch(seen, @"button: UiItem \d+ " + day);
		});
		TestGame.Send("tap " + day);
		TestGame.RunUntil(() => user.GetMessageCount(MailboxMessageType.MonthlyBonus) == 0 && user.GetCollectedRewards() == 1);

		Assert.Equal(coins + 100, user.GetSoftCurrency());
		Assert.Equal(coins + 100, ServerSnapshot(main).SoftCurrency);

		// Tapped again once its press has played, before the cool-down: the server refuses, the
		// error prompt shows.
		TapWhenActive("CollectButton");
		TestGame.RunUntil(() => prompt() != null);
		Assert.Equal(1, user.GetCollectedRewards());
		Assert.Equal(coins + 100, user.GetSoftCurrency());

		// The prompt answered, the reward's Continue, where look places it, closes the reward.
		Assert.True(EngineHost.Click("SingleConfirm"));
		Match proceed = null;
		TestGame.RunUntil(() => (proceed = Regex.Match(TestGame.Send("look"), @"button: ContinueButton 0 (@\d+,\d+)")).Success);
		TestGame.RunUntil(() => { TestGame.Send("tap " + proceed.Groups[1].Value); TestGame.Send("wait 1"); return !TestGame.Send("look").Contains("button: ContinueButton"); });
	}

	[Fact]
	public void Mailbox_AcceptAllPaysTheGiftAndTheBackKeyClosesTheMailbox()
	{
		MainController main = BootAndLogInAgain(2);
		User user = main.User;
		// Past the tutorial case, where the back key acts.
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		main.CaseManager.InitChapterCache(tutorialCase);
		foreach (CMS.CaseElement element in tutorialCase.CaseFlow)
		{
			user.StartCaseElement(tutorialCase, element);
			user.CompleteCaseElement(tutorialCase, element);
		}
		int coins = user.GetSoftCurrency();

		LoadProfileDisplay();
		GameObject badge = GameObject.Find("MessageCountGO");
		Assert.Equal("1", GameObject.Find("MessageCountText").GetComponent<TMPro.TextMeshPro>().text);
		Assert.True(EngineHost.Click("MailBoxButton"));
		MailboxUI mailbox = UnityEngine.Object.FindObjectOfType<MailboxUI>();
		TapWhenActive("SingleAccept");
		TestGame.RunUntil(() => user.GetMailboxMessages().Count == 0);
		EngineHost.Step();

		Assert.Equal(coins + 50, user.GetSoftCurrency());
		Assert.DoesNotContain(mailbox.GetComponentsInChildren<MailboxItem>(), i => i.Message != null);
		EngineHost.PressKey(KeyCode.Escape);
		EngineHost.RunFrames(2);
		Assert.False(mailbox.gameObject.activeSelf);
		Assert.False(badge.activeSelf);
	}

	// Another player on the server, on its own device and session.
	private sealed class OtherPlayer
	{
		private readonly HttpClient _http;
		private readonly GatewayProtocolSerializer _serializer = new GatewayProtocolSerializer();
		public readonly string UserId;

		public OtherPlayer(string url)
		{
			_http = new HttpClient { BaseAddress = new Uri(url) };
			LoginResult login = Post<LoginResult>("/api/v2/login/device", new LoginWithDeviceId { DeviceId = "other-device" });
			UserId = login.UserId;
			_http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.SessionToken);
		}

		public T Post<T>(string path, object body)
		{
			var stream = new MemoryStream();
			_serializer.Serialize(stream, body);
			var content = new ByteArrayContent(stream.ToArray());
			content.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");
			return (T)_serializer.Deserialize(_http.PostAsync(path, content).Result.Content.ReadAsStream(), null, typeof(T));
		}

		public List<MailboxMessage> Mailbox()
		{
			return ((UserProfileAggregateDto)_serializer.Deserialize(_http.GetStreamAsync("/api/userprofileaggregate").Result, null, typeof(UserProfileAggregateDto))).Snapshot.MailboxMessages;
		}
	}

	[Fact]
	public void Energy_AskedOfAFriendReachesTheirMailboxAndTheirRequestIsAnsweredWithAGift()
	{
		MainController main = BootAndLogInAgain(3);
		User user = main.User;
		var friend = new OtherPlayer(_server.Url);

		// The friend picker's OK hands the chosen friends to RequestEnergy.
		FacebookManager.Instance.RequestEnergy(new List<IPartner> { new FacebookFriend { Id = friend.UserId } });
		TestGame.RunUntil(() => friend.Mailbox().Count == 1);
		MailboxMessage asked = friend.Mailbox().Single();
		Assert.Equal("energy_request", asked.TemplateId);
		Assert.Equal(main.UnicornClient.UserId, asked.SenderUserId);
		Assert.True(PlayerPrefs.HasKey("requested_" + friend.UserId));

		// The friend asks back twice; the mailbox keeps the newest request of each sender, and
		// accepting it sends them the configured energy.
		for (int i = 0; i < 2; i++)
		{
			Assert.Equal(EnergyRequestResponseStatusCode.Succeeded, friend.Post<AskForEnergyResponse>("/api/friend/requestenergy", new AskForEnergyRequest { RequestedFromUserId = main.UnicornClient.UserId, MailboxTemplateId = "energy_request" }).StatusCode);
		}
		TestGame.Download(user);
		MailboxMessage newest = user.GetMailboxMessages().Last();
		MailboxUtils.HandleMailboxExpiration();
		int count;
		MailboxMessage request = user.GetLatestMessage(MailboxMessageType.Request, out count);
		Assert.Equal(1, count);
		Assert.Same(newest, request);
		// The mailbox lists player messages from Facebook friends only, and no player has any
		// here: the accept is the call the row's button makes.
		User.MessageConsumptionStatus? status = null;
		user.ConsumeMailboxMessage(request, r => status = r);
		TestGame.RunUntil(() => status != null);

		Assert.Equal(User.MessageConsumptionStatus.Ok, status);
		Assert.Null(user.GetNextMessage(MailboxMessageType.Request));
		Gift gift = friend.Mailbox().Single(m => m.TemplateId == "energy_gift").Gift;
		Assert.Equal(GiftType.Energy, gift.Type);
		Assert.Equal(main.CMSData.EnergySettings.EnergyGiftedToFriend, (int)gift.Quantity);
	}

	[Fact]
	public void Energy_AGiftAcceptedIsCutToTheHardCap()
	{
		MainController main = BootAndLogInAgain(3);
		var friend = new OtherPlayer(_server.Url);
		friend.Post<GiveEnergyResponse>("/api/friend/giftenergy", new GiveEnergyRequest { UserIdOfReceiver = main.UnicornClient.UserId, MailboxTemplateId = "energy_gift", Energy = 500 });
		TestGame.Download(main.User);

		main.User.ConsumeMailboxMessage(main.User.GetNextMessage(MailboxMessageType.Gift), null);

		Assert.Equal(main.CMSData.EnergySettings.HardCap, main.User.CurrentEnergy);
		Assert.Equal(main.CMSData.EnergySettings.HardCap, ServerSnapshot(main).Energy);
	}

	[Fact]
	public void EnergyReminder_SpendingEnergyReschedulesTheEnergyFullNotification()
	{
		MainController main = TestGame.Boot();
		var scheduled = AndroidNativePlugin.SA.Pattern.Singleton<AndroidNativePlugin.AndroidNotificationManager>.Instance.ScheduledNotifications;
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];

		main.User.HosStarted(tutorialCase, tutorialCase.CaseFlow[1].CaseAction.HiddenObjectSceneDefinition);
		TestGame.RunUntil(() => scheduled.Count == 1);

		AndroidNativePlugin.AndroidNotificationBuilder energyFull = scheduled.Single();
		Assert.Equal("energyNotificationID".GetHashCode(), energyFull.Id);
		Assert.Equal(Localisation.Localiser.Localise("notification_energy_title"), energyFull.Title);
		Assert.InRange(energyFull.Time, main.User.CalculateSecondsUntilEnergyFull() - 2, main.User.CalculateSecondsUntilEnergyFull());
		Assert.True(energyFull.Time > 0);
	}

	[Fact]
	public void RateApp_ASessionAfterTheWaitPromptsAPlayerPastTheTutorialAndRateStopsIt()
	{
		MainController main = TestGame.Boot();
		User user = main.User;
		foreach (Case caseDef in main.CMSData.CaseSettings.CaseSequence)
		{
			main.CaseManager.InitChapterCache(caseDef);
			foreach (CMS.CaseElement element in caseDef == main.CMSData.CaseSettings.CaseSequence[0] ? caseDef.CaseFlow : caseDef.CaseFlow.Take(1))
			{
				user.StartCaseElement(caseDef, element);
				user.CompleteCaseElement(caseDef, element);
			}
		}
		// The first session starts the count; none shows before the sessions and days between.
		main.RateAppController.ShowRatingsAppIfAppropriate();
		Assert.Null(UnityEngine.Object.FindObjectOfType<RateAppPopup>());
		// Three days on: the days are counted from these saved days.
		PlayerPrefs.SetInt("Rate_FirstChecked", PlayerPrefs.GetInt("Rate_FirstChecked") - 3);
		PlayerPrefs.SetInt("Rate_LastShown", PlayerPrefs.GetInt("Rate_LastShown") - 3);
		for (int session = 2; session <= 4; session++)
		{
			new RateAppController().ShowRatingsAppIfAppropriate();
			Assert.Equal(session == 4, UnityEngine.Object.FindObjectOfType<RateAppPopup>() != null);
		}

		Assert.True(EngineHost.Click("RateButton"));
		Assert.Equal(1, PlayerPrefs.GetInt("Rate_NeverShowAgain"));
		// Rated: the popup closes and no later session asks again.
		new RateAppController().ShowRatingsAppIfAppropriate();
		TestGame.RunUntil(() => UnityEngine.Object.FindObjectOfType<RateAppPopup>() == null);
	}
}
