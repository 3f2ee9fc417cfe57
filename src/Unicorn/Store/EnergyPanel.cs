/*
 * Store panel selling energy. Init builds one purchase button per placeholder icon by cloning a
 * blueprint button and pairing icon i with energy offer i. It also sets up a Facebook button whose
 * text and action depend on whether the account is linked. While the panel is enabled, a coroutine
 * restarts itself every frame to refresh the recharge countdown. A purchase click checks the gem
 * balance, except in the tutorial, and the energy hard cap. It then shows a confirm prompt whose
 * callback applies the purchase, plays a trail effect and refreshes the stat display.
 */
using Rennelor;
using System;
using System.Collections;
using System.Collections.Generic;
using CMS;
using UnityEngine;
using TMPro;

namespace Unicorn.Store
{
	public class EnergyPanel : StorePanel
	{
		[SerializeField]
		ShopItemButton FacebookButton;

		[SerializeField]
		ShopItemButton BluePrintButton;
		
		[SerializeField]
		TextMeshPro FacebookTitleLabel;

		[SerializeField]
		TextMeshPro FacebookButtonLabel;

		[SerializeField]
		TextMeshPro CooldownLabel;
		
		[SerializeField]
		tk2dSprite[] ButtonIcons;
		
		StoreUI _storeUI ;
		
		/// <summary>
		/// Keyed by offer id so a confirmed purchase can find its button's position for the trail
		/// effect.
		/// </summary>
		Dictionary<string, ShopItemButton> _itemButtons;
		bool _isTutorial;

		protected override void OnEnable()
		{
			base.OnEnable();
			CooldownLabel.text = string.Empty;
			StartCoroutine ( EnergyUpdateRoutine ( ) ) ;

			// BlockClicks iterates _itemButtons, so Init must have run before the panel is first
			// enabled.
			BlockClicks(false);
		}

		protected override void OnDisable()
		{
			// Stops the self-restarting countdown along with any other coroutine on this panel.
			StopAllCoroutines();
			base.OnDisable();
		}
		
		public void Init(StoreUI storeUI)
		{
			_storeUI = storeUI;
			
			// The Facebook button has no icon, amount or price; only its "facebook" id and click
			// callback matter.
			FacebookButton.Init ( "facebook", - 1,  null , string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, OnFacebookButtonClicked );
			if ( ! MonoBehaviourSingleton < FacebookManager > .Instance.IsFacebookLinked ( ) )
			{
				Localisation.Localiser.LocaliseMesh(FacebookTitleLabel, "shop_facebook_login");
				Localisation.Localiser.LocaliseMesh(FacebookButtonLabel, "shop_facebook_login_button");
			}
			else 
			{
				Localisation.Localiser.LocaliseMesh(FacebookTitleLabel, "shop_facebook_request");
				Localisation.Localiser.LocaliseMesh(FacebookButtonLabel, "shop_facebook_request_button");
			}
			
			// Offers are indexed in step with ButtonIcons, so there must be at least as many
			// energy offers as icons. Each offer's first shop item supplies the amount shown.
			ShopInGameOffer[] offers = MonoBehaviourSingleton<MainController>.Instance.CMSData.ShopSectionData[ "energy"].InGameOffers;
			_itemButtons = new Dictionary<string, ShopItemButton> (ButtonIcons.Length);
			for (int i = 0, count = ButtonIcons.Length ; i < count ; i++)
			{
				var icon = ButtonIcons[ i ];
				var button = Instantiate < ShopItemButton > (BluePrintButton);
				var buttonTransform = button.transform;
				buttonTransform.parent = transform;
				// The clone keeps the blueprint's y and z but takes the icon's x; the icon's y is
				// applied to the button's icon instead.
				buttonTransform.position = new Vector3 ( icon.transform.position.x , buttonTransform.position.y , buttonTransform.position.z ) ;
				
				ShopInGameOffer offer = offers[ i ];
				ShopItem[] shopItemOfferData = offer.ShopItems;
				int currentEnergy = shopItemOfferData[ 0 ].ShopItemAction.Amount ;

				button.Init ( offer.Id, icon.spriteId, icon.Collection, offer.Name.ToUpper( ), string.Empty, offer.Description, currentEnergy.ToString( "N0", Localisation.Locale.Culture) , offer.HardCurrencyPrice.ToString ( "N0", Localisation.Locale.Culture), OnItemButtonClicked );
				button.SetIconYPosition ( icon.transform.position.y ) ;
				_itemButtons.Add(offer.Id, button);
				
				//Hide all old buttons
				Destroy ( icon.gameObject ) ;
			}
			
			// The blueprint only serves as the source for clones and is removed once they exist.
			Destroy(BluePrintButton.gameObject);
		}

		protected override void BlockClicks(bool clicksBlocked)
		{
			foreach (ShopItemButton button in _itemButtons.Values)
			{
				// Also skips destroyed buttons, since Unity's equality operator treats a destroyed
				// object as null.
				if (button != null)
				{
					Collider col = button.GetComponent<Collider>();
					if (col != null)
					{
						col.enabled = !clicksBlocked;
					}
				}
			}
		}

