/*
 * Plays a panel's unlock animation. Init copies a thumbnail sprite onto a cutoff-shader material
 * masked by an alpha texture and picks a stamp sprite. Update counts Duration down and fires the
 * callback when it runs out. LateUpdate applies the stamp and text alpha fields every frame.
 */
using UnityEngine;
using System;
using TMPro;
using Unicorn.UI;

namespace Unicorn.Scenes.CaseHub
{
    internal class HiddenObjectScenePanelAnimation : MonoBehaviour
    {
        [SerializeField]
        private float Duration;
        [SerializeField]
        private tk2dSprite ThumbnailSprite;
        [SerializeField]
        private Shader CutoffShader;
        [SerializeField]
        private Texture AlphaTexture;
        [SerializeField]
        private tk2dSprite StampSprite;
        [SerializeField]
        private TextMeshPro TextUnlock;
        [SerializeField]
        private TextMeshPro TextCount;
        [SerializeField]
        private float _alphaStamp;
        [SerializeField]
        private float _alphaText;

        private Action _callback;

        public void Init(Action callback, tk2dBaseSprite spriteOld, tk2dBaseSprite spriteStamp, bool hasNewEvidence)
        {
            _callback = callback;

            Renderer thumbnailRenderer = ThumbnailSprite.GetComponent <Renderer>();

            ThumbnailSprite.Collection = spriteOld.Collection;
            ThumbnailSprite.SetSprite(spriteOld.spriteId);
            ThumbnailSprite.scale = spriteOld.scale;
            
            tk2dSpriteDefinition spriteDefinition = ThumbnailSprite.GetCurrentSpriteDef ();
            Vector4 thumbnailRegion = SpriteUtils.CalculateSpriteRegion (spriteDefinition);
           
            Material materialOriginal = thumbnailRenderer.sharedMaterial;
            // Cloning the shared material keeps the shader and mask changes off other renderers
            // that share the original.
            Material materialCloned = GameObject.Instantiate (materialOriginal);

            materialCloned.shader = CutoffShader;
            materialCloned.SetTexture("_AlphaMaskTex", AlphaTexture);        
            materialCloned.SetVector ("_SpriteRegion", thumbnailRegion);
            
            thumbnailRenderer.material = materialCloned;
            
            // Without new evidence the plain new stamp is shown, otherwise the new-evidence stamp;
            // both come from spriteStamp's collection.
            if (!hasNewEvidence)
            {
                StampSprite.SetSprite(spriteStamp.Collection, "SceneSelect_New_png");
                StampSprite.ForceBuild();
            }
            else
            {
                StampSprite.SetSprite(spriteStamp.Collection, "SceneSelect_NewEvidence_png");
                StampSprite.ForceBuild();
            }
        }

        private void Update()
        {
            // Once Duration is below zero Update stops, so the callback fires only once, on the
            // frame the countdown crosses zero. A Duration that starts negative never fires it.
            if (Duration < 0)
            {
                return;
            }

            StampSprite.Build();

            Duration -= Time.deltaTime;
            if (Duration < 0 && _callback != null)
            {
                _callback();
            }
        }

        private void LateUpdate()
        {
            // Runs after Update each frame, so the stamp and both texts take the current
            // _alphaStamp and _alphaText values, whatever their colours were set to. Either text
            // may be absent.
            StampSprite.color = new Color(StampSprite.color.r, StampSprite.color.g, StampSprite.color.b, _alphaStamp);

            if (TextUnlock != null)
            {
                TextUnlock.color = new Color(TextUnlock.color.r, TextUnlock.color.g, TextUnlock.color.b, _alphaText);
            }

            if (TextCount != null)
            {
                TextCount.color = new Color(TextCount.color.r, TextCount.color.g, TextCount.color.b, _alphaText);
            }
        }
    }
}
