/*
 * One day's slot in the daily bonus popup. Init picks the icon for the reward type and size, sets
 * the animator's starting state from the slot's RewardState, and fills in the day and amount
 * labels. DailyBonusUI then drives the slot through Progress and Collect, which set animator
 * triggers. It learns about finished animations through HandleStateEnter, which the animator's
 * StateTransitionHandler behaviours call on state entry. Collect also flies a trail effect from
 * the icon to the matching top-bar counter through the static AnimateRewardToUi, which handles
 * soft, hard, energy and XP trails.
 */
using System;
using Unicorn.Animation;
using Rennelor;
using CMS;
using Localisation;
using TMPro;
using UnityEngine;
using Vector3=UnityEngine.Vector3;

namespace Galsatix.UI
{
    public class DailyRewardUI : MonoBehaviour
    {
        /// <summary>
        /// Cast to int and written to the animator's initialState parameter by Init.
        /// </summary>
        public enum AnimState
        {
            None            = 0,
            AlreadyClaimed  = 1,
            Active          = 2,
            Inactive        = 3,
        }

        /// <summary>
        /// Assigned by DailyBonusUI.GetRewardState.
        /// </summary>
        public enum RewardState
        {
            PreviouslyClaimed   = 0,
            ClaimedYesterday    = 1,
            CurrentReward       = 2,
            Unavailable         = 3,
        }

        /// <summary>
        /// Hashes of animator state names, compared with the ids passed to HandleStateEnter.
        /// </summary>
        public static readonly int kActive                      = Animator.StringToHash("DailyBonusActive");
        public static readonly int kActiveCollected             = Animator.StringToHash("DailyBonusActiveCollected");
        public static readonly int kActiveToAlreadyCollected    = Animator.StringToHash("DailyBonusActiveToAlreadyCollected");
        public static readonly int kAlreadyCollected            = Animator.StringToHash("DailyBonusAlreadyCollected");
        public static readonly int kInactive                    = Animator.StringToHash("DailyBonusInactive");
        public static readonly int kInactiveToActive            = Animator.StringToHash("DailyBonusInactiveToActive");
        public static readonly int kInitial                     = Animator.StringToHash("DailyBonusInitial");
        public static readonly int kJustCollected               = Animator.StringToHash("DailyBonusJustCollected");

        /// <summary>
        /// Hashes of animator parameter names, used with SetTrigger and SetInteger.
        /// </summary>
        public static readonly int kIntro                       = Animator.StringToHash("kIntro");
        public static readonly int kProgress                    = Animator.StringToHash("progress");
        public static readonly int kInitialState                = Animator.StringToHash("initialState");
        public static readonly int kCollect                     = Animator.StringToHash("collect");

        private const float _kUnavailableAlpha                      = 0.3f;

        /// <summary>
        /// Prefix of the localisation key for the day label.
        /// </summary>
        private static readonly string _kDayString                  = "day_";
        [SerializeField]
        private tk2dBaseSprite ActiveShadow                       = null;
        [SerializeField]
        private tk2dBaseSprite InActiveShadow                     = null;
        [SerializeField]
        private tk2dBaseSprite SmallSoftCurrencyIcon              = null;
        [SerializeField]
        private tk2dBaseSprite MediunSoftCurrencyIcon             = null;
        [SerializeField]
        private tk2dBaseSprite SmallEnergyIcon                    = null;
        [SerializeField]
        private tk2dBaseSprite MediumEnergyIcon                   = null;
        [SerializeField]
        private tk2dBaseSprite LargeEnergyIcon                    = null;
        [SerializeField]
        private tk2dBaseSprite SmallHardCurrencyIcon              = null;
        [SerializeField]
        private tk2dBaseSprite RewardGlow                         = null;
        [SerializeField]
        private tk2dBaseSprite CollectedTick                      = null;
        [SerializeField]
        private TextMeshPro DayText                               = null;
        [SerializeField]
        private TextMeshPro RewardQuantityText                    = null;
        [SerializeField]
        private Animator Animator                                 = null;

