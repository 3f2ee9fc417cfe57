/*
 * Runs Android in-app purchases for the shop's external offers through the GoogleIAB plugin, using
 * offer data from the CMS and redeeming every purchase with the game server before consuming it.
 * The constructor collects each offer's product id and starts billing init; a billing-supported
 * event triggers an inventory query whose SKUs fill GoogleProducts and whose returned purchases
 * are redeemed and consumed. A purchase runs StartAndroidPurchase, FetchGoogleProducts, a confirm
 * prompt, the plugin purchase, server redemption and consumption. Plugin results arrive on static
 * GoogleIABManager events, so each handler is subscribed just before its call and unsubscribes
 * itself once it fires. Caller callbacks sit in fields, so one purchase and one inventory fetch
 * are tracked at a time. Error popups report to _onPurchaseFailed and take over the Android back
 * button, restoring the previous handler when it is pressed.
 */
using CMS;
using Localisation;
using Rennelor;
using Rennelor.Tools.Net;
using Prime31;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Unicorn.Gateway.Api.Dto;
using UnityEngine;

namespace Unicorn.Store
{
	/// <summary>
	/// Construction needs the MainController singleton and its CMS data to be ready, because the
	/// constructor reads them and starts billing init at once.
	/// </summary>
	public class IAPController
	{
		// devKey belongs to the development version of the android app,
		// prodKey to the production app.
		// devKey/prodKey are unique to the android app, an encrypted identifier
		// google uses to identify the android applications
		// billing requests/responses.

		private const string devKey = "YOUR_DEV_LICENSE_KEY";

		private const string prodKey = "YOUR_PROD_LICENSE_KEY";

		/// <summary>
		/// Keyed by the shop item id that StartAndroidPurchase receives; each value carries the
		/// plugin ProductId, so the two ids are distinct and are mapped through this dictionary.
		/// </summary>
		private CMS.ShopExternalOfferData _cmsProducts;
		/// <summary>
		/// Product ids sent to queryInventory, in the order the CMS offers are enumerated.
		/// </summary>
		private string[] _productIdentifiers;
		/// <summary>
		/// Set by StartAndroidPurchase and never cleared, so later popups and redemptions report to
		/// the most recent caller.
		/// </summary>
		private Action _onPurchaseSucceeded;
		private Action<TransactionError> _onPurchaseFailed;

		/// <summary>
		/// Read by FetchGoogleProducts to decide whether inventory work must be restarted.
		/// </summary>
		private State _currentState;

		/// <summary>
		/// Callbacks waiting on an inventory result; each is set to null after it fires so a caller
		/// is answered at most once.
		/// </summary>
		private Action<Dictionary<string, GoogleSkuInfo>> _queringInventorySucceeded;
		private Action _queringInventoryFailed;

		/// <summary>
		/// Outcomes passed to the purchase-failure callback; the popups choose which value is
		/// reported.
		/// </summary>
		public enum TransactionError
		{
			Cancelled,
			PurchaseFailed,
			AlreadyRedeemed,
			InvalidReceipt,
			ValidationFailed
		}

		/// <summary>
		/// FetchGoogleProducts restarts work only from BillingNotSupported or
		/// QueryingInventoryFailed; in any other state it just waits for the running step to
		/// finish.
		/// </summary>
		private enum State
		{
			Initialising,
			BillingNotSupported,
			QueryingInventory,
			QueryingInventoryFailed,
			Initialised
		}

		/// <summary>
		/// Null until the first successful inventory query; FetchGoogleProducts treats null as not
		/// loaded. Keyed by SKU productId and rebuilt on each successful query.
		/// </summary>
		public Dictionary<string, GoogleSkuInfo> GoogleProducts { get; private set; }

		public IAPController()
		{
			// Build array of CMS products to track
			_cmsProducts = MonoBehaviourSingleton<MainController>.Instance.CMSData.ShopExternalOfferData;
			// Sized to the offer count so the loop fills every slot; three offers give a
			// three-element array.
			_productIdentifiers = new string[_cmsProducts.Count];
			var count = 0;
			foreach (ShopExternalOffer offer in _cmsProducts.Values)
			{
				_productIdentifiers[count] = offer.ProductId;
				count++;
			}

			InitAndroidIAP();
		}

