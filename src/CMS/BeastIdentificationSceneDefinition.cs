/*
 * Defines a beast identification scene from the CMS. It lists the identifiers to use, the
 * candidate beasts each paired with a dialogue, the one correct beast and the background music.
 */
using System.Collections.Generic;
using UnityEngine;
using Rennelor.Tools;

namespace CMS
{
	public class BeastIdentificationSceneDefinitionData : Dictionary<string, BeastIdentificationSceneDefinition>
	{

	}

	[CMSKey("beast_identification_scene_definition")]
	public class BeastIdentificationSceneDefinition : CMSDataGroup
	{
		[CMSReference]
		[CMSField("identifiers")]
		public Identifier[] Identifiers { get; private set; }

		[CMSField("beasts")]
		public BeastEntry[] Beasts { get; private set; }

		[CMSField("correct_beast")]
		[CMSReference]
		public Beast CorrectBeast { get; private set; }

		#region Music

		/// <summary>
		/// CMSDefault supplies HOGMinigameNeutral as the music value when the entry does not set
		/// one.
		/// </summary>
		[CMSDefault(MusicPlayer.MusicType.HOGMinigameNeutral)]
		[CMSField("music")]
		public MusicPlayer.MusicType Music { get; private set; }

		#endregion // Music
	}

	/// <summary>
	/// One candidate in a scene, pairing a referenced beast with a referenced dialogue.
	/// </summary>
	public class BeastEntry : CMSDataCollection
	{
		[CMSField("beast")]
		[CMSReference]
		public Beast Beast { get; private set; }

		[CMSReference]
		[CMSField("dialogue")]
		public Dialogue Dialogue { get; private set; }
	}
}