        /// <summary>
        /// The icon chosen by Init; Collect starts the trail from its position.
        /// </summary>
        private tk2dBaseSprite          _currentIcon                = null;
        private DailyBonusUI            _dailyBonusUI               = null;
        private RewardState             _rewardState                = RewardState.PreviouslyClaimed;
        private RewardSetting.RewardType _rewardType;

        /// <summary>
        /// Sets the progress trigger. DailyBonusUI calls it on the current slot and on yesterday's
        /// slot once the popup has faded in.
        /// </summary>
        public void Progress()
        {
            Animator.SetTrigger( kProgress );
        }

        public void Collect()
        {
            // Energy is the fallback when the reward type matches none of the cases.
            GlobalFXController.FXTrails screenGlobalFxType     = GlobalFXController.FXTrails.Energy;
            switch ( _rewardType )
            {
                case RewardSetting.RewardType.Energy:
                    screenGlobalFxType = GlobalFXController.FXTrails.Energy;
                    break;
                case RewardSetting.RewardType.Hard:
                    screenGlobalFxType = GlobalFXController.FXTrails.HardCurrency;
                    break;
                case RewardSetting.RewardType.Soft:
                    screenGlobalFxType = GlobalFXController.FXTrails.SoftCurrency;
                    break;
            }            

            // No completion action is passed; the trail itself refreshes the matching counter.
            AnimateRewardToUi( _currentIcon.transform.position, screenGlobalFxType, null );

            Animator.SetTrigger( kCollect );
        }

        private void RegisterStateHandlers()
        {
            // RegisterHandler replaces any earlier callback, so a slot that is initialised more than
            // once still gets one callback per state.
            StateTransitionHandler[] handlers = Animator.GetBehaviours<StateTransitionHandler>();
            foreach (StateTransitionHandler handler in handlers) 
            {
                handler.RegisterHandler( StateTransitionHandler.Handler.Enter, HandleStateEnter );
            }            
        }

        /// <summary>
        /// Entering the active state counts as the end of the intro only for the current slot.
        /// Yesterday's slot also starts in the active state, and this guard keeps it from enabling
        /// the Collect button. Entering the just-collected state hands control back to the popup so
        /// it can fade out.
        /// </summary>
        private void HandleStateEnter(int id)
        {
            if ( id == kActive )
            {
                if ( _rewardState == RewardState.CurrentReward )
                {
                    _dailyBonusUI.OnIntroComplete();
                }
            }
            else if ( id == kJustCollected )
            {
                _dailyBonusUI.OnOutroAnimComplete();
            }
        }

