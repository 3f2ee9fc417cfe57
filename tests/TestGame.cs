using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Rennelor;
using Rennelor.Tools.Gamefuel;
using Rennelor.Tools.Net;
using Unicorn;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Gateway.Api.Events;
using Unicorn.Store;
using UnityEngine;
using Xunit;

// What the tests share: each test is a fresh run of the game on the engine stand-in, booted as the
// Bootstrap and Startup scenes do it, optionally against the game server stand-in on loopback.
public static class TestGame
{
	private static Dictionary<PropertyInfo, object> _config;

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
	// MainController registers, no session, no scene load under way, no bundle download, no font
	// bundle asked for.
	private static void ResetStatics()
	{
		const BindingFlags statics = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
		if (_config == null)
		{
			_config = new Dictionary<PropertyInfo, object>();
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
		typeof(Localisation.Localiser).GetField("_hashBundleIds", statics).SetValue(null, null);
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

	// A typed line handed to the host (host/Program.cs, called by name as the start's test does), as
	// the player types it on a screen the game opened; what it printed.
	public static string Send(string line)
	{
		TextWriter console = Console.Out;
		var output = new StringWriter();
		Console.SetOut(output);
		try
		{
			Type.GetType("Program, Host", true).GetMethod("Send").Invoke(null, new object[] { line });
		}
		finally
		{
			Console.SetOut(console);
		}
		return output.ToString();
	}

	// A port nothing listens on, on loopback.
	public static int FreePort()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	// The game server stand-in on a free loopback port, serving the bundled content.
	public static GameServer.Server StartServer()
	{
		var server = new GameServer.Server(FreePort(), Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
		server.Start();
		return server;
	}

	// The game client's own calls to the server, run to their answer: a login, a commit of the
	// profile's new events, a download of the server's events, and the profile the server keeps.
	public static void LogIn(MainController main)
	{
		bool loggedIn = false;
		main.UnicornClient.Login(() => loggedIn = true, e => Assert.Fail("login failed: " + e.HttpStatusCode));
		RunUntil(() => loggedIn);
	}

	public static void Sync(User user)
	{
		User.SynchronisationResult? synced = null;
		user.SynchroniseToServer(r => synced = r, e => Assert.Fail("sync failed: " + e.Type + " " + e.HttpStatusCode));
		RunUntil(() => synced != null);
		Assert.Equal(User.SynchronisationResult.Success, synced);
	}

	public static void Download(User user)
	{
		User.SynchronisationResult? synced = null;
		user.SynchroniseFromServer(r => synced = r, e => Assert.Fail("download failed: " + e.HttpStatusCode));
		RunUntil(() => synced != null);
	}

	public static UserProfileAggregateSnapshot ServerSnapshot(MainController main)
	{
		UserProfileAggregateDto dto = null;
		main.UnicornClient.GetUserProfile(d => dto = d, e => Assert.Fail("get failed: " + e.HttpStatusCode));
		RunUntil(() => dto != null);
		return dto.Snapshot;
	}

	// An HTTP endpoint on loopback (at url, else on a free port): answer fills each response and
	// returns its body; the request bodies are kept.
	public sealed class Endpoint : IDisposable
	{
		private readonly HttpListener _http = new HttpListener();
		public readonly string Url;
		public readonly ConcurrentQueue<string> Bodies = new ConcurrentQueue<string>();

		public Endpoint(Func<HttpListenerResponse, string> answer, string url = null)
		{
			Url = url ?? "http://127.0.0.1:" + FreePort() + "/";
			_http.Prefixes.Add(Url);
			_http.Start();
			new Thread(() =>
			{
				while (_http.IsListening)
				{
					try
					{
						HttpListenerContext context = _http.GetContext();
						Bodies.Enqueue(new StreamReader(context.Request.InputStream).ReadToEnd());
						byte[] body = Encoding.UTF8.GetBytes(answer(context.Response));
						context.Response.ContentLength64 = body.Length;
						context.Response.OutputStream.Write(body, 0, body.Length);
						context.Response.Close();
					}
					catch (Exception) when (_http.IsListening) {}
					catch (Exception) { return; }
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose() { _http.Close(); }
	}

	// The persistent MainController object as the Bootstrap scene holds it (manifest.json: its
	// components all added before any wakes), then what CoreState runs before content is used:
	// LoadConfig, InitAssetBundlePaths, DataServicesSetup's User.Load (profile file, else the
	// server and login; offline without a server) and the bundled content. The domain events the
	// profile processes from then on are added to events.
	public static MainController Boot(GameServer.Server server = null, List<DomainEvent> events = null)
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
		if (events != null)
		{
			main.User.OnDomainEventProcessed += events.Add;
		}
		return main;
	}
}
