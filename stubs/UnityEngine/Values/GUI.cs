// Stand-in for the Unity engine (UnityEngine.GUI, GUILayout, GUIStyle, GUIStyleState, GUISkin, GUILayoutOption, Event, EventType):
// immediate-mode GUI with no screen: the engine calls OnGUI on running scripts once a frame; nothing is
// drawn, but the labels drawn last frame are kept for the host to read (EngineHost.GuiTexts); a button
// answers true, and a toggle its value flipped, in the frame after the host taps its label
// (EngineHost.Click); fields keep their text.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { if (other != null) normal.textColor = other.normal.textColor; }
        public static implicit operator GUIStyle(string styleName) { return new GUIStyle(); }
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, keyDown = 4 }

    // No input reaches the GUI: the current event is always a layout pass.
    public class Event
    {
        public EventType type = EventType.Layout;
        public KeyCode keyCode;
        public char character;
        public static Event current { get { return new Event(); } }
    }

    public static class GUI
    {
        private static string _focused = "";
        private static HashSet<string> _shown = new HashSet<string>(), _drawing = new HashSet<string>();
        private static Dictionary<string, bool> _toggles = new Dictionary<string, bool>(), _toggling = new Dictionary<string, bool>();
        private static List<(string, string)> _texts = new List<(string, string)>(), _writing = new List<(string, string)>();
        private static string _tapped;

        // The name of the object whose OnGUI is drawing (set by the engine's loop).
        internal static string drawer;

        // A button drawn last frame with this label: it answers true in the next frame's OnGUI.
        internal static bool Tap(string label)
        {
            if (!_shown.Contains(label)) return false;
            _tapped = label;
            return true;
        }

        // The labels of the buttons and toggles drawn last frame, which a tap reaches, with what a toggle shows.
        internal static (string, string)[] Buttons()
        {
            var buttons = new List<(string, string)>();
            foreach (string label in _shown) buttons.Add((label, _toggles.TryGetValue(label, out bool on) ? (on ? "[x] " : "[ ] ") + label : null));
            return buttons.ToArray();
        }

        // The labels drawn last frame, with the name of the object that drew each.
        internal static (string, string)[] Texts() { return _texts.ToArray(); }

        internal static void BeginPass()
        {
            _drawing = new HashSet<string>();
            _toggling = new Dictionary<string, bool>();
            _writing = new List<(string, string)>();
        }

        internal static void EndPass()
        {
            _shown = _drawing;
            _toggles = _toggling;
            _texts = _writing;
            _tapped = null;
        }

        internal static void Reset()
        {
            _shown = new HashSet<string>();
            _toggles = new Dictionary<string, bool>();
            _texts = new List<(string, string)>();
            _tapped = null;
        }

        internal static void Write(string text) { _writing.Add((drawer, text)); }

        // A toggle: its value, flipped in the frame after a tap on its label.
        internal static bool Toggled(bool value, string label)
        {
            if (Pressed(label)) value = !value;
            _toggling[label] = value;
            return value;
        }

        internal static bool Pressed(string label)
        {
            _drawing.Add(label);
            return label == _tapped;
        }

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void SetNextControlName(string name) { }
        public static string GetNameOfFocusedControl() { return _focused; }
        public static void FocusControl(string name) { _focused = name ?? ""; }
        public static void Box(Rect position, string text) { }
        public static bool Button(Rect position, string text) { return Pressed(text); }
        public static string TextField(Rect position, string text, int maxLength) { return text != null && text.Length > maxLength ? text.Substring(0, maxLength) : text; }
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
    }

    public static class GUILayout
    {
        private static readonly GUILayoutOption _option = new GUILayoutOption();
        public static GUILayoutOption Width(float width) { return _option; }
        public static GUILayoutOption Height(float height) { return _option; }
        public static GUILayoutOption MaxHeight(float maxHeight) { return _option; }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Write(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Write(text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Pressed(text); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUI.Toggled(value, text); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Toggled(value, text); }
        public static string TextField(string text, params GUILayoutOption[] options) { return text; }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { return text; }
        public static string TextArea(string text, params GUILayoutOption[] options) { return text; }
    }
}
