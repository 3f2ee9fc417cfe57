/*
 * Looks up localised game strings and swaps TextMeshPro fonts and materials for languages that
 * need a non-default character set. InitWithLoad picks a language from Locale's codes and
 * downloads that charset's font bundle when it is neither cached nor already requested. It then
 * calls Init, which stores the string table, records the charset and starts LoadFontAssets. Until
 * Init has run, lookups fall back to prelocalised strings fetched lazily. ReassignMeshMaterial
 * maps each text's original material name to one of the loaded charset materials, so it has an
 * effect only after the asynchronous load has filled _materials.
 */
using System;
using System.Collections.Generic;
using Rennelor;
using UnityEngine;
using UnityEngine.Rendering;
using TMPro;

using CMS;

namespace Localisation
{
	public class Localiser
	{
		public static Charset _charset;
		private static Dictionary<string, GameString> _localisedStrings = null;
		private static TMP_FontAsset _font;
		private static Material[] _materials;
		private static PrelocalisedStrings _prelocalisedStrings;

		private static string[] _symbolCopyright = { 
				"©",  "<cspace=-2.76em><size=100%>○</size></cspace><voffset=0.08em><size=80%>C</size></voffset> ", //Latin
				"©",  "<cspace=-2.33em><voffset=-0.17em><size=150%>○</size></voffset></cspace><voffset=0.08em><size=80%>C</size></voffset> ", //Greek
				"©",  "<cspace=-2.15em><size=100%>O</size></cspace><voffset=0.18em><size=80%>c</size></voffset> ", //Cyrillic
		};
		
		/// <summary>
		/// Values double as indices into _materials and _materialsPerCharset, so all three must
		/// keep the same order.
		/// </summary>
		private enum FontMaterial
		{
			Regular = 0,
			Metal = 1,
			MetalBevel = 2,
			LightOutline = 3,
			DarkOutline = 4,
			Glow = 5,
		}
		/// <summary>
		/// Keys are names of the default-font materials; each maps to the slot whose charset
		/// material replaces it.
		/// </summary>
		private static Dictionary<string, FontMaterial> _materialMappingSources = new Dictionary<string, FontMaterial>
		{
			{"AmerTypewriter SDF Material", FontMaterial.Regular},
			{"AmerTypewriterITCbyBT-Medium SDF Material", FontMaterial.Regular},
			{"AmerTypewriterITCbyBT-Medium IDENTIFIER OUTLINE", FontMaterial.LightOutline},
			{"FontasticBeastTT-Glow", FontMaterial.Glow},
			{"FontasticBeastTT-Metal Countdown SDF", FontMaterial.Metal},
			{"FontasticBeastTT-Metal Dissolve SDF", FontMaterial.Metal},
			{"FontasticBeastTT-Metal SDF", FontMaterial.Metal},
			{"FontasticBeastTT-Metal Small", FontMaterial.Metal},
			{"FontasticBeastTT-Regular SDF Material", FontMaterial.Regular},
			{"FontasticBeastTT-Regular SDF Map Outline", FontMaterial.DarkOutline},
			{"FontasticBeastTT-Regular SDF Map Outline Inactive", FontMaterial.LightOutline},
			{"Magorian SDF", FontMaterial.Regular},
			{"Magorian Metal No Lighting SDF", FontMaterial.Metal},
			{"Magorian Metal SDF", FontMaterial.Metal},
			{"Magorian SDF Material", FontMaterial.Regular},
			{"Magorian SDF Map Outline", FontMaterial.LightOutline},
			{"Rockwell-Condensed SDF Material", FontMaterial.Regular},
			{"RockwellCondensed SDF Material", FontMaterial.Regular},
			{"Rockwell-Condensed SDF GOLD", FontMaterial.Regular}
		};

		/// <summary>
		/// Name suffixes that identify each charset material inside the font bundle; slot 0 is null
		/// because the regular material comes from the font asset itself.
		/// </summary>
		private static string[] _materialsPerCharset = 
		{
			null, //default
			"Metal",
			"Metal Bevel",
			"Light Outline",
			"Dark Outline",
            "Glow",
		};

		public static string GetCopyrightSymbol()
		{
			return _symbolCopyright[(int)_charset];
		}

