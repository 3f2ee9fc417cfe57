/*
 * Maps ids to SpotTheDifferenceDefinition records from spot_the_difference_definition. Each
 * references two HiddenObjectSceneItems sets: the items that are displayed and the pool of items
 * to be hidden.
 */
using System.Collections.Generic;

namespace CMS
{
	public class SpotTheDifferenceDefinitionData : Dictionary<string, SpotTheDifferenceDefinition>
	{

	}

	[Rennelor.Tools.CMSKey("spot_the_difference_definition")]
	public class SpotTheDifferenceDefinition : Rennelor.Tools.CMSDataGroup 
	{
		[Rennelor.Tools.CMSField("items_to_display")]
		[Rennelor.Tools.CMSReference]
		public HiddenObjectSceneItems ItemsToDisplay { get; private set; }

		[Rennelor.Tools.CMSField("item_pool_to_be_hidden")]
		[Rennelor.Tools.CMSReference]
		public HiddenObjectSceneItems HiddenItemsPool { get; private set; }
	}
}
