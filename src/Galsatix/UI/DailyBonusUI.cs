/*
 * Runs the daily bonus popup: five reward slots in a row, one of which is claimed with the Collect
 * button. Show reads the current day from a mailbox message, asks GetRewardState what each slot
 * should show, initialises the slots and fades the popup in. When the fade ends, the slots'
 * animators are advanced. The slots call back into OnIntroComplete, which enables Collect, and
 * into OnOutroAnimComplete, which fades the popup out after a claim. Collect consumes the message
 * before the reward animates, while the Android back button hides the popup without consuming it.
 */
using System;
using Rennelor;
using Localisation;
using Rennelor.Tools.Extensions;
using TMPro;
using Unicorn.Gateway.Api.Dto;
using Unicorn.UI;
using Unicorn;
using UnityEngine;
using CMS;
using Screen=UnityEngine.Screen;
using Vector3=UnityEngine.Vector3;

namespace Galsatix.UI
{
    public class DailyBonusUI : FadingPopup
    {
        /// <summary>
        /// Slot count; Show reads this many entries from the reward settings array.
        /// </summary>
        private const int _kNumDailyRewards = 5;
        /// <summary>
        /// Horizontal spacing between slots: slot i sits at x = 2.45 * i, so the fifth slot is at
        /// 9.8.
        /// </summary>
        private const float _kRewardxOffset = 2.45f;

        [SerializeField]
        private Button CollectButton              = null;
        [SerializeField]
        private DailyRewardUI DailyReward         = null;
        [SerializeField]
        private tk2dBaseSprite DayLineBrake       = null;
        [SerializeField]
        private tk2dBaseSprite ResultsLineBrake   = null;
        [SerializeField]
        private tk2dBaseSprite HeaderShadow       = null;
        [SerializeField]
        private TextMeshPro HeaderText            = null;
        [SerializeField]
        private TextMeshPro SubHeaderText         = null;

        private DailyRewardUI[]       _dailyRewards;
        private DailyRewardUI         _previouslyClaimedReward;
        private DailyRewardUI         _toBeClaimedReward;
        private Action                     _onComplete;
        private Action                     _backButtonToRestore;
        private MailboxMessage             _message;
        private UserStatUIHelper           _userStatUIHelper;

        protected override void Awake()
        {
            _userStatUIHelper = new UserStatUIHelper();
            
            base.Awake();

            CollectButton.SetAction(HandleButtonClicked);

            // Slot 0 is the serialized DailyReward itself. Slots 1 to 4 are clones parented to
            // this popup and kept hidden until Show needs them.
            _dailyRewards       = new DailyRewardUI[_kNumDailyRewards];
            _dailyRewards[ 0 ]  = DailyReward;
            for (int i = 0; i < _kNumDailyRewards; ++i)
            {
                if ( i > 0 )
                {
                    _dailyRewards[ i ] = GameObject.Instantiate( DailyReward );
                    _dailyRewards[ i ].gameObject.SetActive( false );
                    _dailyRewards[ i ].transform.SetParent( transform, true );
                }

            }

            // The popup and its Collect button start hidden; the button is shown only once the
            // current slot's intro animation reports back.
            gameObject.SetActive( false );
            CollectButton.SetActive( false );
        }
        
        public void Show( Action onComplete, MailboxMessage message )
        {		
            _userStatUIHelper.BringUserStatUiToFront();
            
            _onComplete  = onComplete;
            _message     = message;

            // The fade list is cleared and refilled on each Show.
            ClearFadeComponents();

            AddFadeComponent( DayLineBrake,     1.0f );
            AddFadeComponent( ResultsLineBrake, 1.0f );
            AddFadeComponent( HeaderShadow,     1.0f );
            AddFadeComponent( HeaderText,       1.0f );
            AddFadeComponent( SubHeaderText,    1.0f );

            AddFadeComponent(CollectButton.GetBackgroundSprite (), 1.0f);
            AddFadeComponent(CollectButton.GetLabel (), 1.0f);

            _previouslyClaimedReward = null;
            _toBeClaimedReward       = null;

            User user   = MainController.Instance.User;
            if ( user != null && user.SettingsProvider != null ) 
            {
                int currentDay = 0;
                // The "day" parameter is used as a zero-based slot index, since slot i is labelled
                // day i + 1. If it does not parse, the slots are skipped and the popup is not
                // activated here.
                if ( int.TryParse( _message.Parameters[ "day" ], out currentDay ) )
                {
                    gameObject.SetActive( true );
                    for (int i = 0; i < _kNumDailyRewards; ++i) 
                    {
                        // Indexes 0 to 4 directly, so the settings array needs at least five
                        // entries; a null entry leaves that slot hidden.
                        RewardSetting setting       = user.SettingsProvider.DailyBonusSettings.RewardsSettingArray[ i ];
                        if ( setting != null )
                        {
                            _dailyRewards[i].gameObject.SetActive( true );

                            DailyRewardUI.RewardState rewardState = GetRewardState( i, currentDay );
                            
                            if ( rewardState == DailyRewardUI.RewardState.CurrentReward )
                            {
                                _toBeClaimedReward      = _dailyRewards[i];
                                // The slot before the current one is also animated, but only while
                                // currentDay is inside the settings array. Past the end, the last
                                // slot is current and no slot counts as claimed yesterday.
                                int numSettings         = user.SettingsProvider.DailyBonusSettings.RewardsSettingArray.Length;
                                if ( i > 0 && currentDay < numSettings )
                                {
                                    _previouslyClaimedReward = _dailyRewards[i - 1];
                                }
                            }

                            _dailyRewards[i].Init(this, setting.Reward, setting.Size, rewardState, i + 1, setting.Amount);
                            _dailyRewards[i].transform.position = _dailyRewards[i].transform.position.WithX( _kRewardxOffset * i );
                        }
                    }   

                    MainController.Instance.GetUserStatUI().SetSettingsIconActive( false );
                }

                SetAlphaToZero();
                StartFadeIn( OnFadeInComplete );
				
				// The back button that was active before the popup is kept in two places: in the
				// closure for the back path and in a field for the collect path.
				Action curBackButton = MainController.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
				_backButtonToRestore = curBackButton;
                // Back hides the popup without consuming the message, so the bonus stays
                // unclaimed.
                Action backButton = () => 
                {
                    HideWithoutCollecting();
                    MainController.Instance.AndroidBackButton.SetBackButton(curBackButton);
                };
							
                MainController.Instance.AndroidBackButton.SetBackButton( backButton );				
            } 
            else 
            {
                throw new Exception("User not initialised!");
            }
        }