		/// <summary>
		/// False while LoadFontAssets waits for its bundle; true once the callback has filled
		/// _materials, or at once when the default charset needs nothing loaded.
		/// </summary>
		public static bool MaterialsLoaded;
		/// <summary>
		/// Bundle ids already requested through InitWithLoad, which later calls treat as cached.
		/// </summary>
		private static HashSet<string> _hashBundleIds;

		private static void LoadFontAssets(Charset charset)
		{
			MaterialsLoaded = false;

            string charsetName = charset.ToString();
            
            // Font bundles are keyed by the lower-cased charset enum name, e.g. Charset.JPN reads
            // the "jpn" entry.
            LocaleFont font = MonoBehaviourSingleton<MainController>.Instance.CMSData.LocaleFontData[charsetName.ToLower()];


			Dictionary<string, int> assetBundlesNameToVersionMap = new Dictionary<string, int>();
			assetBundlesNameToVersionMap[font.GetAssetBundleUri()] = font.GetAssetBundleCacheVersion(); 

			// The array is allocated before the load starts, so ReassignMeshMaterial can see it
			// with empty slots until the callback runs.
			_materials = new Material[_materialsPerCharset.Length];

		    Action<Dictionary<string, AssetBundle>> callback = (Dictionary<string, AssetBundle> assetBundles) =>
		    {
		        foreach (KeyValuePair<string, AssetBundle> pair in assetBundles)
		        {
		            UnityEngine.Object [] objects = pair.Value.LoadAllAssets();
		            foreach (var obj in objects)
		            {
		                if (obj is TMP_FontAsset)
		                {
		                    _font = (TMP_FontAsset)obj;
		                    // The font asset's own material fills the Regular slot.
		                    _materials[0] = ((TMP_FontAsset)obj).material;
		                }

		                for (int i = 1; i < _materialsPerCharset.Length; i++)
		                {
		                    // A material whose name ends with a suffix, e.g. "... Dark Outline",
		                    // fills that suffix's slot; a later match overwrites an earlier one.
		                    if (obj.name.EndsWith(_materialsPerCharset[i]))
		                    {
		                        _materials[i] = obj as Material;
		                    }
		                }
		            }
		        }
		        MaterialsLoaded = true;
		    };
		    AssetBundleManager.LoadGroupFromCacheOrDownload(assetBundlesNameToVersionMap,
		        callback, true, true);
		}

        /// <summary>
        /// Fills the list with at most one bundle: the font bundle of the language chosen from the
        /// current codes. It leaves the list empty for the default charset. InitWithLoad passes
        /// this method to FontAssetDownload as its bundle source.
        /// </summary>
        public static void GetListFontAssets(List<AssetBundleDefinition> bundles)
        {
            Language language = GetLanguageForLocale(Locale.LanguageCode, Locale.LocaleCode);
            bundles.Clear();
            if (language.CharacterSet != Charset.Default)
            {
                bundles.Add(MonoBehaviourSingleton<MainController>.Instance.CMSData.LocaleFontData[language.CharacterSet.ToString().ToLower()]);
            }
        }

        public static void InitWithLoad(GameObject surrogate, Action<bool> callback, bool showCancelButton = true)
        {
            if (_hashBundleIds == null)
            {
                _hashBundleIds = new HashSet<string>();
            }

            Language language = GetLanguageForLocale(Locale.LanguageCode, Locale.LocaleCode);

            AssetBundleDefinition listedBundle = null;
            bool bundleCached = true;

            if (language.CharacterSet != Charset.Default)
            {
                listedBundle = MonoBehaviourSingleton<MainController>.Instance.CMSData.LocaleFontData[language.CharacterSet.ToString().ToLower()];
                bundleCached = listedBundle.IsBundleCached();

                // A bundle requested earlier in this session counts as cached even if the cache
                // check says otherwise, so the download step is not repeated.
                if (_hashBundleIds.Contains(listedBundle.Id))
                {
                    bundleCached = true;
                }
            }

            // A download is needed when the chosen language differs from the one in LocaleSettings
            // or its font bundle is not available. The first callback re-runs Init and reports
            // true; the second reports false without running Init.
            if (GetCurrentLanguage() != language || !bundleCached)
            {
                if (_hashBundleIds != null && listedBundle != null)
                {
                    // Recorded before the download starts, so repeated calls skip it.
                    _hashBundleIds.Add(listedBundle.Id);  
                }

                surrogate.AddComponent<FontAssetDownload>().Init(GetListFontAssets, () =>
                {
                        Debug.Log("Done loading language");
                        Init(MonoBehaviourSingleton<MainController>.Instance.CMSData.GameStringData, MonoBehaviourSingleton<MainController>.Instance.CMSData.LocaleSettings);
                        if (callback != null)
                        {
                                callback(true);
                        }

                    },
                    () =>
                    {
                        Debug.Log("Done loading language");
                        if (callback != null)
                        {
                            callback(false);
                        }
                        
                    }, 
                    showCancelButton);


            }
            else
            {
                // Nothing to fetch, so Init runs at once and the callback fires synchronously.
                Init(MonoBehaviourSingleton<MainController>.Instance.CMSData.GameStringData, MonoBehaviourSingleton<MainController>.Instance.CMSData.LocaleSettings);

                if (callback != null)
                {
                    callback(true);
                }
            }
        }


