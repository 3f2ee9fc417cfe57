/*
 * Potion ingredient content: a string-keyed dictionary of ingredients, each with a name and sprite
 * id, marked with CMS key and field attributes.
 */
using System.Collections.Generic;
using Rennelor.Tools;

namespace CMS
{
	public class PotionIngredientData : Dictionary<string, PotionIngredient>
	{
	}

	[CMSKey("potion_ingredients")]
	public class PotionIngredient : CMSDataGroup
	{
		[CMSField("name")]
		public string Name { get; private set; }

		[CMSField("sprite_id")]
		public string SpriteID { get; private set; }
	}
}
