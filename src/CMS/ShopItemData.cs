/*
 * Maps ids to ShopItem records from shop_items. Each item wraps one ShopItemAction that describes
 * what buying it grants (hard or soft currency, energy, a potion or a potion ingredient) and in
 * what amount.
 */
using System;
using System.Collections.Generic;

namespace CMS
{
	public class ShopItemData : Dictionary<string, ShopItem>
	{

	}

	[Rennelor.Tools.CMSKey("shop_items")]
	public class ShopItem : Rennelor.Tools.CMSDataGroup
	{
		[Rennelor.Tools.CMSField("action")]
		public ShopItemAction ShopItemAction { get; private set; }
	}

	public class ShopItemAction : Rennelor.Tools.CMSDataCollection
	{
		public enum Type
		{
			GrantHardCurrency,
			GrantEnergy,
			GrantPotion,
			GrantPotionIngredient,
			GrantSoftCurrency
		}

		[Rennelor.Tools.CMSField("action_type")]
		public Type ActionType { get; private set; }

		/// <summary>
		/// Amount defaults to 0 and both references default to null, so only the fields that fit
		/// ActionType need to appear in the data.
		/// </summary>
		[Rennelor.Tools.CMSField("amount")]
		[Rennelor.Tools.CMSDefault(0)]
		public int Amount { get; private set; }

		[Rennelor.Tools.CMSField("potion_id")]
		[Rennelor.Tools.CMSReference]
		[Rennelor.Tools.CMSDefault(null)]
		public Potion Potion { get; private set; }

		[Rennelor.Tools.CMSField("potion_ingredient_id")]
		[Rennelor.Tools.CMSReference]
		[Rennelor.Tools.CMSDefault(null)]
		public PotionIngredient PotionIngredient { get; private set; }
	}

}
