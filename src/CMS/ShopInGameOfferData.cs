/*
 * Maps ids to ShopInGameOffer records from shop_ingame_offers. These are offers bought with hard
 * currency, each with a name, short and long descriptions, a price, and referenced ShopItems that
 * are null when the data lists none.
 */
using System.Collections.Generic;

namespace CMS
{
	public class ShopInGameOfferData : Dictionary<string, ShopInGameOffer>
	{

	}

	[Rennelor.Tools.CMSKey("shop_ingame_offers")]
	public class ShopInGameOffer : Rennelor.Tools.CMSDataGroup
	{
		[Rennelor.Tools.CMSField("name")]
		public string Name { get; private set; }

		[Rennelor.Tools.CMSField("short_description")]
		public string ShortDescription { get; private set; }

		[Rennelor.Tools.CMSField("description")]
		public string Description { get; private set; }

		[Rennelor.Tools.CMSField("items")]
		[Rennelor.Tools.CMSDefault(null)]
		[Rennelor.Tools.CMSReference]
		public ShopItem[] ShopItems { get; private set; }

		[Rennelor.Tools.CMSField("hard_currency_price")]
		public int HardCurrencyPrice { get; private set; }
	}
}
