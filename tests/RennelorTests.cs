/*
 * Tests content loading, analytics posting and Markdown doc generation against the engine host and
 * a local HTTP endpoint from TestGame. Requests finish on other threads, so Pump steps frames and
 * runs the callbacks HttpUtils has queued until a condition holds or time runs out. Load wraps
 * GamefuelCMS.LoadData with a new host object and returns its single result. Analytics tests set
 * Rennelor.Config properties before each GamefuelAnalytics is built, and the endpoint keeps every
 * posted body for the checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Rennelor.Tools.Gamefuel;
using Rennelor.Tools.Net;
using UnityEngine;
using Xunit;

// Jobs resting on the game's own Rennelor helpers: bundled/cached content through GamefuelCMS,
// analytics posted by GamefuelAnalytics, and the Markdown docs of a namespace.
[Collection("Engine")]
public class RennelorTests : IDisposable
{
	/// <summary>
	/// Gives LoadData a MonoBehaviour to be handed; it adds no behaviour of its own.
	/// </summary>
	public class CoroutineRoot : MonoBehaviour {}

	private readonly string _dir = TestGame.NewProcess();

	public void Dispose()
	{
		TestGame.EndProcess(_dir);
	}

	// Runs frames in real time, since requests complete on other threads; HttpUtils hands its
	// callbacks over here as the game's main loop does.
	private static bool Pump(Func<bool> done, int seconds = 15)
	{
		var clock = Stopwatch.StartNew();
		while (!done())
		{
			if (clock.Elapsed.TotalSeconds > seconds)
				return false;
			EngineHost.Step();
			HttpUtils.Instance.CallPendingCallbacks();
			Thread.Sleep(2);
		}
		return true;
	}

	private static GamefuelCMS.LoadDataResult Load(GamefuelCMS.Source source, string url, string buildVersion)
	{
		var root = new GameObject("CmsRoot").AddComponent<CoroutineRoot>();
		// Nullable so the wait can tell when the callback has run; Value is read only after Pump
		// returned true.
		GamefuelCMS.LoadDataResult? result = null;
		GamefuelCMS.LoadData(source, url, buildVersion, root, r => result = r);
		Assert.True(Pump(() => result != null), "GamefuelCMS gave no result");
		return result.Value;
	}

	/// <summary>
	/// The bundled copy, read again on each use, that loaded data is compared with.
	/// </summary>
	private static string BundledData => File.ReadAllText(Path.Combine(Application.streamingAssetsPath, GamefuelCMS.kCacheInStreamingAssetsFilename));

	[Fact]
	public void GamefuelCMS_LoadsBundledContentWhenNothingIsCached()
	{
		// With nothing cached for this build, the cached source falls back to the bundled one and
		// the result reports that.
		var result = Load(GamefuelCMS.Source.LocalCached, null, "1.0.0");

		Assert.Equal(GamefuelCMS.Result.Success, result.result);
		Assert.Equal(GamefuelCMS.Source.LocalBundled, result.source);
		Assert.Equal(BundledData, result.data);
		Assert.NotNull(result.version);
		Assert.NotNull(JObject.Parse(result.data));
	}

	[Fact]
	public void GamefuelCMS_CachesDownloadAndLoadsItUntilTheBuildChanges()
	{
		string content = BundledData;
		// The endpoint sends version headers with the content, so the download carries version
		// data for the cache to keep.
		using (var server = new TestGame.Endpoint(response =>
		{
			response.Headers["ETAG"] = "\"v7\"";
			response.Headers["CONTENT-VERSION"] = "7";
			response.Headers["LAST-MODIFIED"] = "Mon, 01 Jun 2026 10:00:00 GMT";
			return content;
		}))
		{
			var remote = Load(GamefuelCMS.Source.Remote, server.Url + "content", "1.0.0");
			Assert.Equal(GamefuelCMS.Result.Success, remote.result);
			Assert.Equal("7", remote.version.contentVersion);
		}

		// The cache name carries the build version with dots turned to underscores: 1.0.0 gives
		// cms_data_1_0_0.json.
		string cacheFile = Path.Combine(Application.temporaryCachePath, "cms_data_1_0_0.json");
		Assert.Equal(content, File.ReadAllText(cacheFile));
		// The temporary download file is gone once the content is stored under the build's name.
		Assert.False(File.Exists(Path.Combine(Application.temporaryCachePath, GamefuelCMS.kTempCacheFilename)));

		var cached = Load(GamefuelCMS.Source.LocalCached, null, "1.0.0");
		Assert.Equal(GamefuelCMS.Source.LocalCached, cached.source);
		Assert.Equal(content, cached.data);
		// The ETag is kept with its quotes, exactly as the header sent it.
		Assert.Equal("\"v7\"", cached.version.eTag);

		// A new build drops the old build's cache and reads the bundled copy again.
		var newBuild = Load(GamefuelCMS.Source.LocalCached, null, "1.1.0");
		Assert.Equal(GamefuelCMS.Source.LocalBundled, newBuild.source);
		Assert.False(File.Exists(cacheFile));
	}

	private static GamefuelAnalytics NewAnalytics(string url)
	{
		// Static properties, so SetValue takes null as the target; the constructor below then
		// reads them back.
		typeof(Rennelor.Config).GetProperty("AnalyticsURL").SetValue(null, url);
		typeof(Rennelor.Config).GetProperty("AnalyticsId").SetValue(null, "unicorn-test");
		typeof(Rennelor.Config).GetProperty("VersionNumber").SetValue(null, "1.0.0");
		// Built as AnalyticsController.Init builds them.
		var controller = new GameObject("AnalyticsController").AddComponent<AnalyticsController>();
		controller._analyticsConnector = new Connector(controller);
		return new GamefuelAnalytics(Rennelor.Config.AnalyticsURL, Rennelor.Config.AnalyticsId, Rennelor.Config.VersionNumber, false);
	}

	[Fact]
	public void GamefuelAnalytics_PostsTrackedAndStoredEvents()
	{
		using (var server = new TestGame.Endpoint(response => "{\"status\":\"success\"}"))
		{
			var analytics = NewAnalytics(server.Url + "analytics");
			analytics.Track(AnalyticsController.kBoot, new Dictionary<string, object> { { "id", "logo" } });
			// Each wait empties the buffer before the next event is queued, so the bodies arrive
			// in order.
			Assert.True(Pump(() => analytics.GetNumberOfEventsInBuffer() == 0));
			analytics.Store(AnalyticsController.kSet, new Dictionary<string, object> { { "bucket", 3 } });
			Assert.True(Pump(() => analytics.GetNumberOfEventsInBuffer() == 0));

			var sent = new List<JToken>();
			// Each body is a JSON array of events, so all bodies are flattened before counting.
			foreach (string body in server.Bodies)
				sent.AddRange(JArray.Parse(body));
			Assert.Equal(2, sent.Count);
			Assert.Equal("boot", (string)sent[0]["type"]);
			Assert.Equal("track", (string)sent[0]["method"]);
			Assert.Equal("logo", (string)sent[0]["properties"]["id"]);
			Assert.Equal("unicorn-test", (string)sent[0]["app_id"]);
			Assert.Equal("set", (string)sent[1]["type"]);
			Assert.Equal("store", (string)sent[1]["method"]);
			Assert.Equal(3, (int)sent[1]["properties"]["bucket"]);
		}
	}

	[Fact]
	public void GamefuelAnalytics_KeepsRefusedEventsAndSendsThemAfterRestart()
	{
		bool accept = false;
		using (var server = new TestGame.Endpoint(response => accept ? "{\"status\":\"success\"}" : "{\"status\":\"error\"}"))
		{
			var analytics = NewAnalytics(server.Url + "analytics");
			analytics.Track(AnalyticsController.kInit, null);
			// Each refusal is retried at once until the error limit of 5 stops the sending.
			Assert.True(Pump(() => server.Bodies.Count == 5));
			// Waits another second to show no sixth post follows once the limit is reached.
			Pump(() => false, 1);
			Assert.Equal(5, server.Bodies.Count);
			Assert.Equal(1, analytics.GetNumberOfEventsInBuffer());

			// A new session restores the saved event from PlayerPrefs and sends it at once.
			accept = true;
			var restarted = NewAnalytics(server.Url + "analytics");
			Assert.True(Pump(() => restarted.GetNumberOfEventsInBuffer() == 0 && server.Bodies.Count == 6));
			// The sixth body is the first sent after the restart.
			Assert.Equal("init", (string)JArray.Parse(server.Bodies.ToArray()[5])[0]["type"]);
		}
	}

	[Fact]
	public void MarkdownGenerator_WritesTheDocsOfANamespace()
	{
		// Run returns 0 on success and writes one file named after the namespace into the process
		// directory.
		Assert.Equal(0, EditorMenu.Run("docs", "Rennelor.DocUtils", _dir));
		string file = Path.Combine(_dir, "Rennelor.DocUtils.md");

		string doc = File.ReadAllText(file);
		Assert.StartsWith("\nRennelor.DocUtils\n=================\n", doc);
		Assert.Contains("* Name: DocUtils", doc);
		Assert.Contains("\nMarkdownGenerator.cs\n", doc);
		// A method entry lists its short call form, its full name in italics, each parameter's
		// type and name, and its return type.
		Assert.Contains("* `CreateMarkdown(settings)` \n\t* *Rennelor.DocUtils.MarkdownGenerator.CreateMarkdown(settings)*\n\t* parameter **DocSettings** `settings`\n\t* returns `Void`\n", doc);
		// Generic types are written with their backtick arity, as Dictionary`2.
		Assert.Contains("\n*parameters* \n\t`Dictionary`2`\n", doc);
		// The compiler's generated classes (the query's lambdas, iterators) have no section.
		Assert.DoesNotContain("\n<", doc);
	}
}
