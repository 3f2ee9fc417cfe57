/*
 * Messages for the gateway server, serialized with protobuf-net: profile load and sync results,
 * login data, Facebook link and friends results, energy gifting and requests, monthly login board
 * data and external purchase redemption. Several responses carry UserProfileAggregateChanges, a
 * list of events with the server stream version. Status codes are either enums or plain ints.
 * Enums with explicit values use HTTP-style numbers; the rest are numbered by declaration order,
 * and that number is what goes on the wire. The ProtoMember numbers, not the field names, identify
 * each member in saved and sent data, so they must stay fixed when fields are renamed or
 * reordered.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Unicorn.Gateway.Api.Events;

namespace Unicorn.Gateway.Api.Dto
{
    /// <summary>
    /// What profile.dat holds: the snapshot, the events not yet accepted by the server and the
    /// server stream version they follow.
    /// </summary>
    [ProtoContract]
    public class ClientUserProfileAggregate
    {
        [ProtoMember(1)] public UserProfileAggregateSnapshot Snapshot;
        /// <summary>
        /// protobuf-net writes nothing for an empty list, and the list has no initialiser, so after
        /// reading it can be null.
        /// </summary>
        [ProtoMember(2)] public List<DomainEvent> UnsyncedEvents;
        [ProtoMember(3)] public int LastSyncStreamVersion;
    }

    [ProtoContract]
    public class UserProfileAggregateDto
    {
        [ProtoMember(1)] public UserProfileAggregateSnapshot Snapshot;
        [ProtoMember(2)] public List<DomainEvent> Events;
        [ProtoMember(3)] public int ServerStreamVersion;
    }

    [ProtoContract]
    public class UserProfileAggregateChanges
    {
        [ProtoMember(1)] public List<DomainEvent> Events;
        [ProtoMember(2)] public int ServerStreamVersion;
    }

    /// <summary>
    /// These values are implicit (Created 0 to AccountClash 3), so inserting or reordering members
    /// changes what a received number means.
    /// </summary>
    public enum CommitUserProfileChangesStatusCode
    {
        Created,
        Accepted,
        InvalidHistory,
        AccountClash
    }

    [ProtoContract]
    public class CommitUserProfileChangesResponse
    {
        [ProtoMember(1)] public CommitUserProfileChangesStatusCode StatusCode;
        [ProtoMember(2)] public int ServerStreamVersion;
        /// <summary>
        /// Like every list here it has no initialiser, so readers must allow null.
        /// </summary>
        [ProtoMember(3)] public List<DomainEvent> NewEvents;
        [ProtoMember(4)] public UserProfileAggregateSnapshot ServerSnapshot;
    }

    [ProtoContract]
    public class LoginResult
    {
        [ProtoMember(1)] public string SessionToken;
        [ProtoMember(2)] public string UserId;
        [ProtoMember(3)] public int Bucket;
        [ProtoMember(4)] public FacebookLinkStatus FacebookLinkStatus;
        [ProtoMember(5)] public DateTime InstallDate;
        [ProtoMember(6)] public DateTime ServerUtcTime;
        [ProtoMember(7)] public GamefuelNetworkSettings GamefuelNetworkSettings;
    }

    [ProtoContract]
    public class GamefuelNetworkSettings
    {
        /// <summary>
        /// Values are taken as sent; nothing in this type checks them.
        /// </summary>
        [ProtoMember(1)] public int GamefuelTimeoutMs;
        [ProtoMember(2)] public int GamefuelRetryCount;
        [ProtoMember(3)] public int GamefuelRetryBaseMs;
    }

    [ProtoContract]
    public class GameContentInfo
    {
        [ProtoMember(1)] public string GamefuelVersion;
        [ProtoMember(2)] public string ResolvedGamefuelUrl;
    }

    /// <summary>
    /// Sent as its number (Unlinked 0, Linked 1, LinkedNeedsRefresh 2), so member order is part of
    /// the wire format.
    /// </summary>
    public enum FacebookLinkStatus
    {
        Unlinked,
        Linked,
        LinkedNeedsRefresh
    }

    public enum FacebookLinkStatusCode
    {
        Success,
        IdentityConflict,
        ErrorGeneric
    }

    [ProtoContract]
    public class FacebookLinkResult
    {
        [ProtoMember(1)] public FacebookLinkStatusCode FacebookLinkStatusCode;
        [ProtoMember(2)] public UserProfileAggregateSnapshot ConflictedUserProfileAggregateSnapshot;
    }

    public enum FacebookForceLinkStatusCode
    {
        Success,
        ErrorGeneric
    }

    [ProtoContract]
    public class ForceLinkWithFacebookResult
    {
        [ProtoMember(1)] public FacebookForceLinkStatusCode StatusCode;
    }

    public enum FacebookUnlinkStatusCode
    {
        Success,
        ErrorGeneric
    }

    [ProtoContract]
    public class FacebookFriendsResult
    {
        [ProtoMember(1)] public List<FacebookFriendResult> Friends;
    }

    /// <summary>
    /// A linked Facebook friend's public progress, as the server reports it.
    /// </summary>
    [ProtoContract]
    public class FacebookFriendResult
    {
        [ProtoMember(1)] public string UserId;
        [ProtoMember(2)] public string FacebookId;
        [ProtoMember(3)] public string FacebookName;
        [ProtoMember(4)] public IdentityType IdentityType;
        [ProtoMember(5)] public int BeastsIdentified;
        [ProtoMember(6)] public Dictionary<string, int> SceneScores;
        [ProtoMember(7)] public List<string> BeastQuestsCompleted;
        [ProtoMember(8)] public int HighestScore;
        [ProtoMember(9)] public float LevelProgress;
        [ProtoMember(10)] public int TotalSceneObjectsFound;
        [ProtoMember(11)] public DateTime LastLoginTimeUtc;
        [ProtoMember(12)] public int LastConsecutivePlayingDays;
    }

    /// <summary>
    /// This enum and EnergyRequestResponseStatusCode have the same members in the same order, so
    /// their numbers match. A cast between them keeps its meaning only while both orders stay the
    /// same.
    /// </summary>
    public enum GiveEnergyResponseStatusCode
    {
        Succeeded,
        NoEnergyOfSpecifiedType,
        UserDoesNotExist,
        OtherPlayerAlreadyHasMaxEnergy
    }

    [ProtoContract]
    public class GiveEnergyResponse
    {
        [ProtoMember(1)] public GiveEnergyResponseStatusCode StatusCode;
    }

    public enum EnergyRequestResponseStatusCode
    {
        Succeeded,
        NoEnergyOfSpecifiedType,
        UserDoesNotExist,
        OtherPlayerAlreadyHasMaxEnergy
    }

    [ProtoContract]
    public class AskForEnergyResponse
    {
        [ProtoMember(1)] public EnergyRequestResponseStatusCode StatusCode;
    }

    /// <summary>
    /// Status 200: still on the current board; 451: a new board has started.
    /// </summary>
    public enum MonthlyLoginDeltasResponseStatusCode
    {
        Succeeded_200 = 200,
        NextBoard_451 = 451
    }

    /// <summary>
    /// Seconds until the next gift can be collected and until the current board expires (-1: no
    /// board).
    /// </summary>
    [ProtoContract]
    public class MonthlyLoginDeltas
    {
        /// <summary>
        /// Kept as an int rather than the enum, so a number outside the named codes is still read
        /// without loss.
        /// </summary>
        [ProtoMember(1)] public int StatusCode;
        [ProtoMember(2)] public long NextAvailableGiftDelta;
        [ProtoMember(3)] public long CurrentBoardExpiryDelta;
    }

    [ProtoContract]
    public class LoginRewardsResponse
    {
        /// <summary>
        /// Also a plain int, not a typed enum.
        /// </summary>
        [ProtoMember(1)] public int StatusCode;
        [ProtoMember(2)] public UserProfileAggregateChanges Changes;
    }

    /// <summary>
    /// Explicit values keep each code's wire number fixed even if members are reordered.
    /// </summary>
    public enum RedeemExternalOfferPurchaseStatusCode
    {
        Succeeded_200 = 200,
        Failed_OutdatedGameEventStream_451 = 451,
        Failed_DuplicateReceipt_452 = 452,
        Failed_ReceiptVerificationFailed_453 = 453
    }

    [ProtoContract]
    public class RedeemExternalOfferPurchaseResponse
    {
        [ProtoMember(1)] public RedeemExternalOfferPurchaseStatusCode StatusCode;
        [ProtoMember(2)] public UserProfileAggregateChanges Changes;
    }

    /// <summary>
    /// A Google Play receipt as sent (as JSON) to the server for redemption.
    /// </summary>
    public class AndroidPurchaseReceipt
    {
        public string PurchaseData;
        public string Signature;
    }
}
