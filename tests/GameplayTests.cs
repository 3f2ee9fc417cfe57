using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CMS;
using Rennelor.Tools.Gamefuel;
using Unicorn;
using Unicorn.Gateway.Api.Events;
using Unicorn.Scenes.HiddenObject;
using Unicorn.Store;
using UnityEngine;
using Xunit;

// The case flow's scenes as the player reaches them: the case manager starts a case element, which
// loads its scene; the scene plays from the SessionState definitions and records its result on the
// profile, then hands back to the case flow.
[Collection("Engine")]
public class GameplayTests : IDisposable
{
	private readonly string _dir = Path.Combine(Path.GetTempPath(), "GameplayTests-" + Guid.NewGuid().ToString("N"));
	private readonly List<DomainEvent> _events = new List<DomainEvent>();

	public GameplayTests()
	{
		EngineHost.Reset();
		EngineHost.PersistentDataPath = Directory.CreateDirectory(Path.Combine(_dir, "persistent")).FullName;
		EngineHost.TemporaryCachePath = Directory.CreateDirectory(Path.Combine(_dir, "cache")).FullName;
		PlayerPrefs.DeleteAll();
		typeof(Rennelor.Config).GetProperty("UseDataServices").SetValue(null, false);
	}

	public void Dispose()
	{
		EngineHost.Reset();
		try { Directory.Delete(_dir, true); } catch (IOException) {}
	}

	private static void RunUntil(Func<bool> done, double seconds = 30)
	{
		var clock = Stopwatch.StartNew();
		while (!done() && clock.Elapsed.TotalSeconds < seconds)
		{
			EngineHost.Step();
		}
		Assert.True(done(), "timed out");
	}

	// MainController as the Bootstrap scene holds it, with the bundle loader and the scene manager
	// the case flow loads content and scenes through, the profile loaded and the bundled content parsed; countdown and tutorials
	// off through the cheats object the controller creates.
	private MainController Boot()
	{
		var go = new GameObject("MainController");
		go.AddComponent<StoreManager>();
		go.AddComponent<FacebookManager>();
		go.AddComponent<Rennelor.AssetBundleManager>();
		MainController main = go.AddComponent<MainController>();
		bool loaded = false;
		main.User.Load(() => loaded = true);
		RunUntil(() => loaded);
		GamefuelCMS.LoadDataResult? result = null;
		main.LoadCMS(GamefuelCMS.Source.LocalBundled, r => result = r);
		RunUntil(() => result != null);
		Assert.Equal(GamefuelCMS.Result.Success, result.Value.result);
		if (!Rennelor.MonoBehaviourSingleton<Unicorn.SceneManager>.InstanceExists)
			go.AddComponent<Unicorn.SceneManager>();
		// Between scenes, as when the hub has just handed over to the case flow.
		UnityEngine.SceneManagement.SceneManager.LoadScene("LoadingScene");
		EngineHost.Step();
		Cheats cheats = Cheats.Instance ?? new GameObject("Cheats").AddComponent<Cheats>();
		cheats.SkipCountdown = true;
		cheats.DisableTutorial = true;
		main.User.OnDomainEventProcessed += _events.Add;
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
		RunUntil(() => Event<HiddenObjectSceneStarted>() != null);
		return (tutorialCase, search, scene);
	}

	// A tap on an item. The found-item effect is built from the HUD prefab's effect objects, which
	// the engine stand-in leaves blank, so only a failure inside that effect is let through.
	private static void Tap(string name)
	{
		try
		{
			Assert.True(EngineHost.Click(name), name);
		}
		catch (NullReferenceException e) when (e.StackTrace.Contains(nameof(HiddenObjectSceneEffectsLayer)))
		{
		}
	}

	[Fact]
	public void HiddenObjectScene_TapsFindTheItems_TheScoreIsRecordedAndContinueCompletesTheElement()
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

