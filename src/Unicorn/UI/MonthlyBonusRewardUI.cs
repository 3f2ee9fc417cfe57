/*
 * Runs one day tile of the monthly bonus board. Init uses the board item and start state to pick
 * the tile's level badge, reward icon, collect animation branch and sounds. The collect button
 * asks the server to collect. On success it consumes the newest monthly bonus mailbox message and
 * fires the collect trigger; a mystery tile first swaps in its real reward from the gift. Animator
 * state-enter callbacks then select the collect branch, and on the collected state they fly the
 * reward to the top UI and open the reward popup through MonthlyBonusController. Closing the popup
 * either completes the board on the last day or resets the reward timer.
 */
using Rennelor.Tools.Extensions;
using UnityEngine;
using System.Collections;

using CMS;
using Unicorn.Animation;
using Galsatix.UI;

using MailboxMessageType = Unicorn.Gateway.Api.Dto.MailboxMessageType;
using GiftType = Unicorn.Gateway.Api.Dto.GiftType;

using System;

namespace Unicorn.UI
{
	public class MonthlyBonusRewardUI : MonoBehaviour 
	{
		#region fields
		/// <summary>
		/// Days from this value on are EndOfBoard, and earlier multiples of 7 are EndOfWeek. For
		/// example, 14 and 21 are EndOfWeek, 22 is EndOfBoard and 13 is Weekday.
		/// </summary>
		private const int kFirstFinalDay = 22;
		
		/// <summary>
		/// Icon arrays are indexed by the action's size value for board items, and by 0 when a
		/// mystery reward is revealed from its gift.
		/// </summary>
		[SerializeField]
		private tk2dBaseSprite[] SoftCurrencyIcons;
		[SerializeField]
		private tk2dBaseSprite[] EnergyIcons;
		[SerializeField]
		private tk2dBaseSprite[] HardCurrencyIcons;
		[SerializeField]
		private tk2dBaseSprite[] ExperienceIcons;
		[SerializeField]
		private tk2dSpriteCollectionData PotionSprites;
		
		[SerializeField]
		private tk2dBaseSprite PotionIcon;
		
		[SerializeField]
		private tk2dBaseSprite MysteryIcon;
		
		[SerializeField]
		private tk2dBaseSprite TickIcon;
		
		[SerializeField]
		private tk2dBaseSprite CrossIcon;
		
		/// <summary>
		/// Indexed by the Level value, so it needs one entry per Level in declaration order.
		/// </summary>
		[SerializeField]
		private tk2dBaseSprite[] TypeIcons;
		
		[SerializeField]
		private tk2dBaseSprite GlowIcon;
		
		[SerializeField]
		private Button CollectButton;
		[SerializeField]
		private TMPro.TextMeshPro DayText;
		[SerializeField]
		private TMPro.TextMeshPro QuantityText;
		
		[SerializeField]
		private Animator Animator;
		
		/// <summary>
		/// State hashes compared against the id passed to HandleStateEnter.
		/// </summary>
		public static readonly int kMonthlyBonusInitial 				= Animator.StringToHash("MonthlyBonusInitial");
		public static readonly int kMonthlyBonusToBeCollectedToMystery 	= Animator.StringToHash("MonthlyBonusToBeCollectedToMystery");
		public static readonly int kMonthlyBonusCollected 				= Animator.StringToHash("MonthlyBonusCollected");
		
		/// <summary>
		/// Parameter hashes: InitialState and CollectState are integers set from State and
		/// CollectAnimation, and the other three are triggers.
		/// </summary>
		public static readonly int kInitialState 		= Animator.StringToHash("InitialState");
		public static readonly int kCollect 			= Animator.StringToHash("Collect");
		public static readonly int kCollectState 		= Animator.StringToHash("CollectState");
		public static readonly int kBecomeCollectableTrigger 	= Animator.StringToHash("BecomeCollectable");
		public static readonly int kBecomeUnCollectableTrigger 	= Animator.StringToHash("BecomeNotCollected");
		
