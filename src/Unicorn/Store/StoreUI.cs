/*
 * Root of the store screen. Awake wires the close button to StoreManager.Close and spawns a
 * background controller plus an abstract background as children. It moves the UI to depth 0, which
 * also fades the background in, and then initialises the four panels and Pagination. Public
 * helpers show the not-enough-gems, buy and error prompts through the PopupController. The first
 * two temporarily replace the Android back button action and restore the previous one after it
 * fires. Hide, UnHide and ClosePanel fade the background. OpenSkillsPopup layers the skill tree in
 * front, and HideSkillTree reverses that.
 */
using Rennelor;
using Rennelor.Tools.Extensions;
using System;
using Localisation;
using UnityEngine;

namespace Unicorn.Store 
{
	public class StoreUI : MonoBehaviour 
	{
		[SerializeField] private GemsPanel GemsPanel;

		[SerializeField] private EnergyPanel EnergyPanel;
		
		[SerializeField] private PotionsPanel PotionsPanel;

		[SerializeField] private OffersPanel OffersPanel;

		[SerializeField] private tk2dUIItem CloseButton;

		[SerializeField] private Pagination Pagination;

		private AbstractBackground _abstractBackground;
		private SkillTreeUI _skillsPopup;

		private Action _onEnergyPurchaseClicked;
		private Action _onEnergyPurchaseConfirmed;

		void Awake() 
		{
			// OnDestroy removes this same delegate, but only while MainController and its
			// StoreManager still exist.
			CloseButton.OnClick += MainController.Instance.StoreManager.Close;

			MainController.Instance.GetUserStatUI().FadeSettingsIcon(false);
			
			//Spawn background controller;
			var prefab = Resources.Load("CoreSystems/BackgroundController") as GameObject;
			// Parented to this UI so it is destroyed together with the store.
			var prefabInstance = Instantiate<GameObject>(prefab);
			prefabInstance.transform.parent = transform;

			//Spawn the background
			_abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(transform.position.z + 2F);
			// Created 2 units along z from this UI and parented to it, so it keeps that offset
			// when PlaceAtDepth moves the UI.
			_abstractBackground.transform.parent = transform;
			
			// Must follow the background's creation, because PlaceAtDepth fades
			// _abstractBackground in.
			PlaceAtDepth(0f);

			// Passthrough initialize with storeUI
			GemsPanel.Init(this);
			EnergyPanel.Init(this);
			PotionsPanel.Init(this);
			OffersPanel.Init(this);
			// Panels receive this StoreUI so they can call back into it, for example for prompts
			// and energy callbacks.
			Pagination.Init();
		}

		void OnEnable()
		{
			// Runs on both enable and disable. The guard matters because OnDisable can fire during
			// teardown, after MainController is gone.
			ProcessPendingIAPTransactions();
		}

		void OnDisable()
		{
			ProcessPendingIAPTransactions();
		}

		void OnDestroy() 
		{
			if (CloseButton != null && MainController.InstanceExists && MainController.Instance.StoreManager != null) {
				CloseButton.OnClick -= MainController.Instance.StoreManager.Close;
			}
		}
		
		private void ProcessPendingIAPTransactions()
		{
			if (MainController.InstanceExists && MainController.Instance.StoreManager != null)
			{
				MainController.Instance.StoreManager.IAPController.InitAndroidIAP();
			}
		}
		
		public void RegisterEnergyCallbacks(Action onEnergyPurchaseClicked, Action onEnergyPurchaseConfirmed)
		{
			// Registering callbacks also switches the energy panel into tutorial mode.
			EnergyPanel.SetAsTutorial();
			_onEnergyPurchaseClicked = onEnergyPurchaseClicked;
			_onEnergyPurchaseConfirmed = onEnergyPurchaseConfirmed;
		}

