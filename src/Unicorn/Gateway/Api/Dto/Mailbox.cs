using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Unicorn.Gateway.Api.Dto
{
    /// <summary>
    /// A message in the player's mailbox; its CMS template (TemplateId) gives its type and text.
    /// A null SenderUserId means the message came from an administrator.
    /// </summary>
    [ProtoContract]
    public class MailboxMessage
    {
        [ProtoMember(1)] public Guid MessageGuid;
        [ProtoMember(2)] public string TemplateId;
        [ProtoMember(3)] public string SenderUserId;
        [ProtoMember(4)] public DateTime Timestamp;
        [ProtoMember(5)] public Gift Gift;
        [ProtoMember(6)] public Dictionary<string, string> Parameters = new Dictionary<string, string>();
    }

    [ProtoContract]
    public class Gift
    {
        [ProtoMember(1)] public GiftType Type;
        [ProtoMember(2)] public string Id;
        [ProtoMember(3)] public float Quantity;
    }

    public enum GiftType
    {
        None,
        Energy,
        HardCurrency,
        SoftCurrency,
        Potion,
        PotionIngredient,
        LevelProgress,
        Item,
        Message
    }

    public enum MailboxMessageType
    {
        Unknown,
        Gift,
        Reward,
        Request,
        Community,
        DailyBonus,
        MonthlyBonus,
        Maintenance
    }
}
