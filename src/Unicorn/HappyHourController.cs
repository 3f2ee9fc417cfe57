/*
 * Keeps track of the happy hour running at the projected server time and applies its effect to
 * game values. The getters return neutral values (base energy cost, factor 1, one ingredient, no
 * potion) whenever no happy hour of the matching type is active. UpdateActiveHappyHour sorts the
 * CMS happy hours by start time and drops expired or overlapping ones. It picks the one covering
 * the current time, then schedules local start and finishing notifications for the rest. The
 * scheduled notification ids and the CMS eTag are stored as JSON in PlayerPrefs. Notifications are
 * cancelled and rescheduled only when that eTag changes or nothing is stored yet.
 */
using System;
using System.Collections.Generic;
using CMS;
using Rennelor;
using Rennelor.Tools.Extensions;
using Newtonsoft.Json;
using UnityEngine;

namespace Unicorn
{
public class HappyHourController
{
    /// <summary>
    /// Used as the dictionary key for notification texts; as a struct it compares by both fields,
    /// so each type/happy-hour-type pair maps to exactly one string id.
    /// </summary>
    private struct NotificationId
    {
        public NotificationType NotificationType;
        public HappyHourType.HappyHourTypeId HappyHourType;

        public NotificationId(NotificationType notificationType, HappyHourType.HappyHourTypeId happyHourType)
        {
            NotificationType = notificationType;
            HappyHourType = happyHourType;
        }
    }

    enum NotificationType
    {
        Starting,
        Finishing,
    }

    [Serializable]
    private class NotificationDb
    {
        public string[] ActiveNotifications { get; set; }
        public string GamefuelEtag { get; set; }
    }

    /// <summary>
    /// Null when no happy hour covers the server time; stays at its previous value when
    /// UpdateActiveHappyHour returns early for missing CMS data.
    /// </summary>
    private HappyHour _activeHappyHour;

    const string kPlayerPrefsNotificationDb = "LOCAL_NOTIFICATION_DATABASE";

    /// <summary>
    /// Localisation ids for each notification kind and happy hour type; a pair missing here makes
    /// the indexer in ScheduleNotification throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<NotificationId, string> kNotificationStringIds = new Dictionary<NotificationId, string>
    {
        { new NotificationId(NotificationType.Starting, HappyHourType.HappyHourTypeId.Energy), "happy_hour_notification_start_energy" },
        { new NotificationId(NotificationType.Starting, HappyHourType.HappyHourTypeId.HardCurrency), "happy_hour_notification_start_hard_currency" },
        { new NotificationId(NotificationType.Starting, HappyHourType.HappyHourTypeId.PotionIngredients), "happy_hour_notification_start_potion_ingrs" },
        { new NotificationId(NotificationType.Starting, HappyHourType.HappyHourTypeId.Potions), "happy_hour_notification_start_potions" },
        { new NotificationId(NotificationType.Starting, HappyHourType.HappyHourTypeId.Stars), "happy_hour_notification_start_stars" },
        { new NotificationId(NotificationType.Finishing, HappyHourType.HappyHourTypeId.Energy), "happy_hour_notification_finishing_energy" },
        { new NotificationId(NotificationType.Finishing, HappyHourType.HappyHourTypeId.HardCurrency), "happy_hour_notification_finishing_hard_currency" },
        { new NotificationId(NotificationType.Finishing, HappyHourType.HappyHourTypeId.PotionIngredients), "happy_hour_notification_finishing_potion_ingrs" },
        { new NotificationId(NotificationType.Finishing, HappyHourType.HappyHourTypeId.Potions), "happy_hour_notification_finishing_potions" },
        { new NotificationId(NotificationType.Finishing, HappyHourType.HappyHourTypeId.Stars), "happy_hour_notification_finishing_stars" }
    };

    public HappyHour ActiveHappyHour
    {
        get { return _activeHappyHour; }
        private set { _activeHappyHour = value; }
    }

    /// <summary>
    /// The happy hour running at the server's time becomes the active one, and the coming ones'
    /// notifications are scheduled. The first login comes before the content, whose load calls
    /// this again.
    /// </summary>
    public void UpdateActiveHappyHour()
    {
        if (MainController.Instance.CMSData == null)
        {
            return;
        }
        DateTime serverTimeUtc = MainController.Instance.UnicornClient.ProjectedServerTime;
        List<HappyHour> happyHours = GetOrderedUnexpiredHappyHours(serverTimeUtc);
        // Only happy hours that survived the overlap filter can become active.
        ActiveHappyHour = GetHappyHourForTime(happyHours, serverTimeUtc);
        ScheduleHappyHourNotifications(happyHours, serverTimeUtc);
    }

    /// <summary>
    /// The happy hour can only lower the cost, never raise it. For example, a base cost of 5 with
    /// CostOverride 2 gives 2, while CostOverride 8 keeps 5.
    /// </summary>
    public int GetEnergyCostForCase(Case caseDef)
    {
        int originalEnergyCost = MainController.Instance.User.GetEnergyCostForCase(caseDef);
        if (ActiveHappyHour == null || ActiveHappyHour.Type.Type != HappyHourType.HappyHourTypeId.Energy)
        {
            return originalEnergyCost;
        }

        return Math.Min(originalEnergyCost, ActiveHappyHour.Type.CostOverride);

    }

