// Stand-in for the Prime31 Google In-App Billing plugin (Prime31: GoogleIAB, GoogleIABManager events,
// GoogleSkuInfo, GooglePurchase, and the string.dictionaryFromJson helper). Billing is supported and
// an inventory query answers the products asked for with a price and no purchases; every purchase
// answers failed, unpaid. Only a test's own call (GoogleIABStandIn.PurchasesSucceedForTest) makes
// purchases go through.
using System;
using System.Collections.Generic;
using ServiceStandIns;

namespace Prime31
{
	public class GoogleSkuInfo
	{
		public string productId { get; set; }
		public string price { get; set; }
		public string priceCurrencyCode { get; set; }
	}

	public class GooglePurchase
	{
		public string productId { get; set; }
		public string originalJson { get; set; }
		public string signature { get; set; }
	}

	public static class GoogleIABManager
	{
		public static event Action billingSupportedEvent;
		public static event Action<string> billingNotSupportedEvent;
		public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
		public static event Action<string> queryInventoryFailedEvent;
		public static event Action<string, string> purchaseCompleteAwaitingVerificationEvent;
		public static event Action<GooglePurchase> purchaseSucceededEvent;
		public static event Action<string, int> purchaseFailedEvent;
		public static event Action<GooglePurchase> consumePurchaseSucceededEvent;
		public static event Action<string> consumePurchaseFailedEvent;

		internal static void BillingSupported() { if (billingSupportedEvent != null) billingSupportedEvent(); }
		internal static void InventoryQueried(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus) { if (queryInventorySucceededEvent != null) queryInventorySucceededEvent(purchases, skus); }
		internal static void PurchaseAwaitingVerification(string data, string signature) { if (purchaseCompleteAwaitingVerificationEvent != null) purchaseCompleteAwaitingVerificationEvent(data, signature); }
		internal static void PurchaseSucceeded(GooglePurchase purchase) { if (purchaseSucceededEvent != null) purchaseSucceededEvent(purchase); }
		internal static void PurchaseFailed(string error, int response) { if (purchaseFailedEvent != null) purchaseFailedEvent(error, response); }
		internal static void ConsumeSucceeded(GooglePurchase purchase) { if (consumePurchaseSucceededEvent != null) consumePurchaseSucceededEvent(purchase); }
		internal static void ConsumeFailed(string error) { if (consumePurchaseFailedEvent != null) consumePurchaseFailedEvent(error); }
	}

	public static class GoogleIAB
	{
		// The store's answer for a product id with no store behind it.
		private const string kPrice = "0.99";
		private const string kCurrencyCode = "USD";
		// Billing response code: billing unavailable, nothing charged.
		private const int kResultBillingUnavailable = 3;

		// Purchases that went through (test only) and are not yet consumed, by product id.
		private static readonly Dictionary<string, GooglePurchase> s_owned = new Dictionary<string, GooglePurchase>();

		public static bool init(string publicKey)
		{
			NextFrame.Run(GoogleIABManager.BillingSupported);
			return true;
		}

		public static void queryInventory(string[] skus)
		{
			List<GoogleSkuInfo> found = new List<GoogleSkuInfo>();
			foreach (string sku in skus)
			{
				found.Add(new GoogleSkuInfo { productId = sku, price = kPrice, priceCurrencyCode = kCurrencyCode });
			}
			List<GooglePurchase> purchases = new List<GooglePurchase>(s_owned.Values);
			NextFrame.Run(() => GoogleIABManager.InventoryQueried(purchases, found));
		}

		public static void purchaseProduct(string sku)
		{
			if (!GoogleIABStandIn.PurchasesSucceedForTest)
			{
				NextFrame.Run(() => GoogleIABManager.PurchaseFailed("Purchase not made: no store", kResultBillingUnavailable));
				return;
			}
			string json = "{\"orderId\":\"" + Guid.NewGuid() + "\",\"productId\":\"" + sku + "\",\"purchaseState\":0}";
			GooglePurchase purchase = new GooglePurchase { productId = sku, originalJson = json, signature = string.Empty };
			s_owned[sku] = purchase;
			NextFrame.Run(() =>
			{
				GoogleIABManager.PurchaseAwaitingVerification(purchase.originalJson, purchase.signature);
				GoogleIABManager.PurchaseSucceeded(purchase);
			});
		}

		public static void consumeProduct(string sku)
		{
			GooglePurchase purchase;
			if (s_owned.TryGetValue(sku, out purchase))
			{
				s_owned.Remove(sku);
				NextFrame.Run(() => GoogleIABManager.ConsumeSucceeded(purchase));
			}
			else
			{
				NextFrame.Run(() => GoogleIABManager.ConsumeFailed("Item not owned: " + sku));
			}
		}
	}

	/// <summary>Test-only hook: no code of the game calls this.</summary>
	public static class GoogleIABStandIn
	{
		/// <summary>When true, purchases go through as if paid; false (the default) answers every purchase failed.</summary>
		public static bool PurchasesSucceedForTest { get; set; }
	}

	public static class JsonExtensions
	{
		public static Dictionary<string, object> dictionaryFromJson(this string json)
		{
			return MiniJSON.Json.Deserialize(json) as Dictionary<string, object>;
		}
	}
}
