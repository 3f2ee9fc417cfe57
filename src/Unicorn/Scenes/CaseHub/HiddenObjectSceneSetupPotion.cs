/*
 * Drives one potion slot in a potion picker, showing the potion sprite, name, remaining count and
 * one action button whose label and effect depend on quantity, brewability and unlock state. Init
 * wires the callbacks and fixed visuals; Setup or SetupUnavailable then fills the per-showing
 * state, and both pass through SharedSetup, which clears selection and calls UpdateState to
 * refresh scale, glow, count and label. HandleButton uses _potionAvailable and _quantity to choose
 * between toggling selection, brewing, opening the store or the unlock callback. The info button
 * runs a coroutine that dims the slot and fades the description in, holds, then fades back to the
 * captured alphas.
 */
using UnityEngine;
using System;
using System.Collections;
using Rennelor.Tools.Extensions;
using Localisation;
using CMS;

namespace Unicorn.Scenes.CaseHub
{
	class HiddenObjectSceneSetupPotion : MonoBehaviour
	{
		/// <summary>
		/// Seconds for the info fade-in, the hold and the fade-out, so one full info animation
		/// lasts about 3 seconds plus a frame of overshoot per fade.
		/// </summary>
		private const float _fadeInTime = 0.5f;
		private const float _descriptionReadTime = 2f;
		private const float _fadeOutTime = 0.5f;

		[SerializeField]
		TMPro.TextMeshPro QuantityText;

		[SerializeField]
		tk2dBaseSprite PotionSprite;

		[SerializeField]
		tk2dUIItem Button;

		[SerializeField]
		TMPro.TextMeshPro ButtonLabel;

		[SerializeField]
		tk2dBaseSprite ButtonBackgroundSelect;

		[SerializeField]
		tk2dBaseSprite ButtonBackgroundPurchase;

		[SerializeField]
		tk2dBaseSprite PotionBackground;

		[SerializeField]
		GameObject PotionGlow;

		[SerializeField]
		TMPro.TextMeshPro Name;
		[SerializeField]
		TMPro.TextMeshPro Description;
		[SerializeField]
		tk2dUIItem InfoButton;
		[SerializeField]
		tk2dBaseSprite SpriteInfoButton;

		Potion _potion;
		int _quantity;

		/// <summary>
		/// Invoked with this slot from SetSelected, and only when the selection actually changes.
		/// </summary>
		Action<HiddenObjectSceneSetupPotion> _onToggled;
		/// <summary>
		/// Receives the level needed to unlock the potion; used only when the slot was set up as
		/// unavailable.
		/// </summary>
		Action<int> _onGetPressed;
		Action _onBrewPressed;
		Action _onShopClosed;

		/// <summary>
		/// Queried with the potion Id in SetPotion; while null, _canBrewFromIngredients keeps its
		/// previous value.
		/// </summary>
		Func<string, bool> _canUserBrew;

		bool _descriptionShowing;
		bool _canBrewFromIngredients = false;

		/// <summary>
		/// Alpha snapshots taken when the info animation starts and restored by
		/// ResetDescriptionState; if no animation has run yet, the defaults 1, 1 and 0 are what get
		/// restored.
		/// </summary>
		bool _potionAvailable = true;
		float _potionOriginalA = 1f;
		float _buttonOriginalA = 1f;
		float _descriptionOriginalA;
		bool _buttonWasEnabled = true;
		/// <summary>
		/// Restored by ShowAsAvailable after ShowAsUnavailable has replaced Description with
		/// another message.
		/// </summary>
		string _originalHintPotionDescription;

		/// <summary>
		/// While selected, one unit is subtracted from the displayed count.
		/// </summary>
		public bool IsSelected { get; private set;}

		public Potion PotionDef { get { return _potion; } }

		/// <summary>
		/// Handlers are added here and removed in OnDestroy, so the buttons do not keep calling
		/// into a destroyed slot.
		/// </summary>
		void Awake()
		{
			Button.OnClick += HandleButton;
			InfoButton.OnClick += HandleInfoButtonClicked;
		}