    public float GetStarProgressFactor()
    {
        // A PercentIncrease of 50 yields a factor of 1.5; no stars happy hour gives 1.
        if (ActiveHappyHour == null || ActiveHappyHour.Type.Type != HappyHourType.HappyHourTypeId.Stars)
        {
            return 1;
        }
        float ppercentIncrease = ActiveHappyHour.Type.PercentIncrease;
        return (1f + ppercentIncrease / 100f);
    }

    public Potion GetUnlimitedPotion()
    {
        // Null means no potion is free right now.
        if (ActiveHappyHour == null || ActiveHappyHour.Type.Type != HappyHourType.HappyHourTypeId.Potions)
        {
            return null;
        }

        return ActiveHappyHour.Type.Potion;
    }

    public int GetPotionIngredientFindQuantity()
    {
        // Outside a potion-ingredient happy hour each find yields one ingredient.
        if (ActiveHappyHour == null || ActiveHappyHour.Type.Type != HappyHourType.HappyHourTypeId.PotionIngredients)
        {
            return 1;
        }

        return ActiveHappyHour.Type.IngredientsPerBonus;
    }

    public float GetHardCurrencyCostFactor()
    {
        // A PercentDiscount of 25 gives 0.75; discounts above 100 are clamped so the factor never
        // goes below 0.
        if (ActiveHappyHour == null || ActiveHappyHour.Type.Type != HappyHourType.HappyHourTypeId.HardCurrency)
        {
            return 1;
        }
        float percentDiscount = (float)ActiveHappyHour.Type.PercentDiscount;
        return Math.Max(1 - percentDiscount / 100f, 0);
    }

    /// <summary>
    /// Relies on the list being sorted by start, free of overlaps and holding only happy hours not
    /// yet ended. The first one whose end is still ahead decides the result. If it has not started,
    /// none of the later ones has either, so null is returned. Both bounds are inclusive.
    /// </summary>
    private HappyHour GetHappyHourForTime(List<HappyHour> happyHours, DateTime serverTimeUtc)
    {
        foreach (HappyHour happyHour in happyHours) {
            if (serverTimeUtc <= happyHour.EndTime) {
                if (serverTimeUtc >= happyHour.StartTime) {
                    return happyHour;
                }

                return null;
            }
        }

        return null;
    }

    private List<HappyHour> GetOrderedUnexpiredHappyHours (DateTime serverTimeUtc)
    {
        HappyHourData happyHourData = MainController.Instance.CMSData.HappyHourData;
        // Sorting a new list leaves the order of the CMS collection untouched.
        List<HappyHour> allHappyHours = new List<HappyHour>(happyHourData.Values);

        allHappyHours.Sort((HappyHour a, HappyHour b) =>
        {
            return a.StartTime.CompareTo(b.StartTime);
        });

        List<HappyHour> unexpiredHappyHours = new List<HappyHour>();

        HappyHour previousHappyHour = null;

        // Each happy hour is compared only with its immediate predecessor in start order, whether
        // that one was kept, dropped or expired. For example, A 10:00–12:00 and B 11:00–13:00 keep
        // A and drop B, since A's end is after B's start.
        foreach (HappyHour happyHour in allHappyHours)
        {
            // Exclude expired happy hours
            if (serverTimeUtc <= happyHour.EndTime)
            {
                // If we have two overlapping timed happy hours, let whichever started first take precedence, so we exclude the later one from the list
                if (previousHappyHour == null || previousHappyHour.EndTime <= happyHour.StartTime)
                {
                    unexpiredHappyHours.Add(happyHour);
                }
            }

            previousHappyHour = happyHour;
        }

        return unexpiredHappyHours;
    }

    private void ScheduleHappyHourNotifications(List<HappyHour> happyHours, DateTime serverTimeUtc)
    {
        // Stays null when nothing has been stored yet, which forces a full reschedule.
        NotificationDb notifications = null;
        if (PlayerPrefs.HasKey(kPlayerPrefsNotificationDb))
        {
            string notificationsJson = PlayerPrefs.GetString(kPlayerPrefsNotificationDb);
            notifications = JsonConvert.DeserializeObject<NotificationDb>(notificationsJson);
        }

        // Notifications are rebuilt when the stored eTag differs from the current CMS version.
        // When no database is stored, they are rebuilt as well.
        if (notifications == null || notifications.GamefuelEtag != Rennelor.Tools.Gamefuel.GamefuelCMS.VersionInfo.eTag)
        {
            // Previously scheduled ids are cancelled before new ones are scheduled and the stored
            // record is overwritten.
            CancelExistingNotification(notifications);
            ScheduleNewNotifications(happyHours, serverTimeUtc);
        }
    }

    private void CancelExistingNotification(NotificationDb notifications)
    {
        if (notifications == null) return;
        if (notifications.ActiveNotifications == null) return;

        foreach (string notificationId in notifications.ActiveNotifications)
        {
            MainController.Instance.LocalNotifier.CancelNotification(notificationId);
        }
    }

