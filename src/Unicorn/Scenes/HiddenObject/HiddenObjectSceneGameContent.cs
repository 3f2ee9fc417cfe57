/*
 * Builds the playfield. InitBackground instantiates the location under LocationRoot, hides or
 * repositions its effects child for the game mode, and puts the whole location on the "Game"
 * layer. SetBackgroundViewRect then clips the background sprite to a horizontally widened or
 * narrowed view. InitObjects creates one sprite object per hidden object, with a click collider,
 * item component, animator and two shared hint particle systems. In Mirror mode the objects are
 * flipped by turning their roots 180 degrees. Objects are recorded by sprite id for
 * GetHiddenObjectBySpriteId, so InitObjects must run before any lookup.
 */
using System;
using System.Collections.Generic;
using Rennelor.Tools.Extensions;
using Newtonsoft.Json;
using UnityEngine;

namespace Unicorn.Scenes.HiddenObject
{
	public class HiddenObjectSceneGameContent : MonoBehaviour
	{
		#pragma warning disable 0649
		[SerializeField] private Transform ObjectRoot;
		[SerializeField] private Transform LocationRoot;
		[SerializeField] private RuntimeAnimatorController HintAnimatorController;
		[SerializeField] private ParticleSystem HintGlowParticleSystem;
		[SerializeField] private ParticleSystem HintSparkleParticleSystem;
		#pragma warning restore 0649

		private LocationView _locationView;
		private GameObject _locationGameObject;
		private Dictionary<string, GameObject> _instantiatedHiddenObjects;

		public void InitBackground(UnityEngine.Object locationAsset, HiddenObjectScene.GameMode gameMode)
		{
			// INSTANTIATE AND ADD LOCATION
			_locationGameObject = Instantiate(locationAsset) as GameObject;
			_locationGameObject.transform.parent = LocationRoot;
			
			// GET VISUAL LAYER TRANSFORM
			Transform vfxTransform = null;
			// Only direct children are searched, and the first whose name starts or ends with
			// "VFX" (case-sensitive) is taken. When none matches, the mode-specific handling below
			// is skipped.
			for (int i=_locationGameObject.transform.childCount, j=0; j < i; j++)
			{
				string childName = _locationGameObject.transform.GetChild(j).name;
				if (childName.StartsWith("VFX", StringComparison.Ordinal) || childName.EndsWith("VFX", StringComparison.Ordinal))
				{
					vfxTransform = _locationGameObject.transform.GetChild(j);
					break;
				}
			}

			// OFFSET BACKGROUND FOR MIRROR AND SPOT THE DIFFERENCE
			Transform backgroundTransform = _locationGameObject.transform.Find("Background");
			if (gameMode == HiddenObjectScene.GameMode.SpotTheDifference && vfxTransform != null) 		// hide VFX for SpotTheDifference scene
			{
				vfxTransform.gameObject.SetActive(false);
			}
			
			// Mirror turns the root 180 degrees about y, which negates x and z. The effects child
			// is then placed 5 units along -z from the background so it still sits just in front
			// of it. The location's local position is reset only in the other modes.
			if (gameMode == HiddenObjectScene.GameMode.Mirror)
			{
				LocationRoot.position = new Vector3(0f,0f,60f);
				LocationRoot.rotation =  Quaternion.Euler(0f,180f,0f);			
				// Move vfx between background elements to appear right in-front of background
				if (vfxTransform != null && backgroundTransform != null)
				{
					vfxTransform.transform.position = backgroundTransform.position +  5 * Vector3.back;
				}
			}
			else
			{
				_locationGameObject.transform.localPosition = Vector3.zero;
			}
				
			// SET BACKGROUND TO RENDER IN SAME LAYER AS ITEMS
			_locationGameObject.SetLayerRecursively(LayerMask.NameToLayer("Game"));
		}
		
		/// <summary>
		/// Widens the view of the background imagery based on the screens aspect ratio.
		/// Assumes that ViewRect is centered horizontally.
		/// xScaleAdjustment will adjust xScale of viewRect by some amount. It will do so 
		/// by extending equally in both directions (effectively a split scale)
		/// </summary>
		public void SetBackgroundViewRect(Rect viewRect, float xScaleAdjustment)
		{
			// Get LocationView Component among Location Children (imprecise, temp solution)
			_locationView = GetComponentInChildren<LocationView>();
			
			tk2dClippedSprite locationBackground = _locationView.GetBackground();
			
			// Widening is split evenly between both sides. For a width of 100 at x 0 and an
			// adjustment of 1.2, the new width is 120, the delta is -20 and x becomes -10, so the
			// centre stays put.
			float newWidth = viewRect.width * xScaleAdjustment;
			float widthDelta = viewRect.width - newWidth;
			
			// offset the x, maintain width
			viewRect = new Rect(viewRect.x + (widthDelta * 0.5f), viewRect.y, newWidth, viewRect.height);
		
			locationBackground.ClipRect = viewRect;
		}
		
