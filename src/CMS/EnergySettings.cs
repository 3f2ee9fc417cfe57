using System.Linq;

using Rennelor;
using CMS;
using Newtonsoft.Json;
using Rennelor.Tools;

namespace CMS
{
    [CMSKey("energy_settings")]
    public class EnergySettings : CMSDataGroup
    {
        // The max amount of energy a player can have downloaded from gamefuel
        [CMSField("max_energy")]
        public int MaxEnergy { get; private set; }

        /// <summary>
        /// Absolute ceiling on stored energy. Gifts and rewards are clamped against this, while
        /// MaxEnergy only bounds refills.
        /// </summary>
        [CMSField("hard_cap")]
        public int HardCap { get; private set; }

        // Rate at which energy recharges, expressed as energy units per minute
        [CMSField("recharge_rate_per_minute")]
        public float RechargeRatePerMinute { get; private set; }

        // Cost, in energy, of starting a hidden object scene
        [CMSField("hidden_object_search_cost")]
        public int HiddenObjectSceneSearchCost { get; private set; }

        /// <summary>
        /// Scene search cost once the scene's bronze tier is complete. Silver and gold below follow
        /// the same pattern.
        /// </summary>
        [CMSField("hidden_object_search_cost_bronze_complete")]
        public int HiddenObjectSceneSearchCostBronzeComplete { get; private set; }

        [CMSField("hidden_object_search_cost_silver_complete")]
        public int HiddenObjectSceneSearchCostSilverComplete { get; private set; }

        [CMSField("hidden_object_search_cost_gold_complete")]
        public int HiddenObjectSceneSearchCostGoldComplete { get; private set; }

        // How much energy we give the user when they successfully complete a case
        [CMSField("energy_rewarded_per_level_up")]
        public int EnergyRewardedPerLevelUp { get; private set; }

        // How much energy we give to a case partner when the user completes their dynamic case
        [CMSField("energy_rewarded_to_scene_partner")]
        public int EnergyRewardedToScenePartner { get; private set; }

        // How much energy we give our friend when they request from us
        [CMSField("energy_gifted_to_friend")]
        public int EnergyGiftedToFriend { get; private set; }

        // How much free energy are begged for after we start a case through the PlayCaseIntroScreen
        [CMSField("default_minigame_energy")]
        public int DefaultMinigameEnergy { get; private set; }
    }
}
