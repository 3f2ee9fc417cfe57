/*
 * Maps ids to Skill records from the skills CMS key. Each skill names a bonus type together with a
 * float boost multiplier and an integer increase value.
 */
using System;
using System.Collections.Generic;

namespace CMS
{
	public class SkillData : Dictionary<string, Skill>
	{
	}

	[Rennelor.Tools.CMSKey("skills")]
	public class Skill : Rennelor.Tools.CMSDataGroup
	{
		/// <summary>
		/// Implicit values run in declared order from xp_boost = 0 to
		/// mirrored_object_base_score_boost = 12.
		/// </summary>
		public enum Types
		{
			xp_boost,
			energy_cap_increase,
			score_multiplier_cap_increase,
			sc_boost,
			hidden_object_base_score_boost,
			time_bonus_boost,
			hint_bonus_boost,
			hint_speed_boost,
			bonus_ingredient_discovery_chance_boost,
			bonus_sc_discovery_chance_boost,
			timed_object_base_score_boost,
			difference_object_base_score_boost,
			mirrored_object_base_score_boost
		}
		
		[Rennelor.Tools.CMSField("bonus_type")]
		public Types Type;
		
		[Rennelor.Tools.CMSField("boost_multiplier")]
		public float BoostMultiplier;
		
		[Rennelor.Tools.CMSField("increase_value")]
		public int IncreaseValue;
	}
}
