/*
 * Drives one ingredient slot in the potion-brewing popup. Init shows the ingredient sprite and
 * count, and UpdateUi greys the slot out and stops its particles when the ingredient is unknown or
 * used up. AnimateToPotion spends one unit at once, then flies a hidden copy of the sprite along a
 * curve to the target while fading it in, and hides the copy before calling back. The copy uses a
 * single overlay-shader material shared by every instance, and Update keeps reapplying it. The
 * ghost methods override the greyed look for a while.
 */
using System;
using Rennelor;
using UnityEngine;

namespace Unicorn.Scenes.CaseHub
{
    /// <summary>
    /// Shows the ingredient in the player's inventory, the potions they know how to brew, and the animations to draw them into the cauldron
    /// </summary>
    class PotionBrewingIngredientUi : MonoBehaviour
    {
        [SerializeField]
        private tk2dBaseSprite IngredientSprite;
        [SerializeField]
        private PotionBrewingQuantity QuantityIndicator;
        [SerializeField]
        private Shader BlendVertexColorOverlayShader;

        private PotionBrewingPopupUi.IngredientInfo _ingredientInfo;
        private bool _known;
        /// <summary>
        /// Copy of IngredientSprite used only for the flight animation; it is created on the first
        /// Init and reused afterwards.
        /// </summary>
        private tk2dBaseSprite _animationSprite;
        private Renderer _animationSpriteRenderer;
        private ParticleSystem[] _activeParticles;

        /// <summary>
        /// Static, so it is built once from the first initialised sprite's material and shared by
        /// every ingredient slot.
        /// </summary>
        private static Material _sAnimationSpriteMaterial;
        public int Quantity
        {
            get { return _ingredientInfo.Count; }
        }

        public void Init(PotionBrewingPopupUi.IngredientInfo ingredientInfo, bool known, tk2dSpriteCollectionData sprites)
        {
            if (_animationSprite == null)
            {
                // The copy stays hidden until an animation needs it; each animation sets its
                // position first.
                _animationSprite = Instantiate(IngredientSprite);
                _animationSprite.name = "AnimationIngredient";
                _animationSprite.gameObject.transform.SetParent(IngredientSprite.transform.parent, false);
                _animationSpriteRenderer = _animationSprite.GetComponent<Renderer>();
                _animationSprite.gameObject.SetActive(false);
            }

            _ingredientInfo = ingredientInfo;
            _known = known;

            IngredientSprite.SetSprite(sprites, ingredientInfo.Ingredient.SpriteID);
            _animationSprite.SetSprite(sprites, ingredientInfo.Ingredient.SpriteID);

            if (_sAnimationSpriteMaterial == null)
            {
                var spriteDefinition = _animationSprite.GetCurrentSpriteDef();
                _sAnimationSpriteMaterial = Instantiate(spriteDefinition.material);
                _sAnimationSpriteMaterial.shader = BlendVertexColorOverlayShader;
            }

            // Includes particle systems on inactive children, so they can be started later.
            _activeParticles = GetComponentsInChildren<ParticleSystem>(true);

            QuantityIndicator.SetQuantity(_ingredientInfo.Count, true);

            UpdateUi();
        }

        private void Update()
        {
            // Puts the shared overlay material back whenever the renderer's material differs from
            // it.
            if (_animationSpriteRenderer.sharedMaterial != _sAnimationSpriteMaterial)
            {
                _animationSpriteRenderer.material = _sAnimationSpriteMaterial;
            }
        }

        private void UpdateUi()
        {
            bool greyedOut = false;

            // The count stays visible for a known ingredient even at zero; for an unknown one it
            // shows only when the player holds some.
            QuantityIndicator.gameObject.SetActive(_known || _ingredientInfo.Count > 0);
            QuantityIndicator.SetQuantity(_ingredientInfo.Count, true);

            greyedOut = _ingredientInfo.Count < 1 || !_known;

            // Greyed out means red removed and half alpha. A known ingredient with count 0 becomes
            // (0, 1, 1, 0.5) and its particles stop.
            float a = greyedOut ? 0.5f : 1f;
            float rg = greyedOut ? 0f : 1f;

            for (int i = 0; i < _activeParticles.Length; i++)
            {
                if (greyedOut)
                {
                    _activeParticles[i].Stop();
                }
                else
                {
                    _activeParticles[i].Play();
                }
            }           

            IngredientSprite.color = new Color(rg, 1.0f, 1.0f, a);
        }

