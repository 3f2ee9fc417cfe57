/*
 * Protobuf event records for changes an admin makes to a player's profile: granting energy, hard
 * or soft currency or level progress, and resetting or advancing the current login board.
 */
using ProtoBuf;

namespace Unicorn.Gateway.Api.Events.Admin
{
    [ProtoContract]
    public class AdminEnergyRewarded : DomainEvent
    {
        [ProtoMember(1)] public int Quantity;
    }

    [ProtoContract]
    public class AdminHardCurrencyGranted : DomainEvent
    {
        [ProtoMember(1)] public int Quantity;
    }

    [ProtoContract]
    public class AdminSoftCurrencyGranted : DomainEvent
    {
        [ProtoMember(1)] public int Quantity;
    }

    [ProtoContract]
    public class AdminXpGranted : DomainEvent
    {
        /// <summary>
        /// Level progress is fractional, so this grant is a float. The other admin grants are whole
        /// quantities.
        /// </summary>
        [ProtoMember(1)] public float LevelProgressReward;
    }

    [ProtoContract]
    public class AdminCurrentLoginBoardReset : DomainEvent
    {
    }

    [ProtoContract]
    public class AdminCurrentLoginBoardAdvanced : DomainEvent
    {
    }
}
