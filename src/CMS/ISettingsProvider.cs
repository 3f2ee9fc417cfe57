/*
 * Read-only access to the game's content settings, one property per settings group, plus lookups
 * that turn a name id into a profile first name, a last name or a first name's gender.
 */
namespace CMS
{
	/// <summary>
	/// The content settings the user and the server client read.
	/// </summary>
	public interface ISettingsProvider
	{
		AnalysisSettings AnalysisSettings { get; }
		AnalyticsSettings AnalyticsSettings { get; }
		DailyBonusSettings DailyBonusSettings { get; }
		EnergySettings EnergySettings { get; }
		MonthlyBonusSettings MonthlyBonusSettings { get; }
		NetworkSettings NetworkSettings { get; }
		PlayerSoftCurrencySettings PlayerSoftCurrencySettings { get; }
		PlayerXpSettings PlayerXpSettings { get; }
		PotionData PotionData { get; }
		UserInitialSettings UserInitialSettings { get; }

		string GetProfileFirstName(string id);
		string GetProfileLastName(string id);
		Gender GetProfileFirstNameGender(string id);
	}
}
