using System.Collections.Generic;
using Rennelor.Tools;

namespace CMS
{
	public class LocationData : Dictionary<string, Location>
	{
	}

	/// <summary>
	/// A place where dialogues and hidden object scenes happen; its bundle holds the background.
	/// </summary>
	[CMSKey("locations")]
	public class Location : AssetBundleDefinition
	{
		[CMSField("name")]
		public string Name { get; private set; }
	}
}
