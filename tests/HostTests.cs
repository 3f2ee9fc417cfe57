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
	public void LookListsTheStoreOffersByIndex_TapPicksTheOneAtThatIndex_ItsPromptTakesTapsOnceScaledIn()
	{
		// The game booted to where a scene shows the stats bar (as StoreTests), energy spent on searches.
		MainController main = TestGame.Boot();
		main.StoreManager.Init();
		main.GetUserStatUI().SetActive(true);
		EngineHost.RunFrames(5);
		Case tutorialCase = main.CMSData.CasesData["hippogriff_01"];
		while (main.User.CurrentEnergy > 10)
			main.User.HosStarted(tutorialCase, tutorialCase.CaseFlow[1].CaseAction.HiddenObjectSceneDefinition);

		// The stats bar's button, tapped where look places it.
		Send("tap @" + Regex.Match(Send("look"), @"button: ReplenishEnergyButton 0 @(\d+,\d+)").Groups[1].Value);
		Send("wait 1");
		string seen = Send("look");
		Assert.Contains("text: EnergyBarText \"10/30\"", seen);
		// The energy offers are buttons of one name among others of it; 30 energy is not the first.
		Match offer = Regex.Match(seen, @"button: BluePrintButton\(Clone\) (\d+) ""30 ENERGY""");
		Assert.True(offer.Success, seen);
		Assert.NotEqual("0", offer.Groups[1].Value);
		// Its prompt takes no tap while it scales in, and says so; then Cancel, where look places
		// it apart from Confirm, closes it, and the offer again is confirmed.
		Send("tap BluePrintButton(Clone) " + offer.Groups[1].Value);
		Assert.Contains("host: no button took the tap: Cancel 0", Send("tap Cancel"));
		Send("wait 1");
		Send("tap @" + Regex.Match(Send("look"), @"button: Cancel 0 @(\d+,\d+)").Groups[1].Value);
		Send("wait 1");
		Assert.DoesNotContain("button: Confirm", Send("look"));
		Assert.Equal(10, main.User.CurrentEnergy);
		Send("tap BluePrintButton(Clone) " + offer.Groups[1].Value);
		Send("wait 1");
		Send("tap Confirm");
		Send("wait 1");
		Send("tap SingleConfirm");
		Send("wait 1");
		Assert.Equal(40, main.User.CurrentEnergy);
		Assert.Equal(25, main.User.GetHardCurrency());
	}

	// The map's profile button opens the identity screens of a new player.
	private static void OpenIdentity()
	{
		TestGame.Boot();
		Cheats.Instance.DisableTutorial = true;
		Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.SceneName.CaseSelect);
		TestGame.RunUntil(() => GameObject.Find("profileButton") != null);
		Send("wait 1");
		Send("tap profileButton");
		TestGame.RunUntil(() => GameObject.Find("WitchButton") != null);
		Send("wait 1");
	}

	// The identity's first screen, then the witch and the names.
	private static void OpenNames()
	{
		OpenIdentity();
		foreach (string button in new[] { "WitchButton", "ContinueButton" })
		{
			TestGame.RunUntil(() => GameObject.Find(button) != null);
			Send("wait 1");
			Send("tap " + button);
		}
		Send("wait 1");
	}

	// Where look places a button, given its name and what follows it ("AcceptButton 0 \"Yes\"").
	private static string PlaceOf(string seen, string button)
	{
		Match place = Regex.Match(seen, "button: " + Regex.Escape(button) + @" [^@\n]*@(\d+,\d+)");
		Assert.True(place.Success, button + " in " + seen);
		return "@" + place.Groups[1].Value;
	}

	// The first and last names of the identity's question ("You are FIRST LAST, a witch. ...").
	private static string[] Chosen()
	{
		Match question = Regex.Match(Send("look"), @"text: ConfirmationText ""You are (\S+) (\S+), a witch");
		Assert.True(question.Success);
		return new[] { question.Groups[1].Value, question.Groups[2].Value };
	}

	[Fact]
	public void DragFromAFirstNameShown_ScrollsOnlyTheFirstNames_TheQuestionNamesTheNewFirstName()
	{
		OpenNames();
		string shown = Regex.Match(Send("look"), @"text: EntryText\(Clone\) "".*"" @[0-8]?\d?\d,\d+").Value;
		Send("tap AcceptButton");
		Send("wait 1");
		string[] before = Chosen();
		// The lists stand on the name screen only: on the question's, a drag where a first name
		// stood moves none.
		Send("drag " + shown.Substring(shown.LastIndexOf('@')) + " 0 60");
		Send("wait 3");
		Send("tap BackButton");
		Send("wait 1");

		// The two lists stand side by side, the first names on the left: a finger on a first name
		// flicks that list up; once it has come to rest, it stops at another name, and the last name stays.
		// The question is not on this screen.
		string seen = Send("look");
		Assert.Contains(shown, seen);
		Assert.DoesNotContain("ConfirmationText", seen);
		Match name = Regex.Match(seen, @"text: EntryText\(Clone\) ""(.*)"" @([0-8]?\d?\d),");
		Assert.True(name.Success, seen);
		Assert.Contains("host: drag", Send("drag " + name.Groups[1].Value + " 0 60"));
		Send("wait 10");
		Send("tap AcceptButton");
		Send("wait 1");
		string[] after = Chosen();
		Assert.NotEqual(before[0], after[0]);
		Assert.Equal(before[1], after[1]);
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

	// The identity's screens by the places look gives: Witch and Wizard stand apart (a player may
	// change their mind) on the first screen only; on the question No and Yes stand apart, No goes
	// back to the names and Yes sets the identity.
	[Fact]
	public void Identity_TapsAtThePlacesLookGives_ChangeTheChoice_NoGoesBack_YesSetsIt()
	{
		OpenIdentity();
		Send("tap " + PlaceOf(Send("look"), "WitchButton"));
		Send("wait 1");
		Send("tap " + PlaceOf(Send("look"), "WizardButton"));
		Send("wait 1");
		Send("tap " + PlaceOf(Send("look"), "ContinueButton 0 \"Continue\""));
		Send("wait 1");
		string names = Send("look");
		Assert.DoesNotContain("WitchButton", names);
		Assert.DoesNotContain("WizardButton", names);
		Send("tap " + PlaceOf(names, "AcceptButton 0 \"Accept\""));
		Send("wait 1");
		string question = Send("look");
		Assert.Contains("a wizard. Is that right?", question);
		Assert.DoesNotContain("WitchButton", question);
		Send("tap " + PlaceOf(question, "BackButton 0 \"No\""));
		Send("wait 1");
		names = Send("look");
		Assert.DoesNotContain("ConfirmationText", names);
		Send("tap " + PlaceOf(names, "AcceptButton 0 \"Accept\""));
		Send("wait 1");
		Send("tap " + PlaceOf(Send("look"), "AcceptButton 0 \"Yes\""));
		TestGame.RunUntil(() => MainController.Instance.User.IsIdentitySet());
		Assert.Equal(Unicorn.Gateway.Api.Dto.IdentityType.Wizard, MainController.Instance.User.GetIdentity().IdentityType);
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
