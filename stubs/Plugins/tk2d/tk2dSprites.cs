// Stand-in for the 2D Toolkit plugin (tk2d) sprites: tk2dBaseSprite, tk2dSprite, tk2dSlicedSprite,
// tk2dClippedSprite, tk2dSpriteCollectionData, tk2dSpriteCollection, tk2dSpriteDefinition and
// tk2dSpriteAnimationClip. Nothing is drawn: sprites keep the collection, sprite id, colour, scale
// and flips they are given. A collection with no definitions (the atlas it stands for is not here)
// adds a one-unit definition for each sprite name asked of it, so ids stay stable per name.
using System;
using UnityEngine;

[Serializable]
public class tk2dSpriteDefinition
{
	public string name;
	public Material material;
	public Vector2[] uvs = new Vector2[0];
}

public class tk2dSpriteCollectionData : MonoBehaviour
{
	public string spriteCollectionName;
	public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
	public Material[] materials = new Material[0];
	[SerializeField] private bool _addsOnDemand;

	public int GetSpriteIdByName(string name)
	{
		return GetSpriteIdByName(name, -1);
	}

	/// <summary>The id of the named sprite, or defaultValue when the collection's definitions lack it.</summary>
	public int GetSpriteIdByName(string name, int defaultValue)
	{
		for (int i = 0; i < spriteDefinitions.Length; i++)
		{
			if (spriteDefinitions[i] != null && spriteDefinitions[i].name == name)
				return i;
		}
		if (string.IsNullOrEmpty(name) || (spriteDefinitions.Length > 0 && !_addsOnDemand))
			return defaultValue;
		_addsOnDemand = true;
		var def = new tk2dSpriteDefinition { name = name, uvs = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) } };
		def.material = materials.Length > 0 ? materials[0] : new Material(Shader.Find("tk2d/BlendVertexColor")) { name = name };
		Array.Resize(ref spriteDefinitions, spriteDefinitions.Length + 1);
		spriteDefinitions[spriteDefinitions.Length - 1] = def;
		return spriteDefinitions.Length - 1;
	}

	public tk2dSpriteDefinition GetSpriteDefinition(string name)
	{
		int id = GetSpriteIdByName(name, -1);
		return id < 0 ? null : spriteDefinitions[id];
	}

	internal bool IsValidSpriteId(int id)
	{
		return id >= 0 && id < spriteDefinitions.Length;
	}

	internal bool AddsOnDemand { get { return _addsOnDemand || spriteDefinitions.Length == 0; } }
}

/// <summary>The editor-side collection object; the game reads only its built data.</summary>
public class tk2dSpriteCollection : MonoBehaviour
{
	public enum TextureCompression { Uncompressed, Reduced16Bit, Compressed }

	public tk2dSpriteCollectionData spriteCollection;
}

public class tk2dSpriteAnimationClip
{
	public enum WrapMode { Loop, LoopSection, Once, PingPong, RandomFrame, RandomLoop, Single }
}

[RequireComponent(typeof(MeshRenderer))]
public class tk2dBaseSprite : MonoBehaviour
{
	[SerializeField] private tk2dSpriteCollectionData collection;
	[SerializeField] private int _spriteId;
	[SerializeField] private Color _color = Color.white;
	[SerializeField] private Vector3 _scale = Vector3.one;
	[SerializeField] private bool _flipX;
	[SerializeField] private bool _flipY;

	public tk2dSpriteCollectionData Collection { get { return collection; } set { collection = value; } }
	public int spriteId { get { return _spriteId; } set { _spriteId = value; } }
	public Color color { get { return _color; } set { _color = value; } }
	public Vector3 scale { get { return _scale; } set { _scale = value; } }
	public bool FlipX { get { return _flipX; } set { _flipX = value; } }
	public bool FlipY { get { return _flipY; } set { _flipY = value; } }
	public tk2dSpriteDefinition CurrentSprite { get { return GetCurrentSpriteDef(); } }

	public tk2dSpriteDefinition GetCurrentSpriteDef()
	{
		if (collection == null)
			return null;
		// A placeholder collection has not seen the sprite the prefab held: it is named after the object.
		if (!collection.IsValidSpriteId(_spriteId) && collection.AddsOnDemand)
			_spriteId = collection.GetSpriteIdByName(name, -1);
		return collection.IsValidSpriteId(_spriteId) ? collection.spriteDefinitions[_spriteId] : null;
	}

	public void SetSprite(int newSpriteId)
	{
		_spriteId = newSpriteId;
	}

	public bool SetSprite(string spriteName)
	{
		if (collection == null)
		{
			Debug.LogError("SetSprite - sprite '" + spriteName + "' asked of a sprite with no collection");
			return false;
		}
		int id = collection.GetSpriteIdByName(spriteName, -1);
		if (id < 0)
		{
			Debug.LogError("SetSprite - Sprite not found in collection: " + spriteName);
			return false;
		}
		_spriteId = id;
		return true;
	}

	public void SetSprite(tk2dSpriteCollectionData newCollection, int newSpriteId)
	{
		collection = newCollection;
		_spriteId = newSpriteId;
	}

	public bool SetSprite(tk2dSpriteCollectionData newCollection, string spriteName)
	{
		collection = newCollection;
		return SetSprite(spriteName);
	}

	/// <summary>Local bounds: each sprite definition here is one unit square, so its size is the scale.</summary>
	public Bounds GetBounds()
	{
		return new Bounds(Vector3.zero, new Vector3(Mathf.Abs(_scale.x), Mathf.Abs(_scale.y), 0f));
	}

	public Bounds GetUntrimmedBounds()
	{
		return GetBounds();
	}

	// No mesh is drawn, so building and pixel-snapping have nothing to change.
	public void Build() { }

	public void ForceBuild() { }

	public void MakePixelPerfect() { }
}

public class tk2dSprite : tk2dBaseSprite
{
}

public class tk2dSlicedSprite : tk2dBaseSprite
{
}

public class tk2dClippedSprite : tk2dBaseSprite
{
	[SerializeField] private Vector2 _clipBottomLeft = Vector2.zero;
	[SerializeField] private Vector2 _clipTopRight = Vector2.one;

	public Vector2 clipTopRight { get { return _clipTopRight; } set { _clipTopRight = value; } }

	public Rect ClipRect
	{
		get { return new Rect(_clipBottomLeft, _clipTopRight - _clipBottomLeft); }
		set { _clipBottomLeft = value.min; _clipTopRight = value.max; }
	}
}
