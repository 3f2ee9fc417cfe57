/*
 * Maps ids to ShopSection records from shop_sections. Each section groups a name and description
 * with arrays of referenced external offers and in-game offers.
 */
using System.Collections.Generic;

namespace CMS
{
	public class ShopSectionData : Dictionary<string, ShopSection>
	{

	}

	[Rennelor.Tools.CMSKey("shop_sections")]
	public class ShopSection : Rennelor.Tools.CMSDataGroup
	{
		[Rennelor.Tools.CMSField("name")]
		public string Name { get; private set; }

	    [Rennelor.Tools.CMSField("description")]
        public string Description { get; private set; }

		/// <summary>
		/// Unlike the offers' own item lists, these arrays carry no default attribute.
		/// </summary>
		[Rennelor.Tools.CMSField("external_offers")]
		[Rennelor.Tools.CMSReference]
		public ShopExternalOffer[] ExternalOffers { get; private set; }

		[Rennelor.Tools.CMSField("ingame_offers")]
		[Rennelor.Tools.CMSReference]
		public ShopInGameOffer[] InGameOffers { get; private set; }
	}
}
