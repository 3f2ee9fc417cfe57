/*
 * Builds the gem store panel. Init clones two template buttons for every offer except the last,
 * places each clone over its icon, and reuses a fixed button for the final offer. It then asks the
 * IAP controller for store prices to fill the labels. A click records the pressed button, disables
 * every button collider and starts a purchase. Success plays a currency trail and re-enables
 * clicks after 0.2 seconds, while failure re-enables them at once. _gemButtons, keyed by CMS offer
 * Id, is shared by click handling, blocking and price updates, so Init must run before any of
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CMS;
using Localisation;
using Rennelor;
using Prime31;
using Unicorn.Gateway.Api;
using Unicorn.Gateway.CompiledProtocol;
using Unicorn.Store;
using UnityEngine;

namespace Unicorn.Store {
	public class GemsPanel : StorePanel {
		[SerializeField] private GemButton BluePrintButton;
		[SerializeField] private GemButton SecondRowBluePrintButton;
		[SerializeField] private GemButton BestDealButton;
		[SerializeField] private tk2dSprite[] ButtonIcons;

		private IAPController _IAPController;
		private Dictionary<string, ShopExternalOffer> _cmsProducts;
		private string[] _productIdentifiers;
		private Dictionary<string, GemButton> _gemButtons;
		private GemButton _currentButton;

		public void Init(StoreUI storeUI) {
			_IAPController = MainController.Instance.StoreManager.IAPController;

			var shopExternalOffers = MainController.Instance.CMSData.ShopSectionData["gems"].ExternalOffers;
			_cmsProducts = shopExternalOffers.ToDictionary(item => item.Id, item => item);
			_productIdentifiers = new string[shopExternalOffers.Length];

			_gemButtons = new Dictionary<string, GemButton>(ButtonIcons.Length);

			// Offers are indexed by the same i as icons, so there must be at least as many offers
			// as icons. Extra offers get no button, and their _productIdentifiers slots stay null.
			for (var i = 0; i < ButtonIcons.Length; i++) {
				var storeOffer = shopExternalOffers[i];
				var buttonIcon = ButtonIcons[i];
				GemButton button;
				// With 5 icons, indices 0–1 clone the first-row template, 2–3 clone the second-row
				// template, and 4 uses BestDealButton.
				if (i < ButtonIcons.Length - 1) {
					var gemPosition = BluePrintButton.transform.position.y;
					if (i < 2) {
						button = (GemButton) Instantiate(BluePrintButton);
					}
					else {
						button = (GemButton) Instantiate(SecondRowBluePrintButton);
						// Second-row clones take their height from their own template rather than
						// from the first-row one.
						gemPosition = SecondRowBluePrintButton.transform.position.y;
					}
					button.Init(storeOffer.Id, buttonIcon.spriteId, buttonIcon.Collection, storeOffer.Name.ToUpper(), string.Empty, string.Empty, string.Empty, Localiser.Localise("shop_price_unavailable"), GemButtonClicked);
					button.SetIconYPosition(buttonIcon.transform.position.y);
					var buttonTransform = button.transform;
					buttonTransform.parent = transform;
					buttonTransform.position = new Vector3(buttonIcon.transform.position.x, gemPosition, buttonTransform.position.z);
					// The icon's sprite id and collection were already handed to the button, so
					// only the placeholder object is removed.
					Destroy(buttonIcon.gameObject);
				}
				else {
					button = BestDealButton;
					// A name such as "500 GEMS" gives "500" as productName and "GEMS" as the
					// second text; any words after the second are dropped.
					var productNameMore = storeOffer.Name.ToUpper().Split(' ');
					var productName = storeOffer.Name.ToUpper();
					var width = string.Empty;
					if (productNameMore.Length > 1) {
						productName = productNameMore[0];
						width = productNameMore[1];
					}
					button.Init(storeOffer.Id, buttonIcon.spriteId, buttonIcon.Collection, productName, width, Localiser.Localise("best_deal").ToUpper(), string.Empty, Localiser.Localise("shop_price_unavailable"), GemButtonClicked);
				}

				if (!string.IsNullOrEmpty(storeOffer.PromotionalBanner)) {
					button.SetPromotionalBanner(storeOffer.PromotionalBanner);
				}

				button.SetIconYPosition(buttonIcon.transform.position.y);
				_productIdentifiers[i] = storeOffer.ProductId;
				// Add throws on a repeated offer Id, though ToDictionary above would already have
				// thrown for that case.
				_gemButtons.Add(storeOffer.Id, button);
			}

			// Templates are destroyed only after every clone has been made from them.
			Destroy(BluePrintButton.gameObject);
			Destroy(SecondRowBluePrintButton.gameObject);

			SetPriceLabels();
		}

		private void GemButtonClicked(string buttonId) {
			if (ButtonsBlockedBySwiping()) {
				return;
			}

			// PlaySuccessAnimations reads this button to start the trail from its position.
			_currentButton = _gemButtons[buttonId];
			BlockClicks(true);

			GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
			_IAPController.StartAndroidPurchase(buttonId, OnPurchaseSuccess, OnPurchaseFailed);
		}

		private void OnPurchaseSuccess() {
			StartCoroutine(PlaySuccessAnimations());
		}

		private IEnumerator PlaySuccessAnimations() {
			MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.HardCurrency, _currentButton.transform.position, MainController.Instance.GetUserStatUI().HardCurrencyEffectPoint);
			// Clicks stay blocked until 0.2 seconds after the trail starts.
			yield return new WaitForSeconds(0.2f);
			BlockClicks(false);
			_currentButton = null;
		}

		private void OnPurchaseFailed(IAPController.TransactionError error) {
			_currentButton = null;
			BlockClicks(false);
		}

		protected override void BlockClicks(bool clicksBlocked) {
			foreach (var button in _gemButtons.Values) {
				if (button != null) {
					var buttonCollider = button.GetComponent<Collider>();
					if (buttonCollider != null) {
						buttonCollider.enabled = !clicksBlocked;
					}
				}
			}
		}

		private void SetPriceLabels() {
			// The failure callback does nothing, so labels keep the "price unavailable" text set
			// in Init.
			_IAPController.FetchGoogleProducts(googleProducts => { OnQueryInventorySucceeded(googleProducts); }, () => { });
		}

		private void OnQueryInventorySucceeded(Dictionary<string, GoogleSkuInfo> googleProducts) {
			foreach (var productInfo in googleProducts.Values) {
				// Store SKUs are matched to offers by ProductId, not Id; if several offers share a
				// ProductId, only the first found gets the price.
				var foundItems = _cmsProducts.Values.Where(item => item.ProductId == productInfo.productId);
				if (foundItems != null) {
					var items = foundItems.ToArray();
					if (items != null && items.Length > 0) {
						var storeItem = items[0];
						// Offers beyond the icon count have no button and are skipped without a
						// warning.
						if (_gemButtons.ContainsKey(storeItem.Id)) {
							_gemButtons[storeItem.Id].SetPriceLabel(productInfo.price);
							Debug.Log("Gem Product INFO: " + productInfo);
						}
					}
					else {
						Debug.LogWarning(string.Format("CMS group shop_external_offers does not have a match for Google Play product {0}", productInfo.productId));
					}
				}
				else {
					Debug.LogWarning(string.Format("CMS group shop_external_offers does not have a match for Google Play product {0}", productInfo.productId));
				}
			}
		}
	}
}
