namespace CMS
{
	/// <summary>
	/// Which identity a profile first name suits; Neutral names suit both.
	/// </summary>
	public enum Gender
	{
		Neutral,
		Witch,
		Wizard
	}
}
