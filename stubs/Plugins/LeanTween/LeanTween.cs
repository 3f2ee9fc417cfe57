// Stand-in for the LeanTween plugin: LeanTween, LTDescr, LTBezierPath and LeanTweenType. Each tween
// runs over its time on the engine's player loop (a hidden runner object, kept across scenes, whose
// Update advances every tween by Time.deltaTime), sets the moved/scaled/rotated transform or calls
// onUpdate on the way, and calls onComplete at its end.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Only some of LeanTween's ease and loop types are here, so their numeric values need not match
/// the plugin's.
/// </summary>
public enum LeanTweenType
{
	linear, easeInQuad, easeOutQuad, easeInOutQuad, easeInCubic, easeOutCubic, easeInOutCubic,
	easeOutQuart, easeInOutQuart, easeInOutSine, easeOutBack, pingPong
}

public class LTBezierPath
{
	private readonly Vector3[] _pts;

	/// <summary>Groups of four points: start, second control point, first control point, end.</summary>
	public LTBezierPath(Vector3[] pts)
	{
		_pts = pts;
	}

	/// <summary>The point at ratio t (0 to 1) along the whole path, its curves taking equal shares.</summary>
	public Vector3 point(float t)
	{
		// Each curve gets an equal share of t whatever its length, whereas LeanTween's own path
		// divides t by the curves' lengths; with two curves, t = 0.75 gives f = 1.5, so curve 1 at
		// u = 0.5.
		int curves = _pts.Length / 4;
		float f = Mathf.Clamp01(t) * curves;
		int i = Mathf.Min((int)f, curves - 1);
		float u = f - i;
		Vector3 p0 = _pts[i * 4], c1 = _pts[i * 4 + 2], c2 = _pts[i * 4 + 1], p1 = _pts[i * 4 + 3];
		float v = 1f - u;
		return v * v * v * p0 + 3f * v * v * u * c1 + 3f * v * u * u * c2 + u * u * u * p1;
	}

	// Draws the path in the editor's scene view; there is none here.
	public void gizmoDraw(float t = -1f) { }
}

public class LTDescr
{
	internal enum Kind { Value, ValueColor, Move, MoveLocal, MoveX, MoveY, MoveLocalX, MoveLocalY, Scale, RotateZ, MovePath }

	private static int _nextId;

	public int id { get; private set; }
	public Action onComplete;
	public Action<float> onUpdateFloat;
	public Action<Color> onUpdateColor;
	public Action<Vector3> onUpdateVector3;

	internal GameObject target;
	internal Kind kind;
	internal Vector3 from, to;
	internal Color fromColor, toColor;
	internal LTBezierPath path;
	internal float time, delay, passed;
	internal LeanTweenType ease = LeanTweenType.linear;
	internal float overshoot = 1f;
	internal bool pingPong, started, toFromSet;
	internal int legs = 1, legsDone;

	internal LTDescr(GameObject target, Kind kind, float time)
	{
		// A plain running count (1, 2, 3 and so on), whereas the plugin's id also carries a reuse
		// counter in its upper bits.
		id = ++_nextId;
		this.target = target;
		this.kind = kind;
		this.time = time;
	}

	public LTDescr setEase(LeanTweenType easeType) { ease = easeType; return this; }
	public LTDescr setDelay(float seconds) { delay = seconds; return this; }
	public LTDescr setOvershoot(float amount) { overshoot = amount; return this; }
	public LTDescr setOnComplete(Action action) { onComplete = action; return this; }
	public LTDescr setOnUpdate(Action<float> action) { onUpdateFloat = action; return this; }
	public LTDescr setOnUpdate(Action<Color> action) { onUpdateColor = action; return this; }
	public LTDescr setOnUpdate(Action<Vector3> action) { onUpdateVector3 = action; return this; }

	/// <summary>Goes there and back: forever, or the given number of round trips.</summary>
	public LTDescr setLoopPingPong(int loops = -1) { pingPong = true; legs = loops > 0 ? loops * 2 : -1; return this; }

	/// <summary>The number of legs run (each way of a ping-pong counts as one).</summary>
	public LTDescr setLoopCount(int count) { legs = count; return this; }

