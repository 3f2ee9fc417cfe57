// Stand-in for the Unity engine (UnityEngine.Input, Touch, TouchPhase, KeyCode): there is no device;
// the touches and mouse presses are the ones EngineHost.Tap/Drag queue, one step per frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public enum KeyCode { None = 0, Tab = 9, Return = 13, Escape = 27, BackQuote = 96, P = 112 }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        static readonly List<Touch> current = new List<Touch>();
        static bool down;

        public static Touch[] touches { get { return current.ToArray(); } }
        public static int touchCount { get { return current.Count; } }
        public static bool GetMouseButtonDown(int button) { return button == 0 && down; }
        public static bool GetKeyDown(KeyCode key) { return false; }
        public static bool GetKeyUp(KeyCode key) { return false; }
        public static float GetAxis(string axisName) { return 0f; }

        internal static void Press(Vector2 pos, TouchPhase phase)
        {
            current.Add(new Touch { position = pos, phase = phase });
            down = phase == TouchPhase.Began;
        }

        internal static void Release(Vector2 pos) { current.Add(new Touch { position = pos, phase = TouchPhase.Ended }); }

        internal static void Clear()
        {
            current.Clear();
            down = false;
        }
    }
}
