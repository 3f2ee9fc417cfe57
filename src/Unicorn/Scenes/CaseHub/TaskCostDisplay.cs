/*
 * Holds a task's currency and cost and turns them into display text: empty for free tasks, the
 * plain number for energy and stars, and an hours:minutes:seconds string for time costs given in
 * minutes.
 */
using System;
using Rennelor;
using UnityEngine;
using CMS;

namespace Unicorn.Scenes.CaseHub
{
    public struct TaskCostDisplay
    {
        public Currency Currency { get; set; }
        public float Cost { get; set; }

        public String CostString
        {
            get
            {
                switch (Currency)
                {
                    case Currency.Free:
                        return String.Empty;
                    case Currency.Energy:
                    case Currency.Stars:
                        return Cost.ToString();
                    case Currency.Time:
                        return GetTimeString(TimeSpan.FromMinutes(Cost));
                    default:
                        // Any currency not listed above throws when CostString is read.
                        throw new Exception("Unhandled Currency type '" + Currency + "'!");
                }
            }
        }

        public static string GetTimeString(TimeSpan timeSpan)
        {
            // The fields are not zero-padded, so a cost of 61.5 minutes shows as 1:1:30.
            return string.Format(@"{0:%h\:%m\:%s}", timeSpan);
        }
    }
}
