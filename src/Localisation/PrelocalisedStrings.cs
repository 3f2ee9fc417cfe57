/*
 * Downloads CMS game strings flagged as prelocalised and picks those matching the device language
 * or locale, for use before the full string table is loaded. Build fetches the languages with
 * custom character sets, then the locale segments minus those, then each segment's strings plus an
 * unfiltered default set. It returns null if any step fails. Segments are sorted by Order, and
 * GetString walks them so the last matching segment holding an id supplies its text, falling back
 * to the default segment. All fetches are synchronous WebRequest calls.
 */
using System;
using System.Collections.Generic;
using CMS;
using System.Net;
using System.IO;
using MiniJSON;

namespace Localisation
{
	public class PrelocalisedStrings
	{
		public enum RuleParameter
		{
			Lang,
			Locale
		}

		public class Rule
		{
			public List<string> Terms {get;set;}
			public RuleParameter Parameter {get;set;}

			/// <summary>
			/// Terms are lower-cased when parsed, so the current code is lower-cased too. Lang
			/// compares Locale.LanguageCode and Locale compares Locale.LocaleCMSCode, e.g.
			/// "zh-Hant-TW" is tested as "zh-hant".
			/// </summary>
			public bool CheckMatch()
			{
				switch(Parameter)
				{
				case RuleParameter.Lang:
					return Terms.Contains(Locale.LanguageCode.ToLower());
				case RuleParameter.Locale:
					return Terms.Contains(Locale.LocaleCMSCode.ToLower());
				}
				return false;
			}
		}

		public class Ruleset
		{
			public List<Rule> Rules {get;set;}

			/// <summary>
			/// Any one matching rule is enough; an empty rule list never matches.
			/// </summary>
			public bool CheckMatch()
			{
				foreach(Rule rule in Rules)
				{
					if(rule.CheckMatch())
					{
						return true;
					}
				}
				return false;
			}
		}

		public class Segment
		{
			public string Id {get;set;}
			public Dictionary<string, string> Strings {get;set;}
			public long Order {get;set;}
			public List<Ruleset> Rulesets {get;set;}

			/// <summary>
			/// Any matching ruleset selects the segment, so rules combine as OR at both levels.
			/// </summary>
			public bool CheckMatch()
			{
				foreach(Ruleset ruleset in Rulesets)
				{
					if(ruleset.CheckMatch())
					{
						return true;
					}
				}
				return false;
			}
		}

        public List<Segment> Segments { get; set; }
        public Segment DefaultSegment { get; set; }

