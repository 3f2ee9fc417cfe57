/*
 * Maps rarity pool ids to RarityPool records from the rarity_pools CMS key, each carrying an
 * integer probability.
 */
using System.Collections.Generic;

namespace CMS
{
	public class RarityPoolData : Dictionary<string, RarityPool>
	{
	}


	[Rennelor.Tools.CMSKey("rarity_pools")]
	public class RarityPool : Rennelor.Tools.CMSDataGroup 
	{
		[Rennelor.Tools.CMSField("probability")]
		public int Probability;
	}
}
