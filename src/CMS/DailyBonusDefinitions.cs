/*
 * Daily bonus configuration read from the CMS: a list of reward settings, each pairing a reward
 * type and size with an amount, and the tutorial that unlocks the daily bonus.
 */
using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using Unicorn;

namespace CMS
{
	[CMSKey("daily_bonus_settings")]
	public class DailyBonusSettings : CMSDataGroup
	{
		/// <summary>
		/// Defaults to null when "items" is absent, so readers must allow for no array.
		/// </summary>
		[CMSDefault(null)]
		[CMSField("items")]
		public RewardSetting[] RewardsSettingArray;

		/// <summary>
		/// Gets the tutorial that unlocks access to daily bonus.
		/// </summary>
		/// <value>The tutorial id.</value>
		[CMSReference]
		[CMSField("unlock_on_tutorial")]
		public Tutorial Tutorial { get; private set; }
	}

	public class RewardSetting : CMSDataCollection
	{
		public enum RewardType 
		{
			Soft, 
			Hard, 
			Energy, 
		}

		public enum RewardSize 
		{
			Small, 
			Medium, 
			Large,
		}

		[CMSField("type")]
		public RewardType Reward;
		
		[CMSField("size")]
		public RewardSize Size;
		
		[CMSField("amount")]
		public int Amount;
		
	}
}
