/*
 * Fades a clue's image and background together between a dimmed and a full alpha. Each fade starts
 * from whatever alpha was last applied, so a fade can begin partway through another.
 */
using UnityEngine;
using Rennelor.Tools.Extensions;

namespace Unicorn.Scenes.CaseHub
{
    internal class ClueElementAnimation : MonoBehaviour
    {
        [SerializeField]
        private tk2dSprite displayImage;
        [SerializeField]
        private tk2dBaseSprite clueBackground;

        private float _currentAlpha = 0;
        private float _minAlpha = 0.3f;
        private float _maxAlpha = 1f;

        public void Awake()
        {
            SetAlpha(1f);
        }

        private void SetAlpha(float alpha)
        {
            _currentAlpha = alpha;
            displayImage.color = displayImage.color.WithA(_currentAlpha);
            clueBackground.color = clueBackground.color.WithA(_currentAlpha);
        }

        public void FadeIn()
        {
            FadeToAlpha(_maxAlpha);
        }

        public void FadeOut()
        {
            FadeToAlpha(_minAlpha);
        }

        /// <summary>
        /// Tweens over 0.3 seconds. Each tween step writes its value through SetAlpha, which keeps
        /// _currentAlpha up to date for the next fade.
        /// </summary>
        private void FadeToAlpha(float alpha)
        {
            LeanTween.value(gameObject, _currentAlpha, alpha, 0.3f)
                .setOnUpdate((float value) => 
                    {
                        SetAlpha(value);
                    });
        }
    }
}
