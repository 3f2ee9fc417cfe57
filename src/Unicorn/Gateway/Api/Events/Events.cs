/*
 * Protobuf records of what happens to a player's profile, one DomainEvent subtype per kind of
 * change, each carrying only its own facts. The ProtoMember numbers are each field's identity on
 * the wire. They must stay fixed for stored events to read back, and a new field takes the next
 * unused number in its class. Where an event has a balance beside a delta (…Balance,
 * …PreviousBalance), the balance is the value before the change, so a reader can check or rebuild
 * the value after it. Nested types such as ItemFound are plain contracts carried inside events,
 * not events themselves.
 */
using System;
using ProtoBuf;
using Unicorn.Gateway.Api.Dto;

namespace Unicorn.Gateway.Api.Events
{
    [ProtoContract]
    public class UserInitialised : DomainEvent
    {
        [ProtoMember(1)] public int StartingEnergy;
        [ProtoMember(2)] public int StartingHardCurrency;
        [ProtoMember(3)] public int StartingSoftCurrency;
        [ProtoMember(4)] public float StartingLevelProgress;
        /// <summary>
        /// The build number at the moment the profile was created. Later builds are recorded
        /// separately by GatewayVersionUpdated.
        /// </summary>
        [ProtoMember(5)] public int GatewayBuildNumber;
    }