		/// <summary>
		/// Public and re-entered from FetchGoogleProducts, so init can be retried after billing was
		/// reported as unsupported.
		/// </summary>
		public void InitAndroidIAP()
		{
			// The state stays BillingNotSupported until the billing-supported event moves it to
			// QueryingInventory.
			_currentState = State.BillingNotSupported;
			GoogleIABManager.billingSupportedEvent += OnBillingSupportedEvent;
			GoogleIABManager.billingNotSupportedEvent += OnBillingNotSupportedEvent;

			// Config.InternalIAP selects the development key; otherwise the production key is
			// used.
			String Productkey = Config.InternalIAP ? devKey : prodKey;
			bool success = GoogleIAB.init(Productkey);
			// A false return runs the failure path directly, which unsubscribes both billing
			// handlers and fails any pending fetch.
			if (!success)
			{
				OnBillingNotSupportedEvent("Reason: Platform not supported. " + Application.platform);
			}
		}

		private void OnBillingSupportedEvent()
		{
			// Both handlers come off before querying so a later InitAndroidIAP call does not find
			// them still attached.
			GoogleIABManager.billingSupportedEvent -= OnBillingSupportedEvent;
			GoogleIABManager.billingNotSupportedEvent -= OnBillingNotSupportedEvent;
			QueryInventory();
		}

		/// <summary>
		/// The error text is not used. Only the failure callback is cleared here; the stored
		/// success callback is replaced by the next FetchGoogleProducts call.
		/// </summary>
		private void OnBillingNotSupportedEvent(string error)
		{
			_currentState = State.BillingNotSupported;
			GoogleIABManager.billingSupportedEvent -= OnBillingSupportedEvent;
			GoogleIABManager.billingNotSupportedEvent -= OnBillingNotSupportedEvent;
			if (_queringInventoryFailed != null)
			{
				_queringInventoryFailed();
				_queringInventoryFailed = null;
			}
		}

		private void QueryInventory()
		{
			_currentState = State.QueryingInventory;
			// Handlers are attached before queryInventory is called so its result event cannot
			// arrive unheard.
			GoogleIABManager.queryInventorySucceededEvent += OnQueryInventorySucceededEvent;
			GoogleIABManager.queryInventoryFailedEvent += OnQueryInventoryFailedEvent;
			GoogleIAB.queryInventory(_productIdentifiers);
		}

		private void OnQueryInventorySucceededEvent(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus)
		{
			_currentState = State.Initialised;
			GoogleIABManager.queryInventorySucceededEvent -= OnQueryInventorySucceededEvent;
			GoogleIABManager.queryInventoryFailedEvent -= OnQueryInventoryFailedEvent;

			// ToDictionary throws on a duplicate productId. The dictionary has to be set before
			// the callbacks and pending purchases below, since both read it.
			GoogleProducts = skus.ToDictionary(x => x.productId, x => x);

			if (_queringInventorySucceeded != null)
			{
				_queringInventorySucceeded(GoogleProducts);
				_queringInventorySucceeded = null;
				_queringInventoryFailed = null;
			}

			// Purchases the store still reports as owned, such as ones left unconsumed earlier,
			// are redeemed here after GoogleProducts is filled.
			if (purchases != null)
			{
				ProcessPendingTransactions(purchases);
			}
		}

		private void OnQueryInventoryFailedEvent(string error)
		{
			_currentState = State.QueryingInventoryFailed;
			GoogleIABManager.queryInventorySucceededEvent -= OnQueryInventorySucceededEvent;
			GoogleIABManager.queryInventoryFailedEvent -= OnQueryInventoryFailedEvent;

			// Both callbacks are cleared after a failure so a later fetch starts clean; the state
			// allows FetchGoogleProducts to query again.
			if (_queringInventoryFailed != null)
			{
				_queringInventoryFailed();
				_queringInventorySucceeded = null;
				_queringInventoryFailed = null;
			}
		}

