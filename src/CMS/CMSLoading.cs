/*
 * Loads CMS data through GamefuelCMS, either from a remote URL or from a bundled or cached local
 * copy, and passes the result to the caller's callback. For the remote source, LoadCMS first asks
 * the server for the content URL. DoLoad then makes the request and reports it to analytics; on a
 * network error it schedules RetryCoroutine on the root MonoBehaviour, which waits and calls
 * DoLoad again. _retries is shared by these steps and reset in each LoadCMS call, while
 * _requestStart is reset for each attempt.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

using UnityEngine;

using Rennelor;
using Rennelor.Tools;
using Rennelor.Tools.Gamefuel;
using Rennelor.Tools.Net;

using Unicorn.Gateway.Api.Dto;
using Unicorn.Net;

namespace CMS
{
	public class CMSLoading
	{
		/// <summary>
		/// Fallbacks used when the client has no Gamefuel network settings.
		/// </summary>
		private const int kDefaultRetryCount = 3;
		private const int kDefaultRetryDelayBaseMs = 750;

		/// <summary>
		/// Owns the retry coroutines; Unity stops them if this object's GameObject is destroyed or
		/// deactivated.
		/// </summary>
		private MonoBehaviour _rootObject;

		private int _retries;
		private DateTime _requestStart;

		public CMSLoading(MonoBehaviour rootObject)
		{
			_rootObject = rootObject;
		}

		/// <summary>
		/// Read on every retry decision, so settings that change mid-load take effect on the next
		/// check.
		/// </summary>
		private int RetryCount
		{
			get
			{
				var networkSettings = MainController.Instance.UnicornClient.GamefuelNetworkSettings;
				return networkSettings != null ? networkSettings.GamefuelRetryCount : kDefaultRetryCount;
			}
		}

		private int RetryDelayBaseMs
		{
			get
			{
				var networkSettings = MainController.Instance.UnicornClient.GamefuelNetworkSettings;
				return networkSettings != null ? networkSettings.GamefuelRetryBaseMs : kDefaultRetryDelayBaseMs;
			}
		}

		public void LoadCMS(GamefuelCMS.Source source, Action<GamefuelCMS.LoadDataResult> callback)
		{
			switch (source) {
				case GamefuelCMS.Source.Remote: {
					// If the server requires an upgrade, GetCmsUrl calls neither continuation, so
					// the callback is not invoked for that load.
					GetCmsUrl(url => {
							_retries = 0;
							DoLoad(source, callback, url);
						}, errorResult => {
							// A failed URL lookup becomes Fail_NetworkError at once; retries apply
							// only to the data request itself.
							var invalidResult = new GamefuelCMS.LoadDataResult() {
								result = GamefuelCMS.Result.Fail_NetworkError,
								version = null,
								data = null,
								source = source,
							};
							callback(invalidResult);
						});
					break;
				}
				case GamefuelCMS.Source.LocalBundled:
				// Local sources have no URL and never retry, because DoLoad retries only the
				// Remote source.
				case GamefuelCMS.Source.LocalCached: {
					_retries = 0;
					DoLoad(source, callback, null);
					break;
				}
				default:
					throw new Exception("Unhandled source '" + source + "'!");
			}
		}

		private void DoLoad(GamefuelCMS.Source source, Action<GamefuelCMS.LoadDataResult> callback, string url)
		{
			_requestStart = DateTime.UtcNow;
			if (source == GamefuelCMS.Source.Remote) {
				AnalyticStart(url);
			}
			GamefuelCMS.LoadData(source, url, Application.version, MainController.Instance, result => {
					if (source == GamefuelCMS.Source.Remote) {
						AnalyticOnComplete(url, result);
					}
					// With the defaults, attempts run with _retries at 0, 1, 2 and 3. After the
					// fourth network failure _retries equals RetryCount, 3, and the failure goes
					// to the callback. Other failure kinds are passed on at once.
					if (result.result == GamefuelCMS.Result.Fail_NetworkError && source == GamefuelCMS.Source.Remote && _retries < RetryCount) {
						_rootObject.StartCoroutine(RetryCoroutine(source, callback, url));
					} else {
						callback(result);
					}
				});
		}

		private void AnalyticStart(string url)
		{
			// Start is logged once per load, not per retry, while completion is logged per attempt
			// as attempt number _retries + 1.
			if (_retries == 0) {
				MainController.Instance.AnalyticsController.DownloadOfData(AnalyticsController.DownloadAction.Start, AnalyticsController.Server.Gamefuel, url, 0, 0);
			}
		}

		private void AnalyticOnComplete(string url, GamefuelCMS.LoadDataResult result)
		{
			var action = result.result == GamefuelCMS.Result.Success ? AnalyticsController.DownloadAction.Complete : AnalyticsController.DownloadAction.Fail;
			// Timed from this attempt's start, so the retry waits are not counted.
			int downloadTime = (int)(DateTime.UtcNow - _requestStart).TotalMilliseconds;
			MainController.Instance.AnalyticsController.DownloadOfData(action, AnalyticsController.Server.Gamefuel, url, _retries + 1, downloadTime);
		}

		private IEnumerator RetryCoroutine(GamefuelCMS.Source source, Action<GamefuelCMS.LoadDataResult> callback, string url)
		{
			// Incremented before the delay is computed, so the first retry passes 1.
			_retries++;
			var delay = NetUtils.CalculateRetryDelaySecs(RetryDelayBaseMs, _retries);
			yield return new WaitForSeconds(delay);
			DoLoad(source, callback, url);
		}

		private static void GetCmsUrl(Action<string> onComplete, HttpUtils.ErrorHandler onError)
		{
			DataServicesClient client = MainController.Instance.UnicornClient;
			client.QueryServerContentVersion(response => {
				if (response.GamefuelVersion == "FORCE_UPGRADE") {
					CMSLoadingUtils.ShowAppUpdateRequired();
				} else {
					onComplete(response.ResolvedGamefuelUrl);
				}
			}, onError);
		}

		/// <summary>
		/// Example: keys a=1 and b=2 give "?a=1&amp;b=2"; a key with several values gets them
		/// comma-joined by the NameValueCollection indexer; an empty collection gives "" with no
		/// "?".
		/// </summary>
		private static string ToQueryString(NameValueCollection nvc)
		{
			var length = nvc.AllKeys.Length;
			if (length == 0) {
				return string.Empty;
			}

			var list = new string[length];
			for (int i = 0; i < length; ++i) {
				string key = nvc.AllKeys[i];
				string value = nvc[key];
				list[i] = string.Format("{0}={1}", key, value);
			}
			return "?" + string.Join("&", list);
		}
	}
}
