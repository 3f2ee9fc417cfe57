using Rennelor.Tools;

namespace CMS
{
	/// <summary>
	/// The game partners every scene leaderboard lists beside the player's friends.
	/// </summary>
	[CMSKey("leaderboards_settings")]
	public class LeaderboardsSettings : CMSDataGroup
	{
		[CMSField("fake_leaders")]
		public FakeLeader[] FakeLeaders { get; private set; }
	}

	public class FakeLeader : CMSDataCollection
	{
		[CMSReference]
		[CMSField("partner")]
		public Partner Partner { get; private set; }
	}
}
