using System.Collections.Generic;
using Rennelor.Tools;

namespace CMS
{
	public class MinigameDefinitionsData : Dictionary<string, MinigameDefinition>
	{
	}

	/// <summary>
	/// A minigame task: the spell cast before it, the clue it resolves, its music, the scene
	/// definition of its type and the ranks awarded by completion time.
	/// </summary>
	[CMSKey("minigame_definitions")]
	public class MinigameDefinition : CMSDataGroup
	{
		public enum Types
		{
			Jigsaw,
			Rub,
			Codex
		}

		[CMSReference]
		[CMSField("spell")]
		public Spell Spell { get; private set; }

		[CMSReference]
		[CMSField("clue_resolved")]
		public Clue ClueResolved { get; private set; }

		[CMSDefault(MusicPlayer.MusicType.HOGMinigameNeutral)]
		[CMSField("music")]
		public MusicPlayer.MusicType Music { get; private set; }

		[CMSField("minigame_type_definitions")]
		public MinigameTypeDefinitions TypeDefinitions { get; private set; }

		/// <summary>
		/// Ordered from the fastest to the slowest time limit.
		/// </summary>
		[CMSReference]
		[CMSField("ranks")]
		public MinigamesRank[] Ranks { get; private set; }

		/// <summary>
		/// The first rank whose time limit the completion time is within, or null when the time is
		/// over every limit.
		/// </summary>
		public MinigamesRank GetRank(float seconds)
		{
			for (int i = 0; i < Ranks.Length; i++)
			{
				if (Ranks[i] != null && seconds <= Ranks[i].MaxSeconds)
				{
					return Ranks[i];
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Only the definition matching Type is set; the others stay null.
	/// </summary>
	public class MinigameTypeDefinitions : CMSDataCollection
	{
		[CMSField("minigame_type")]
		public MinigameDefinition.Types Type { get; private set; }

		[CMSDefault(null)]
		[CMSReference]
		[CMSField("codex_definition")]
		public CodexDefinition CodexDefinition { get; private set; }

		[CMSDefault(null)]
		[CMSReference]
		[CMSField("jigsaw_scene_definition")]
		public JigsawSceneDefinition JigsawSceneDefinition { get; private set; }

		[CMSDefault(null)]
		[CMSReference]
		[CMSField("rub_scene_definition")]
		public RubSceneDefinition RubSceneDefinition { get; private set; }
	}
}
