/*
 * Holds the rate_app_settings CMS record, which configures a prompt asking players to rate the
 * app. It covers per-platform switches and store links, which game events may trigger the prompt,
 * how many sessions and days must pass between prompts, and a limit on deferrals. The last fields
 * pick a referenced dialogue character and set how its sprite is shown. Those display fields are
 * public fields with defaults that apply when the data leaves them out.
 */
using Newtonsoft.Json;

namespace CMS
{
    [Rennelor.Tools.CMSKey("rate_app_settings")]
    public class RateAppSettings : Rennelor.Tools.CMSDataGroup
    {
        // Dialog Prompt Settings
        [Rennelor.Tools.CMSField("ios_enabled")]
        public bool IOS_Enabled { get; private set; }

        [Rennelor.Tools.CMSField("android_enabled")]
        public bool AndroidEnabled { get; private set; }

        [Rennelor.Tools.CMSField("ios_appid")]
        public string IOS_AppID { get; private set; }

        [Rennelor.Tools.CMSField("android_url")]
        public string AndroidURL { get; private set; }

        [Rennelor.Tools.CMSField("ios_url")]
        public string IOS_URL { get; private set; }

        [Rennelor.Tools.CMSField("app_invite_url")]
        public string AppInviteURL { get; private set; }

        [Rennelor.Tools.CMSField("app_image_url")]
        public string AppImageURL { get; private set; }

        /// <summary>
        /// Each trigger flag enables one game event as a moment to show the prompt.
        /// </summary>
        [Rennelor.Tools.CMSField("trigger_after_case_completion")]
        public bool TriggerAfterCaseCompletion { get; private set; }

        [Rennelor.Tools.CMSField("trigger_after_identifying_beast")]
        public bool TriggerAfterBeastIdentification { get; private set; }

        [Rennelor.Tools.CMSField("trigger_after_all_stars_in_case")]
        public bool TriggerAfterAllStarsInCase { get; private set; }

        [Rennelor.Tools.CMSField("trigger_after_reaching_level")]
        public bool TriggerAfterLevelUp { get; private set; }

        [Rennelor.Tools.CMSField("sessions_between_prompts")]
        public int SessionsBetweenPrompts { get; private set; }

        [Rennelor.Tools.CMSField("days_between_prompts")]
        public int DaysBetweenPrompts { get; private set; }

        [Rennelor.Tools.CMSField("days_until_first_shown")]
        public int DaysUntilFirstShown { get; private set; }

        /// <summary>
        /// The attribute string must match the key in the data character for character, so this key
        /// cannot be renamed here alone.
        /// </summary>
        [Rennelor.Tools.CMSField("level_trigger_every_after_specfied_level")]
        public bool TriggerForGreaterThanOrEqualLevel { get; private set; }

        [Rennelor.Tools.CMSField("trigger_level")]
        public int TriggerLevel { get; private set; }

        /// <summary>
        /// CheckMaybeLaterLimit switches the MaybeLaterLimit count on; the count has no default, so
        /// it holds whatever the data supplies.
        /// </summary>
        [Rennelor.Tools.CMSField("check_later_limit")]
        public bool CheckMaybeLaterLimit { get; private set; }

        [Rennelor.Tools.CMSField("maybe_later_limit")]
        public int MaybeLaterLimit { get; private set; }

        /// <summary>
        /// Null when the data names no character.
        /// </summary>
        [Rennelor.Tools.CMSField("character")]
        [Rennelor.Tools.CMSReference]
        [Rennelor.Tools.CMSDefault(null)]
        public DialogueCharacter Character { get; private set; }

        // Dialog Display Settings
        [Rennelor.Tools.CMSDefault(0)]
        [Rennelor.Tools.CMSField("character_sprite_index")]
        public int CharacterSpriteIndex;

        /// <summary>
        /// Scale defaults to 1, which leaves the sprite at its normal size when unset; flip and
        /// rotation default to off and zero.
        /// </summary>
        [Rennelor.Tools.CMSDefault(1f)]
        [Rennelor.Tools.CMSField("character_scale")]
        public float CharacterScale;

        [Rennelor.Tools.CMSDefault(false)]
        [Rennelor.Tools.CMSField("character_flip_horizontally")]
        public bool CharacterFlippedHorizontally;

        [Rennelor.Tools.CMSDefault(0f)]
        [Rennelor.Tools.CMSField("character_z_rotation")]
        public float CharacterZRotation;
    }
}
