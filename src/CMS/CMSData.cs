/*
 * Holds the game's parsed content: one public field per content table, and one settings object per
 * settings sheet. The constructor hands a single raw data dictionary to Parsing, which fills the
 * tables. It then pulls each settings object out of the "settings" row of its sheet. All of these
 * calls share one CMSReferenceCache, and only after all of them does the constructor
 * cross-reference everything through that cache. Private validation helpers report clashing ids
 * and asset bundle file names through Unity's Debug log. The profile helpers turn name ids into
 * display text, with fallbacks for empty or unknown ids.
 */
using CMS;
using Rennelor;
using Rennelor.Tools;
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace CMS
{
    /// <summary>
    /// The settings properties have private setters and are assigned only in the constructor, so
    /// code outside this class can read them but never replace them.
    /// </summary>
    public class CMSData : ISettingsProvider
    {
        /// <summary>
        /// None of these table fields is assigned in this class; the constructor passes this
        /// instance to Parsing.ParseDictionaries to populate them, and the helpers below use
        /// several of them as string-keyed dictionaries.
        /// </summary>
        public BeastData BeastData;
        public BeastAttributeData BeastAttributeData;
        public GameStringData GameStringData;
        public LocationData LocationData;
        public HiddenObjectSceneDefinitionsData HiddenObjectSceneDefinitionsData;
        public HiddenObjectSceneItemsData HiddenObjectSceneItemsData;
        public HiddenObjectItemsData HiddenObjectItemsData;
        public HiddenObjectSceneBonusDefinitionData HiddenObjectSceneBonusDefinitionData;
        public DroprateDefinitionData DroprateDefinitionData;
        /// <summary>
        /// These two fields are public despite the underscore; the PotionData and
        /// PotionIngredientData properties below only read them back.
        /// </summary>
        public PotionData _potionData;
        public PotionIngredientData _potionIngredientData;
        public RarityPoolData RarityPoolData;
        public SkillData SkillData;
        public UpgradeDefinitionsData UpgradeDefinitionsData;
        public SkillTreeData SkillTreeData;
        public AnalysisDefinitionData AnalysisDefinitionData;
        public AnalysisTimesData AnalysisTimesData;
        public MinigameDefinitionsData MinigameDefinitionsData;
        public MinigamesRankData MinigamesRankData;
        public ClueData ClueData;
        public DialogueCharactersData DialogueCharactersData;
        public DialogueData DialogueDataDictionary;
        public DialogueEntryData DialogueEntryDataDictionary;
        public IdentifiersData IdentifiersData;
        public BeastIdentificationSceneDefinitionData BeastIdentificationSceneDefinitionData;
        public JigsawSceneDefinitionData JigsawSceneDefinitionData;
        public JigsawMaskData JigsawMaskData;
        public JigsawMaskPieceData JigsawMaskPieceData;
        public RubSceneDefinitionData RubSceneDefinitionData;
        public CodexDefinitionData CodexDefinitionData;
        public CasesData CasesData;
        public CaseElementsData CaseElementsData;
        public SpellsData SpellsData;
        public PartnersData PartnersData;
        public ProfileFirstNameData ProfileFirstNameData;
        public ProfileLastNameData ProfileLastNameData;
        public TipData TipData;
        public SpotTheDifferenceDefinitionData SpotTheDifferenceDefinitionData;
        public ShopExternalOfferData ShopExternalOfferData;
        public ShopInGameOfferData ShopInGameOfferData;
        public ShopSectionData ShopSectionData;
        public ShopItemData ShopItemData;
        public QuestsData QuestsData;
        public TutorialData TutorialData;
        public TutorialStringData TutorialStringData;
        public MailboxTemplateData MailboxTemplateData;
        public AchievementsData AchievementData;
        public PlaceholderBundlesData PlaceholderBundlesData;
        public BeastThumbnailData BeastThumbnailData;
        public IdentifierBundleData IdentifierBundleData;
        public MapSectionsData MapSectionsData;
        public LocaleFontData LocaleFontData;
        public MonthlyBonusItemSizeData MonthlyBonusItemSizeData;
        public MonthlyBonusItemData MonthlyBonusItemData;
        public HappyHourData HappyHourData;

        /// <summary>
        /// The order of steps matters: tables first, then each settings sheet, then
        /// CrossReferenceAll. Every step shares one referenceCache, so the final pass sees whatever
        /// the earlier parses stored there.
        /// </summary>
        public CMSData(Dictionary<string, object> data, bool validate = true)
        {
            CMSReferenceCache referenceCache = new CMSReferenceCache();
            Parsing.ParseDictionaries(this, data, referenceCache);

            // Each line runs ParseSettingsItem for one settings type and keeps only that sheet's
            // "settings" row; a sheet without that row throws KeyNotFoundException and aborts
            // construction.
            AnalysisSettings = ParseSettingsItem<AnalysisSettings>(data, referenceCache);
            CaseSettings = ParseSettingsItem<CaseSettings>(data, referenceCache);
            HiddenObjectSceneSettings = ParseSettingsItem<HiddenObjectSceneSettings>(data, referenceCache);
            SpotTheDifferenceSettings = ParseSettingsItem<SpotTheDifferenceSettings>(data, referenceCache);
            DialogueSettings = ParseSettingsItem<DialogueSettings>(data, referenceCache);
            JigsawSceneSettings = ParseSettingsItem<JigsawSceneSettings>(data, referenceCache);
            RubSceneSettings = ParseSettingsItem<RubSceneSettings>(data, referenceCache);
            EnergySettings = ParseSettingsItem<EnergySettings>(data, referenceCache);
            PlayerSoftCurrencySettings = ParseSettingsItem<PlayerSoftCurrencySettings>(data, referenceCache);
            PlayerXpSettings = ParseSettingsItem<PlayerXpSettings>(data, referenceCache);
            BonusModeTimeAttackSettings = ParseSettingsItem<BonusModeTimeAttackSettings>(data, referenceCache);
            NetworkSettings = ParseSettingsItem<NetworkSettings>(data, referenceCache);
            LeaderboardsSettings = ParseSettingsItem<LeaderboardsSettings>(data, referenceCache);
            UserInitialSettings = ParseSettingsItem<UserInitialSettings>(data, referenceCache);
            MailboxSettings = ParseSettingsItem<MailboxSettings>(data, referenceCache);
            RateAppSettings = ParseSettingsItem<RateAppSettings>(data, referenceCache);
            LocaleSettings = ParseSettingsItem<LocaleSettings>(data, referenceCache);
            AnalyticsSettings = ParseSettingsItem<AnalyticsSettings>(data, referenceCache);
            DailyBonusSettings = ParseSettingsItem<DailyBonusSettings>(data, referenceCache);
            MiscSettings = ParseSettingsItem<MiscSettings>(data, referenceCache);
            MonthlyBonusSettings = ParseSettingsItem<MonthlyBonusSettings>(data, referenceCache);

            // Runs last, once every table and every settings object has gone through the shared
            // cache.
            Parsing.CrossReferenceAll(this, referenceCache);
        }


        /// <summary>
        /// Read-only view of the public _potionData field; assigning the field directly changes
        /// what this returns.
        /// </summary>
        public PotionData PotionData
        {
            get { return this._potionData; }
        }

        public PotionIngredientData PotionIngredientData
        {
            get { return this._potionIngredientData; }
        }

        public AnalysisSettings AnalysisSettings { get; private set; }
        public CaseSettings CaseSettings { get; private set; }
        public LeaderboardsSettings LeaderboardsSettings { get; private set; }
        public HiddenObjectSceneSettings HiddenObjectSceneSettings { get; private set; }
        public SpotTheDifferenceSettings SpotTheDifferenceSettings { get; private set; }
        public DialogueSettings DialogueSettings { get; private set; }
        public JigsawSceneSettings JigsawSceneSettings { get; private set; }
        public RubSceneSettings RubSceneSettings { get; private set; }
        public EnergySettings EnergySettings { get; private set; }
        public PlayerSoftCurrencySettings PlayerSoftCurrencySettings { get; private set; }
        public PlayerXpSettings PlayerXpSettings { get; private set; }
        public BonusModeTimeAttackSettings BonusModeTimeAttackSettings { get; private set; }
        public NetworkSettings NetworkSettings { get; private set; }
        public UserInitialSettings UserInitialSettings { get; private set; }
        public MailboxSettings MailboxSettings { get; private set; }
        public RateAppSettings RateAppSettings { get; private set; }
        public LocaleSettings LocaleSettings { get; private set; }
        public AnalyticsSettings AnalyticsSettings { get; private set; }
        public DailyBonusSettings DailyBonusSettings { get; private set; }
        public MiscSettings MiscSettings { get; private set; }
        public MonthlyBonusSettings MonthlyBonusSettings { get; private set; }

        /// <summary>
        /// Bonus definitions and scene definitions must not share ids. Every bonus id that also
        /// names a scene definition is logged as an error, and checking continues through all bonus
        /// ids instead of stopping at the first clash; for example, a bonus "s1" alongside a scene
        /// "s1" gives one error for "s1".
        /// </summary>
        private void ValidateHiddenObjectSceneIds()
        {
            foreach (string bonusId in this.HiddenObjectSceneBonusDefinitionData.Keys)
            {
                if (this.HiddenObjectSceneDefinitionsData.ContainsKey(bonusId))
                {
                    Debug.LogErrorFormat("CMS VALIDATION: Hidden Object Bonus Defintion has id '{0}' but there already exists a Hidden Object Scene Definition with this id.", bonusId);
                }
            }
        }

        /// <summary>
        /// Checks that no two asset bundle definitions, across the eight groups gathered below, use
        /// the same bundle file name on the same platform. Each platform has its own map from file
        /// name to the entry that first claimed it, so one name may appear once on android and
        /// again on ios.
        /// </summary>
        private void ValidateAssetBundleNames()
        {
            Dictionary<string, string> androidBundleIds = new Dictionary<string, string>();
            Dictionary<string, string> iosBundleIds = new Dictionary<string, string>();
            Dictionary<string, string> osxBundleIds = new Dictionary<string, string>();
            Dictionary<string, string> standaloneBundleIds = new Dictionary<string, string>();

            // Keys are readable group labels that reappear in the log messages.
            Dictionary<string, List<AssetBundleDefinition>> assetBundleGroupElementsByLabel = new Dictionary<string, List<AssetBundleDefinition>>();
            this.AddBundleDefinitions(assetBundleGroupElementsByLabel, this.BeastData, "Beasts");
            this.AddBundleDefinitions(assetBundleGroupElementsByLabel, this.CasesData, "Cases");
            this.AddBundleDefinitions(assetBundleGroupElementsByLabel, this.DialogueCharactersData, "Characters");
            this.AddBundleDefinitions(assetBundleGroupElementsByLabel, this.HiddenObjectSceneDefinitionsData, "Hidden Object Scenes");
            this.AddBundleDefinitions(assetBundleGroupElementsByLabel, this.LocationData, "Locations");
            this.AddBundleDefinitions(assetBundleGroupElementsByLabel, this.CodexDefinitionData, "Codexes");
            this.AddBundleDefinitions(assetBundleGroupElementsByLabel, this.JigsawSceneDefinitionData, "Jigsaw Scenes");
            this.AddBundleDefinitions(assetBundleGroupElementsByLabel, this.RubSceneDefinitionData, "Rub Scenes");

            // Example: if Beasts entry 'a' and Locations entry 'b' both have android bundles named
            // x.bundle, the one checked first is recorded and the later one logs an error naming
            // the first; their ios, osx and standalone bundles are checked separately.
            foreach (string groupLabel in assetBundleGroupElementsByLabel.Keys)
            {
                foreach (AssetBundleDefinition assetBundleDef in assetBundleGroupElementsByLabel[groupLabel])
                {
                    CheckForBundleId(groupLabel, assetBundleDef, "android", assetBundleDef.AndroidBundle, androidBundleIds);
                    CheckForBundleId(groupLabel, assetBundleDef, "ios", assetBundleDef.IOSBundle, iosBundleIds);
                    CheckForBundleId(groupLabel, assetBundleDef, "osx", assetBundleDef.OsxBundle, osxBundleIds);
                    CheckForBundleId(groupLabel, assetBundleDef, "standalone", assetBundleDef.StandaloneBundle, standaloneBundleIds);
                }
            }
        }

        /// <summary>
        /// Replaces any list already stored under the label, so a second call with the same label
        /// keeps only the second table. The constraint lets each concrete definitions table be
        /// stored as base AssetBundleDefinition items.
        /// </summary>
        private void AddBundleDefinitions<T>(Dictionary<string, List<AssetBundleDefinition>> assetBundleGroupElementsByLabel, Dictionary<string, T> dataToAdd, string label) where T : AssetBundleDefinition
        {
            assetBundleGroupElementsByLabel[label] = new List<AssetBundleDefinition>();
            foreach (T item in dataToAdd.Values)
            {
                assetBundleGroupElementsByLabel[label].Add(item);
            }
        }

        /// <summary>
        /// Only the file-name part of the path is compared, so bundles with the same name in
        /// different folders still clash. A null Path makes Path.GetFileName return null, which is
        /// logged as a warning and not recorded. The first entry seen for a name keeps it; later
        /// entries log an error naming it and are not recorded.
        /// </summary>
        private static void CheckForBundleId(string groupLabel, AssetBundleDefinition assetBundleDef, string platform, GamefuelAssetDefinition gamefuelAssetDef, Dictionary<string, string> bundleIdsDict)
        {
            string fileName = Path.GetFileName(gamefuelAssetDef.Path);
            if (fileName == null)
            {
                Debug.LogWarningFormat("CMS VALIDATION: no {2} asset bundle for {0} entry '{1}' exists in gamefuel", groupLabel, assetBundleDef.Id, platform);
            }
            else if (bundleIdsDict.ContainsKey(fileName))
            {
                Debug.LogErrorFormat("CMS VALIDATION: {0} entry '{1}' contains {2} asset bundle with file name {3} but {4} already contains an asset bundle with the same name", groupLabel, assetBundleDef.Id, platform, fileName, bundleIdsDict[fileName]);
            }
            else
            {
                bundleIdsDict.Add(fileName, string.Format("{0} entry '{1}'", groupLabel, assetBundleDef.Id));
            }
        }

        /// <summary>
        /// Parses the <typeparamref name="T"/> element found under the "settings" key on a sheet into the appropriate object. Errors if the "settings" key doesn't exist on the sheet.
        /// </summary>
        /// <typeparam name="T">The expected element type.</typeparam>
        /// <param name="data">The dictionary that represents the sheet.</param>
        /// <param name="referenceCache">The CMSReferenceCache object to cache parsed data on.</param>
        /// <returns>The object visible at the "settings" key of the sheet.</returns>
        public T ParseSettingsItem<T>(Dictionary<string, object> data, CMSReferenceCache referenceCache) where T : CMSDataGroup, new()
        {
            // A fresh dictionary for each call, so rows never mix across settings types; rows
            // other than "settings" are parsed but then dropped with this dictionary.
            Dictionary<string, T> settingsDict = new Dictionary<string, T>();
            Parsing.ParseDictionary(settingsDict, data, referenceCache);
            return settingsDict["settings"];
        }

        /// <summary>
        /// A null or empty id gives an empty string and logs nothing. An id missing from
        /// ProfileFirstNameData is logged as a warning and returned unchanged, so the caller still
        /// gets text to display; for example, an absent "fn_1" returns "fn_1".
        /// </summary>
        public string GetProfileFirstName(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return string.Empty;
            }
            else
            {
                if (ProfileFirstNameData.ContainsKey(id))
                {
                    return ProfileFirstNameData[id].FirstName;
                }

                Debug.LogWarning("ProfileFirstNameData does not contain key " + id);
                return id;
            }
        }

        /// <summary>
        /// Same fallbacks as GetProfileFirstName, checked against ProfileLastNameData.
        /// </summary>
        public string GetProfileLastName(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return string.Empty;
            }
            else
            {
                if (ProfileLastNameData.ContainsKey(id))
                {
                    return ProfileLastNameData[id].LastName;
                }

                Debug.LogWarning("ProfileLastNameData does not contain key" + id);
                return id;
            }
        }

        /// <summary>
        /// Unlike the name lookups, a null or empty id also logs the warning; both that case and an
        /// unknown id return Gender.Neutral.
        /// </summary>
        public Gender GetProfileFirstNameGender(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                if (ProfileFirstNameData.ContainsKey(id))
                {
                    return ProfileFirstNameData[id].Gender;
                }
            }
            
            Debug.LogWarning("ProfileFirstNameData does not contain key " + id);
            return Gender.Neutral;
        }
    }
}
