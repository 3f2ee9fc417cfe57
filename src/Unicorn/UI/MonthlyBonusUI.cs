/*
 * Presents the monthly bonus board popup: reward slots, a stamp and header animation, and
 * countdown texts. Init picks the user's board from the settings and clones one reward slot per
 * anchor transform. It gives each slot a state from the controller's board state and the collected
 * count, then starts the countdowns or end-of-board visuals that state calls for. The countdown
 * coroutines tick once a second against UTC deadlines computed at setup. On expiry they make the
 * next reward collectable or mark the board expired. Closing fades the popup out and hands
 * teardown back to the controller.
 */
using Rennelor;
using System;
using System.Collections;
using Unicorn.Animation;
using Galsatix.UI;
using UnityEngine;

namespace Unicorn.UI
{
    public class MonthlyBonusUI : FadingPopup
    {
        [SerializeField] TMPro.TextMeshPro HeaderText;
        [SerializeField] TMPro.TextMeshPro NextRewardText;
        [SerializeField] TMPro.TextMeshPro IncompleteText;
        [SerializeField] TMPro.TextMeshPro CompleteText;
        [SerializeField] TMPro.TextMeshPro TimeRemainingText;
        [SerializeField] MonthlyBonusRewardUI MonthlyBonusReward;
        [SerializeField] MonthlyBonusStampUI MonthlyBonusStamp;
        /// <summary>
        /// One anchor per reward slot: slot 0 is the serialized MonthlyBonusReward itself and the
        /// rest are clones placed at the anchors, so the length sets the slot count and must not
        /// exceed the board's MonthlyBonusItems.
        /// </summary>
        [SerializeField] Transform[] RewardTransforms;
        [SerializeField] Animator HeaderAnimator;
        [SerializeField] Button CloseButton;

        /// <summary>
        /// Values written to the header animator's "BoardEnd" parameter.
        /// </summary>
        enum HeaderAnimState
        {
            None = 0,
            Complete = 1,
            Incomplete = 2
        }

        MonthlyBonusRewardUI[] _monthlyBonusRewardUIs;
        MonthlyBonusController _parentController;
        /// <summary>
        /// UTC deadlines: _collectTime is when the next reward unlocks, _boardStartTime is when the
        /// next board begins after completion, and _boardExpireTime is when the current board ends.
        /// </summary>
        DateTime _collectTime;
        DateTime _boardStartTime;
        DateTime _boardExpireTime;

        /// <summary>
        /// Tells SetBoardToComplete whether the last reward was just collected, which decides how
        /// the next-board countdown is computed.
        /// </summary>
        public enum CollectedLastReward
        {
            True,
            False
        }

        public CMS.MonthlyBoard MonthlyBoard { get; private set; }
        public static readonly int kBoardEnd = Animator.StringToHash("BoardEnd");
        public static readonly int kMonthlyBonusHeaderBoardComplete = Animator.StringToHash("MonthlyBonusHeaderBoardComplete");
        public static readonly int kMonthlyBonusHeaderBoardIncomplete = Animator.StringToHash("MonthlyBonusHeaderBoardIncomplete");

        /// <summary>
        /// A 5 by 5 board, i.e. 25 rewards.
        /// </summary>
        public static readonly int kNumRewardsPerBoard = 5 * 5;

        UserStatUIHelper _userStatUIHelper;

        void RegisterStateHandlers()
        {
            StateTransitionHandler[] handlers = HeaderAnimator.GetBehaviours<StateTransitionHandler>();
            foreach (StateTransitionHandler handler in handlers)
            {
                handler.RegisterHandler(StateTransitionHandler.Handler.Enter, HandleStateEnter);
            }
        }

        void HandleStateEnter(int id)
        {
            if (id == kMonthlyBonusHeaderBoardComplete)
            {
            }
        }
        /// <summary>
        /// Registration happens in Start rather than Init, so it runs once, when Unity first starts
        /// this component.
        /// </summary>
        private void Start()
        {
            RegisterStateHandlers();
        }