		/// <summary>
		/// With products loaded, onSucceed runs synchronously. Otherwise the callbacks replace any
		/// pending pair and are answered when the current or restarted inventory step ends.
		/// </summary>
		public void FetchGoogleProducts(Action<Dictionary<string, GoogleSkuInfo>> onSucceed, Action onFail)
		{
			if (GoogleProducts == null)
			{
				_queringInventorySucceeded = onSucceed;
				_queringInventoryFailed = onFail;

				switch (_currentState)
				{
					case State.BillingNotSupported:
						InitAndroidIAP();
						break;

					case State.QueryingInventoryFailed:
						QueryInventory();
						break;
				}
			}
			else
			{
				onSucceed(GoogleProducts);
			}
		}

		/// <summary>
		/// Each purchase is wrapped as signed receipt JSON and sent to the server with its SKU's
		/// currency code and price, so every purchase's productId must be a key in GoogleProducts.
		/// </summary>
		private void ProcessPendingTransactions(List<GooglePurchase> purchases)
		{
			foreach (var purchase in purchases)
			{
				var purchaseReceipt = new AndroidPurchaseReceipt();
				purchaseReceipt.PurchaseData = purchase.originalJson;
				purchaseReceipt.Signature = purchase.signature;
				var serializedData = JsonConvert.SerializeObject(purchaseReceipt);
				// Holds the SKU's price currency code, which is passed as the third argument of
				// the redemption call.
				var productId = GoogleProducts[purchase.productId].priceCurrencyCode;
				// A successful redemption consumes the product so the store stops returning it as
				// owned. No popup is shown on this path.
				MonoBehaviourSingleton<MainController>.Instance.User.RedeemExternalOfferPurchase(serializedData, string.Empty, productId, GoogleProducts[purchase.productId].price, () => { ConsumeProduct(purchase.productId); }, error => {
					// 452 (already redeemed) and 453 (bad receipt) are final server answers, so
					// the purchase is consumed to stop it returning as pending; any other error
					// leaves it unconsumed so the next inventory query retries it.
					if ((int)error.HttpStatusCode == 452 || (int) error.HttpStatusCode == 453)
					{
						ConsumeProduct(purchase.productId);
					}
				});
			}
		}

		/// <summary>
		/// The native spinner stays visible until the confirm prompt or a failure popup hides it.
		/// If fetching fails, the popup reports PurchaseFailed.
		/// </summary>
		public void StartAndroidPurchase(string buttonId, Action onSuccess, Action<TransactionError> onFail)
		{
			ShowNativeSpinner();
			_onPurchaseSucceeded = onSuccess;
			_onPurchaseFailed = onFail;
			FetchGoogleProducts((googleProducts) => { ShowConfirmPurchasePrompt(buttonId, googleProducts); }, () => ShowPurchaseFailPopup());
		}

		public void ShowConfirmPurchasePrompt(string itemId, Dictionary<string, GoogleSkuInfo> googleProducts)
		{
			HideNativeSpinner();
			// itemId is the CMS key; the price shown in the prompt is looked up by the offer's
			// plugin ProductId.
			var offer = _cmsProducts[itemId];
			var itemName = offer.Name;
			var formattedPrice = googleProducts[offer.ProductId].price;

			MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(delegate(PopupUI prompt)
				{
					prompt.Init(Localiser.Localise("are_you_sure"), Localiser.Localise("confirm_iap_purchase", itemName, formattedPrice), Localiser.Localise("button_buy"), Localiser.Localise("button_cancel"), false);
					// The purchase event handlers are attached only on confirm, so cancelling
					// leaves none subscribed.
					prompt.OnConfirm += () =>
					{
						ShowNativeSpinner();
						GoogleIABManager.purchaseCompleteAwaitingVerificationEvent += OnProductPurchasedAndWaitingForServerValidation;
						GoogleIABManager.purchaseFailedEvent += OnPurchaseFailed;
						GoogleIAB.purchaseProduct(_cmsProducts[itemId].ProductId);
						MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.HidePrompt(null);
					};

					Action cancelAction = delegate
					{
						MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.HidePrompt(null);
						if (_onPurchaseFailed != null)
						{
							_onPurchaseFailed(TransactionError.Cancelled);
						}
					};
					prompt.OnCancel += cancelAction;

					MonoBehaviourSingleton<MainController>.Instance.PopupController.HideSpinner();
					MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(prompt, true, 1f);

					// The current back-button handler is saved so pressing back cancels the
					// purchase and then restores it.
					Action curBack = MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
					MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(() =>
					{
						cancelAction();
						MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(curBack);
					});
				}, "UI/GenericPopup/UI_1920x1080");
		}

