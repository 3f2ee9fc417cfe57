using System;
using System.Collections.Generic;
using System.Linq;
using CMS;
using Unicorn.Gateway.Api.Events;
using UnityEngine;
using Xunit;

// The minigames as the case flow starts them: the element's spell is traced, then the jigsaw, rub or
// codex scene plays from the SessionState definitions; a win records the time, rank and energy on the
// profile and completes the element; the pause menu resumes or leaves for the case hub.
[Collection("Engine")]
public class MinigameTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();
	private readonly List<DomainEvent> _events = new List<DomainEvent>();

	public void Dispose()
	{
		TestGame.EndProcess(_dir);
	}

	private (Case, CaseElement) Begin(MainController main, string elementId)
	{
		Case c = main.CMSData.CasesData["hippogriff_01"];
		CaseElement element = c.CaseFlow.First(e => e.Id == elementId);
		main.CaseManager.InitChapterCache(c);
		foreach (CaseElement done in c.CaseFlow.TakeWhile(e => e != element))
		{
			main.User.StartCaseElement(c, done);
			main.User.CompleteCaseElement(c, done);
		}
		// Playing the search before would have shown its tutorial.
		main.User.TutorialSequenceViewed("hidden_object_scene");
		main.CaseManager.Init(c);
		Assert.True(main.CaseManager.BeginCaseElement(element));
		return (c, element);
	}

	private static Vector2 Screen(Vector3 world)
	{
		return GUICamera.Instance.GetCamera().WorldToScreenPoint(world);
	}

	// The case hub loaded, and the load finished (the game takes no other load until then).
	private static void ReachCaseHub()
	{
		TestGame.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "CaseHubScene");
		EngineHost.RunFrames(5);
	}

	// The spell's path, once it is on screen.
	private static Vector3[] SpellPath()
	{
		TestGame.RunUntil(() => UnityEngine.Object.FindObjectOfType<SpellTemplate>() != null);
		EngineHost.Step();
		return UnityEngine.Object.FindObjectOfType<SpellTemplate>().GetSplinePositions();
	}

	// The spell as the player traces it: one stroke from the start of its path to the end.
	private static void TraceSpell()
	{
		Vector3[] path = SpellPath();
		EngineHost.Drag(Screen(path[0]), Screen(path[path.Length - 1]));
		TestGame.RunUntil(() => UnityEngine.Object.FindObjectOfType<SpellTemplate>() == null);
	}

	[Fact]
	public void Jigsaw_TheSpellStartsIt_DraggingThePiecesTogetherWinsTheRankAndContinueMovesTheCaseOn()
	{
		MainController main = TestGame.Boot(events: _events);
		var (tutorialCase, element) = Begin(main, "hippogriff01_act1_reparo");
		TraceSpell();
		// First play: the reparo tutorial popup stands in for the countdown.
		Assert.True(EngineHost.Click("ContinueButton"));
		EngineHost.RunFrames(5);
		Assert.True(main.User.IsTutorialSequenceViewed("reparo"));

		// Each time, the piece on top is picked up and its lifted picture laid on a neighbour's.
		JigsawPieceHolder[] holders;
		while ((holders = UnityEngine.Object.FindObjectsOfType<JigsawPieceHolder>()).Length > 1)
		{
			JigsawPieceHolder top = holders.OrderBy(h => h.transform.position.z).First();
			JigsawPieceHolder next = holders.First(h => h != top && JigsawPieceUtils.AreHoldersConnected(top.GetJigsawPieceDefinitions(), h.GetJigsawPieceDefinitions()));
			Vector3 grab = top.GetComponentInChildren<JigsawPiece>().GetWorldPositionOfColliderCenter();
			Vector3 lift = top.transform.rotation * new Vector3(-0.05f, 0.05f);
			EngineHost.Drag(Screen(grab), Screen(grab + next.transform.position - top.transform.position - lift));
			EngineHost.RunFrames(3);
			Assert.Equal(holders.Length - 1, UnityEngine.Object.FindObjectsOfType<JigsawPieceHolder>().Length);
		}

		MinigameCompleted completed = _events.OfType<MinigameCompleted>().Single();
		Assert.Equal(element.Id, completed.CaseElementId);
		Assert.Equal(main.CMSData.MinigamesRankData["rank_gold"].ScoreReward, completed.Reward.EnergyReward);
		Assert.True(main.User.HasCompletedCaseElement(tutorialCase, element));
		TestGame.RunUntil(() => EngineHost.Click("continueButton"));
		Assert.Null(main.CaseManager.ActiveCaseElement);
		ReachCaseHub();
	}

	[Fact]
	public void Codex_SwipesTurnEachRingUntilItLightsUp_TheLastOneSolvesIt()
	{
		MainController main = TestGame.Boot(events: _events);
		var (tutorialCase, element) = Begin(main, "hippogriff01_act1_codex");
		TraceSpell();
		Assert.True(EngineHost.Click("ContinueButton"));
		TestGame.RunUntil(() => main.User.IsTutorialSequenceViewed("codex"));
		// Slower than every rank allows.
		EngineHost.RunFrames((int)(main.CMSData.MinigamesRankData["rank_bronze"].MaxSeconds / EngineHost.FrameTime) + 90);

		// A swipe a sixth of a turn anticlockwise along the middle of each ring (radii 1.3 to 3.96).
		for (int ring = 0; ring < 3; ring++)
		{
			float r = 1.3f + (ring + 0.5f) * (3.96f - 1.3f) / 3f;
			for (int i = 0; i < 6 && GameObject.Find("ImageHighlights" + ring) == null; i++)
			{
				EngineHost.Drag(Screen(new Vector3(r, 0f)), Screen(Quaternion.Euler(0f, 0f, 60f) * new Vector3(r, 0f)));
				EngineHost.RunFrames(10);
			}
			Assert.NotNull(GameObject.Find("ImageHighlights" + ring));
		}

		MinigameCompleted completed = _events.OfType<MinigameCompleted>().Single();
		Assert.Equal(element.Id, completed.CaseElementId);
		Assert.Equal(main.CMSData.EnergySettings.DefaultMinigameEnergy, completed.Reward.EnergyReward);
		Assert.True(main.User.HasCompletedCaseElement(tutorialCase, element));
		TestGame.RunUntil(() => GameObject.Find("rankLabel") != null);
		Assert.Equal(Localisation.Localiser.Localise("default_minigame_rank").ToUpper(), GameObject.Find("rankLabel").GetComponent<TMPro.TextMeshPro>().text);
	}

	[Fact]
	public void Spell_AfterThreeStrokesOffThePathTheSpellTracesItself()
	{
		MainController main = TestGame.Boot(events: _events);
		Begin(main, "hippogriff01_act1_reparo");
		Vector3 start = SpellPath()[0];
		for (int i = 0; i < main.CMSData.MiscSettings.SpellTraceMistakes; i++)
		{
			EngineHost.Drag(Screen(start), Screen(start + new Vector3(0f, 4f)));
			EngineHost.RunFrames(2);
		}
		// Two seconds' pause, the trace at its auto speed, then the spell's two-second finish; an idle
		// player would wait SpellTraceWait longer.
		float limit = Time.time + 4f + main.CMSData.MiscSettings.SpellTraceAutoSpeed + 0.5f;
		TestGame.RunUntil(() => UnityEngine.Object.FindObjectOfType<SpellTemplate>() == null);
		Assert.True(Time.time < limit);
		// The jigsaw's first-play popup follows.
		Assert.NotNull(GameObject.Find("ContinueButton"));
	}

	private void Rub()
	{
		Vector2 centre = Screen(Vector3.zero);
		for (int strokes = 0; !_events.OfType<MinigameCompleted>().Any() && strokes < 100; strokes++)
		{
			EngineHost.Drag(centre, centre + new Vector2(20f, 0f));
			EngineHost.RunFrames(2);
		}
	}

	// The rub begun, its spell traced and its first-play popup closed, then paused.
	private (Case, CaseElement) PauseRub(MainController main)
	{
		var begun = Begin(main, "hippogriff01_act1_scourgify");
		TraceSpell();
		TestGame.RunUntil(() => EngineHost.Click("ContinueButton"));
		EngineHost.RunFrames(2);
		Assert.True(EngineHost.Click("pauseButton"));
		return begun;
	}

	[Fact]
	public void Rub_TimeInThePauseMenuDoesNotCount_AFinishAfterAMinuteGetsTheSecondRank()
	{
		MainController main = TestGame.Boot(events: _events);
		var (tutorialCase, element) = PauseRub(main);
		EngineHost.RunFrames((int)(100 / EngineHost.FrameTime));
		Assert.True(EngineHost.Click("resumeButton"));
		EngineHost.RunFrames((int)(65 / EngineHost.FrameTime));
		Rub();

		MinigameCompleted completed = _events.OfType<MinigameCompleted>().Single();
		Assert.Equal(element.Id, completed.CaseElementId);
		Assert.InRange(completed.TimeScoreMs, 65000, 70000);
		MinigamesRank silver = main.CMSData.MinigamesRankData["rank_silver"];
		Assert.Equal(silver.ScoreReward, completed.Reward.EnergyReward);
		Assert.True(main.User.HasCompletedCaseElement(tutorialCase, element));
		TestGame.RunUntil(() => GameObject.Find("rankLabel") != null);
		Assert.Equal(silver.RankName.ToUpper(), GameObject.Find("rankLabel").GetComponent<TMPro.TextMeshPro>().text);
	}

	[Fact]
	public void PauseMenu_BackToCaseFilesAndConfirm_LeavesForTheCaseHubWithTheElementUnfinished()
	{
		MainController main = TestGame.Boot(events: _events);
		var (tutorialCase, element) = PauseRub(main);
		Assert.True(EngineHost.Click("backToCaseFilesButton"));
		Assert.True(EngineHost.Click("confirmButton"));
		ReachCaseHub();
		Assert.False(main.User.HasCompletedCaseElement(tutorialCase, element));
		Assert.Empty(_events.OfType<MinigameCompleted>());
	}
}