        public void Init(MonthlyBonusController parentController)
        {
            _userStatUIHelper = new UserStatUIHelper();

            MonthlyBonusStamp.Init();
            // Captured before this popup installs its own back action, so closing through the
            // button puts the earlier action back.
            Action prevBackButton = Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
            CloseButton.SetAction(() =>
            {
                Close();

                // restore back button
                Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(prevBackButton);
            });
            _parentController = parentController;

            // The cached delta is in seconds and is truncated to an int, e.g. 90.7 becomes 90, so
            // the reward unlocks 90 seconds from now.
            TimeSpan nextAvailableGift = new TimeSpan(0, 0, (int)_parentController.CachedDeltas.NextAvailableGiftDelta);
            _collectTime = DateTime.UtcNow + nextAvailableGift;

            User user = MonoBehaviourSingleton<MainController>.Instance.User;
            NextRewardText.gameObject.SetActive(false);
            TimeRemainingText.gameObject.SetActive(false);

            CMS.MonthlyBonusSettings moSettings = user.SettingsProvider.MonthlyBonusSettings;

            if (moSettings != null)
            {
                if (_parentController.HasBoardJustStarted())
                {
                    // A board that has just started gets the full limit, e.g. a DayLimit of 30
                    // gives 720 hours; otherwise the controller's cached expiry delta, in seconds,
                    // is used.
                    TimeSpan boardRemainingTime = new TimeSpan(moSettings.DayLimit * 24, 0, 0);
                    _boardExpireTime = DateTime.UtcNow + boardRemainingTime;
                }
                else
                {
                    TimeSpan boardRemainingTime = new TimeSpan(0, 0, (int)_parentController.CachedDeltas.CurrentBoardExpiryDelta);
                    _boardExpireTime = DateTime.UtcNow + boardRemainingTime;
                }
                
                // Looks for the board whose type and name match the user's; with no match, index
                // stays 0 and the first board is used.
                int index = 0;
                for (int i = 0; i < moSettings.MonthlyBoards.Length; i++)
                {
                    if (moSettings.MonthlyBoards[i] != null)
                    {
                        if (moSettings.MonthlyBoards[i].Type == user.GetBoardType() &&
                            moSettings.MonthlyBoards[i].Name == user.GetBoardName())
                        {
                            index = i;
                            break;
                        }
                    }
                }

                if (index >= 0 && index < moSettings.MonthlyBoards.Length)
                {
                    MonthlyBoard = moSettings.MonthlyBoards[index];

                    _monthlyBonusRewardUIs = new MonthlyBonusRewardUI[RewardTransforms.Length];
                    // Slot 0 reuses the serialized reward instance, so only slots 1 and up are
                    // cloned in the loop.
                    _monthlyBonusRewardUIs[0] = MonthlyBonusReward;

                    int collectedRewards = 0;
                    if (user != null)
                    {
                        collectedRewards = user.GetCollectedRewards();
                    }

                    for (int i = 0; i < RewardTransforms.Length; ++i)
                    {
                        if (i > 0)
                        {
                            _monthlyBonusRewardUIs[i] = Instantiate<MonthlyBonusRewardUI>(MonthlyBonusReward);
                            // SetParent with true keeps the clone's world position, which is then
                            // moved onto the slot's anchor.
                            _monthlyBonusRewardUIs[i].transform.SetParent(transform, true);
                            _monthlyBonusRewardUIs[i].transform.position = RewardTransforms[i].position;
                        }

                        // Worked with 3 collected rewards. AwaitingReward marks slots 0-2
                        // collected and leaves the rest inactive. CollectReward also makes slot 3
                        // ToBeCollected. Complete marks every slot collected. Incomplete marks
                        // slots 3 and up NotCollected.
                        MonthlyBonusRewardUI.State state = MonthlyBonusRewardUI.State.Inactive;
                        switch (_parentController.State)
                        {
                            case MonthlyBonusController.BoardState.AwaitingReward:
                                {
                                    if (i < collectedRewards)
                                    {
                                        state = MonthlyBonusRewardUI.State.AlreadyCollected;
                                    }
                                }
                                break;
                            case MonthlyBonusController.BoardState.CollectReward:
                                {
                                    if (i < collectedRewards)
                                    {
                                        state = MonthlyBonusRewardUI.State.AlreadyCollected;
                                    }
                                    else if (i == collectedRewards)
                                    {
                                        state = MonthlyBonusRewardUI.State.ToBeCollected;
                                    }
                                }
                                break;
                            case MonthlyBonusController.BoardState.Complete:
                                {
                                    state = MonthlyBonusRewardUI.State.AlreadyCollected;
                                }
                                break;
                            case MonthlyBonusController.BoardState.Incomplete:
                                {
                                    if (i < collectedRewards)
                                    {
                                        state = MonthlyBonusRewardUI.State.AlreadyCollected;
                                    }
                                    else
                                    {
                                        state = MonthlyBonusRewardUI.State.NotCollected;
                                    }
                                }
                                break;
                            default:
                                throw new Exception("Unhandled BoardState: " + _parentController.State.ToString());
                        }

                        // Slot numbers passed in are 1-based, while the reward item comes from the
                        // same 0-based index of the board's MonthlyBonusItems.
                        _monthlyBonusRewardUIs[i].Init(i + 1, MonthlyBoard.MonthlyBonusItems[i], state, this);
                    }
                }
                // AwaitingReward runs both the unlock and the board-expiry countdowns.
                // CollectReward runs only the expiry one, because a reward is already available.
                // Complete and Incomplete show end text and animations without an expiry
                // countdown.
                switch (_parentController.State)
                {
                    case MonthlyBonusController.BoardState.AwaitingReward:
                        StartCoroutine(SetNextRewardText());
                        StartCoroutine(SetTimeRemainingText());
                        break;
                    case MonthlyBonusController.BoardState.CollectReward:
                        StartCoroutine(SetTimeRemainingText());
                        break;
                    case MonthlyBonusController.BoardState.Complete:
                        CompleteText.gameObject.SetActive(true);
                        SetBoardToComplete(MonthlyBonusUI.CollectedLastReward.False);
                        break;
                    case MonthlyBonusController.BoardState.Incomplete:
                        IncompleteText.gameObject.SetActive(true);
                        SetBoardToIncomplete();
                        break;
                    default:
                        throw new Exception("Unhandled BoardState: " + _parentController.State.ToString());
                }

            }

            // Captured before the popup's own action replaces it, so Android back closes the popup
            // and then restores whatever handled back before.
            Action curBackButton = Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.GetCurrentAndroidBackButton();
            Action gotoNextScreenAndUI = () =>
            {
                Close();

                // restore back button
                Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(curBackButton);
            }; 
            Rennelor.MonoBehaviourSingleton<MainController>.Instance.AndroidBackButton.SetBackButton(gotoNextScreenAndUI);

            // No callback is given here; the teardown callback is passed to StartFadeOut in Close
            // instead.
            StartFadeIn(null);

            // The user stat UI stays in front while the popup is open; OnFadeOutComplete puts it
            // back.
            _userStatUIHelper.BringUserStatUiToFront();
        }

