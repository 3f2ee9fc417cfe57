using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using Unicorn;

namespace CMS
{
	/// <summary>
	/// Global settings group holding the ordered list of cases and where the Coming Soon marker
	/// sits on the map.
	/// </summary>
	[CMSKey("case_settings")]
	public class CaseSettings : CMSDataGroup
	{
		/// <summary>
		/// Gets the case sequence.
		/// </summary>
		/// <value>The case sequence.</value>
		[CMSReference]
		[CMSField("case_sequence")]
		public Case[] CaseSequence { get; private set; }

		/// <summary>
		/// Gets the x position of the Coming Soon asset.
		/// </summary>
		/// <value>The map coming soon x.</value>
		[CMSField("map_coming_soon_x")]
		public float MapComingSoonX { get; private set; }

		/// <summary>
		/// Gets the y position of the Coming Soon asset.
		/// </summary>
		/// <value>The map coming soon y.</value>
		[CMSField("map_coming_soon_y")]
		public float MapComingSoonY { get; private set; }

		/// <summary>
		/// Built from the two stored floats with z left at 0, e.g. x 120, y 40 gives (120, 40, 0).
		/// </summary>
		public Vector3 MapComingSoonPosition {
			get {
				return new Vector3 (MapComingSoonX, MapComingSoonY);
			}
		}
	}
}
