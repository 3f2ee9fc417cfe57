using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Rennelor;
using UnityEngine;
using Xunit;

// Jobs resting on the engine stand-in: the runtime configuration read from StreamingAssets through
// WWW on the player loop, and the singleton rule the game's managers use (a duplicate destroys
// itself at the end of the frame and then compares equal to null).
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
		TestGame.EndProcess(_dir);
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