        /// <summary>
        /// Runs after the fade-out, restoring the stat UI ordering and then letting the controller
        /// destroy this UI.
        /// </summary>
        private void OnFadeOutComplete()
        {
            _userStatUIHelper.RestoreTopUi();

            _parentController.DestroyUI();
        }

        /// <summary>
        /// The first tick happens immediately and later ticks once a second, showing whole seconds,
        /// e.g. 65.4 seconds left displays 65 seconds. Once the deadline passes, the next slot
        /// becomes collectable.
        /// </summary>
        IEnumerator SetNextRewardText()
        {
            TimeSpan timeLeft = _collectTime - DateTime.UtcNow;

            while (timeLeft.TotalSeconds > 0)
            {
                timeLeft = _collectTime - DateTime.UtcNow;
                NextRewardText.gameObject.SetActive(true);
                NextRewardText.text = Localisation.Localiser.Localise("monthly_bonus_next_reward") + " " + Unicorn.Scenes.CaseHub.TaskCostDisplay.GetTimeString(TimeSpan.FromSeconds((int)timeLeft.TotalSeconds));

                yield return new WaitForSeconds(1.0f);
            }

            SetCurrentRewardToCollectable();
        }

        /// <summary>
        /// After collecting the last reward, the next board starts in CoolDownTime minutes minus
        /// one second, e.g. 60 gives 59:59. Otherwise it uses the cached gift delta. The countdown
        /// takes no action when it ends.
        /// </summary>
        IEnumerator SetCompleteText(MonthlyBonusUI.CollectedLastReward justCollectedLastReward)
        {
            TimeSpan timeToAdd;
            if (justCollectedLastReward == MonthlyBonusUI.CollectedLastReward.True)
            {
                User user = MonoBehaviourSingleton<MainController>.Instance.User;
                CMS.MonthlyBonusSettings moSettings = user.SettingsProvider.MonthlyBonusSettings;

                TimeSpan oneSecond = new TimeSpan(0, 0, 1);

                timeToAdd = new TimeSpan(0, moSettings.CoolDownTime, 0) - oneSecond;
            }
            else
            {
                timeToAdd = new TimeSpan(0, 0, (int)_parentController.CachedDeltas.NextAvailableGiftDelta);
            }

            _boardStartTime = DateTime.UtcNow + timeToAdd;

            TimeSpan timeLeft = _boardStartTime - DateTime.UtcNow;

            while (timeLeft.TotalSeconds > 0)
            {
                timeLeft = _boardStartTime - DateTime.UtcNow;
                CompleteText.gameObject.SetActive(true);
                CompleteText.text = Localisation.Localiser.Localise("monthly_bonus_board_complete", Unicorn.Scenes.CaseHub.TaskCostDisplay.GetTimeString(TimeSpan.FromSeconds((int)timeLeft.TotalSeconds)));

                yield return new WaitForSeconds(1.0f);
            }
        }