		/// <summary>
		/// Written directly into the InitialState animator integer, so these numbers must match the
		/// animator's conditions.
		/// </summary>
		public enum State
		{
			None = 0,
			
			AlreadyCollected,
			ToBeCollected, 		// the next one to be collected
			Inactive, 			// will be collected at a date further down the line
			
			NotCollected,		// failed to collect the bonus on the last board
		}
		
		public enum Level
		{
			Weekday = 0,
			EndOfWeek,
			EndOfBoard
		}
		
		/// <summary>
		/// Starts at 1 and is written to CollectState, so the values must match the animator's
		/// transitions.
		/// </summary>
		public enum CollectAnimation
		{
			Standard = 1,
			Milestone,
			Potion,
			Mystery,	// specific case, cant just use the type as its concurrent to milestone etc
			
			NotCollected
		}
		
		private int _day;
		private MonthlyBonusItem.ItemType _type;
		private Level _level;
		/// <summary>
		/// Chooses the collect branch in HandleStateEnter and the trail and sound in
		/// AnimateToTopUI. It is set only by SetRewardIcon or by the mystery reveal.
		/// </summary>
		private MonthlyBonusItemAction.Type _rewardType;
		private tk2dBaseSprite _currentIcon;
		
		/// <summary>
		/// Filled only when the collect message carries a gift; it supplies the popup quantity.
		/// </summary>
		private Unicorn.Gateway.Api.Dto.Gift _gift;
		private string _spriteId;
		private string _name;
		/// <summary>
		/// Amount of the item's first Experience action, used as the popup quantity for experience
		/// rewards.
		/// </summary>
		private int _xpAmount;
		
		private MonthlyBonusUI _parentUI;
		
		private AudioClip _collectSound;
		private AudioClip _collectMilestoneSound;
		private AudioClip _collectMysterySound;
		private AudioClip _potionIngredientSound;
		private AudioClip _potionSound;
		private AudioClip _energySound;
		private AudioClip _xpSound;
		#endregion
		
		/// <summary>
		/// Hooks HandleStateEnter into the enter event of every StateTransitionHandler behaviour on
		/// the animator; Init calls this once per run.
		/// </summary>
		private void RegisterStateHandlers()
		{
			StateTransitionHandler[] handlerArray = Animator.GetBehaviours<StateTransitionHandler>();
			foreach (StateTransitionHandler handler in handlerArray)
			{
				handler.RegisterHandler(StateTransitionHandler.Handler.Enter, HandleStateEnter);
			}
		}
		
		private void HandleStateEnter(int id)
		{
			if (id == kMonthlyBonusInitial)
			{
				// do nothing
			}
			else if (id == kMonthlyBonusToBeCollectedToMystery)
			{
				if (_rewardType == MonthlyBonusItemAction.Type.Potion
				    || _rewardType == MonthlyBonusItemAction.Type.PotionIngredient)
				{
					Animator.SetInteger(kCollectState, (int)CollectAnimation.Potion);
				}
				else
				{
					Animator.SetInteger(kCollectState, (int)CollectAnimation.Standard);
				}
			}
			else if (id == kMonthlyBonusCollected)
			{
				// Entering the collected state starts the fly-to and popup sequence.
				AnimateToTopUI();
			}
		}
		