		/// <summary>
		/// Rather than looping, each pass yields one frame and then starts a fresh copy of itself,
		/// so the label is recomputed every frame while enabled.
		/// </summary>
		IEnumerator EnergyUpdateRoutine()
		{
			User user = MonoBehaviourSingleton<MainController>.Instance.User;
			int secondsToNextEnergy = user.CalculateSecondsUntilNextRecharge();

			if (user.CurrentEnergy < user.MaximumEnergy && secondsToNextEnergy > 0)
			{
				CooldownLabel.gameObject.SetActive(true);
				// Example: 125 seconds gives m = 2 and s = 5, shown as 2:05.
				int m = (int)Mathf.Floor(secondsToNextEnergy / 60);
				int s = secondsToNextEnergy % 60;
				string formattedMinutesSeconds = string.Format("{0}:{1}", m, s > 9 ? s.ToString() : "0" + s);
				// The localised text is used as a format string, with the time inserted at {0}.
				string coolDownText = Localisation.Localiser.Localise("shop_free_energy");
				
				Localisation.Localiser.ReassignMeshMaterial(CooldownLabel);
				CooldownLabel.text = string.Format(coolDownText, formattedMinutesSeconds);
			}
			else
			{
				CooldownLabel.gameObject.SetActive(false);
			}

			yield return null;
			StartCoroutine(EnergyUpdateRoutine());
		}	
		
		public void SetAsTutorial()  
		{
			_isTutorial = true;
		}

		void OnItemButtonClicked(string buttonId)
		{
        	// Clicks are ignored while a swipe is blocking the buttons.
        	if ( ButtonsBlockedBySwiping() )
        		return;
        		
        	ShopInGameOffer offer = MonoBehaviourSingleton<MainController>.Instance.CMSData.ShopInGameOfferData[ buttonId ];

        	// In the tutorial the gem check is skipped, so the flow continues to the cap check
        	// whatever the balance.
        	if ( offer.HardCurrencyPrice > MonoBehaviourSingleton<MainController>.Instance.User.GetHardCurrency() && ! _isTutorial)
				_storeUI.ShowNotEnoughGemsPopup();
        	else if ( offer.ShopItems[ 0 ].ShopItemAction.Amount + MonoBehaviourSingleton<MainController>.Instance.User.CurrentEnergy > MonoBehaviourSingleton<MainController>.Instance.User.MaximumEnergyHardCap )
        	{
        		// Reached when buying would exceed the hard cap: 40 current plus 30 bought with a
        		// cap of 60 shows this error instead of the buy prompt.
        		string title = Localisation.Localiser.Localise( "dialogue_heading_error" );
        		string message = Localisation.Localiser.Localise( "shop_energy_cap_alert", MonoBehaviourSingleton<MainController>.Instance.User.MaximumEnergyHardCap.ToString( ) );
       			string okLabel = Localisation.Localiser.Localise( "button_ok" );
       			// Dismissing the error needs no follow-up, so the callback does nothing.
       			Action okCallback = ( ) => {};
        		_storeUI.ShowErrorPrompt( title, message, okLabel, okCallback );
        	}
			else
			{
				if(_isTutorial)
					_storeUI.EnergyPurchaseClicked();  
				
				// The confirm callback performs the purchase; the last argument passes the
				// tutorial state to the prompt.
				_storeUI.ShowBuyPrompt(offer.Name, offer.Description, offer.HardCurrencyPrice,  () =>
				{
					// Tutorial purchases take the tutorial path and report confirmation to the
					// store UI instead of going through the normal offer purchase.
					if(_isTutorial)
					{
						_storeUI.EnergyPurchaseConfirmed();
						MonoBehaviourSingleton<MainController>.Instance.User.TutorialStoreEnergyPurchased();
					}
					else
						MonoBehaviourSingleton<MainController>.Instance.User.InGameStoreOfferPurchased(offer);
					
					// The trail runs from the clicked button to the stat bar's energy point, then
					// both the energy and gem displays refresh.
					MonoBehaviourSingleton<MainController>.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.Energy,
						   _itemButtons[buttonId].transform.position, MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().EnergyEffectPoint);
					MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().ForceUpdateEnergy();
					MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI().ForceUpdateHardCurrency();
				}, _isTutorial);
            	MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound( GlobalAudio.SoundType.Click );
        	} 
    	}

		void OnFacebookButtonClicked( string buttonId )
		{
			if ( ButtonsBlockedBySwiping() )
				return;
			
			// Clicks do nothing while the friends list is open.
			if ( FacebookFriendsList.IsOpen ( ) ) return ;
			
			// Facebook: if not linked, just attempt to log in
			// request energy!
			if ( ! MonoBehaviourSingleton < FacebookManager > .Instance.IsFacebookLinked ( ) )
			{
				// An unlinked account is sent to login; a linked one gets the energy request
				// popup, placed at a z 3 below the panel's.
				MonoBehaviourSingleton < FacebookManager > .Instance.Login ( OnFacebookLogin, true ) ;
			}
			else
			{
				MonoBehaviourSingleton < FacebookManager > .Instance.RequestEnergyPopup ( transform.position.z - 3f ) ;
			}
			
			MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound( GlobalAudio.SoundType.Click );
		}

		void OnFacebookLogin( bool success )
		{
			// A successful login switches the labels to the request texts Init uses for linked
			// accounts; a failed one changes nothing.
			if ( success )
			{
				var user = MonoBehaviourSingleton < MainController > . Instance . User ;
				if ( user != null ) { user . SendFBSignupEvent ( "energy_request" ) ; }

				Localisation.Localiser.LocaliseMesh(FacebookTitleLabel, "shop_facebook_request");
				Localisation.Localiser.LocaliseMesh(FacebookButtonLabel, "shop_facebook_request_button");
			}
		}
	}
}
