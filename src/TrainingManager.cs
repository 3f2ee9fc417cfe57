/*
 * Drives the purchase of a skill tree upgrade. OnUpgradeSelected stores the upgrade in a static
 * field, and OnUpgradePurchaseSelected then opens a confirmation prompt whose handlers read that
 * field when they fire. The selection must therefore be made first, and changing it while the
 * prompt is open changes what is bought. On confirm the upgrade is bought and a coin trail plays
 * from the stat bar to the prompt's currency icon; when the trail ends, the tree, prompt and stat
 * bar are refreshed. Tutorial purchases skip the currency check and ignore cancel.
 */
using CMS;
using Localisation;
using System.Collections;
using System.Collections.Generic;
using Unicorn;
using Unicorn.Gateway.Api;
using Unicorn.Gateway.Api.Dto;
using UnityEngine;
using Rennelor.Tools;
using Rennelor;

// ===== TrainingManager.cs =====
public static class TrainingManager
{
	private static UpgradeDefinition _currentSelectedUpgrade;

	public static void OnUpgradeSelected(UpgradeDefinition selectedUpgrade)
	{
		_currentSelectedUpgrade = selectedUpgrade;
	}

	public static void OnUpgradePurchaseSelected(SkillTreeUI skillTreeUI, bool showPopupBackground, bool tutorialPurchase = false, System.Action onPurchaseConfirmed = null)
	{
		MainController.Instance.PopupController.Game.ShowPrompt(
			
			(prompt) =>
			{
				// N0 formats the cost with group separators and no decimals, such as 1,500 in an
				// English culture.
				prompt.Init(
				
			    	Localiser.Localise("are_you_sure"),
			    	Localiser.Localise("buy_item_for_currency", _currentSelectedUpgrade.Name, _currentSelectedUpgrade.Cost.ToString("N0", Locale.Culture)),
			    	Localiser.Localise("training_popup_confirmation"),
			    	_currentSelectedUpgrade.Cost,
    	            false,
    	            Localiser.Localise("cancel"),
					showPopupBackground,
                    tutorialPurchase
				);

				prompt.OnConfirm += delegate()
				{
					var user = MainController.Instance.User;

					// Tutorial purchases pass whatever the balance is; the coin count is read
					// here, when the player confirms, rather than when the prompt opened.
					if(user.GetSoftCurrency() >= _currentSelectedUpgrade.Cost || tutorialPurchase)
					{
						if(onPurchaseConfirmed != null)
							{onPurchaseConfirmed.Invoke();}
						var userStatUI = MainController.Instance.GetUserStatUI();
						user.BuyUpgrade(_currentSelectedUpgrade, tutorialPurchase);
						// Buying potion_recipe_01 also sends the player to case select once the
						// trail ends.
						bool firstPotionPurchased = _currentSelectedUpgrade.Id == "potion_recipe_01";

						GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.SpendingCoins);

						bool wasUserStatUIActive = userStatUI.gameObject.activeSelf;

						// Moves the stat bar to z -14 and toggles its active state to show it
						// again; effects then go to -14.5, and both depths are reset when the
						// trail finishes.
						userStatUI.transform.position = new Vector3(userStatUI.transform.position.x, userStatUI.transform.position.y, -14F);
						userStatUI.SetActive(false);
						userStatUI.SetActive(true);

						float previousFXDepth = MainController.Instance.GlobalFXController.EffectZDepth;

						MainController.Instance.GlobalFXController.SetFXZDepth(-14.5F);

						// The trail's completion callback does the cleanup; nothing after this
						// call waits for it.
						MainController.Instance.GlobalFXController.PlayTrailEffect(
							GlobalFXController.FXTrails.SoftCurrency,
							userStatUI.SoftCurrencyEffectPoint,
							MainController.Instance.PopupController.Game.CurrencyIconPosition,
							1F,
							() =>
						{
                            skillTreeUI.DisplayUpgrades();
							skillTreeUI.SetBuyButtonFXEnabled(true);
							MainController.Instance.PopupController.Game.HidePrompt();
							userStatUI.ForceUpdateSoftCurrency();
							// Passing 0 means the bar moves to z 0 after one second, with its
							// active state set back to what it was before the purchase.
							userStatUI.StartCoroutine(ResetStatBarAfterTimeCoroutine(userStatUI, 0F, wasUserStatUIActive));

							MainController.Instance.GlobalFXController.SetFXZDepth(previousFXDepth);

							if(firstPotionPurchased)
							{
								MainController.Instance.GetUserStatUI()
								                      .FadeSettingsIcon(true);

								SceneManager.LoadScene(SceneManager.SceneName.CaseSelect);
							}
						},
					    _currentSelectedUpgrade.Cost,
					    null,
					    null,
						true);
					}
					else
					{
						// Shows the shortfall: a cost of 500 with 320 coins reports 180.
						MainController.Instance.PopupController.Game.ShowNotEnoughSoftCurrencyPopup(
							_currentSelectedUpgrade.Cost - MainController.Instance.User.GetSoftCurrency());
						MainController.Instance.PopupController.Game.HidePrompt();
					}
				};

				prompt.OnCancel += delegate
				{
					// In a tutorial purchase cancel is ignored and the prompt stays open.
					if(!tutorialPurchase)
					{
						skillTreeUI.SetBuyButtonFXEnabled(true);
						MainController.Instance.PopupController.Game.HidePrompt();
					}
				};

				MainController.Instance.PopupController.Game.ShowPrompt(prompt, true, 1F);
				// disbale fx
				skillTreeUI.SetBuyButtonFXEnabled(false);
			},
		"UI/GenericPopup/UI_1920x1080");
	}

	public static IEnumerator ResetStatBarAfterTimeCoroutine(UserStatUI userStatUI, float previousZDepth, bool active)
	{
		// A fixed one-second wait, independent of how long the trail takes.
		yield return new WaitForSeconds(1F);

		userStatUI.transform.position = new Vector3(userStatUI.transform.position.x, userStatUI.transform.position.y, previousZDepth);
		userStatUI.SetActive(active);
	}
}
