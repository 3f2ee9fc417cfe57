using System.Collections.Generic;
using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using Unicorn;

namespace CMS
{
	/// <summary>
	/// Lookup of dialogues by id.
	/// </summary>
	public class DialogueData : Dictionary<string,Dialogue>
	{	
	}

	[CMSKey("dialogue")]
	public class Dialogue : CMSDataGroup
	{
		/// <summary>
		/// Gets the location of the dialogue.
		/// </summary>
		/// <value>The location.</value>
		[CMSReference]
		[CMSField("location")]
		public Location Location { get; private set; }

		/// <summary>
		/// Describes at which position each 
		/// character in this dialogue stands.
		/// </summary>
		/// <value>The character position array.</value>
		[CMSField("character_positioning")]
		public CharacterPositionDefinition[] CharacterPositionArray { get; private set; }

		/// <summary>
		/// Gets the dialogue structure.
		/// </summary>
		/// <value>The dialogue array.</value>
		[CMSField("dialogue")]
		[CMSReference]
		public DialogueEntry[] DialogueArray { get; private set; }

		/// <summary>
		/// Falls back to neutral dialogue music when the field is absent.
		/// </summary>
		[CMSField("music")]
		[CMSDefault(MusicPlayer.MusicType.DialogueMusicNeutral)]
		public MusicPlayer.MusicType Music { get; private set; }

		public override void ValidateData ()
		{
			// Only the upper bound is checked; a negative PortraitIndex is not reported. Character
			// and its PortraitIds must be non-null.
			foreach(DialogueEntry dialogueEntry in DialogueArray)
			{
				int numPortraits = dialogueEntry.Character.PortraitIds.Length;
				
				// Index is zero-based, e.g. three portraits allow 0 to 2, so 3 is reported.
				if(dialogueEntry.PortraitIndex >= numPortraits)
				{
					Debug.LogErrorFormat("CMS VALIDATION: Dialogue entry '{0}' contains a portrait index that does not exist in dialogue '{1}'", dialogueEntry.Id, this.Id);
				}
			}
		}
	}

	/// <summary>
	/// Describes the Position, and identifies the character.
	/// </summary>
	public class CharacterPositionDefinition : CMSDataCollection
	{
		/// <summary>
		/// Position.
		/// </summary>
		public enum Position
		{
			Left,
			Right
		}

		// characters position
		[CMSReference]
		[CMSField("character")]
		public DialogueCharacter Character { get; private set; }

		[CMSField("position")]
		public Position CharacterPosition { get; private set; }
	}
		
	/// <summary>
	/// Lookup of dialogue entries by id.
	/// </summary>
	public class DialogueEntryData : Dictionary<string, DialogueEntry>
	{
	}

	[CMSKey("dialogue_entries")]
	public class DialogueEntry : CMSDataGroup
	{
		/// <summary>
		/// Enter and Exit mark a character joining or leaving during the entry; None leaves the
		/// cast unchanged.
		/// </summary>
		public enum ActionTypes
		{
			None,
			Enter,
			Exit
		}

		[CMSReference]
		[CMSField("character")]
		public DialogueCharacter Character { get; private set; }

		[CMSDefault(false)]
		[CMSField("offscreen_speaker")]
		public bool OffScreenSpeaker { get; private set; }

		[CMSField("portrait_index")]
		public int PortraitIndex { get; private set; }

		/// <summary>
		/// If this is specified, it will override the character name in the dialogue box. 
		/// </summary>
		/// <value>The name of the override.</value>
		[CMSField("override_name")]
		public string OverrideName { get; private set; }

		/// <summary>
		/// Gets the text of this dialogue entry.
		/// </summary>
		/// <value>The text.</value>
		[CMSField("text")]
		public string Text { get; private set; }

		/// <summary>
		/// Some characters will speak differently if they're communicating to the witch.
		/// </summary>
		/// <value>The witch text.</value>
		[CMSField("witch_text")]
		public string WitchText { get; private set; }		

		[CMSField("action")]
		public ActionTypes ActionType { get; private set; }

        [CMSReference]
        [CMSField("identifier")]
        public Identifier Identifier { get; private set; }
	}

	public static class DialogueDataUtils
	{
		/// <summary>
		/// Matches on character id, not reference; a character with no entry defaults to Left.
		/// </summary>
		public static CharacterPositionDefinition.Position GetPositionForCharacter(CharacterPositionDefinition[] characterPositionArray, DialogueCharacter character)
		{
			foreach(CharacterPositionDefinition characterPositionDef in characterPositionArray)
			{
				if(characterPositionDef.Character.Id == character.Id)
				{
					return characterPositionDef.CharacterPosition;
				}
			}

			return CharacterPositionDefinition.Position.Left;
		}

		/// <summary>
		/// Gets the identifiers from dialogue.
		/// </summary>
		/// <returns>The identifiers from dialogue.</returns>
		/// <param name="dialogue">Dialogue.</param>
		public static Identifier[] GetIdentifiersFromDialogue(Dialogue dialogue) 
		{
			// Entries without an identifier are skipped; order follows the dialogue.
			var identifiers = new List<Identifier>();
			
			foreach(var dialogEntry in dialogue.DialogueArray) 
			{
				if(dialogEntry.Identifier != null) 
				{
					identifiers.Add(dialogEntry.Identifier);
				}
			}

			return identifiers.ToArray();
		}

		/// <summary>
		/// Gets the identifiers from all dialogue in a case element
		/// </summary>
		/// <returns>The identifiers from case element.</returns>
		/// <param name="caseElement">Case element.</param>
		public static Identifier[] GetIdentifiersFromCaseElement(CaseElement caseElement) {
			// Collected intro first, then outro, then the action's own dialogue, which is not the
			// order they are played in.
			var identifiers = new List<Identifier>();
			
			if(caseElement.IntroDialogue != null) {
				identifiers.AddRange(GetIdentifiersFromDialogue(caseElement.IntroDialogue));
			}
			if(caseElement.OutroDialogue != null) {
				identifiers.AddRange(GetIdentifiersFromDialogue(caseElement.OutroDialogue));
			}
			if(caseElement.CaseAction.ActionType == CaseAction.SceneType.Dialogue) {
				identifiers.AddRange(GetIdentifiersFromDialogue(caseElement.CaseAction.DialogueData));
			}
			
			return identifiers.ToArray();
		}
	}

}
