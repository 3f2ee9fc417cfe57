using System.Linq;

using Rennelor;
using UnityEngine;

using Newtonsoft.Json.Linq;
using Rennelor.Tools;
using CMS;

namespace CMS
{
    [CMSKey("hidden_object_scene_settings")]
    public class HiddenObjectSceneSettings : CMSDataGroup
    {
        /// <summary>
        /// Scale applied to item tap colliders. The additional size below is a further tap
        /// tolerance setting.
        /// </summary>
        [CMSField("collider_scale_factor")]
        public float ColliderScaleFactor { get; private set; }

        [CMSField("collider_additional_size")]
        public float ColliderAdditionalSize { get; private set; }

        // When a player taps in the vicinity of an item but doesn't hit it,
        // we penalize them by reducing the score they have for that item as
        // a "mistap" penalty. Expressed as a factor from 0 to 1.

        [CMSField("mistap_penalty")]
        public float MistapPenalty { get; private set; }

        // The score individual items are worth. When the user taps on an item
        // they are awarded the product of this number with the hint multiplier
        // and the time multiplier (if any)

        [CMSField("base_score_per_item")]
        public int BaseScorePerItem { get; private set; }

        // Multiplier awarded to user for each unused hint at the end of the game.
        // Expressed as a raw multiplier (don't divide by 100);

        [CMSField("base_score_per_hint_left")]
        public int BaseScorePerHintLeft { get; private set; }

        // Table of cooldowns for various multiplier levels

        [CMSField("multiplier_cooldown_2x")]
        public float MultiplierCooldown2X { get; private set; }

        /// <summary>
        /// Cooldown for the 3x multiplier, in the same unit as the 2x value.
        /// </summary>
        [CMSField("multiplier_cooldown_3x")]
        public float MultiplierCooldown3X { get; private set; }

        [CMSField("multiplier_cooldown_4x")]
        public float MultiplierCooldown4X { get; private set; }

        [CMSField("multiplier_cooldown_5x")]
        public float MultiplierCooldown5X { get; private set; }

        [CMSField("multiplier_cooldown_6x")]
        public float MultiplierCooldown6X { get; private set; }

        /// <summary>
        /// Beyond 6x, each level multiplies the 6x cooldown by (1 - this fraction).
        /// </summary>
        [CMSField("multiplier_overload_falloff_fraction")]
        public float MultiplierOverloadFalloffFraction { get; private set; }

        [CMSField("max_multiplier_base")]
        public int MaxMultiplierBase { get; private set; }

        // The number of hints the player has available to use on day 0
        [CMSField("hints_available")]
        public int HintsAvailable { get; private set; }

        // The cap for hints available
        [CMSField("max_hints_available")]
        public int MaxHintsAvailable { get; private set; }

        // The duration of time before the first hint becomes available (and again
        // for each subsequent hint)
        [CMSField("hint_cooldown_duration")]
        public int HintCooldownDuration { get; private set; }

        // Time (in ms) since the match was started before hints will be activated.
        [CMSField("base_hint_activation_time")]
        public float BaseHintActivationTime { get; private set; }

        /// <summary>
        /// Public fields rather than properties, but they are filled by the same CMS field mapping.
        /// </summary>
        [CMSField("time_to_wait_after_object_found_for_hint")]
        public int SecondsToWaitForPulseHint;
        [CMSField("hint_pulse_interval")]
        public int SecondsBetweenHintPulses;

        // --- Score Modifier --- //

        [CMSField("potions")]
        [CMSReference]
        public Potion[] PotionsAvailable;

        // --- TIME BONUS --- //

        // To determine the time bonus the player should get for finding an item, we use
        // the time it took them to find the item, divided by the multiplier. This number
        // should then be compared with the following array

        [CMSField("items_per_second_multiplier")]
        public float ItemsPerSecondMultiplier { get; private set; }

        // Default for whenever the time until item found/multiplier score exceeds all time brackets
        [CMSField("default_time_bonus")]
        public int DefaultTimeBonus { get; private set; }

        /// <summary>
        /// Thresholds in seconds per item. They are sorted ascending at use, so their order in the
        /// data does not matter.
        /// </summary>
        [CMSField("time_bonus_intervals")]
        public TimeBonusInterval[] TimeBonusIntervals { get; private set; }



        // -- EXTRA MODE MODIFIER -- //
        // The percentage of the total score awarded for the new modes
        [CMSField("hidden_object_score_modifier_percentage")]
        public float HiddenObjectScoreModifierPercentage { get; private set; }

        /// <summary>
        /// Percentage applied to bonus mode star boundaries. The timed and spot the difference
        /// settings below work the same way.
        /// </summary>
        [CMSField("mirror_mode_score_modifier_percentage")]
        public float MirrorModeScoreModifierPercentage { get; private set; }

        [CMSField("timed_mode_score_modifier_percentage")]
        public float TimedModeScoreModifierPercentage { get; private set; }

        [CMSField("spot_the_difference_mode_score_modifier_percentage")]
        public float SpotTheDifferenceScoreModifierPercentage { get; private set; }
        
    }

    /// <summary>
    /// A bracket: finding items faster than SecondsPerItem earns Bonus.
    /// </summary>
    public class TimeBonusInterval : CMSDataCollection
    {
        [CMSField("seconds_per_item")]
        public float SecondsPerItem { get; private set; }

        [CMSField("bonus")]
        public int Bonus { get; private set; }
    }
}
