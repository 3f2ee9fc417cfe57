using System.Collections.Generic;
using UnityEngine;
using Rennelor;
using Rennelor.Tools;
using Unicorn;

namespace CMS
{
	/// <summary>
	/// Lookup of codex definitions by id.
	/// </summary>
	public class CodexDefinitionData : Dictionary<string, CodexDefinition>
	{
	}

	[CMSKey("codex_definition")]
	public class CodexDefinition : AssetBundleDefinition
	{
		/// <summary>
		/// Gets the image ids that are part of this codex definition.
		/// </summary>
		/// <value>What images ids are part of this codex definition.</value>
		[CMSField ("image_ids")]
		public string[] ImageIds {get; private set;}

		/// <summary>
		/// Gets you the placeholder uri for a codex asset bundle
		/// </summary>
		/// <returns>The uri string.</returns>
		protected override string GetPlaceholderUri()
		{
			// Throws KeyNotFoundException if "placeholder_codex" is missing from the placeholder
			// bundle data.
			return MainController.Instance.CMSData.PlaceholderBundlesData["placeholder_codex"].GetAssetBundleUri();
		}
	}
}
