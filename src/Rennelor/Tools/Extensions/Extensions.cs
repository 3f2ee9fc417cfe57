using System;
using System.Collections.Generic;
using Localisation;
using TMPro;
using UnityEngine;

namespace Rennelor.Tools.Extensions
{
	/// <summary>
	/// Small helpers on engine values, transforms, collections and sprites. The With* methods
	/// return a copy with one component replaced; the Set* methods change the transform in place.
	/// The TextMeshPro helpers hand over to Localiser.
	/// </summary>
	public static class Extensions
	{
		public enum SpriteFitType
		{
			// Scaled evenly until the sprite just fits inside the target bounds.
			Fit
		}

		public static Vector2 WithX(this Vector2 v, float x) { v.x = x; return v; }
		public static Vector2 WithY(this Vector2 v, float y) { v.y = y; return v; }

		public static Vector3 WithX(this Vector3 v, float x) { v.x = x; return v; }
		public static Vector3 WithY(this Vector3 v, float y) { v.y = y; return v; }
		public static Vector3 WithZ(this Vector3 v, float z) { v.z = z; return v; }

		public static Color WithA(this Color c, float a) { c.a = a; return c; }

		public static void SetPositionZ(this Transform t, float z)
		{
			t.position = t.position.WithZ(z);
		}

		public static void SetLocalPositionZ(this Transform t, float z)
		{
			t.localPosition = t.localPosition.WithZ(z);
		}

		public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
		{
			return collection == null || collection.Count == 0;
		}

		public static void SetLayerRecursively(this GameObject go, int layer)
		{
			go.layer = layer;
			foreach (Transform child in go.transform)
			{
				child.gameObject.SetLayerRecursively(layer);
			}
		}

		/// <summary>
		/// A value in [-range, range).
		/// </summary>
		public static double NextDoubleInNegativeToPositiveRange(this System.Random random, double range)
		{
			return (random.NextDouble() * 2.0 - 1.0) * range;
		}

		/// <summary>
		/// Sets the sprite and scales it evenly to fit the given bounds, or by default the bounds the
		/// sprite covered before the change.
		/// </summary>
		public static void SetSpriteAndScaleToFit(this tk2dBaseSprite sprite, tk2dSpriteCollectionData collection, string spriteName, SpriteFitType fitType, Bounds? targetBounds = null)
		{
			Vector3 target = (targetBounds ?? sprite.GetBounds()).size;
			sprite.SetSprite(collection, spriteName);
			sprite.scale = Vector3.one;
			Vector3 size = sprite.GetBounds().size;
			if (size.x <= 0f || size.y <= 0f)
			{
				return;
			}
			float scale = Mathf.Min(target.x / size.x, target.y / size.y);
			sprite.scale = new Vector3(scale, scale, 1f);
		}

		public static void ReassignMeshMaterial(this TextMeshPro text)
		{
			Localiser.ReassignMeshMaterial(text);
		}

		public static void LocaliseMesh(this TextMeshPro text, string stringId)
		{
			Localiser.LocaliseMesh(text, stringId);
		}
	}
}
