using UnityEngine;
using TMPro;
using Rennelor.Tools.Extensions;
using Localisation;
using System.Text.RegularExpressions;

namespace Unicorn.UI
{
	/// <summary>
	/// Draws a recoloured copy of each caption just in front of the fill sprite and covers the
	/// unfilled part with a depth mask, so captions change colour where the fill passes behind
	/// them.
	/// </summary>
	class ProgressBarTextMask : MonoBehaviour
	{
		private const float kDepthEpsilon = 0.005f;

		[SerializeField]
		private bool InitializeOnAwake = true;

		[SerializeField]
		private TextMeshPro[] Texts;

		[SerializeField]
		private tk2dUIProgressBar ProgressBar;

		[SerializeField]
		private Material DepthMaskMaterial;

		[SerializeField]
		private bool ReassignTextMeshMaterials = true;

		[SerializeField]
		private Color AltTextColor;

		private TextMeshPro[] _altTexts;

		private TextMeshPro _nearText;
		private TextMeshPro _farText;

		private float _altTextPlaneZ;

		private tk2dUIMask _depthMask;
		private tk2dBaseSprite _fillSprite;

		private float _cachedFillValue;

		private bool _initialized = false;

		private Regex _regexNumbers;

		/// <summary>
		/// InitializeOnAwake chooses whether setup runs in Awake or on first enable; Init ignores
		/// repeat calls.
		/// </summary>
		void Awake()
		{
			if( InitializeOnAwake )
			{
				Init();
			}
		}

		void OnEnable()
		{
			if( !InitializeOnAwake )
			{
				Init();
			}
		}

		private void Init()
		{
			if( _initialized )
			{
				return;
			}

			// Matches a text that is a single digit, symbol or whitespace character; only such
			// texts skip the material reassignment.
			_regexNumbers = new Regex( @"^[\d\W\s]$" );

			// Set before the bar checks below, so a throw there still leaves the component marked
			// as set up.
			_initialized = true;

			// Were using a straight progress bar and mask.
			_fillSprite = ProgressBar.slicedSpriteBar;

			// Or we're using a clipped bar which uses a mask?
			if( _fillSprite == null )
			{
				_fillSprite = ProgressBar.clippedSpriteBar;

				if( _fillSprite == null )
				{
					throw new System.NotImplementedException( "Currently only sprite progress bars are supported!" );
				}
			}

			// Finds the texts with the smallest and largest z so the mask depth covers all of
			// them.
			float nearestZWithText = float.MaxValue;
			float farthestZWithText = float.MinValue;
			
			for( int i = 0; i < Texts.Length; ++i )
			{
				var text = Texts[i];
				var z = text.transform.position.z;
				
				if( z < nearestZWithText )
				{
					_nearText = text;
					nearestZWithText = z;
				}
				if( z > farthestZWithText )
				{
					_farText = text;
					farthestZWithText = z;
				}
			}

			// Create an intermediate plane directly infront of the fill sprite for the alt text.
			_altTextPlaneZ = _fillSprite.transform.position.z - kDepthEpsilon;

			_altTexts = new TextMeshPro[Texts.Length];
			for( int i = 0; i < Texts.Length; ++i )
			{
				var text = Texts[i];
				
				// The alt copy keeps the original's parent and local transform; only colour and z
				// differ.
				var altText = Instantiate( text );
				altText.transform.SetParent( text.transform.parent, false );
				
				altText.color = AltTextColor;

				// Ensure that this is infront of the fill sprite so that everything is masked from a consistent distance
				// and we can render the alt text normally.
				altText.transform.position = altText.transform.position.WithZ( _altTextPlaneZ );
				
				_altTexts[i] = altText;
			}
			
			// Create the depth mask:
			var depthMaskGameObject = new GameObject( "DepthMask" );
			depthMaskGameObject.transform.SetParent( transform );
			depthMaskGameObject.layer = LayerMask.NameToLayer( "UI" );
			
			_depthMask = depthMaskGameObject.AddComponent<tk2dUIMask>();
			_depthMask.createBoxCollider = false;
			
			var depthMaskRenderer = _depthMask.GetComponent<Renderer>();
			depthMaskRenderer.material = DepthMaskMaterial;

			// Initial masking build.
			BuildMask();
			_cachedFillValue = ProgressBar.Value;

			// The handler is only registered after setup, and removed in OnDestroy.
			TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Add( HandleTextChanged );
		}

		private void OnDestroy()
		{
			TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Remove( HandleTextChanged );
		}
		
		private void HandleTextChanged( UnityEngine.Object obj )
		{
			if( !_initialized )
			{
				// This can sometimes happen dues to components executing in the wrong order!
				return;
			}

			for( int i = 0; i < Texts.Length; ++i )
			{
				// Try to stops stack overflows.
				if( obj != null && obj == Texts[i] && _altTexts[i].text != Texts[i].text )
				{
					// Make sure to handle material changes for the font and fx for the new language.
					if( ReassignTextMeshMaterials && !_regexNumbers.IsMatch( Texts[i].text ) )
					{
						Localiser.ReassignMeshMaterial( Texts[i] );
						Localiser.ReassignMeshMaterial( _altTexts[i] );
					}
					
					if( _altTexts[i] != null )
					{
						_altTexts[i].text = Texts[i].text;
					}
				}
			}
		}

		private void Update()
		{
			// The mask is rebuilt only when the fill value changes.
			float value = ProgressBar.Value;
			
			if( value != _cachedFillValue )
			{
				BuildMask();
				_cachedFillValue = value;
			}
		}

		private void BuildMask()
		{
			// Get the width of the sprite (taking it's transform into account).
			Bounds bounds = _fillSprite.GetUntrimmedBounds();
			var baseSpriteLeft = _fillSprite.transform.TransformPoint( bounds.min );
			var baseSpriteRight = _fillSprite.transform.TransformPoint( bounds.max );
			var baseSize2D = new Vector2( baseSpriteRight.x - baseSpriteLeft.x, baseSpriteRight.y - baseSpriteLeft.y );
			
			// Work out the maximum distance from the near to the far text meshes.
			var farDepth = _farText.transform.position.z + kDepthEpsilon;
			var nearDepth = _nearText.transform.position.z - kDepthEpsilon;

			// The mask sits at the far text depth plus epsilon and is deep enough to reach the
			// nearest text.
			var centerDepth = farDepth;
			var worldDepth = farDepth - nearDepth;

			// Use the fill value to resize the mask by changing it's size.
			var value = ProgressBar.Value;
			// Covers the unfilled part, anchored at the right edge: a 4-unit bar at value 0.25
			// gives a 3-unit mask centred 1.5 units left of the right edge.
			var scaled2DSize = new Vector2( baseSize2D.x * ( 1 - value ), baseSize2D.y );
			
			var right = baseSpriteRight.x;
			var center = new Vector3( 
				right - scaled2DSize.x * 0.5f,
				baseSpriteLeft.y + baseSize2D.y * 0.5f,
				centerDepth );
			
			_depthMask.depth = worldDepth;
			_depthMask.size = scaled2DSize;
			_depthMask.transform.position = center;
			_depthMask.Build();
		}
	}
}
