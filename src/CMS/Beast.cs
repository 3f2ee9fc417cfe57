/*
 * Describes a CMS beast with its name, classification, description and referenced attributes. It
 * inherits its asset bundle lookup from AssetBundleDefinition.
 */
using UnityEngine;
using Rennelor.Tools;

namespace CMS
{
	[CMSKey("beasts")]
	public class Beast : AssetBundleDefinition 
	{
		[CMSField("name")]
		public string Name {get; private set; }

		[CMSField("classification")]
		public int Classification {get; private set; }

		[CMSField("attributes")]
		[CMSReference]
		public BeastAttribute[] Attributes {get; private set; }

		[CMSField("description")]
		public string Description {get; private set; }

		#region AssetBundleDefinition implementation

		/// <summary>
		/// GetAssetBundleUri returns this when the beast's bundle path is empty. It gives the URI
		/// of the placeholder_beast bundle in place of the beast's own bundle.
		/// </summary>
		protected override string GetPlaceholderUri()
		{
			return MainController.Instance.CMSData.PlaceholderBundlesData["placeholder_beast"].GetAssetBundleUri();
		}

		#endregion
	}
}
