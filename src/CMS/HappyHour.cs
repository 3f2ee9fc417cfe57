/*
 * Defines CMS happy hour entries, each with a start and end time, a type record describing what
 * the event boosts, and optional game string references that override notification text. The type
 * record pairs an enum of what is affected with per-kind fields: cost override, scene scope,
 * percent increase or discount, a potion reference and ingredients per bonus. Fields a given kind
 * does not use fall back to their declared defaults.
 */
using System;
using Rennelor;
using UnityEngine;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Rennelor.Tools;

namespace CMS
{
    #region general_happy_hour

    public class HappyHourData : Dictionary<string, HappyHour>
    {

    }

    [CMSKey("happy_hours")]
    public class HappyHour : CMSDataGroup
    {
        [CMSField("start_time")]
        public DateTime StartTime { get; private set; }

        [CMSField("end_time")]
        public DateTime EndTime { get; private set; }

        [CMSField("type")]
        public HappyHourType Type { get; private set; }

		/// <summary>
		/// A null default lets an entry omit the override, so readers must handle a null string
		/// here and in the 60 percent override below.
		/// </summary>
		[CMSReference]
		[CMSDefault(null)]
		[CMSField("notification_started_text_override")]
		public GameString NotificationStartedTextOverride { get; private set; }
		
		[CMSReference]
		[CMSDefault(null)]
		[CMSField("notification_60percent_text_override")]
		public GameString Notification60PercentTextOverride { get; private set; }

        // --- ICMSDataVerification --- //

        public override void ValidateData()
        {
            // Equal start and end times also count as invalid. A bad entry is only logged, so it
            // still loads.
            if (EndTime <= StartTime)
            {
                Debug.LogErrorFormat("CMS VALIDATION: Happy Hour '{0}' has invalid date orders! {1} <= {2}", Id, EndTime, StartTime);                
            }
        }
    }

    #endregion

    #region happy_hour_type

    public class HappyHourType : CMSDataCollection
    {
        public enum HappyHourTypeId
        {
            Energy = 0,
            Stars = 1,
            Potions = 2,
            PotionIngredients = 3,
            HardCurrency = 4
        }

        public enum SceneTypeId
        {
            Unset = 0,
            All = 1,
            PreviouslyCompletedCase = 2
        }

        [CMSField("type")]
        public HappyHourTypeId Type { get; private set; }

        [CMSDefault(0)]
        [CMSField("cost_override")]
        public int CostOverride { get; private set; }

        [CMSField("scene_type")]
        [CMSDefault(SceneTypeId.Unset)]
        public SceneTypeId SceneType { get; private set; }

        [CMSDefault(0)]
        [CMSField("percent_increase")]
        public float PercentIncrease { get; private set; }

        [CMSDefault(null)]
        [CMSReference]
        [CMSField("potion")]
        public Potion Potion { get; private set; }

        [CMSField("ingredients_per_bonus")]
        [CMSDefault(0)]
        public int IngredientsPerBonus { get; private set; }

        [CMSField("percent_discount")]
        [CMSDefault(0)]
        public float PercentDiscount { get; private set; }
    }

    #endregion
}
