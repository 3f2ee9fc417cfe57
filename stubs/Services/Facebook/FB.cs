// Stand-in for the Facebook SDK for Unity (Facebook.Unity: FB, FB.Mobile, AccessToken, the result
// interfaces and delegates). Init completes; nobody is logged in, so a login answers cancelled and
// Graph calls answer an error. Only a test's own call (FacebookStandIn.LogInForTest) logs a user in;
// Graph calls then answer from the results that test set in FacebookStandIn.GraphResults.
using System;
using System.Collections.Generic;
using ServiceStandIns;
using UnityEngine;

namespace Facebook.Unity
{
	public delegate void InitDelegate();
	public delegate void HideUnityDelegate(bool isUnityShown);
	public delegate void FacebookDelegate<T>(T result) where T : IResult;

	public enum HttpMethod
	{
		GET,
		POST,
		DELETE
	}

	public interface IResult
	{
		string Error { get; }
		IDictionary<string, object> ResultDictionary { get; }
		string RawResult { get; }
		bool Cancelled { get; }
	}

	public interface ILoginResult : IResult
	{
		AccessToken AccessToken { get; }
	}

	public interface IAccessTokenRefreshResult : IResult
	{
		AccessToken AccessToken { get; }
	}

	public interface IGraphResult : IResult
	{
		Texture2D Texture { get; }
	}

	public interface IAppInviteResult : IResult
	{
	}

	public class AccessToken
	{
		public static AccessToken CurrentAccessToken { get; internal set; }

		public string TokenString { get; private set; }
		public string UserId { get; private set; }

		public AccessToken(string tokenString, string userId)
		{
			TokenString = tokenString;
			UserId = userId;
		}
	}

	public static class FB
	{
		public static void Init(InitDelegate onInitComplete = null, HideUnityDelegate onHideUnity = null, string authResponse = null)
		{
			if (onInitComplete != null)
			{
				NextFrame.Run(() => onInitComplete());
			}
		}

		public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
		{
			LogIn(callback);
		}

		public static void LogInWithPublishPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
		{
			LogIn(callback);
		}

		public static void LogOut()
		{
			AccessToken.CurrentAccessToken = null;
		}

		public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null, IDictionary<string, string> formData = null)
		{
			string json;
			Result result = AccessToken.CurrentAccessToken != null && FacebookStandIn.GraphResults.TryGetValue(query, out json)
				? new Result { RawResult = json, ResultDictionary = MiniJSON.Json.Deserialize(json) as IDictionary<string, object> }
				: new Result { Error = "No Graph answer for " + query };
			Answer(callback, result);
		}

		// A login dialog is answered for the user: accepted only when a test has logged one in.
		private static void LogIn(FacebookDelegate<ILoginResult> callback)
		{
			AccessToken token = AccessToken.CurrentAccessToken;
			Answer(callback, token != null
				? new Result { AccessToken = token, RawResult = "{\"access_token\":\"" + token.TokenString + "\"}" }
				: new Result { Cancelled = true, RawResult = "{\"cancelled\":true}" });
		}

		private static void Answer<T>(FacebookDelegate<T> callback, T result) where T : IResult
		{
			if (callback != null)
			{
				NextFrame.Run(() => callback(result));
			}
		}

		public static class Mobile
		{
			public static void RefreshCurrentAccessToken(FacebookDelegate<IAccessTokenRefreshResult> callback = null)
			{
				AccessToken token = AccessToken.CurrentAccessToken;
				Answer(callback, token != null ? new Result { AccessToken = token } : new Result { Error = "No access token to refresh" });
			}

			public static void AppInvite(Uri appLinkUrl, Uri previewImageUrl = null, FacebookDelegate<IAppInviteResult> callback = null)
			{
				Answer(callback, new Result { Cancelled = true });
			}
		}

		private class Result : ILoginResult, IAccessTokenRefreshResult, IGraphResult, IAppInviteResult
		{
			public string Error { get; set; }
			public IDictionary<string, object> ResultDictionary { get; set; }
			public string RawResult { get; set; }
			public bool Cancelled { get; set; }
			public AccessToken AccessToken { get; set; }
			public Texture2D Texture { get; set; }
		}
	}

	/// <summary>Test-only hooks: no code of the game calls these.</summary>
	public static class FacebookStandIn
	{
		/// <summary>Graph answers by query path (e.g. "/me") as JSON text, given only while a user is logged in.</summary>
		public static readonly Dictionary<string, string> GraphResults = new Dictionary<string, string>();

		public static void LogInForTest(string userId, string token)
		{
			AccessToken.CurrentAccessToken = new AccessToken(token, userId);
		}
	}
}
