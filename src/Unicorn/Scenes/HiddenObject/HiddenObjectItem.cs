/*
 * Per-item component for a hidden-object scene: it holds the item's HiddenObject data, an optional
 * BonusItem, a found flag and the hint effects. SetHintAnimatorAndFX must run before Pulse or
 * SetPulseLoop, because Pulse uses the animator and both particle systems that it stores.
 * SetPulseLoop starts a coroutine that pulses at a fixed interval until StopPulse clears the
 * shared _isLooping flag. Once the item is marked found, SetPulseLoop does nothing.
 */
using UnityEngine;
using CMS;

using System.Collections;
using Rennelor;

namespace Unicorn.Scenes.HiddenObject
{
    public class HiddenObjectItem : MonoBehaviour
    {
        /// <summary>
        /// Offset from the item's position along Vector3.back, so both hint particle systems sit
        /// 0.12 units toward negative z from the sprite.
        /// </summary>
        private const float _hintParticleDistanceFromSprite = 0.12f;

        private HiddenObject    _hiddenObject;
        private BonusItem?      _bonusItem;
        private Animator        _hintAnimator;
        private ParticleSystem  _hintGlowParticles;
        private ParticleSystem  _hintSparkleParticles;
        /// <summary>
        /// StartContinuousPulse reads this after each wait, so once StopPulse clears it, no further
        /// pulse fires.
        /// </summary>
        private bool            _isLooping;
        private bool _isFound;

        public HiddenObjectItem()
        {
        }

        void Awake()
        {
        }

        public void SetHiddenObject(HiddenObject hiddenObject)
        {
            _hiddenObject = hiddenObject;
        }

        public void SetHintAnimatorAndFX(RuntimeAnimatorController hintController, ParticleSystem hintGlowParticleSystem, ParticleSystem hintSparkleParticleSystem)
        {
            // The animator comes from this GameObject and stays disabled until the first Pulse
            // enables it, so no hint animation runs before one is asked for.
            _hintAnimator = GetComponent<Animator>();
            _hintAnimator.runtimeAnimatorController = hintController;
            _hintAnimator.enabled = false;
            _hintGlowParticles    = hintGlowParticleSystem;
            _hintSparkleParticles = hintSparkleParticleSystem;
        }

        public void SetBonusItem(BonusItem bonusItem)
        {
            _bonusItem = bonusItem;
        }

        public HiddenObject GetHiddenObject()
        {
            return _hiddenObject;
        }

        public BonusItem? GetBonusItem()
        {
            return _bonusItem;
        }

        public void SetPulseLoop(float interval, AudioClip hintSound)
        {
            if ( _isFound )
            {
                return;
            }

            // The first pulse fires at once, and each later one fires after interval seconds.
            StartCoroutine(StartContinuousPulse(interval, hintSound));
        }

        private IEnumerator StartContinuousPulse(float interval, AudioClip hintSound)
        {
            _isLooping = true;
            while(_isLooping)
            {
                Pulse( hintSound );
                yield return new WaitForSeconds( interval );
            }
        }

        public void Pulse( AudioClip hintSound )
        {
            _hintAnimator.enabled = true;

            _hintAnimator.SetTrigger( "PlayHint" );

            // The particles are moved on every pulse rather than at setup, so they follow this
            // item's current position.
            _hintGlowParticles.transform.position = transform.position + Vector3.back * _hintParticleDistanceFromSprite;            
            _hintGlowParticles.Play();
            
            _hintSparkleParticles.transform.position = transform.position + Vector3.back * _hintParticleDistanceFromSprite;
            _hintSparkleParticles.Play();

            // A null hint sound gives the visual hint only.
            if ( hintSound != null )
            {
                AudioLib.Instance.PlayOneShotSFX(hintSound, 1.0f, 0.0f);
            }
        }

        public void StopPulse()
        {
            _isLooping = false;
        }

        public void SetIsFound( bool isFound )
        {
            // This only blocks later SetPulseLoop calls and does not stop a loop that is already
            // running; StopPulse does that.
            _isFound = isFound;
        }

        public bool GetIsFound()
        {
            return _isFound;
        }
    }
}
