/*
 * Shows the end-of-round results panel for a hidden object scene: it counts up the base, time and
 * hint scores, fills the star progress, and then offers continue and play-again buttons. Init
 * stores the round's numbers and callbacks, builds the buttons, and starts a chain of tweens and
 * coroutines in which each step's completion starts the next. The chain ends by re-enabling the
 * Animator, which was frozen at the start. From then on, Animator state-enter events drive the
 * rest: the wax-seal state animates the stars, and the exit-loop state enables the buttons, grants
 * coins and XP, refreshes the leaderboards and checks for a new high score. A skip button cuts the
 * chain short by cancelling tweens and coroutines and running the Animator at a huge speed, and a
 * separate gift button sends energy to the current partner at most once.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

using Unicorn.UI;
using Unicorn.Net;
using Unicorn.Animation;
using Unicorn.Gateway.Api.Dto;
using Newtonsoft.Json;

using Rennelor;
using CMS;
using Localisation;
using Rennelor.Tools.Net;
using Rennelor.Tools.Extensions;

using TMPro;
using Unicorn;

namespace Unicorn.Scenes.HiddenObject
{
    public class ScorePopup : MonoBehaviour
    {
        /// <summary>
        /// ContinueOnly is the only setup that creates no play-again button; MustPlayAgain also
        /// disables input on the continue prefab.
        /// </summary>
        public enum ButtonSetup { ContineOrPlayAgain, ContinueOnly, MustPlayAgain };
        /// <summary>
        /// Vertical lift, in world units, added to a value label's position to get the point where
        /// score trails end and burst effects spawn.
        /// </summary>
        const float targetYOffset = 0.5f;
        /// <summary>
        /// These hashes are compared against the ids that StateTransitionHandler passes to
        /// HandleStateEnter; WaxSealsComplete is used as a bool parameter on the Animator instead.
        /// </summary>
        static readonly int kWaxSealsCompleteId = Animator.StringToHash("WaxSealsComplete");
        static readonly int kWaxSealsId = Animator.StringToHash("WaxSeals");
        static readonly int kExitLoopId = Animator.StringToHash("ExitLoop");
        /// <summary>
        /// MoveChildSprite finds the child sprite by comparing each GameObject name's hash against
        /// this value, not by comparing the strings.
        /// </summary>
        private static readonly int kFiligreeLeftHash = "filigree_left_png".GetHashCode();
        /// <summary>
        /// Raised from EnableButtons when the exit-loop state is entered, before the buttons are
        /// switched on.
        /// </summary>
        public event Action OnEnableButtons;

        [SerializeField] TextMeshPro BaseScoreLabel;
        [SerializeField] TextMeshPro BaseScoreValue;
        [SerializeField] TextMeshPro TimeBonusLabel;
        [SerializeField] TextMeshPro TimeBonusValue;
        [SerializeField] TextMeshPro HintBonusLabel;
        [SerializeField] TextMeshPro HintBonusValue;
        [SerializeField] TextMeshPro TotalScoreLabel;
        [SerializeField] TextMeshPro TotalScoreValue;
        [SerializeField] TextMeshPro PointsUntilNextStarLabel;
        [SerializeField] Button ContinueButtonPrefab;
        [SerializeField] Button PlayAgainButton;
        [SerializeField] Transform EnergyIcon;
        [SerializeField] tk2dUIItem SkipButton;
        [SerializeField] ScorePopupStar[] Stars;
        [SerializeField] TextMeshPro CoinNumber;
        [SerializeField] TextMeshPro XpNumber;
        [SerializeField] Animator Animator;
        [SerializeField] TextMeshPro StarCountLabel;
        [SerializeField] tk2dSprite StarSprite;
        [SerializeField] LeaderboardUI Leaderboard;
        [SerializeField] GameObject ScoreAddingTrail;
        [SerializeField] GameObject ScoreReachedBurstFX;

        /// <summary>
        /// The gift-partner widgets are referenced without null checks in OnEnable, Update and
        /// Init, so each must be assigned in the prefab.
        /// </summary>
        [SerializeField] tk2dUIItem ButtonGiftPartner = null;
        [SerializeField] Renderer PortraitGiftPartner = null;
        [SerializeField] tk2dBaseSprite SpritePortraitGiftPartner = null;
        [SerializeField] tk2dBaseSprite SpriteGiftPartner = null;
        [SerializeField] tk2dBaseSprite SpriteGiftEnergyIcon = null;
        [SerializeField] TextMeshPro ValueGiftPartner = null;
        [SerializeField] TextMeshPro TextGiftPartner = null;

        AbstractButtonGlowFX _continueButtonFX = null;
        AbstractBackground _abstractBackground = null;
        /// <summary>
        /// Star progress after this round as a fractional star count; DisplayStars passes it to
        /// NextStar as the target for every star.
        /// </summary>
        float _currentStarCount = 0f;
        Action<HiddenObjectScene.RewardSoftCurrencyArgs> _onRewardSoftCurrency;
        Action<HiddenObjectScene.RewardXpArgs> _onRewardXp;
        Button _continueButton;
        Button _playAgainButton;
        /// <summary>
        /// Whole stars crossed this round; for example, progress from 1.4 to 3.2 gives 3 - 1 = 2.
        /// When it is zero, NextStar ends the star sequence itself instead of PlayStarEffects doing
        /// so.
        /// </summary>
        int _starEarnedCount = 0;
        /// <summary>
        /// Set only when at least one star was earned, so the rate-app check runs only after a
        /// round that changed the star total.
        /// </summary>
        bool _checkForCaseStarCompletion = false;
        /// <summary>
        /// Captured from EnergyIcon in Init and exposed through EnergyEffectEndPoint.
        /// </summary>
        Vector3 _cachedEnergyEffectPoint;
        Vector3 _totalScoreLabelPosition;
        Vector3 _timeLabelPosition;
        Vector3 _hintButtonPosition;
        int _hintsLeft;
        Action<float> _animateScoreLabelAction;
        Action<float> _animateTimeLabelAction;
        Action<int> _animateHintAction;
        Action _onAnimatorStart;
        int _baseScore;
        int _timeBonus;
        int _hintBonus;
        AudioClip _starEarned;
        AudioClip _progressBarFillSound;
        AudioClip _totallingClip;
        AudioSource _scoreTotallingSoundLoop = null;
        int _scoreNew;
        bool _lowParticleMode;
        Case _caseDef;
        HiddenObjectSceneDefinition _sceneDef;
        HiddenObjectSceneBonusDefinition _bonusSceneDef;
        /// <summary>
        /// Pending portrait download. Update polls it and clears it once it finishes.
        /// </summary>
        WWW _wwwTexture;
        bool _giftedPartner = false;
        /// <summary>
        /// Set once by SkipAnimation so that later skips do nothing, and so DisplayStars knows the
        /// fade-in tween was cancelled and must set the final star fades itself.
        /// </summary>
        bool _animationSkipped = false;
        /// <summary>
        /// Running hint total shown in HintBonusValue, raised by one share per finished hint trail.
        /// </summary>
        int _currentHintScore;
        /// <summary>
        /// Counts down as each staggered hint coroutine starts; the value is passed to the hint
        /// callback.
        /// </summary>
        int _hintsLeftToAnimate;
        /// <summary>
        /// Static, so it is shared by all instances and created on the first gift. Its handler does
        /// nothing, so a failed gift leaves the button unchanged, and because _giftedPartner is
        /// already set, the gift cannot be sent again.
        /// </summary>
        static HttpUtils.ErrorHandler errorGiftPartner;

        public Vector3 EnergyEffectEndPoint { get { return _cachedEnergyEffectPoint; } }

        /// <summary>
        /// The tween chain reads _lowParticleMode and the clips only after the 0.8 s wait in
        /// DisableAnimatorAndBeginAnimations, and the state handlers must be registered before
        /// TurnOnAnimatorCoroutine re-enables the Animator.
        /// </summary>
        void Start()
        {
            _lowParticleMode = MiscSettingsUtils.IsLowEndDevice(MainController.Instance.CMSData.MiscSettings);
            RegisterStateHandlers();
            _starEarned = Resources.Load("sfx_projectunicorn_new_star_earned") as AudioClip;
            _progressBarFillSound = Resources.Load("sfx_projectunicorn_stars_progress_bar_fill") as AudioClip;
            _totallingClip = Resources.Load("sfx_projectunicorn_score_totalling_loop") as AudioClip;
        }

        /// <summary>
        /// Must be called once, after the instance exists; it fills every label, builds the buttons
        /// and starts the animation chain itself. sceneDef and bonusSceneDef select which
        /// leaderboard and high score apply; if both are given, both leaderboards are set and the
        /// bonus scene wins the high-score lookup.
        /// </summary>
        public void Init(int baseScore,
                  int hintBonus,
                  int timeBonus,
                  float previousStarProgress,
                  float currentStarProgress,
                  float pointsUntilNextStar,
                  int currentAvailableStars,
                  int coinsEarned,
                  int xpEarned,
                  Action playAgainCallback,
                  Action continueCallback,
                  Vector3 totalScoreLabelPosition,
                  Vector3 timeLabelPosition,
                  Vector3 hintButtonPosition,
                  int hintsLeft,
                  Action<float> animateScoreLabelAction,
                  Action<float> animateTimeLabelAction,
                  Action<int> animateHintAction,
                  Action onAnimatorStart,
                  ButtonSetup buttonSetup,
                  Action<HiddenObjectScene.RewardSoftCurrencyArgs> onRewardSoftCurrency,
                  Action<HiddenObjectScene.RewardXpArgs> onRewardXp,
                  Case caseDef,
                  CMS.HiddenObjectSceneDefinition sceneDef = null,
                  CMS.HiddenObjectSceneBonusDefinition bonusSceneDef = null)
        {
            _currentStarCount = currentStarProgress;
            _onRewardSoftCurrency = onRewardSoftCurrency;
            _onRewardXp = onRewardXp;
            _caseDef = caseDef;
            _sceneDef = sceneDef;
            _bonusSceneDef = bonusSceneDef;

            // The leaderboard is first filled without this round's score, which is passed in only
            // when the exit-loop state is entered. Its top mask stays hidden until EnableButtons.
            if (Leaderboard != null)
            {
                Leaderboard.leaderboardType = LeaderboardUI.LeaderboardType.PostHOS;

                if (sceneDef != null)
                {
                    Leaderboard.SetLeaderboards(caseDef, sceneDef, null);
                }
                if (bonusSceneDef != null)
                {
                    Leaderboard.SetLeaderboards(caseDef, bonusSceneDef, null);
                }

                Leaderboard.SwitchLeaderboard();
                Leaderboard.TopMask.gameObject.SetActive(false);
            }

            // Floor of each progress value, so partial progress does not count; 2.9 to 3.0 earns
            // one star, and 2.1 to 2.9 earns none.
            _starEarnedCount = Mathf.FloorToInt(currentStarProgress) - Mathf.FloorToInt(previousStarProgress);
            if (_starEarnedCount > 0)
            {
                _checkForCaseStarCompletion = true;
            }

            BaseScoreValue.text = "0";
            TimeBonusValue.text = "0";
            HintBonusValue.text = "0";
            TotalScoreValue.text = "0";
            CoinNumber.text = "0";

            // Labels start fully transparent so FadeInScoreTexts can fade them in from zero;
            // DisableAnimatorAndBeginAnimations clears them again after the Animator's first
            // update.
            BaseScoreLabel.color = BaseScoreLabel.color.WithA(0.0f);
            BaseScoreValue.color = BaseScoreValue.color.WithA(0.0f);
            TimeBonusLabel.color = TimeBonusLabel.color.WithA(0.0f);
            TimeBonusValue.color = TimeBonusValue.color.WithA(0.0f);
            HintBonusLabel.color = HintBonusLabel.color.WithA(0.0f);
            HintBonusValue.color = HintBonusValue.color.WithA(0.0f);

            SkipButton.gameObject.SetActive(true);

            // Each star starts at its share of the previous progress; NextStar later animates it
            // to the share of the new progress.
            for (int i = 0; i < Stars.Length; i++)
            {
                var star = Stars[i];
                star.Init(HiddenObjectSceneDefinitionUtils.GetProgressForStar(i, previousStarProgress));
            }
            _baseScore = baseScore;
            _timeBonus = timeBonus;
            _hintBonus = hintBonus;

            // The total is shown at once rather than counted up; with base 1200, time 300 and
            // hints 50 it reads 1,550 under an English culture. The value is kept in _scoreNew for
            // the leaderboard and high-score checks.
            int newScore = timeBonus + baseScore + hintBonus;
            _scoreNew = newScore;
            TotalScoreValue.text = string.Format(Locale.Culture, "{0:n0}", newScore);

            // Buttons are built before the labels below are filled, and both prefabs are
            // deactivated inside CreateButtons.
            CreateButtons(playAgainCallback, continueCallback, buttonSetup);


            CoinNumber.text = string.Format(Locale.Culture, "{0:n0}", coinsEarned);
            XpNumber.text = string.Format(Locale.Culture, "{0:n0}", xpEarned);
            StarCountLabel.text = currentAvailableStars.ToString();
            // The star counter stays invisible until ShowStarCount fades it in during the wax-seal
            // state.
            StarSprite.color = Color.clear;
            StarCountLabel.color = Color.clear;

            Localiser.ReassignMeshMaterial(PointsUntilNextStarLabel);
            // Zero or negative points remaining means every star is earned, so the message
            // switches instead of showing a count.
            if (pointsUntilNextStar > 0)
            {
                PointsUntilNextStarLabel.text = Localiser.Localise("case_hub_scene_popup_points_till_next_star", new string[] { string.Format(Locale.Culture, "{0:n0}", pointsUntilNextStar) });
            }
            else
            {
                PointsUntilNextStarLabel.text = Localiser.Localise("case_hub_scene_popup_all_stars_earned");
            }

            _cachedEnergyEffectPoint = EnergyIcon.position;
            _totalScoreLabelPosition = totalScoreLabelPosition;
            _timeLabelPosition = timeLabelPosition;
            _hintButtonPosition = hintButtonPosition;
            _hintsLeft = hintsLeft;
            _animateScoreLabelAction = animateScoreLabelAction;
            _animateTimeLabelAction = animateTimeLabelAction;
            _animateHintAction = animateHintAction;
            _onAnimatorStart = onAnimatorStart;


            // display gift button
            ButtonGiftPartner.gameObject.SetActive(false);
            // The gift button is shown only when the active partner is a FacebookFriend. The
            // portrait comes either from a web download polled in Update or, when there is no web
            // address, from a baked sprite.
            if (SessionState.Instance.ActivePartner != null && SessionState.Instance.ActivePartner is FacebookFriend)
            {
                ButtonGiftPartner.gameObject.SetActive(true);
                PortraitGiftPartner.gameObject.SetActive(false);
                SpritePortraitGiftPartner.gameObject.SetActive(false);

                if (SessionState.Instance.ActivePartner.GetWebPortrait() != null)
                    _wwwTexture = new WWW(SessionState.Instance.ActivePartner.GetWebPortrait());
                else
                {
                    PortraitGiftPartner.gameObject.GetComponent<Renderer>().enabled = false;
                    SpritePortraitGiftPartner.gameObject.SetActive(true);
                    SpritePortraitGiftPartner.SetSprite(SessionState.Instance.ActivePartner.GetBakedPortrait());
                }
            }

            if (ValueGiftPartner != null)
            {
                ValueGiftPartner.text = MainController.Instance.CMSData.EnergySettings.EnergyRewardedToScenePartner.ToString();
            }

            // Kept last so that every field the chain reads has been assigned before the first
            // coroutine runs.
            StartResultsAnimations();
        }

        /// <summary>
        /// Polls the portrait download and delays showing the portrait until the gift button has
        /// faded in.
        /// </summary>
        void Update()
        {
            if (_wwwTexture != null && _wwwTexture.isDone)
            {
                Texture2D texture = _wwwTexture.texture;
                // The downloaded texture replaces the portrait material only when its width is not
                // 8. The request is dropped in either case, so this block runs once.
                if (texture.width != 8)
                {
                    PortraitGiftPartner.material.mainTexture = texture;
                }
                _wwwTexture = null;
            }


            // The portrait is activated only when the gift button sprite's alpha reaches 0.5,
            // which ties its appearance to the button's fade.
            if (!PortraitGiftPartner.gameObject.activeSelf)
            {
                if (SpriteGiftPartner.color.a >= 0.5f)
                {
                    PortraitGiftPartner.gameObject.SetActive(true);
                }
            }

        }

        /// <summary>
        /// Handlers are paired with OnDisable so that a disabled popup does not react to clicks.
        /// </summary>
        void OnEnable()
        {
            SkipButton.OnClick += HandleSkipClick;
            ButtonGiftPartner.OnClick += HandleGiftPartner;
        }

        void OnDisable()
        {
            SkipButton.OnClick -= HandleSkipClick;
            ButtonGiftPartner.OnClick -= HandleGiftPartner;
        }

        /// <summary>
        /// Skipping also stops the totalling loop, which TurnOnAnimatorCoroutine would otherwise
        /// stop, and runs the rate-app check at once.
        /// </summary>
        void HandleSkipClick()
        {
            SkipAnimation();
            StopLoopingSound();
            CheckForCaseStarCompletion();
        }

        /// <summary>
        /// Sends the configured energy amount to the active partner once. On success the button
        /// switches to its gifted look and an analytics event is logged, and the first gift ever
        /// also sends a one-time tracking event guarded by a user flag.
        /// </summary>
        void HandleGiftPartner()
        {
            if (_giftedPartner)
            {
                return;
            }

            _giftedPartner = true;
            // Both the flag and the unsubscribe block a second request while the first one is
            // still pending.
            ButtonGiftPartner.OnClick -= HandleGiftPartner;

            DataServicesClient client = MainController.Instance.UnicornClient;
            string recipientId = SessionState.Instance.ActivePartner.GetId();
            int amount = MainController.Instance.CMSData.EnergySettings.EnergyRewardedToScenePartner;

            // Runs only on success; the button's visuals change only here, so a pending or failed
            // request leaves the original label visible.
            Action<GiveEnergyResponse> giveEnergyHandler = (GiveEnergyResponse result) =>
            {
                SpriteGiftPartner.SetSprite("giftpartner_btn_png2");
                TextGiftPartner.text = Localiser.Localise("hos_results_gifted");
                SpriteGiftEnergyIcon.gameObject.SetActive(false);
                ValueGiftPartner.gameObject.SetActive(false);

                //logging
                var user = MainController.Instance.User;
                if (user != null && MainController.Instance.CMSData != null)
                {
                    Dictionary<string, string> swrveData = new Dictionary<string, string>();
                    if (swrveData != null)
                    {
                        if (SessionState.Instance != null && SessionState.Instance.ActivePartner != null)
                        {
                            swrveData.Add("player_sent_to", SessionState.Instance.ActivePartner.GetId());
                            swrveData.Add("amount", MainController.Instance.CMSData.EnergySettings.EnergyRewardedToScenePartner.ToString());
                            user.SetDefaultSwrveData(ref swrveData);

                            if (SwrveComponent.Instance != null && SwrveComponent.Instance.SDK != null)
                            {
                                SwrveComponent.Instance.SDK.NamedEvent("social.energy_gift_sent", swrveData);
                            }
                        }

                        // The user flag ensures that this tracking event is sent only for the
                        // user's first energy gift.
                        if (user.GetAnalyticsFlag(User.Analytics.Flag.FirstEnergyGift) == false)
                        {
                            com.adjust.sdk.AdjustEvent trackEvent = new com.adjust.sdk.AdjustEvent("YOUR_ADJUST_EVENT_TOKEN");
                            trackEvent.addCallbackParameter("energy_sent", MainController.Instance.CMSData.EnergySettings.EnergyRewardedToScenePartner.ToString());
                            com.adjust.sdk.Adjust.trackEvent(trackEvent);

                            user.SetAnalyticsFlag(User.Analytics.Flag.FirstEnergyGift, true);
                        }
                    }
                }
            };

            if (errorGiftPartner == null)
                errorGiftPartner = new HttpUtils.ErrorHandler((ErrorResult error) => { });

            client.GiftEnergyToFriend(recipientId, amount, giveEnergyHandler, errorGiftPartner);
        }

        /// <summary>
        /// Cancels every tween on this object and all coroutines, which includes the staggered hint
        /// coroutines and any pending TurnOnAnimatorCoroutine. It then restarts the Animator itself
        /// and runs it at a huge speed so it races to the exit-loop state, where DisableSkipButton
        /// resets the speed to 1.
        /// </summary>
        void SkipAnimation()
        {
            if (_animationSkipped) { return; }

            Animator animator = GetComponent<Animator>();
            if (animator != null)
            {
                LeanTween.cancel(gameObject);
                StopAllCoroutines();
                Animator.SetTrigger("entering");
                animator.enabled = true;
                // Triggers the entering state and enables the Animator here because
                // StopAllCoroutines has just removed the coroutine that would normally do this.
                animator.speed = 999999;
                _animationSkipped = true;
            }
        }

        /// <summary>
        /// Guarded by the stored source so that repeated calls never stack loops; StopLoopingSound
        /// clears the source, which allows a later restart.
        /// </summary>
        void StartLoopingScoreSoundIfNecessary()
        {
            if (_scoreTotallingSoundLoop == null && _totallingClip != null)
            {
                _scoreTotallingSoundLoop = AudioLib.Instance.PlayLoopingSFX(_totallingClip, 1);
            }
        }

        void StopLoopingSound()
        {
            if (_scoreTotallingSoundLoop != null)
            {
                AudioLib.Instance.FadeOutAudioSource(_scoreTotallingSoundLoop);
                _scoreTotallingSoundLoop = null;
            }
        }

        /// <summary>
        /// The continue button is always cloned and centred at x = 0. When a play-again button is
        /// also made, the two clones sit at x = -3.3 and x = 3.3, and the filigree sprite moves
        /// from the continue clone to the play-again clone.
        /// </summary>
        void CreateButtons(Action playAgainCallback, Action continueCallback, ButtonSetup buttonSetup)
        {
            _continueButton = CreateContinueButton(Localiser.Localise("hos_results_button_continue"), () =>
            {
                GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
                continueCallback();
            });
            _continueButtonFX = _continueButton.GetComponentInChildren<AbstractButtonGlowFX>(true);
            // Only X is overridden; Y and Z keep the prefab's position.
            _continueButton.transform.position = ContinueButtonPrefab.transform.position.WithX(0.0f);

            if (buttonSetup != ButtonSetup.ContinueOnly)
            {
                _playAgainButton = CreatePlayAgainButton(Localiser.Localise("hos_results_button_play_again"), () =>
                {
                    GlobalAudio.Instance.PlayGlobalSound(GlobalAudio.SoundType.Click);
                    playAgainCallback();
                });
                _playAgainButton.transform.position = PlayAgainButton.transform.position.WithX(-3.3f);

                // move the continue button to the right
                _continueButton.transform.position = ContinueButtonPrefab.transform.position.WithX(3.3f);

                // move the play again button to the left
                PlayAgainButton.transform.position = _playAgainButton.transform.position;
                // This matches by name hash, so every sprite child whose name hashes to
                // kFiligreeLeftHash moves, not just the first.
                MoveChildSprite(_continueButton.gameObject, _playAgainButton.transform, kFiligreeLeftHash);
            }
            if (buttonSetup == ButtonSetup.MustPlayAgain)
            {
                ContinueButtonPrefab.InputEnabled = false;
            }

            // turn off the prefab buttons now they are not needed.
            ContinueButtonPrefab.gameObject.SetActive(false);
            PlayAgainButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Reparents each matching sprite under parentToMoveTo and then restores its old local
        /// position, so it keeps the same offset relative to its new parent.
        /// </summary>
        void MoveChildSprite(GameObject currentParent, Transform parentToMoveTo, int nameHash)
        {
            tk2dBaseSprite[] upgradeToMove = currentParent.GetComponentsInChildren<tk2dBaseSprite>();

            foreach (tk2dBaseSprite upgrade in upgradeToMove)
            {
                if (upgrade.gameObject.name.GetHashCode() == nameHash)
                {
                    Vector3 savedPosition = upgrade.transform.localPosition;
                    upgrade.transform.SetParent(parentToMoveTo);
                    upgrade.transform.localPosition = savedPosition;
                }
            }

        }

        /// <summary>
        /// Clones the prefab under the prefab's parent, so the clone shares its layout space; the
        /// prefab itself is deactivated afterwards by CreateButtons.
        /// </summary>
        Button CreateContinueButton(string label, System.Action action)
        {
            Button button = Instantiate(ContinueButtonPrefab);
            button.transform.SetParent(ContinueButtonPrefab.transform.parent);
            button.LabelText = label;
            button.SetAction(action);
            return button;
        }

        Button CreatePlayAgainButton(string label, System.Action action)
        {
            Button button = Instantiate(PlayAgainButton);
            button.transform.SetParent(PlayAgainButton.transform.parent);
            button.LabelText = label;
            button.SetAction(action);

            // set price
            Int32 cost = MainController.Instance.HappyHourController.GetEnergyCostForCase(_caseDef);
            // The price label shows the energy cost that HappyHourController gives for this case,
            // so _caseDef must already be set, as Init does before calling CreateButtons.
            button.CostLabelText = cost.ToString();

            return button;
        }

        /// <summary>
        /// The background is created 3 units behind the popup on Z and kept hidden until
        /// DisplayStars fades it in after the stars finish.
        /// </summary>
        void StartResultsAnimations()
        {
            _abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(transform.position.z + 3.0f);
            _abstractBackground.gameObject.SetActive(false);
            StartCoroutine(DisableAnimatorAndBeginAnimations());
        }

        /// <summary>
        /// The tiny Update applies the Animator's first pose before it is disabled, so the popup
        /// holds that pose while the tweens run. The label alphas are then cleared again in case
        /// that pose changed them.
        /// </summary>
        IEnumerator DisableAnimatorAndBeginAnimations()
        {
            Animator.Update(0.0001f);
            Animator.enabled = false;

            BaseScoreLabel.color = BaseScoreLabel.color.WithA(0.0f);
            BaseScoreValue.color = BaseScoreValue.color.WithA(0.0f);
            TimeBonusLabel.color = TimeBonusLabel.color.WithA(0.0f);
            TimeBonusValue.color = TimeBonusValue.color.WithA(0.0f);
            HintBonusLabel.color = HintBonusLabel.color.WithA(0.0f);
            HintBonusValue.color = HintBonusValue.color.WithA(0.0f);

            for (int i = 0; i < Stars.Length; i++)
            {
                Stars[i].FadeValue = 0.0f;
                Stars[i].SetTextAlpha(0.0f);
            }

            // Waits 0.8 s and then starts a 0.8 s fade-in, so the score count-up begins about 1.6
            // s after Init.
            yield return new WaitForSeconds(0.8f);

            FadeInScoreTexts();
        }

        /// <summary>
        /// Fades the six score texts and the stars together. When the fade completes, the score
        /// trail starts.
        /// </summary>
        void FadeInScoreTexts()
        {
            const float duration = 0.8f;

            var descr = LeanTween.value(gameObject, 0.0f, 1, duration);
            descr.setOnUpdate(value =>
            {
                BaseScoreLabel.color = BaseScoreLabel.color.WithA(value);
                BaseScoreValue.color = BaseScoreValue.color.WithA(value);
                TimeBonusLabel.color = TimeBonusLabel.color.WithA(value);
                TimeBonusValue.color = TimeBonusValue.color.WithA(value);
                HintBonusLabel.color = HintBonusLabel.color.WithA(value);
                HintBonusValue.color = HintBonusValue.color.WithA(value);
                for (int i = 0; i < Stars.Length; i++)
                {
                    // A star with partial progress, strictly between 0 and 1, fades only to half
                    // strength but shows its text at full alpha; empty or full stars fade fully.
                    if (Stars[i].Progress > 0.0f && Stars[i].Progress < 1.0f)
                    {
                        Stars[i].FadeValue = Mathf.Min(value, 0.5f);
                        Stars[i].SetTextAlpha(value);
                    }
                    else
                    {
                        Stars[i].FadeValue = value;
                    }
                }
            });
            descr.setOnComplete(TweenScoreToLabel);
        }

        /// <summary>
        /// Moves a trail from the scene's total-score label to the base-score value over 0.5 s,
        /// bursts there, and counts the value up from 0 over 1.5 s. It starts the time-bonus step
        /// immediately, so the count-ups overlap.
        /// </summary>
        void TweenScoreToLabel()
        {
            Transform trailTransform = null;
            Vector3 targetPosition = Vector3.zero;

            // In low-particle mode no trail or burst is created, and trailTransform stays null;
            // each use below sits behind the same check.
            if (!_lowParticleMode)
            {
                trailTransform = ((GameObject)Instantiate(ScoreAddingTrail, _totalScoreLabelPosition, Quaternion.identity)).transform;
                targetPosition = BaseScoreValue.transform.position + Vector3.up * targetYOffset;
            }

            const float posDuration = 0.5f;
            var positionDescr = LeanTween.value(gameObject, 0.0f, 1, posDuration);
            positionDescr.setOnUpdate(value => {
                if (!_lowParticleMode)
                {
                    trailTransform.position = Vector3.Lerp(_totalScoreLabelPosition, targetPosition, value);
                }
                if (_animateScoreLabelAction != null) { _animateScoreLabelAction(value); }
            });
            positionDescr.setOnComplete(() => {
                if (!_lowParticleMode)
                {
                    var fx = Instantiate(ScoreReachedBurstFX, targetPosition, Quaternion.identity) as GameObject;
                    Destroy(trailTransform.gameObject, 3.0f);
                    Destroy(fx, 3.0f);
                }

                const float scoreDuration = 1.5f;
                // The tween value is truncated to an int for display; it ends at _baseScore.
                var scoreValueDescr = LeanTween.value(gameObject, 0.0f, _baseScore, scoreDuration);
                scoreValueDescr.setOnUpdate(value => {
                    BaseScoreValue.text = string.Format(Locale.Culture, "{0:n0}", (int)value);
                });

                // The totalling loop starts with the first count-up and runs until
                // TurnOnAnimatorCoroutine or a skip stops it.
                StartLoopingScoreSoundIfNecessary();

                LeanTween.scale(BaseScoreValue.gameObject, new Vector3(1.1f, 1.1f, 1), 0.1f).setLoopPingPong(1);

                TweenTimeBonusToLabel();
            });
        }

        /// <summary>
        /// Works the same way as TweenScoreToLabel but starts from the scene's time label and waits
        /// an extra 0.5 s first. When done, it hands on to the hint step.
        /// </summary>
        void TweenTimeBonusToLabel()
        {
            Transform trailTransform = null;
            Vector3 targetPosition = Vector3.zero;

            if (!_lowParticleMode)
            {
                trailTransform = ((GameObject)Instantiate(ScoreAddingTrail, _timeLabelPosition, Quaternion.identity)).transform;
                targetPosition = TimeBonusValue.transform.position + Vector3.up * targetYOffset;
            }

            const float posDuration = 0.5f;
            var positionDescr = LeanTween.value(gameObject, 0.0f, 1, posDuration).setDelay(0.5f);
            positionDescr.setOnUpdate(value => {
                if (!_lowParticleMode)
                {
                    trailTransform.position = Vector3.Lerp(_timeLabelPosition, targetPosition, value);
                }
                if (_animateTimeLabelAction != null) { _animateTimeLabelAction(value); }
            });
            positionDescr.setOnComplete(() => {
                if (!_lowParticleMode)
                {
                    var fx = Instantiate(ScoreReachedBurstFX, targetPosition, Quaternion.identity) as GameObject;
                    Destroy(trailTransform.gameObject, 3.0f);
                    Destroy(fx, 3.0f);
                }

                const float scoreDuration = 1.5f;
                var scoreValueDescr = LeanTween.value(gameObject, 0.0f, _timeBonus, scoreDuration);
                scoreValueDescr.setOnUpdate(value => {
                    TimeBonusValue.text = string.Format(Locale.Culture, "{0:n0}", (int)value);
                });

                LeanTween.scale(TimeBonusValue.gameObject, new Vector3(1.1f, 1.1f, 1), 0.1f).setLoopPingPong(1);

                TweenHintsToLabel();
            });
        }

        /// <summary>
        /// With hints remaining, one coroutine per hint is started, spaced 0.3 s apart from 0.5 s,
        /// so 3 hints start at 0.5, 0.8 and 1.1 s. Only the last one turns the Animator on. With no
        /// hints, the Animator is turned on after 1.5 s.
        /// </summary>
        void TweenHintsToLabel()
        {
            if (_hintsLeft > 0)
            {
                var startDelay = 0.5f;
                _hintsLeftToAnimate = _hintsLeft;
                for (var i = 0; i < _hintsLeft; i++)
                {
                    StartCoroutine(TweenHintToLabelCoroutine(startDelay, i == _hintsLeft - 1));
                    startDelay += 0.3f;
                }
            }
            else
            {
                const float animatorStartDelay = 1.5f;
                StartCoroutine(TurnOnAnimatorCoroutine(animatorStartDelay));
            }
        }

        /// <summary>
        /// Each hint sends its own trail from the hint button and adds one equal share of the hint
        /// bonus when it lands. lastTween marks the coroutine that ends the whole score sequence.
        /// </summary>
        IEnumerator TweenHintToLabelCoroutine(float startDelay, bool lastTween = false)
        {
            yield return new WaitForSeconds(startDelay);

            // The hint callback receives the count still remaining, so 3 hints produce 2, 1 and 0
            // in turn.
            _hintsLeftToAnimate--;
            if (_animateHintAction != null) { _animateHintAction(_hintsLeftToAnimate); }

            Transform trailTransform = null;
            Vector3 targetPosition = Vector3.zero;
            const float posDuration = 0.5f;
            var positionDescr = LeanTween.value(gameObject, 0.0f, 1, posDuration);

            if (!_lowParticleMode)
            {
                trailTransform = ((GameObject)Instantiate(ScoreAddingTrail, _hintButtonPosition, Quaternion.identity)).transform;
                targetPosition = HintBonusValue.transform.position + Vector3.up * targetYOffset;
                positionDescr.setOnUpdate(value => {
                    trailTransform.position = Vector3.Lerp(_hintButtonPosition, targetPosition, value);
                });
            }

            positionDescr.setOnComplete(() => {
                if (!_lowParticleMode)
                {
                    Destroy(trailTransform.gameObject, 3.0f);
                }
                // Integer division gives each hint the same share; a bonus of 100 over 3 hints
                // adds 33 each time, so the label ends at 99.
                _currentHintScore += _hintBonus / _hintsLeft;
                HintBonusValue.text = string.Format(Locale.Culture, "{0:n0}", _currentHintScore);

                LeanTween.scale(HintBonusValue.gameObject, new Vector3(1.1f, 1.1f, 1), 0.1f).setLoopPingPong(1);

                // The last coroutine starts latest, so its tween normally completes after the
                // others, and the burst and Animator start follow the final increment.
                if (lastTween)
                {
                    if (!_lowParticleMode)
                    {
                        var fx = Instantiate(ScoreReachedBurstFX, targetPosition, Quaternion.identity) as GameObject;
                        Destroy(fx, 3.0f);
                    }
                    const float animatorStartDelay = 1.5f;
                    StartCoroutine(TurnOnAnimatorCoroutine(animatorStartDelay));
                }
            });
        }

        /// <summary>
        /// The totalling loop stops as soon as this coroutine starts, before the delay.
        /// </summary>
        IEnumerator TurnOnAnimatorCoroutine(float startDelay)
        {
            // Stop Score totalling
            StopLoopingSound();

            yield return new WaitForSeconds(startDelay);

            Animator.SetTrigger("entering");
            Animator.enabled = true;
        }

        /// <summary>
        /// Every StateTransitionHandler behaviour on the Animator reports state entries to
        /// HandleStateEnter.
        /// </summary>
        void RegisterStateHandlers()
        {
            StateTransitionHandler[] transitionHandlers = Animator.GetBehaviours<StateTransitionHandler>();
            foreach (StateTransitionHandler transitionHandler in transitionHandlers)
            {
                transitionHandler.RegisterHandler(StateTransitionHandler.Handler.Enter, HandleStateEnter);
            }
        }

        /// <summary>
        /// Only the wax-seal and exit-loop states are expected. Any other id throws, so new states
        /// with a StateTransitionHandler must be added here.
        /// </summary>
        void HandleStateEnter(int id)
        {
            if (id == kWaxSealsId)
            {
                DisplayStars();
            }
            else if (id == kExitLoopId)
            {
                DisableSkipButton();
                EnableButtons();
                AwardCurrency();
                AwardXp();

                if (Leaderboard != null)
                {

                    if (_sceneDef != null)
                    {
                        Leaderboard.SetLeaderboards(_caseDef, _sceneDef, null, _scoreNew);
                    }

                    if (_bonusSceneDef != null)
                    {
                        Leaderboard.SetLeaderboards(_caseDef, _bonusSceneDef, null, _scoreNew);
                    }
                }

                CheckForNewHighScore();
            }
            else
            {
                // Thrown inside the animation callback for any registered state other than these
                // two.
                throw new System.Exception("Unhandled state transition '" + id + "'!");
            }
        }

        /// <summary>
        /// Undoes the skip speed-up, so the Animator plays at normal speed again, and removes the
        /// skip button.
        /// </summary>
        void DisableSkipButton()
        {
            Animator animator = GetComponent<Animator>();
            if (animator != null)
            {
                animator.speed = 1;
                SkipButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Shows the rate-app prompt only when this round earned a star, the setting asks for it,
        /// and every star in the case is now earned. It may run from both HandleSkipClick and
        /// DisplayStars.
        /// </summary>
        void CheckForCaseStarCompletion()
        {
            RateAppSettings rateAppSettings = MainController.Instance.CMSData.RateAppSettings;
            if (_checkForCaseStarCompletion && rateAppSettings.TriggerAfterAllStarsInCase)
            {
                CaseManagerUtils.CaseStarStats stats = CaseManagerUtils.CountEarnedStars(_caseDef);
                if (stats.EarnedStars == stats.TotalStars)
                {
                    MainController.Instance.RateAppController.ShowRatingsAppIfAppropriate();
                }
            }
        }

        /// <summary>
        /// Runs on entering the wax-seal state. It animates each star to the new progress, then
        /// sets WaxSealsComplete so the Animator can move on, and fades in the background before
        /// calling the scene's start callback.
        /// </summary>
        void DisplayStars()
        {
            AudioLib.Instance.PlayOneShotSFX(_progressBarFillSound, 1);

            ShowStarCount();

            // After a skip, FadeInScoreTexts may never have finished, so the final fades it would
            // have set are applied here.
            if (_animationSkipped)
            {
                for (int i = 0; i < Stars.Length; i++)
                {
                    if (Stars[i].Progress > 0.0f && Stars[i].Progress < 1.0f)
                    {
                        Stars[i].FadeValue = 0.5f;
                        Stars[i].SetTextAlpha(1);

                    }
                    else
                    {
                        Stars[i].FadeValue = 1;
                    }
                }
            }

            // The completion action is called from PlayStarEffects when stars were earned, or else
            // after the last star finishes in NextStar.
            NextStar(0, _currentStarCount, () => {
                Animator.SetBool(kWaxSealsCompleteId, true);

                _abstractBackground.gameObject.SetActive(true);
                _abstractBackground.FadeInAbstractBackground(0.4f, () =>
                {
                    if (_onAnimatorStart != null) { _onAnimatorStart(); }
                    CheckForCaseStarCompletion();
                });
            });
        }

        /// <summary>
        /// Fades the star icon and its count from transparent white to opaque white over 0.5 s.
        /// </summary>
        void ShowStarCount()
        {
            var clear = Color.white;
            clear.a = 0.0f;
            var descr = LeanTween.value(gameObject, clear, Color.white, 0.5f);
            descr.onUpdateColor += (colour) => {
                StarSprite.color = colour;
                StarCountLabel.color = colour;
            };
        }

        /// <summary>
        /// Runs on entering the exit-loop state. The user stat UI is shown only when a play-again
        /// button exists.
        /// </summary>
        void EnableButtons()
        {
            if (OnEnableButtons != null) { OnEnableButtons(); }

            if (Leaderboard != null)
            {
                Leaderboard.TopMask.gameObject.SetActive(true);
            }
            _continueButton.SetActive(true);
            if (_playAgainButton != null)
            {
                _playAgainButton.SetActive(true);

                // show user stat UI
                MainController.Instance.GetUserStatUI().SetActive(true);
            }
            // The continue button's glow effect appears 2 s after the buttons become active.
            StartCoroutine(SpawnFXAfterDelayCoroutine());
        }

        IEnumerator SpawnFXAfterDelayCoroutine()
        {
            yield return new WaitForSeconds(2.0f);
            _continueButtonFX.SpawnAndSetUpFX();
        }

        /// <summary>
        /// The coins label was set from coinsEarned with n0 formatting, so the text "0" means
        /// nothing was earned and no reward callback is made; the reward starts from the label's
        /// position.
        /// </summary>
        void AwardCurrency()
        {
            if (CoinNumber.text != "0")
            {
                if (_onRewardSoftCurrency != null)
                {
                    var args = new HiddenObjectScene.RewardSoftCurrencyArgs();
                    args._from = CoinNumber.transform.position;
                    _onRewardSoftCurrency(args);
                }
            }
        }

        void AwardXp()
        {
            if (XpNumber.text != "0")
            {
                if (_onRewardXp != null)
                {
                    var args = new HiddenObjectScene.RewardXpArgs();
                    args._from = XpNumber.transform.position;
                    _onRewardXp(args);
                }
            }
        }

        /// <summary>
        /// The default of -1 makes any score of 0 or more count as new when there is no case or
        /// scene to look up. The bonus scene is checked before the normal scene.
        /// </summary>
        void CheckForNewHighScore()
        {
            int oldHighScore = -1;

            if (_caseDef != null)
            {
                if (_bonusSceneDef != null)
                {
                    oldHighScore = MainController.Instance.User.GetHiddenObjectHighScore(_caseDef.Id, _bonusSceneDef);
                }
                else if (_sceneDef != null)
                {
                    oldHighScore = MainController.Instance.User.GetHiddenObjectHighScore(_caseDef.Id, _sceneDef);
                }
            }

            if (_scoreNew > oldHighScore)
            {
                // new high score!

                // play sfx for new high score 
                string soundResourceName = "sfx_projectunicorn_new_high_score";
                LoadAndPlaySound(soundResourceName);
            }
        }

        /// <summary>
        /// Loads the clip from Resources by name and plays it once; a missing clip is only logged.
        /// </summary>
        void LoadAndPlaySound(string soundResourceName)
        {
            AudioClip soundToAward = Resources.Load(soundResourceName) as AudioClip;
            if (soundToAward != null)
            {
                // going to play award sound
                AudioLib.Instance.PlayOneShotSFX(soundToAward, 1, 0.0f);
            }
            else
            {
                Debug.LogError(soundResourceName + " hasn't loaded to play!");
            }
        }

        /// <summary>
        /// Animates one star at a time, and each star's completion starts the next, so the stars
        /// fill in order. When stars were earned, the first earned star also starts
        /// PlayStarEffects, which runs alongside the remaining stars.
        /// </summary>
        void NextStar(int starIndex, float starCount, System.Action onComplete)
        {
            var starComponent = Stars[starIndex];
            var starProgress = HiddenObjectSceneDefinitionUtils.GetProgressForStar(starIndex, starCount);
            starComponent.StartAnimating(starProgress, () => {
                // The first earned star is floor(new progress) minus earned; for 1.4 to 3.2 that
                // is 3 - 2 = 1, so effects begin when star 1 finishes.
                if (_starEarnedCount > 0 && starIndex == Mathf.FloorToInt(_currentStarCount) - _starEarnedCount)
                {
                    AudioLib.Instance.PlayOneShotSFX(_starEarned, 1, 0.0f);
                    StartCoroutine(PlayStarEffects(starIndex, onComplete));
                }

                // With no earned stars, reaching the last star ends the sequence. Otherwise
                // PlayStarEffects calls onComplete once its trails are done.
                if (++starIndex < Stars.Length)
                {
                    NextStar(starIndex, starCount, onComplete);
                }
                else if (_starEarnedCount == 0)
                {
                    onComplete();
                }
            });
        }

        /// <summary>
        /// Plays one star trail per earned star, starting at starStartIndex and moving to the star
        /// counter, 1.2 s apart, and then calls onComplete. Two earned stars therefore finish about
        /// 2.4 s after the first trail.
        /// </summary>
        IEnumerator PlayStarEffects(int starStartIndex, System.Action onComplete)
        {
            for (int trailsPlayed = 0, trailsLeftToAnimate = _starEarnedCount; trailsLeftToAnimate > 0; trailsLeftToAnimate--, trailsPlayed++)
            {
                MainController.Instance.GlobalFXController.PlayTrailEffect(GlobalFXController.FXTrails.Star, Stars[starStartIndex + trailsPlayed].EffectPosition, StarSprite.transform.position,
                        0.8f, null, 1, null, StarCountLabel, false);
                yield return new WaitForSeconds(0.8f + 0.4f);
            }

            onComplete();
        }
    }
}
