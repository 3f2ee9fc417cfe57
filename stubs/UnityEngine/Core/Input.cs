// Stand-in for the Unity engine (UnityEngine.Input, Touch, TouchPhase, KeyCode): there is no device;
// the touches, mouse presses and key presses are the ones EngineHost.Tap/Drag/PressKey queue, one
// step per frame (Android's back button is KeyCode.Escape).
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
        static KeyCode keyDown, keyUp;

        public static Touch[] touches { get { return current.ToArray(); } }
        public static int touchCount { get { return current.Count; } }
        public static bool GetMouseButtonDown(int button) { return button == 0 && down; }
        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == keyDown; }
        public static bool GetKeyUp(KeyCode key) { return key != KeyCode.None && key == keyUp; }
        /// <summary>
        /// Always 0 in this stub, whatever the axis, unlike Unity, which returns the axis's current
        /// value from the input settings.
        /// </summary>
        public static float GetAxis(string axisName) { return 0f; }

        internal static void Press(Vector2 pos, TouchPhase phase)
        {
            current.Add(new Touch { position = pos, phase = phase });
            down = phase == TouchPhase.Began;
        }

        internal static void Release(Vector2 pos) { current.Add(new Touch { position = pos, phase = TouchPhase.Ended }); }

        internal static void Key(KeyCode key, bool pressed)
        {
            if (pressed) keyDown = key; else keyUp = key;
        }

        internal static void Clear()
        {
            current.Clear();
            down = false;
            keyDown = keyUp = KeyCode.None;
        }
    }
}