		void OnDestroy()
		{
			Button.OnClick -= HandleButton;
			InfoButton.OnClick -= HandleInfoButtonClicked;
		}

		/// <summary>
		/// Must run before Setup, because SetPotion reads _canUserBrew; the potion passed here only
		/// sets the sprite and name, and _potion itself is assigned later in Setup.
		/// </summary>
		public void Init ( Potion potion, tk2dSpriteCollectionData PotionSprites, Action<HiddenObjectSceneSetupPotion> onToggled, Action<int> onGetPressed, Action onBrewActionPressed, Func<string, bool> canUserBrewPotion)
		{
			_onToggled = onToggled;
			_onGetPressed = onGetPressed;
			_onBrewPressed = onBrewActionPressed;
			_canUserBrew = canUserBrewPotion;

			PotionSprite.SetSprite(PotionSprites, potion.SpriteID);
			Localiser.ReassignMeshMaterial(Name);
			Name.text = potion.NameShort.ToUpper();
			Description.color = Description.color.WithA(0f);		//hardcoded start
		}

		public void Setup(Potion potion, int quantity, Action onShopClosed)
		{
			SetPotion( potion );
			_quantity = quantity;
			_onShopClosed = onShopClosed;

			Localiser.ReassignMeshMaterial(Description);
			Description.color = Description.color.WithA(0f);		//hardcoded start
			Description.text = _potion.Description;
			_originalHintPotionDescription = Description.text;	// because we change this to other messages dynamically!
			InfoButton.enabled = true;

			// Runs after _quantity is stored so UpdateState shows the new count; it also disables
			// Button, which ShowButtonWithLabel below enables again.
			SharedSetup();

			// With none owned the label becomes brew when ingredients allow, otherwise buy, and
			// the sprite drops to half alpha.
			if (quantity == 0)
			{
				if (_canBrewFromIngredients)
				{
					ShowButtonWithLabel("potion_brewing_brew_button");
				}
				else
				{
					ShowButtonWithLabel("button_buy");
				}

				SetPotionSpriteGreyedOut();
			}
			else
			{
				ShowButtonWithLabel("button_select");
				PotionSprite.color = Color.white;
			}

			_potionAvailable = true;
		}

		/// <summary>
		/// SetupUnavailable leaves _quantity unchanged, so SharedSetup's count comes from the
		/// previous value until the count is hidden below.
		/// </summary>
		public void SetupUnavailable( Potion potion, bool atLevelToPurchasePotion, int levelRequiredToPurchasePotion, bool hasViewedUpgradeTutorial )
		{
			SetPotion( potion );
			SharedSetup();

			Localiser.ReassignMeshMaterial(Description);
			if (atLevelToPurchasePotion)
			{
				Description.text = Localiser.Localise("potion_brewing_upgrade_available");
			}
			else
			{
				Description.text = Localiser.Localise("potion_brewing_upgrade_available_at_level", new string[] { levelRequiredToPurchasePotion.ToString() });
			}
			Description.color = Description.color.WithA(0f);			//hardcoded start
			InfoButton.enabled = true;

			SetPotionSpriteGreyedOut();

			// The get button appears only when the level is reached and the upgrade tutorial has
			// been seen; otherwise the button object is hidden and cannot be clicked.
			if (atLevelToPurchasePotion && hasViewedUpgradeTutorial)
			{
				ShowButtonWithLabel("potion_brewing_get_button");
			}
			else
			{
				Button.gameObject.SetActive(false);
			}

			// Hidden after SharedSetup, since its UpdateState turns the count back on.
			QuantityText.gameObject.SetActive(false);

			// False sends button presses to _onGetPressed and makes ShowAsAvailable return early.
			_potionAvailable = false;
		}

		private void SetPotion( Potion potion )
		{
			_potion = potion;
			if (_canUserBrew != null && _potion != null)
			{
				_canBrewFromIngredients = _canUserBrew(_potion.Id);
			}
		}