		// Tap every item on screen; listed ones are found (their object is replaced by the effect),
		// the others count as misses until the last listed item ends the search.
		int misses = 0;
		foreach (string name in UnityEngine.Object.FindObjectsOfType<HiddenObjectItem>().Select(i => i.name).ToList())
		{
			if (Event<SceneCompleted>() != null)
				break;
			Tap(name);
			EngineHost.Step();
			if (!started.ItemsinScene.Contains(name))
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

		// Continue on the results (the back button there) completes the task and the case moves on.
		RunUntil(() => UnityEngine.Object.FindObjectOfType<ScorePopup>() != null);
		main.AndroidBackButton.DoBackButtonAction();
		Assert.True(user.HasCompletedCaseElement(tutorialCase, search));
		Assert.Equal(search.Id, Event<CaseElementCompleted>().ElementId);
		Assert.Null(main.CaseManager.ActiveCaseElement);
	}

	[Fact]
	public void HiddenObjectScene_WhenTheClockRunsOut_EndsWithNothingFoundAndOnlyTheHintBonus()
	{
		MainController main = Boot();
		HiddenObjectSceneSettings settings = main.CMSData.HiddenObjectSceneSettings;
		var (tutorialCase, search, scene) = StartSearch(main);
		int timeLimit = HiddenObjectSceneDefinitionUtils.GetProgressionDefinitionFromStarsEarned(scene, 0).TimeLimit;

		RunUntil(() => Event<SceneCompleted>() != null, 120);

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

	[Fact]
	public void BeastIdentification_TheRightBeastCompletesTheElement_AWrongOnePlaysItsAnswerAndReturns()
	{
		MainController main = Boot();
		User user = main.User;
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CaseElement identify = tutorialCase.CaseFlow.First(e => e.CaseAction.ActionType == CaseAction.SceneType.BeastIdentification);
		BeastIdentificationSceneDefinition definition = identify.CaseAction.BeastIdentificationDefinition;
		CompleteElementsBefore(user, tutorialCase, identify);
		Action caseFlowDialogueDone = () => main.CaseManager.ProgressCaseElement();
		SessionState.Instance.OnDialogueFinished = caseFlowDialogueDone;
		main.CaseManager.Init(tutorialCase);
		Assert.True(main.CaseManager.BeginCaseElement(identify));
		Assert.Same(definition, SessionState.Instance.BeastIdentificationSceneDefinition);

		BookOfBeasts book = null;
		RunUntil(() => (book = UnityEngine.Object.FindObjectOfType<BookOfBeasts>()) != null
			&& typeof(BookOfBeasts).GetField("_beastGuessCallback", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(book) != null);

		BeastEntry wrong = definition.Beasts.First(b => b.Beast != definition.CorrectBeast);
		Pick(book, wrong);
		EndAnswerAnimation(book, "_onIncorrectBeastAnimationFinished");
		Assert.False(user.HasCompletedCaseElement(tutorialCase, identify));
		Assert.Same(wrong.Dialogue, SessionState.Instance.DialogueDefinition);
		// The answer's end reopens the book and gives the case flow its dialogue callback back.
		RunUntil(() => UnityEngine.Object.FindObjectOfType<DialogueScene>() != null);
		EngineHost.RunFrames(60);
		SessionState.Instance.OnDialogueFinished();
		Assert.Same(caseFlowDialogueDone, SessionState.Instance.OnDialogueFinished);

		BookOfBeasts wrongBook = book;
		RunUntil(() => (book = UnityEngine.Object.FindObjectOfType<BookOfBeasts>()) != null && book != wrongBook
			&& typeof(BookOfBeasts).GetField("_beastGuessCallback", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(book) != null);
		Pick(book, definition.Beasts.First(b => b.Beast == definition.CorrectBeast));
		EndAnswerAnimation(book, "_onCorrectBeastAnimationFinished");

		Assert.True(user.HasCompletedCaseElement(tutorialCase, identify));
		CaseElementCompleted completed = Event<CaseElementCompleted>();
		Assert.Equal(identify.Id, completed.ElementId);
		Assert.True(completed.IsBeastIdentificationCaseElement);
		Assert.True(CaseManagerUtils.CalculateIsBeastIdentified(tutorialCase));
	}
}
