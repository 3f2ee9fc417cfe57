using System;
using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using Unicorn;

namespace CMS
{
	/// <summary>
	/// Defines the action within a case that happens in between flavour dialogue.
	/// </summary>
	public class CaseAction : CMSDataCollection
	{
		/// <summary>
		/// Selects which definition reference a CaseAction is expected to carry; the values are
		/// read from the "scene_type" field, so renaming or reordering them can change how stored
		/// content maps onto them.
		/// </summary>
		public enum SceneType
		{
			Dialogue,
			HiddenObject,
			Analysis,
			Minigame,
			BeastIdentification,
			BeastQuests,
			HiddenObjectSceneSelection,
			CompleteCase
		}

		/// <summary>
		/// Gets the type of the scene to trigger before the flavour dialogue.
		/// </summary>
		/// <value>The type of the action.</value>
		[CMSField("scene_type")]
		public SceneType ActionType { get; private set; }

		/// <summary>
		/// Used for serverside system of tracking progression automatically
		/// 1) Can be used to signify automatic progression to the next case
		/// 2) Lets the server know that this case represents a major unlock point for new Hidden Object scenes. 
		/// </summary>
		[CMSDefault(false)]
		[CMSField("is_chapter_transition")]
		public bool IsChapterTransition { get; private set; }

		/// <summary>
		/// Used for serverside system of tracking progression. Some case elements just progress automatically
		/// 1) In a different view, e.g. map view, cutscene duration, talk to witch, talk to inspector
		/// 2) To tell the player they should return to the case, e.g. "Go back to the case to continue.."
		/// </summary>
		[CMSDefault(false)]
		[CMSField("trigger_automatically")]
		public bool TriggerAutomatically { get; private set; }

		/// <summary>
		/// If true, it is a task, otherwise, just a flavour case element.
		/// </summary>
		public bool IsTask {
			get {
				// An action counts as a task only when it neither marks a chapter transition nor
				// triggers automatically; either flag alone makes it flavour.
				return !IsChapterTransition && !TriggerAutomatically;
			}
		}

		/// <summary>
		/// If ActionType == Dialogue, then data about the dialogue.
		/// </summary>
		/// <value>The dialogue data.</value>
		[CMSDefault(null)]
		[CMSReference]
		[CMSField("dialogue_definition")]
		public Dialogue DialogueData { get; private set; }


		/// <summary>
		/// If ActionType == HiddenObject, then data about the hidden object scene.
		/// </summary>
		/// <value>The hidden object scene definition.</value>
		[CMSDefault(null)]
		[CMSReference]
		[CMSField ("hidden_object_definition")]
		public HiddenObjectSceneDefinition HiddenObjectSceneDefinition { get; private set; }

		/// <summary>
		/// Gets the clues which this action awards to the player
		/// </summary>
		/// <value>The clue ids.</value>
		[CMSDefault(null)]
		[CMSReference]
		[CMSField("clues")]
		public Clue[] Clues { get; private set; }

		/// <summary>
		/// Gets the clue id of the clue to resolve (if any exists).
		/// </summary>
		/// <value>The clue to resolve.</value>
		[CMSDefault(null)]
		[CMSReference]
		[CMSField("clue_to_resolve")]
		public Clue ClueToResolve { get; private set; }

		/// <summary>
		/// Gets the analysis definition.
		/// </summary>
		/// <value>The analysis definition.</value>
		[CMSDefault(null)]
		[CMSReference]
		[CMSField("analysis_definition")]
		public AnalysisDefinition AnalysisDefinition { get; private set; }

		/// <summary>
		/// Gets the minigame definition.
		/// </summary>
		/// <value>The minigame definition.</value>
		[CMSDefault(null)]
		[CMSReference]
		[CMSField("minigame_definition")]
		public MinigameDefinition MinigameDefinition { get; private set; }

		/// <summary>
		/// Gets the beast identification definition.
		/// </summary>
		/// <value>The beast identification definition.</value>
		[CMSDefault(null)]
		[CMSReference]
		[CMSField("beast_identification_definition")]
		public BeastIdentificationSceneDefinition BeastIdentificationDefinition { get; private set; }
	}
}
