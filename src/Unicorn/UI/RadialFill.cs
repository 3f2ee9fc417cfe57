/*
 * Makes a sprite fill like a clock hand sweeping through a circle. Awake gives the renderer its
 * own copy of the material, switches it to the radial fill shader and passes the sprite's region
 * of the texture. Setting FillRatio recomputes the sweep angle and origin and sends them to that
 * material, so it only works after Awake. Update puts the copy back if something else replaced the
 * renderer's material.
 */
using UnityEngine;

namespace Unicorn.UI
{
	class RadialFill : MonoBehaviour
	{
		[SerializeField]
		private Shader RadialFillShader;

		[SerializeField]
		private float FillOriginRadians;

		[SerializeField]
		private bool ReverseFill = false;

		private tk2dBaseSprite _sprite;
		private Material _spriteMaterial;
		private Renderer _spriteRenderer;

		private float _fillRatio; 
		public float FillRatio 
		{
			get
			{
				return _fillRatio;
			}
			set
			{
				_fillRatio = value;
				UpdateShaderParameters();
			}
		}

		private void UpdateShaderParameters()
		{
			// A ratio of 0.25 gives a sweep of π/2 radians, 1 gives a full circle.
			float fillTheta = _fillRatio * Mathf.PI * 2;
			// Reversing moves the start back by the sweep, so with origin 0 and ratio 0.25 the arc
			// runs from -π/2 to 0 and grows the other way.
			float fillRadialOrigin = !ReverseFill ? FillOriginRadians : FillOriginRadians - fillTheta;

			_spriteMaterial.SetFloat( "_FillTheta", fillTheta );
			_spriteMaterial.SetFloat( "_FillRadialOrigin", fillRadialOrigin );
		}

		void Update()
		{
			// Check that nothing else has changed the material.
			if( _spriteRenderer.sharedMaterial != _spriteMaterial )
			{
				_spriteRenderer.material = _spriteMaterial;
			}
		}
		
		void Awake()
		{
			_sprite = GetComponent<tk2dBaseSprite>();

			_spriteRenderer = GetComponent<Renderer>();
			tk2dSpriteDefinition def = _sprite.GetCurrentSpriteDef();
			Vector4 spriteRect = SpriteUtils.CalculateSpriteRegion( def );

			// Instantiate the material so we can use it.
			Material baseMaterial = _spriteRenderer.sharedMaterial;
			_spriteMaterial = Instantiate( baseMaterial );
			_spriteMaterial.shader = RadialFillShader;
			// The region is the sprite's lowest s and t and its size in texture coordinates, taken
			// from the definition's UVs.
			_spriteMaterial.SetVector( "_SpriteRegion", spriteRect );

			UpdateShaderParameters();
		}
	}
}
