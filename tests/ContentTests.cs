/*
 * Tests that load the bundled content and check it: LoadBundledData hosts GamefuelCMS.LoadData on
 * a new component, runs the engine until the callback has fired, and returns the JSON data as a
 * dictionary that each test builds CMSData from, in some tests after editing or removing rows. One
 * test walks every table and settings object by reflection; another scans the game's source files
 * with regular expressions for looked-up string ids and placeholder counts. Each test instance
 * gets its own process directory from TestGame, ended in Dispose, and the Engine collection keeps
 * these tests from running in parallel with others in it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CMS;
using Rennelor.Tools;
using Rennelor.Tools.Gamefuel;
using UnityEngine;
using Xunit;

// The bundled game content (StreamingAssets) as the start loads it: GamefuelCMS reads it, the
// parse of MainController.ParseCmsCoroutine turns it into CMSData, and config and bundle paths
// decide where its asset bundles come from.
[Collection("Engine")]
public class ContentTests : IDisposable
{
	/// <summary>
	/// An empty component whose only use is as the host object passed to LoadData.
	/// </summary>
	public class CoroutineRoot : MonoBehaviour {}

	/// <summary>
	/// xUnit builds a new instance per test, so each test starts its own process directory here.
	/// </summary>
	private readonly string _dir = TestGame.NewProcess();

	public void Dispose()
	{
		TestGame.EndProcess(_dir);
	}

	private static Dictionary<string, object> LoadBundledData()
	{
		var root = new GameObject("CmsRoot").AddComponent<CoroutineRoot>();
		GamefuelCMS.LoadDataResult? result = null;
		// The callback sets result; until then it stays null, which is what RunUntil waits on. The
		// data must be a JSON object at the top level, or the cast below yields null.
		GamefuelCMS.LoadData(GamefuelCMS.Source.LocalBundled, null, Application.version, root, r => result = r);
		TestGame.RunUntil(() => result != null);
		Assert.Equal(GamefuelCMS.Result.Success, result.Value.result);
		Assert.NotNull(result.Value.version.contentVersion);
		return MiniJSON.Json.Deserialize(result.Value.data) as Dictionary<string, object>;
	}

	// A reference array keeps a default entry for each id it could not resolve.
	private static void AssertReferencesResolved(object obj, string path, HashSet<object> seen)
	{
		// seen stops cycles and repeat visits: an object already added is not walked again.
		if (obj == null || !seen.Add(obj))
			return;
		// Only public fields and properties are seen, and of those only ones marked CMSField.
		foreach (MemberInfo member in obj.GetType().GetMembers().Where(m => m is FieldInfo || m is PropertyInfo))
		{
			if (member.GetCustomAttribute<CMSField>() == null)
				continue;
			object value = member is FieldInfo ? ((FieldInfo)member).GetValue(obj) : ((PropertyInfo)member).GetValue(obj);
			bool isReference = member.GetCustomAttribute<CMSReference>() != null;
			// Only arrays of reference types are checked, since a default value-type entry cannot
			// be told apart. Elements of a CMSReference array point at rows checked from their own
			// table, so only owned elements are walked further.
			if (value is Array array && !array.GetType().GetElementType().IsValueType)
			{
				for (int i = 0; i < array.Length; i++)
				{
					Assert.True(array.GetValue(i) != null, path + "." + member.Name + "[" + i + "] is unresolved");
					if (!isReference)
						AssertReferencesResolved(array.GetValue(i), path + "." + member.Name + "[" + i + "]", seen);
				}
			}
			else if (!isReference && value is CMSDataCollection)
			{
				// A nested collection is walked only when the member owns it rather than
				// referencing it.
				AssertReferencesResolved(value, path + "." + member.Name, seen);
			}
		}
	}

	[Fact]
	public void BundledContent_LoadsIntoCmsDataWithEveryTableSettingAndReferenceFilled()
	{
		var cms = new CMSData(LoadBundledData(), true);

		// Every public field of CMSData is cast to IDictionary, so each must be an id-keyed table;
		// each needs at least one row, and each row gets its own seen set.
		foreach (FieldInfo table in typeof(CMSData).GetFields())
		{
			var rows = (IDictionary)table.GetValue(cms);
			Assert.True(rows != null && rows.Count > 0, table.Name + " is empty");
			foreach (DictionaryEntry row in rows)
				AssertReferencesResolved(row.Value, table.Name + "[" + row.Key + "]", new HashSet<object>());
		}
		// Settings are found by the property name suffix, not by type.
		foreach (PropertyInfo settings in typeof(CMSData).GetProperties().Where(p => p.Name.EndsWith("Settings")))
		{
			Assert.True(settings.GetValue(cms) != null, settings.Name + " has no settings row");
			AssertReferencesResolved(settings.GetValue(cms), settings.Name, new HashSet<object>());
		}

		// The tutorial case holds every kind of task, in order, and the ids the code names.
		Case tutorialCase = cms.CasesData["hippogriff_01"];
		// Compared element by element with the flow order, so a missing, extra or reordered task
		// fails.
		Assert.Equal(new[] { CaseAction.SceneType.Dialogue, CaseAction.SceneType.HiddenObject, CaseAction.SceneType.Analysis, CaseAction.SceneType.Minigame,
			CaseAction.SceneType.Minigame, CaseAction.SceneType.Minigame, CaseAction.SceneType.BeastIdentification, CaseAction.SceneType.CompleteCase },
			tutorialCase.CaseFlow.Select(e => e.CaseAction.ActionType));
		Assert.Same(cms.CaseElementsData["hippogriff01_act1_case_intro"], tutorialCase.CaseFlow[0]);
		Assert.NotNull(cms.CaseElementsData["hippogriff01_act1_keeper_consult"].CaseAction.AnalysisDefinition.TimeToAnalyse);
		Assert.Equal(new[] { MinigameDefinition.Types.Jigsaw, MinigameDefinition.Types.Rub, MinigameDefinition.Types.Codex },
			tutorialCase.CaseFlow.Where(e => e.CaseAction.MinigameDefinition != null).Select(e => e.CaseAction.MinigameDefinition.TypeDefinitions.Type));
		// Flow indices 3, 4 and 5 are the three minigames in the order above: 4 is Rub, 3 is
		// Jigsaw, and 6 is the beast identification.
		Assert.Same(cms.RubSceneDefinitionData["hippogriff01_act1_scourgify_nest"], tutorialCase.CaseFlow[4].CaseAction.MinigameDefinition.TypeDefinitions.RubSceneDefinition);
		Assert.Equal(4, tutorialCase.CaseFlow[3].CaseAction.MinigameDefinition.TypeDefinitions.JigsawSceneDefinition.JigsawMask.MaskPieces.Length);
		Assert.Same(cms.BeastData["hippogriff"], tutorialCase.CaseFlow[6].CaseAction.BeastIdentificationDefinition.CorrectBeast);
		Assert.True(cms.CaseSettings.CaseSequence.Length >= 2);
		Assert.NotNull(cms.CaseElementsData["system_beast_quests"]);
		Assert.NotNull(cms.CaseElementsData["system_high_score"]);

		foreach (string id in Potion.kAllowedPotionIds)
			Assert.NotEmpty(cms.PotionData[id].Ingredients);
		foreach (string id in new[] { "gems", "energy", "potions", "offers" })
			Assert.NotNull(cms.ShopSectionData[id]);
		Assert.Contains(cms.ShopInGameOfferData["potion_bundle"], cms.ShopSectionData["potions"].InGameOffers);
		Assert.Contains(cms.ShopInGameOfferData["energy_s"], cms.ShopSectionData["offers"].InGameOffers);
		Assert.Same(cms.CasesData["hippogriff_01"], cms.ShopExternalOfferData["starter_pack_01"].ShopOfferType.UnlockAfterCase);
		Assert.Contains(cms.UpgradeDefinitionsData["score_multiplier_increase_01"], cms.SkillTreeData["skill_tree"].SkillTreeArray[0].UpgradesForTier);
		foreach (string id in new[] { "energy_purchase", "hidden_object_scene", "case_hub_01", "upgrades", "potions", "case_select", "reparo", "codex",
			"case_hub_02", "case_hub_03", "case_hub_04", "case_hub_05", "case_hub_06", "in_app_privacy_messages", "beast_quest", "beast_identification" })
			Assert.NotEmpty(cms.TutorialData[id].TutorialElements);
		Assert.Same(cms.MailboxTemplateData["energy_request"], cms.MailboxSettings.EnergyRequestTemplate);
		Assert.Same(cms.PartnersData["mathilda_grimblehawk"], cms.LeaderboardsSettings.FakeLeaders[0].Partner);
		Assert.Equal("en", cms.LocaleSettings.Language);
		Assert.Equal(Charset.JPN, cms.LocaleSettings.Languages.Single(l => l.Id == "ja").CharacterSet);
	}

	// Once content has loaded, the Localiser reads only its game strings: each id the code looks up
	// by name (a literal in a Localise call, a LocString constant, and the ids built from a prefix
	// and the day, quest tier or support question type) is in the bundled content.
	[Fact]
	public void BundledGameStrings_HoldEveryIdTheCodeLooksUp()
	{
		var cms = new CMSData(LoadBundledData(), true);
		string src = AppContext.BaseDirectory;
		// Climbs parent directories from the test binaries until one holds src/Game.csproj.
		while (!File.Exists(Path.Combine(src, "src", "Game.csproj")))
			src = Path.GetDirectoryName(src);
		// GetRawConstantValue needs const fields, so every LocString field must be a string
		// constant.
		var ids = new SortedSet<string>(typeof(Localisation.LocString).GetFields().Select(f => (string)f.GetRawConstantValue()));
		// Maps each id to the largest number of values any call site fills it with.
		var filled = new Dictionary<string, int>();
		foreach (string file in Directory.GetFiles(Path.Combine(src, "src"), "*.cs", SearchOption.AllDirectories))
		{
			string code = File.ReadAllText(file);
			// Takes each snake-case literal in a Localise* call, but not one followed by +, so the
			// prefix in Localise("tier_" + x) is not counted as an id.
			foreach (Match call in Regex.Matches(code, @"Localise\w*\(([^;{}]*)"))
				foreach (Match id in Regex.Matches(call.Groups[1].Value, @"""([a-z][a-z0-9_]*)""(?!\s*\+)"))
					ids.Add(id.Groups[1].Value);
			foreach (Match call in Regex.Matches(code, @"\b(Localise|LocaliseQuantity|Format)\s*\("))
			{
				// call.Index + call.Length - 1 is the opening bracket, which Arguments expects.
				List<string> args = Arguments(code, call.Index + call.Length - 1);
				if (call.Groups[1].Value == "LocaliseQuantity")
					Fill(filled, LookedUp("Localise(" + args[0] + "Localise(" + args[1]), 1);
				else if (call.Groups[1].Value == "Localise" && args.Count > 1)
					Fill(filled, LookedUp("Localise(" + args[0]), args[1].StartsWith("new") && args[1].Contains("{") ? Arguments(args[1], args[1].IndexOf('{')).Count : args.Count - 1);
				else if (call.Groups[1].Value == "Format" && args.Count > 1)
				{
					// When the format argument is a bare identifier, the right side of its last
					// assignment before the call is searched instead.
					Match variable = Regex.Matches(code.Substring(0, call.Index), @"\b" + Regex.Escape(args[0]) + @"\s*=\s*([^;]*);").LastOrDefault();
					Fill(filled, LookedUp(Regex.IsMatch(args[0], @"^\w+$") && variable != null ? variable.Groups[1].Value : args[0]), args.Count - 1);
				}
			}
			// Localise("id").Replace("{2}", ...) means at least 3 values.
			foreach (Match replace in Regex.Matches(code, @"(Localise\(""[a-z][a-z0-9_]*""\))\.Replace\(""\{(\d+)\}"""))
				Fill(filled, LookedUp(replace.Groups[1].Value), int.Parse(replace.Groups[2].Value) + 1);
		}
		// Adds day_1 to day_N for N daily reward settings.
		for (int day = 1; day <= cms.DailyBonusSettings.RewardsSettingArray.Length; day++)
			ids.Add("day_" + day);
		ids.UnionWith(Enum.GetNames(typeof(Quest.QuestTier)).Select(tier => "tier_" + tier.ToLower()));
		ids.UnionWith(Enum.GetNames(typeof(ParatureConnector.QuestionType)).Select(type => "parature_" + type.ToLower()));

		// A floor so that regexes that silently stop matching fail the test.
		Assert.True(ids.Count > 250, ids.Count + " ids found in the code");
		Assert.Empty(ids.Where(id => !cms.GameStringData.ContainsKey(id)));

		// Each string the code fills with values (Localise(id, values), string.Format over a looked-up
		// string, directly or through a variable, Replace("{n}", ...)) holds a placeholder for each
		// value, and no other. The request popup's text is also a title shown as it is (User.RewardsAndMessages.cs).
		Assert.Contains("shop_free_energy", filled.Keys);
		// Placeholder indices, deduplicated and sorted, must be exactly 0 to n-1: "{0} of {1:N0}"
		// with 2 values passes, "{1}" alone with 2 does not. Ids absent from the content were
		// already reported above.
		Assert.Empty(filled.Where(f => f.Key != "energy_requesting_in_progress" && cms.GameStringData.ContainsKey(f.Key)
			&& !Regex.Matches(cms.GameStringData[f.Key].Text, @"\{(\d+)[^}]*\}").Select(p => int.Parse(p.Groups[1].Value)).Distinct().OrderBy(i => i).SequenceEqual(Enumerable.Range(0, f.Value)))
			.Select(f => f.Key + " (" + f.Value + " values): " + cms.GameStringData[f.Key].Text));
	}

	// The top-level arguments of the call (or list) whose bracket is at `open`.
	private static List<string> Arguments(string code, int open)
	{
		// Scans from the opening bracket: the bracket itself raises depth to 1, quoted text is
		// skipped with escaped characters stepped over, a comma at depth 1 ends an argument and
		// the closing bracket back at depth 0 ends the last and stops. "f(a, g(b, c))" at its
		// first bracket gives "a" and "g(b, c)"; "f()" gives one empty argument.
		var args = new List<string>();
		for (int i = open, depth = 0, start = open + 1; i < code.Length; i++)
		{
			char c = code[i];
			if (c == '"' || c == '\'')
				for (i++; i < code.Length && code[i] != c; i++)
					i += code[i] == '\\' ? 1 : 0;
			else if ("([{".IndexOf(c) >= 0)
				depth++;
			else if (c == ',' && depth == 1 || ")]}".IndexOf(c) >= 0 && --depth == 0)
			{
				args.Add(code.Substring(start, i - start).Trim());
				start = i + 1;
				if (depth == 0)
					break;
			}
		}
		return args;
	}

	// The string ids looked up in an expression: Localise("id") or Localise(LocString.Name).
	private static IEnumerable<string> LookedUp(string expression)
	{
		// A literal id is taken as written; a LocString name, with any qualifier before it, is
		// resolved through reflection to its constant value.
		return Regex.Matches(expression, @"Localise\(\s*(?:""([a-z][a-z0-9_]*)""|[\w.]*LocString\.(\w+))").Select(m => m.Groups[1].Success
			? m.Groups[1].Value : (string)typeof(Localisation.LocString).GetField(m.Groups[2].Value).GetRawConstantValue());
	}

	private static void Fill(Dictionary<string, int> filled, IEnumerable<string> ids, int values)
	{
		// Keeps the largest count, so a site with fewer values never lowers it.
		foreach (string id in ids)
			filled[id] = Math.Max(values, filled.TryGetValue(id, out int before) ? before : 0);
	}

	[Fact]
	public void BundledConfig_PointsAtLoopbackAndServesEveryContentBundleFromStreamingAssets()
	{
		// Config and bundle paths are initialised first, since the bundle URIs checked below
		// depend on them.
		Rennelor.Config.Init(null);
		Assert.True(Rennelor.Config.UseDataServices);
		Assert.StartsWith("http://127.0.0.1:", Rennelor.Config.DataServicesURL);
		Assert.True(int.TryParse(Rennelor.Config.SvnBuildVersion, out _));
		Unicorn.AssetBundlePaths.Init(null);

		var cms = new CMSData(LoadBundledData(), true);
		// OfType keeps only rows that are AssetBundleDefinition or derive from it; other tables
		// add nothing.
		var bundles = typeof(CMSData).GetFields().Select(f => (IDictionary)f.GetValue(cms))
			.SelectMany(rows => rows.Values.OfType<AssetBundleDefinition>()).ToList();
		Assert.NotEmpty(bundles);
		foreach (AssetBundleDefinition bundle in bundles)
		{
			Assert.True(bundle.IsBundleInStreamingAssets(), bundle.Id + " is not shipped");
			Assert.StartsWith(Application.streamingAssetsPath, bundle.GetAssetBundleUri());
		}
	}

	// A thumbnail bundle names the beasts it covers, an identifier bundle the cases, by id.
	[Fact]
	public void Content_BundlesNamingTheirBeastsAndCases_LinkToThoseRows()
	{
		var data = LoadBundledData();
		((Dictionary<string, object>)((List<object>)data["beast_thumbnails"])[0])["beasts"] = new List<object> { "graphorn" };
		((Dictionary<string, object>)((List<object>)data["identifier_bundles"])[0])["cases"] = new List<object> { "case_002" };
		var cms = new CMSData(data, true);

		// Single also requires exactly one linked row.
		Assert.Same(cms.BeastData["graphorn"], cms.BeastThumbnailData["beast_thumbnails_default"].Beasts.Single());
		Assert.Same(cms.CasesData["case_002"], cms.IdentifierBundleData["identifiers_default"].Cases.Single());
	}

	[Fact]
	public void Content_MissingATableOrASettingsRow_FailsToParse()
	{
		var data = LoadBundledData();
		// The copies keep the table lists shared with data but leave its keys as they are.
		var withoutTable = new Dictionary<string, object>(data);
		withoutTable.Remove("potions");
		Assert.ThrowsAny<Exception>(() => new CMSData(withoutTable, true));

		var withoutSettingsRow = new Dictionary<string, object>(data);
		// Renaming the only settings row leaves none under the id the parse looks up, which must
		// surface as KeyNotFoundException.
		var row = new Dictionary<string, object>((Dictionary<string, object>)((List<object>)data["misc_settings"])[0]);
		row["id"] = "other";
		withoutSettingsRow["misc_settings"] = new List<object> { row };
		Assert.Throws<KeyNotFoundException>(() => new CMSData(withoutSettingsRow, true));
	}
}
