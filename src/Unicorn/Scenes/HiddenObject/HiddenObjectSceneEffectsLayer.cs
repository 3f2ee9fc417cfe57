/*
 * Plays the visual effects for a found item and for a used hint, each by spawning a prefab at the
 * layer's own z and chaining LeanTween tweens through their onComplete callbacks. A found item is
 * replaced by an effect sprite that grows, then shrinks while flying along a curved path to the
 * items-left counter. The hint effect travels the same kind of curve from the hint button to the
 * chosen item. In both flows the caller's vfxOver callback fires once the flight ends, and the
 * effect object is destroyed 1.3 s later.
 */
using System;
using Rennelor.Tools.Extensions;
using Newtonsoft.Json;
using UnityEngine;

namespace Unicorn.Scenes.HiddenObject
{
	/// <summary>
	/// IMPORTANT: Contains all the relevant hidden object specific visual effects logic.
	/// 
	/// Items found VFX: Handles spawning and controlling the VFX that appears when an item is found by the player:
	/// - Handles transforming the found item sprite into a VFX sprite
	/// - Handles animations, particle emission, and destruction of all the relevant VFX pieces.
	/// 
	/// </summary>
	public class HiddenObjectSceneEffectsLayer : MonoBehaviour
	{
		#pragma warning disable 0649
		[SerializeField] private Transform ItemsLeftTransform;
		[SerializeField] private Transform ScoreTransform;
		[SerializeField] private GameObject ItemVFXPrefab;
		[SerializeField] private GameObject HintVFXPrefab;
		[SerializeField]  GameObject SpotTheDifferenceVFXPrefab;
		[SerializeField] GameObject ClueClickAnimationPrefab;
		#pragma warning restore 0649

		public void GenerateItemVFX(HiddenObjectItem hiddenObjectItem, Vector3 apparentItemPosition, tk2dSpriteCollectionData spriteCollection, Action vfxOver, HiddenObjectScene.GameMode gameMode)
		{
			// In Spot the Difference the item stays in place: the marker prefab is spawned on it
			// and the item pulses to 1.4x scale and back twice, and vfxOver is not invoked here.
			if(gameMode == HiddenObjectScene.GameMode.SpotTheDifference)
			{
				Instantiate(SpotTheDifferenceVFXPrefab, new Vector3(apparentItemPosition.x, apparentItemPosition.y,transform.position.z), Quaternion.identity);
				LeanTween.scale(hiddenObjectItem.gameObject, 1.4f*Vector3.one, 0.12f)
					.setLoopPingPong().setLoopCount(2);
			}
			else
			{
				GameObject itemVFX = (GameObject) Instantiate(ItemVFXPrefab, 
					new Vector3(apparentItemPosition.x, apparentItemPosition.y,transform.position.z), Quaternion.identity);

				ItemFoundVFX itemFoundVFX = itemVFX.GetComponent<ItemFoundVFX>();

				// Items with a Clue switch off the effect's burst holder and get the click
				// animation at the effect's position.
				if(hiddenObjectItem.GetHiddenObject().Clue != null)
				{
					itemFoundVFX.SetBurstHolder(false);
					GameObject clueClickAnimation = GameObject.Instantiate(ClueClickAnimationPrefab) as GameObject;
					clueClickAnimation.transform.position = itemVFX.transform.position;
				}
		
				string spriteSpriteName = hiddenObjectItem.GetHiddenObject().SpriteId;

				// The "culled_" prefix is stripped ignoring case and "UNCULLED_" is prepended, so
				// both "culled_lamp" and "lamp" look up "UNCULLED_lamp". The found name is used
				// only if the collection has that sprite (id other than -1); otherwise the item's
				// own sprite id stays.
				var cString = spriteSpriteName;
				if(cString.StartsWith("culled_", StringComparison.InvariantCultureIgnoreCase))
				{
					cString = cString.Remove(0, "culled_".Length);
				}
				var mirrorSpriteName = "UNCULLED_" + cString;
				if (spriteCollection.GetSpriteIdByName(mirrorSpriteName) != -1)
				{
					spriteSpriteName = mirrorSpriteName;
				}
					
				itemFoundVFX.SetSprite(spriteCollection, spriteSpriteName, gameMode == HiddenObjectScene.GameMode.Mirror);
				// The effect sprite now stands in for the item, so the original item object is
				// removed before the animation starts.
				Destroy(hiddenObjectItem.gameObject);
		
				// Target takes x and y from the counter but keeps the effect's own z, so the
				// flight does not change depth.
				Vector3 targetPosition = new Vector3(ItemsLeftTransform.position.x, ItemsLeftTransform.position.y, itemVFX.transform.position.z);
				// Pop up to 1.3x with an overshooting ease; only after that finishes do the
				// particles start, the shrink to 0.3x begin and the curved flight start.
				LeanTween.scale(itemVFX, 1.3f*Vector3.one, 0.2f).setOvershoot(3f).setEase(LeanTweenType.easeOutBack).onComplete+= 
					() => {
						itemFoundVFX.ActivateParticles();
						LeanTween.scale(itemVFX, 0.3f*Vector3.one, 0.5f).setDelay(0.2f);

						LTBezierPath path = CalculateSparkleBezierPath(itemVFX.transform.position, targetPosition);
						LeanTween.move(itemVFX, path, 0.6f).setEase(LeanTweenType.easeInQuad).setDelay(0.1f).onComplete+= 
							() => {							
								itemFoundVFX.StopParticles();
								itemFoundVFX.HideSprite();
								vfxOver();	 
								// The value tween from 0 to 1 is used only as a 1.3 s timer before
								// the effect object is destroyed.
								LeanTween.value(itemVFX, 0f, 1f, 1.3f).onComplete += () => Destroy(itemVFX);					
							};
					};
			}
		}

