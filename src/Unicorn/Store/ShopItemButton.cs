/*
 * Drives one store item button. Awake caches the collider and passes each label to the Localiser
 * to have its mesh material reassigned. Init then fills the labels, optionally swaps the icon
 * sprite, moves the gem icon to follow the price length, and subscribes to the tk2dUIItem's click
 * event. A click forwards the item's Id to the callback given to Init. Init must run before clicks
 * reach that callback, and OnDestroy undoes the subscription.
 */
using System;
using UnityEngine;
using TMPro;
using Rennelor.Tools.Extensions;

namespace Unicorn.Store {
	public class ShopItemButton : MonoBehaviour
	{
		/// <summary>
		/// Gem icon X positions by price string length. Each extra character moves the gem about
		/// 0.11 to 0.12 units further right.
		/// </summary>
		private const float _gemLocalXOneDigitNum = 0.45f;
		private const float _gemLocalXTwoDigitNum = 0.57f;
		private const float _gemLocalXThreeDigitNum = 0.68f;
		private const float _gemLocalXFourDigitNum = 0.80f;
		private const float _gemLocalXFiveDigitNum = 0.92f;

		[SerializeField] public tk2dSprite Icon;

		[SerializeField] protected TextMeshPro TitleLabel1;

		[SerializeField] protected TextMeshPro TitleLabel2;

		[SerializeField] protected TextMeshPro DescriptionLabel;

		[SerializeField] protected TextMeshPro QuantityLabel;
		
		[SerializeField] protected TextMeshPro PriceLabel;

		[SerializeField] protected GameObject PriceButtonHolder;

		[SerializeField] protected tk2dSprite GemIconSprite;
		
		protected Collider _collider;
		protected tk2dUIItem _button;
		protected Action<string> _onClick;
		public string Id { get; private set; }

		protected virtual void Awake() 
		{
			_collider = GetComponent<Collider>();

			Localisation.Localiser.ReassignMeshMaterial(TitleLabel1);
			Localisation.Localiser.ReassignMeshMaterial(TitleLabel2);
			Localisation.Localiser.ReassignMeshMaterial(DescriptionLabel);
			Localisation.Localiser.ReassignMeshMaterial(QuantityLabel);
			Localisation.Localiser.ReassignMeshMaterial(PriceLabel);
		}
		
		private void OnDestroy() 
		{
			if (_button != null) {
				_button.OnClick -= OnClickHandler;
			}
			
			// Drops the callback so the destroyed button no longer holds a reference to its owner.
			_onClick = null;
		}
		
		public virtual void Init(string id, int spriteId = -1, tk2dSpriteCollectionData spriteCollection = null, string title1 = "", string title2 = "", string description = "", string quantity = "", string price = "",
			Action<string> onClick = null)
		{
			_onClick = onClick;
			Id = id;
			

			if (TitleLabel1 != null) {
				TitleLabel1.text = title1;
			}

			if (TitleLabel2 != null) {
				TitleLabel2.text = title2;
			}

			if (QuantityLabel != null) {
				QuantityLabel.text = quantity;
			}

			// An empty or null price leaves both the existing price text and the gem position as
			// they were.
			if(PriceLabel != null && !string.IsNullOrEmpty(price))
			{
				PriceLabel.text = price;
				
				// Counts every character of the string, not just digits. For example, "1,200" has
				// length 5 and puts the gem at 0.92.
				SetGemOffset(price.Length);
			}
			
			if (DescriptionLabel != null) {
				DescriptionLabel.text = description;

				var modifyColor = DescriptionLabel.color;

				// Alpha is forced to 0.7 on every Init, while the label's current RGB is kept.
				DescriptionLabel.color = new Color(modifyColor.r, modifyColor.g, modifyColor.b, 0.7f);
			}
			
			// A spriteId of -1 keeps the current icon. Without a collection, the id is looked up
			// in the sprite's current collection.
			if (spriteId != -1) {
				if (spriteCollection == null) {
					Icon.SetSprite(spriteId);
				} else {
					Icon.SetSprite(spriteCollection, spriteId);
				}
			}
			// _button is only fetched here, so OnDestroy unsubscribes only on buttons that were
			// initialised.
			_button = GetComponent<tk2dUIItem>();
			
			// Removing the handler before adding it keeps repeated Init calls from stacking it.
			// Removing a handler that is not subscribed does nothing.
			_button.OnClick -= OnClickHandler;
			_button.OnClick += OnClickHandler;
		}

		private void SetGemOffset(int priceLength)
		{
			if (GemIconSprite != null)
			{
				//Gem differ in size for each price length since it's suppose to be relative 
				//to the end of the digits.
				float newLocalPosX = 0f;
				// Lengths above 5 clamp to the five-digit position. Length 0 cannot reach here
				// because Init skips empty prices.
				switch (priceLength)
				{
					case 1:
						newLocalPosX = _gemLocalXOneDigitNum;
						break;
					case 2:
						newLocalPosX = _gemLocalXTwoDigitNum;
						break;
					case 3:
						newLocalPosX = _gemLocalXThreeDigitNum;
						break;
					case 4:
						newLocalPosX = _gemLocalXFourDigitNum;
						break;
					case 5:
						newLocalPosX = _gemLocalXFiveDigitNum;
						break;
					default:
						newLocalPosX = _gemLocalXFiveDigitNum;
						break;
				}

				// Only X changes; the gem's local Y and Z are kept.
				GemIconSprite.transform.localPosition = GemIconSprite.transform.localPosition.WithX(newLocalPosX);
			}
		}

		/// <summary>
		/// Sets the world-space Y, not the local one, keeping the icon's world X and Z.
		/// </summary>
		public void SetIconYPosition(float y) {
			var pos = Icon.transform.position;
			
			Icon.transform.position = new Vector3(pos.x, y, pos.z);
		}
		
		protected void OnClickHandler() 
		{
			// The callback is null when Init was called without onClick, and a click then does
			// nothing.
			if (_onClick != null) {
				_onClick(Id);
			}
		}
	}
}
