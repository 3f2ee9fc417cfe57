using System;
using System.Linq;
using System.Reflection;
using Prime31;
using TMPro;
using Unicorn;
using Unicorn.Gateway.Api.Events;
using Unicorn.Store;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[Collection("Engine")]
public class StoreTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();
	private readonly bool _useDataServices = Rennelor.Config.UseDataServices;
	private readonly ITestOutputHelper _out;
	public StoreTests(ITestOutputHelper o) { _out = o; }

	public void Dispose()
	{
		typeof(Rennelor.Config).GetProperty("UseDataServices").SetValue(null, _useDataServices);
		TestGame.EndProcess(_dir);
	}

	private MainController Boot()
	{
		typeof(Rennelor.Config).GetProperty("UseDataServices").SetValue(null, false);
		MainController main = TestGame.Boot();
		main.StoreManager.Init();
		main.GetUserStatUI().SetActive(true);
		EngineHost.RunFrames(5);
		return main;
	}

	// A prompt's button, once its opening animation lets it take taps.
	private static void Tap(string button)
	{
		EngineHost.RunFrames(10);
		Assert.True(EngineHost.Click(button), button);
	}

	// An offer button that a store page built from its template.
	private static void TapOffer<TPanel>(string offerId) where TPanel : Component
	{
		EngineHost.RunFrames(10);
		UnityEngine.Object.FindObjectOfType<TPanel>().GetComponentsInChildren<ShopItemButton>().Single(b => b.Id == offerId).GetComponent<tk2dUIItem>().SimulateClick();
	}

	private static string PromptTitle()
	{
		EngineHost.RunFrames(10);
		PopupUI prompt = MainController.Instance.PopupController.Game.CurrentPrompt;
		return MainController.Instance.PopupController.Game.IsPromptVisible() ? ((TextMeshPro)typeof(PopupUI).GetField("Title", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(prompt)).text : null;
	}

	[Fact]
	public void Explore()
	{
		MainController main = Boot();
		_out.WriteLine("energy " + main.User.CurrentEnergy + " gems " + main.User.GetHardCurrency());
		Assert.True(EngineHost.Click("ReplenishEnergyButton"));
		EngineHost.RunFrames(10);
		_out.WriteLine("open " + main.StoreManager.IsOpen() + " " + (GameObject.Find("Pages1") != null));
		TapOffer<EnergyPanel>("energy_s");
		_out.WriteLine(PromptTitle());
		Tap("Confirm");
		_out.WriteLine(PromptTitle());
		Tap("SingleConfirm");
		EngineHost.RunFrames(10);
		_out.WriteLine("energy " + main.User.CurrentEnergy + " gems " + main.User.GetHardCurrency());
		foreach (var go in UnityEngine.Object.FindObjectsOfType<tk2dUIItem>()) if (go.name=="CloseButton") _out.WriteLine("CB " + go.transform.parent.name);
		Tap("CloseButton");
		var sui = (StoreUI)typeof(StoreManager).GetField("_storeUI", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main.StoreManager);
		var bg = (AbstractBackground)typeof(StoreUI).GetField("_abstractBackground", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sui);
		_out.WriteLine("bg " + bg.gameObject.activeInHierarchy + " cbactive " + GameObject.Find("CloseButton"));
		EngineHost.RunFrames(30);
		_out.WriteLine("sui " + (sui == null) + " " + (bg == null));
		_out.WriteLine("open " + main.StoreManager.IsOpen());
		foreach (var e in EngineHost.Exceptions) _out.WriteLine(e.ToString());
	}
}