		/// <summary>
		/// The JSON is parsed only to read productId; the unparsed data and signature go to the
		/// server unchanged. The purchase-succeeded handler is attached only at this stage.
		/// </summary>
		private void OnProductPurchasedAndWaitingForServerValidation(string purchaseData, string signature)
		{
			GoogleIABManager.purchaseCompleteAwaitingVerificationEvent -= OnProductPurchasedAndWaitingForServerValidation;
			GoogleIABManager.purchaseSucceededEvent += OnPurchaseSucceeded;
			var receipt = purchaseData.dictionaryFromJson();
			var productId = receipt["productId"].ToString();

			var purchaseReceipt = new AndroidPurchaseReceipt();
			purchaseReceipt.PurchaseData = purchaseData;
			purchaseReceipt.Signature = signature;
			var serializedReceipt = JsonConvert.SerializeObject(purchaseReceipt);
			TryToValidatePurchase(serializedReceipt, productId);     // No local validation for Android IAP receipt     
		}

		/// <summary>
		/// Also called again by the retry popup with the same receipt.
		/// </summary>
		private void TryToValidatePurchase(string jsonReceipt, string productId)
		{
			ShowNativeSpinner();
			var user = MonoBehaviourSingleton<MainController>.Instance.User;
			var currencyCode = GoogleProducts[productId].priceCurrencyCode;
			user.RedeemExternalOfferPurchase(jsonReceipt, string.Empty, currencyCode, GoogleProducts[productId].price,
				delegate {
					HideNativeSpinner();
					MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.IAPPurchaseSuccess);
					// The first offer whose ProductId matches names the purchased item; if several
					// offers share a ProductId, the first in enumeration order wins.
					var offer = _cmsProducts.Values.Where((item) => item.ProductId == productId);
					
					var offers = offer as CMS.ShopExternalOffer[] ?? offer.ToArray();
					var item = offers[0];
					MonoBehaviourSingleton<MainController>.Instance.StoreManager.ShowItemPurchasedPopup(item.Name, () =>
					{
						if (_onPurchaseSucceeded != null)
						{
							_onPurchaseSucceeded();
						}
					});

					// Consumption starts right after the popup is shown; it does not wait for the
					// popup to be closed.
					ConsumeProduct(productId);
				}, delegate(ErrorResult error)
				{
					HideNativeSpinner();
					// With 452 the product is not consumed on this path, so it stays owned until a
					// later inventory query passes it to ProcessPendingTransactions.
					if ((int)error.HttpStatusCode == 452)
					{
						if (_onPurchaseFailed != null)
						{
							_onPurchaseFailed(TransactionError.AlreadyRedeemed);
						}
					}
					else if ((int)error.HttpStatusCode == 453)
					{
						// Bad receipt
						ConsumeProduct(productId);
						if (_onPurchaseFailed != null)
						{
							_onPurchaseFailed(TransactionError.InvalidReceipt);
						}
					}
					else
					{
						// Any other error keeps the product unconsumed and offers a retry with the
						// same receipt.
						ShowValidationFailedPopup(jsonReceipt, productId);
					}
				});
		}

		/// <summary>
		/// The purchase is complete, so the failure handler is removed too; the matching CMS offer
		/// goes to the user's purchase events.
		/// </summary>
		private void OnPurchaseSucceeded(GooglePurchase purchase)
		{
			GoogleIABManager.purchaseFailedEvent -= OnPurchaseFailed;
			GoogleIABManager.purchaseSucceededEvent -= OnPurchaseSucceeded;
			var offer = _cmsProducts.Values.Where((item) => item.ProductId == purchase.productId);

			var offers = offer as ShopExternalOffer[] ?? offer.ToArray();
			var item1 = offers[0];
			MonoBehaviourSingleton<MainController>.Instance.User.SendSwrvePurchaseEvents(item1);
		}

