using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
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

	// The spell as the player traces it: one stroke from the start of its path to the end, as look
	// prints them.
	private static void TraceSpell()
	{
		SpellPath();
		Match spell = Regex.Match(TestGame.Send("look"), @"spell: .* from @(-?\d+),(-?\d+) to @(-?\d+),(-?\d+)");
		int[] at = spell.Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray();
		Assert.Equal(4, at.Length);
		TestGame.Send("drag @" + at[0] + "," + at[1] + " " + (at[2] - at[0]) + " " + (at[3] - at[1]));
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

		// As typed: the piece on top (the first look lists) is dragged from the middle of its area
		// so that its place lands on another piece's place; one that is no neighbour stays where it
		// is dropped, and the next try takes it to another.
		for (int tries = 0; UnityEngine.Object.FindObjectsOfType<JigsawPieceHolder>().Length > 1 && tries < 12; tries++)
		{
			int holders = UnityEngine.Object.FindObjectsOfType<JigsawPieceHolder>().Length;
			var pieces = Regex.Matches(TestGame.Send("look"), @"object: JigsawPiece \d+ @(-?\d+),(-?\d+) area (-?\d+),(-?\d+)-(-?\d+),(-?\d+)").Select(m => m.Groups.Values.Skip(1).Select(g => int.Parse(g.Value)).ToArray()).ToList();
			int[] top = pieces[0];
			var others = pieces.Where(p => p[0] != top[0] || p[1] != top[1]).ToList();
			int[] to = others[tries % others.Count];
			TestGame.Send("drag @" + (top[2] + top[4]) / 2 + "," + (top[3] + top[5]) / 2 + " " + (to[0] - top[0]) + " " + (to[1] - top[1]));
			Assert.InRange(UnityEngine.Object.FindObjectsOfType<JigsawPieceHolder>().Length, holders - 1, holders);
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

		// As typed: each ring is swiped a sixth of a turn anticlockwise, from a point on it, until its
		// section showing the centre's image stands below the centre, which lights the ring up.
		for (int ring = 0; ring < 3; ring++)
		{
			for (int i = 0; i < 6; i++)
			{
				string seen = TestGame.Send("look");
				Match centre = Regex.Match(seen, @"sprite: CentralSprite (""\S+"") @(\d+),(\d+)");
				Match section = Regex.Match(seen, "sprite: ImageSections" + ring + " " + centre.Groups[1].Value + @" @(\d+),(\d+)");
				Vector2 middle = new Vector2(int.Parse(centre.Groups[2].Value), int.Parse(centre.Groups[3].Value));
				Vector2 at = new Vector2(int.Parse(section.Groups[1].Value), int.Parse(section.Groups[2].Value)) - middle;
				if (Mathf.Abs(at.x) < 5f && at.y < 0f)
					break;
				float r = at.magnitude;
				TestGame.Send("drag @" + (middle.x + r) + "," + middle.y + " " + r * (Mathf.Cos(Mathf.PI / 3f) - 1f) + " " + r * Mathf.Sin(Mathf.PI / 3f));
				TestGame.Send("wait 0.5");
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
	public void Spell_AStrokeOffThePathSaysTryAgain_AfterThreeTheSpellTracesItself()
	{
		MainController main = TestGame.Boot(events: _events);
		Begin(main, "hippogriff01_act1_reparo");
		Vector3 start = SpellPath()[0];
		for (int i = 0; i < main.CMSData.MiscSettings.SpellTraceMistakes; i++)
		{
			EngineHost.Drag(Screen(start), Screen(start + new Vector3(0f, 4f)));
			EngineHost.RunFrames(2);
			// Each mistake fades its try-again text in.
			if (i == 0) TestGame.RunUntil(() => TestGame.Send("look").Contains("text: TryAgainLabel \"Try again\""));
		}
		// Two seconds' pause, the trace at its auto speed, then the spell's two-second finish; an idle
		// player would wait SpellTraceWait longer.
		float limit = Time.time + 4f + main.CMSData.MiscSettings.SpellTraceAutoSpeed + 0.5f;
		TestGame.RunUntil(() => UnityEngine.Object.FindObjectOfType<SpellTemplate>() == null);
		Assert.True(Time.time < limit);
		// The jigsaw's first-play popup follows.
		Assert.NotNull(GameObject.Find("ContinueButton"));
	}

	// A stroke that leaves the path part way along it is one mistake: after two such strokes the
	// spell still waits for the player, past the time the mistakes' auto-trace would take.
	[Fact]
	public void Spell_AStrokeLeavingThePathPartWay_CountsOneMistake()
	{
		MainController main = TestGame.Boot(events: _events);
		Begin(main, "hippogriff01_act1_reparo");
		Vector3 start = SpellPath()[0];
		for (int i = 1; i < main.CMSData.MiscSettings.SpellTraceMistakes; i++)
		{
			EngineHost.Drag(Screen(start), Screen(start + new Vector3(2f, 5f)));
			EngineHost.RunFrames(2);
		}
		float limit = Time.time + 4f + main.CMSData.MiscSettings.SpellTraceAutoSpeed + 0.5f;
		TestGame.RunUntil(() => Time.time >= limit);
		Assert.NotNull(UnityEngine.Object.FindObjectOfType<SpellTemplate>());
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

	// The pause menu shows resume and back; back asks to confirm, where cancel resumes the game and
	// confirm leaves for the case hub with the element unfinished.
	[Fact]
	public void PauseMenu_BackAsksToConfirm_CancelResumes_ConfirmLeavesForTheCaseHubWithTheElementUnfinished()
	{
		MainController main = TestGame.Boot(events: _events);
		var (tutorialCase, element) = PauseRub(main);
		TestGame.Send("wait 1");
		string paused = TestGame.Send("look");
		Assert.Contains("button: resumeButton", paused);
		Assert.DoesNotContain("button: confirmButton", paused);
		TestGame.Send("tap backToCaseFilesButton");
		string asked = TestGame.Send("look");
		Assert.DoesNotContain("button: resumeButton", asked);
		Assert.Contains("button: cancelButton", asked);
		TestGame.Send("tap cancelButton");
		TestGame.Send("wait 1");
		Assert.Contains("button: pauseButton", TestGame.Send("look"));

		TestGame.Send("tap pauseButton");
		TestGame.Send("wait 1");
		TestGame.Send("tap backToCaseFilesButton");
		TestGame.Send("tap confirmButton");
		ReachCaseHub();
		Assert.False(main.User.HasCompletedCaseElement(tutorialCase, element));
		Assert.Empty(_events.OfType<MinigameCompleted>());
	}
}
