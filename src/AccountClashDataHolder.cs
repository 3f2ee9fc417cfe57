/*
 * Fills two AccountClashData panels side by side, the right one from a server profile snapshot and
 * the left one from the local user held by MainController.
 */
using Rennelor;
using UnityEngine;
using Localisation;
using CMS;
using Unicorn;
using Unicorn.Gateway.Api.Dto;
using Unicorn.UI;
using TMPro;

// ===== AccountClashDataHolder.cs =====
public class AccountClashDataHolder:MonoBehaviour
{
	[SerializeField] public AccountClashData dataLeft;
	[SerializeField] public AccountClashData dataRight;


	public void Init(UserProfileAggregateSnapshot serverSnapshot)
	{		
		// Both sides add 1 to the case progression, so a progression of 0 is shown as case 1.
		dataRight.Init(
			serverSnapshot.CalculateCaseProgression() + 1,
			serverSnapshot.Stream.Timestamp,
			serverSnapshot.SoftCurrency,
			serverSnapshot.HardCurrency,
			serverSnapshot.Energy);

		dataLeft.Init(
			MainController.Instance.User.GetCaseProgression() + 1,
			MainController.Instance.User.GetTimeStamp(),
			MainController.Instance.User.GetSoftCurrency(),
			MainController.Instance.User.GetHardCurrency(),
			MainController.Instance.User.CurrentEnergy);
	}
}
