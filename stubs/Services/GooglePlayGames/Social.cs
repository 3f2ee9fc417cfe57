// Stand-in for the Unity engine's social API (UnityEngine.Social, UnityEngine.SocialPlatforms:
// ILocalUser, IAchievement), as Achievements.cs uses it. The default user is not signed in and
// cannot sign in; the Google Play Games stand-in replaces it when activated. No achievements are
// loaded and progress reports answer false while nobody is signed in.
using System;
using ServiceStandIns;
using UnityEngine.SocialPlatforms;

namespace UnityEngine.SocialPlatforms
{
	public interface ILocalUser
	{
		bool authenticated { get; }
		void Authenticate(Action<bool> callback);
	}

	public interface IAchievement
	{
		string id { get; }
		double percentCompleted { get; }
	}
}

namespace UnityEngine
{
	public static class Social
	{
		private static ILocalUser s_localUser;

		public static ILocalUser localUser
		{
			get { return s_localUser ?? (s_localUser = new NoUser()); }
			internal set { s_localUser = value; }
		}

		public static void ShowAchievementsUI()
		{
		}

		public static void LoadAchievements(Action<IAchievement[]> callback)
		{
			NextFrame.Run(() => callback(new IAchievement[0]));
		}

		public static void ReportProgress(string achievementID, double progress, Action<bool> callback)
		{
			bool sent = localUser.authenticated;
			Debug.Log("Social.ReportProgress " + achievementID + " " + progress + " (" + (sent ? "signed in" : "not signed in") + ")");
			NextFrame.Run(() => callback(sent));
		}

		private class NoUser : ILocalUser
		{
			public bool authenticated { get { return false; } }

			public void Authenticate(Action<bool> callback)
			{
				NextFrame.Run(() => callback(false));
			}
		}
	}
}