	    public static Language GetCurrentLanguage()
	    {
            // Matches LocaleSettings.Language against each language's Id; the first language
            // serves as the fallback, which needs at least one entry.
            LocaleSettings localeSettings = MonoBehaviourSingleton<MainController>.Instance.CMSData.LocaleSettings;
            for (int i = 0; i < localeSettings.Languages.Length; ++i)
            {
                if (localeSettings.Languages[i].Id == localeSettings.Language)
                {
                    return localeSettings.Languages[i];
                }
            }

	        Debug.LogError("Could not find language data for id " + localeSettings.Language + " - defaulting to english");
	        return localeSettings.Languages[0];
	    }

		/// <summary>
		/// Works in two passes: locale ids first across every language, then language ids, then the
		/// first language. Each field is a space-separated list compared exactly, so "zh-TW"
		/// matches a LocaleId of "zh-HK zh-TW" in pass one before any language-id match.
		/// </summary>
		public static Language GetLanguageForLocale(string languageId, string localeId)
		{
			LocaleSettings localeSettings = MonoBehaviourSingleton<MainController>.Instance.CMSData.LocaleSettings;
			for(int i =0; i<localeSettings.Languages.Length; i++)
			{
				if(localeSettings.Languages[i].LocaleId != null && Array.IndexOf(localeSettings.Languages[i].LocaleId.Split(' '), localeId) != -1)
				{
					return localeSettings.Languages[i];
				}
			}

			for(int i =0; i<localeSettings.Languages.Length; i++)
			{
				if(localeSettings.Languages[i].LanguageId != null && Array.IndexOf(localeSettings.Languages[i].LanguageId.Split(' '), languageId) != -1)
				{
					return localeSettings.Languages[i];
				}
			}

			return localeSettings.Languages[0];
		}

		public static void Init(Dictionary<string, GameString> localisedStrings, LocaleSettings localeSettings)
		{
			_localisedStrings = localisedStrings;
			// Dropping the prelocalised table means LocaliseDefault uses only the new string table
			// from here on.
			_prelocalisedStrings = null;

			_charset = Charset.Default;
			try
			{
				foreach(Language language in localeSettings.Languages)
				{
					if(language.Id == localeSettings.Language)
					{
						// The last language whose Id matches wins; with no match the charset stays
						// Default.
						_charset = language.CharacterSet;
					}
				}
			}
			catch(ArgumentException)
			{
			}

			// The cheat forces the Japanese charset regardless of language, so font swapping can
			// be exercised with any strings.
			if(MonoBehaviourSingleton<Cheats>.Instance.FakeLocalisation)
			{
				_charset = Charset.JPN;
			}
			
			if(_charset != Charset.Default)
			{
				LoadFontAssets(_charset);
			}
			else
			{
				// Clearing _materials makes ReassignMeshMaterial stop after its auto-size step,
				// leaving authored fonts alone.
				MaterialsLoaded = true;
				_font = null;
				_materials = null;
			}
		}

		public static void LoadPrelocalisedStrings()
		{
			if(_prelocalisedStrings == null)
			{
				_prelocalisedStrings = CMSLoadingUtils.LoadPrelocalisedStrings();
			}
		}

