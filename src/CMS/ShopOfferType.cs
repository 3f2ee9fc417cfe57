/*
 * Describes an offer's kind, Normal or Starter, with an optional case after which it unlocks and
 * an expiry in days; these default to null and 0 when absent.
 */
using System;

namespace CMS
{
	public class ShopOfferType : Rennelor.Tools.CMSDataCollection
	{
		public enum Type
		{
			Normal,
			Starter
		}

		[Rennelor.Tools.CMSField("offer_type")]
		public Type OfferType { get; private set; }

		[Rennelor.Tools.CMSField("unlock_after_case")]
		[Rennelor.Tools.CMSReference]
		[Rennelor.Tools.CMSDefault(null)]
		public Case UnlockAfterCase { get; private set; }

		[Rennelor.Tools.CMSField("expiry_days")]
		[Rennelor.Tools.CMSDefault(0)]
		public int ExpiresInDays { get; private set; }

	}
}
