using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

// The start (host/Program.cs) in-process, with the game server stand-in on loopback: a new player
// goes from the Bootstrap scene through Logo, Startup (config, content, login, profile load and
// sync, age check) and Intro; Play takes them into the tutorial case, as the game's rules send a
// new player (IntroScene.StartGame), which they play through to its close, each hub tutorial as it
// directs: its intro dialogue, the first search, the keeper's analysis (skipped for gems) and its
// dialogue, the jigsaw, a search again for stars, the rub and codex minigames, the beast
// identification and the case's close, which opens the case map.
[Collection("Engine")]
public class StartTests : IDisposable
{
	private readonly string _dir = TestGame.NewProcess();
	private GameServer.Server _server;

	public void Dispose()
	{
		_server?.Stop();
		EngineHost.StreamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
		TestGame.EndProcess(_dir);
	}

	[Fact]
	public void NewPlayerStartsFromBootstrapAndPlaysTheTutorialCaseThroughToTheCaseMap()
	{
		// Config.json names the server's address: a copy of the game's files points at a free port,
		// where the server stand-in is started.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		string assets = Directory.CreateDirectory(Path.Combine(_dir, "StreamingAssets")).FullName;
		foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "StreamingAssets")))
			File.WriteAllText(Path.Combine(assets, Path.GetFileName(file)), File.ReadAllText(file).Replace("127.0.0.1:5180", "127.0.0.1:" + port));
		EngineHost.StreamingAssetsPath = assets;
		_server = new GameServer.Server(port, assets, Path.Combine(_dir, "server"));
		_server.Start();

		TextWriter console = Console.Out;
		var output = new StringWriter();
		Console.SetOut(output);
		try
		{
			// The host's Program (host/Host.csproj, which this project references), called by name.
			Type.GetType("Program, Host", true).GetMethod("Start").Invoke(null, null);
		}
		finally
		{
			Console.SetOut(console);
		}

		string[] scenes = output.ToString().Split('\n').Where(l => l.StartsWith("scene: ")).Select(l => l.Substring(7).Trim()).ToArray();
		Assert.Equal(new[] { "BootstrapScene", "LogoScene", "StartupScene", "IntroScene", "LoadingScene", "DialogueScene", "LoadingScene", "HiddenObjectScene", "CaseHubScene",
			"LoadingScene", "DialogueScene", "CaseHubScene", "LoadingScene", "JigsawScene", "CaseHubScene", "LoadingScene", "HiddenObjectScene", "CaseHubScene", "LoadingScene", "RubScene", "CaseHubScene",
			"LoadingScene", "CodexScene", "CaseHubScene", "LoadingScene", "BeastIdentificationScene", "CaseHubScene", "LoadingScene", "CaseSelectScene" }, scenes);
		Assert.NotNull(MainController.Instance.CMSData);
		Assert.NotNull(MainController.Instance.UnicornClient.UserId);
		Assert.True(MainController.Instance.User.IsTutorialCaseComplete());
		// Each hub tutorial was played to its end, as its shown element directed, and the beast
		// identification's, its popup answered before Match.
		Assert.All(new[] { "case_hub_01", "case_hub_02", "case_hub_03", "case_hub_04", "case_hub_05", "case_hub_06", "beast_identification" }, id => Assert.True(MainController.Instance.User.IsTutorialSequenceViewed(id), id));
		Assert.Empty(EngineHost.Exceptions);
	}
}
