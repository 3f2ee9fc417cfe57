/*
 * Holds spot-the-difference tuning arrays, plus two static helpers that index into them by star
 * count and by multiplier level.
 */
namespace CMS
{
	[Rennelor.Tools.CMSKey("spot_the_difference_settings")]
	public class SpotTheDifferenceSettings : Rennelor.Tools.CMSDataGroup 
	{
		[Rennelor.Tools.CMSField("number_of_differences")]
		public int[] NumberOfDifferences { get; private set; }
		
		[Rennelor.Tools.CMSField("multiplier_times")]
		public float[] MultiplierTimes { get; private set; }		

		[Rennelor.Tools.CMSField("time_bonus")]
		public TimeBonus[] TimeBonusLevels { get; private set; }
	}
	
	public class SpotTheDifferenceSettingsUtils
	{
		/// <summary>
		/// The float star count is truncated, so 2.7 stars reads NumberOfDifferences[2].
		/// </summary>
		public static int GetNumberOfDifferences(SpotTheDifferenceSettings settings, float numStars)
		{
			return settings.NumberOfDifferences[(int)numStars];
		}

		/// <summary>
		/// Levels start at 1: level 1 reads MultiplierTimes[0], and level 0 falls outside the
		/// array.
		/// </summary>
		public static float GetMultiplierCooldown(SpotTheDifferenceSettings settings, int level)
		{
			return settings.MultiplierTimes[level - 1];
		}
	}
}