		/// <summary>
		/// Must run before the tile is used. It registers the animator callbacks, sets the start
		/// state and hides every reward icon, potion, mystery and quantity object, so that only the
		/// level badge and the chosen reward icon end up active.
		/// </summary>
		public void Init(int day, MonthlyBonusItem rewardItem, State startState, MonthlyBonusUI parentUI)
		{
			_parentUI = parentUI;
			_day = day;
			
			RegisterStateHandlers();
			
			if (startState == State.ToBeCollected)
			{
				TurnOnCollectButton();
			}
			
			Animator.SetInteger(kInitialState, (int)startState);
			
			// turn off all icons initially
			for (int i = 0; i < SoftCurrencyIcons.Length; i++) 
			{
				if (SoftCurrencyIcons [i] != null) 
				{
					SoftCurrencyIcons [i].gameObject.SetActive (false);
				}
			}
			for (int i = 0; i < EnergyIcons.Length; i++) 
			{
				if (EnergyIcons [i] != null) 
				{
					EnergyIcons [i].gameObject.SetActive (false);
				}
			}
			for (int i = 0; i < HardCurrencyIcons.Length; i++) 
			{
				if (HardCurrencyIcons [i] != null) 
				{
					HardCurrencyIcons [i].gameObject.SetActive (false);
				}
			}
			for (int i = 0; i < ExperienceIcons.Length; i++) 
			{
				if (ExperienceIcons [i] != null) 
				{
					ExperienceIcons [i].gameObject.SetActive (false);
				}
			}
			for (int i = 0; i < TypeIcons.Length; i++) 
			{
				if (TypeIcons [i] != null) 
				{
					TypeIcons [i].gameObject.SetActive (false);
				}
			}
			PotionIcon.gameObject.SetActive (false);
			MysteryIcon.gameObject.SetActive (false);
			QuantityText.gameObject.SetActive (false);
			
			_level = Level.Weekday;
			if (day >= kFirstFinalDay)
			{
				_level = Level.EndOfBoard;
			}
			else if (day % 7 == 0)  // end of a week
			{
				_level = Level.EndOfWeek;
			}
			
			TypeIcons [(int)_level].gameObject.SetActive (true);
			
			_type = rewardItem.Type;
			// Mystery tiles show the mystery icon unless already collected, in which case the
			// reward actually received is looked up and shown as a normal item.
			if (rewardItem.Type == MonthlyBonusItem.ItemType.Mystery)
			{
				bool setIconToMystery = true;
				if (startState == State.AlreadyCollected)
				{
					_type = MonthlyBonusItem.ItemType.Normal;
					
					// need to find the index of the rewards in the collected array
					int numMysteryRewardsCollected = 0;
					// Counts mystery items on earlier days; days are 1-based, so indices run from
					// 0 to day-2. Example: day 10 with mystery items on days 3 and 7 gives 2, so
					// the user's third collected mystery index picks which action of this item to
					// show.
					for (int i = 0; i < day - 1; i++)
					{
						MonthlyBonusItem monthlyBonusItem = parentUI.MonthlyBoard.MonthlyBonusItems[i];
						if (monthlyBonusItem != null)
						{
							if (monthlyBonusItem.Type == MonthlyBonusItem.ItemType.Mystery)
							{
								numMysteryRewardsCollected++;
							}
						}
					}
					
					User user = MainController.Instance.User;
					int index = 0;
					// If the user has no stored index for this mystery, the tile falls back to the
					// mystery icon.
					if (user.GetCollectedMysteryRewardsIndexes() != null
					    && numMysteryRewardsCollected < user.GetCollectedMysteryRewardsIndexes().Count)
					{
						index = user.GetCollectedMysteryRewardsIndexes()[numMysteryRewardsCollected];
						
						setIconToMystery = false;
						
						SetRewardIcon(rewardItem, index);
					}
				}
				
				if (setIconToMystery)
				{
					Animator.SetInteger(kCollectState, (int)CollectAnimation.Mystery);
					SetCurrentIcon(MysteryIcon);
				}
			}
			else
			{
				// Non-mystery tiles use Standard on weekdays and Milestone at week or board ends,
				// and always show the item's first action.
				if ((int)_level == (int)Level.Weekday)
				{
					Animator.SetInteger(kCollectState, (int)CollectAnimation.Standard);
				}
				else
				{
					Animator.SetInteger(kCollectState, (int)CollectAnimation.Milestone);
				}
				
				SetRewardIcon(rewardItem, 0);
			}
			
			DayText.text = day.ToString();
			
			// Only the first Experience action is read. If there is none, _xpAmount keeps its
			// previous value, which is zero on a fresh tile.
			for(int i = 0; i < rewardItem.MonthlyBonusItemAction.Length; i++)
			{
				if (rewardItem.MonthlyBonusItemAction[i] != null
				    && rewardItem.MonthlyBonusItemAction[i].ActionType == MonthlyBonusItemAction.Type.Experience)
				{
					_xpAmount = rewardItem.MonthlyBonusItemAction[i].Amount;
					break;
				}
			}
			
			// Clips are loaded on every Init. Resources.Load returns null for a missing name, and
			// the as cast keeps that null.
			_collectSound = Resources.Load("sfx_hp_new_scene_unlocked") as AudioClip;
			_collectMilestoneSound = Resources.Load("sfx_projectunicorn_stars_progress_bar_fill") as AudioClip;
			_collectMysterySound = Resources.Load("sfx_projectunicorn_multiplier_drops") as AudioClip;
			
			_potionIngredientSound = Resources.Load("sfx_projectunicorn_selecting_potion") as AudioClip;
			_potionSound = Resources.Load("sfx_projectunicorn_brewing_potion") as AudioClip;
			
			_energySound = Resources.Load("sfx_projectunicorn_spending_energy") as AudioClip;
			_xpSound = Resources.Load("sfx_projectunicorn_new_discovery") as AudioClip;
		}
		
