/*
 * Maps CMS ids to named analysis durations. Each stores minutes, which AnalysisDefinition converts
 * into seconds.
 */
using System.Collections.Generic;
using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using CMS;

namespace CMS
{
	public class AnalysisTimesData : Dictionary<string, AnalysisTime>
	{

	}

	[CMSKey("analysis_times")]
	public class AnalysisTime : CMSDataGroup
	{
		[CMSField("name")]
		public string Name { get; private set; }

		[CMSField("time_to_analyse")]
		public float TimeToAnalyseMins { get; private set; }
	}
}
