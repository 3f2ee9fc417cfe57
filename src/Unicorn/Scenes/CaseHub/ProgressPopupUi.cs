/*
 * Shows a case-progress popup. Init fills the case and act text, the act progress bar and an
 * optional row of XP and soft-currency rewards, and creates a background behind the popup.
 * FadeInProgressPopup activates the popup, moves the user stat UI in front of it and fades in over
 * half a second. The Continue button runs the caller's OnComplete, then fades everything out,
 * restores the stat UI depth and deactivates the object. Init must run before the fade-in, which
 * uses the background Init creates, and the fade-in must precede the fade-out, which restores the
 * depth the fade-in saved.
 */
using System;
using System.Collections;

using UnityEngine;
using Unicorn.UI;
using Localisation;
using Rennelor.Tools.Extensions;

namespace Unicorn.Scenes.CaseHub
{
    public class ProgressPopupUi : MonoBehaviour
    {
        /// <summary>
        /// ChapterIndex is zero-based and shown plus one; ChapterProgressRatio is a 0 to 1 fraction
        /// that feeds both the bar and the floored percentage.
        /// </summary>
        public struct Params
        {
            public int CaseNumber;
            public string CaseTitle;
            public int ChapterIndex;
            public float ChapterProgressRatio;
            public Action OnComplete;
            public Reward[] Rewards;
        }

        /// <summary>
        /// A default Reward has _type Uninitialised, which ProgressPopupUiReward.Init rejects by
        /// throwing.
        /// </summary>
        public struct Reward
        {
            public enum Type
            {
                Uninitialised,
                Xp,
                SoftCurrency
            }

            public Type _type;
            public int _amount;
        }

        /// <summary>
        /// Both fades take this many seconds, since alpha is computed as elapsed time divided by
        /// these values.
        /// </summary>
        private const float _fadeInTime = 0.5f;
        private const float _fadeOutTime = 0.5f;
        /// <summary>
        /// The popup is placed at this z, and its background sits kAbstractBGZDepthOffset further
        /// along z.
        /// </summary>
        private static float kZDepth = -7f;
        private static float kAbstractBGZDepthOffset = 2f;


        [SerializeField] private TMPro.TextMeshPro CaseNumberText;
        [SerializeField] private TMPro.TextMeshPro ChapterNumberText;
        [SerializeField] private TMPro.TextMeshPro CaseDisplayNameText;
        [SerializeField] private tk2dUIProgressBar ChapterProgressBar;
        [SerializeField] private TMPro.TextMeshPro ChapterProgressText;
        [SerializeField] private Unicorn.UI.Button ContinueButton;
        [SerializeField] private ProgressPopupUiReward RewardPrefab;
        [SerializeField] private AlphaFader AlphaFader;

        private Action _onComplete;
        private CenteredHorizontalRow _rewardsParent;
        private AbstractBackground _abstractBackground;
        private AudioClip _progressAppearsSound;
        /// <summary>
        /// True while either fade runs; Continue clicks are ignored during that time.
        /// </summary>
        private bool _fading;
        /// <summary>
        /// True from the start of the fade-in until the fade-out finishes.
        /// </summary>
        private bool _showing;
        private ProgressPopupUiReward[] _rewards;
        /// <summary>
        /// The stat UI's z before the fade-in moved it, put back by the fade-out.
        /// </summary>
        private float _previousUserStatUIDepth;

        public bool Fading { get { return _fading; } }
        public bool Showing { get { return _showing; } }
        public ProgressPopupUiReward[] Rewards { get { return _rewards; } }

        /// <summary>
        /// Runs on every activation, including the SetActive(true) in FadeInProgressPopup.
        /// </summary>
        void OnEnable()
        {
            StartCoroutine(PostponeRewardPositioningCoroutine());
        }

        public void Init(Params parameters)
        {
            gameObject.transform.SetPositionZ(kZDepth);

            Localiser.ReassignMeshMaterial(CaseNumberText);
            Localiser.ReassignMeshMaterial(CaseDisplayNameText);
            Localiser.ReassignMeshMaterial(ChapterNumberText);

            CaseNumberText.text = Localiser.Localise("case_hub_case_number", new string[] { parameters.CaseNumber.ToString() });
            // The act number is shown one-based: ChapterIndex 0 displays as 1.
            ChapterNumberText.text = Localiser.Localise("case_hub_progress_popup_act_completion", new string[] { (parameters.ChapterIndex + 1).ToString() });
            CaseDisplayNameText.text = parameters.CaseTitle;

            ChapterProgressBar.Value = parameters.ChapterProgressRatio;
            // The ratio is floored, so 0.996 gives 99 and shows 99%; only a ratio that reaches 100
            // shows the complete text.
            int chapterProgressPercentage = Mathf.FloorToInt(100f * parameters.ChapterProgressRatio);
            if (chapterProgressPercentage == 100)
            {
                Localiser.LocaliseMesh(ChapterProgressText, "progress_bar_complete");
            }
            else
            {
                ChapterProgressText.text = Localiser.Localise("progress_bar_percentage", new string [] { chapterProgressPercentage.ToString() });
                Localiser.ReassignMeshMaterial(ChapterProgressText);
            }

            if (parameters.Rewards != null && parameters.Rewards.Length > 0)
            {
                // Setup XP/currency reward display
                const float kFixedSpaceBetween = 0.2f;
                int rewardsCount = parameters.Rewards.Length;
                // A new container is parented with worldPositionStays false and receives a row of
                // rewardsCount prefab copies spaced 0.2 apart.
                GameObject rewardsContainer = new GameObject("Rewards");
                rewardsContainer.transform.SetParent(transform, false);
                _rewardsParent = rewardsContainer.AddComponent<CenteredHorizontalRow>();
                _rewardsParent.Init(RewardPrefab.gameObject, rewardsCount, kFixedSpaceBetween);
                _rewards = new ProgressPopupUiReward[rewardsCount];
                for (int i = 0; i < parameters.Rewards.Length; ++i)
                {
                    // The row's indexer returns the i-th copy, whose reward component is filled
                    // from the matching entry in Params.
                    _rewards[i] = _rewardsParent[i].GetComponent<ProgressPopupUiReward>();
                    _rewards[i].Init(parameters.Rewards[i]);
                }
            }
            // The prefab itself is hidden whether or not there are rewards, so only its copies are
            // seen.
            RewardPrefab.gameObject.SetActive(false);

            _onComplete = parameters.OnComplete;
            ContinueButton.SetAction(HandleContinueClicked);

            // The background is created 2 units further along z than the popup.
            _abstractBackground = Rennelor.MonoBehaviourSingleton<MainController>.Instance.BackgroundController.CreateInstanceOfAbstractBackground(transform.position.z + kAbstractBGZDepthOffset);

            // If the clip is not found, the cast leaves this null and FadeInProgressPopup skips
            // the sound.
            _progressAppearsSound = Resources.Load("sfx_projectunicorn_case_progress_screen_appears") as AudioClip;
        }