		private void SetCurrentIcon(tk2dBaseSprite icon)
		{
			_currentIcon = icon;
			
			_currentIcon.gameObject.SetActive(true);
		}
		
		/// <summary>
		/// Sets the quantity text, _rewardType, _name and the current icon from one action of the
		/// item, indexing icon arrays by the action's size. A null action or an unhandled action
		/// type throws.
		/// </summary>
		private void SetRewardIcon(MonthlyBonusItem rewardItem, int rewardIndex)
		{
			MonthlyBonusItemAction action = null;
			
			if (rewardIndex > rewardItem.MonthlyBonusItemAction.Length)
			{
				throw new Exception("rewardIndex " + rewardIndex + "is larger than MonthlyBonusItemAction array");
			}
			
			action = rewardItem.MonthlyBonusItemAction[rewardIndex];
			
			if (action != null)
			{
				QuantityText.gameObject.SetActive(true);
				
				QuantityText.text = action.Amount.ToString();
				
				_rewardType = action.ActionType;
				
				switch (action.ActionType)
				{
				case MonthlyBonusItemAction.Type.Energy:
					SetCurrentIcon(EnergyIcons[(int)action.Size.Size]);
					_name = Localisation.Localiser.Localise("energy");
					break;
					
				case MonthlyBonusItemAction.Type.Experience:
					SetCurrentIcon(ExperienceIcons[(int)action.Size.Size]);
					_name = Localisation.Localiser.Localise("reward_name_xp");
					break;

				case MonthlyBonusItemAction.Type.HardCurrency:
					SetCurrentIcon(HardCurrencyIcons[(int)action.Size.Size]);
					_name = Localisation.Localiser.Localise("hard_currency_name");
					break;
					
				case MonthlyBonusItemAction.Type.SoftCurrency:
					SetCurrentIcon(SoftCurrencyIcons[(int)action.Size.Size]);
					_name = Localisation.Localiser.Localise("soft_currency_name");
					break;
					
				case MonthlyBonusItemAction.Type.Potion:
					Animator.SetInteger(kCollectState, (int)CollectAnimation.Potion);
					
					string potionId = null;
					string potionSpriteID = null;
					// With a null Potion, _name keeps its earlier value and no icon is activated,
					// but the Potion collect branch is still set.
					if (action.Potion != null)
					{
						potionId = action.Potion.Id;
						
						Potion potion = GetPotion(potionId);
						
						potionSpriteID = potion.SpriteID;
						_name = potion.Name;
					}
					
					if (potionSpriteID != null)
					{
						SetPotionSprite(potionSpriteID);
					}
					break;
					
				case MonthlyBonusItemAction.Type.PotionIngredient:
					Animator.SetInteger(kCollectState, (int)CollectAnimation.Potion);
					
					string potionIngredientId = null;
					string potionIngredientSpriteID = null;
					if (action.PotionIngredient != null)
					{
						potionIngredientId = action.PotionIngredient.Id;
						
						PotionIngredient potionIngredient = GetPotionIngredient(potionIngredientId);
						
						potionIngredientSpriteID = potionIngredient.SpriteID;
						_name = potionIngredient.Name;
					}
					
					if (potionIngredientSpriteID != null)
					{
						SetPotionSprite(potionIngredientSpriteID);
					}
					break;
					
				default:
					throw new Exception("Unhandled reward type: " + rewardItem.MonthlyBonusItemAction[0].ActionType);
				}
			}
			else
			{
				throw new Exception("No reward item in MonthlyBonusItem");
			}
		}
		
