using System.Collections.Generic;
using Rennelor.Tools;

namespace CMS
{
	public class MinigamesRankData : Dictionary<string, MinigamesRank>
	{
	}

	/// <summary>
	/// A rank given for finishing a minigame within MaxSeconds, with its energy reward.
	/// </summary>
	[CMSKey("minigame_ranks")]
	public class MinigamesRank : CMSDataGroup
	{
		[CMSField("rank_name")]
		public string RankName { get; private set; }

		[CMSField("max_seconds")]
		public float MaxSeconds { get; private set; }

		[CMSField("score_reward")]
		public int ScoreReward { get; private set; }
	}
}
