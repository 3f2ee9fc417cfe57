/*
 * Holds the mailbox rules shared with MailboxUI: looking up a message's CMS template by id,
 * deciding whether a message is shown or can be accepted, building sender display data, and
 * pruning the user's stored messages. These methods read state through MainController.Instance,
 * including CMS data and, for some, the current user and FacebookManager, so that must be set up
 * before they are called.
 */
using CMS;
using System;
using System.Collections.Generic;
using UnityEngine;
using Rennelor.Tools.Extensions;
using Unicorn.Gateway.Api.Dto;

namespace Unicorn.Mailbox
{
    public static class MailboxUtils
    {
        /// <summary>
        /// NotAcceptableNoTemplate is returned only when GetTemplate finds no template.
        /// </summary>
        public enum MessageAcceptable
        {
            Acceptable,
            NotAcceptableEnergyFull,
            NotAcceptableNoTemplate
        }

        /// <summary>
        /// Also usable as message.GetTemplate(). Returns null for a null message or for a template
        /// id not in the CMS mailbox template data.
        /// </summary>
        public static MailboxTemplate GetTemplate(this MailboxMessage message)
        {
            if (message == null)
            {
                return null;
            }
            var mailboxTemplates = MainController.Instance.CMSData.MailboxTemplateData;
            if (mailboxTemplates.ContainsKey(message.TemplateId))
            {
                return mailboxTemplates[message.TemplateId];
            }
            return null;
        }

        /// <summary>
        /// GetMessageVisuals fills Name and, when a friend has a web portrait, starts a WWW
        /// download of it in www; Portrait is not set there.
        /// </summary>
        public struct MessageVisuals
        {
            public string Name;
            public WWW www;
            public Texture Portrait;
        }

        /// <summary>
        /// The name is the friend's name when the sender is a known Facebook friend, the raw sender
        /// id when not, and a localised administrator label when there is no sender id.
        /// </summary>
        public static MessageVisuals GetMessageVisuals(MailboxMessage message)
        {
            MessageVisuals visuals = new MessageVisuals();

            if (message.SenderUserId != null)
            {
                FacebookFriend friend = FacebookManager.Instance.FindFriend(message.SenderUserId);
                if (friend != null)
                {
                    visuals.Name = friend.GetName();
                    string webPortrait = friend.GetWebPortrait();
                    if (webPortrait != null)
                    {
                        visuals.www = new WWW(webPortrait);
                    }
                }
                else
                {
                    visuals.Name = message.SenderUserId;
                }
            }
            else
            {
                visuals.Name = Localisation.Localiser.Localise("mailbox_adminstrator_sender");
            }
            return visuals;
        }

        /// <summary>
        /// Prunes the user's mailbox. Messages older than MessageExpiryDays whole days are
        /// declined, and among the remaining request messages only the newest per sender is kept.
        /// Example: with expiry 7, an 8-day-old message is declined but a 7-day 23-hour one is
        /// kept, and a sender with requests 1, 3 and 5 days old keeps only the 1-day one.
        /// </summary>
        public static void HandleMailboxExpiration()
        {
            var messages = MainController.Instance.User.GetMailboxMessages();
            if (messages.IsNullOrEmpty())
            {
                return;
            }
            // Iterates a copy so that declining, which can change the user's stored list, does not
            // disturb the loop.
            var cloned = new List<MailboxMessage>(messages);
            int messageExpireDays = MainController.Instance.CMSData.MailboxSettings.MessageExpiryDays;
            var senderMap = new Dictionary<string, List<MailboxMessage>>();
            for (int i = 0, length = cloned.Count; i < length; i++)
            {
                var message = cloned[i];
                var template = GetTemplate(cloned[i]);

                // if message has been in the mailbox longer than the message expiry days
                if ((DateTime.UtcNow - message.Timestamp).Days > messageExpireDays)
                {
                    // decline message
                    MainController.Instance.User.DeclineMailboxMessage(message);
                    continue;
                }

                if (template != null && template.Type == MailboxMessageType.Request)
                {
                    if (senderMap.ContainsKey(message.SenderUserId) == false)
                    {
                        senderMap[message.SenderUserId] = new List<MailboxMessage>();
                    }
                    senderMap[message.SenderUserId].Add(message);
                }
            }

            foreach (var senderMapItem in senderMap)
            {
                int count = senderMapItem.Value.Count;
                if (count > 1)
                {
                    //sort by oldest first
                    senderMapItem.Value.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));
                    //decline all except the last one (newest)
                    for (int i = 0; i < count-1; i++)
                    {
                        MainController.Instance.User.DeclineMailboxMessage(senderMapItem.Value[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Only Gift and Reward messages carrying energy can be refused, when current energy is at
        /// or above HardCap; any other message with a template is Acceptable. Example: with HardCap
        /// 100, energy 100 gives NotAcceptableEnergyFull and energy 99 gives Acceptable.
        /// </summary>
        public static MessageAcceptable CanBeAccepted(MailboxMessage message)
        {
            CMS.MailboxTemplate template = MailboxUtils.GetTemplate(message);
            if (template == null)
            {
                return MessageAcceptable.NotAcceptableNoTemplate;
            }

            switch (template.Type)
            {
                case MailboxMessageType.Gift:
                case MailboxMessageType.Reward:
                    {
                        if (message.Gift != null &&
                            message.Gift.Type == GiftType.Energy)
                        {
                            User user = MainController.Instance.User;
                            if (user.CurrentEnergy < MainController.Instance.CMSData.EnergySettings.HardCap)
                            {
                                return MessageAcceptable.Acceptable;
                            }
                            else
                            {
                                return MessageAcceptable.NotAcceptableEnergyFull;
                            }
                        }
                        return MessageAcceptable.Acceptable;
                    }
                default:
                    {
                        return MessageAcceptable.Acceptable;
                    }
            }
        }

        /// <summary>
        /// A message is shown only if its template exists and is not Unknown or Maintenance, and a
        /// sender id, when present, belongs to a known Facebook friend. When FacebookManager has no
        /// instance, the friend check is skipped.
        /// </summary>
        public static bool IsMessageViewable(MailboxMessage message)
        {
            CMS.MailboxTemplate template = MailboxUtils.GetTemplate(message);
            if (template == null)
            {
                return false;
            }
            switch (template.Type)
            {
                case MailboxMessageType.Unknown:
                case MailboxMessageType.Maintenance:
                    {
                        return false;
                    }
            }

            if (message.SenderUserId != null && FacebookManager.Instance != null)
            {
                if (FacebookManager.Instance.FindFriend(message.SenderUserId) == null)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