		/// <summary>
		/// Fits the named sprite from PotionSprites into PotionIcon and makes it the current icon;
		/// it serves both potions and ingredients.
		/// </summary>
		private void SetPotionSprite(string potionSpriteId)
		{
			PotionIcon.SetSpriteAndScaleToFit(PotionSprites, potionSpriteId, Rennelor.Tools.Extensions.Extensions.SpriteFitType.Fit);
			SetCurrentIcon(PotionIcon);
		}
		
		private void TurnOnCollectButton()
		{
			CollectButton.SetActive(true);
			CollectButton.SetAction(HandleButtonClicked);
		}
		
		private void HandleButtonClicked()
		{
			// cant press it again until we know what has happened, ie got a successful or unsuccessful response
			CollectButton.InputEnabled = false;
			
			// On success, the newest monthly bonus message is read along with the count of such
			// messages. If none exists, nothing more happens and the button stays disabled.
			User user = MainController.Instance.User;
			user.CollectMonthlyBonus(
				() => 
				{
					int messageCount = 0;
					Unicorn.Gateway.Api.Dto.MailboxMessage msg = user.GetLatestMessage (MailboxMessageType.MonthlyBonus, out messageCount);
					if (msg != null)
					{
						if (msg.Gift != null)
						{
							// need to store the amount of gold or energy (maybe other reward types?) for the flyto animation
							_gift = msg.Gift;
						}
					
						// The collect animation starts only after the server confirms consumption
						// with Ok; any other status leaves the tile waiting with input disabled.
						ConsumeMailboxMessage( () => {
							// prevent close btn from being clicked because it hides the popup
							_parentUI.EnableCloseButton(false);
							
						    Animator.SetTrigger(kCollect);
							
							// A mystery tile only learns its real reward from the gift type, so
							// _rewardType, _name and the icon are replaced here for AnimateToTopUI
							// and the popup. Icons use index 0 because the gift carries no size.
							if (_type == MonthlyBonusItem.ItemType.Mystery)
							{
								AudioLib.Instance.PlayOneShotSFX(_collectMysterySound);
								
								switch (msg.Gift.Type)
								{
								case GiftType.Energy:
									_rewardType = MonthlyBonusItemAction.Type.Energy;
									
									_name = Localisation.Localiser.Localise("energy");
									
									SetCurrentIcon(EnergyIcons[0]);
									break;

								case GiftType.HardCurrency:
									_rewardType = MonthlyBonusItemAction.Type.HardCurrency;
									
									_name = Localisation.Localiser.Localise("hard_currency_name");
									
									SetCurrentIcon(HardCurrencyIcons[0]);
									break;
									
								case GiftType.SoftCurrency:
									_rewardType = MonthlyBonusItemAction.Type.SoftCurrency;
									
									_name = Localisation.Localiser.Localise("soft_currency_name");
									
									SetCurrentIcon(SoftCurrencyIcons[0]);
									break;
									
								case GiftType.PotionIngredient:
									_rewardType = MonthlyBonusItemAction.Type.PotionIngredient;
									
									PotionIngredient potionIngredient = GetPotionIngredient(msg.Gift.Id);
									_name = potionIngredient.Name;
									
									SetPotionSprite(potionIngredient.SpriteID);
									break;
									
								case GiftType.Potion:
									_rewardType = MonthlyBonusItemAction.Type.Potion;
									
									Potion potion = GetPotion(msg.Gift.Id);
									_name = potion.Name;
									
									SetPotionSprite(potion.SpriteID);
									break;
									
								case GiftType.LevelProgress:
									_rewardType = MonthlyBonusItemAction.Type.Experience;
									
									_name = Localisation.Localiser.Localise("reward_name_xp");
									
									SetCurrentIcon(ExperienceIcons[0]);
									break;
								}
								
								// make sure the mesh renderer is turned off at the end of the anim
								StartCoroutine(DisableCurrentIconMeshRenderer());
							}
							else
							{
								if (_level == Level.Weekday)
								{
									AudioLib.Instance.PlayOneShotSFX(_collectSound);
								}
								else
								{
									AudioLib.Instance.PlayOneShotSFX(_collectMilestoneSound);
								}
							}

							// messageCount was read at collection time, so any further monthly
							// bonus messages are consumed one after another afterwards.
							if (messageCount > 1) // further messages, need to process/consume
							{
								CheckAndCosumeRemainingMonthlyBonusMessages();
							}
						}, msg);
					}
				} 
				, errorResult => {
					// also need to allow get another chance of pressing it
					CollectButton.InputEnabled = true;
					
					MainController.Instance.MonthlyBonusController.ShowNotConnectedToInternetPopup();
					Debug.LogError("error: couldn't collect reward " + errorResult.HttpResponse);
				} 
			);
		}
		
