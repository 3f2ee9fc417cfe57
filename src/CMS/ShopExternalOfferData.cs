/*
 * Maps ids to ShopExternalOffer records from shop_external_offers. These are offers bought through
 * a store, each with display text, a banner, production and sandbox product ids for each store,
 * referenced ShopItems and an offer type. ProductId exposes the id to purchase.
 */
using System.Collections.Generic;

namespace CMS
{
	public class ShopExternalOfferData : Dictionary<string, ShopExternalOffer>
	{

	}

	[Rennelor.Tools.CMSKey("shop_external_offers")]
	public class ShopExternalOffer : Rennelor.Tools.CMSDataGroup
	{
		[Rennelor.Tools.CMSField("name")]
		public string Name { get; private set; }

		[Rennelor.Tools.CMSField("description")]
		public string Description { get; private set; }

		[Rennelor.Tools.CMSField("promotional_banner")]
		public string PromotionalBanner { get; private set; }

		[Rennelor.Tools.CMSField("itunes_product_id")]
		public string ItunesId { get; private set; }

		[Rennelor.Tools.CMSField("sandbox_itunes_product_id")]
		public string ItunesIdSandbox { get; private set; }

		[Rennelor.Tools.CMSField("android_product_id")]
		public string AndroidId { get; private set; }

		[Rennelor.Tools.CMSField("sandbox_android_product_id")]
		public string AndroidIdSanbox { get; private set; }

		/// <summary>
		/// ShopItems is null when the data lists no items.
		/// </summary>
		[Rennelor.Tools.CMSField("items")]
		[Rennelor.Tools.CMSReference]
		[Rennelor.Tools.CMSDefault(null)]
		public ShopItem[] ShopItems { get; private set; }

		[Rennelor.Tools.CMSField("shop_offer_type")]
		public ShopOfferType ShopOfferType { get; private set; }

		public string ProductId
		{
			get { return GetPlatformSpecificProductId(); }
		}

		/// <summary>
		/// Returns the Android sandbox id when Rennelor.Config.InternalIAP is set and the Android
		/// production id otherwise; the iTunes ids are not read here.
		/// </summary>
		private string GetPlatformSpecificProductId()
		{
			string productIdToBuy = string.Empty;
			productIdToBuy = Rennelor.Config.InternalIAP ? AndroidIdSanbox : AndroidId;
			return productIdToBuy;
		}
	}
}