        /// <summary>
        /// Counts down to board expiry once a second and then marks the board expired. If no time
        /// is left at the start, the placeholder day text stays and expiry runs without a tick.
        /// </summary>
        public IEnumerator SetTimeRemainingText()
        {
            TimeSpan day = new TimeSpan(1, 0, 0, 0);
            TimeSpan timeLeft = _boardExpireTime - DateTime.UtcNow;

            TimeRemainingText.gameObject.SetActive(true);

            int MaxDaysAllowed = 32;
            User user = MonoBehaviourSingleton<MainController>.Instance.User;
            var settings = user.SettingsProvider;
            CMS.MonthlyBonusSettings moSettings = settings.MonthlyBonusSettings;

            TimeRemainingText.text = MaxDaysAllowed.ToString() + " " + Localisation.Localiser.Localise("monthly_bonus_days_remaining");

            do
            {
                if (moSettings != null)
                {
                    MaxDaysAllowed = moSettings.DayLimit;
                }

                while (timeLeft.TotalSeconds > 0)
                {
                    timeLeft = _boardExpireTime - DateTime.UtcNow;

                    // Whole days are shown while more than a day remains, e.g. 2 days 5 hours
                    // shows 2 because the cast truncates. The comparison is strict, so exactly 24
                    // hours already uses the clock form.
                    if (timeLeft > day)
                    {
                        int days = (int)timeLeft.TotalDays;
                        TimeRemainingText.text = days.ToString() + " " + Localisation.Localiser.Localise("monthly_bonus_days_remaining");
                    }
                    else
                    {
                        TimeRemainingText.text = Unicorn.Scenes.CaseHub.TaskCostDisplay.GetTimeString(TimeSpan.FromSeconds((int)timeLeft.TotalSeconds)) + " " + Localisation.Localiser.Localise("monthly_bonus_time_remaining");
                    }

                    yield return new WaitForSeconds(1.0f);
                }
            } while (timeLeft.TotalSeconds > 0) ;

            SetBoardToExpired();
        }

