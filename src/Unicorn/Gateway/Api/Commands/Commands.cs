using System.Collections.Generic;
using ProtoBuf;
using Unicorn.Gateway.Api.Events;

namespace Unicorn.Gateway.Api.Commands
{
    [ProtoContract]
    public class LoginWithDeviceId
    {
        [ProtoMember(1)] public string DeviceId;
        [ProtoMember(2)] public string ProtocolVersion;
    }

    /// <summary>
    /// New local events, following the server stream version the client last synced to.
    /// </summary>
    [ProtoContract]
    public class CommitUserProfileChanges
    {
        [ProtoMember(1)] public int LastSyncStreamVersion;
        [ProtoMember(2)] public List<DomainEvent> NewEvents;
    }

    /// <summary>
    /// As CommitUserProfileChanges, but the server keeps the client's events over its own.
    /// </summary>
    [ProtoContract]
    public class ForceCommitUserProfileChanges
    {
        [ProtoMember(1)] public int LastSyncStreamVersion;
        [ProtoMember(2)] public List<DomainEvent> NewEvents;
    }

    [ProtoContract]
    public class RedeemExternalOfferPurchase
    {
        [ProtoMember(1)] public string Receipt;
        [ProtoMember(2)] public string IosTransactionId;
        [ProtoMember(3)] public string CurrencyCode;
        [ProtoMember(4)] public string Price;
    }

    [ProtoContract]
    public class LinkWithFacebook
    {
        [ProtoMember(1)] public string DeviceId;
        [ProtoMember(2)] public string FacebookAccessToken;
    }

    /// <summary>
    /// Local keeps this device's progress on the Facebook account; Remote takes the account's.
    /// </summary>
    public enum ForceLinkTarget
    {
        Local,
        Remote
    }

    [ProtoContract]
    public class ForceLinkWithFacebook
    {
        [ProtoMember(1)] public string DeviceId;
        [ProtoMember(2)] public string FacebookAccessToken;
        [ProtoMember(3)] public ForceLinkTarget Target;
    }

    [ProtoContract]
    public class GiveEnergyRequest
    {
        [ProtoMember(1)] public string UserIdOfReceiver;
        [ProtoMember(2)] public string MailboxTemplateId;
        [ProtoMember(3)] public int Energy;
    }

    [ProtoContract]
    public class AskForEnergyRequest
    {
        [ProtoMember(1)] public string RequestedFromUserId;
        [ProtoMember(2)] public string MailboxTemplateId;
    }
}
