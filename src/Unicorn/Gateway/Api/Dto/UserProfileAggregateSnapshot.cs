/*
 * The protobuf-net contract for a player's saved profile and the records nested inside it: cases
 * with their elements, scenes and beast quests, potion and ingredient counts, mailbox, analytics
 * and the monthly login board. Rewards is not part of the profile; events carry it, and the event
 * handlers fold its reward fields into the snapshot. Nested records are created on first use by
 * the handlers rather than up front. ProtoMember numbers identify fields in profile data, so an
 * existing number must never be reused or changed.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Unicorn.Gateway.Api.Dto
{
    /// <summary>
    /// The player's whole profile as the event handlers leave it: each event applied in stream
    /// order changes it. Collections start empty so handlers and readers never meet a null map.
    /// </summary>
    [ProtoContract]
    public class UserProfileAggregateSnapshot
    {
        [ProtoMember(1)] public AggregateStreamInfo Stream = new AggregateStreamInfo();
        [ProtoMember(2)] public int Energy;
        [ProtoMember(3)] public DateTime EnergyLastModified;
        [ProtoMember(4)] public int HardCurrency;
        [ProtoMember(5)] public int SoftCurrency;
        [ProtoMember(6)] public float LevelProgress;
        /// <summary>
        /// Set to floor(progress) + 1 when the user is initialised, and later replaced by each
        /// UserLevelledUp's NewLevel.
        /// </summary>
        [ProtoMember(7)] public int LastCheckedLevel;
        /// <summary>
        /// Keyed by case id; an entry appears the first time any event names that case.
        /// </summary>
        [ProtoMember(8)] public Dictionary<string, CaseData> Cases = new Dictionary<string, CaseData>();
        /// <summary>
        /// AddCount keeps these counts at zero or above; the cheat count handlers write the value
        /// as given.
        /// </summary>
        [ProtoMember(9)] public Dictionary<string, int> Potions = new Dictionary<string, int>();
        [ProtoMember(10)] public Dictionary<string, int> PotionIngredients = new Dictionary<string, int>();
        /// <summary>
        /// Used as a set: BuyUpgrade adds an id only if it is absent.
        /// </summary>
        [ProtoMember(11)] public List<string> Upgrades = new List<string>();
        /// <summary>
        /// Maps a partner id to the time its cooldown ends, not to when it started.
        /// </summary>
        [ProtoMember(12)] public Dictionary<string, DateTime> PartnerCooldowns = new Dictionary<string, DateTime>();
        [ProtoMember(13)] public List<string> TutorialSequencesViewed = new List<string>();
        [ProtoMember(14)] public int TotalSceneObjectsFound;
        [ProtoMember(15)] public int TotalSoftCurrencySpent;
        [ProtoMember(16)] public string FirstNameId;
        [ProtoMember(17)] public string SecondNameId;
        [ProtoMember(18)] public IdentityType IdentityType;
        /// <summary>
        /// Held unique by MessageGuid: a received message whose GUID is already present is dropped.
        /// </summary>
        [ProtoMember(19)] public List<MailboxMessage> MailboxMessages = new List<MailboxMessage>();
        [ProtoMember(20)] public AnalyticsData Analytics = new AnalyticsData();
        [ProtoMember(21)] public bool HasMonetised;
        [ProtoMember(22)] public int GatewayBuildNumber;
        [ProtoMember(23)] public string GamefuelDataVersion;
        [ProtoMember(24)] public List<string> PurchasedStarterPacks = new List<string>();
        /// <summary>
        /// No initialiser, unlike the collections above, so null means no board has been opened
        /// yet.
        /// </summary>
        [ProtoMember(25)] public MonthlyLoginBoard CurrentMonthlyLoginBoard;
    }

    [ProtoContract]
    public class AggregateStreamInfo
    {
        [ProtoMember(1)] public int Version;
        [ProtoMember(2)] public DateTime Timestamp;
    }

    [ProtoContract]
    public class CaseData
    {
        [ProtoMember(1)] public int CaseCurrency;
        /// <summary>
        /// Keyed by element id; CaseElementReset removes an entry outright instead of changing its
        /// state.
        /// </summary>
        [ProtoMember(2)] public Dictionary<string, CaseElement> CaseElementsIds = new Dictionary<string, CaseElement>();
        [ProtoMember(3)] public Dictionary<string, SceneData> Scenes = new Dictionary<string, SceneData>();
        [ProtoMember(4)] public Dictionary<string, BeastQuestData> BeastQuests = new Dictionary<string, BeastQuestData>();
        [ProtoMember(5)] public bool AllCaseElementsComplete;
        [ProtoMember(6)] public DateTime CaseStartTime;
    }

    [ProtoContract]
    public class CaseElement
    {
        [ProtoMember(1)] public CaseElementState State;
        /// <summary>
        /// Nullable, but every handler that creates an element sets it to the event time.
        /// </summary>
        [ProtoMember(2)] public DateTime? TimeStarted;
    }

    /// <summary>
    /// Numbered by declaration order (InProgress 0), so reordering changes how saved profiles read.
    /// </summary>
    public enum CaseElementState
    {
        InProgress,
        Complete,
        WompAnalysisComplete,
        IdleCanStart,
        IdleCompleted
    }

    [ProtoContract]
    public class SceneData
    {
        /// <summary>
        /// Grows by each completion's reward; HighScore keeps the best score seen.
        /// </summary>
        [ProtoMember(1)] public float StarProgress;
        [ProtoMember(2)] public int HighScore;
    }

    [ProtoContract]
    public class BeastQuestData
    {
        [ProtoMember(1)] public BeastQuestState State;
        [ProtoMember(2)] public int ConditionMetCount;
    }

    /// <summary>
    /// Numbered by declaration order, so member order is part of saved data.
    /// </summary>
    public enum BeastQuestState
    {
        Incomplete,
        Complete,
        CompleteAndRewarded
    }

    public enum SceneType
    {
        Scene,
        BonusScene,
        Seek
    }

    public enum IdentityType
    {
        Unknown,
        Witch,
        Wizard
    }

    /// <summary>
    /// Analytics flags are bits of Flags indexed by User.Analytics.Flag; strings are keyed values.
    /// </summary>
    [ProtoContract]
    public class AnalyticsData
    {
        /// <summary>
        /// A ulong, so at most 64 flags fit (indexes 0 to 63).
        /// </summary>
        [ProtoMember(1)] public ulong Flags;
        /// <summary>
        /// Setting a null value removes the key rather than storing null.
        /// </summary>
        [ProtoMember(2)] public Dictionary<string, string> Strings = new Dictionary<string, string>();
    }

    /// <summary>
    /// The monthly login board the player is on: which board, how many rewards were taken and
    /// which mystery slots were opened.
    /// </summary>
    [ProtoContract]
    public class MonthlyLoginBoard
    {
        [ProtoMember(1)] public string BoardName;
        [ProtoMember(2)] public int BoardLevel;
        [ProtoMember(3)] public int CollectedRewards;
        /// <summary>
        /// Stays default(DateTime) until the first reward is collected, and returns to it when the
        /// board is cleared.
        /// </summary>
        [ProtoMember(4)] public DateTime FirstRewardCollectionTime;
        /// <summary>
        /// Appended on every mystery collection with no duplicate check.
        /// </summary>
        [ProtoMember(5)] public List<int> CollectedMysteryRewardsIndexes = new List<int>();
    }

    /// <summary>
    /// Before-event balances (read from the snapshot when the event is built) and the rewards the
    /// event grants; a null reward grants nothing.
    /// </summary>
    [ProtoContract]
    public class Rewards
    {
        [ProtoMember(1)] public int CaseCurrencyBalance;
        [ProtoMember(2)] public int? CaseCurrencyReward;
        [ProtoMember(3)] public int EnergyBalance;
        [ProtoMember(4)] public int? EnergyReward;
        [ProtoMember(5)] public float LevelProgressBalance;
        [ProtoMember(6)] public float? LevelProgressReward;
        [ProtoMember(7)] public int? ExperienceOverflowReward;
        [ProtoMember(8)] public int SoftCurrencyBalance;
        [ProtoMember(9)] public int? SoftCurrencyReward;
        /// <summary>
        /// Each listed id grants one of that ingredient, so an id listed twice grants two.
        /// </summary>
        [ProtoMember(10)] public List<string> PotionIngredientsReward;
    }
}
