/*
 * Store button for gem purchases. It holds a product identifier and an optional promotional
 * banner. Its price background stays dimmed until a price is set, then turns fully opaque beside
 * the price text.
 */
using Localisation;
using UnityEngine;
using TMPro;

namespace Unicorn.Store
{
	public class GemButton : ShopItemButton
	{
		[SerializeField]
		protected PromotionalBanner PromotionalBanner;
		
		public string ProductIdentifier { get ; private set ; } 
		
		tk2dSprite _priceBG;
		
		protected override void Awake()
		{
			// If SetPriceLabel has already found the background, Awake leaves its opaque colour
			// untouched.
			if (_priceBG == null)
			{
				_priceBG = PriceButtonHolder.GetComponentInChildren < tk2dSprite >() ;
				_priceBG.color = new Color(0, 0, 0, .5f);
			}
			
			base.Awake();
		}

		public void SetProductIdentifier(string pId)
		{
			ProductIdentifier = pId;
		}

		public void SetPromotionalBanner(string text = "")
		{
			// Buttons without a banner ignore the text.
			if (PromotionalBanner == null) return;
			PromotionalBanner.SetLabel(text);
		}
		
		public void SetPriceLabel( string price )
		{
			if (_priceBG == null)
			{
				_priceBG = PriceButtonHolder.GetComponentInChildren < tk2dSprite >() ;
			}
			
			_priceBG.color = new Color(1, 1, 1, 1);
			
			Localiser.ReassignMeshMaterial(PriceLabel);
			PriceLabel.text = price;
		}
	}
}
