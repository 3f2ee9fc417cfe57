/*
 * Decides whether to show the monthly login bonus board, and owns the board and reward popup
 * objects. CheckIfRequired runs only when the monthly login is active and the daily bonus tutorial
 * has been viewed. It then requests the deltas from the server and passes them to
 * ParseRewardDelta. That method caches them and sets State, then prompts, opens the board,
 * resynchronises through BoardFinished, or shows the connection error popup. BoardFinished with
 * EnteringScreen loops back into CheckIfRequired. The reward popup is created lazily by
 * ShowRewardPopup and destroyed by DestroyRewardPopup or DestroyUI.
 */
using Localisation;
using Rennelor;
using Unicorn;
using Unicorn.Gateway.Api.Dto;
using Unicorn.Net;
using Unicorn.UI;
using System;
using UnityEngine;

using Rennelor.Tools.Net;
using Rennelor.Tools.Extensions;

using MailboxMessageType = Unicorn.Gateway.Api.Dto.MailboxMessageType;

public class MonthlyBonusController
{	
	#region fields
	/// <summary>
	/// Decides whether the board opens even with no reward waiting, and whether a failed delta
	/// request shows the connection error popup.
	/// </summary>
	public enum ForceShow
	{
		True,
		False
	}
	
	public enum BoardRefreshState
	{
		EnteringScreen,
		ViewingScreen
	}
	
	public enum BoardState
	{
		AwaitingReward,
		CollectReward,
		Incomplete,
		Complete
	}
	
	/// <summary>
	/// Z positions for the board and reward popup; the board value is assigned, while the reward
	/// value is added to the prefab's existing z.
	/// </summary>
	private const float kMonthlyBonusPopup = -10f;
	private const float kRewardPopup = -11.5f;
	
	private GameObject _monthlyBonusUIGO;
	private Unicorn.UI.MonthlyBonusUI _monthlyBonusUI;
	
	private CluePopupUI _cluePopupUI;
	
	/// <summary>
	/// Stored by CheckIfRequired and read later in ParseRewardDelta, because the server callback
	/// receives only the deltas.
	/// </summary>
	private ForceShow _forceShow;
	#endregion

	#region properties
	/// <summary>
	/// Null until the first successful delta request; HasBoardJustStarted checks for that.
	/// </summary>
	public MonthlyLoginDeltas CachedDeltas { get; private set; }
	public BoardState State { get; private set; }
	#endregion
	
	/// <summary>
	/// Does nothing, with no error shown, if the tutorial is unviewed, SettingsProvider is null or
	/// the monthly login is inactive. A failed request only shows a popup when forceShow is True.
	/// </summary>
	public void CheckIfRequired(ForceShow forceShow)
	{
		_forceShow = forceShow;
		
		User user = MainController.Instance.User;
		
		bool isTutorialComplete = false;
		if (user.SettingsProvider != null)
		{
			isTutorialComplete = user.IsTutorialSequenceViewed(user.SettingsProvider.DailyBonusSettings.Tutorial.Id);
		}
		
		if (user.IsMonthlyLoginActive())
		{
			if (isTutorialComplete)
			{
				DataServicesClient unicornClient = MainController.Instance.UnicornClient;
				unicornClient.GetMonthlyBonusDeltas(ParseRewardDelta, errorResult => 
				{
					if (forceShow == ForceShow.True)
					{
						ShowNotConnectedToInternetPopup();
					}
					Debug.LogError("error: couldn't get reward deltas " + errorResult.HttpResponse);
				});
			}
		}
	}
	
	private void ShowMonthlyBonus()
	{
		CreateUI();
		_monthlyBonusUI.gameObject.SetActive(true);
		_monthlyBonusUI.Init(this);
	}
	
	private void ParseRewardDelta(MonthlyLoginDeltas result)
	{
		CachedDeltas = result;
		bool completedBoard = false;
		
		MonthlyLoginDeltasResponseStatusCode responseStatusCode 	= (MonthlyLoginDeltasResponseStatusCode)result.StatusCode;
		User user 													= MainController.Instance.User;
		// Any other status code leads to the connection error popup in the final else branch.
		if ((int)responseStatusCode == 200 || 	// still on same board
			(int)responseStatusCode == 451) 	// next board 
		{
			int rewardsCollected = 0;
			if (user != null)
			{
				rewardsCollected = user.GetCollectedRewards();
			}
			
			// Zero rewards collected on a same-board response means a fresh board, so the player
			// is prompted first and the board opens only on confirm. A 451 with zero collected
			// goes to the missed-board path instead.
			if (rewardsCollected == 0 && (int)responseStatusCode == 200)
			{
				State = BoardState.CollectReward;
				
				MainController.Instance.PopupController.Game.ShowPrompt(
					(popupUI) =>
					{
						popupUI.Init(Localiser.Localise("new_daily_bonus_header"), 
							Localiser.Localise("new_daily_bonus_body"), 
							Localiser.Localise("button_ok"));
						
						popupUI.OnConfirm += () =>
						{
							MainController.Instance.PopupController.Game.HidePrompt(null);
							ShowMonthlyBonus();
						};
					}
				, 
				"UI/GenericPopup/UI_1920x1080");
			}
			else
			{
				// BoardFinished with EnteringScreen resynchronises and then calls
				// CheckIfRequired(ForceShow.False) again, so the board is re-evaluated from fresh
				// user data rather than shown now.
				if ((int)responseStatusCode == 451) // the client has missed a board
				{
					State = BoardState.Incomplete;
					BoardFinished(MonthlyBonusController.BoardRefreshState.EnteringScreen);
				}
				else if (result.NextAvailableGiftDelta <= 0)
				{
					State = BoardState.CollectReward;
					completedBoard = true;
				}
				else if (result.NextAvailableGiftDelta > 0 && rewardsCollected == MonthlyBonusUI.kNumRewardsPerBoard)
				{
					State = BoardState.Complete;
				}
				else
				{
					State = BoardState.AwaitingReward;
				}
				
				// Opens when a reward is ready or the caller forced it, but only for a 200; a 451
				// was already handed to BoardFinished.
				if (completedBoard || (int)_forceShow == (int)ForceShow.True)
				{
					// the player may have missed a board, we then want to start at the new board
					// but is necessary to return the 451
					if ((int)responseStatusCode == 200)
					{
						ShowMonthlyBonus();
					}
				}
			}
		}
		else
		{
			ShowNotConnectedToInternetPopup();
		}
	}
	