        /// <summary>
        /// The message is consumed first; the slot plays its collect animation only in the
        /// completion callback.
        /// </summary>
        private void HandleButtonClicked()
        {
            ConsumeMailboxMessage(CollectClicked);
        }

        /// <summary>
        /// With five settings and currentDay 2, slot 1 is ClaimedYesterday, slot 2 is
        /// CurrentReward, slots 3 and 4 are Unavailable, and slot 0 stays PreviouslyClaimed. With
        /// currentDay 7 the last slot is CurrentReward and all others are PreviouslyClaimed, since
        /// no slot index is above 7.
        /// </summary>
        private DailyRewardUI.RewardState GetRewardState(int rewardDay, int currentDay)
        {
            User user                       = MainController.Instance.User;
            int numSettings                 = user.SettingsProvider.DailyBonusSettings.RewardsSettingArray.Length;
            bool hasGoneOverMaxNumSettings  = currentDay >= numSettings;
            DailyRewardUI.RewardState result = DailyRewardUI.RewardState.PreviouslyClaimed;
            
            if ( rewardDay == currentDay - 1 && !hasGoneOverMaxNumSettings )
            {
                result = DailyRewardUI.RewardState.ClaimedYesterday;
            }
            else if ( rewardDay == currentDay || ( rewardDay == numSettings - 1 && hasGoneOverMaxNumSettings ) ) 
            {
                result = DailyRewardUI.RewardState.CurrentReward;
            } 
            else if ( rewardDay > currentDay ) 
            {
                result = DailyRewardUI.RewardState.Unavailable;
            }

            return result;
        }

        /// <summary>
        /// The consumption status is not checked, so onComplete runs whatever the result.
        /// </summary>
        private void ConsumeMailboxMessage( Action onComplete )
        {
            MainController.Instance.User.ConsumeMailboxMessage( _message, delegate(User.MessageConsumptionStatus result) 
            {
                if ( onComplete != null )
                {
                    onComplete();
                }
            });
        }

        /// <summary>
        /// End of the collect path: puts the top bar back, restores the saved back button, then
        /// notifies the caller.
        /// </summary>
        private void OnFadeOutComplete()
        {
            _userStatUIHelper.RestoreTopUi();
            // restore back button
            MainController.Instance.AndroidBackButton.SetBackButton(_backButtonToRestore);
            if ( _onComplete != null )
            {
                _onComplete();
            }
        }

        /// <summary>
        /// With no claimed-yesterday slot (day 0, or past the end of the array), only the current
        /// slot is advanced.
        /// </summary>
        private void OnFadeInComplete()
        {
            if ( _previouslyClaimedReward == null )
            {
                _toBeClaimedReward.Progress();
            }
            else 
            {
                _previouslyClaimedReward.Progress();
                _toBeClaimedReward.Progress();
            }
        }

        public void OnIntroComplete()
        {
            CollectButton.SetActive( true );
        }

        private void CollectClicked()
        {
            _toBeClaimedReward.Collect();
        }

        /// <summary>
        /// Called by the current slot when its animator enters the just-collected state.
        /// </summary>
        public void OnOutroAnimComplete()
        {
            StartFadeOut(OnFadeOutComplete);
            AddAllFadeComponents();
        }

        /// <summary>
        /// The back path ends in OnBackButtonFadeComplete, which refreshes the top bar and hides
        /// the popup but does not call the caller's onComplete.
        /// </summary>
        private void HideWithoutCollecting()
        {
            StartFadeOut(OnBackButtonFadeComplete);
            AddAllFadeComponents();
        }
        
        /// <summary>
        /// Called right after each fade-out starts; it replaces the explicit list built in Show
        /// with the popup's default alpha ranges.
        /// </summary>
        private void AddAllFadeComponents()
        {
            ClearFadeComponents();
            SetDefaultAlphaRanges(AlphaTarget.UseDefinedAlpha);            
        }

        private void OnBackButtonFadeComplete()
        {
            MainController.Instance.GetUserStatUI().ForceUpdate();
            gameObject.SetActive( false );
        }
    }
}