	public LTDescr setLoopType(LeanTweenType loopType)
	{
		pingPong = loopType == LeanTweenType.pingPong;
		if (legs == 1) legs = -1;
		return this;
	}

	/// <summary>Takes the start value from the target when the tween starts (after its delay).</summary>
	internal void Start()
	{
		started = true;
		if (toFromSet) return;
		Transform t = target.transform;
		switch (kind)
		{
			case Kind.Move: case Kind.MoveX: case Kind.MoveY: from = t.position; break;
			case Kind.MoveLocal: case Kind.MoveLocalX: case Kind.MoveLocalY: from = t.localPosition; break;
			case Kind.Scale: from = t.localScale; break;
			case Kind.RotateZ: from = new Vector3(0f, 0f, t.localEulerAngles.z); break;
		}
	}

	/// <summary>Sets the value at ratio r (0 to 1 of one leg, before easing).</summary>
	internal void Apply(float r)
	{
		float e = Ease(ease, r, overshoot);
		Transform t = target.transform;
		float f = from.x + (to.x - from.x) * e;
		switch (kind)
		{
			case Kind.Value: if (onUpdateFloat != null) onUpdateFloat(f); break;
			case Kind.ValueColor:
				Color c = fromColor + (toColor - fromColor) * e;
				if (onUpdateColor != null) onUpdateColor(c);
				break;
			case Kind.Move: t.position = from + (to - from) * e; break;
			case Kind.MoveLocal: t.localPosition = from + (to - from) * e; break;
			case Kind.MoveX: t.position = new Vector3(f, t.position.y, t.position.z); break;
			case Kind.MoveY: t.position = new Vector3(t.position.x, from.y + (to.y - from.y) * e, t.position.z); break;
			case Kind.MoveLocalX: t.localPosition = new Vector3(f, t.localPosition.y, t.localPosition.z); break;
			case Kind.MoveLocalY: t.localPosition = new Vector3(t.localPosition.x, from.y + (to.y - from.y) * e, t.localPosition.z); break;
			case Kind.Scale: t.localScale = from + (to - from) * e; break;
			case Kind.RotateZ:
				Vector3 angles = t.localEulerAngles;
				t.localEulerAngles = new Vector3(angles.x, angles.y, from.z + (to.z - from.z) * e);
				break;
			case Kind.MovePath: t.position = path.point(e); break;
		}
		if (onUpdateVector3 != null) onUpdateVector3(kind == Kind.MovePath ? path.point(e) : from + (to - from) * e);
	}

	internal static float Ease(LeanTweenType type, float r, float overshoot)
	{
		float s;
		switch (type)
		{
			case LeanTweenType.easeInQuad: return r * r;
			case LeanTweenType.easeOutQuad: return 1f - (1f - r) * (1f - r);
			case LeanTweenType.easeInOutQuad: return r < 0.5f ? 2f * r * r : 1f - 2f * (1f - r) * (1f - r);
			case LeanTweenType.easeInCubic: return r * r * r;
			case LeanTweenType.easeOutCubic: s = 1f - r; return 1f - s * s * s;
			case LeanTweenType.easeInOutCubic: return r < 0.5f ? 4f * r * r * r : 1f - 4f * (1f - r) * (1f - r) * (1f - r);
			case LeanTweenType.easeOutQuart: s = 1f - r; return 1f - s * s * s * s;
			case LeanTweenType.easeInOutQuart: return r < 0.5f ? 8f * r * r * r * r : 1f - 8f * (1f - r) * (1f - r) * (1f - r) * (1f - r);
			case LeanTweenType.easeInOutSine: return -(Mathf.Cos(Mathf.PI * r) - 1f) / 2f;
			case LeanTweenType.easeOutBack:
				float k = 1.70158f * overshoot;
				s = r - 1f;
				return 1f + (k + 1f) * s * s * s + k * s * s;
			default: return r;
		}
	}
}

public class LeanTween : MonoBehaviour
{
	private static LeanTween runner;
	private static readonly List<LTDescr> tweens = new List<LTDescr>();