		/// <summary>
		/// Does nothing until RegisterEnergyCallbacks has supplied a callback.
		/// </summary>
		public void EnergyPurchaseClicked()
		{
			if (_onEnergyPurchaseClicked != null)
			{
				_onEnergyPurchaseClicked();
			}
		}
		
		public void EnergyPurchaseConfirmed()
		{
			if (_onEnergyPurchaseConfirmed != null)
			{
				_onEnergyPurchaseConfirmed();
			}
		}
		
		public void PlaceAtDepth(float depth)
		{
			// Position it 
			transform.position = transform.position.WithZ(depth);
			
			// Every call restarts the background's 0.5 second fade-in.
			_abstractBackground.FadeInAbstractBackground(0.5f);
		}
		
		public void GoToSection(StoreManager.Sections section) {
			Pagination.JumpToSection(section);
		}

		public void ClosePanel()
		{
			GemsPanel.gameObject.SetActive(false);
			EnergyPanel.gameObject.SetActive(false);
			PotionsPanel.gameObject.SetActive(false);
			OffersPanel.gameObject.SetActive(false);
			CloseButton.gameObject.SetActive(false);
			Pagination.gameObject.SetActive(false);

			// Panels and buttons are hidden at once, so nothing takes input during the half-second
			// fade, and the object is destroyed when the fade ends.
			_abstractBackground.FadeOutAbstractBackground(.5f, () => Destroy(gameObject));

			GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
		}
		
		public void Hide()
		{
			// The object is deactivated only after the fade. UnHide reverses this by activating
			// first and fading in over 0.4 seconds.
			_abstractBackground.FadeOutAbstractBackground(.5f, () => gameObject.SetActive(false));
		}
		
		public void UnHide()
		{
			gameObject.SetActive(true);
			_abstractBackground.FadeInAbstractBackground(0.4f);
		}
		
		public void ShowNotEnoughGemsPopup()
		{
			MainController.Instance.PopupController.Game.ShowPrompt(prompt => 
			{
				prompt.Init(
					Localiser.Localise("not_enough_hard_currency_popup_title"), 
					Localiser.Localise("not_enough_hard_currency_popup_message"), 
					Localiser.Localise("button_buy_more_gems"), 
					Localiser.Localise("button_cancel"), 
					false);

				prompt.OnConfirm += () => 
				{
					MainController.Instance.PopupController.Game.HidePrompt();
					// Confirming takes the player straight to the Gems section of this store.
					GoToSection(StoreManager.Sections.Gems);
				};

				Action cancelAction = () => MainController.Instance.PopupController.Game.HidePrompt();
				
				prompt.OnCancel += cancelAction;

				MainController.Instance.PopupController.Game.ShowPrompt(prompt);
				GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.NotEnoughCurrency);
				
				// The previous back handler is saved. The new one cancels the prompt and then puts
				// the saved handler back, so back works once for this prompt.
				Action curBack = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
				MainController.Instance.AndroidBackButton.SetBackButton(() => 
				{
					cancelAction();
					MainController.Instance.AndroidBackButton.SetBackButton(curBack);
				});
			});
		}

		public void ShowBuyPrompt(string itemName, string itemDescription, int itemPrice, Action onPurchased, bool forceSpend = false)
		{
			MainController.Instance.PopupController.Game.ShowPrompt(delegate(PopupUI prompt) {
				// The price is formatted with "N0" in Locale.Culture, so 1500 becomes "1,500" in
				// an English culture.
				prompt.Init(
					Localiser.Localise("are_you_sure"), 
					Localiser.Localise("buy_item_for_gems", itemPrice.ToString("N0", Locale.Culture), itemName, itemDescription),
					Localiser.Localise("button_buy"),
					itemPrice,
					true,
					Localiser.Localise("button_cancel"),
					false,
					forceSpend);

				prompt.OnConfirm += () => 
				{
					MainController.Instance.PopupController.Game.HidePrompt();
					// The purchased popup receives onPurchased, so the purchase action is handed
					// to StoreManager only on confirm.
					MainController.Instance.StoreManager.ShowItemPurchasedPopup(itemName, onPurchased);
				};

				// With forceSpend, cancel and the back button leave the prompt showing.
				Action cancelAction = () => {if (!forceSpend) MainController.Instance.PopupController.Game.HidePrompt(); };
				
				prompt.OnCancel += cancelAction;
				
				MainController.Instance.PopupController.Game.ShowPrompt(prompt);

				Action curBack = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
				MainController.Instance.AndroidBackButton.SetBackButton(() => 
				{
					cancelAction();
					MainController.Instance.AndroidBackButton.SetBackButton(curBack);
				});
			});
		}
		
