using System.Collections.Generic;
using Rennelor.Tools;

namespace CMS
{
	public class JigsawSceneDefinitionData : Dictionary<string, JigsawSceneDefinition>
	{
	}

	/// <summary>
	/// A jigsaw minigame: its bundle holds the base image and one mask and overlap texture per
	/// piece of JigsawMask.
	/// </summary>
	[CMSKey("jigsaw_scene_definition")]
	public class JigsawSceneDefinition : AssetBundleDefinition
	{
		[CMSReference]
		[CMSField("jigsaw_mask")]
		public JigsawMask JigsawMask { get; private set; }
	}
}
