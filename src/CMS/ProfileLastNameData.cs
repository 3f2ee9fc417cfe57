/*
 * Holds last-name entries from the profile_last_names CMS key and returns every last name,
 * unfiltered, as a list sorted with string.CompareTo.
 */
using System;
using System.Collections.Generic;

namespace CMS
{
	public class ProfileLastNameData : Dictionary<string, ProfileLastName>
	{
		public List<string> GetNames()
		{
			List<string> names = new List<string>();
			foreach (string key in this.Keys)
				names.Add(this[key].LastName);

			// Duplicate last names stay in the sorted list.
			names.Sort((a, b) => a.CompareTo(b));

			return names;
		}
	}

	[Rennelor.Tools.CMSKey("profile_last_names")]
	public class ProfileLastName : Rennelor.Tools.CMSDataGroup
	{
		[Rennelor.Tools.CMSField("last_name")]
		public string LastName { get; private set; }

		public ProfileLastName()
		{

		}

	}
}