		private void SetPotionSpriteGreyedOut()
		{
			if (PotionSprite != null)
			{
				// Only alpha changes, so the sprite keeps its colour at half opacity.
				PotionSprite.color = PotionSprite.color.WithA(0.5f);
			}
		}

		/// <summary>
		/// Alphas go back to 1 in case the info animation or ShowAsUnavailable dimmed the label and
		/// backgrounds.
		/// </summary>
		private void ShowButtonWithLabel(string label)
		{
			if (ButtonLabel != null)
			{
				ButtonLabel.color = ButtonLabel.color.WithA (1f);
				ButtonLabel.LocaliseMesh(label);
			}
			ButtonBackgroundPurchase.color = ButtonBackgroundPurchase.color.WithA (1f);
			ButtonBackgroundSelect.color = ButtonBackgroundSelect.color.WithA (1f);
			if (Button != null)
			{
				Button.enabled = true;
				Button.gameObject.SetActive(true);
			}
		}

		/// <summary>
		/// IsSelected is set false before SetSelected(false), so SetSelected returns early without
		/// calling _onToggled, and UpdateState is called explicitly instead.
		/// </summary>
		void SharedSetup ()
		{
			IsSelected = false;
			// UpdateState below activates the count again, so it ends visible unless a caller
			// hides it afterwards.
			QuantityText.gameObject.SetActive(false);
			Button.enabled = false;
			SetSelected(false);
			UpdateState();
		}

		/// <summary>
		/// Available potions are checked in order: any owned toggles selection, otherwise brew if
		/// allowed and a callback exists, otherwise the store opens at the potions section with
		/// _onShopClosed. Locked potions report their unlock level instead.
		/// </summary>
		void HandleButton ()
		{
			if (_potionAvailable)
			{
				if (_quantity > 0)
				{
					ToggleActive();
					GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
				}
				else if (_canBrewFromIngredients && _onBrewPressed != null)
				{
					_onBrewPressed();
					GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
				}
				else
				{
					var backButtonAction = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
					MainController.Instance.StoreManager.Open(Unicorn.Store.StoreManager.Sections.Potions, _onShopClosed, 
						-10f, null, null, backButtonAction, false);
					GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.GenericSelect);
				}
			}
			else 
			{
				if (_onGetPressed != null)
				{
					_onGetPressed (MainController.Instance.User.GetLevelRequiredForPotionUnlock (_potion.Id));
					GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
				}
			}
		}

