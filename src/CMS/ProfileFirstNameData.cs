/*
 * Holds first-name entries from the profile_first_names CMS key and builds a sorted list of the
 * names that can be used for a given gender.
 */
using System;
using System.Collections.Generic;

namespace CMS
{
	public class ProfileFirstNameData : Dictionary<string, ProfileFirstName>
	{
		public List<string> GetNames(Gender gender)
		{
			List<string> names = new List<string>();
			foreach (string key in this.Keys)
			{
				// Neutral entries are added for every requested gender, so asking for Neutral
				// returns only the neutral names; duplicate names are kept.
				if (this[key].Gender == gender || this[key].Gender == Gender.Neutral)
					names.Add(this[key].FirstName);
			}
			names.Sort((a, b) => a.CompareTo(b));

			return names;
		}
	}

	[Rennelor.Tools.CMSKey("profile_first_names")]
	public class ProfileFirstName : Rennelor.Tools.CMSDataGroup
	{
		[Rennelor.Tools.CMSField("first_name")]
		public string FirstName { get; private set; }

		[Rennelor.Tools.CMSField("gender")]
		public Gender Gender { get; private set; }

		public ProfileFirstName()
		{

		}

	}
}