        /// <summary>
        /// Rewards are kept at zero alpha until the end of the frame and are laid out only then, so
        /// they are not seen before Layout positions them.
        /// </summary>
        public IEnumerator PostponeRewardPositioningCoroutine()
        {
            SetRewardsActive(false);
            yield return new WaitForEndOfFrame();
            SetRewardsActive(true);
            if (_rewardsParent != null)
            {
                _rewardsParent.Layout();
            }
        }

        private void SetRewardsActive(bool active)
        {
            if (_rewards != null)
            {
                // Only fully hidden or fully visible; there is no partial alpha.
                float alpha = (!active) ? 0f : 1f;
                for (int i = 0; i < _rewards.Length; ++i)
                {
                    _rewards[i].SetAlpha(alpha);
                }
            }
        }

        private void HandleContinueClicked()
        {
            // Clicks are ignored during a fade, which also stops OnComplete from running twice
            // while the popup fades out.
            if (_fading)
            {
                return;
            }

            if (_onComplete != null)
            {
                // The caller's callback runs before the fade-out starts, not after it ends.
                _onComplete();
            }
            FadeOutProgressPopup();
        }

        public void FadeInProgressPopup(Action onComplete = null)
        {
            gameObject.SetActive(true);
            StartCoroutine(FadeInProgressPopupCoroutine(onComplete));

            if (_progressAppearsSound != null)
            {
                Rennelor.MonoBehaviourSingleton<AudioLib>.Instance.PlayOneShotSFX(_progressAppearsSound);
            }
        }

        private IEnumerator FadeInProgressPopupCoroutine(Action onComplete = null)
        {
            _abstractBackground.FadeInAbstractBackground(0.8f, null, 0.8f);

            // move userstat ui in front than ourselves
            var _userStatUI = Rennelor.MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI();
            _previousUserStatUIDepth = _userStatUI.transform.position.z;
            // The stat UI is placed 3 units nearer along z than the popup; its old z is saved
            // first for the fade-out.
            _userStatUI.transform.position = new Vector3(_userStatUI.transform.position.x, _userStatUI.transform.position.y, transform.position.z - 3f);

            _showing = true;
            _fading = true;

            float timer = 0f;
            AlphaFader.Alpha = 0f;
            // With a frame time of 0.125 seconds, alpha goes 0.25, 0.5, 0.75, 1.0, so the loop
            // exits after four frames.
            while (AlphaFader.Alpha < 1f)
            {
                timer += Time.deltaTime;
                AlphaFader.Alpha = timer / _fadeInTime;
                yield return null;
            }
            // The last ratio can overshoot 1, so alpha is set to exactly 1.
            AlphaFader.Alpha = 1f;

            _fading = false;
            if (onComplete != null)
            {
                onComplete();
            }
        }

        private void FadeOutProgressPopup(Action onComplete = null)
        {
            StartCoroutine(FadeOutProgressPopupCoroutine(onComplete));
        }

        private IEnumerator FadeOutProgressPopupCoroutine(Action onComplete = null)
        {
            _abstractBackground.FadeOutAbstractBackground(0.5f, null, 1f);

            // put userstat ui back to where it belongs
            var _userStatUI = Rennelor.MonoBehaviourSingleton<MainController>.Instance.GetUserStatUI();
            // Restores the z saved by the fade-in.
            _userStatUI.transform.position = new Vector3(_userStatUI.transform.position.x, _userStatUI.transform.position.y, _previousUserStatUIDepth);

            _fading = true;

            // The timer counts down from the fade time, so alpha falls from 1 to 0 over half a
            // second.
            float timer = _fadeOutTime;
            AlphaFader.Alpha = 1f;
            while (AlphaFader.Alpha > 0f)
            {
                timer -= Time.deltaTime;
                AlphaFader.Alpha = timer / _fadeOutTime;
                yield return null;
            }
            AlphaFader.Alpha = 0f;

            _fading = false;
            if (onComplete != null)
            {
                onComplete();
            }
            // The object is deactivated last, after the callback; the next activation runs
            // OnEnable again.
            gameObject.SetActive(false);
            _showing = false;
        }
    }
}
