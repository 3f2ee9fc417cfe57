/*
 * Wraps one Unity WWW request with status tracking, a stall timeout and completion callbacks. A
 * caller constructs it with a callback, URL and a MonoBehaviour, then calls TryLoad, which starts
 * a coroutine on that MonoBehaviour. The coroutine builds the WWW, polls it each frame, and sets
 * the final status before invoking the callbacks. Cancel and Dispose share the request state with
 * the coroutine, so cancelling mid-load makes the coroutine stop without calling back.
 */
using Rennelor.Library;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Rennelor.Tools
{
	[LibraryInfo("CustomWWW", 1.1f, "Unicorn", "OBSOLETE (mostly), use Net tools instead where possible - ZK")]
	public sealed class CustomWWW : IDisposable
	{
		/// <summary>
		/// Seconds allowed without any rise in progress, not the total request time.
		/// </summary>
		const float MAX_TIME_OUT = 30f;
		
		const string StreamingAssetsRelativePathPrefix = "";
		const string cacheFilePrefix = "file:///";

		public enum Status
		{
			Unstarted,
			Loading,
			TimedOut,
			Error,
			Completed,
			Cancelled
		}

		public delegate void PostLoadCallback(CustomWWW www);
		/// <summary>
		/// Each constructor adds one callback and AddPostLoadCallback can add more; all are invoked
		/// together on completion, error or timeout, and not when cancelled.
		/// </summary>
		private event PostLoadCallback _postLoadCallbackEvent;

		MonoBehaviour _root;
		
		// Loading
		WWW _www;
		Status _status;
		string _url;
		byte[] _postData;
		WWWForm _form;
		Dictionary<string, string> _headers;
		
		// Public Access
		public CustomWWW(PostLoadCallback callback, string url, MonoBehaviour root)
		{
			_postLoadCallbackEvent += callback;
			this._url = url;
			this._root = root;
		}

		public CustomWWW(PostLoadCallback callback, string url, MonoBehaviour root, byte[] postData) 
		{
			_postLoadCallbackEvent += callback;
			this._url = url;
			this._root = root;
			this._postData = postData;
		}

		public CustomWWW(PostLoadCallback callback, string url, MonoBehaviour root, WWWForm form)
		{
			_postLoadCallbackEvent += callback;
			this._url = url;
			this._root = root;
			this._form = form;
		}

		public CustomWWW(PostLoadCallback callback, string url, MonoBehaviour root, byte[] postData, Dictionary<string,string> headers) 
		{
			_postLoadCallbackEvent += callback;
			this._url = url;
			this._root = root;
			this._postData = postData;
			this._headers = headers;
		}

		public WWW WWW { get { return _www; } }

		public Status GetStatus()
		{
			return _status;
		}

		public bool Failed {
			get { return _status == Status.TimedOut || _status == Status.Error; }
		}

		public static string GetStreamingAssetsRelativePath(string pathRelativeToStreamingAssets)
		{
			return string.Format("{0}{1}/{2}", StreamingAssetsRelativePathPrefix, Application.streamingAssetsPath, pathRelativeToStreamingAssets);
		}

		public static string GetCacheRelativePath(string pathRelativeToCache)
		{
			return string.Format("{0}{1}/{2}", cacheFilePrefix, FileIO.GetCachePath(false), pathRelativeToCache);
		}

		public void AddPostLoadCallback(PostLoadCallback callback)
		{
			_postLoadCallbackEvent += callback;
		}

		/// <summary>
		/// Status is set before the coroutine runs so that Cancel, which acts only in the Loading
		/// state, also works before the first frame; the returned Coroutine can be yielded on to
		/// wait.
		/// </summary>
		public Coroutine TryLoad()
		{
			_status = Status.Loading;
			return _root.StartCoroutine(TryLoadCoroutine());
		}

		IEnumerator TryLoadCoroutine()
		{
			if (_status == Status.Cancelled)
			{
				// We have been asked to cancel before we get the chance to start..
				yield break;
			}
			
			_www = CreateWWW();

			var lastProgressUpdate = Time.time;
			float progress = 0f;
			// _status is tested first so that once Cancel has disposed and nulled _www, the loop
			// ends without touching it.
			while (_status != Status.Cancelled && !_www.isDone)
			{
				// Only a rise in progress restarts the clock: progress stuck at 0.4 for more than
				// 30 seconds ends as TimedOut.
				if (_www.progress > progress)
				{
					lastProgressUpdate = Time.time;
					progress = _www.progress;
				}
				else if (Time.time - lastProgressUpdate > MAX_TIME_OUT)
				{
					Debug.LogWarning("File Timed out! - " + _url);
					_status = Status.TimedOut;
					if (_postLoadCallbackEvent != null)
						_postLoadCallbackEvent(this);


					yield break;
				}

				yield return null;
			}
			
			if (_status != Status.Cancelled)
			{
				if (_www.error == null)
				{
					_status = Status.Completed;
				}
				else
				{
					Debug.LogError("Failed to load file: " + _url + ", error: " + _www.error);
					_status = Status.Error;
				}

				if (_postLoadCallbackEvent != null)
					_postLoadCallbackEvent(this);
			}
		}
		
		/// <summary>
		/// Has no effect in any other state, such as after completion or timeout; Dispose frees the
		/// WWW and clears the request data.
		/// </summary>
		public void Cancel()
		{
			if (_status == Status.Loading)
			{
				_status = Status.Cancelled;
				Dispose();
			}
		}
		
		WWW CreateWWW()
		{
			if (_www != null)
			{
				Debug.LogError("WWW instance already created!");
				return null;
			}
			
			// The form, when set, takes priority over post data and headers; no constructor sets
			// both.
			if (_form != null)
			{
				return new WWW(_url, _form);
			}
			else
			{
				return new WWW(_url, _postData, _headers);
			}
		}
		
		/// <summary>
		/// Unloads the asset bundle, with its loaded objects, only after a successful load, then
		/// releases the WWW; registered callbacks are kept.
		/// </summary>
		public void Dispose()
		{
			if (_www != null)
			{
				if (_status == Status.Completed && _www.assetBundle != null)
				{
					// Typically the bundle will be unloaded after it's assets are extracted, but in the case it isn't this is here
					_www.assetBundle.Unload(true);
				}
				
				_www.Dispose();
				_www = null;
			}
			
			_url = null;
			_postData = null;
			_form = null;
			_headers = null;
		}
	}
}
