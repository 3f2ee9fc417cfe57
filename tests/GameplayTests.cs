using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CMS;
using Unicorn;
using Newtonsoft.Json.Linq;
using Rennelor.Tools.Gamefuel;
using Unicorn.Gateway.Api.Events;
using Unicorn.Scenes.HiddenObject;
using UnityEngine;
using Xunit;

// The case flow's scenes as the player reaches them: the case manager starts a case element, which
// loads its scene; the scene plays from the SessionState definitions and records its result on the
// profile, then hands back to the case flow.
[Collection("Engine")]
public class GameplayTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();
	private readonly List<DomainEvent> _events = new List<DomainEvent>();

	public void Dispose()
	{
		TestGame.EndProcess(_dir);
	}

	// The game booted offline; countdown and tutorials off through the cheats object the
	// controller creates.
	private MainController Boot()
	{
		MainController main = TestGame.Boot(events: _events);
		Cheats.Instance.SkipCountdown = true;
		Cheats.Instance.DisableTutorial = true;
		return main;
	}

	private T Event<T>() where T : DomainEvent
	{
		return _events.OfType<T>().LastOrDefault();
	}

	// The case's elements before `element` done, as playing them would have left the profile.
	private static void CompleteElementsBefore(User user, Case caseDef, CaseElement element)
	{
		MainController.Instance.CaseManager.InitChapterCache(caseDef);
		foreach (CaseElement done in caseDef.CaseFlow.TakeWhile(e => e != element))
		{
			user.StartCaseElement(caseDef, done);
			user.CompleteCaseElement(caseDef, done);
		}
	}

	// The search task as the case hub starts it: energy spent, then the case element begins and
	// loads the hidden-object scene, which starts the search once its content is built.
	private (Case, CaseElement, HiddenObjectSceneDefinition) StartSearch(MainController main)
	{
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CaseElement search = tutorialCase.CaseFlow[1];
		HiddenObjectSceneDefinition scene = search.CaseAction.HiddenObjectSceneDefinition;
		CompleteElementsBefore(main.User, tutorialCase, search);
		Assert.False(main.CaseManager.Init(tutorialCase));
		main.User.HosStarted(tutorialCase, scene);
		Assert.True(main.CaseManager.BeginCaseElement(search));
		TestGame.RunUntil(() => Event<HiddenObjectSceneStarted>() != null);
		return (tutorialCase, search, scene);
	}

	// A search's hint as the player uses it: the hint button's sparkle flies to an item still to be
	// found, which then pulses (look names it and its place) until a tap there finds it.
	[Fact]
	public void HintButton_PulsesAnItemStillToBeFound_ATapAtItsPlaceFindsIt()
	{
		StartSearch(Boot());
		string[] listed = Event<HiddenObjectSceneStarted>().ItemsinScene;

		// The hint button takes a tap at the place look gives it (apart from the pause button's) once
		// its activation time is up; the sparkle's flight ends on the item.
		string seen = null;
		Match hint = null;
		TestGame.RunUntil(() => (hint = Regex.Match(seen = TestGame.Send("look"), @"button: UseHintButton 0 (@\d+,\d+)")).Success);
		Assert.DoesNotContain("button: PauseButton 0 " + hint.Groups[1].Value, seen);
		Match pulsing = null;
		TestGame.RunUntil(() =>
		{
			TestGame.Send("tap " + hint.Groups[1].Value);
			EngineHost.RunFrames(10);
			return (pulsing = Regex.Match(TestGame.Send("look"), @"hint: (\S+) (@\d+,\d+)")).Success;
		});
		Assert.Contains(pulsing.Groups[1].Value, listed);
		TestGame.Send("tap " + pulsing.Groups[2].Value);
		seen = TestGame.Send("look");
		Assert.DoesNotContain("button: " + pulsing.Groups[1].Value + " ", seen);
		Assert.DoesNotContain("hint: ", seen);
		Assert.Empty(EngineHost.Exceptions);
	}

	// The search as the player plays it from typed lines: a tap where no item is counts as a miss,
	// each item is tapped at the place look gives it; on the results Continue takes no tap while
	// the score counts, Skip ends the count, and then Continue completes the task with the stats
	// bar showing the coins won.
	[Fact]
	public void HiddenObjectScene_TapsAtTheItemsPlacesFindThem_ContinueOnTheResultsOnceSkippedCompletesTheElement()
	{
		MainController main = Boot();
		User user = main.User;
		HiddenObjectSceneSettings settings = main.CMSData.HiddenObjectSceneSettings;
		var (tutorialCase, search, scene) = StartSearch(main);
		HiddenObjectSceneStarted started = Event<HiddenObjectSceneStarted>();
		Assert.Equal(scene.Id, started.Id);
		Assert.Equal((int)HiddenObjectScene.GameMode.Standard, started.GameMode);
		// The clue the task awards is listed with the items the first star level asks for.
		Assert.Equal(HiddenObjectSceneDefinitionUtils.CalculateNumberOfItemsToFind(scene, 0), started.ItemsinScene.Length);
		Assert.Contains("feather", started.ItemsinScene);

		// Every item on screen tapped at its place: the listed ones are found, the others count as
		// misses, as does a tap on nothing, until the last listed item ends the search.
		TestGame.Send("tap @5,5");
		int misses = 1;
		string[] items = UnityEngine.Object.FindObjectsOfType<HiddenObjectItem>().Select(i => i.name).ToArray();
		foreach (Match item in Regex.Matches(TestGame.Send("look"), @"button: (\S+) 0 @(\S+)"))
		{
			if (Event<SceneCompleted>() != null || !items.Contains(item.Groups[1].Value))
				continue;
			TestGame.Send("tap @" + item.Groups[2].Value);
			if (!started.ItemsinScene.Contains(item.Groups[1].Value))
				misses++;
		}

		SceneCompleted completed = Event<SceneCompleted>();
		Assert.NotNull(completed);
		Assert.Equal(started.ItemsinScene.OrderBy(id => id), completed.ItemsFound.Select(found => found.Id).OrderBy(id => id));
		Assert.Equal(misses, completed.MistapCount);
		Assert.Equal(0, completed.HintsUsed);
		// Each find is worth the base score times the multiplier at the time, which a find raises.
		Assert.True(completed.ScenePoints >= started.ItemsinScene.Length * settings.BaseScorePerItem + completed.TimeBonus);
		Assert.Equal(completed.ScenePoints, user.GetHiddenObjectHighScore(tutorialCase.Id, scene));
		Assert.True(user.GetStarProgress(tutorialCase.Id, scene) > 0f);
		Assert.False(user.HasCompletedCaseElement(tutorialCase, search));

		// The results' Continue (the first of its two buttons) takes no tap while the score counts.
		TestGame.RunUntil(() => TestGame.Send("look").Contains("button: SkipButton"));
		TestGame.Send("tap UiItem 0");
		Assert.False(user.HasCompletedCaseElement(tutorialCase, search));
		float skipped = Time.time;
		TestGame.Send("tap SkipButton");
		TestGame.RunUntil(() => TestGame.Send("look").Contains("button: UiItem 0"));
		Assert.True(Time.time - skipped < 5f, (Time.time - skipped).ToString());
		Assert.DoesNotContain("button: SkipButton", TestGame.Send("look"));
		// The coins won fly to the stats bar, which then shows the wallet.
		TestGame.RunUntil(() => TestGame.Send("look").Contains("text: SoftCurrencyText \"" + user.GetSoftCurrency() + "\""));

		// Continue completes the task and the case moves on, leaving no element active.
		TestGame.Send("tap UiItem 0");
		Assert.True(user.HasCompletedCaseElement(tutorialCase, search));
		Assert.Equal(search.Id, Event<CaseElementCompleted>().ElementId);
		Assert.Null(main.CaseManager.ActiveCaseElement);
	}

	[Fact]
	public void HappyHour_RunningInTheServersContent_MakesTheSearchFree_AndTheNextOneIsAnnounced()
	{
		// The server hands out content with a free-energy happy hour running now and a stars one
		// from an hour on to six hours on.
		DateTime now = DateTime.UtcNow;
		Func<DateTime, string> at = t => t.ToString("yyyy-MM-dd HH:mm:ss");
		string assets = Directory.CreateDirectory(Path.Combine(_dir, "content")).FullName;
		string bundled = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
		File.Copy(Path.Combine(bundled, "LocalCMSVersion.json"), Path.Combine(assets, "LocalCMSVersion.json"));
		JObject content = JObject.Parse(File.ReadAllText(Path.Combine(bundled, "LocalCMSData.json")));
		content["happy_hours"] = JArray.FromObject(new[]
		{
			new { id = "hh_free", start_time = at(now.AddHours(-1)), end_time = at(now.AddHours(1)), type = (object)new { type = "energy", cost_override = 0 } },
			new { id = "hh_stars", start_time = at(now.AddHours(1)), end_time = at(now.AddHours(6)), type = (object)new { type = "stars", percent_increase = 50 } },
		});
		File.WriteAllText(Path.Combine(assets, "LocalCMSData.json"), content.ToString());
		var server = new GameServer.Server(TestGame.FreePort(), assets);
		server.Start();
		try
		{
			MainController main = TestGame.Boot(server, _events);
			Cheats.Instance.SkipCountdown = true;
			Cheats.Instance.DisableTutorial = true;
			GamefuelCMS.LoadDataResult? loaded = null;
			main.LoadCMS(GamefuelCMS.Source.Remote, r => loaded = r);
			TestGame.RunUntil(() => loaded != null && main.CMSData.HappyHourData.ContainsKey("hh_free"));
			TestGame.LogIn(main);

			Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
			int energy = main.User.CurrentEnergy;
			Assert.True(main.User.GetEnergyCostForCase(tutorialCase) > 0);
			StartSearch(main);
			Assert.Equal(0, Event<SceneStarted>().EnergySpent);
			Assert.Equal(energy, main.User.CurrentEnergy);

			// The stars happy hour is announced as it starts and at 60 % of its time (three hours in).
			var scheduled = AndroidNativePlugin.SA.Pattern.Singleton<AndroidNativePlugin.AndroidNotificationManager>.Instance.ScheduledNotifications;
			int starting = scheduled.Single(n => n.Id == "happy_hour_starting_hh_stars".GetHashCode()).Time;
			int finishing = scheduled.Single(n => n.Id == "happy_hour_finishing_hh_stars".GetHashCode()).Time;
			Assert.InRange(starting, 3500, 3600);
			Assert.InRange(finishing, 4 * 3600 - 100, 4 * 3600);
		}
		finally
		{
			server.Stop();
		}
	}

	[Fact]
	public void HiddenObjectScene_WhenTheClockRunsOut_EndsWithNothingFoundAndOnlyTheHintBonus()
	{
		MainController main = Boot();
		HiddenObjectSceneSettings settings = main.CMSData.HiddenObjectSceneSettings;
		var (tutorialCase, search, scene) = StartSearch(main);
		int timeLimit = HiddenObjectSceneDefinitionUtils.GetProgressionDefinitionFromStarsEarned(scene, 0).TimeLimit;

		TestGame.RunUntil(() => Event<SceneCompleted>() != null, 120);

		SceneCompleted completed = Event<SceneCompleted>();
		Assert.Empty(completed.ItemsFound);
		Assert.Equal(0f, completed.TimeRemainingSeconds);
		Assert.True(Time.time >= timeLimit);
		// No partner: the content's starting hints, all unused, each worth the hint bonus.
		Assert.Equal(settings.HintsAvailable, completed.HintsAllowed);
		Assert.Equal(settings.HintsAvailable * settings.BaseScorePerHintLeft, completed.ScenePoints);
		Assert.Equal(0, completed.TimeBonus);
	}

	// The book's beast buttons and its animator's state callbacks are prefab wiring that the engine
	// stand-in does not build: the pick and the end of the answer animation are raised on the book
	// as its buttons and animator would.
	private static void Pick(BookOfBeasts book, BeastEntry entry)
	{
		var guess = (Action<BeastEntry>)typeof(BookOfBeasts).GetField("_beastGuessCallback", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(book);
		guess(entry);
	}

	private static void EndAnswerAnimation(BookOfBeasts book, string field)
	{
		var done = (Action)typeof(BookOfBeasts).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(book);
		done();
	}

	// Until the loading screen has gone the player cannot tap, and the scene manager takes no new load.
	private static void WaitForLoadingScreen()
	{
		TestGame.RunUntil(() => !LoadingScreen.InstanceExists || !LoadingScreen.Instance.gameObject.activeInHierarchy);
		EngineHost.RunFrames(2);
	}

	// The identification task begun through the case manager, its book open in the loaded scene
	// with no exception on the way (the book copies its paper from the case hub background).
	private (Case, CaseElement, BookOfBeasts) OpenBook(MainController main, string caseId = "hippogriff_01")
	{
		if (caseId != "hippogriff_01")
			CompleteElementsBefore(main.User, main.CMSData.CasesData["hippogriff_01"], null);
		Case tutorialCase = main.CMSData.CasesData[caseId];
		CaseElement identify = tutorialCase.CaseFlow.First(e => e.CaseAction.ActionType == CaseAction.SceneType.BeastIdentification);
		CompleteElementsBefore(main.User, tutorialCase, identify);
		main.CaseManager.Init(tutorialCase);
		Assert.True(main.CaseManager.BeginCaseElement(identify));
		Assert.Same(identify.CaseAction.BeastIdentificationDefinition, SessionState.Instance.BeastIdentificationSceneDefinition);
		BookOfBeasts book = null;
		TestGame.RunUntil(() => (book = UnityEngine.Object.FindObjectOfType<BookOfBeasts>()) != null
			&& typeof(BookOfBeasts).GetField("_beastGuessCallback", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(book) != null);
		WaitForLoadingScreen();
		Assert.Empty(EngineHost.Exceptions);
		return (tutorialCase, identify, book);
	}

	[Fact]
	public void BeastIdentification_TheSecondCasesBook_ItsArrowsPageTheOpenCardThroughTheBeasts()
	{
		MainController main = Boot();
		var (_, identify, book) = OpenBook(main, "case_002");
		BeastEntry[] beasts = identify.CaseAction.BeastIdentificationDefinition.Beasts;
		var card = (BeastInfoPanel)typeof(BookOfBeasts).GetField("BeastInfoPanel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(book);
		var name = (TMPro.TextMeshPro)typeof(BeastInfoGenericPanel).GetField("BeastName", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(card);

		// With two candidates the book's first button stays hidden: the first beast is the second button.
		Assert.True(EngineHost.Click("BeastUIArray1"));
		Assert.Equal(beasts[0].Beast.Name, name.text);
		Assert.True(EngineHost.Click("RightArrowButton"));
		EngineHost.RunFrames(30);
		Assert.Equal(beasts[1].Beast.Name, name.text);
		Assert.True(EngineHost.Click("LeftArrowButton"));
		EngineHost.RunFrames(30);
		Assert.Equal(beasts[0].Beast.Name, name.text);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void BeastIdentification_TheRightBeast_CompletesTheElementThroughTheCaseFlow()
	{
		MainController main = Boot();
		var (tutorialCase, identify, book) = OpenBook(main);
		BeastIdentificationSceneDefinition definition = identify.CaseAction.BeastIdentificationDefinition;

		Pick(book, definition.Beasts.First(b => b.Beast == definition.CorrectBeast));
		Assert.False(main.User.HasCompletedCaseElement(tutorialCase, identify));
		EndAnswerAnimation(book, "_onCorrectBeastAnimationFinished");

		Assert.True(main.User.HasCompletedCaseElement(tutorialCase, identify));
		CaseElementCompleted completed = Event<CaseElementCompleted>();
		Assert.Equal(identify.Id, completed.ElementId);
		Assert.True(completed.IsBeastIdentificationCaseElement);
		Assert.True(CaseManagerUtils.CalculateIsBeastIdentified(tutorialCase));
		// The case flow has moved on from the identification.
		Assert.NotSame(identify, main.CaseManager.ActiveCaseElement);
	}

	// Served content may make the identification a task of the log rather than a chapter's
	// transition: back in the hub after the right beast, the log reveals it and the hub goes on, so
	// the next task, the case's close, leaves for the map.
	[Fact]
	public void BeastIdentification_AsATaskOfTheLog_TheHubRevealsTheBeastAndGoesOnToTheNextTask()
	{
		string bundled = EngineHost.StreamingAssetsPath;
		try
		{
			EngineHost.StreamingAssetsPath = Directory.CreateDirectory(Path.Combine(_dir, "StreamingAssets")).FullName;
			foreach (string file in Directory.GetFiles(bundled))
				File.Copy(file, Path.Combine(EngineHost.StreamingAssetsPath, Path.GetFileName(file)));
			JObject content = JObject.Parse(File.ReadAllText(Path.Combine(bundled, "LocalCMSData.json")));
			((JObject)content["case_elements"].First(e => (string)e["id"] == "case002_identify")["case_action"]).Remove("is_chapter_transition");
			File.WriteAllText(Path.Combine(EngineHost.StreamingAssetsPath, "LocalCMSData.json"), content.ToString());

			MainController main = Boot();
			OpenBook(main, "case_002");
			TestGame.Send("tap BeastUIArray1");
			TestGame.Send("wait 2");
			TestGame.Send("tap MatchButton");
			// The beast's reward, then the case's progress, each closed (a game button takes the tap
			// once its animator has made it active).
			foreach (string button in new[] { "ContinueButton", "UiItem" })
			{
				TestGame.RunUntil(() => TestGame.Send("look").Contains("button: " + button + " 0"));
				TestGame.RunUntil(() =>
				{
					TestGame.Send("tap " + button);
					TestGame.Send("wait 1");
					return !TestGame.Send("look").Contains("button: " + button + " 0");
				}, 30);
			}
			TestGame.RunUntil(() => TestGame.Send("look").Contains("button: ActivateTaskButton"));
			Assert.Contains("text: TaskDescription \"" + main.CMSData.CasesData["case_002"].CaseFlow.Last().Description + "\"", TestGame.Send("look"));
			TestGame.Send("tap ActivateTaskButton");
			TestGame.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "CaseSelectScene");
		}
		finally
		{
			EngineHost.StreamingAssetsPath = bundled;
		}
	}

	[Fact]
	public void BeastIdentification_AWrongBeast_PlaysItsAnswerAndGivesTheCaseFlowItsCallbacksBack()
	{
		MainController main = Boot();
		Action caseFlowDialogueDone = () => main.CaseManager.ProgressCaseElement();
		SessionState.Instance.OnDialogueFinished = caseFlowDialogueDone;
		var (tutorialCase, identify, book) = OpenBook(main);
		BeastIdentificationSceneDefinition definition = identify.CaseAction.BeastIdentificationDefinition;
		BeastEntry wrong = definition.Beasts.First(b => b.Beast != definition.CorrectBeast);

		Pick(book, wrong);
		EndAnswerAnimation(book, "_onIncorrectBeastAnimationFinished");

		Assert.Same(wrong.Dialogue, SessionState.Instance.DialogueDefinition);
		Assert.NotSame(caseFlowDialogueDone, SessionState.Instance.OnDialogueFinished);
		DialogueScene dialogue = null;
		TestGame.RunUntil(() => (dialogue = UnityEngine.Object.FindObjectOfType<DialogueScene>()) != null
			&& (bool)typeof(DialogueScene).GetField("_assetBundlesLoaded", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialogue));
		WaitForLoadingScreen();

		// Tapped through, the answer ends: the case flow gets its dialogue callback back and the
		// book opens again, the element still to do.
		for (int taps = 0; taps < 10 && SessionState.Instance.OnDialogueFinished != caseFlowDialogueDone; taps++)
			Assert.True(EngineHost.Click("Background"));
		Assert.Same(caseFlowDialogueDone, SessionState.Instance.OnDialogueFinished);
		TestGame.RunUntil(() => UnityEngine.Object.FindObjectOfType<BeastIdentificationScene>() != null);
		Assert.False(main.User.HasCompletedCaseElement(tutorialCase, identify));
		Assert.Empty(_events.OfType<CaseElementCompleted>().Where(e => e.ElementId == identify.Id));
		Assert.Same(identify, main.CaseManager.ActiveCaseElement);
	}
}
