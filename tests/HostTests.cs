using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using CMS;
using UnityEngine;
using Xunit;

// The host's typed input (host/Program.cs, called by name as the start's test does) on a screen the
// game opened: "look" lists the buttons a tap reaches, each with its index among those of its name,
// and "tap NAME N" taps the N-th of them; "drag NAME DX DY" from a name shown scrolls a list.
[Collection("Engine")]
public class HostTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();

	public void Dispose()
	{
		TestGame.EndProcess(_dir);
	}

	private static string Send(string line)
	{
		return TestGame.Send(line);
	}

	[Fact]
	public void LookListsTheStoreOffersByIndex_TapPicksTheOneAtThatIndex()
	{
		// The game booted to where a scene shows the stats bar (as StoreTests), energy spent on searches.
		MainController main = TestGame.Boot();
		main.StoreManager.Init();
		main.GetUserStatUI().SetActive(true);
		EngineHost.RunFrames(5);
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		while (main.User.CurrentEnergy > 10)
			main.User.HosStarted(tutorialCase, tutorialCase.CaseFlow[1].CaseAction.HiddenObjectSceneDefinition);

		Send("tap ReplenishEnergyButton");
		Send("wait 1");
		string seen = Send("look");
		Assert.Contains("text: EnergyBarText \"10/30\"", seen);
		// The energy offers are buttons of one name among others of it; 30 energy is not the first.
		Match offer = Regex.Match(seen, @"button: BluePrintButton\(Clone\) (\d+) ""30 ENERGY""");
		Assert.True(offer.Success, seen);
		Assert.NotEqual("0", offer.Groups[1].Value);
		Send("tap BluePrintButton(Clone) " + offer.Groups[1].Value);
		Send("wait 1");
		Send("tap Confirm");
		Send("wait 1");
		Send("tap SingleConfirm");
		Send("wait 1");
		Assert.Equal(40, main.User.CurrentEnergy);
		Assert.Equal(25, main.User.GetHardCurrency());
	}

	// The map's profile button opens the identity screens of a new player; the witch, then the names.
	private static void OpenNames()
	{
		TestGame.Boot();
		Cheats.Instance.DisableTutorial = true;
		Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.SceneName.CaseSelect);
		TestGame.RunUntil(() => GameObject.Find("profileButton") != null);
		foreach (string button in new[] { "profileButton", "WitchButton", "ContinueButton" })
		{
			TestGame.RunUntil(() => GameObject.Find(button) != null);
			Send("wait 1");
			Send("tap " + button);
		}
		Send("wait 1");
	}

	[Fact]
	public void DragFromANameShown_ScrollsTheIdentityNames_TheNameAcceptedIsAnother()
	{
		OpenNames();
		Send("tap AcceptButton");
		Send("wait 1");
		string before = Regex.Match(Send("look"), @"text: ConfirmationText ""(.*)""").Groups[1].Value;
		Send("tap BackButton");
		Send("wait 1");

		// A finger on a name shown in the list flicks it up; once the lists have come to rest, they stop at other names.
		string seen = Send("look");
		Match name = Regex.Match(seen, @"text: EntryText\(Clone\) ""(.*)""");
		Assert.True(name.Success, seen);
		Assert.Contains("host: drag", Send("drag " + name.Groups[1].Value + " 0 60"));
		Send("wait 10");
		Send("tap AcceptButton");
		Send("wait 1");
		string after = Regex.Match(Send("look"), @"text: ConfirmationText ""(.*)""").Groups[1].Value;
		Assert.NotEqual("", before);
		Assert.NotEqual("", after);
		Assert.NotEqual(before, after);
	}

	// The Back button while the names still scroll empties the lists under them: the scroll goes
	// on with none.
	[Fact]
	public void BackWhileTheNamesScroll_LeavesTheListsWithoutAnError()
	{
		OpenNames();
		string name = Regex.Match(Send("look"), @"text: EntryText\(Clone\) ""(.*?)""").Groups[1].Value;
		Send("drag " + name + " 0 60");
		Send("wait 2");
		Send("tap BackButton");
		Send("wait 1");
		Assert.Contains("button: ContinueButton", Send("look"));
		Assert.Empty(EngineHost.Exceptions);
	}

	// Time spent before a typed line passes on the device's clock too: a wait typed after it still
	// lasts its seconds in real time, as the game's real-clock timers need.
	[Fact]
	public void AWaitTypedAfterAnIdleSpell_LastsItsSecondsInRealTime()
	{
		TestGame.Boot();
		Send("wait 1");
		Thread.Sleep(1000);
		var clock = Stopwatch.StartNew();
		Send("wait 1");
		Assert.True(clock.Elapsed.TotalSeconds >= 0.9, clock.Elapsed.ToString());
	}
}