        /// <summary>
        /// Animate the ingredient to the given position, call onComplete when done
        /// </summary>
        public void AnimateToPotion(Vector3 toPosition, Action onComplete)
        {
            // go ahead and spend this item!
            Spend();

            // Spend has already lowered the count and refreshed the slot, so the slot may grey out
            // while the copy is still flying. The copy starts on the original sprite and is fully
            // transparent.
            _animationSprite.transform.position = IngredientSprite.transform.position;
            _animationSprite.color = GetWhiteOutColor(0);
            _animationSprite.gameObject.SetActive(true);

            Vector3 startPosition = _animationSprite.transform.position;

            toPosition.z = startPosition.z; // negate the z so that it will animate in the correct direction
            Vector3 direction = (toPosition - startPosition).normalized;
            float distance = Vector3.Distance(startPosition, toPosition);

            // Get a point midway toward Potion that is perpendicular to the direction of animation
            Vector3 pointMidway = Vector3.Cross(direction, Vector3.back)*(distance*0.25f);

            // Crossing the direction with Vector3.back gives the perpendicular in the XY plane.
            // For a flight from (0,0) to (4,0) the offset is (0,1), a quarter of the distance, so
            // the path bows upward.
            Vector3 p2, p3;

            p2 = startPosition + pointMidway;
            p3 = toPosition + pointMidway;

            // LeanTween takes bezier points as start, end control, start control, end, which is
            // why p3 comes before p2.
            var path = new LTBezierPath(new[] {startPosition, p3, p2, toPosition});


            // Over half a second with cubic ease in and out, the copy follows the curve while its
            // alpha rises from 0 to 1.
            LeanTween.value(gameObject, 0, 1, 0.5f).setOnUpdate(value =>
            {
                _animationSprite.transform.position = path.point(value);
                _animationSprite.color = GetWhiteOutColor(value);
            })
                .setOnComplete(() =>
                {
                    _animationSprite.gameObject.SetActive(false);
                    if (onComplete != null)
                    {
                        onComplete();
                    }
                })
                .setEase(LeanTweenType.easeInOutCubic);
        }

        private Color GetWhiteOutColor(float ratio)
        {
            return new Color(1, 1, 1, Mathf.Clamp01(ratio));
        }

        /// <summary>
        /// Spend this item, marking it as used
        /// </summary>
        private void Spend()
        {
            --_ingredientInfo.Count;
            UpdateUi();
        }

        //temp replacement for animation
        public void GhostIngredientAppearance()
        {

            // Uses the same greyed colour as UpdateUi, whatever the count or known state.
            IngredientSprite.color = new Color(0, 1.0f, 1.0f, 0.5f);
            for (int i = 0; i < _activeParticles.Length; i++)
            {
                _activeParticles[i].Stop();
            }           
        }

        public void UnGhostIngredientAppearance()
        {
            // Full colour and particles come back only when the slot would not be greyed anyway;
            // otherwise the ghosted look stays.
            if (_known && _ingredientInfo.Count > 0)
            {
                IngredientSprite.color = new Color(1, 1.0f, 1.0f, 1f);
                for (int i = 0; i < _activeParticles.Length; i++)
                {
                    _activeParticles[i].Play();
                }                
            }
        }

        public void RefreshAppearance(bool known)
        {
            // UpdateUi then recomputes the quantity indicator's visibility, the colour and the
            // particles for the new known state.
            _known = known;
            
            QuantityIndicator.SetQuantity(_ingredientInfo.Count, true);

            UpdateUi();
        }
    }
}
