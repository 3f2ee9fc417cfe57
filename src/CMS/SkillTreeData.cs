using System.Collections.Generic;

namespace CMS
{
	public class SkillTreeData : Dictionary<string, SkillTree>
	{
	}

	[Rennelor.Tools.CMSKey("skill_tree")]
	public class SkillTree : Rennelor.Tools.CMSDataGroup
	{
		[Rennelor.Tools.CMSField("upgrade_tiers")]
		[Rennelor.Tools.CMSDefault(null)] //prevents unicorn schema validation from stopping data updates
		public UpgradeTier[] SkillTreeArray;
	}

	/// <summary>
	/// One tier of the skill tree; it holds the upgrades offered at that tier.
	/// </summary>
	public class UpgradeTier : Rennelor.Tools.CMSDataCollection
	{
		[Rennelor.Tools.CMSField("upgrades_for_tier")]
		[Rennelor.Tools.CMSReference]
		[Rennelor.Tools.CMSDefault(null)] //prevents unicorn schema validation from stopping data updates
		public UpgradeDefinition[] UpgradesForTier;
	}
}
