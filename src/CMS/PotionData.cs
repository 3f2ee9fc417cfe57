using System.Collections.Generic;
using Rennelor.Tools;
using Unicorn;

namespace CMS
{
	/// <summary>
	/// Potion recipes keyed by content id.
	/// </summary>
	public class PotionData : Dictionary<string, Potion>
	{
	}

	[CMSKey("potions")]
	public class Potion : CMSDataGroup
	{
		/// <summary>
		/// The effect a potion has in a hidden object scene.
		/// </summary>
		public enum Types
		{
			FreezeTime,
			MaxOutMultiplier,
			MaxOutHints
		}

		/// <summary>
		/// The potions the game offers, in the order their slots are shown. Each id must exist in
		/// PotionData.
		/// </summary>
		public static readonly string[] kAllowedPotionIds = { "wit_sharpening", "memory_enhancing", "invigoration" };

		[CMSField("name")]
		public string Name { get; private set; }

		[CMSField("name_short")]
		public string NameShort { get; private set; }

		[CMSField("description")]
		public string Description { get; private set; }

		[CMSField("sprite_id")]
		public string SpriteID { get; private set; }

		[CMSReference]
		[CMSField("ingredients")]
		public PotionIngredient[] Ingredients { get; private set; }

		[CMSField("potion_type_settings")]
		public PotionTypeSettings TypeSettings { get; private set; }
	}

	public class PotionTypeSettings : CMSDataCollection
	{
		[CMSField("potion_type")]
		public Potion.Types Type { get; private set; }
	}

	public static class PotionDataUtils
	{
		/// <summary>
		/// The potions whose recipe the user knows, with the number the user holds (0 included).
		/// </summary>
		public static Dictionary<Potion, int> GetUserPotions(User user, PotionData potionData)
		{
			var potions = new Dictionary<Potion, int>();
			foreach (Potion potion in potionData.Values)
			{
				if (user.HasPotionReceipe(potion))
				{
					potions[potion] = user.GetNumPotions(potion);
				}
			}
			return potions;
		}
	}
}
