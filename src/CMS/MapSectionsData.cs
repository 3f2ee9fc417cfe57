using System.Collections.Generic;
using Rennelor.Tools;

namespace CMS
{
	public class MapSectionsData : Dictionary<string, MapSection>
	{
	}

	/// <summary>
	/// One section of the case select map: its bundle holds the section prefab with ButtonCount
	/// case buttons, placed at XPosition. Sections are shown by ascending OrderIndex.
	/// </summary>
	[CMSKey("map_sections")]
	public class MapSection : AssetBundleDefinition
	{
		[CMSField("button_count")]
		public int ButtonCount { get; private set; }

		[CMSField("x_position")]
		public float XPosition { get; private set; }

		[CMSField("order_index")]
		public int OrderIndex { get; private set; }
	}
}
