// Stand-in for the Google Play Games plugin (GooglePlayGames: PlayGamesPlatform, PlayGamesLocalUser).
// Nobody is signed in: authentication answers false, unless a test's own call
// (PlayGamesStandIn.SignInForTest) has set a user to sign in.
using System;
using ServiceStandIns;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames
{
	public class PlayGamesPlatform
	{
		private static PlayGamesPlatform s_instance;

		public static PlayGamesPlatform Instance
		{
			get { return s_instance ?? (s_instance = new PlayGamesPlatform()); }
		}

		internal readonly PlayGamesLocalUser LocalUser = new PlayGamesLocalUser();

		public static PlayGamesPlatform Activate()
		{
			Social.localUser = Instance.LocalUser;
			return Instance;
		}

		public string GetUserDisplayName()
		{
			return LocalUser.authenticated ? PlayGamesStandIn.DisplayName : string.Empty;
		}

		public string GetUserId()
		{
			return LocalUser.authenticated ? PlayGamesStandIn.UserId : "0";
		}
	}

	public class PlayGamesLocalUser : ILocalUser
	{
		public bool authenticated { get; private set; }

		public void Authenticate(Action<bool> callback)
		{
			authenticated = PlayGamesStandIn.UserId != null;
			bool success = authenticated;
			NextFrame.Run(() => callback(success));
		}

		public void SignOut()
		{
			authenticated = false;
		}
	}

	/// <summary>Test-only hook: no code of the game calls this.</summary>
	public static class PlayGamesStandIn
	{
		internal static string UserId;
		internal static string DisplayName;

		/// <summary>Lets the next authentication succeed as this user.</summary>
		public static void SignInForTest(string userId, string displayName)
		{
			UserId = userId;
			DisplayName = displayName;
		}
	}
}
