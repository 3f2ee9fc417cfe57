using System.Collections.Generic;

using Rennelor.Tools;
using UnityEngine;

namespace CMS
{
	public class AchievementsData : Dictionary<string, AchievementsDefinitions>
	{
	
	}
	
	[CMSKey("achievements")]
	public class AchievementsDefinitions : CMSDataGroup
	{
		public enum AchievementType
		{
			ID_First,
			ID_Second,
			ID_Fifth,
			ID_Eighth,
			ID_Tenth
		}

		#region Properties

		[CMSField("ach_type")]
		public AchievementsDefinitions.AchievementType Achievement;

		[CMSField("num_beasts_to_id")]
		public int NumBeastsToID;

		[CMSField("itunes_achievement_id")]
		public string ItunesID;

		[CMSField("sandbox_itunes_achievement_id")]
		public string SandboxItunesID;

		[CMSField("android_achievement_id")]
		public string AndroidID;

		[CMSField("sandbox_android_achievement_id")]
		public string SandboxAndroidID;

		#endregion

		#region Methods

		public string GetCurrentID()
		{
			#if UNITY_IOS
			return Rennelor.Config.SandboxAchievements ? SandboxItunesID : ItunesID;
			#elif UNITY_ANDROID

			return Rennelor.Config.SandboxAchievements ? SandboxAndroidID : AndroidID;

			#endif	// UNITY_ANDROID
			return "";
		}

		#endregion
	}
}
