using System.Collections.Generic;
using Rennelor.Tools;

namespace CMS
{
	/// <summary>
	/// Bundles used in place of content whose own bundle is not set, keyed by kind
	/// (placeholder_case, placeholder_hos, placeholder_codex...).
	/// </summary>
	public class PlaceholderBundlesData : Dictionary<string, PlaceholderBundle>
	{
	}

	[CMSKey("placeholder_bundles")]
	public class PlaceholderBundle : AssetBundleDefinition
	{
	}
}
