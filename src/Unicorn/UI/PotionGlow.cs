/*
 * Adds two glow overlays, active and inactive, on top of a potion sprite and fades them in or out.
 * Init copies the potion sprite once per glow, points each copy at a separate effects sprite and
 * material, and starts both fully transparent. SetState then starts a coroutine that moves each
 * overlay's alpha toward 0 or 1 at one unit per second. Init must run before SetState or
 * SetGlowAlpha, since both use the copies it creates.
 */
using UnityEngine;
using System.Collections;
using CMS;
using Rennelor.Tools.Extensions;
using System;

namespace Unicorn.UI
{
	class PotionGlow : MonoBehaviour
	{
		/// <summary>
		/// Since the effect sprites are z distance ordered, they will interfere with eachother.
		/// We add a b it of depth on construction to ensure they indipendently render on top.
		/// </summary>
		private const float kDepthOffset = 0.1f;

		private enum Effect
		{
			Active,
			Inactive,
		}

		/// <summary>
		/// Two here; each loop and array below is indexed by an Effect ordinal, so index 0 is
		/// Active and 1 is Inactive.
		/// </summary>
		private static readonly int kEffectCount = Enum.GetNames( typeof( Effect ) ).Length;
		
		public enum State
		{
			None, 
			Active,
			Inactive,
		}

		[SerializeField]
		private tk2dBaseSprite PotionSprite;

		[SerializeField]
		private Color ActiveGlowColor = new Color( 0.71f, 0.71f, 0.71f );

		[SerializeField]
		private Color InactiveGlowColor = Color.black;

		[SerializeField]
		private Shader ActiveShader;

		[SerializeField]
		private Shader InactiveShader;

		private tk2dBaseSprite[] _effectSprites;
		private Renderer[] _effectSpriteRenderers;

		private Coroutine _animationCoroutine;

		private static Material[] _sEffectMaterials;
		
		public void Init( Potion potion, tk2dSpriteCollectionData potionFXSprites )
		{
			// The materials are static, so only the first Init in the process builds them; shaders
			// and colours set on later instances are never read.
			if( _sEffectMaterials == null )
			{
				_sEffectMaterials = new Material[kEffectCount];
				for( int i = 0; i < kEffectCount; ++i )
				{
					tk2dSpriteDefinition potionSpriteDef = PotionSprite.GetCurrentSpriteDef();
					
					// Copies the potion's material, so setting the shader and glow colour does not
					// change the material the potion sprite itself draws with.
					_sEffectMaterials[i] = Instantiate( potionSpriteDef.material );
					
					switch( i )
					{
						case (int)Effect.Active:
						{
							_sEffectMaterials[i].shader = ActiveShader;
							_sEffectMaterials[i].SetColor( "_GlowColor", ActiveGlowColor );
							
							break;
						}
						case (int)Effect.Inactive:
						{
							_sEffectMaterials[i].shader = InactiveShader;
							_sEffectMaterials[i].SetColor( "_GlowColor", InactiveGlowColor );
							
							break;
						}
						default:
						{
							throw new Exception( "Unhandled effect + '" + i + "'!" );
						}
					}
				}
			}
			
			// A repeated Init on the same object keeps its existing overlays and only resets their
			// alpha below.
			if( _effectSprites == null )
			{
				_effectSprites = new tk2dBaseSprite[kEffectCount];
				_effectSpriteRenderers = new Renderer[kEffectCount];
				
				for( int i = 0; i < kEffectCount; ++i )
				{
					// Both overlays show the same effects sprite; they differ only in material.
					string effectSpriteName = potion.SpriteID + "_effects";
					
					_effectSprites[i] = Instantiate( PotionSprite );
					_effectSprites[i].name = Enum.GetNames( typeof( Effect ) )[i];
					// Passing false keeps the copied local position, so each overlay sits where
					// the potion does before being pushed toward the camera.
					_effectSprites[i].transform.SetParent( PotionSprite.transform.parent, false );

					// Ensure we don't intersect on depth.
					_effectSprites[i].transform.position += Vector3.back * kDepthOffset;

					_effectSprites[i].SetSprite( potionFXSprites, effectSpriteName );
					_effectSpriteRenderers[i] = _effectSprites[i].GetComponent<Renderer>();
					_effectSpriteRenderers[i].sharedMaterial = _sEffectMaterials[i];
				}
			}
			
			for( int i = 0; i < kEffectCount; ++i )
			{
				// Overlays start hidden until SetState or SetGlowAlpha is called.
				_effectSprites[i].color = _effectSprites[i].color.WithA( 0 );
			}
		}

