using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Rennelor.Tools.Gamefuel;
using UnityEngine;
using Xunit;

// Jobs resting on the plugin stand-ins: a tap on a tk2d button reaching the game's handler (the
// settings menu's music button flipping the "BMG" preference), and the analytics dictionaries the
// user keeps through MiniJSON.
[Collection("Engine")]
public class PluginsTests : IDisposable
{
	private readonly string _dir = Path.Combine(Path.GetTempPath(), "PluginsTests-" + Guid.NewGuid().ToString("N"));

	public PluginsTests()
	{
		EngineHost.Reset();
		EngineHost.PersistentDataPath = Directory.CreateDirectory(Path.Combine(_dir, "persistent")).FullName;
		EngineHost.TemporaryCachePath = Directory.CreateDirectory(Path.Combine(_dir, "cache")).FullName;
		PlayerPrefs.DeleteAll();
	}

	public void Dispose()
	{
		EngineHost.Reset();
		try { Directory.Delete(_dir, true); } catch (IOException) {}
	}

	public class CoroutineRoot : MonoBehaviour {}

	private static T Field<T>(object owner, string name)
	{
		return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
	}

	[Fact]
	public void SettingsMusicButton_Click_FlipsMusicPreferenceAndItsTick()
	{
		// The bundled content as the start loads it (the menu shows its version), then the persistent
		// controller; its Awake makes the audio singletons and writes the music default (on).
		var root = new GameObject("CmsRoot").AddComponent<CoroutineRoot>();
		bool loaded = false;
		GamefuelCMS.LoadData(GamefuelCMS.Source.LocalBundled, null, Application.version, root, r => loaded = true);
		var clock = Stopwatch.StartNew();
		while (!loaded && clock.Elapsed.TotalSeconds < 15)
		{
			EngineHost.Step();
			Thread.Sleep(1);
		}
		Assert.NotNull(GamefuelCMS.VersionInfo);
		var main = new GameObject("MainController");
		main.AddComponent<Unicorn.Store.StoreManager>();
		main.AddComponent<Unicorn.FacebookManager>();
		main.AddComponent<MainController>();
		Assert.Equal(1, PlayerPrefs.GetInt("BMG", -1));

		// The settings menu, with its small-button template carrying the button's scripts as the
		// prefab does; the status bar hands it its music handler.
		var menu = new GameObject("SettingsMenu").AddComponent<SettingsMenuUI>();
		var template = Field<GameObject>(menu, "SmallMenuButton");
		template.AddComponent<tk2dUIItem>();
		template.AddComponent<ReferenceManager>();
		var statusBarHost = new GameObject("UserStatUI");
		statusBarHost.SetActive(false);
		var statusBar = statusBarHost.AddComponent<UserStatUI>();
		var onMusic = (Action)Delegate.CreateDelegate(typeof(Action), statusBar, "MusicButtonPressed");
		menu.Init(null, null, null, onMusic, null, null, null, null, null, null, null, null, null);

		var musicButton = GameObject.Find("MusicButton");
		var tick = musicButton.GetComponent<ReferenceManager>().GetButtonSmallIcon();
		Assert.Equal("Tick_Icon_Png", tick.CurrentSprite.name);

		Assert.True(EngineHost.Click("MusicButton"));
		Assert.Equal(0, PlayerPrefs.GetInt("BMG", -1));
		Assert.False(MainController.Instance.GetMusicStatus());
		Assert.Equal("Toggle_Bg_Png", tick.CurrentSprite.name);

		Assert.True(EngineHost.Click("MusicButton"));
		Assert.Equal(1, PlayerPrefs.GetInt("BMG", -1));
		Assert.Equal("Tick_Icon_Png", tick.CurrentSprite.name);
	}

	[Fact]
	public void AnalyticsDictionary_RoundTripsThroughMiniJsonAndPlayerPrefs()
	{
		var user = new Unicorn.User();
		var values = new Dictionary<string, string> { { "source", "push \"daily\"" }, { "locale", "żółw" } };

		user.SetAnalyticsDictionary("attribution", values);
		IDictionary<string, string> back = user.GetAnalyticsDictionary("attribution");

		Assert.Equal(values, back);
		user.SetAnalyticsDictionary("attribution", new Dictionary<string, string>());
		Assert.Empty(user.GetAnalyticsDictionary("attribution"));
	}
}