		public void InitObjects(tk2dSpriteCollectionData spriteCollectionData, List<HiddenObject> hiddenObjects, CMS.HiddenObjectSceneSettings hiddenObjectSceneSettings, HiddenObjectScene.GameMode gameMode, bool generateColliders = true)
		{
			// A new dictionary is made on each call, which drops lookups into any earlier set of
			// objects.
			_instantiatedHiddenObjects = new Dictionary<string, GameObject>();

			// One glow and one sparkle system are cloned here and handed to every item, so all
			// items share the same two instances.
			ParticleSystem hintGlowParticleSystem = Instantiate(HintGlowParticleSystem.gameObject).GetComponent<ParticleSystem>();
			hintGlowParticleSystem.transform.parent = this.transform;
			
			ParticleSystem hintSparkleParticleSystem = Instantiate(HintSparkleParticleSystem.gameObject).GetComponent<ParticleSystem>();
			hintSparkleParticleSystem.transform.parent = this.transform;
			
			float zPos = 0f;				// Increment Z-layer for each object to ensure no z-fighting
			float zIncrement = 0.1f;
			
			// In Mirror, z starts at count times 0.1 and falls, giving 0.3, 0.2 and 0.1 for three
			// objects. The 180 degree turn of ObjectRoot negates local z, so later objects end up
			// at larger world z in both modes.
			if (gameMode == HiddenObjectScene.GameMode.Mirror)
			{
				zPos = hiddenObjects.Count * zIncrement;
			}

			Shader blendShader = Shader.Find("tk2d/BlendVertexColor");

			foreach (var hiddenObject in hiddenObjects)
			{
				GameObject hiddenObjectSprite = new GameObject(hiddenObject.SpriteId);
				tk2dSprite itemSprite = hiddenObjectSprite.AddComponent<tk2dSprite>();
				itemSprite.SetSprite(spriteCollectionData, hiddenObject.SpriteId);
				// Reading .material gives each renderer its own material instance before the blend
				// shader is set.
				hiddenObjectSprite.GetComponent<MeshRenderer>().material.shader = blendShader;
				// Dictionary.Add throws on a repeated SpriteId, so sprite ids must be unique in
				// the list.
				_instantiatedHiddenObjects.Add(hiddenObject.SpriteId, hiddenObjectSprite);
				hiddenObjectSprite.AddComponent<tk2dUIItem>();
				if (generateColliders)
				{
					// The box is added after the sprite exists, so Unity sizes it to the sprite
					// mesh. It is then scaled and padded: a size of (2,1,0.2) with factor 1.5 and
					// extra size 0.5 becomes (3.5,2,0.8).
					BoxCollider boxCollider = hiddenObjectSprite.AddComponent<BoxCollider>();
					boxCollider.size *= hiddenObjectSceneSettings.ColliderScaleFactor;
					boxCollider.size += hiddenObjectSceneSettings.ColliderAdditionalSize * Vector3.one;
				}
				HiddenObjectItem hiddenObjectItem = hiddenObjectSprite.AddComponent<HiddenObjectItem>();
				hiddenObjectItem.SetHiddenObject(hiddenObject);

				hiddenObjectSprite.AddComponent<Animator>();
				hiddenObjectItem.SetHintAnimatorAndFX(HintAnimatorController, hintGlowParticleSystem, hintSparkleParticleSystem);
				
				hiddenObjectSprite.layer = LayerMask.NameToLayer("Game");
			
				hiddenObjectSprite.transform.parent = ObjectRoot;
				hiddenObjectSprite.transform.localPosition = new Vector3(hiddenObject.XPosition, hiddenObject.YPosition, zPos);
				
				if (gameMode == HiddenObjectScene.GameMode.Mirror)
				{
					zPos -= zIncrement;
				}
				else
				{
					zPos += zIncrement;
				}
			}
			
			// Mirror flips the whole item layer like the background and pushes it 20 units
			// forward.
			if (gameMode == HiddenObjectScene.GameMode.Mirror)
			{
				ObjectRoot.rotation = Quaternion.Euler(0f,180f, 0f);
				ObjectRoot.localPosition = 20f * Vector3.forward;
			}			
		}

		public GameObject GetHiddenObjectBySpriteId(string spriteId)
		{
			// Returns null for an unknown id; the dictionary exists only after InitObjects.
			if (_instantiatedHiddenObjects.ContainsKey(spriteId))
			{
				return _instantiatedHiddenObjects[spriteId];
			}

			return null;
		}
	}
}
