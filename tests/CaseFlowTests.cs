using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CMS;
using Unicorn;
using Unicorn.Gateway.Api.Events;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

[Collection("Engine")]
public class CaseFlowTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();
	private readonly List<DomainEvent> _events = new List<DomainEvent>();
	private readonly ITestOutputHelper _out;

	public CaseFlowTests(ITestOutputHelper output) { _out = output; }

	public void Dispose()
	{
		TestGame.EndProcess(_dir);
	}

	private MainController Boot()
	{
		// The startup's config and bundled-bundle list (CoreState), then offline.
		Rennelor.Config.Init(null);
		AssetBundlePaths.Init(null);
		typeof(Rennelor.Config).GetProperty("UseDataServices").SetValue(null, false);
		MainController main = TestGame.Boot();
		main.gameObject.AddComponent<Rennelor.AssetBundleManager>();
		main.gameObject.AddComponent<Unicorn.SceneManager>();
		Cheats.Instance.SkipCountdown = true;
		Cheats.Instance.DisableTutorial = true;
		main.User.OnDomainEventProcessed += _events.Add;
		return main;
	}

	[Fact]
	public void Explore()
	{
		MainController main = Boot();
		EngineHost.Exceptions.Clear();
		Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.SceneName.CaseSelect);
		EngineHost.RunFrames(200);
		foreach (var e in EngineHost.Exceptions.GroupBy(x => x.StackTrace).Select(g => g.First())) _out.WriteLine(e.ToString());
		_out.WriteLine(string.Join(",", UnityEngine.Object.FindObjectsOfType<GameObject>().Select(g => g.name)));
		EngineHost.Exceptions.Clear();
		_out.WriteLine("cached " + main.CMSData.CasesData["hippogriff_01"].AllAssetsCached() + " " + string.Join(";", main.CMSData.CasesData["hippogriff_01"].DetermineCaseAssetBundleDependencies().Where(b => !b.IsBundleInStreamingAssets()).Select(b => b.GetAssetBundleUri())));
		_out.WriteLine("buttons " + string.Join(",", UnityEngine.Object.FindObjectsOfType<tk2dUIItem>().Select(b => b.name + "/" + b.transform.parent?.name)));
		var css = UnityEngine.Object.FindObjectOfType<Scenes.CaseSelect.CaseSelectScene>();
		_out.WriteLine("pf " + (typeof(Scenes.CaseSelect.CaseSelectScene).GetField("_paperFade", BindingFlags.NonPublic|BindingFlags.Instance).GetValue(css) as UnityEngine.Object) + " ea " + typeof(Scenes.CaseSelect.CaseSelectScene).GetField("ExitAnimation", BindingFlags.NonPublic|BindingFlags.Instance).GetValue(css) + " " + string.Join(",", ((GameObject)typeof(Scenes.CaseSelect.CaseSelectScene).GetField("ExitAnimation", BindingFlags.NonPublic|BindingFlags.Instance).GetValue(css)).GetComponents<Component>().Select(c => c.GetType().Name)));
		_out.WriteLine("click " + UnityEngine.Object.FindObjectsOfType<Scenes.CaseSelect.CaseSelectButtonSerializedFields>().Length);
		UnityEngine.Object.FindObjectsOfType<Scenes.CaseSelect.CaseSelectButtonSerializedFields>()[0].Button.SimulateClick();
		EngineHost.RunFrames(200);
		foreach (var e in EngineHost.Exceptions.GroupBy(x => x.StackTrace).Select(g => g.First())) _out.WriteLine(e.ToString());
		_out.WriteLine(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
	}
}
