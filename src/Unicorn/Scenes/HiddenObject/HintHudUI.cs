/*
 * Hint button HUD for hidden-object scenes. A radial fill shows the hints left, a partner portrait
 * or a loaded image sits beside it, and a glow effect plays for each hint spent. Init wires the
 * click callback and caches each effect's particle systems, so it must run before
 * ShowHintDepleteAnimation. Fill ratios come from kStarPointRadians divided by 2π. ShowHintUsedVFX
 * hands the effect to the scene effects layer and pulses the chosen item unless StopHintVFX was
 * called first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Localisation;
using Rennelor.Tools.Extensions;
using Unicorn.UI;
using UnityEngine;

namespace Unicorn.Scenes.HiddenObject
{
    class HintHudUI : MonoBehaviour
    {
        /// <summary>
        /// Full turn in radians; dividing a kStarPointRadians angle by it gives a fill ratio
        /// between 0 and 1.
        /// </summary>
        const float k2Pi = Mathf.PI * 2;

        public Vector3 PortraitPosition
        {
            get { return Portrait.transform.position; }
        }

        [SerializeField]
        tk2dUIItem UseHintButton = null;

        [SerializeField]
        HintUsedFXContainer[] HintUsedAnimatorsAndParticles = null;
        [SerializeField]
        RadialFill HintRadialFill = null;
        [SerializeField]
        tk2dBaseSprite HintSegments = null;
        [SerializeField]
        tk2dSprite Portrait = null;
        [SerializeField]
        Renderer FaceboookPortrait = null;

        float _hintCooldownTimer = 0f;
        /// <summary>
        /// LeanTween id of the running fill tween, or -1 before any has started.
        /// </summary>
        int _fillAnimationId = -1;
        /// <summary>
        /// Cleared by StopHintVFX, which suppresses the item pulse in any hint effect whose
        /// callback has not yet run.
        /// </summary>
        bool _canUseVFX = true;

        public void Init(Action useHintCallback)
        {
            UseHintButton.OnClick += () => useHintCallback();
            for (var i = 0; i < HintUsedAnimatorsAndParticles.Length; i++)
                HintUsedAnimatorsAndParticles[i].GetParticleSystems();
        }

        public void ShowButton()
        {
            UseHintButton.gameObject.SetActive(true);
        }

        public void ShowHintDepleteAnimation(int hintsLeft)
        {
            SetHintsLeft(hintsLeft, false);
            // Effects are indexed by hints remaining, so dropping from 3 to 2 hints plays effect
            // 2; counts at or past the array length play nothing.
            if (hintsLeft < HintUsedAnimatorsAndParticles.Length)
                HintUsedAnimatorsAndParticles[hintsLeft].PlayFX();
        }

        public void SetPartnerPortrait(string portrait, string facebookPortrait)
        {
            // A null portrait hides the sprite instead of setting it.
            Portrait.gameObject.SetActive(portrait != null);
            if (portrait != null)
                Portrait.SetSprite(portrait);
            // The loaded image stays hidden unless the coroutine later accepts its texture.
            FaceboookPortrait.gameObject.SetActive(false);
            if (facebookPortrait != null)
                StartCoroutine(LoadFacebookPortrait(facebookPortrait));
        }

        IEnumerator LoadFacebookPortrait(string path)
        {
            var www = new WWW(path);
            yield return www;
            Texture2D texture = www.texture;
            // A texture 8 pixels wide is rejected, and the image stays hidden.
            if (texture.width != 8)
            {
                FaceboookPortrait.material.mainTexture = texture;
                FaceboookPortrait.gameObject.SetActive(true);
            }
        }
        
        public void SetHintsLeft(int hintsLeft, bool animateFill)
        {
            // hintsLeft indexes kStarPointRadians, so valid values are 0 to 5; for example, 2
            // hints gives 2.48 / 2π ≈ 0.39.
            var targetRatio = kStarPointRadians[hintsLeft] / k2Pi;

            if (animateFill)
                StartFillAnimation(targetRatio);
            else
                HintRadialFill.FillRatio = targetRatio;
        }

        void StartFillAnimation(float desiredFill)
        {
            // Cancels any earlier fill tween so two tweens never write FillRatio at once.
            if (_fillAnimationId >= 0)
                LeanTween.cancel(_fillAnimationId);

            float currentFill = HintRadialFill.FillRatio;
            // Starts from the current ratio so an interrupted fill continues from where it
            // stopped; the tween is tied to the HintSegments object.
            var descr = LeanTween.value(HintSegments.gameObject, currentFill, desiredFill, 1.0f).setOnUpdate(
                (float value) =>
                {
                    HintRadialFill.FillRatio = value;
                });
            _fillAnimationId = descr.id;
        }

        /// <summary>
        /// Fill angles in radians for 0 to 5 hints; the last, 6.28, is just under a full turn.
        /// </summary>
        static readonly float[] kStarPointRadians = new float[6]
                                        {
                                            0,
                                            1.25f,
                                            2.48f,
                                            3.59f,
                                            4.8f,
                                            6.28f
                                        };

        internal void DisableButton()
        {
            // Disabling only the collider blocks clicks while the button stays visible.
            UseHintButton.GetComponent<Collider>().enabled = false;
        }

        public IEnumerator DisableHintButtonForDuration(int duration)
        {
            SetHintsLeft(1,false);
            _hintCooldownTimer = 0;
            HintSegments.color = HintSegments.color.WithA(1);
            var desiredFill = kStarPointRadians[1]/k2Pi;
            // The fill restarts from empty and rises linearly to the one-hint mark; with a
            // duration of 4, it reaches half of 1.25 / 2π after 2 seconds.
            HintRadialFill.FillRatio = 0;
            while (_hintCooldownTimer < duration)
            {
                // Each step waits for the end of a frame, so the timer advances by Time.deltaTime
                // once per frame.
                yield return new WaitForEndOfFrame();
                _hintCooldownTimer += Time.deltaTime;
				HintRadialFill.FillRatio = Mathf.Lerp (0, desiredFill, _hintCooldownTimer / duration);
			}
            HintSegments.color = HintSegments.color.WithA(1);
        }

        public void EnableButton()
        {
            UseHintButton.GetComponent<Collider>().enabled = true;
        }

        #region Hint VFX Methods

        public void ShowHintUsedVFX(HiddenObjectSceneEffectsLayer effectsLayer, HiddenObjectItem chosenHiddenObjectItem,
                                    Vector3 itemPosition, float hintFXDuration, AudioClip hintSound)
        {

            // The callback calls SetPulseLoop on the chosen item with hintSound, but only if the
            // item is not null and StopHintVFX has not run by then.
            effectsLayer.GenerateHintVFX(UseHintButton.transform.position, chosenHiddenObjectItem, itemPosition,
                                         hintFXDuration, () =>
                                             {
                                                 if (chosenHiddenObjectItem != null && _canUseVFX)
                                                 {
                                                     chosenHiddenObjectItem.SetPulseLoop(2.0f, hintSound);
                                                 }
                                             });
        }

        public void StopHintVFX()
        {
            _canUseVFX = false;
        }

        #endregion

        #region Class

        [Serializable]
        class HintUsedFXContainer
        {
            [SerializeField]
            public Animator GlowAnimator = null;
            ParticleSystem[] _particleSystems;

            public void GetParticleSystems()
            {
                // Passing true includes inactive children, so particle systems disabled in the
                // scene are still found.
                _particleSystems = GlowAnimator.gameObject.GetComponentsInChildren<ParticleSystem>(true);
            }

            public void PlayFX()
            {
                // Fires the fade trigger and starts every cached particle system in the same call.
                GlowAnimator.SetTrigger("PlayFadeAnim");
                for (int i = 0; i < _particleSystems.Length; i++)
                    _particleSystems[i].Play();
            }
        }

        #endregion
    }
}
