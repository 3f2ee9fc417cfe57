/*
 * Declares the abstract base shared by every profile event. Each event carries the activity it
 * belongs to and the moment it happened. Every ProtoInclude tag on the base tells protobuf-net
 * which concrete class to rebuild, so a list of DomainEvent reads back with each entry's own type.
 * A tag must never change or be reused, because events already written would then read back as the
 * wrong class. A new event class needs its own unused tag here. Fields of a subtype are written in
 * their own nested message, so every subtype can number its fields from 1 without clashing with
 * the two base fields.
 */
using System;
using ProtoBuf;
using Unicorn.Gateway.Api.Events.Admin;
using Unicorn.Gateway.Api.Events.Server;

namespace Unicorn.Gateway.Api.Events
{
    /// <summary>
    /// One change to the player's profile. Every kind of event is listed here so that lists of
    /// DomainEvent keep each event's own type when serialised.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(100, typeof(UserInitialised))]
    [ProtoInclude(101, typeof(SceneStarted))]
    [ProtoInclude(102, typeof(SceneCompleted))]
    [ProtoInclude(103, typeof(CaseElementStarted))]
    [ProtoInclude(104, typeof(CaseElementCompleted))]
    [ProtoInclude(105, typeof(CaseElementSkipped))]
    [ProtoInclude(106, typeof(CaseElementReset))]
    [ProtoInclude(107, typeof(MinigameCompleted))]
    [ProtoInclude(108, typeof(InSceneBonusItemFound))]
    [ProtoInclude(109, typeof(PotionsConsumed))]
    [ProtoInclude(110, typeof(PotionBrewed))]
    [ProtoInclude(111, typeof(PotionGranted))]
    [ProtoInclude(112, typeof(PotionIngredientGranted))]
    [ProtoInclude(113, typeof(PartnerActivated))]
    [ProtoInclude(114, typeof(UpgradePurchased))]
    [ProtoInclude(115, typeof(UpgradePurchasedV2))]
    [ProtoInclude(116, typeof(BeastQuestStarted))]
    [ProtoInclude(117, typeof(BeastQuestConditionMet))]
    [ProtoInclude(118, typeof(BeastQuestReset))]
    [ProtoInclude(119, typeof(BeastQuestCompleted))]
    [ProtoInclude(120, typeof(BeastQuestRewardAccepted))]
    [ProtoInclude(121, typeof(UserLevelledUp))]
    [ProtoInclude(122, typeof(TutorialSequenceViewed))]
    [ProtoInclude(123, typeof(TutorialSequenceStarted))]
    [ProtoInclude(124, typeof(EnergyRecharged))]
    [ProtoInclude(125, typeof(EnergyGranted))]
    [ProtoInclude(126, typeof(EnergyGifted))]
    [ProtoInclude(127, typeof(IdentityChanged))]
    [ProtoInclude(128, typeof(InGameStoreOfferPurchased))]
    [ProtoInclude(129, typeof(SoftCurrencyGranted))]
    [ProtoInclude(130, typeof(MailboxMessageReceived))]
    [ProtoInclude(131, typeof(MailboxMessageConsumed))]
    [ProtoInclude(132, typeof(MailboxMessageDiscarded))]
    [ProtoInclude(133, typeof(GamefuelVersionChanged))]
    [ProtoInclude(134, typeof(GatewayVersionUpdated))]
    [ProtoInclude(135, typeof(AnalyticsSetFlag))]
    [ProtoInclude(136, typeof(AnalyticsSetString))]
    [ProtoInclude(137, typeof(HiddenObjectSceneStarted))]
    [ProtoInclude(138, typeof(GUIScreenChanged))]
    [ProtoInclude(139, typeof(PerformanceData))]
    [ProtoInclude(140, typeof(TimeCheatingDetected))]
    [ProtoInclude(141, typeof(CheatEnergyChanged))]
    [ProtoInclude(142, typeof(CheatLevelProgressChanged))]
    [ProtoInclude(143, typeof(CheatHardCurrencyChanged))]
    [ProtoInclude(144, typeof(CheatSoftCurrencyChanged))]
    [ProtoInclude(145, typeof(CheatPotionCountChanged))]
    [ProtoInclude(146, typeof(CheatPotionIngredientCountChanged))]
    [ProtoInclude(160, typeof(ExternalOfferPurchased))]
    [ProtoInclude(161, typeof(HardCurrencyPurchased))]
    [ProtoInclude(162, typeof(AccountLinkedWithFacebook))]
    [ProtoInclude(163, typeof(UserLoggedIn))]
    [ProtoInclude(164, typeof(MonthlyLoginBoardOpened))]
    [ProtoInclude(165, typeof(MonthlyLoginBoardCompleted))]
    [ProtoInclude(166, typeof(MonthlyLoginRewardCollected))]
    [ProtoInclude(180, typeof(AdminEnergyRewarded))]
    [ProtoInclude(181, typeof(AdminHardCurrencyGranted))]
    [ProtoInclude(182, typeof(AdminSoftCurrencyGranted))]
    [ProtoInclude(183, typeof(AdminXpGranted))]
    [ProtoInclude(184, typeof(AdminCurrentLoginBoardReset))]
    [ProtoInclude(185, typeof(AdminCurrentLoginBoardAdvanced))]
    public abstract class DomainEvent
    {
        // Ties together the events produced by one player action. For example, a store purchase
        // and the child events for its items share one ActivityId, so a reader can group them.
        [ProtoMember(1)] public Guid ActivityId;
        // When the change happened. SceneCompleted also carries LocalTime, which the hidden-object
        // scene fills from the device clock with DateTime.Now.
        [ProtoMember(2)] public DateTime Timestamp;
    }
}
