using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Rennelor;
using Rennelor.Tools.Gamefuel;
using UnityEngine;
using Xunit;

// Jobs resting on the engine stand-in: the runtime configuration read from StreamingAssets through
// WWW on the player loop, the singleton rule the game's managers use (a duplicate destroys itself
// at the end of the frame and then compares equal to null), the application pause the host sends,
// and the debug options screen drawn with the immediate-mode GUI.
[Collection("Engine")]
public class EngineTests : IDisposable
{
	private class ConfigLoader : MonoBehaviour
	{
	}

	private class Manager : MonoBehaviourSingleton<Manager>
	{
	}

	private readonly string _dir = TestGame.NewProcess();

	public void Dispose()
	{
		EngineHost.StreamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
		TestGame.EndProcess(_dir);
	}

	private static bool InScene(string name)
	{
		return UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == name;
	}

	// The title screen, as the game loads it after the start.
	private static void LoadIntro()
	{
		Unicorn.SceneManager.LoadScene(Unicorn.SceneManager.SceneName.Intro);
		TestGame.RunUntil(() => InScene("IntroScene") && GameObject.Find("OptionsButton") != null);
	}

	// A typed line handed to the host (host/Program.cs, which this project references).
	private static void Send(string line)
	{
		Type.GetType("Program, Host", true).GetMethod("Send").Invoke(null, new object[] { line });
	}

	[Fact]
	public void Pause_AsLongAsTheContentsTimeoutRestartsTheGame_AShorterOneDoesNot()
	{
		MainController main = TestGame.Boot();
		LoadIntro();
		Assert.Equal(30, main.CMSData.MiscSettings.AppPauseTimeOutMinutes);
		Send("pause 0.2");
		EngineHost.RunFrames(60);
		Assert.True(InScene("IntroScene"));
		Assert.False(LoadingScreen.IsLoadingStarted());

		// Content whose timeout is no minutes: any pause reaches it, and the game starts again.
		string assets = Directory.CreateDirectory(Path.Combine(_dir, "StreamingAssets")).FullName;
		foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "StreamingAssets")))
			File.WriteAllText(Path.Combine(assets, Path.GetFileName(file)), File.ReadAllText(file).Replace("\"app_pause_timeout_minutes\":30", "\"app_pause_timeout_minutes\":0"));
		EngineHost.StreamingAssetsPath = assets;
		GamefuelCMS.LoadDataResult? result = null;
		main.LoadCMS(GamefuelCMS.Source.LocalBundled, r => result = r);
		TestGame.RunUntil(() => result != null);
		Assert.Equal(0, main.CMSData.MiscSettings.AppPauseTimeOutMinutes);
		Send("pause 0.2");
		TestGame.RunUntil(() => InScene("StartupScene"));
	}

	[Fact]
	public void Options_TheTitleScreensOptionsButtonOpensTheDebugOptions_AChoiceAndTheCapToggleStickAndOkReturns()
	{
		TestGame.Boot();
		LoadIntro();
		HiddenObjectSceneGameOptions options = SessionState.Instance.GameOptions.HiddenObjectSceneGameOptions;
		Assert.Equal(HiddenObjectSceneGameOptions.ItemDisplayMode.Text, options.ItemDisplayOption);

		Assert.True(EngineHost.Click("OptionsButton"));
		TestGame.RunUntil(() => InScene("OptionsScene") && EngineHost.Click("Image"));
		EngineHost.Step();
		Assert.Equal(HiddenObjectSceneGameOptions.ItemDisplayMode.Image, options.ItemDisplayOption);
		Assert.Contains(EngineHost.GuiTexts(), t => t.text == "Item display mode: Image");
		bool capped = options.IsMultiplierCapped;
		Assert.True(EngineHost.Click("Cap multiplier"));
		EngineHost.Step();
		Assert.Equal(!capped, options.IsMultiplierCapped);
		Assert.True(EngineHost.Click("OK"));
		TestGame.RunUntil(() => InScene("IntroScene"));
		Assert.Same(options, SessionState.Instance.GameOptions.HiddenObjectSceneGameOptions);
		Assert.Equal(HiddenObjectSceneGameOptions.ItemDisplayMode.Image, options.ItemDisplayOption);
	}

	[Fact]
	public void ConfigInit_ReadsStreamingAssetsConfigThroughWwwOnThePlayerLoop()
	{
		var file = JObject.Parse(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Config.json")));
		var loader = new GameObject("Bootstrap").AddComponent<ConfigLoader>();
		bool loaded = false;

		Config.Init(() => loaded = true, loader);

		Assert.False(loaded);
		// The file is parsed on a worker thread (ThreadedAction), so frames run in real time.
		TestGame.RunUntil(() => loaded);
		Assert.True(Config.Initialised);
		Assert.Equal((int)file["BuildNumber"], Config.BuildNumber);
		Assert.Equal((string)file["VersionNumber"], Config.VersionNumber);
		Assert.Equal((bool)file["UseDataServices"], Config.UseDataServices);
		Assert.Equal((string)file["DataServicesURL"], Config.DataServicesURL);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void SingletonDuplicate_DestroysItselfAtFrameEndAndThenEqualsNull()
	{
		var first = new GameObject("First").AddComponent<Manager>();
		var duplicate = new GameObject("Duplicate").AddComponent<Manager>();

		Assert.Same(first, Manager.Instance);
		Assert.True(duplicate != null);

		EngineHost.Step();

		Assert.True(duplicate == null);
		Assert.NotNull(GameObject.Find("Duplicate"));
		Assert.Same(first, Manager.Instance);
		Assert.Empty(EngineHost.Exceptions);
	}
}