		public void ShowErrorPrompt(string header, string errorMessage, string confirmLabel, Action onConfirm) 
		{
			// The same callback serves both the confirm button and the Android back button.
			MainController.Instance.PopupController.Error.ShowPrompt(header, errorMessage, confirmLabel, onConfirm, onBackButton:onConfirm);
		}

		public void OpenSkillsPopup(string buttonId, Action<SkillTreeUI> onOpen, Action onClose) 
		{
			GameObject skillTreePrefab = Instantiate(Resources.Load("UI/SkillTree/UI_1920x1080")) as GameObject;
			skillTreePrefab.name = "Training Screen";
			skillTreePrefab.transform.SetPositionZ(transform.position.z + 2.0f);
			// The skill tree is placed 2 units along z from this UI, and this UI is moved 4 units,
			// 2 beyond the tree. HideSkillTree subtracts the same 4.
			transform.SetPositionZ(transform.position.z + 4.0f);
			_skillsPopup = skillTreePrefab.GetComponent<SkillTreeUI>();
			CMS.UpgradeTier[] skillTree = MainController.Instance.CMSData.SkillTreeData["skill_tree"].SkillTreeArray;

			_skillsPopup.Init(skillTree, TrainingManager.OnUpgradeSelected,
				() => TrainingManager.OnUpgradePurchaseSelected(_skillsPopup, false),
				() => {
					HideSkillTree();
					onClose();
				}, 
				updateUpgradesNotification: () => {
						// Only in the case select scene, the upgrade notification flag is cleared
						// and the current count of unlockable upgrades is recorded.
						if (SceneManager.DetermineCurrentScene() == SceneManager.SceneName.CaseSelect)
						{
							SessionState.Instance.ShowUpgradeNotifications = false;
							SessionState.Instance.PreviousNumberOfAvailableUpgrades = MainController.Instance.User.UnlockableUpgradesCount();
						}
				});

			// Called before the tree is shown, so the caller can configure the popup first.
			onOpen(_skillsPopup);

			_skillsPopup.gameObject.SetActive(true);
			// This store UI is deactivated once the tree's background fade finishes.
			_skillsPopup.ShowSkillTreeWithBGFade(() => gameObject.SetActive(false));
			
			Action curBackAction = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
			// Back closes the tree, runs onClose and restores the handler that was active before
			// the tree opened.
			MainController.Instance.AndroidBackButton.SetBackButton(() => 
			{
				HideSkillTree();
				onClose();
				MainController.Instance.AndroidBackButton.SetBackButton(curBackAction);
			});
		}

		void HideSkillTree() 
		{
			// Reactivated before the fade starts, undoing the deactivation from OpenSkillsPopup.
			gameObject.SetActive(true);

			var abstractBg = _skillsPopup.GetAbstractBackgroundReference();
			abstractBg.FadeOutAbstractBackground(0.5f, () => 
			{
				// Undoes the +4 shift. This relies on each OpenSkillsPopup being paired with
				// exactly one HideSkillTree.
				transform.SetPositionZ(transform.position.z - 4);
				Destroy (abstractBg);
				Destroy (_skillsPopup.gameObject);
				MainController.Instance.GetUserStatUI().FadeSettingsIcon(false);
			});
		}
	}
}
