/*
 * Describes case elements loaded from the CMS. Each has a description, a star requirement,
 * optional dependencies on other case elements, intro and outro dialogues and a case action.
 */
using System.Collections.Generic;
using Rennelor.Tools;
using UnityEngine;

namespace CMS
{
	public class CaseElementsData : Dictionary<string, CaseElement>
	{

	}
	
	// -- Container elements for all case data
	[CMSKey("case_elements")]
	public class CaseElement : CMSDataGroup
	{
		[CMSField("element_description")]
		public string Description { get; private set; }

		[CMSField("stars_required")]
		public int StarsRequired { get; private set; }

		/// <summary>
		/// Dependencies default to null rather than an empty array, so readers must check for null
		/// before iterating.
		/// </summary>
		[CMSField("dependencies")]
		[CMSReference]
		[CMSDefault(null)]
		public CaseElement[] Dependencies { get; private set; }

		[CMSField("intro_dialogue")]
		[CMSReference]
		public Dialogue IntroDialogue { get; private set; }

		[CMSField("outro_dialogue")]
		[CMSReference]
		public Dialogue OutroDialogue { get; private set; }

		[CMSField("case_action")]
		public CaseAction CaseAction { get; private set; }
	}
}