		/// <summary>
		/// Consumes the newest monthly bonus message and recurses until none is returned. The chain
		/// stops early if any consumption does not report Ok.
		/// </summary>
		private void CheckAndCosumeRemainingMonthlyBonusMessages()
		{
			User user = MainController.Instance.User;
			int messageCount = 0;
			Unicorn.Gateway.Api.Dto.MailboxMessage msg = user.GetLatestMessage (MailboxMessageType.MonthlyBonus, out messageCount);
			if (msg != null)
			{
				ConsumeMailboxMessage( () => {
					CheckAndCosumeRemainingMonthlyBonusMessages();
				}, msg);
			}
		}
		
		/// <summary>
		/// onComplete runs only for MessageConsumptionStatus.Ok; every other status is ignored
		/// without notice.
		/// </summary>
		private void ConsumeMailboxMessage(Action onComplete, Unicorn.Gateway.Api.Dto.MailboxMessage msg)
		{
			MainController.Instance.User.ConsumeMailboxMessage(msg, (result) => 
				{
					switch (result)
					{
					case User.MessageConsumptionStatus.Ok:
						if (onComplete != null)
						{
							onComplete();
						}
						break;
					}
				}
			);
		}
		
		/// <summary>
		/// Energy, currencies and experience fly to the top UI first and open the popup when the
		/// trail finishes. Potions and ingredients play their sound and open the popup at once, and
		/// any other type opens it with no sound.
		/// </summary>
		private void AnimateToTopUI()
		{
			bool animateToTopUI = false;
			GlobalFXController.FXTrails trailType = GlobalFXController.FXTrails.Energy;
			
			switch (_rewardType)
			{
			case MonthlyBonusItemAction.Type.Energy:
				trailType = GlobalFXController.FXTrails.Energy;
				animateToTopUI = true;
				AudioLib.Instance.PlayOneShotSFX(_energySound);
				break;
				
			case MonthlyBonusItemAction.Type.HardCurrency:
				trailType = GlobalFXController.FXTrails.HardCurrency;
				animateToTopUI = true;
				GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.SpendingGems);
				break;
				
			case MonthlyBonusItemAction.Type.SoftCurrency:
				trailType = GlobalFXController.FXTrails.SoftCurrency;
				animateToTopUI = true;
				GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.SpendingCoins);
				break;
				
			case MonthlyBonusItemAction.Type.Experience:
				trailType = GlobalFXController.FXTrails.XP;
				animateToTopUI = true;
				AudioLib.Instance.PlayOneShotSFX(_xpSound);
				break;
				
			case MonthlyBonusItemAction.Type.PotionIngredient:
				AudioLib.Instance.PlayOneShotSFX(_potionIngredientSound);
				break;
				
			case MonthlyBonusItemAction.Type.Potion:
				AudioLib.Instance.PlayOneShotSFX(_potionSound);
				break;
			}
			
