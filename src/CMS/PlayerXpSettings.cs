using Rennelor.Tools;

namespace CMS
{
	/// <summary>
	/// Experience needed for each level and experience given for each kind of task.
	/// </summary>
	[CMSKey("player_xp_settings")]
	public class PlayerXpSettings : CMSDataGroup
	{
		/// <summary>
		/// Experience needed to finish each level, starting with level 1.
		/// </summary>
		[CMSField("level_thresholds")]
		public int[] LevelThresholds { get; private set; }

		[CMSField("level_cap")]
		public int LevelCap { get; private set; }

		[CMSField("gain_per_chapter")]
		public int GainPerChapter { get; private set; }

		[CMSField("gain_per_search_task")]
		public int GainPerSearchTask { get; private set; }

		[CMSField("gain_per_consultation")]
		public int GainPerConsultation { get; private set; }

		[CMSField("gain_per_minigame")]
		public int GainPerMinigame { get; private set; }

		[CMSField("gain_per_dialogue")]
		public int GainPerDialogue { get; private set; }

		[CMSField("gain_per_case")]
		public int GainPerCase { get; private set; }

		/// <summary>
		/// A hidden object score is divided by this to give experience.
		/// </summary>
		[CMSField("search_score_divider")]
		public int SearchScoreDivider { get; private set; }
	}
}
