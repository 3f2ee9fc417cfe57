using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CMS;
using Scenes.CaseSelect;
using Unicorn;
using Unicorn.Gateway.Api.Events;
using Popups;
using Unicorn.Scenes.CaseHub;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

// The case flow as the player walks it: the map opens a case into the case hub, whose task log,
// evidence screen and popups start the case's elements; the case manager steps each element through
// its scenes and hands back to the hub.
[Collection("Engine")]
public class CaseFlowTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();
	private readonly List<DomainEvent> _events = new List<DomainEvent>();
	private readonly ITestOutputHelper _out;

	public CaseFlowTests(ITestOutputHelper output)
	{
		_out = output;
	}

	public void Dispose()
	{
		foreach (var e in EngineHost.Exceptions.GroupBy(x => x.StackTrace).Select(g => g.First())) _out.WriteLine(e.ToString());
		TestGame.EndProcess(_dir);
	}

	// The game booted offline; countdowns and tutorials off.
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

	private static object Get(object o, string field)
	{
		for (Type t = o.GetType(); t != null; t = t.BaseType)
		{
			FieldInfo f = t.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
			if (f != null)
				return f.GetValue(o);
			PropertyInfo p = t.GetProperty(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
			if (p != null)
				return p.GetValue(o);
		}
		throw new MissingFieldException(field);
	}

	private static T Find<T>() where T : UnityEngine.Object
	{
		return UnityEngine.Object.FindObjectOfType<T>();
	}

	private static bool InScene(string name)
	{
		return UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == name;
	}

	// The hub as it stands once its bundles are in and its screens are built.
	private static CaseHubScene WaitForHub()
	{
		CaseHubScene hub = null;
		TestGame.RunUntil(() => InScene("CaseHubScene") && (hub = Find<CaseHubScene>()) != null && Get(hub, "_logUIScript") != null);
		EngineHost.RunFrames(60);
		return hub;
	}

	// The map, its sections built.
	private static void OpenMap()
	{
		Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.SceneName.CaseSelect);
		TestGame.RunUntil(() => UnityEngine.Object.FindObjectsOfType<CaseSelectButton>().Length == 4);
	}

	// The map, and a tap on the case's button there.
	private static void TapCase(int caseIndex)
	{
		OpenMap();
		UnityEngine.Object.FindObjectsOfType<CaseSelectButtonSerializedFields>().First(b => b.name == "CaseButtons" + caseIndex).Button.SimulateClick();
	}

	// The case's hub, opened from the map.
	private static CaseHubScene OpenHub(int caseIndex = 0)
	{
		TapCase(caseIndex);
		return WaitForHub();
	}

	// The hub on that screen, its screen change done.
	private static void WaitForScreen(CaseHubScene hub, string screen)
	{
		TestGame.RunUntil(() => Get(hub, "_currentScreen").ToString() == screen && Settled(hub));
	}

	// The dialogue scene, once its bundles are in and its first line is up.
	private static void WaitForDialogue()
	{
		TestGame.RunUntil(() => InScene("DialogueScene") && Find<DialogueScene>() != null && Get(Find<DialogueScene>(), "_assetBundlesLoaded").Equals(true));
		EngineHost.RunFrames(2);
	}

	// The case's elements before `element` done, as playing them would have left the profile (the
	// stars they cost earned first).
	private static void CompleteElementsBefore(User user, Case caseDef, CaseElement element)
	{
		MainController.Instance.CaseManager.InitChapterCache(caseDef);
		int stars = caseDef.CaseFlow.TakeWhile(e => e != element).Sum(e => e.StarsRequired);
		if (stars > 0)
			Search(user, caseDef, 100000);
		Assert.True(user.GetStarsForCase(caseDef.Id) >= stars);
		foreach (CaseElement done in caseDef.CaseFlow.TakeWhile(e => e != element))
		{
			user.StartCaseElement(caseDef, done);
			user.CompleteCaseElement(caseDef, done);
		}
	}

	// A search of the case's location scoring `score`, as the scene records it.
	private static void Search(User user, Case caseDef, int score)
	{
		HiddenObjectSceneDefinition scene = caseDef.CaseFlow[1].CaseAction.HiddenObjectSceneDefinition;
		user.HosStarted(caseDef, scene);
		user.HosCompleted(caseDef, scene, new User.HosStatistics
		{
			Score = score,
			ItemsFound = new[] { new ItemFound { Id = "feather", TimeSeconds = 2f } },
			LocalTime = DateTime.Now,
			TimeRemainingSeconds = 30f,
			PotionsUsed = new string[0],
			MaxSecondsInMultiplier = new float[0]
		});
	}

	// The row of the task log showing `task`, tapped (the bottom bar's Log first opens the log
	// where the hub opened on another screen).
	private static void TapTask(CaseElement task)
	{
		CaseHubScene hub = Find<CaseHubScene>();
		TestGame.RunUntil(() => Settled(hub));
		if (Get(hub, "_currentScreen").ToString() != "LogScreen")
		{
			Assert.True(EngineHost.Click("MenuLogButton"));
			WaitForScreen(hub, "LogScreen");
		}
		CaseHubSceneLogTaskUI row = UnityEngine.Object.FindObjectsOfType<CaseHubSceneLogTaskUI>().First(r => Get(r, "_representedTask") == task && Get(r, "_taskButtonCallback") != null);
		((tk2dUIItem)Get(row, "ActivateTaskButton")).SimulateClick();
	}

	// A button of the evidence panel showing `element`'s clue, tapped.
	private static void TapClue(CaseElement element, string button)
	{
		CaseHubSceneCluePanelUI panel = UnityEngine.Object.FindObjectsOfType<CaseHubSceneCluePanelUI>().First(p => Get(p, "_caseElement") == element);
		((tk2dUIItem)Get(panel, button)).SimulateClick();
	}

	// No screen change running (a tap during the paper dissolve is dropped).
	private static bool Settled(CaseHubScene hub)
	{
		return !((IPrimaryScreenControllerAccessors)Get(hub, "_primaryScreenController")).IsTransitioning();
	}

	// A game button, tapped where it shows: it takes the tap once its animator is in Active.
	private static void Press(object button)
	{
		EngineHost.Click((tk2dUIItem)Get(button, "UiItem"));
	}

	// Where look places a button ("@X,Y"), checked against what look prints.
	private static string Place(tk2dUIItem item)
	{
		Vector2 p = GUICamera.Instance.GetCamera().WorldToScreenPoint(item.transform.position);
		string place = "@" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y);
		TestGame.RunUntil(() => Regex.IsMatch(TestGame.Send("look"), "^button: " + Regex.Escape(item.name) + @" \d+ .*" + place + "\r?$", RegexOptions.Multiline));
		return place;
	}

	// A beast in the book tapped by the name look shows on its button, then Match on its card.
	private static void Guess(string beast)
	{
		Match button = null;
		TestGame.RunUntil(() => (button = Regex.Match(TestGame.Send("look"), @"button: (\S+) (\d+) """ + beast + @"""")).Success);
		TestGame.Send("tap " + button.Groups[1].Value + " " + button.Groups[2].Value);
		TestGame.RunUntil(() => TestGame.Send("look").Contains("button: MatchButton"));
		Assert.Contains("host: tap MatchButton", TestGame.Send("tap MatchButton"));
	}

	// The prompt on screen, confirmed (or answered with its other button).
	private static void Confirm(MainController main, bool confirm = true)
	{
		PopupController.PopupQueue queue = main.PopupController.Game;
		// Its buttons take taps once it has scaled in.
		TestGame.RunUntil(() => queue.IsPromptVisible() && queue.CurrentPrompt != null && queue.CurrentPrompt.GetConfirmButton().enabled);
		PopupUI prompt = queue.CurrentPrompt;
		tk2dUIItem single = prompt.GetSingleConfirmButton();
		(!confirm ? (tk2dUIItem)Get(prompt, "Cancel") : single != null && single.gameObject.activeInHierarchy ? single : prompt.GetConfirmButton()).SimulateClick();
		EngineHost.RunFrames(30);
	}

	[Fact]
	public void CaseMap_TappingTheFirstCase_OpensItInTheCaseHubWithItsFirstTaskListed()
	{
		MainController main = Boot();
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		// The map's sections hold a button per case; the first is the tutorial case, whose intro
		// dialogue starts by itself.
		TapCase(0);
		WaitForDialogue();
		Assert.Same(tutorialCase, main.CaseManager.GetCurrentCase());
		Assert.Equal(tutorialCase.CaseFlow[0].Id, Event<CaseElementStarted>().ElementId);
		// Its end opens the hub, which announces the search location the intro unlocked; then the
		// task log lists the first task.
		TestGame.RunUntil(() => { EngineHost.Click("Background"); return InScene("CaseHubScene"); });
		CaseHubScene hub = WaitForHub();
		Assert.True(main.User.HasCompletedCaseElement(tutorialCase, tutorialCase.CaseFlow[0]));
		Assert.Equal(Localisation.Localiser.Localise("new_location_unlocked"), ((TMPro.TextMeshPro)Get(main.PopupController.Game.CurrentPrompt, "Title")).text);
		Confirm(main);
		WaitForScreen(hub, "LogScreen");
		Assert.Equal(new[] { tutorialCase.CaseFlow[1] }, (CaseElement[])Get(hub, "_availableTasks"));
		Assert.True(((CaseHubSceneLogUI)Get(hub, "_logUIScript")).gameObject.activeInHierarchy);
	}

	[Fact]
	public void TaskLog_TheDialogueTask_PlaysTheDialogueTapByTapThenShowsItsRewardAndTheNextTask()
	{
		MainController main = Boot();
		User user = main.User;
		// The second case, whose intro dialogue waits in the task log (the tutorial case's starts
		// by itself).
		Case secondCase = main.CMSData.CasesData["case_002"];
		CaseElement intro = secondCase.CaseFlow[0];
		CompleteElementsBefore(user, main.CMSData.CasesData["hippogriff_01"], null);
		user.ChangeIdentity(new User.Identity { FirstNameId = "fn_ada", SecondNameId = "ln_finch", IdentityType = Unicorn.Gateway.Api.Dto.IdentityType.Witch });
		OpenHub(1);

		TapTask(intro);
		WaitForDialogue();
		Assert.Equal(intro.Id, Event<CaseElementStarted>().ElementId);

		// The keeper's line is typed out; a tap shows it whole, the next ends the talk.
		var text = (TMPro.TextMeshPro)Get(Find<DialoguePlayer>(), "DialogueText");
		Assert.Equal(intro.CaseAction.DialogueData.DialogueArray[0].WitchText, text.text);
		Assert.True(text.maxVisibleCharacters < text.text.Length);
		Assert.True(EngineHost.Click("Background"));
		Assert.Equal(text.text.Length, text.maxVisibleCharacters);
		Assert.False(user.HasCompletedCaseElement(secondCase, intro));
		Assert.True(EngineHost.Click("Background"));
		Assert.True(user.HasCompletedCaseElement(secondCase, intro));

		// Back in the hub the identifier the keeper named is announced and the evidence lists it
		// as new; then the act's progress popup shows what the dialogue earned. Its Continue shows
		// the log, where the finished task gives way to the next one.
		CaseHubScene hub = WaitForHub();
		TestGame.RunUntil(() => main.PopupController.Game.CurrentPrompt != null);
		Assert.Equal(Localisation.Localiser.Localise("new_identifier_found"), ((TMPro.TextMeshPro)Get(main.PopupController.Game.CurrentPrompt, "Title")).text);
		Confirm(main);
		Assert.Equal(1, ((CaseHubSceneEvidenceUI)Get(hub, "_evidenceUI")).GetNumberOfNewIdentifiers());
		ProgressPopupUi popup = (ProgressPopupUi)Get(hub, "_progressPopup");
		TestGame.RunUntil(() => popup.Showing && !popup.Fading);
		Assert.Equal(new[] { ProgressPopupUi.Reward.Type.Xp, ProgressPopupUi.Reward.Type.SoftCurrency }, popup.Rewards.Select(r => r.Type));
		Assert.Equal(main.CMSData.PlayerXpSettings.GainPerDialogue, user.GetXpForCaseElement(intro));
		// Its heading names the act (not as complete: it heads each milestone's percentage too),
		// over the act's progress, whole with its one task done.
		string shown = TestGame.Send("look");
		Assert.Contains("text: ChapterNumberText \"Act 1 completion\"", shown);
		Assert.Contains("text: ChapterProgressText \"Complete\"", shown);
		// Its rewards fly to the stat bar first, with the screen's input off; then Continue takes a
		// tap at the place look gives it (the stat bar's buttons stand apart, at the top).
		string place = Place((tk2dUIItem)Get(Get(popup, "ContinueButton"), "UiItem"));
		TestGame.RunUntil(() => { TestGame.Send("tap " + place); return popup.Fading; });
		EngineHost.RunFrames(200);
		Assert.False(popup.Showing);
		Assert.Null(SessionState.Instance.FinishedTask);
		Assert.True(((CaseHubSceneLogUI)Get(hub, "_logUIScript")).gameObject.activeInHierarchy);
		Assert.Equal(new[] { secondCase.CaseFlow[1] }, (CaseElement[])Get(hub, "_availableTasks"));
		Assert.Contains(UnityEngine.Object.FindObjectsOfType<CaseHubSceneLogTaskUI>(), r => Get(r, "_representedTask") == secondCase.CaseFlow[1]);
	}

	[Fact]
	public void SceneSetup_TheSearchTasksLocation_SpendsEnergyPotionAndPartnerThenStartsTheSearch()
	{
		MainController main = Boot();
		User user = main.User;
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CaseElement search = tutorialCase.CaseFlow[1];
		CompleteElementsBefore(user, tutorialCase, search);
		// A potion brewed from the recipe training sells.
		Potion wit = main.CMSData.PotionData["wit_sharpening"];
		user.BuyUpgrade(main.CMSData.UpgradeDefinitionsData["potion_recipe_01"]);
		user.BrewPotion(wit);
		int energy = user.CurrentEnergy;
		CaseHubScene hub = OpenHub();

		// The task opens the scene list; the location's panel opens its popup, whose Play pays.
		HiddenObjectSceneSetup setup = OpenSetup(hub, search);
		Assert.Equal(search.CaseAction.HiddenObjectSceneDefinition.Id, Event<SceneStarted>().SceneId);
		Assert.Equal(main.HappyHourController.GetEnergyCostForCase(tutorialCase), Event<SceneStarted>().EnergySpent);
		Assert.Equal(energy - Event<SceneStarted>().EnergySpent, user.CurrentEnergy);

		// The setup lists the potions held; the first partner is chosen. Play starts the task.
		object slot = ((Array)Get(setup, "_potions")).Cast<object>().Single(p => Get(p, "PotionDef") == wit);
		((tk2dUIItem)Get(slot, "Button")).SimulateClick();
		Assert.Equal(true, Get(slot, "IsSelected"));
		IPartner partner = ((List<IPartner>)Get(setup, "_partners"))[(int)Get(setup, "_selectedPartner")];
		((tk2dUIItem)Get(setup, "PlayButton")).SimulateClick();

		Assert.Equal(0, user.GetNumPotions(wit));
		Assert.Equal(new[] { wit }, SessionState.Instance.ActivePotions);
		Assert.Same(partner, SessionState.Instance.ActivePartner);
		Assert.Equal(partner.GetId(), Event<PartnerActivated>().PartnerId);
		Assert.Equal(search.Id, Event<CaseElementStarted>().ElementId);
		TestGame.RunUntil(() => InScene("HiddenObjectScene"));
		Assert.Same(search.CaseAction.HiddenObjectSceneDefinition, SessionState.Instance.HiddenObjectSceneDefinition);
	}

	// The setup left by back (its prompt confirmed) and opened again: Play starts the search once,
	// spending one of the two potions held.
	[Fact]
	public void SceneSetup_LeftByBackAndOpenedAgain_PlaySpendsTheChosenPotionOnce()
	{
		MainController main = Boot();
		User user = main.User;
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CaseElement search = tutorialCase.CaseFlow[1];
		CompleteElementsBefore(user, tutorialCase, search);
		Potion wit = main.CMSData.PotionData["wit_sharpening"];
		user.BuyUpgrade(main.CMSData.UpgradeDefinitionsData["potion_recipe_01"]);
		user.BrewPotion(wit);
		user.BrewPotion(wit);
		CaseHubScene hub = OpenHub();

		OpenSetup(hub, search);
		main.AndroidBackButton.DoBackButtonAction();
		Confirm(main);
		HiddenObjectSceneSetup setup = OpenSetup(hub, search);
		object slot = ((Array)Get(setup, "_potions")).Cast<object>().Single(p => Get(p, "PotionDef") == wit);
		((tk2dUIItem)Get(slot, "Button")).SimulateClick();
		((tk2dUIItem)Get(setup, "PlayButton")).SimulateClick();

		Assert.Equal(1, user.GetNumPotions(wit));
		Assert.Single(_events.OfType<CaseElementStarted>(), e => e.ElementId == search.Id);
		TestGame.RunUntil(() => InScene("HiddenObjectScene"));
	}

	// The search task tapped, its location's panel, then its popup's Play: the setup popup shown.
	private static HiddenObjectSceneSetup OpenSetup(CaseHubScene hub, CaseElement search)
	{
		TapTask(search);
		var selection = ((GameObject)Get(hub, "_sceneSelectUIgameObject")).GetComponent<HiddenObjectSelectionUI>();
		HiddenObjectSelectionPanelUI panel = ((HiddenObjectSelectionPanelUI[])Get(selection, "_scenePanels"))[0];
		TestGame.RunUntil(() => ((tk2dUIItem)Get(panel, "HitArea")).enabled && Settled(hub));
		((tk2dUIItem)Get(panel, "HitArea")).SimulateClick();
		var popup = (HiddenObjectScenePopup)Get(hub, "_hiddenObjectScenePopup");
		TestGame.RunUntil(() => popup.gameObject.activeInHierarchy && Settled(hub));
		((tk2dUIItem)Get(popup, "PlayButton")).SimulateClick();
		var setup = (HiddenObjectSceneSetup)Get(hub, "_hosSetupPopup");
		TestGame.RunUntil(() => setup.gameObject.activeInHierarchy);
		return setup;
	}

	// Every partner of the content resting after earlier searches: the setup selects none, and Play
	// starts the search without one.
	[Fact]
	public void SceneSetup_EveryPartnerResting_SelectsNoneAndStartsTheSearchWithoutAPartner()
	{
		MainController main = Boot();
		User user = main.User;
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CaseElement search = tutorialCase.CaseFlow[1];
		CompleteElementsBefore(user, tutorialCase, search);
		foreach (IPartner partner in main.CMSData.PartnersData.Values)
			user.ActivatePartner(partner);
		CaseHubScene hub = OpenHub();

		HiddenObjectSceneSetup setup = OpenSetup(hub, search);
		Assert.Equal(-1, Get(setup, "_selectedPartner"));
		Assert.False(((Component)Get(setup, "PartnerSelected")).gameObject.activeSelf);
		int activations = _events.OfType<PartnerActivated>().Count();
		((tk2dUIItem)Get(setup, "PlayButton")).SimulateClick();

		Assert.Null(SessionState.Instance.ActivePartner);
		Assert.Equal(activations, _events.OfType<PartnerActivated>().Count());
		TestGame.RunUntil(() => InScene("HiddenObjectScene"));
	}

	[Fact]
	public void Evidence_AClueAnalysis_StartsItsTimer_IsSkippedForGems_AndCollectingItCompletesTheTask()
	{
		MainController main = Boot();
		User user = main.User;
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CaseElement consult = tutorialCase.CaseFlow[2];
		CompleteElementsBefore(user, tutorialCase, consult);
		CaseHubScene hub = OpenHub();

		// The task opens the evidence page of its clue, where the analysis starts: its panel's is the
		// one start button shown.
		TapTask(consult);
		WaitForScreen(hub, "EvidenceScreen");
		Assert.Single(EngineHost.Items(), item => item.name == "startAnalysisButton");
		TapClue(consult, "startAnalysisButton");
		Assert.Equal(consult.Id, Event<CaseElementStarted>().ElementId);
		Assert.True(user.IsAnalysisInProgress(tutorialCase, consult));
		Assert.Equal((int)Math.Ceiling(60 * consult.CaseAction.AnalysisDefinition.TimeToAnalyseMins), user.GetAnalysisTimeRemaining(tutorialCase, consult));

		// Skipping asks for the gems the time left costs; confirming pays them when the gems land.
		int gems = user.GetHardCurrency();
		int cost = user.CalculateSkipCost(tutorialCase, consult);
		Assert.True(cost > 0);
		TapClue(consult, "skipAnalysisButton");
		Confirm(main);
		TestGame.RunUntil(() => Event<CaseElementSkipped>() != null);
		Assert.Equal(gems - cost, user.GetHardCurrency());
		Assert.True(user.GetAnalysisTimeRemaining(tutorialCase, consult) <= 0);

		// The skipped analysis is kept: after leaving the hub and coming back, its task's clue offers
		// Finish. Collecting it completes the task, then plays its outro dialogue, whose end returns
		// to the hub.
		hub = OpenHub();
		TapTask(consult);
		WaitForScreen(hub, "EvidenceScreen");
		TestGame.RunUntil(() => Settled(hub) && EngineHost.Items().Any(item => item.name == "finishAnalysisButton"));
		Assert.DoesNotContain(EngineHost.Items(), item => item.name == "startAnalysisButton");
		TapClue(consult, "finishAnalysisButton");
		Assert.True(user.HasCompletedCaseElement(tutorialCase, consult));
		Assert.Same(consult.OutroDialogue, SessionState.Instance.DialogueDefinition);
		WaitForDialogue();
		TestGame.RunUntil(() => { EngineHost.Click("Background"); return InScene("CaseHubScene"); });
		Assert.Same(consult, SessionState.Instance.FinishedTask);
		WaitForHub();
	}

	[Fact]
	public void TaskLog_ATaskCostingStars_IsRefusedWithoutThem_AndWithThemStartsItsMinigameFromTheEvidence()
	{
		MainController main = Boot();
		User user = main.User;
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CaseElement scourgify = tutorialCase.CaseFlow[4];
		Assert.Equal(1, scourgify.StarsRequired);
		CompleteElementsBefore(user, tutorialCase, scourgify);
		_events.Clear();
		CaseHubScene hub = OpenHub();

		// No stars yet: the task says so and the prompt sends the player to the scenes to earn some.
		Assert.Equal(0, user.GetStarsForCase(tutorialCase.Id));
		// With nothing affordable the hub opens on its scenes; the bottom bar's Log shows the tasks.
		WaitForScreen(hub, "SceneScreen");
		TapTask(scourgify);
		Confirm(main);
		WaitForScreen(hub, "SceneScreen");
		Assert.Null(Event<CaseElementStarted>());

		// With a star from a search, the task opens its clue on the evidence screen, whose start
		// flies the star to the clue and begins the minigame.
		Search(user, tutorialCase, 100000);
		Assert.True(user.GetStarsForCase(tutorialCase.Id) >= 1);
		hub = OpenHub();
		TapTask(scourgify);
		WaitForScreen(hub, "EvidenceScreen");
		TapClue(scourgify, "startAnalysisButton");
		TestGame.RunUntil(() => Event<CaseElementStarted>() != null);
		Assert.Equal(scourgify.Id, Event<CaseElementStarted>().ElementId);
		Assert.Same(scourgify.CaseAction.MinigameDefinition.TypeDefinitions.RubSceneDefinition, SessionState.Instance.RubSceneDefinition);
		TestGame.RunUntil(() => InScene("RubScene"));
	}

	[Fact]
	public void BeastQuests_AMetQuestIsCollectedForItsGems_AndGoOpensTheSceneAnotherAsksFor()
	{
		MainController main = Boot();
		User user = main.User;
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CompleteElementsBefore(user, tutorialCase, tutorialCase.CaseFlow.Last());
		Quest bronze = main.CMSData.QuestsData["quest_hippogriff_bronze"], silver = main.CMSData.QuestsData["quest_hippogriff_silver"];
		// The beast is identified, so its quests are on; a search scoring the bronze quest's points
		// meets it.
		Search(user, tutorialCase, 5000);
		Assert.Equal(Unicorn.Gateway.Api.Dto.BeastQuestState.Complete, user.GetQuestState(bronze));
		CaseHubScene hub = OpenHub();

		// The quests task shows the quest cards; the met one offers its reward.
		TapTask(main.CMSData.CaseElementsData["system_beast_quests"]);
		TestGame.RunUntil(() => Settled(hub));
		CaseHubQuestUI bronzeCard = UnityEngine.Object.FindObjectsOfType<CaseHubQuestUI>().Single();
		Assert.Same(bronze, Get(bronzeCard, "_quest"));
		Assert.True(((GameObject)Get(bronzeCard, "UICollect")).activeSelf);
		int gems = user.GetHardCurrency();
		Assert.True(EngineHost.Click("ButtonCollect"));
		TestGame.RunUntil(() => Event<BeastQuestRewardAccepted>() != null);
		Assert.Equal(gems + bronze.Reward, user.GetHardCurrency());
		Assert.Equal(Unicorn.Gateway.Api.Dto.BeastQuestState.CompleteAndRewarded, user.GetQuestState(bronze));
		Assert.True(((GameObject)Get(bronzeCard, "UIComplete")).activeSelf);

		// The tier's last reward announces the next tier, whose quests replace the card; Go on one
		// opens the popup of the scene it asks for.
		Confirm(main);
		CaseHubQuestUI silverCard = null;
		TestGame.RunUntil(() => (silverCard = UnityEngine.Object.FindObjectsOfType<CaseHubQuestUI>().SingleOrDefault(q => ((Quest)Get(q, "_quest")).Id == silver.Id)) != null && Settled(hub));
		((tk2dUIItem)Get(silverCard, "ButtonGo")).SimulateClick();
		WaitForScreen(hub, "SceneSelectedScreen");
		Assert.Same(silver.Scene, ((HiddenObjectSceneEntry)Get(Get(hub, "_hiddenObjectScenePopup"), "_entry")).Definition);
	}

	// The training screen the map opens, with its skill tree's nodes.
	private static SkillTreeUI OpenTraining()
	{
		Assert.True(EngineHost.Click("MapTrainingButton"));
		SkillTreeUI tree = null;
		TestGame.RunUntil(() => (tree = Find<SkillTreeUI>()) != null);
		return tree;
	}

	private static tk2dUIItem Node(string upgradeId)
	{
		return (tk2dUIItem)Get(UnityEngine.Object.FindObjectsOfType<SkillTreeUIUpgradeNode>().First(n => n.RepresentedUpgradeId == upgradeId), "UpgradeButton");
	}

	[Fact]
	public void Potions_ARecipeBoughtInTraining_ItsPotionIsBrewedOnTheMapsPotionsScreenFromOneOfEachIngredient()
	{
		MainController main = Boot();
		User user = main.User;
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		Potion wit = main.CMSData.PotionData["wit_sharpening"];
		UpgradeDefinition recipe = main.CMSData.UpgradeDefinitionsData["potion_recipe_01"];
		// The first tier's skill is the player's and a search has brought level 2, which the
		// recipe's tier asks for.
		user.BuyUpgrade(main.CMSData.UpgradeDefinitionsData["score_multiplier_increase_01"]);
		main.CaseManager.InitChapterCache(tutorialCase);
		Search(user, tutorialCase, 20000);
		OpenMap();
		Assert.True(EngineHost.Click("ContinueButton"));
		int coins = user.GetSoftCurrency();

		// The recipe's node, Buy, and the price confirmed: the first recipe takes the player back
		// to the map.
		SkillTreeUI tree = OpenTraining();
		Node(recipe.Id).SimulateClick();
		((tk2dUIItem)Get(tree, "BuyButton")).SimulateClick();
		Confirm(main);
		Assert.Equal(recipe.Id, Event<UpgradePurchasedV2>().UpgradeId);
		Assert.Equal(coins - recipe.Cost, user.GetSoftCurrency());
		TestGame.RunUntil(() => InScene("CaseSelectScene") && Find<SkillTreeUI>() == null && UnityEngine.Object.FindObjectsOfType<CaseSelectButton>().Length == 4);
		int[] ingredients = wit.Ingredients.Select(user.GetNumPotionIngredients).ToArray();

		Assert.True(EngineHost.Click("MapPotionsButton"));
		var popup = Find<PotionBrewingPopupUi>();
		object row = ((Array)Get(popup, "_potionUis")).Cast<object>().Single(r => Get(r, "PotionDef") == wit);
		((tk2dUIItem)Get(row, "BrewButton")).SimulateClick();
		TestGame.RunUntil(() => Event<PotionBrewed>() != null);

		Assert.Equal(1, user.GetNumPotions(wit));
		Assert.Equal(ingredients.Select(n => n - 1), wit.Ingredients.Select(user.GetNumPotionIngredients));
		Assert.True(tk2dUIManager.Instance.enabled);
	}

	[Fact]
	public void Training_ANodeOfTheLevelsTierIsBoughtForCoins_AHigherTiersNodeOffersNoBuy()
	{
		MainController main = Boot();
		User user = main.User;
		UpgradeDefinition skill = main.CMSData.UpgradeDefinitionsData["score_multiplier_increase_01"];
		int coins = user.GetSoftCurrency();
		OpenMap();
		SkillTreeUI tree = OpenTraining();
		var buy = (tk2dUIItem)Get(tree, "BuyButton");

		// The second tier needs level 2: its node tells so and offers no Buy.
		Assert.Equal(1, user.GetLevel());
		Node("potion_recipe_01").SimulateClick();
		Assert.False(buy.gameObject.activeSelf);

		// The first tier's node is bought: Buy asks to confirm the price, the coins fly and the
		// skill is the player's.
		Node(skill.Id).SimulateClick();
		Assert.True(buy.gameObject.activeSelf);
		buy.SimulateClick();
		Confirm(main);
		Assert.Equal(skill.Id, Event<UpgradePurchasedV2>().UpgradeId);
		Assert.Equal(coins - skill.Cost, user.GetSoftCurrency());
		Assert.True(user.IsUpgradePurchased(skill));
		TestGame.RunUntil(() => !main.PopupController.Game.IsPromptVisible());
		Assert.Equal(SkillTreeUIUpgradeNode.NodeStatus.Purchased, UnityEngine.Object.FindObjectsOfType<SkillTreeUIUpgradeNode>().First(n => n.RepresentedUpgradeId == skill.Id).CurrentNodeStatus);
	}

	[Fact]
	public void LevelUp_XpPastTheThreshold_IsCelebratedOnTheMapWithItsEnergy()
	{
		MainController main = Boot();
		User user = main.User;
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		main.CaseManager.InitChapterCache(tutorialCase);
		Search(user, tutorialCase, 20000);
		Assert.True(user.HasPlayerLevelUp());
		int energy = user.CurrentEnergy;
		OpenMap();

		UserLevelledUp levelled = Event<UserLevelledUp>();
		Assert.Equal(1, levelled.PreviousLevel);
		Assert.Equal(user.GetLevel(), levelled.NewLevel);
		Assert.Equal(Math.Min(main.CMSData.EnergySettings.EnergyRewardedPerLevelUp, main.CMSData.EnergySettings.HardCap - energy), levelled.EnergyReward);
		Assert.Equal(energy + levelled.EnergyReward, user.CurrentEnergy);
		Assert.False(user.HasPlayerLevelUp());
		Assert.True(EngineHost.Click("ContinueButton"));
	}

	[Fact]
	public void CloseCase_TheLastTask_ClosesTheCaseAndTheMapMovesOnToTheNext()
	{
		MainController main = Boot();
		User user = main.User;
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CaseElement close = tutorialCase.CaseFlow.Last();
		CompleteElementsBefore(user, tutorialCase, close);
		Assert.Same(tutorialCase, user.GetCurrentOpenCase());
		OpenHub();

		TapTask(close);
		Assert.Equal(close.Id, Event<CaseElementCompleted>().ElementId);
		Assert.True(Event<CaseElementCompleted>().CompletesCase);
		Assert.True(user.AllCaseElementsComplete(tutorialCase));
		TestGame.RunUntil(() => InScene("CaseSelectScene") && UnityEngine.Object.FindObjectsOfType<CaseSelectButton>().Length == 4);
		Assert.Same(main.CMSData.CasesData["case_002"], user.GetCurrentOpenCase());
	}

	// The book of beasts: a wrong beast and Match play that beast's dialogue, whose line says it is
	// not the beast, and the book opens again; the right one and Match complete the task.
	[Fact]
	public void BeastIdentification_AWrongBeastsLineSaysItIsNotTheOne_ThenTheBookAgain_TheRightOneCompletesTheTask()
	{
		MainController main = Boot();
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CaseElement identify = tutorialCase.CaseFlow.First(e => e.CaseAction.ActionType == CaseAction.SceneType.BeastIdentification);
		CompleteElementsBefore(main.User, tutorialCase, identify);
		OpenHub();
		TapTask(identify);

		Guess("Graphorn");
		WaitForDialogue();
		Assert.Contains("text: DialogueText \"That is a graphorn. It is not the beast we are looking for.\"", TestGame.Send("look"));
		Assert.True(EngineHost.Click("Background"));
		Assert.True(EngineHost.Click("Background"));
		TestGame.RunUntil(() => InScene("BeastIdentificationScene"));
		Assert.False(main.User.HasCompletedCaseElement(tutorialCase, identify));

		Guess("Hippogriff");
		TestGame.RunUntil(() => main.User.HasCompletedCaseElement(tutorialCase, identify));
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void BeastFiles_AnIdentifiedBeastsPage_JumpsStraightToItsCasesQuests()
	{
		MainController main = Boot();
		User user = main.User;
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CompleteElementsBefore(user, tutorialCase, tutorialCase.CaseFlow.Last());
		OpenMap();

		// The journal lists each case whose beast is identified; a row opens the beast's page.
		Assert.True(EngineHost.Click("MapBeastsButton"));
		BeastFilesItem row = null;
		TestGame.RunUntil(() => (row = Find<BeastFilesItem>()) != null && Get(row, "_caseDef") != null);
		Assert.Same(tutorialCase, Get(row, "_caseDef"));
		((tk2dUIItem)Get(row, "Button")).SimulateClick();
		BeastInfoJournalPanel page = null;
		TestGame.RunUntil(() => (page = Find<BeastInfoJournalPanel>()) != null && Get(page, "_case") != null);
		Assert.Equal(CaseManagerUtils.FindBeast(tutorialCase).Name, ((TMPro.TextMeshPro)Get(page, "BeastName")).text);

		// Its quests button opens the case's hub on the beast quests.
		((tk2dUIItem)Get(page, "ButtonBeastQuests")).SimulateClick();
		CaseHubScene hub = WaitForHub();
		Assert.Same(tutorialCase, main.CaseManager.GetCurrentCase());
		Assert.True(((Transform)Get(Get(hub, "_logUIScript"), "QuestHolder")).gameObject.activeInHierarchy);
	}

	[Fact]
	public void Dialogue_LeftByTheBackButton_WarnsItIsFreeAndReturnsToTheMapWithTheIntroUnfinished()
	{
		MainController main = Boot();
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CaseElement intro = tutorialCase.CaseFlow[0];
		TapCase(0);
		WaitForDialogue();

		// Back pauses; leaving asks first, telling a free dialogue costs nothing, and goes back to
		// the map that started it, the intro left unfinished.
		main.AndroidBackButton.DoBackButtonAction();
		Confirm(main, false);
		PopupUI exit = main.PopupController.Game.CurrentPrompt;
		TestGame.RunUntil(() => (exit = main.PopupController.Game.CurrentPrompt) != null && ((TMPro.TextMeshPro)Get(exit, "Message")).text != string.Empty);
		Assert.Equal(Localisation.Localiser.Localise("exit_to_case_files_query_free_msg"), ((TMPro.TextMeshPro)Get(exit, "Message")).text);
		Confirm(main, false);
		TestGame.RunUntil(() => InScene("CaseSelectScene"));
		Assert.True(main.User.IsCaseElementInProgress(tutorialCase, intro));
		Assert.False(main.User.HasCompletedCaseElement(tutorialCase, intro));
	}

	[Fact]
	public void CaseMap_TheSecondCaseAsksForAnIdentityFirst_ThenOpensInItsHub()
	{
		MainController main = Boot();
		CompleteElementsBefore(main.User, main.CMSData.CasesData["hippogriff_01"], null);
		TapCase(1);
		// The loading screen on the way shows the content's tip.
		TestGame.RunUntil(() => LoadingScreen.IsLoadingScreenActive());
		Assert.Equal(main.CMSData.TipData.GetTips().Single(), ((TMPro.TextMeshPro)Get(Get(LoadingScreen.Instance, "_loadingContent"), "LoadingTipText")).text);
		TestGame.RunUntil(() => InScene("ProfileScene"));
		Assert.False(SessionState.Instance.WasProfileSetupFromProfileButton);

		// Wizard, the names the lists show, accepted and confirmed.
		foreach (string button in new[] { "WizardButton", "ContinueButton", "AcceptButton", "AcceptButton" })
		{
			TestGame.RunUntil(() => GameObject.Find(button) != null);
			EngineHost.RunFrames(30);
			Assert.True(EngineHost.Click(button), button);
		}
		WaitForHub();
		Assert.Equal(Unicorn.Gateway.Api.Dto.IdentityType.Wizard, main.User.GetIdentity().IdentityType);
		Assert.Same(main.CMSData.CasesData["case_002"], main.CaseManager.GetCurrentCase());
	}

	[Fact]
	public void CaseHub_AClosedCaseWithoutQuests_OpensOnTheTaskToBeatAHighScore()
	{
		MainController main = Boot();
		User user = main.User;
		Case second = main.CMSData.CasesData["case_002"];
		CompleteElementsBefore(user, main.CMSData.CasesData["hippogriff_01"], null);
		user.ChangeIdentity(new User.Identity { FirstNameId = "fn_ada", SecondNameId = "ln_finch", IdentityType = Unicorn.Gateway.Api.Dto.IdentityType.Witch });
		CompleteElementsBefore(user, second, null);

		CaseHubScene hub = OpenHub(1);
		Assert.Same(second, main.CaseManager.GetCurrentCase());
		CaseElement highScore = main.CMSData.CaseElementsData["system_high_score"];
		Assert.Equal(new[] { highScore }, (CaseElement[])Get(hub, "_availableTasks"));
		// Its row costs a search's energy and opens the scenes.
		TapTask(highScore);
		WaitForScreen(hub, "SceneScreen");
	}
}
