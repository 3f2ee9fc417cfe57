/*
 * Maps ids to Tips records from the tips key. GetTips returns every tip text in dictionary
 * enumeration order and, unlike the name lists, does not sort them.
 */
using System.Collections.Generic;

namespace CMS
{
	public class TipData : Dictionary<string, Tips>
	{
		public List<string> GetTips()
		{
			List<string> tips = new List<string>();

			foreach (string key in Keys)
			{
				tips.Add(this[key].Tip);
			}

			return tips;
		}
	}

	[Rennelor.Tools.CMSKey("tips")]
	public class Tips : Rennelor.Tools.CMSDataGroup
	{
		[Rennelor.Tools.CMSField("tip")]
		public string Tip { get; private set; }

		public Tips()
		{

		}

	}
}