        /// <summary>
        /// Slots 0 to n-1 are already collected, so the collected count indexes the next slot, e.g.
        /// 3 collected makes slot 3 collectable; the count must be below the slot count.
        /// </summary>
        private void SetCurrentRewardToCollectable()
        {
            User user = MonoBehaviourSingleton<MainController>.Instance.User;

            int collectedRewards = user.GetCollectedRewards();

            if (_monthlyBonusRewardUIs[collectedRewards] != null)
            {
                _monthlyBonusRewardUIs[collectedRewards].SwitchToCollectable();
            }
        }

        /// <summary>
        /// Plays the incomplete visuals, marks every slot from the collected count onward as not
        /// collected, and then reports the finished board to the controller with the ViewingScreen
        /// refresh state.
        /// </summary>
        private void SetBoardToExpired()
        {
            SetBoardToIncomplete();

            User user = MonoBehaviourSingleton<MainController>.Instance.User;

            int collectedRewards = user.GetCollectedRewards();

            for (int i = collectedRewards; i < _monthlyBonusRewardUIs.Length; ++i)
            {
                if (_monthlyBonusRewardUIs[i] != null)
                {
                    _monthlyBonusRewardUIs[i].SetToNotCollected();
                }
            }

            _parentController.BoardFinished(MonthlyBonusController.BoardRefreshState.ViewingScreen);
        }

        private void Close()
        {
            MonoBehaviourSingleton<GlobalAudio>.Instance.PlayGlobalSound(GlobalAudio.SoundType.Cancel);
            SetDefaultAlphaRanges(FadingPopup.AlphaTarget.TakeCurrentAlpha);
            StartFadeOut(OnFadeOutComplete);
        }

        /// <summary>
        /// The stamp plays its sound here, and the coroutine then keeps CompleteText updated with
        /// the time until the next board.
        /// </summary>
        public void SetBoardToComplete(MonthlyBonusUI.CollectedLastReward justCollectedLastReward)
        {
            HeaderAnimator.SetInteger(kBoardEnd, (int)HeaderAnimState.Complete);
            MonthlyBonusStamp.SetToComplete();

            StartCoroutine(SetCompleteText(justCollectedLastReward));
        }

        public void SetBoardToIncomplete()
        {
            HeaderAnimator.SetInteger(kBoardEnd, (int)HeaderAnimState.Incomplete);
            MonthlyBonusStamp.SetToIncomplete();
        }

        /// <summary>
        /// Restarts the unlock countdown at CoolDownTime minutes minus one second, e.g. 1440 gives
        /// 23:59:59, by starting a new SetNextRewardText coroutine.
        /// </summary>
        public void ResetRewardTimer()
        {
            User user = MonoBehaviourSingleton<MainController>.Instance.User;
            CMS.MonthlyBonusSettings moSettings = user.SettingsProvider.MonthlyBonusSettings;

            TimeSpan timeToAdd = new TimeSpan(0, moSettings.CoolDownTime, 0);

            TimeSpan oneSecond = new TimeSpan(0, 0, 1);

            _collectTime = DateTime.UtcNow + (timeToAdd - oneSecond);
            StartCoroutine(SetNextRewardText());
        }

        public void EnableCloseButton(bool enable)
        {
            CloseButton.SetActive(enable);
        }
    }
}