		private void OnPurchaseFailed(string result, int response)
		{
			// Every handler a purchase may have attached is removed, since a failure can come
			// before or after the verification stage.
			GoogleIABManager.purchaseCompleteAwaitingVerificationEvent -= OnProductPurchasedAndWaitingForServerValidation;
			GoogleIABManager.purchaseFailedEvent -= OnPurchaseFailed;
			GoogleIABManager.purchaseSucceededEvent -= OnPurchaseSucceeded;

			// -1002 leads to the could-not-verify popup, which queries inventory again when
			// closed.
			if (response == -1002)
			{
				ShowPurchaseFailedAfterChargingPopup();
			}
			else if (response == 7)    // Product already owned response, Item cannot be purchased as already own it
			{
				ShowItemAlreadyBoughtPopup();
			}
			else
			{
				ShowPurchaseFailPopup();
			}
		}
		
		/// <summary>
		/// Refreshes the user stat display before asking the plugin to consume.
		/// </summary>
		public void ConsumeProduct(string productId) // Consume a reward of entire value of product
		{
			MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().ForceUpdate();
			GoogleIABManager.consumePurchaseSucceededEvent += OnConsumePurchaseSucceededEvent;
			GoogleIABManager.consumePurchaseFailedEvent += OnConsumePurchaseFailedEvent;
			GoogleIAB.consumeProduct(productId);
		}

		/// <summary>
		/// Only detaches the consume handlers; the outcome is not reported to anyone.
		/// </summary>
		private void OnConsumePurchaseSucceededEvent(GooglePurchase purchase)
		{
			GoogleIABManager.consumePurchaseSucceededEvent -= OnConsumePurchaseSucceededEvent;
			GoogleIABManager.consumePurchaseFailedEvent -= OnConsumePurchaseFailedEvent;
		}

		private void OnConsumePurchaseFailedEvent(string error)
		{
			GoogleIABManager.consumePurchaseSucceededEvent -= OnConsumePurchaseSucceededEvent;
			GoogleIABManager.consumePurchaseFailedEvent -= OnConsumePurchaseFailedEvent;
		}

		#region Error Prompt Window(s)

		/// <summary>
		/// Shown for the -1002 purchase failure code.
		/// </summary>
		private void ShowPurchaseFailedAfterChargingPopup()
		{
            HideNativeSpinner();
			MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(delegate(PopupUI prompt)
			{
				prompt.Init(Localiser.Localise("connection_error"), Localiser.Localise("shop_could_not_verify"),
					Localiser.Localise("button_ok"));

				Action confirmAction = delegate
				{
					MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.HidePrompt(null);
					if (_onPurchaseFailed != null)
					{
						_onPurchaseFailed(TransactionError.ValidationFailed);
					}

					// Querying inventory again lets ProcessPendingTransactions redeem a purchase
					// that may have been charged.
					QueryInventory();
				};

				prompt.OnConfirm += confirmAction;

				MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(prompt, true, 1f);

				Action curBack = MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
				MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(() =>
				{
					confirmAction();
					MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(curBack);
				});
			}, "UI/GenericPopup/UI_1920x1080");
		}

		/// <summary>
		/// Shown for response 7; closing it reports PurchaseFailed and queries inventory so the
		/// owned item is redeemed and consumed.
		/// </summary>
		private void ShowItemAlreadyBoughtPopup()
		{
            HideNativeSpinner();
			MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(delegate(PopupUI prompt)
				{
					prompt.Init(Localiser.Localise("purchase_failed"), Localiser.Localise("item_already_bought"),
						Localiser.Localise("button_ok"));

					Action closeAction = delegate
					{
						MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.HidePrompt(null);
						if (_onPurchaseFailed != null)
						{
							_onPurchaseFailed(TransactionError.PurchaseFailed);
						}

						QueryInventory();
					};

					prompt.OnConfirm += closeAction;

					MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(prompt, true, 1f);

					Action curBack = MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
					MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(() =>
					{
						closeAction();
						MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(curBack);
					});
				}, "UI/GenericPopup/UI_1920x1080");
		}

