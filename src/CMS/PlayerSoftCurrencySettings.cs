using Rennelor.Tools;

namespace CMS
{
	[CMSKey("player_soft_currency_settings")]
	public class PlayerSoftCurrencySettings : CMSDataGroup
	{
		[CMSField("gain_per_act")]
		public int GainPerAct { get; private set; }

		[CMSField("gain_per_task")]
		public int GainPerTask { get; private set; }

		/// <summary>
		/// A hidden object score is divided by this to give soft currency.
		/// </summary>
		[CMSField("hidden_object_score_reward_divisor")]
		public int HiddenObjectScoreRewardDivisor { get; private set; }
	}
}
