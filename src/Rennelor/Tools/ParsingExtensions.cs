/*
 * Split CMS reference strings at the first dot: "Items.sword" gives group "Items" and id "sword".
 */
using System;

namespace Rennelor.Tools
{
	static public class ParsingExtensions
	{
		static public string GetCmsReferenceGroup(this string s)
		{
			int dot = s.IndexOf(".");
			return dot < 0 ? string.Empty : s.Substring(0, dot);
		}

		static public string GetCmsReferenceId(this string s)
		{
			return s.Substring(s.IndexOf(".") + 1);
		}
	}
}