        public string GetString(string id)
        {
            // Ids are stored lower-cased; the lookup lower-cases the requested id.
            string lowerId = id.ToLower();
            string string_value = null;
            if (Segments != null)
            {
                // Segments are in ascending Order and later matches overwrite earlier ones, so the
                // highest-ordered matching segment that defines the id wins.
                foreach (Segment segment in Segments)
                {
                    if (segment != null && segment.CheckMatch())
                    {
                        if (segment.Strings != null && segment.Strings.ContainsKey(lowerId))
                        {
                            string_value = segment.Strings[lowerId];
                        }
                    }
                }
            }

            // The default segment is consulted only when no matching segment defines the id; null
            // tells LocaliseDefault to use its own default.
            if (string_value == null)
            {
                if (DefaultSegment != null && DefaultSegment.Strings != null && DefaultSegment.Strings.ContainsKey(lowerId))
                {
                    return DefaultSegment.Strings[lowerId];
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return string_value;
            }
        }

		// This provides a prelocalised set of strings as if they were all in a single CMS segment
		//
		// Pass the content endpoint URL (ending in "/content") to download the prelocalised strings from
		public static PrelocalisedStrings Build(string contentEndpoint)
		{
			if(contentEndpoint.EndsWith("/content"))
			{
				// The segment list lives beside the content endpoint, e.g. "base/content" gives
				// "base", which is queried as "base/segments".
				string segmentEndpoint = contentEndpoint.Substring(0, contentEndpoint.Length - "/content".Length);
				List<string> excluded_segments = FetchExcludedSegments(contentEndpoint);
				if (excluded_segments == null)
				{
					return null;
				}

				PrelocalisedStrings result = new PrelocalisedStrings();

				if (!FetchSegmentList(segmentEndpoint, result, excluded_segments))
				{
					return null;
				}

				if(!FetchStrings(contentEndpoint, result))
				{
					return null;
				}

				// The default segment has no Id, so it fetches strings without a segment filter.
				// Any failure here returns null, as the other fetches do.
				result.DefaultSegment = new Segment();
				try
				{
					FetchStrings(contentEndpoint, result.DefaultSegment);
				}
				catch(Exception)
				{
					return null;
				}

				return result;
			}

			return null;
		}

		/// <summary>
		/// An exception from any single segment's fetch makes the whole call return false.
		/// </summary>
		private static bool FetchStrings(string contentEndpoint, PrelocalisedStrings preLocStrings)
		{
			//Fetch strings for all segments.
			try
			{
				foreach (Segment segment in preLocStrings.Segments)
				{
					FetchStrings (contentEndpoint, segment);
				}
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}

		//Get a list of language ids which represent a custom character set. 
		// Languages that have a non-default character set must be excluded since they will not have localised assets. 
		private static List<string> FetchExcludedSegments(string contentEndpoint)
		{
			try
			{
				List<string> excludedIds = new List<string>();
				// Reads the single locale_settings entry; any language with a non-empty
				// character_set has its id excluded. A missing key, wrong type or network error
				// gives null.
				string fetchUrl = contentEndpoint + "?groups=locale_settings";
				WebResponse response = WebRequest.Create(fetchUrl).GetResponse();
				Stream stream = response.GetResponseStream();
				using(StreamReader reader = new StreamReader(stream))
				{
					string strData = reader.ReadToEnd();
					var dict = Json.Deserialize(strData) as Dictionary<string, object>;
					List<object> localeSettingsList = (List<object>)dict["locale_settings"];
					if(localeSettingsList.Count != 1)
					{
						throw new Exception("Expected 1 member in group!: locale_settings");
					}

					Dictionary<string, object> localeSettings = (Dictionary<string, object>)localeSettingsList[0];
					List<object> languagesObject = (List<object>)localeSettings["languages"];
					foreach(var langObject in languagesObject)
					{
						var langEntry = (Dictionary<string, object>)langObject;
						string charSetName = (string)langEntry["character_set"];
						if(!string.IsNullOrEmpty(charSetName))
						{
							excludedIds.Add((string)langEntry["id"]);
						}
					}
				}
				return excludedIds;
			}
			catch(Exception)
			{
				return null;
			}
		}

		private static bool FetchSegmentList(string baseUrl, PrelocalisedStrings preLocStrings, List<string> excludedSegments)
		{
			try
			{
				string fetchSegmentListUrl = baseUrl + "/segments";
				WebResponse response = WebRequest.Create(fetchSegmentListUrl).GetResponse();
				Stream stream = response.GetResponseStream();
				using(StreamReader reader = new StreamReader(stream))
				{
					string strData = reader.ReadToEnd();
					var dict = Json.Deserialize(strData) as Dictionary<string, object>;
					
					preLocStrings.Segments = new List<Segment>();

					// Each top-level key is a segment id. Only entries with a boolean is_locale of
					// true become segments, and their key is lower-cased before the exclusion
					// check.
					foreach(var segmentEntry in dict)
					{
						Dictionary<string, object> segment = segmentEntry.Value as Dictionary<string, object>;

						bool isLocale = false;
						if (segment.ContainsKey("is_locale") && segment["is_locale"] is bool)
						{
							isLocale = (bool)segment["is_locale"];
						}

						if (isLocale)
						{
							string ruleKey = segmentEntry.Key.ToLower();

							if (excludedSegments.Contains(ruleKey))
							{
								continue;
							}
							Segment prelocSegment = new Segment();
							prelocSegment.Rulesets = new List<Ruleset>();
							prelocSegment.Id = ruleKey;
							prelocSegment.Order = (long)segment["order"];
							List<object> rulesets = (List<object>)segment["rulesets"];

							foreach(object next_ruleset in rulesets)
							{
								Dictionary<string, object> ruleset = (Dictionary<string, object>)next_ruleset;
								Ruleset rules = new Ruleset();
								rules.Rules = new List<Rule>();

								List<object> rulesList = (List<object>)ruleset["rules"];
								foreach(var ruleObj in rulesList)
								{
									Dictionary<string, object> rule = (Dictionary<string, object>)ruleObj;
									Rule next_rule = new Rule();
									next_rule.Terms = new List<string>();
									// Parsed ignoring case, so "lang" and "LOCALE" both work; any
									// other name throws and fails the whole list.
									next_rule.Parameter = (RuleParameter)Enum.Parse(typeof(RuleParameter), (string)rule["targetParameter"], true);
									
									List<object> terms = (List<object>)rule["value"];
									next_rule.Terms = terms.ConvertAll<string>(term => ((string)term).ToLower());
									rules.Rules.Add(next_rule);
								}
								prelocSegment.Rulesets.Add(rules);
							}
							preLocStrings.Segments.Add(prelocSegment);
						}
					}
					// Sorting by Order sets the precedence that GetString relies on.
					preLocStrings.Segments.Sort((Segment a, Segment b) => a.Order.CompareTo(b.Order));
				}
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		private static void FetchStrings(string contentEndpoint, Segment segment)
		{
			// A segment with an Id adds a segment filter; the default segment has none and gets
			// the unfiltered strings.
			string getStrUrl = contentEndpoint + "?groups=game_strings";
			if (segment.Id != null)
			{
				getStrUrl += "&segments=" + segment.Id;
			}
			
			WebResponse response = WebRequest.Create(getStrUrl).GetResponse();
			Stream stream = response.GetResponseStream();
			using(StreamReader reader = new StreamReader(stream))
			{
				string strData = reader.ReadToEnd();
				var dict = Json.Deserialize(strData) as Dictionary<string, object>;

				List<object> gameStrings = dict["game_strings"] as List<object>;
				segment.Strings = new Dictionary<string, string>();
				foreach(var strEntry in gameStrings)
				{
					Dictionary<string, object> strObj = strEntry as Dictionary<string, object>;
					// Only entries flagged prelocalised are kept. Keys are lower-cased to match
					// GetString, and a repeated id keeps the last text.
					if(strObj.ContainsKey("prelocalised") && strObj["prelocalised"] != null && (bool)strObj["prelocalised"])
					{
						string strId = strObj["id"] as string;
						segment.Strings[strId.ToLower()] = (string)strObj["text"];
					}
				}
			}
		}
	}
}