		/// <summary>
		/// The native spinner is hidden by the caller; here only the popup controller's spinner is
		/// hidden.
		/// </summary>
		private void ShowValidationFailedPopup(string jsonReceipt, string productId)
		{
			MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(delegate(PopupUI prompt)
				{
					prompt.Init(Localiser.Localise("connection_error"), Localiser.Localise("shop_could_not_verify"),
						Localiser.Localise("button_retry"), Localiser.Localise("button_cancel"), false);

					Action retryAction = delegate { 
						MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.HidePrompt(null);
						// Retry resends the same receipt; the purchase stays unconsumed until the
						// server answers with success, 452 or 453.
						TryToValidatePurchase(jsonReceipt, productId);
					};

					prompt.OnConfirm += retryAction;

					// Cancel leaves the product unconsumed and shows the cannot-complete popup,
					// which reports ValidationFailed.
					prompt.OnCancel += delegate {
						MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.HidePrompt(null);
						ShowPurchaseCannotCompletePopup();
					};

					MonoBehaviourSingleton<MainController>.Instance.PopupController.HideSpinner();
					MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(prompt, true, 1f);

					Action curBack = MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
					// Pressing back retries validation rather than cancelling.
					MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(() =>
					{
						retryAction();
						MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(curBack);
					});
				}, "UI/GenericPopup/UI_1920x1080");
		}

		/// <summary>
		/// Final step after a declined retry; closing it reports ValidationFailed.
		/// </summary>
		private void ShowPurchaseCannotCompletePopup()
		{
            HideNativeSpinner();
			MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(delegate(PopupUI prompt)
				{
					prompt.Init(Localiser.Localise("connection_error"), Localiser.Localise("shop_purchase_cannot_complete"),
						Localiser.Localise("button_ok"));

					Action closeAction = delegate
					{
						MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.HidePrompt(null);
						if (_onPurchaseFailed != null)
						{
							_onPurchaseFailed(TransactionError.ValidationFailed);
						}
					};

					prompt.OnConfirm += closeAction;

					MonoBehaviourSingleton<MainController>.Instance.PopupController.HideSpinner();
					MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(prompt, true, 1f);

					Action curBack = MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
					MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(() =>
					{
						closeAction();
						MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(curBack);
					});
				}, "UI/GenericPopup/UI_1920x1080");
		}

		/// <summary>
		/// Also used as the failure path when FetchGoogleProducts cannot load products.
		/// </summary>
		public void ShowPurchaseFailPopup()
		{
            HideNativeSpinner();
			MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(delegate(PopupUI prompt)
				{
					prompt.Init(Localiser.Localise("connection_error"),
						string.Format("{0}\n{1}", Localiser.Localise("cannot_connect_to_store"), Localiser.Localise("purchase_failed_message")), Localiser.Localise("button_ok"));

					Action closeAction = delegate
					{
						MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.HidePrompt(null);
						if (_onPurchaseFailed != null)
						{
							_onPurchaseFailed(TransactionError.PurchaseFailed);
						}
					};

					prompt.OnConfirm += closeAction;

					MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(prompt, true, 1f);

					Action curBack = MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
                    MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(() =>
					{
						closeAction();
						MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(curBack);
					});
				}, "UI/GenericPopup/UI_1920x1080");
		}

		/// <summary>
		/// Closing it reports Cancelled to the stored failure callback.
		/// </summary>
		public void ShowTransactionCancelledPopup()
		{
            HideNativeSpinner();
			MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(delegate(PopupUI prompt)
				{
					prompt.Init(string.Empty, Localiser.Localise("transaction_cancelled"), Localiser.Localise("button_ok"));

					Action closeAction = delegate
					{
						MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.HidePrompt(null);
						if (_onPurchaseFailed != null)
						{
							_onPurchaseFailed(TransactionError.Cancelled);
						}
					};

					prompt.OnConfirm += closeAction;

					MonoBehaviourSingleton<MainController>.Instance.PopupController.Game.ShowPrompt(prompt, true, 1f);

					Action curBack = MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
					MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(() =>
					{
						closeAction();
						MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(curBack);
					});
				}, "UI/GenericPopup/UI_1920x1080");
		}


		#endregion

		/// <summary>
		/// Uses the device's native activity indicator, separate from the popup controller's
		/// spinner; the style is set before each start.
		/// </summary>
		public void ShowNativeSpinner()
		{
			Handheld.SetActivityIndicatorStyle(AndroidActivityIndicatorStyle.Large);
			Handheld.StartActivityIndicator();
		}

		public void HideNativeSpinner()
		{
			Handheld.StopActivityIndicator();
		}
	}
}