		public void SetState( State state )
		{
			// A fade left running would keep writing alpha alongside the new one, so it is stopped
			// first.
			if( _animationCoroutine != null )
			{
				StopCoroutine( _animationCoroutine );
			}
			
			_animationCoroutine = StartCoroutine( AnimationCoroutine( state ) );
		}

		private struct EffectInfo
		{
			public EffectInfo( tk2dBaseSprite sprite, float target ) 
			{
				// Only the direction is stored: +1, -1 or 0 for an alpha already at its target.
				float current = sprite.color.a;
				
				if( current < target )
				{
					// Increment to adjust.
					_speed = 1;
				}
				else if( current > target )
				{
					// Decrement to adjust.
					_speed = -1;
				}
				else
				{
					_speed = 0;
				}
				
				_target = target;
			}
			
			public float _target;
			public float _speed;
		}

		private IEnumerator AnimationCoroutine( State state )
		{
			EffectInfo[] effectInfos = new EffectInfo[kEffectCount];
			
			switch( state )
			{
				case State.None:
				{
					// Active
					effectInfos[0] = new EffectInfo( _effectSprites[0], 0 );
					
					// Inactive
					effectInfos[1] = new EffectInfo( _effectSprites[1], 0 );
					
					break;
				}
				case State.Active:
				{
					// Active
					effectInfos[0] = new EffectInfo( _effectSprites[0], 1 );
					
					// Inactive
					effectInfos[1] = new EffectInfo( _effectSprites[1], 0 );
					
					break;
				}
				case State.Inactive:
				{
					// Active
					effectInfos[0] = new EffectInfo( _effectSprites[0], 0 );
					
					// Inactive
					effectInfos[1] = new EffectInfo( _effectSprites[1], 1 );
					
					break;
				}
				default:
				{
					throw new Exception( "Unhandled state + '" + state + "'!" );
				}
			}

			bool isFinished = false;
			while( !isFinished )
			{
				isFinished = true;
			
				for( int i = 0; i < kEffectCount; ++i )
				{
					float current = _effectSprites[i].color.a;
	
					// Alpha changes by one unit per second: with 0.02 s frames a fade from 0 to 1
					// takes about 50 frames.
					current = current + ( effectInfos[i]._speed * Time.deltaTime );
					
					// Are we increasing or decreasing?
					if( effectInfos[i]._speed < 0 )
					{
						// An overshoot snaps to the target, so a step from 0.99 to 1.01 ends at
						// exactly 1 and this overlay counts as finished.
						if( current <= effectInfos[i]._target )
						{
							current = effectInfos[i]._target;
						}
						else
						{
							isFinished = false;
						}
					}
					else if( effectInfos[i]._speed > 0 )
					{
						if( current >= effectInfos[i]._target )
						{
							current = effectInfos[i]._target;
						}
						else
						{
							isFinished = false;
						}
					}
					else
					{
						current = effectInfos[i]._target;
					}
					
					var newAlpha = current;
					
					newAlpha = Mathf.Clamp01( newAlpha );

					_effectSprites[i].color = _effectSprites[i].color.WithA( newAlpha );
				}

				// The loop ends once both overlays reach their targets; otherwise it waits one
				// frame.
				if( !isFinished )
				{
					yield return null;
					continue;
				}
			}
		}
		
		/// <summary>
		/// Sets alpha directly without stopping a running fade, which writes alpha again on its
		/// next frame.
		/// </summary>
		public void SetGlowAlpha( float newAlpha )
		{
			for( int i = 0; i < _effectSprites.Length; ++i)
			{
				_effectSprites[i].color = _effectSprites[i].color.WithA( newAlpha );
			}
		}
	}
}