	private static LTDescr Add(GameObject target, LTDescr.Kind kind, Vector3 to, float time)
	{
		if (runner == null)
		{
			// A runner destroyed with everything else (e.g. by EngineHost.Reset) takes its tweens with it.
			tweens.Clear();
			var go = new GameObject("~LeanTween");
			DontDestroyOnLoad(go);
			runner = go.AddComponent<LeanTween>();
		}
		var d = new LTDescr(target, kind, time) { to = to };
		tweens.Add(d);
		return d;
	}

	private void Update()
	{
		foreach (LTDescr d in tweens.ToArray())
		{
			if (!tweens.Contains(d))
				continue;
			if (d.target == null)
			{
				tweens.Remove(d);
				continue;
			}
			float dt = Time.deltaTime;
			if (d.delay > 0f)
			{
				d.delay -= dt;
				if (d.delay > 0f)
					continue;
				dt = -d.delay;
			}
			if (!d.started)
				d.Start();
			d.passed += dt;
			float r = d.time > 0f ? Mathf.Clamp01(d.passed / d.time) : 1f;
			bool back = d.pingPong && d.legsDone % 2 == 1;
			if (r < 1f)
			{
				d.Apply(back ? 1f - r : r);
				continue;
			}
			d.Apply(back ? 0f : 1f);
			if (d.legs > 0 && d.legsDone + 1 >= d.legs)
			{
				tweens.Remove(d);
				if (d.onComplete != null)
					d.onComplete();
				continue;
			}
			d.passed -= d.time;
			d.legsDone++;
		}
	}

	public static LTDescr value(GameObject gameObject, float from, float to, float time)
	{
		LTDescr d = Add(gameObject, LTDescr.Kind.Value, new Vector3(to, 0f, 0f), time);
		d.from = new Vector3(from, 0f, 0f);
		d.toFromSet = true;
		return d;
	}

	public static LTDescr value(GameObject gameObject, Color from, Color to, float time)
	{
		LTDescr d = Add(gameObject, LTDescr.Kind.ValueColor, Vector3.zero, time);
		d.fromColor = from;
		d.toColor = to;
		d.toFromSet = true;
		return d;
	}

	public static LTDescr move(GameObject gameObject, Vector3 to, float time) { return Add(gameObject, LTDescr.Kind.Move, to, time); }

	public static LTDescr move(GameObject gameObject, LTBezierPath path, float time)
	{
		LTDescr d = Add(gameObject, LTDescr.Kind.MovePath, Vector3.zero, time);
		d.path = path;
		return d;
	}

	public static LTDescr moveLocal(GameObject gameObject, Vector3 to, float time) { return Add(gameObject, LTDescr.Kind.MoveLocal, to, time); }
	public static LTDescr moveX(GameObject gameObject, float to, float time) { return Add(gameObject, LTDescr.Kind.MoveX, new Vector3(to, 0f, 0f), time); }
	public static LTDescr moveY(GameObject gameObject, float to, float time) { return Add(gameObject, LTDescr.Kind.MoveY, new Vector3(0f, to, 0f), time); }
	public static LTDescr moveLocalX(GameObject gameObject, float to, float time) { return Add(gameObject, LTDescr.Kind.MoveLocalX, new Vector3(to, 0f, 0f), time); }
	public static LTDescr moveLocalY(GameObject gameObject, float to, float time) { return Add(gameObject, LTDescr.Kind.MoveLocalY, new Vector3(0f, to, 0f), time); }
	public static LTDescr scale(GameObject gameObject, Vector3 to, float time) { return Add(gameObject, LTDescr.Kind.Scale, to, time); }
	public static LTDescr rotateZ(GameObject gameObject, float to, float time) { return Add(gameObject, LTDescr.Kind.RotateZ, new Vector3(0f, 0f, to), time); }

	public static bool isTweening(GameObject gameObject)
	{
		return tweens.Exists(d => d.target == gameObject);
	}

	/// <summary>Stops the object's tweens where they are, without onComplete.</summary>
	public static void cancel(GameObject gameObject)
	{
		tweens.RemoveAll(d => d.target == gameObject);
	}

	public static void cancel(int uniqueId)
	{
		tweens.RemoveAll(d => d.id == uniqueId);
	}
}
