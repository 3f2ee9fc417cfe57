using Rennelor.Tools;

namespace CMS
{
	public enum Charset
	{
		Default,
		CHS,
		CHT,
		JPN,
		RUS
	}

	/// <summary>
	/// Language is the id of the language the content was served in; Languages lists every
	/// language the player can choose.
	/// </summary>
	[CMSKey("locale_settings")]
	public class LocaleSettings : CMSDataGroup
	{
		[CMSField("language")]
		public string Language { get; private set; }

		[CMSField("languages")]
		public Language[] Languages { get; private set; }
	}

	/// <summary>
	/// LanguageId and LocaleId are space-separated lists of the device codes that pick this
	/// language. A language with a character set other than Default needs its font bundle.
	/// </summary>
	public class Language : CMSDataGroup
	{
		[CMSField("character_set")]
		public Charset CharacterSet { get; private set; }

		[CMSField("language_id")]
		public string LanguageId { get; private set; }

		[CMSField("locale_id")]
		public string LocaleId { get; private set; }

		[CMSField("culture_id")]
		public string CultureId { get; private set; }
	}
}
