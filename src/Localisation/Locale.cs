/*
 * Resolves the locale, language and culture codes used for localisation. Each prefers a
 * PlayerPrefs override ("Locale", "Language", "Culture"), otherwise asks the Android default
 * java.util.Locale, and falls back to hard-coded English codes when that call throws. CultureCode
 * falls back to LocaleCode, which falls back to DeviceLocaleCode, so one stored override flows
 * into the others. Setters store the value or, given null, remove the stored key.
 */
using UnityEngine;
using System;
using System.Globalization;

namespace Localisation
{
	public static class Locale
	{
		public const string kDefaultLocale = "en-GB";
		public const string kDefaultLanguage = "en";
		public static string kDebugLanguage = "debug";

		public static string LanguageExtendedCode
		{
			get
			{
				return LanguageCode;
			}
		}

		public static string LocaleCMSCode
		{
			get
			{
				string locale = LocaleCode;
				// Any code containing "hant" in these three casings collapses to "zh-HANT", e.g.
				// "zh-Hant-TW" becomes "zh-HANT"; other codes pass through unchanged.
				if (locale.Contains("hant") || locale.Contains("Hant") || locale.Contains("HANT"))
				{
					return "zh-HANT";
				}



				return locale;
			}
		}

		public static string LocaleCode
		{
			get
			{
				if (PlayerPrefs.HasKey("Locale"))
				{
					return PlayerPrefs.GetString("Locale");
				}

				return DeviceLocaleCode;
			}
			set
			{
				if (value == null && PlayerPrefs.HasKey("Locale"))
				{
					PlayerPrefs.DeleteKey("Locale");
				}
				else
				{
					PlayerPrefs.SetString("Locale", value);
				}
			}
		}

		public static string DeviceLocaleCode
		{
			get
			{
				try
				{
					AndroidJavaClass javaLocaleClass = new AndroidJavaClass("java.util.Locale");
					AndroidJavaObject localeObject = javaLocaleClass.CallStatic<AndroidJavaObject>("getDefault");
					string locale_string = localeObject.Call<string>("toString");
					// Java renders locales with underscores, so "en_GB" becomes "en-GB", the same
					// form as kDefaultLocale.
					return locale_string.Replace('_', '-');
				}
				catch (Exception e)
				{
					Debug.Log("Exception on GetLocale " + e.Message);
					return kDefaultLocale;
				}
			}
		}

		public static string LanguageCode
		{
			get
			{
				if (PlayerPrefs.HasKey("Language"))
				{
					return PlayerPrefs.GetString("Language");
				}

				try
				{
					AndroidJavaClass javaLocaleClass = new AndroidJavaClass("java.util.Locale");
					AndroidJavaObject localeObject = javaLocaleClass.CallStatic<AndroidJavaObject>("getDefault");
					return localeObject.Call<string>("getLanguage");
				}
				catch (Exception e)
				{
					Debug.Log("Exception on GetLanguage " + e.Message);
					return kDefaultLanguage;
				}
			}
			set
			{
				if (value == null && PlayerPrefs.HasKey("Language"))
				{
					PlayerPrefs.DeleteKey("Language");
				}
				else
				{
					PlayerPrefs.SetString("Language", value);
				}
			}
		}

		public static string CultureCode
		{
			get
			{
				if (PlayerPrefs.HasKey("Culture"))
				{
					return PlayerPrefs.GetString("Culture");
				}

				return LocaleCode;
			}
			set
			{
				if (value == null && PlayerPrefs.HasKey("Culture"))
				{
					PlayerPrefs.DeleteKey("Culture");
				}
				else
				{
					PlayerPrefs.SetString("Culture", value);
				}
			}
		}

		public static CultureInfo Culture
		{
			get
			{
				try {
					CultureInfo info = new CultureInfo(CultureCode);
					// Neutral cultures such as "en" carry no regional formatting, so they fall
					// through to the invariant culture, as do codes that CultureInfo rejects.
					if (!info.IsNeutralCulture) return info;
				} catch (Exception e) {
					Debug.LogWarning(string.Format("Locale Exception: {0}", e));
				}
				return CultureInfo.InvariantCulture;
			}
		}
	}
}