    /// <summary>
    /// Schedules reminders only for times still ahead of the server time and records every id it
    /// scheduled. A happy hour already running gets no start reminder.
    /// </summary>
    private void ScheduleNewNotifications(List<HappyHour> happyHours, DateTime serverTimeUtc)
    {
        List<string> notificationIds = new List<string>();

        foreach (HappyHour happyHour in happyHours)
        {
            // Only happy hours that have not started get a start reminder. One already running
            // still gets a finishing reminder if its time has not passed.
            if (serverTimeUtc < happyHour.StartTime)
            {
                // Schedule notification for happy hour starting
                string startingNotificationId = ScheduleNotification(happyHour, NotificationType.Starting, happyHour.StartTime);
                notificationIds.Add(startingNotificationId);
            }

            // Schedule notification for happy hour finishing
            TimeSpan happyHourDuration = happyHour.EndTime - happyHour.StartTime;
            // The finishing reminder fires at this point, derived from the start time and the
            // duration scaled through Multiply with 0.6, rather than at EndTime.
            DateTime further = happyHour.StartTime + happyHourDuration.Multiply(0.6f);

            // Once the server time has passed that point, no finishing reminder is scheduled.
            if (serverTimeUtc < further)
            {
                string finishingNotificationId = ScheduleNotification(happyHour, NotificationType.Finishing, further); 
                notificationIds.Add(finishingNotificationId);
            }
        }

        // The record is saved even when no ids were scheduled, so the same eTag will not trigger
        // scheduling again.
        NotificationDb db = new NotificationDb()
        {
            ActiveNotifications = notificationIds.ToArray(),
            GamefuelEtag = Rennelor.Tools.Gamefuel.GamefuelCMS.VersionInfo.eTag
        };

        string newJson = JsonConvert.SerializeObject(db);
        PlayerPrefs.SetString(kPlayerPrefsNotificationDb, newJson);
        // Writes the preferences to disk immediately, so the record survives the app being killed.
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Ids are built only from the type name in lower case and the happy hour id, for example
    /// happy_hour_starting_ followed by the id. The same happy hour and type therefore always get
    /// the same id. The start text can be overridden per happy hour, while finishing reminders
    /// always use the localised table text.
    /// </summary>
    private string ScheduleNotification(HappyHour happyHour, NotificationType type, DateTime utcTime)
    {
        string notificationId = "happy_hour_" + type.ToString().ToLower() + "_" + happyHour.Id;
        string text;

        if (type == NotificationType.Starting && happyHour.NotificationStartedTextOverride != null)
        {
            text = happyHour.NotificationStartedTextOverride.Text;
        }
        else
        {
            NotificationId key = new NotificationId(type, happyHour.Type.Type);
            text = Localisation.Localiser.Localise(kNotificationStringIds[key]);
        }

        Dictionary<string, string> dict = BuildTextSubstitutionDict(happyHour);
        string processedText = FormatText(text, dict);

        MainController.Instance.LocalNotifier.ScheduleHappyHourNotification(utcTime, notificationId, processedText);

        return notificationId;
    }




    /// <summary>
    /// Each happy hour type provides exactly one placeholder and its value; an unhandled type
    /// throws.
    /// </summary>
    public static Dictionary<string, string> BuildTextSubstitutionDict(HappyHour happyHour)
    {
        Dictionary<string, string> dict = new Dictionary<string, string>();
        switch (happyHour.Type.Type)
        {
            case HappyHourType.HappyHourTypeId.Energy:
                dict["[ENERGY_COST]"] = happyHour.Type.CostOverride.ToString();
                break;
            case HappyHourType.HappyHourTypeId.Stars:
                dict["[STAR_PERCENT_INCREASE]"] = happyHour.Type.PercentIncrease.ToString();
                break;
            case HappyHourType.HappyHourTypeId.Potions:
                dict["[POTION_NAME]"] = happyHour.Type.Potion.Name;
                break;
            case HappyHourType.HappyHourTypeId.PotionIngredients:
                dict["[POTION_INGREDIENT_COUNT]"] = happyHour.Type.IngredientsPerBonus.ToString();
                break;
            case HappyHourType.HappyHourTypeId.HardCurrency:
                dict["[HARD_CURRENCY_PERCENT_DISCOUNT]"] = happyHour.Type.PercentDiscount.ToString();
                break;
            default:
                throw new Exception("Unhandled happy hour type: " + happyHour.Type.Type);
        }
        return dict;
    }

    /// <summary>
    /// Replaces every occurrence of each key found in the text. A null value leaves its placeholder
    /// in place. For example, "Energy costs [ENERGY_COST]" with the value "2" becomes "Energy costs
    /// 2".
    /// </summary>
    public string FormatText(string text, Dictionary<string, string> dict)
    {
        string newString = text;
        foreach (string key in dict.Keys)
        {
            string value = dict[key];
            if (value != null && newString.Contains(key))
            {
                newString = newString.Replace(key, value);
            }
        }
        return newString;
    }

}
}
