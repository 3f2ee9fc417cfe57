using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CMS;
using Unicorn;
using Unicorn.Gateway.Api.Events;
using Unicorn.Scenes.HiddenObject;
using UnityEngine;
using Xunit;

// A search's hint as the player uses it: the hint button's sparkle flies to an item still to be
// found, which then pulses until it is found.
[Collection("Engine")]
public class SearchHintTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();
	private readonly List<DomainEvent> _events = new List<DomainEvent>();

	public void Dispose()
	{
		TestGame.EndProcess(_dir);
	}

	private static bool Pulsing(HiddenObjectItem item)
	{
		return (bool)typeof(HiddenObjectItem).GetField("_isLooping", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(item);
	}

	[Fact]
	public void HintButton_PulsesAnItemStillToBeFound()
	{
		MainController main = TestGame.Boot(events: _events);
		Cheats.Instance.SkipCountdown = true;
		Cheats.Instance.DisableTutorial = true;
		// The tutorial case's search, as the case hub starts it.
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		CaseElement search = tutorialCase.CaseFlow[1];
		main.CaseManager.InitChapterCache(tutorialCase);
		main.User.StartCaseElement(tutorialCase, tutorialCase.CaseFlow[0]);
		main.User.CompleteCaseElement(tutorialCase, tutorialCase.CaseFlow[0]);
		Assert.False(main.CaseManager.Init(tutorialCase));
		main.User.HosStarted(tutorialCase, search.CaseAction.HiddenObjectSceneDefinition);
		Assert.True(main.CaseManager.BeginCaseElement(search));
		TestGame.RunUntil(() => _events.OfType<HiddenObjectSceneStarted>().Any());
		string[] listed = _events.OfType<HiddenObjectSceneStarted>().Single().ItemsinScene;

		// The hint button takes a tap once its activation time is up; the sparkle's flight ends on
		// the item.
		HiddenObjectItem pulsing = null;
		TestGame.RunUntil(() =>
		{
			EngineHost.Click("UseHintButton");
			EngineHost.RunFrames(10);
			return (pulsing = UnityEngine.Object.FindObjectsOfType<HiddenObjectItem>().FirstOrDefault(Pulsing)) != null;
		});
		Assert.Contains(pulsing.name, listed);
		Assert.Empty(EngineHost.Exceptions);
	}
}