			if (animateToTopUI)
			{
				DailyRewardUI.AnimateRewardToUi(_currentIcon.transform.position, 
					trailType, 
					() =>
				    {
				        ShowRewardPopup();
				    });
			}
			else
			{
				ShowRewardPopup();
			}
		}
		/// <summary>
		/// Enables the collect button and fires the trigger that moves the tile into its
		/// collectable animation.
		/// </summary>
		public void SwitchToCollectable()
		{
			TurnOnCollectButton();
			Animator.SetTrigger(kBecomeCollectableTrigger);
		}
		
		/// <summary>
		/// Selects the NotCollected branch before firing its trigger, so the animator takes the
		/// missed path, and blocks further input.
		/// </summary>
		public void SetToNotCollected()
		{
			Animator.SetInteger(kCollectState, (int)CollectAnimation.NotCollected);
			Animator.SetTrigger(kBecomeUnCollectableTrigger);
			
			CollectButton.InputEnabled = false;
		}
		
		/// <summary>
		/// Builds the text as the quantity, a space and the name; for example, a gift quantity of
		/// 50 gives "50 " plus the localised name. The image comes from the current icon's sprite
		/// and collection.
		/// </summary>
		private void ShowRewardPopup()
		{
			// _gift is set only when the collected message carried a gift; the quantity is read
			// from it here when present.
			int quantity = _gift != null ? (int)_gift.Quantity : 0;
			
			// don't model the xp in the gift decoder since you dont get it when you complete the bonus
			if (_rewardType == MonthlyBonusItemAction.Type.Experience)
			{
				quantity = _xpAmount;
			}

			MainController.Instance.MonthlyBonusController.ShowRewardPopup(quantity.ToString() + " " + _name, 
				_currentIcon.CurrentSprite.name, 
				_currentIcon.Collection, 
				OnClosePopupComplete,
				Localisation.Localiser.Localise("monthly_bonus_popup_header", _day.ToString()));
		}
		
		/// <summary>
		/// Returns null when the id is not in the potion table; GetPotionIngredient follows the
		/// same rule.
		/// </summary>
		private Potion GetPotion(string id)
		{
			Potion potion = null;
			
			PotionData  potionTable = MainController.Instance.CMSData.PotionData;
			if (potionTable.ContainsKey(id))
			{
				potion = potionTable[id];
			}
			
			return potion;
		}
		
		private PotionIngredient GetPotionIngredient(string id)
		{
			PotionIngredient potionIngredient = null;
			
			PotionIngredientData  potionIngredientTable = MainController.Instance.CMSData.PotionIngredientData;
			if (potionIngredientTable.ContainsKey(id))
			{
				potionIngredient = potionIngredientTable[id];
			}
			
			return potionIngredient;
		}
		
		/// <summary>
		/// On day kNumRewardsPerBoard the board is marked complete and BoardFinished runs with
		/// ViewingScreen, which resyncs without reopening. Other days only reset the timer. The
		/// close button, disabled at collect, is re-enabled here.
		/// </summary>
		private void OnClosePopupComplete()
		{
			if (_day == MonthlyBonusUI.kNumRewardsPerBoard) // on last day 
			{
				_parentUI.SetBoardToComplete(MonthlyBonusUI.CollectedLastReward.True);
				
				MainController.Instance.MonthlyBonusController.BoardFinished(MonthlyBonusController.BoardRefreshState.ViewingScreen);
			}
			else
			{
				// user might be on last second on reward timer so refresh it 
				_parentUI.ResetRewardTimer();
			}
			
			MainController.Instance.MonthlyBonusController.DestroyRewardPopup();
			
			_parentUI.EnableCloseButton(true);
		}
		
		/// <summary>
		/// Hides the current icon's object for half a second and shows it again; it is started
		/// right after the collect trigger for mystery rewards.
		/// </summary>
		private IEnumerator DisableCurrentIconMeshRenderer()
		{
			MeshRenderer renderer = _currentIcon.gameObject.GetComponent<MeshRenderer>();
			renderer.gameObject.SetActive(false);
			yield return new WaitForSeconds(0.5f);
			renderer.gameObject.SetActive(true);
		}
	}
}