		public void GenerateHintVFX(Vector3 hintButtonPosition, HiddenObjectItem chosenHiddenObject, Vector3 itemPosition, float hintFXDuration, Action vfxOver)
		{
			GameObject hintVFX = (GameObject) Instantiate(HintVFXPrefab, 
				new Vector3(hintButtonPosition.x, hintButtonPosition.y,transform.position.z), Quaternion.identity);			

			hintVFX.layer = LayerMask.NameToLayer("Game");
			ItemFoundVFX hintUseditemVFX = hintVFX.GetComponent<ItemFoundVFX>();
			// A quarter of the duration goes to the pop-up and the rest to the flight, so a
			// duration of 2 gives 0.5 s scaling and 1.5 s moving, plus the 0.1 s move delay.
			float scaleDuration = hintFXDuration * .25f;
			LeanTween.scale(hintVFX, 1.3f*Vector3.one, scaleDuration).setOvershoot(3f).setEase(LeanTweenType.easeOutBack).onComplete+= 
				() => {
					hintUseditemVFX.ActivateParticles();
					LeanTween.scale(hintVFX, 0.3f*Vector3.one, 0.5f).setDelay(0.2f);

					LTBezierPath path = CalculateSparkleBezierPath(hintVFX.transform.position, itemPosition);
					LeanTween.move(hintVFX, path, hintFXDuration- scaleDuration).setEase(LeanTweenType.easeInQuad).setDelay(0.1f).onComplete+= 
					() => {							
						hintUseditemVFX.StopParticles();
						vfxOver();						
						LeanTween.value(hintVFX, 0f, 1f, 1.3f).onComplete += () => Destroy(hintVFX);					
					};
				};	
		}

		private LTBezierPath CalculateSparkleBezierPath(Vector3 startPosition, Vector3 endPosition)
		{
			// Setup a bezier curve from the start position to the end position
			float singleCurveAngle;
			// The sign of the turn depends on travel direction. For a horizontal move either way
			// the control points land above the line, so the arc bulges upward.
			if (endPosition.x < startPosition.x)
			{
				singleCurveAngle = 90f;
			}
			else
			{
				singleCurveAngle = -90f;
			}

			// Control offset is half the straight distance, kept between 1 and 7. Start (0,0) to
			// end (4,0) gives 2, direction (-1,0) turned by -90 degrees gives (0,1), so the
			// control points are (0,2) and (4,2).
			float controlPointDistance = Mathf.Clamp(.5f * Vector3.Distance(startPosition, endPosition), 1, 7);
			Vector3 difference = Vector3.Normalize(startPosition - endPosition);
			Vector3 controlPosition1 = startPosition + controlPointDistance * (Quaternion.AngleAxis(singleCurveAngle, Vector3.forward) * difference);
			Vector3 controlPosition2 = endPosition + controlPointDistance * (Quaternion.AngleAxis(singleCurveAngle, Vector3.forward) * difference);

			// LeanTween reads each four points as start, end control, start control, end, so the
			// control point next to endPosition comes second.
			return new LTBezierPath(new Vector3[]{startPosition, controlPosition2, controlPosition1, endPosition});
		}
	}
}