		public static string LocaliseDefault(string stringId, string defaultString)
		{
			// Before Init there is no string table, so the id is looked up in the prelocalised
			// strings, which are loaded on first use. If that load or lookup gives null, the
			// caller's default is returned.
			if (_localisedStrings == null)
			{
				LoadPrelocalisedStrings();

				string localised = null;
				if (_prelocalisedStrings != null)
				{
					localised = _prelocalisedStrings.GetString(stringId);
				}

				if (localised == null)
				{
					return defaultString;
				}

				return localised;
			}

			GameString result;

			if (_localisedStrings.TryGetValue(stringId, out result) && result != null)
			{
				return result.Text;
			}
			else
			{ 
				// After Init, a missing or null entry is logged and the default is returned.
				Debug.LogError("Can't find string: " + stringId);
			}

			return defaultString;
		}

		public static string Localise(string stringId)
		{
			return LocaliseDefault(stringId, stringId);
		}

		public static void ReassignMeshMaterial(TextMeshPro text)
		{
			if(text == null)
			{
				return;
			}
			// Non-English text gets auto-sizing that can shrink to a quarter of its authored size
			// so longer translations fit, e.g. 40 gives max 40 and min 10. Text that already
			// auto-sizes keeps its own limits.
			if(MonoBehaviourSingleton<MainController>.Instance.CMSData != null && MonoBehaviourSingleton<MainController>.Instance.CMSData.LocaleSettings.Language != "en" && !text.enableAutoSizing)
			{
				float origFontSize = text.fontSize;
				text.enableAutoSizing = true;
				text.fontSizeMax = origFontSize;
				text.fontSizeMin = origFontSize/4f;
			}
			if(_materials == null)
			{
				return;
			}

			string materialName = text.fontMaterial.name;
			// Unity names per-renderer material copies with a " (Instance)" suffix; those 11
			// characters are stripped to find the source name.
			if(!_materialMappingSources.ContainsKey(materialName) && materialName.EndsWith(" (Instance)"))
			{
				materialName = materialName.Substring(0, materialName.Length-11);//remove " (Instance)" from name........
			}
			if(_materialMappingSources.ContainsKey(materialName))
			{
				// Spacing is clamped to at least -5 for lines and 0 for characters before the font
				// changes.
				if(text.lineSpacing<-5)
				{
					text.lineSpacing = -5;
				}
				if(text.characterSpacing<0)
				{
					text.characterSpacing = 0;
				}
				text.font = _font;
				if(_materials[(int)_materialMappingSources[materialName]] != null)
				{
					text.fontSharedMaterial = _materials[(int)_materialMappingSources[materialName]];
					// The charset material gets the new font's atlas texture and a LessEqual depth
					// test.
					text.fontSharedMaterial.mainTexture = _font.material.mainTexture;
					text.fontSharedMaterial.SetFloat("_ZTestMode", (float)CompareFunction.LessEqual);
				}
			}
		}

		public static void LocaliseMesh(TextMeshPro text, string stringId)
		{
			ReassignMeshMaterial(text);
			text.text = Localise(stringId);
		}

		public static string Localise(string stringId, params string[] args)
		{
			string result = Localise(stringId);
			// An unchanged result means the id was not found or its text equals the id, so
			// formatting is skipped. The debug language also skips formatting and returns the
			// template as is.
			if(result == stringId)
				return result;
			
			if(Locale.LanguageCode == Locale.kDebugLanguage)
				return result;

			return string.Format(result, args);
		}

		// Assumes that any quantity other than 1 should use plural
		// If we need more rules just decouple the code
		public static string LocaliseQuantity(string singularStringId, string pluralStringId, int quantity)
		{
			return quantity == 1
				? Localise(singularStringId, new string[] { quantity.ToString() })
				: Localise(pluralStringId, new string[] { quantity.ToString() });
		}

		/// <summary>
		/// Counts the characters of the text, repeats included, that have no glyph in the mesh's
		/// current font; an empty string gives 0.
		/// </summary>
		public static int InvalidStringCharacters(TextMeshPro textMesh, string text)
		{
			int count = 0;
			for (int i = 0; i < text.Length; i++)
			{
				TMP_Glyph glyph;
				textMesh.font.characterDictionary.TryGetValue((int)text[i], out glyph);
				if (glyph == null)
				{
					count++;
				}
			}
			return count;
		}
	}


}
