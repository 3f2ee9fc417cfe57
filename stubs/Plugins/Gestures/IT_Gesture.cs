// Stand-in for the input gesture plugin (IT_Gesture, DragInfo, SwipeInfo, PinchInfo). There is no
// touch screen: a tap or drag raised through EngineHost.Tap / EngineHost.Drag (events Tapped and
// Dragged) is turned into the plugin's touch, drag and swipe events, as one finger on a phone would
// give them. Pinches need two fingers and are never raised.
using System;
using UnityEngine;

public class DragInfo
{
	public Vector2 pos;
	public Vector2 delta;

	public DragInfo(Vector2 pos, Vector2 delta)
	{
		this.pos = pos;
		this.delta = delta;
	}
}

public class SwipeInfo
{
	public Vector2 startPoint;
	public Vector2 endPoint;
	public Vector2 direction;
	/// <summary>Degrees from 0 (rightward) counter-clockwise to 360, 90 being upward.</summary>
	public float angle;

	public SwipeInfo(Vector2 startPoint, Vector2 endPoint)
	{
		this.startPoint = startPoint;
		this.endPoint = endPoint;
		direction = (endPoint - startPoint).normalized;
		angle = Mathf.Atan2(endPoint.y - startPoint.y, endPoint.x - startPoint.x) * Mathf.Rad2Deg;
		if (angle < 0f)
			angle += 360f;
	}

	public float GetMagnitude()
	{
		return (endPoint - startPoint).magnitude;
	}
}

public class PinchInfo
{
	public float magnitude;
	public Vector2 pos1;
	public Vector2 pos2;
}

public static class IT_Gesture
{
	// A drag is delivered as this many moves of the finger.
	private const int kDragSteps = 5;

	public static event Action<Vector2> onTouchDownPosE;
	public static event Action<Vector2> onTouchPosE;
	public static event Action<Vector2> onTouchUpPosE;
	public static event Action<Vector2> onMouse1DownE;
	public static event Action<Vector2> onMouse1E;
	public static event Action<Vector2> onMouse1UpE;
	public static event Action<DragInfo> onDraggingStartE;
	public static event Action<DragInfo> onDraggingE;
	public static event Action<DragInfo> onDraggingEndE;
	public static event Action<SwipeInfo> onSwipeStartE;
	public static event Action<SwipeInfo> onSwipingE;
	public static event Action<SwipeInfo> onSwipeEndE;
	public static event Action<SwipeInfo> onSwipeE;
	public static event Action<PinchInfo> onPinchE;

	static IT_Gesture()
	{
		EngineHost.Tapped += OnTapped;
		EngineHost.Dragged += OnDragged;
	}

	/// <summary>Screen pixels per the plugin's reference density; a stand-in screen has the reference density.</summary>
	public static float GetDPIFactor()
	{
		return 1f;
	}

	private static void OnTapped(Vector2 pos)
	{
		if (onTouchDownPosE != null) onTouchDownPosE(pos);
		if (onTouchUpPosE != null) onTouchUpPosE(pos);
	}

	private static void OnDragged(Vector2 from, Vector2 to)
	{
		if (onTouchDownPosE != null) onTouchDownPosE(from);
		if (onDraggingStartE != null) onDraggingStartE(new DragInfo(from, Vector2.zero));
		if (onSwipeStartE != null) onSwipeStartE(new SwipeInfo(from, from));
		Vector2 last = from;
		for (int i = 1; i <= kDragSteps; i++)
		{
			Vector2 pos = Vector2.Lerp(from, to, i / (float)kDragSteps);
			if (onTouchPosE != null) onTouchPosE(pos);
			if (onDraggingE != null) onDraggingE(new DragInfo(pos, pos - last));
			if (onSwipingE != null) onSwipingE(new SwipeInfo(from, pos));
			last = pos;
		}
		if (onDraggingEndE != null) onDraggingEndE(new DragInfo(to, Vector2.zero));
		var swipe = new SwipeInfo(from, to);
		if (onSwipeEndE != null) onSwipeEndE(swipe);
		if (onSwipeE != null) onSwipeE(swipe);
		if (onTouchUpPosE != null) onTouchUpPosE(to);
	}
}
