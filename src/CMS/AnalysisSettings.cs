/*
 * Holds the CMS table of analysis skip costs and picks the cost that matches the hours still
 * remaining.
 */
using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using CMS;

namespace CMS
{
	[CMSKey("analysis_settings")]
	public class AnalysisSettings : CMSDataGroup
	{
		[CMSField("cost_to_skip")]
		public SkipCost[] SkipCosts;

		public int GetSkipCost(float hoursRemaining)
		{
			int skipCost = 0;
			
			float relevancyTime = 0;
			
			for (int i=0, l=SkipCosts.Length; i<l; ++i)
			{
				// Keeps the entry with the largest MinimumTime strictly below hoursRemaining, and
				// on ties the later entry wins. With entries 0h→5 and 2h→10, three hours left
				// gives 10 and exactly two hours gives 5. If no entry qualifies, the result is 0.
				if (SkipCosts[i].MinimumTime < hoursRemaining && SkipCosts[i].MinimumTime >= relevancyTime)
				{
					relevancyTime = SkipCosts[i].MinimumTime;
					skipCost = SkipCosts[i].Cost;
				}
			}
			
			return skipCost;
		}
	}


	public class SkipCost : CMSDataCollection
	{
		[CMSField("cost")]
		public int Cost { get; private set; }
		
		[CMSField("minimum_time")]
		public float MinimumTime { get; private set; }
	}
}