		private void HandleInfoButtonClicked()
		{
			if (!_descriptionShowing) 
			{
				// Started by name so the matching StopCoroutine call by name can cancel it
				// halfway.
				StartCoroutine ("ShowDescriptionOverTime");
			} 
			else 
			{
				StopCoroutine ("ShowDescriptionOverTime");
				ResetDescriptionState ();
			}

			// The sound depends only on availability, whether the description is opening or
			// closing.
			if (!_potionAvailable) 
			{
				GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Denied);
			} 
			else 
			{
				GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
			}
		}

		private IEnumerator ShowDescriptionOverTime()
		{
			_descriptionShowing = true;
			// The button stays disabled during the animation, and its earlier enabled state is
			// restored at the end.
			_buttonWasEnabled = Button.enabled;
			Button.enabled = false;

			// This allows us to capture what the current values are in case we have fiddled with things.
			_descriptionOriginalA = 0f;
			_potionOriginalA = PotionSprite.color.a;
			// Name fades from the button label's alpha, not from its own.
			_buttonOriginalA = ButtonLabel.color.a;

			float timer = 0f;

			// Mathf.Lerp clamps t to 1, so a final frame that pushes timer past 0.5 still lands
			// exactly on 0.1. QuantityText and PotionBackground start from the potion sprite's
			// alpha, so after greying both begin at 0.5.
			while (timer < _fadeInTime)
			{
				timer += Time.deltaTime;

				Name.color = Name.color.WithA(Mathf.Lerp(_buttonOriginalA, 0.1f, timer / _fadeInTime));
				Description.color = Description.color.WithA(Mathf.Lerp(_descriptionOriginalA, 1f, timer / _fadeInTime));

				PotionSprite.color = PotionSprite.color.WithA(Mathf.Lerp(_potionOriginalA, 0.1f, timer / _fadeInTime));
				QuantityText.color = QuantityText.color.WithA(Mathf.Lerp(_potionOriginalA, 0.1f, timer / _fadeInTime));
				PotionBackground.color = PotionBackground.color.WithA(Mathf.Lerp(_potionOriginalA, 0.1f, timer / _fadeInTime));

				ButtonLabel.color = ButtonLabel.color.WithA(Mathf.Lerp(_buttonOriginalA, 0.1f, timer / _fadeInTime));
				ButtonBackgroundPurchase.color = ButtonBackgroundPurchase.color.WithA(Mathf.Lerp(_buttonOriginalA, 0.1f, timer / _fadeInTime));
				ButtonBackgroundSelect.color = ButtonBackgroundSelect.color.WithA(Mathf.Lerp(_buttonOriginalA, 0.1f, timer / _fadeInTime));

				SpriteInfoButton.color = SpriteInfoButton.color.WithA(Mathf.Lerp(_buttonOriginalA, 0.1f, timer / _fadeInTime));

				yield return null;
			}

			// Fully faded-in hold before fading back.
			yield return new WaitForSeconds (_descriptionReadTime);

			timer = 0f;

			while (timer < _fadeOutTime)
			{
				timer += Time.deltaTime;

				Name.color = Name.color.WithA(Mathf.Lerp(0.1f, _buttonOriginalA, timer / _fadeOutTime));
				Description.color = Description.color.WithA(Mathf.Lerp( 1f, _descriptionOriginalA, timer / _fadeOutTime));

				PotionSprite.color = PotionSprite.color.WithA(Mathf.Lerp(0.1f, _potionOriginalA, timer / _fadeOutTime));
				QuantityText.color = QuantityText.color.WithA(Mathf.Lerp(0.1f, _potionOriginalA, timer / _fadeOutTime));
				PotionBackground.color = PotionBackground.color.WithA(Mathf.Lerp(0.1f, _potionOriginalA, timer / _fadeOutTime));

				ButtonLabel.color = ButtonLabel.color.WithA(Mathf.Lerp(0.1f, _buttonOriginalA, timer / _fadeOutTime));
				ButtonBackgroundPurchase.color = ButtonBackgroundPurchase.color.WithA(Mathf.Lerp(0.1f, _buttonOriginalA, timer / _fadeOutTime));
				ButtonBackgroundSelect.color = ButtonBackgroundSelect.color.WithA(Mathf.Lerp(0.1f, _buttonOriginalA, timer / _fadeOutTime));

				SpriteInfoButton.color = SpriteInfoButton.color.WithA(Mathf.Lerp(0.1f, _buttonOriginalA, timer / _fadeOutTime));

				yield return null;
			}

			// Snaps every alpha to its exact target and re-enables the button after the loop.
			ResetDescriptionState();
		}

		/// <summary>
		/// Also used to cut the animation off early, so it sets every value the coroutine changes,
		/// including the _descriptionShowing flag.
		/// </summary>
		private void ResetDescriptionState()
		{
			// This is basically a blend into self in cases where we've cut off the animation.
			Name.color = Name.color.WithA(_buttonOriginalA);
			Description.color = Description.color.WithA(_descriptionOriginalA);

			PotionSprite.color = PotionSprite.color.WithA(_potionOriginalA);
			QuantityText.color = QuantityText.color.WithA(_potionOriginalA);
			PotionBackground.color = PotionBackground.color.WithA(_potionOriginalA);

			ButtonLabel.color = ButtonLabel.color.WithA(_buttonOriginalA);
			ButtonBackgroundPurchase.color = ButtonBackgroundPurchase.color.WithA(_buttonOriginalA);
			ButtonBackgroundSelect.color = ButtonBackgroundSelect.color.WithA(_buttonOriginalA);

			SpriteInfoButton.color = SpriteInfoButton.color.WithA(_buttonOriginalA);

			Button.enabled = _buttonWasEnabled;
			_descriptionShowing = false;
		}

		/// <summary>
		/// Example: with 3 owned and selected it shows 2 and cancel; with 1 owned and selected it
		/// shows 0 but still cancel, because IsSelected is checked first; with 0 owned and not
		/// selected it shows brew or buy on the purchase background.
		/// </summary>
		private void UpdateState()
		{
			if (IsSelected)
			{
				PotionSprite.transform.localScale = Vector3.one * 1.05f;
				PotionBackground.gameObject.SetActive(true);
				PotionGlow.SetActive(true);
			}
			else
			{
				PotionSprite.transform.localScale = Vector3.one * 1f;
				PotionBackground.gameObject.SetActive(false);
				PotionGlow.SetActive(false);
			}

			QuantityText.gameObject.SetActive(true);

			int quantityToShow = _quantity;
			if (IsSelected)
			{
				quantityToShow--;
			}
			QuantityText.text = quantityToShow.ToString();

			ButtonBackgroundSelect.gameObject.SetActive(true);
			ButtonBackgroundPurchase.gameObject.SetActive(false);
			if (IsSelected)
			{
				ButtonLabel.LocaliseMesh("button_cancel");
			}
			else if (quantityToShow > 0)
			{
				ButtonLabel.LocaliseMesh("button_select");
			}
			else
			{
				if (_canBrewFromIngredients)
				{
					ButtonLabel.LocaliseMesh("potion_brewing_brew_button");
				}
				else
				{
					ButtonLabel.LocaliseMesh("button_buy");
				}
				ButtonBackgroundSelect.gameObject.SetActive(false);
				ButtonBackgroundPurchase.gameObject.SetActive(true);
			}
		}

		/// <summary>
		/// Returns early when nothing changes. The callback runs before UpdateState, so a listener
		/// sees the new IsSelected while the visuals are still the old ones.
		/// </summary>
		void SetSelected (bool selected)
		{
			if (IsSelected == selected) {
				return;
			}

			IsSelected = selected;
			if (_onToggled != null) {
				_onToggled (this);
			}

			UpdateState();
		}

		public void ToggleActive()
		{
			SetSelected(IsSelected == false);
		}

		/// <summary>
		/// Stops any info animation, shows the localised message at full alpha, dims everything
		/// else to 0.1 and keeps the button visible but not clickable.
		/// </summary>
		public void ShowAsUnavailable(string text)
		{
			StopCoroutine("ShowDescriptionOverTime");

			Description.LocaliseMesh(text);
			Description.color = Description.color.WithA(1f);
			InfoButton.enabled = false;

			Name.color = Name.color.WithA(0.1f);
			PotionSprite.color = PotionSprite.color.WithA(0.1f);
			QuantityText.color = QuantityText.color.WithA(0.1f);
			PotionBackground.color = PotionBackground.color.WithA(0.1f);

			ButtonLabel.color = ButtonLabel.color.WithA(0.1f);
			ButtonBackgroundPurchase.color = ButtonBackgroundPurchase.color.WithA(0.1f);
			ButtonBackgroundSelect.color = ButtonBackgroundSelect.color.WithA(0.1f);

			SpriteInfoButton.color = SpriteInfoButton.color.WithA(0.1f);

			Button.enabled = false;
			Button.gameObject.SetActive(true);
		}

		/// <summary>
		/// Does nothing for locked potions. Restores the last captured alphas and the stored
		/// description, then enables the button regardless of the state ResetDescriptionState
		/// restored.
		/// </summary>
		public void ShowAsAvailable()
		{
			if (!_potionAvailable)
			{
				return;
			}

			ResetDescriptionState();
			Description.text = _originalHintPotionDescription;
			InfoButton.enabled = true;
			Button.enabled = true;
			Button.gameObject.SetActive(true);

			// The restored snapshot may hold full sprite alpha, so an empty slot is greyed again
			// and its label refreshed.
			if (_quantity == 0)
			{
				SetPotionSpriteGreyedOut();
				UpdateState();
			}
		}
	}
}
