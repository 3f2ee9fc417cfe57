// Stand-in for the 2D Toolkit plugin (tk2d) UI and camera: tk2dUIItem, tk2dUIManager,
// tk2dUIBaseItemControl, tk2dUITweenItem, tk2dUIUpDownHoverButton, tk2dUIScrollableArea,
// tk2dUIProgressBar, tk2dUIMask, tk2dCamera and tk2dCameraAnchor. There is no touch screen: a tap on
// an item is raised by SimulateClick (EngineHost.Click, given the item or its name, calls it).
using System;
using UnityEngine;

public class tk2dUIItem : MonoBehaviour
{
	public event Action OnDown;
	public event Action OnUp;
	public event Action OnClick;
	public event Action OnRelease;
	public event Action<tk2dUIItem> OnClickUIItem;

	public bool IsPressed { get; private set; }

	// Whether a tap reaches the item now (see SimulateClick).
	internal bool TakesTap
	{
		get
		{
			Collider itemCollider = GetComponent<Collider>();
			return isActiveAndEnabled && (itemCollider == null || itemCollider.enabled) && tk2dUIManager.InputEnabled;
		}
	}

	/// <summary>
	/// Fires the events of a tap that goes down and comes up on this item: OnDown, then OnUp,
	/// OnClick (with OnClickUIItem) and OnRelease. An item that is disabled, inactive, whose collider
	/// is off, or while tk2dUIManager input is off, takes no tap.
	/// </summary>
	public void SimulateClick()
	{
		if (!TakesTap)
			return;
		IsPressed = true;
		if (OnDown != null) OnDown();
		IsPressed = false;
		if (OnUp != null) OnUp();
		if (OnClick != null) OnClick();
		if (OnClickUIItem != null) OnClickUIItem(this);
		if (OnRelease != null) OnRelease();
	}
}

/// <summary>The scene's UI input manager; made on first use when no scene holds one.</summary>
public class tk2dUIManager : MonoBehaviour
{
	private static tk2dUIManager instance;

	public static tk2dUIManager Instance
	{
		get
		{
			if (instance == null)
				instance = FindObjectOfType<tk2dUIManager>();
			if (instance == null)
			{
				var go = new GameObject("tk2dUIManager");
				DontDestroyOnLoad(go);
				instance = go.AddComponent<tk2dUIManager>();
			}
			return instance;
		}
	}

	internal static bool InputEnabled { get { return instance == null || instance.enabled; } }
}

public class tk2dUIBaseItemControl : MonoBehaviour
{
	public tk2dUIItem uiItem;
}

// Scales its object to onDownScale while pressed in the plugin; nothing is drawn here.
public class tk2dUITweenItem : tk2dUIBaseItemControl
{
	public Vector3 onDownScale = new Vector3(0.9f, 0.9f, 0.9f);
}

// Swaps up/down/hover sprites in the plugin; nothing is drawn here.
public class tk2dUIUpDownHoverButton : tk2dUIBaseItemControl
{
}

public class tk2dUIScrollableArea : MonoBehaviour
{
	public GameObject contentContainer;
	public tk2dUIItem backgroundUIItem;
	[SerializeField] private float _contentLength = 1f;
	[SerializeField] private float _visibleAreaLength = 1f;
	[SerializeField] private float _value;

	public event Action<tk2dUIScrollableArea> OnScroll;

	public float ContentLength { get { return _contentLength; } set { _contentLength = value; } }
	public float VisibleAreaLength { get { return _visibleAreaLength; } set { _visibleAreaLength = value; } }

	/// <summary>Scroll position from 0 (start) to 1 (end); a change raises OnScroll.</summary>
	public float Value
	{
		get { return _value; }
		set
		{
			float v = Mathf.Clamp01(value);
			if (v == _value)
				return;
			_value = v;
			if (OnScroll != null) OnScroll(this);
		}
	}
}

public class tk2dUIProgressBar : MonoBehaviour
{
	public tk2dClippedSprite clippedSpriteBar;
	public tk2dSlicedSprite slicedSpriteBar;
	[SerializeField] private float _value;

	/// <summary>Fill from 0 to 1; a clipped bar is clipped to it.</summary>
	public float Value
	{
		get { return _value; }
		set
		{
			_value = Mathf.Clamp01(value);
			if (clippedSpriteBar != null)
				clippedSpriteBar.clipTopRight = new Vector2(_value, clippedSpriteBar.clipTopRight.y);
		}
	}
}

[RequireComponent(typeof(MeshRenderer))]
public class tk2dUIMask : MonoBehaviour
{
	public Vector2 size = new Vector2(1f, 1f);
	public float depth = 1f;
	public bool createBoxCollider = true;

	// The depth mask mesh is not drawn here; a box collider is kept to the mask's size when asked.
	public void Build()
	{
		if (!createBoxCollider)
			return;
		BoxCollider box = GetComponent<BoxCollider>();
		if (box == null)
			box = gameObject.AddComponent<BoxCollider>();
		box.size = new Vector3(size.x, size.y, depth);
	}
}

[RequireComponent(typeof(Camera))]
public class tk2dCamera : MonoBehaviour
{
	public class Settings
	{
		public float orthographicPixelsPerMeter = 100f;
	}

	private static tk2dCamera instance;
	private readonly Settings _settings = new Settings();

	public int nativeResolutionWidth = 1920;
	public int nativeResolutionHeight = 1080;
	public bool forceResolutionInEditor;
	public float ZoomFactor { get; set; } = 1f;
	public Settings CameraSettings { get { return _settings; } }

	// The UI camera's view takes in all the UI in front of it as well (the front-most popups stand
	// up to 20 units before the camera's plane), as the scene's camera is set up to.
	void Awake()
	{
		Camera camera = GetComponent<Camera>();
		if (camera != null) camera.nearClipPlane = -25f;
	}

	public static tk2dCamera Instance
	{
		get
		{
			if (instance == null)
				instance = FindObjectOfType<tk2dCamera>();
			return instance;
		}
	}
}

public class tk2dCameraAnchor : MonoBehaviour
{
	public Camera AnchorCamera { get; set; }
}