	/// <summary>
	/// Each call instantiates a new board and overwrites both references, so DestroyUI removes only
	/// the latest one. The board starts inactive until ShowMonthlyBonus activates it and calls
	/// Init.
	/// </summary>
	public void CreateUI()
	{
		_monthlyBonusUIGO = UnityEngine.Object.Instantiate(Resources.Load("UI/MonthlyBonus/UI_MonthlyBonus_1920x1080")) as GameObject;
		_monthlyBonusUI = _monthlyBonusUIGO.GetComponent<Unicorn.UI.MonthlyBonusUI>();
		
		_monthlyBonusUI.transform.SetPositionZ(kMonthlyBonusPopup);
		
		_monthlyBonusUI.gameObject.SetActive(false);
	}

	public void DestroyUI()
	{
		UnityEngine.Object.Destroy(_monthlyBonusUIGO);
		DestroyRewardPopup();
	}
	
	/// <summary>
	/// False while no deltas have arrived; otherwise true only for a CurrentBoardExpiryDelta of -1.
	/// </summary>
	public bool HasBoardJustStarted()
	{
		bool hasBoardJustStarted = false;
		if (CachedDeltas != null && CachedDeltas.CurrentBoardExpiryDelta == -1)
		{
			hasBoardJustStarted = true;
		}
		return hasBoardJustStarted;
	}
	
	public void ShowNotConnectedToInternetPopup()
	{
		MainController.Instance.PopupController.Game.ShowPrompt(
			(popupUI) =>
			{
				popupUI.Init(Localiser.Localise("connection_error"), 
					Localiser.Localise("monthly_bonus_connect_error"), 
					Localiser.Localise("button_ok"));
				
				popupUI.OnConfirm += () =>
				{
					MainController.Instance.PopupController.Game.HidePrompt(null);
				};
			}
		, 
		"UI/GenericPopup/UI_1920x1080");
	}
	
	/// <summary>
	/// Only EnteringScreen re-runs the check. ViewingScreen, which is used after the last reward is
	/// collected, just refreshes user data. Errors are only logged.
	/// </summary>
	public void BoardFinished(BoardRefreshState refreshState)
	{
		User user = MainController.Instance.User;
		user.SynchroniseFromServer( 
			(result) => 
			{ 
				if (refreshState == BoardRefreshState.EnteringScreen)
				{
					CheckIfRequired(ForceShow.False);
				}
			}
			, errorResult => {
				Debug.LogError("error: SynchroniseFromServer after board expiring failed " + errorResult.HttpResponse);
			} 
		);
	}
	
	// reward popup
	private void CreateRewardPopup()
	{
		GameObject go = (GameObject)UnityEngine.Object.Instantiate(Resources.Load("UI/HiddenObject_CluePopup/UI_1920x1080"));
		go.name = "CluePopup(Clone)";
		_cluePopupUI = go.GetComponent<CluePopupUI>();
		
		_cluePopupUI.transform.position += Vector3.forward * kRewardPopup;

		// Created hidden; ShowRewardPopup then passes the reward to it through Init.
		_cluePopupUI.gameObject.SetActive(false);
	}
	
	/// <summary>
	/// Reuses the existing popup if there is one. After DestroyRewardPopup, Unity's overloaded null
	/// check treats the destroyed component as null, so the next call builds a fresh popup.
	/// </summary>
	public void ShowRewardPopup(string rewardName, string spriteID, tk2dSpriteCollectionData clueCollectionData, 
		Action onComplete, string headerText)
	{
		if (_cluePopupUI == null)
		{
			CreateRewardPopup();
		}
		
		_cluePopupUI.Init(rewardName, spriteID, clueCollectionData, onComplete, headerText, 0.5f);
	}
	
	public void DestroyRewardPopup()
	{
		if (_cluePopupUI != null && _cluePopupUI.gameObject != null)
		{
			UnityEngine.Object.Destroy(_cluePopupUI.gameObject);
		}
	}	
}
