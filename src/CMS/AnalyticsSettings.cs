/*
 * Holds the analytics tracking level from the CMS, one of four settings from None to Full.
 */
using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using CMS;

namespace CMS
{
	[CMSKey("analytics_settings")]
	public class AnalyticsSettings : CMSDataGroup
	{
		
		public enum TrackingType
		{
			None,
			Minimal,
			Reduced,
			Full
		}
		
		[CMSField("analytics_type")]
		public TrackingType AnalysisType;
	}
}
