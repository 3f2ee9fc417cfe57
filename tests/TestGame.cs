using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Rennelor;
using Rennelor.Tools.Gamefuel;
using Rennelor.Tools.Net;
using Unicorn;
using Unicorn.Store;
using UnityEngine;
using Xunit;

// What the tests share: each test is a fresh run of the game on the engine stand-in, booted as the
// Bootstrap and Startup scenes do it, optionally against the game server stand-in on loopback.
public static class TestGame
{
	private static System.Collections.Generic.Dictionary<PropertyInfo, object> _config;

	// A new "process": the engine's objects, clock and preferences, and the game's once-per-run
	// statics, with its own data folders; given the folders of an earlier run, the same device
	// started anew (its files and saved preferences kept).
	public static string NewProcess(string dir = null)
	{
		EngineHost.Reset();
		ResetStatics();
		if (dir != null)
		{
			return dir;
		}
		dir = Path.Combine(Path.GetTempPath(), "GameTests-" + Guid.NewGuid().ToString("N"));
		EngineHost.PersistentDataPath = Directory.CreateDirectory(Path.Combine(dir, "persistent")).FullName;
		EngineHost.TemporaryCachePath = Directory.CreateDirectory(Path.Combine(dir, "cache")).FullName;
		PlayerPrefs.DeleteAll();
		return dir;
	}

	public static void EndProcess(string dir)
	{
		EngineHost.Reset();
		ResetStatics();
		try { Directory.Delete(dir, true); } catch (IOException) {}
	}

	// Config's settings as this run found them (a test may change them), the content handlers
	// MainController registers, no session, no scene load under way, no bundle download.
	private static void ResetStatics()
	{
		const BindingFlags statics = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
		if (_config == null)
		{
			_config = new System.Collections.Generic.Dictionary<PropertyInfo, object>();
			foreach (PropertyInfo p in typeof(Config).GetProperties(statics)) if (p.CanWrite && p.GetIndexParameters().Length == 0) _config[p] = p.GetValue(null);
		}
		foreach (var setting in _config) setting.Key.SetValue(null, setting.Value);
		Config.Initialised = false;
		AssetBundlePaths.Initialised = false;
		AssetBundlePaths.PresentPaths.Clear();
		((System.Collections.IDictionary)typeof(HttpContentStream).GetField("ms_contentTypeHandlers", statics).GetValue(null)).Clear();
		typeof(SessionState).GetField("_instance", statics).SetValue(null, null);
		typeof(Unicorn.SceneManager).GetField("_isloadingScene", statics).SetValue(null, null);
		AssetBundleManager.RemoveAllCallbacks();
	}

	// Runs the player loop until done, in real time at most the given seconds (requests to the
	// server and files are answered on other threads).
	public static void RunUntil(Func<bool> done, int seconds = 15)
	{
		var clock = System.Diagnostics.Stopwatch.StartNew();
		while (!done() && clock.Elapsed.TotalSeconds < seconds)
		{
			EngineHost.Step();
			Thread.Sleep(1);
		}
		Assert.True(done(), "timed out");
	}

	// The game server stand-in on a free loopback port, serving the bundled content.
	public static GameServer.Server StartServer()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		var server = new GameServer.Server(port, Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
		server.Start();
		return server;
	}

	// The persistent MainController object as the Bootstrap scene holds it (manifest.json: its
	// components all added before any wakes), then what CoreState runs before content is used:
	// LoadConfig, InitAssetBundlePaths, DataServicesSetup's User.Load (profile file, else the
	// server and login; offline without a server) and the bundled content.
	public static MainController Boot(GameServer.Server server = null)
	{
		UnityEngine.SceneManagement.SceneManager.LoadScene("LoadingScene");
		EngineHost.Step();
		var go = new GameObject("MainController");
		go.SetActive(false);
		MainController main = go.AddComponent<MainController>();
		go.AddComponent<StoreManager>();
		go.AddComponent<Unicorn.SceneManager>();
		go.AddComponent<FacebookManager>();
		go.AddComponent<AssetBundleManager>();
		go.SetActive(true);
		Config.Init(null);
		AssetBundlePaths.Init(null);
		typeof(Config).GetProperty("UseDataServices").SetValue(null, server != null);
		if (server != null)
		{
			main.UnicornClient.ServerUrl = server.Url;
		}
		bool loaded = false;
		main.User.Load(() => loaded = true);
		RunUntil(() => loaded);
		GamefuelCMS.LoadDataResult? result = null;
		main.LoadCMS(GamefuelCMS.Source.LocalBundled, r => result = r);
		RunUntil(() => result != null);
		Assert.Equal(GamefuelCMS.Result.Success, result.Value.result);
		return main;
	}
}
