/*
 * Maps CMS ids to beast thumbnail bundles. Each thumbnail is an asset bundle tied to a set of
 * referenced beasts and carries a Default flag.
 */
using System.Collections.Generic;
using Rennelor.Tools;
using UnityEngine;

namespace CMS
{
	public class BeastThumbnailData : Dictionary<string, BeastThumbnail>
	{

	}


	[CMSKey("beast_thumbnails")]
	public class BeastThumbnail : AssetBundleDefinition
	{

		[CMSField("default")]
		public bool Default { get; private set; }

		[CMSField("beasts")]
		[CMSReference]
		public Beast[] Beasts { get; private set; }
	}
}