    /// <summary>
    /// A hidden-object scene was entered; EnergyBalance is the energy before EnergySpent is taken.
    /// </summary>
    [ProtoContract]
    public class SceneStarted : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string SceneId;
        [ProtoMember(3)] public SceneType SceneType;
        [ProtoMember(4)] public int EnergySpent;
        [ProtoMember(5)] public int EnergyBalance;
    }

    /// <summary>
    /// One item found in a hidden-object scene. The scene fills Id with the item's sprite id and
    /// TimeSeconds with the seconds the search had run when it was found. That time stops while the
    /// game is paused, because the scene's Update skips paused frames.
    /// </summary>
    [ProtoContract]
    public class ItemFound
    {
        [ProtoMember(1)] public string Id;
        [ProtoMember(2)] public float TimeSeconds;
    }

    /// <summary>
    /// A hidden-object scene was finished: its score, how it was played, the star progress before
    /// (StarProgressBalance) and gained (StarProgressReward), and the rewards.
    /// </summary>
    [ProtoContract]
    public class SceneCompleted : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string SceneId;
        [ProtoMember(3)] public SceneType SceneType;
        [ProtoMember(4)] public int ScenePoints;
        [ProtoMember(5)] public int TimeBonus;
        [ProtoMember(6)] public int MultiplierDroppedCount;
        [ProtoMember(7)] public int MistapCount;
        [ProtoMember(8)] public int HintsUsed;
        [ProtoMember(9)] public int HintsAllowed;
        [ProtoMember(10)] public int MaxMultiplier;
        /// <summary>
        /// In the scene's statistics there is one entry per multiplier level, each the longest
        /// unbroken stretch of seconds spent at that level. Levels past the array's end share its
        /// last entry.
        /// </summary>
        [ProtoMember(11)] public float[] MaxSecondsInMultiplier;
        /// <summary>
        /// Listed in the order the items were found, each with its own elapsed time.
        /// </summary>
        [ProtoMember(12)] public ItemFound[] ItemsFound;
        [ProtoMember(13)] public DateTime LocalTime;
        /// <summary>
        /// Seconds left on the clock when the scene ended. This is 0 when time ran out, and more
        /// when every item was found first.
        /// </summary>
        [ProtoMember(14)] public float TimeRemainingSeconds;
        /// <summary>
        /// Ids of the potions that were active for this play.
        /// </summary>
        [ProtoMember(15)] public string[] PotionsUsed;
        [ProtoMember(16)] public float StarProgressBalance;
        [ProtoMember(17)] public float StarProgressReward;
        [ProtoMember(18)] public Rewards Reward;
    }

    /// <summary>
    /// Written when the search actually begins, after the countdown or when the tutorial starts it,
    /// not when the scene loads. HiddenObjectScene passes the scene or bonus-scene id, the star
    /// progress before play, the time limit, the mode and the target sprite ids in this field
    /// order.
    /// </summary>
    [ProtoContract]
    public class HiddenObjectSceneStarted : DomainEvent
    {
        [ProtoMember(1)] public string Id;
        [ProtoMember(2)] public float StarProgress;
        [ProtoMember(3)] public float TimeToComplete;
        [ProtoMember(4)] public int GameMode;
        /// <summary>
        /// Sprite ids of every item the player must find, clues included, not the decoys that are
        /// only shown.
        /// </summary>
        [ProtoMember(5)] public string[] ItemsinScene;
    }

    [ProtoContract]
    public class CaseElementStarted : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string ElementId;
    }

    /// <summary>
    /// A case task was finished. CaseCurrencyBalance/Spent are set when the task cost stars;
    /// CompletesCase marks the last task of the case.
    /// </summary>
    [ProtoContract]
    public class CaseElementCompleted : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string ElementId;
        [ProtoMember(3)] public bool IsBeastIdentificationCaseElement;
        /// <summary>
        /// Nullable so that a task costing nothing leaves both fields unset. That keeps it apart
        /// from a task whose recorded cost is 0.
        /// </summary>
        [ProtoMember(4)] public int? CaseCurrencyBalance;
        [ProtoMember(5)] public int? CaseCurrencySpent;
        [ProtoMember(6)] public bool CompletesCase;
        [ProtoMember(7)] public Rewards Reward;
    }

    /// <summary>
    /// A running analysis was finished early for gems.
    /// </summary>
    [ProtoContract]
    public class CaseElementSkipped : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string ElementId;
        /// <summary>
        /// Both are null when no hard currency was involved, mirroring the star fields of
        /// CaseElementCompleted.
        /// </summary>
        [ProtoMember(3)] public int? HardCurrencySpent;
        [ProtoMember(4)] public int? HardCurrencyBalance;
    }

    [ProtoContract]
    public class CaseElementReset : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string ElementId;
    }

    [ProtoContract]
    public class MinigameCompleted : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string CaseElementId;
        /// <summary>
        /// Completion time of the minigame in milliseconds.
        /// </summary>
        [ProtoMember(3)] public int TimeScoreMs;
        [ProtoMember(4)] public Rewards Reward;
    }

    [ProtoContract]
    public class InSceneBonusItemFound : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string SceneId;
        [ProtoMember(3)] public Rewards Reward;
    }

    [ProtoContract]
    public class PotionsConsumed : DomainEvent
    {
        /// <summary>
        /// Potion ids spent at once. The scene records the potions active for a play as one list.
        /// </summary>
        [ProtoMember(1)] public string[] PotionIds;
    }

    /// <summary>
    /// One potion made from one of each listed ingredient.
    /// </summary>
    [ProtoContract]
    public class PotionBrewed : DomainEvent
    {
        [ProtoMember(1)] public string PotionId;
        /// <summary>
        /// The potion takes one unit of each id in this array. The array gives the recipe used, not
        /// quantities.
        /// </summary>
        [ProtoMember(2)] public string[] PotionIngredientIds;
    }

    [ProtoContract]
    public class PotionGranted : DomainEvent
    {
        [ProtoMember(1)] public string PotionId;
        /// <summary>
        /// A count added to the potion's stock, not the new stock.
        /// </summary>
        [ProtoMember(2)] public int Quantity;
    }

    [ProtoContract]
    public class PotionIngredientGranted : DomainEvent
    {
        [ProtoMember(1)] public string PotionIngredientId;
        /// <summary>
        /// Like PotionGranted.Quantity, an amount added to the ingredient's count.
        /// </summary>
        [ProtoMember(2)] public int Quantity;
    }

    [ProtoContract]
    public class PartnerActivated : DomainEvent
    {
        [ProtoMember(1)] public string PartnerId;
        [ProtoMember(2)] public float CooldownTimeHours;
    }

    /// <summary>
    /// Carries only the upgrade and its price. UpgradePurchasedV2 adds unlocks. Both have their own
    /// tag in DomainEvent, so records of either kind stay readable.
    /// </summary>
    [ProtoContract]
    public class UpgradePurchased : DomainEvent
    {
        [ProtoMember(1)] public string UpgradeId;
        [ProtoMember(2)] public int SoftCurrencyCost;
    }

    /// <summary>
    /// An upgrade bought with soft currency; a potion recipe also unlocks its potion and
    /// ingredients with the given starting counts.
    /// </summary>
    [ProtoContract]
    public class UpgradePurchasedV2 : DomainEvent
    {
        [ProtoMember(1)] public string UpgradeId;
        [ProtoMember(2)] public int SoftCurrencyCost;
        [ProtoMember(3)] public string PotionUnlocked;
        [ProtoMember(4)] public string[] PotionIngredientsUnlocked;
        /// <summary>
        /// The amount added to the unlocked potion's count. PotionIngredientDelta is added to each
        /// unlocked ingredient.
        /// </summary>
        [ProtoMember(5)] public int PotionCountDelta;
        [ProtoMember(6)] public int PotionIngredientDelta;
    }

    [ProtoContract]
    public class BeastQuestStarted : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string QuestId;
    }

    [ProtoContract]
    public class BeastQuestConditionMet : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string QuestId;
        [ProtoMember(3)] public int AmountIncreased;
    }

    [ProtoContract]
    public class BeastQuestReset : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string QuestId;
    }

    [ProtoContract]
    public class BeastQuestCompleted : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string QuestId;
    }

    [ProtoContract]
    public class BeastQuestRewardAccepted : DomainEvent
    {
        [ProtoMember(1)] public string CaseId;
        [ProtoMember(2)] public string QuestId;
        /// <summary>
        /// Hard currency paid out when the reward was accepted. Completing the quest
        /// (BeastQuestCompleted) carries no payout itself.
        /// </summary>
        [ProtoMember(3)] public int HardCurrencyReward;
    }

    [ProtoContract]
    public class UserLevelledUp : DomainEvent
    {
        [ProtoMember(1)] public int PreviousLevel;
        [ProtoMember(2)] public int NewLevel;
        /// <summary>
        /// Energy handed out for this level-up.
        /// </summary>
        [ProtoMember(3)] public int EnergyReward;
    }

    [ProtoContract]
    public class TutorialSequenceViewed : DomainEvent
    {
        [ProtoMember(1)] public string Id;
    }

    [ProtoContract]
    public class TutorialSequenceStarted : DomainEvent
    {
        [ProtoMember(1)] public string Id;
    }

    [ProtoContract]
    public class EnergyRecharged : DomainEvent
    {
        /// <summary>
        /// Energy added by this recharge, a change rather than the resulting balance.
        /// </summary>
        [ProtoMember(1)] public int EnergyDelta;
    }

    [ProtoContract]
    public class EnergyGranted : DomainEvent
    {
        [ProtoMember(1)] public int Quantity;
    }

    [ProtoContract]
    public class EnergyGifted : DomainEvent
    {
        [ProtoMember(1)] public int Amount;
        /// <summary>
        /// The profile receiving the energy. Amount is what it gets.
        /// </summary>
        [ProtoMember(2)] public Guid RecipientGuid;
    }

    [ProtoContract]
    public class IdentityChanged : DomainEvent
    {
        [ProtoMember(1)] public string FirstNameId;
        [ProtoMember(2)] public string SecondNameId;
        [ProtoMember(3)] public IdentityType IdentityType;
    }

    /// <summary>
    /// A shop offer bought with gems; its items follow as child events sharing the ActivityId.
    /// </summary>
    [ProtoContract]
    public class InGameStoreOfferPurchased : DomainEvent
    {
        [ProtoMember(1)] public string StoreOfferId;
        [ProtoMember(2)] public int HardCurrencySpent;
        /// <summary>
        /// Hard currency before the purchase, so the balance after is this minus HardCurrencySpent.
        /// </summary>
        [ProtoMember(3)] public int HardCurrencyPreviousBalance;
    }

    [ProtoContract]
    public class SoftCurrencyGranted : DomainEvent
    {
        [ProtoMember(1)] public int Quantity;
    }

    [ProtoContract]
    public class MailboxMessageReceived : DomainEvent
    {
        [ProtoMember(1)] public MailboxMessage Message;
    }

    /// <summary>
    /// A mailbox message was accepted: it leaves the mailbox and its gift is granted with
    /// RewardQuantity (the gift's quantity after any clamping).
    /// </summary>
    [ProtoContract]
    public class MailboxMessageConsumed : DomainEvent
    {
        [ProtoMember(1)] public Guid MessageGuid;
        [ProtoMember(2)] public Gift Gift;
        /// <summary>
        /// A float so that fractional gifts, such as level progress, can be recorded.
        /// </summary>
        [ProtoMember(3)] public float RewardQuantity;
    }

    [ProtoContract]
    public class MailboxMessageDiscarded : DomainEvent
    {
        [ProtoMember(1)] public Guid MessageGuid;
    }

    [ProtoContract]
    public class GamefuelVersionChanged : DomainEvent
    {
        [ProtoMember(1)] public string PreviousGamefuelVersion;
        /// <summary>
        /// Both versions are recorded, so a reader can see the change without looking back through
        /// older events.
        /// </summary>
        [ProtoMember(2)] public string NewGamefuelVersion;
    }

    [ProtoContract]
    public class GatewayVersionUpdated : DomainEvent
    {
        /// <summary>
        /// Matches UserInitialised.GatewayBuildNumber in meaning and records each later build the
        /// profile sees.
        /// </summary>
        [ProtoMember(1)] public int NewBuildNumber;
    }

    [ProtoContract]
    public class AnalyticsSetFlag : DomainEvent
    {
        /// <summary>
        /// Sets a single indexed flag to Value. AnalyticsSetString does the same for named text
        /// values.
        /// </summary>
        [ProtoMember(1)] public int FlagIndex;
        [ProtoMember(2)] public bool Value;
    }

    [ProtoContract]
    public class AnalyticsSetString : DomainEvent
    {
        [ProtoMember(1)] public string Key;
        [ProtoMember(2)] public string Value;
    }

    [ProtoContract]
    public class GUIScreenChanged : DomainEvent
    {
        [ProtoMember(1)] public string ScreenId;
    }

    [ProtoContract]
    public class PerformanceData : DomainEvent
    {
        /// <summary>
        /// Averages over the sampling period Time.
        /// </summary>
        [ProtoMember(1)] public float AverageFPS;
        [ProtoMember(2)] public float AverageMem;
        [ProtoMember(3)] public float Time;
    }

    [ProtoContract]
    public class TimeCheatingDetected : DomainEvent
    {
        [ProtoMember(1)] public string CheatType;
        /// <summary>
        /// How many seconds the clock was judged to have drifted, alongside the kind of cheat
        /// detected.
        /// </summary>
        [ProtoMember(2)] public float DriftAmountSec;
    }

    /// <summary>
    /// Debug changes: each carries the value before (…Balance) and the value set (…NewValue).
    /// </summary>
    [ProtoContract]
    public class CheatEnergyChanged : DomainEvent
    {
        [ProtoMember(1)] public int EnergyBalance;
        [ProtoMember(2)] public int EnergyNewValue;
    }

    [ProtoContract]
    public class CheatLevelProgressChanged : DomainEvent
    {
        /// <summary>
        /// Level progress is fractional, so both values are floats, unlike the whole-number cheat
        /// changes.
        /// </summary>
        [ProtoMember(1)] public float LevelProgressBalance;
        [ProtoMember(2)] public float LevelProgressNewValue;
    }

    [ProtoContract]
    public class CheatHardCurrencyChanged : DomainEvent
    {
        [ProtoMember(1)] public int HardCurrencyBalance;
        [ProtoMember(2)] public int HardCurrencyNewValue;
    }

    [ProtoContract]
    public class CheatSoftCurrencyChanged : DomainEvent
    {
        [ProtoMember(1)] public int SoftCurrencyBalance;
        [ProtoMember(2)] public int SoftCurrencyNewValue;
    }

    [ProtoContract]
    public class CheatPotionCountChanged : DomainEvent
    {
        [ProtoMember(1)] public string PotionId;
        [ProtoMember(2)] public int PotionCountBalance;
        [ProtoMember(3)] public int PotionCountNewValue;
    }

    [ProtoContract]
    public class CheatPotionIngredientCountChanged : DomainEvent
    {
        [ProtoMember(1)] public string PotionIngredientId;
        [ProtoMember(2)] public int PotionIngredientCountBalance;
        [ProtoMember(3)] public int PotionIngredientCountNewValue;
    }
}
