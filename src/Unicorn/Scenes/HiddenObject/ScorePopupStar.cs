/*
 * Drives one star in the hidden-object score popup. The star is made of a progress bar, a
 * percentage label and two sprites, whose size and alpha show whether it is empty, partly filled
 * or full. Init sets the fill at once, while StartAnimating runs a coroutine that raises the fill
 * frame by frame and then invokes the callback. Every change goes through SetProgress, which
 * stores the ratio and chooses the scale offsets, fade and text alpha. LateUpdate then applies the
 * clamped FadeValue to both sprites each frame.
 */
using System;
using System.Collections;
using Rennelor.Tools.Extensions;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unicorn.Scenes.HiddenObject
{
    public class ScorePopupStar : MonoBehaviour
    {
        [SerializeField] private tk2dUIProgressBar ProgressBar;
        [SerializeField] private TextMeshPro ProgressPercentage;

        [SerializeField] private tk2dBaseSprite FillSprite;
        [SerializeField] private tk2dBaseSprite BackplateSprite;

        /// <summary>
        /// Sprite alpha: SetProgress writes it, and UpdateFade clamps it to 0-1 and applies it.
        /// </summary>
        [SerializeField] public float FadeValue = 0f;

        private Coroutine _animationCoroutine;
        private float _progress;
        /// <summary>
        /// Scales as authored, captured in Awake. SetProgress adds its offsets to these rather than
        /// to the current scale, so repeated calls do not accumulate.
        /// </summary>
        private Vector3 _fillOriginalScale;
        private Vector3 _backplateOriginalScale;
        private Vector3 _progressTextOriginalScale;

        /// <summary>
        /// Get the fractional progress 
        /// </summary>
        public float Progress => _progress;

        /// <summary>
        /// Gets the position that any particle effects should spawn at (in world space), is the centre of the visible star
        /// </summary>
        public Vector3 EffectPosition => FillSprite.transform.position;

        private void Awake()
        {
            UpdateFade();
            _fillOriginalScale = FillSprite.scale;
            _backplateOriginalScale = BackplateSprite.scale;
            _progressTextOriginalScale = ProgressPercentage.transform.localScale;
        }

        private void LateUpdate()
        {
            UpdateFade();
        }

        private void UpdateFade()
        {
            FadeValue = Mathf.Clamp01(FadeValue);
            FillSprite.color = FillSprite.color.WithA(FadeValue);
            BackplateSprite.color = BackplateSprite.color.WithA(FadeValue);
        }

        public void Init(float progressRatio)
        {
            SetProgress(progressRatio);
        }

        /// <summary>
        /// Begin increasing the filled ratio of the progress bar
        /// </summary>
        public void StartAnimating(float totalRatio, Action onComplete)
        {
            if (totalRatio < 0f || totalRatio > 1f)
            {
                throw new ArgumentException($"'{nameof(totalRatio)}' must be in the range 0-1! Is {totalRatio}");
            };

            // Progress never moves backwards, so a target at or below the current ratio completes
            // immediately.
            if (_progress >= totalRatio)
            {
                // Already at target progress, fire events and end
                onComplete();
                return;
            };

            // A replaced coroutine stops before reaching its own onComplete, so only the newest
            // callback fires.
            if (_animationCoroutine != null)
            {
                StopCoroutine(_animationCoroutine);
            };

            _animationCoroutine = StartCoroutine(AnimateCoroutine(totalRatio, onComplete));
        }

        private IEnumerator AnimateCoroutine(float totalRatio, Action onComplete)
        {
            totalRatio = Mathf.Clamp01(totalRatio);

            ProgressBar.gameObject.SetActive(true);
            ProgressPercentage.gameObject.SetActive(true);

            while (_progress < totalRatio)
            {
                // Fills at two units of ratio per second, so going from 0 to 1 takes about half a
                // second.
                float newProgress = _progress + (Time.deltaTime * 2f);
                // Clamping lands exactly on the target, which ends the loop.
                newProgress = Mathf.Clamp(newProgress, 0f, totalRatio);

                SetProgress(newProgress);
                yield return null;
            };

            onComplete();
        }

        private void SetProgress(float ratio)
        {
            // The percentage is floored, so 0.999 reads 99% and a partial fill never shows 100%.
            // The label appears only strictly between 0 and 1.
            int percent = Mathf.FloorToInt(ratio * 100f);
            bool isPresentable = ratio > 0f && ratio < 1f;

            if (isPresentable)
            {
                ProgressPercentage.text = $"{percent}%";
                ProgressPercentage.gameObject.SetActive(true);
            }
            else
            {
                ProgressPercentage.gameObject.SetActive(false);
            };

            ProgressBar.Value = ratio;
            _progress = ratio;

            Vector3 progressScale;

            // Full stars shrink by 0.2 and empty ones by 0.6, both fully opaque with the label
            // hidden. Partial stars keep their original size at half alpha with the label visible.
            if (_progress >= 1)
            {
                progressScale = new Vector3(-0.2f, -0.2f, 1.0f);
                FadeValue = 1;
                SetTextAlpha(0);
            }
            else if (_progress > 0)
            {
                progressScale = Vector3.zero;
                FadeValue = 0.5f;
                SetTextAlpha(1.0f);
            }
            else
            {
                progressScale = new Vector3(-0.6f, -0.6f, 1.0f);
                FadeValue = 1;
                SetTextAlpha(0);
            }

            FillSprite.scale = _fillOriginalScale + progressScale;
            BackplateSprite.scale = _backplateOriginalScale + progressScale;
            ProgressPercentage.transform.localScale = _progressTextOriginalScale + progressScale;
        }

        public void SetTextAlpha(float value)
        {
            ProgressPercentage.color = ProgressPercentage.color.WithA(value);
        }
    }
}
