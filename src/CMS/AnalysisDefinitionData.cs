/*
 * Declares analysis definitions loaded from the CMS and keyed by id. Each names a clue to analyse,
 * a referenced analysis time and optional waiting and complete strings, and it turns the
 * referenced time from minutes into seconds for callers.
 */
using System.Collections.Generic;
using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using CMS;

namespace CMS
{
	public class AnalysisDefinitionData : Dictionary<string, AnalysisDefinition>
	{

	}

	[CMSKey("analysis_definition")]
	public class AnalysisDefinition : CMSDataGroup
	{

		[CMSField("name")]
		public string Name { get; private set; }

		[CMSReference]
		[CMSField("time_to_analyse")]
		public AnalysisTime TimeToAnalyse { get; private set; }

		[CMSReference]
		[CMSField("clue_to_analyse")]
		public Clue ClueToAnalyse { get; private set; }

		[CMSField("custom_waiting_string")]
		public string CustomWaitingString { get; private set; }

		[CMSField("custom_complete_string")]
		public string CustomCompleteString { get; private set; }


		public float TimeToAnalyseMins
		{
			get
			{
				return TimeToAnalyse.TimeToAnalyseMins;
			}
		}

		public float TimeToAnalyseSecs
		{
			get
			{
				// Rounds up to a whole second. For example, 1.25 minutes gives 75, and 1.01
				// minutes gives 60.6, which becomes 61. It needs the TimeToAnalyse reference to be
				// set.
				return Mathf.CeilToInt(60.0f * TimeToAnalyse.TimeToAnalyseMins);
			}
		}
	}

}
