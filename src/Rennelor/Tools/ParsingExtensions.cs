using System;

namespace Rennelor.Tools
{
	/// <summary>
	/// Splits "group.id" at the first dot: "items.sword" gives "items" and "sword".
	/// </summary>
	static public class ParsingExtensions
	{
		static public string GetCmsReferenceGroup(this string s)
		{
			return s.Substring(0, s.IndexOf("."));
		}

		/// <summary>
		/// Without a dot, the whole string is returned.
		/// </summary>
		static public string GetCmsReferenceId(this string s)
		{
			return s.Substring(s.IndexOf(".") + 1);
		}
	}
}