        public void Init(DailyBonusUI dailyBonus, RewardSetting.RewardType type, RewardSetting.RewardSize size, RewardState rewardState, int day, int rewardAmount)
        {
            // Handlers are registered on every Init, and the popup calls Init again each time it
            // is shown.
            RegisterStateHandlers();

            _rewardState                = rewardState;
            _dailyBonusUI               = dailyBonus;
            _rewardType                 = type;

            // Every icon is hidden first because a slot can be reused with a different reward. If
            // no case below matches, no icon stays visible and _currentIcon keeps whatever it held
            // before.
            gameObject.SetActive( true );
            
            SmallSoftCurrencyIcon.gameObject.SetActive( false );   
            MediunSoftCurrencyIcon.gameObject.SetActive( false );
            SmallEnergyIcon.gameObject.SetActive( false );
            MediumEnergyIcon.gameObject.SetActive( false );
            LargeEnergyIcon.gameObject.SetActive( false );
            SmallHardCurrencyIcon.gameObject.SetActive( false );

            switch ( type ) 
            {
                case RewardSetting.RewardType.Energy:
                    switch ( size ) 
                    {
                        case RewardSetting.RewardSize.Small:
                            SetCurrentIcon( SmallEnergyIcon );
                            break;
                        case RewardSetting.RewardSize.Medium:
                            SetCurrentIcon( MediumEnergyIcon );
                            break;
                        case RewardSetting.RewardSize.Large:
                            SetCurrentIcon( LargeEnergyIcon );
                            break;
                        default:
                            break;
                    }
                    break;
                // Medium and Large soft rewards share the medium icon.
                case RewardSetting.RewardType.Soft:
                    switch ( size ) 
                    {
                        case RewardSetting.RewardSize.Small:
                            SetCurrentIcon( SmallSoftCurrencyIcon );
                            break;
                        case RewardSetting.RewardSize.Medium: 
                        case RewardSetting.RewardSize.Large:
                            SetCurrentIcon( MediunSoftCurrencyIcon );
                            break;
                        default:
                            break;
                    }
                    break;
                // Hard rewards ignore the size.
                case RewardSetting.RewardType.Hard:
                    SetCurrentIcon( SmallHardCurrencyIcon );
                    break;
            }

            // ClaimedYesterday starts Active and CurrentReward starts Inactive, and both get the
            // progress trigger after the fade-in. Unavailable also starts Inactive, but
            // DailyBonusUI progresses only the current slot and yesterday's slot.
            switch ( rewardState )
            {
                case RewardState.PreviouslyClaimed:
                    Animator.SetInteger ( kInitialState, (int)AnimState.AlreadyClaimed );
                    break;
                case RewardState.ClaimedYesterday:
                    Animator.SetInteger ( kInitialState, (int)AnimState.Active );
                    break;
                case RewardState.CurrentReward:
                    Animator.SetInteger ( kInitialState, (int)AnimState.Inactive );
                    break;
                case RewardState.Unavailable:
                    Animator.SetInteger ( kInitialState, (int)AnimState.Inactive );
                    break;
            }    

            // For day 3 the key is "day_3".
            Localiser.LocaliseMesh( DayText, _kDayString + ( day ).ToString() );
            // "N0" gives no decimals and adds group separators in the locale's culture, so 12500
            // shows as "12,500" in an English culture.
            RewardQuantityText.text = rewardAmount.ToString( "N0", Locale.Culture );
        }

        private void SetCurrentIcon( tk2dBaseSprite icon )
        {
            _currentIcon = icon;
            _currentIcon.gameObject.SetActive( true );
        }

        /// <summary>
        /// Picks the target point and the counter refresh for the trail type, throwing for any
        /// other type, then plays the trail with 1f as its fourth argument. When the trail
        /// finishes, it forces that counter to refresh and then calls onComplete if one was given.
        /// </summary>
        public static void AnimateRewardToUi( Vector3 fromPos, GlobalFXController.FXTrails rewardType, Action onComplete )
        {
            Action forceUpdateUi            = null;

            UserStatUI userStatUI                           = MainController.Instance.GetUserStatUI();
            Vector3 toPos;
            switch ( rewardType )
            {
                case GlobalFXController.FXTrails.SoftCurrency:
                    toPos                                   = userStatUI.SoftCurrencyEffectPoint;
                    forceUpdateUi                           = userStatUI.ForceUpdateSoftCurrency;
                    break;
                case GlobalFXController.FXTrails.HardCurrency:
                    toPos                                   = userStatUI.HardCurrencyEffectPoint;
                    forceUpdateUi                           = userStatUI.ForceUpdateHardCurrency;
                    break;
                case GlobalFXController.FXTrails.Energy:
                    toPos                                   = userStatUI.EnergyEffectPoint;
                    forceUpdateUi                           = userStatUI.ForceUpdateEnergy;
                    break;
                case GlobalFXController.FXTrails.XP:
                    toPos                                   = userStatUI.XpEffectPoint;
                    forceUpdateUi                           = userStatUI.ForceUpdateXp;
                    break;

                default:
                    throw new Exception( "Unhandled type: " + rewardType);
            }

            MainController.Instance.GlobalFXController.PlayTrailEffect( rewardType,
                                                          fromPos,
                                                          toPos, 
                                                          1f,
                                                          delegate
                                                           {
                                                                if (  forceUpdateUi != null )
                                                                {
                                                                    forceUpdateUi();
                                                                }
                                                              
                                                                if ( onComplete != null )
                                                                    onComplete();
                                                              
                                                            }
                                                          );  
        }
    }
}
