/*
 * Holds the time attack bonus mode tuning from the CMS. This covers time limits by stars earned,
 * point values, the warning threshold, per-item timing and the object cap, plus a helper that
 * reads the time limit for a star count.
 */
using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using CMS;

namespace CMS
{
	[CMSKey("bonus_mode_time_attack_settings")]
	public class BonusModeTimeAttackSettings : CMSDataGroup
	{
		/// <summary>
		/// Time per number of stars earned, [0] first star rating (0 stars) ... [3] fourth star rating (3 stars)
		/// </summary>
		/// <value>The time per star.</value>
		[CMSField("time_per_seal")]
		public int[] TimePerStar { get; private set; }
		
		[CMSField("base_time_attack_item_points")]
		public int BaseTimeAttackItemPoints {get; private set; }

		[CMSField("base_time_attack_points_per_seconds_left")]
		public int BaseTimeAttackPointsPerSecondsLeft {get; private set; }

		[CMSField("base_points_hints_bonus")]
		public int BasePointsHintsBonus {get; private set; }

		[CMSField("time_from_which_warning_appears")]
		public int TimeFromWhichWarningAppears {get; private set; }

		[CMSField("item_time_per_success")]
		public float[] ItemTimePerSuccess {get; private set; }

		[CMSField("time_per_item_time")]
		public float TimePerItemTime {get; private set; }
		
		[CMSField("min_time_per_item_set")]
		public float MinTimePerItemSet {get; private set; }

		[CMSField("max_num_of_objects")]
		public int MaxNumOfObjects {get; private set; }
	}

	public class BonusModeTimeAttackSettingsUtils
	{
		/// <summary>
		/// Indexes the array directly by star count, so starsEarned must run from 0 to Length-1.
		/// For example, with four entries, starsEarned 3 returns the last entry. A value of 4
		/// throws IndexOutOfRangeException, and a null array throws NullReferenceException.
		/// </summary>
		public static int GetTimeLimitFromStarsEarned(int[] timePerStar, int starsEarned)
		{
			return timePerStar[starsEarned];
		}
	}


}
