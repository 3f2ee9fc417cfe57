using ProtoBuf;

namespace Unicorn.Gateway.Api.Events.Server
{
    /// <summary>
    /// A real-money offer redeemed by the server; its items follow as their own events.
    /// </summary>
    [ProtoContract]
    public class ExternalOfferPurchased : DomainEvent
    {
        [ProtoMember(1)] public string ExternalOfferId;
        [ProtoMember(2)] public string ProductId;
        [ProtoMember(3)] public string CurrencyCode;
        [ProtoMember(4)] public string Price;
        [ProtoMember(5)] public string Receipt;
        [ProtoMember(6)] public bool IsSandbox;
        [ProtoMember(7)] public bool IsStarterPack;
    }

    [ProtoContract]
    public class HardCurrencyPurchased : DomainEvent
    {
        [ProtoMember(1)] public int Quantity;
    }

    [ProtoContract]
    public class AccountLinkedWithFacebook : DomainEvent
    {
        [ProtoMember(1)] public string FacebookId;
    }

    [ProtoContract]
    public class UserLoggedIn : DomainEvent
    {
    }

    [ProtoContract]
    public class MonthlyLoginBoardOpened : DomainEvent
    {
        [ProtoMember(1)] public string BoardName;
        [ProtoMember(2)] public int BoardLevel;
    }

    [ProtoContract]
    public class MonthlyLoginBoardCompleted : DomainEvent
    {
    }

    /// <summary>
    /// A reward slot of the current board was collected; the reward itself arrives as a mailbox
    /// message.
    /// </summary>
    [ProtoContract]
    public class MonthlyLoginRewardCollected : DomainEvent
    {
        [ProtoMember(1)] public int RewardIndex;
        [ProtoMember(2)] public bool IsMysteryReward;
    }
}
