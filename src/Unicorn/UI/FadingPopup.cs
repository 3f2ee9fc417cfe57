/*
 * Base for popups that fade their texts, sprites and a backdrop in and out together. Awake creates
 * the backdrop behind the popup along with empty element lists. A subclass then fills the lists
 * with SetDefaultAlphaRanges or AddFadeComponent, and each element carries its own maximum alpha.
 * StartFadeIn and StartFadeOut store the callback and start a coroutine by name. That coroutine
 * fades the backdrop and tweens one shared 0-to-1 value that every element follows, clamped to its
 * own maximum, and the callback runs when the element tween completes.
 */
using Rennelor;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Unicorn.UI
{
    public abstract class FadingPopup : MonoBehaviour
    {
        private const float _kShortFadeTime = 0.15f;
        private const float _kLongFadeTime = 0.2f;

        public enum AlphaTarget
        {
            TakeCurrentAlpha = 0,
            UseDefinedAlpha = 1,
        }

        public class FadeText
        {
            public TMPro.TextMeshPro Text;
            public float TargetAlpha;
        }

        public class FadeSprite
        {
            public tk2dSprite Sprite;
            public float TargetAlpha;
        }

        protected List<FadeText> _popupTexts;
        protected List<FadeSprite> _popupSprites;
        protected AbstractBackground _abstractBackground;
        protected Action _onFadeComplete;
        protected float _abstractBGTargetAlpha = 1f;


        /// <summary>
        /// Overrides must call this base, since every other method uses the lists and backdrop made
        /// here.
        /// </summary>
        protected virtual void Awake()
        {
            // The backdrop sits at the popup's z plus 2 and is parented to the popup, so it moves
            // and is destroyed with it.
            _abstractBackground = MainController.Instance.BackgroundController.CreateInstanceOfAbstractBackground(transform.position.z + 2f);
            _abstractBackground.transform.parent = transform;

            _popupTexts = new List<FadeText>();
            _popupSprites = new List<FadeSprite>();
        }

        public void SetDefaultAlphaRanges(AlphaTarget alphaTarget = AlphaTarget.UseDefinedAlpha)
        {
            //Text Popup elements
            TMPro.TextMeshPro[] texts = GetComponentsInChildren<TMPro.TextMeshPro>(true);
            for (int i = 0; i < texts.Length;i++)
            {
                FadeText newText = new FadeText();
                newText.Text = texts[i];
                // TakeCurrentAlpha keeps each element's present alpha as its ceiling; otherwise
                // each may fade up to full opacity. Inactive children are included, and calling
                // twice adds every element a second time.
                newText.TargetAlpha = (alphaTarget == AlphaTarget.TakeCurrentAlpha)? texts[i].alpha : 1f;
                _popupTexts.Add(newText);
            }

            //Sprite elements
            tk2dSprite[] sprites = GetComponentsInChildren<tk2dSprite>(true);
            for (int i = 0; i < sprites.Length;i++)
            {
                FadeSprite newSprite = new FadeSprite();
                newSprite.Sprite = sprites[i];
                newSprite.TargetAlpha = (alphaTarget == AlphaTarget.TakeCurrentAlpha)? sprites[i].color.a : 1f;
                _popupSprites.Add(newSprite);
            }
        }

        public void AlterFadeComponentTargetAlpha(UnityEngine.Object fadeObject, float targetAlpha)
        {
            if (fadeObject is TMPro.TextMeshPro)
            {
                for (int i = 0; i < _popupTexts.Count; i++)
                {
                    // Only the first entry for that object is changed, and objects not in the
                    // lists are ignored.
                    if (_popupTexts[i].Text == fadeObject)
                    {
                        _popupTexts[i].TargetAlpha = targetAlpha;
                        break;
                    }
                }
            }
            else if(fadeObject is tk2dSprite)
            {
                for (int i = 0; i < _popupSprites.Count; i++)
                {
                    if (_popupSprites[i].Sprite == fadeObject)
                    {
                        _popupSprites[i].TargetAlpha = targetAlpha;
                        break;
                    }
                }
            }
        }

        public void AddFadeComponent(UnityEngine.Object fadeObject, float targetAlpha)
        {
            // Objects that are neither TextMeshPro nor tk2dSprite are ignored.
            if (fadeObject is TMPro.TextMeshPro)
            {
                FadeText fadeText = new FadeText();
                fadeText.Text = (TMPro.TextMeshPro)fadeObject;
                fadeText.TargetAlpha = targetAlpha;
                _popupTexts.Add(fadeText);
            }
            else if(fadeObject is tk2dSprite)
            {
                FadeSprite fadeSprite = new FadeSprite();
                fadeSprite.Sprite = (tk2dSprite)fadeObject;
                fadeSprite.TargetAlpha = targetAlpha;
                _popupSprites.Add(fadeSprite);
            }
        }

        public void ClearFadeComponents()
        {
            _popupTexts.Clear();
            _popupSprites.Clear();
        }

        private IEnumerator FadeInPopup()
        {
            // The backdrop fades in to _abstractBGTargetAlpha, which subclasses can set before
            // fading.
            _abstractBackground.FadeInAbstractBackground(_kShortFadeTime, null, _abstractBGTargetAlpha);
            FadePopup(0f, 1f, _kShortFadeTime, _onFadeComplete);

            float startingFadeTime = Time.time;

            // The coroutine waits out the fade and then one more frame; the callback comes from
            // the tween, not from this coroutine ending.
            while (Time.time < startingFadeTime + _kShortFadeTime) { yield return null; }

            yield return null;
        }

        private IEnumerator FadeOutPopup()
        {
            // The backdrop fades over 0.2 seconds but the elements over 0.15, so the callback can
            // run before the backdrop finishes.
            _abstractBackground.FadeOutAbstractBackground(_kLongFadeTime, null, 1f);
            FadePopup(1f, 0f, _kShortFadeTime, _onFadeComplete);

            float startingFadeTime = Time.time;

            while (Time.time < startingFadeTime + _kShortFadeTime) { yield return null; }

            yield return null;
        }

        private void FadePopup(float startingAlpha, float targetAlpha, float fadeTime, Action OnComplete = null)
        {
            LeanTween.value(gameObject, startingAlpha, targetAlpha, fadeTime).setOnUpdate((float value) => {
                for (int i = 0, max = _popupTexts.Count; i < max; i++)
                {
                    // Clamping caps each element at its own target. For example, a target of 0.5
                    // reaches 0.5 at value 0.5 and holds there, and on fade out it stays at 0.5
                    // until the value drops below it.
                    _popupTexts[i].Text.color = new Color(_popupTexts[i].Text.color.r, _popupTexts[i].Text.color.g, _popupTexts[i].Text.color.b, Mathf.Clamp(value, 0f, _popupTexts[i].TargetAlpha));
                }

                for (int i = 0, max = _popupSprites.Count; i < max; i++)
                {
                    _popupSprites[i].Sprite.color = new Color(_popupSprites[i].Sprite.color.r, _popupSprites[i].Sprite.color.g, _popupSprites[i].Sprite.color.b, Mathf.Clamp(value, 0f, _popupSprites[i].TargetAlpha));
                }
            }).setOnComplete(() => {
                if (OnComplete != null)
                {
                    OnComplete();
                }
            });
        }

        /// <summary>
        /// Every listed element is hidden at once with its colour unchanged, and the backdrop is
        /// left untouched.
        /// </summary>
        public void SetAlphaToZero()
        {
            for (int i = 0, max = _popupTexts.Count; i < max; i++)
            {
                _popupTexts[i].Text.color = new Color(_popupTexts[i].Text.color.r, _popupTexts[i].Text.color.g, _popupTexts[i].Text.color.b, 0f);
            }

            for (int i = 0, max = _popupSprites.Count; i < max; i++)
            {
                _popupSprites[i].Sprite.color = new Color(_popupSprites[i].Sprite.color.r, _popupSprites[i].Sprite.color.g, _popupSprites[i].Sprite.color.b, 0f);
            }
        }


        /* Interface */
        private void StartFade(bool fadeIn, Action onFadeComplete)
        {
            _onFadeComplete = onFadeComplete;
            // The coroutine is started by name, so the two coroutine methods must keep these exact
            // names. The callback is kept in a field, and a newer call replaces it.
            StartCoroutine((fadeIn)? "FadeInPopup" : "FadeOutPopup");
        }

        public void StartFadeIn(Action onFadeComplete = null)
        {
            StartFade(true, onFadeComplete);
        }

        public void StartFadeOut(Action onFadeComplete = null)
        {
            StartFade(false, onFadeComplete);
        }
    }
}
