using System.Text;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace Rennelor
{
    /// <summary>
    /// In-game overlay that mirrors Unity log output into a scrollable text area, merging repeated
    /// messages into one counted entry.
    /// </summary>
    public class GUIConsoleBehaviour : MonoBehaviourSingleton<GUIConsoleBehaviour>
    {
        private class LogEntry
        {
            public string Type;
            public string Message;
            public string StackTrace;
            /// <summary>
            /// Times the same message has been seen; the "[n] " prefix appears only once it exceeds
            /// 1.
            /// </summary>
            public int Count = 1;

            override public string ToString()
            {
                var trace = StackTrace == null ? string.Empty: "\n";
                var countMsg = Count <= 1 ? string.Empty : "[" + Count + "] ";
                return countMsg + string.Format("[{0}] : \t {1}{2}", Type, Message, trace + (StackTrace ?? string.Empty));
            }
        }

        public const int kButtonWidth = 50;
        public const int kButtonHeight = 40;

        public int MaxEntries = 40;
        private bool hidden = true;

        /// <summary>
        /// Holds LogEntry objects and is static, so entries are shared by every instance and kept
        /// across scene changes.
        /// </summary>
        static Queue myLog = new Queue();

        private List<string> types = new List<string>() { "Log", "Warning", "Error" };

        Dictionary<string, bool> showFlags = new Dictionary<string, bool>() {
            { "Log", true },
            { "Warning", true },
            { "Error", true },
        };

        public bool IsEnabled { get { return false == hidden; } }

        Vector2 scrollPosition = Vector3.zero;

        StringBuilder stringBuilder = new StringBuilder();

        protected override void Awake()
        {
            base.Awake();
        }

        void OnEnable()
        {
            // Subscribed in OnEnable and removed in OnDisable so the handler is never attached
            // twice.
            Application.logMessageReceived += HandleLog;
        }

        void Start()
        {
            // Without CONSOLE_DISPLAY the component removes itself on its first frame, which also
            // unhooks HandleLog through OnDisable.
#if !CONSOLE_DISPLAY
            Destroy(this);
#endif
        }

        void OnDisable()
        {
            Application.logMessageReceived -= HandleLog;
        }

        void HandleLog(string logString, string stackTrace, LogType type)
        {
            var newEntry = new LogEntry()
            {
                Type = LogTypeToString(type),
                Message = logString
            };

            // Matches type, message and stack trace; the new entry's trace is still null here, so
            // only entries without a stored trace can match.
            bool found = false;
            foreach (var x in myLog)
            {
                LogEntry entry = x as LogEntry;
                if (entry != null && entry.Type == newEntry.Type && entry.Message == newEntry.Message && entry.StackTrace == newEntry.StackTrace)
                {
                    found = true;
                    entry.Count++;
                    break;
                }
            }

            if (found == false)
            {
                myLog.Enqueue(newEntry);
                if (string.IsNullOrEmpty(stackTrace) == false)
                {
                    // Only errors and exceptions keep a stack trace, which keeps plain logs short.
                    if (type == LogType.Exception || type == LogType.Error)
                    {
                        newEntry.StackTrace = stackTrace;
                    }
                }

                // Drops the oldest entries until at most MaxEntries remain.
                while (myLog.Count > MaxEntries)
                {
                    myLog.Dequeue();
                }
            }

            // Trims the oldest entries until the shown text is at most 16300 characters; the
            // length depends on the current filters, and the whole log is rebuilt once per pass.
            while (BuildLog().Length > 16300)
            {
                myLog.Dequeue();
            }
        }

        /// <summary>
        /// Calls to these methods are compiled only when CONSOLE_DISPLAY is defined.
        /// </summary>
        [System.Diagnostics.Conditional("CONSOLE_DISPLAY")]
        void Update()
        {
            if (Input.GetKeyDown(KeyCode.BackQuote) || Input.GetKeyDown(KeyCode.Tab))
            {
                if (hidden) Show();    
                else Hide();
            }
        }

        [System.Diagnostics.Conditional("CONSOLE_DISPLAY")]
        void OnGUI()
        {
            if (false == hidden)
            {
                GUILayout.BeginVertical();

                GUILayout.Space(32);
                GUILayout.BeginHorizontal();

                GUILayout.Space(5);
                if (GUILayout.Button("X", GUILayout.Width(kButtonWidth), GUILayout.Height(kButtonHeight))) Hide();

                // Each toggle is drawn as a button whose label names the action it will take, e.g.
                // "Hide Errors".
                foreach (var t in types)
                    showFlags[t] = GUILayout.Toggle(showFlags[t], (showFlags[t] ? "Hide " : "Show ") + t + "s", GUI.skin.button, GUILayout.Height(kButtonHeight));

                if (GUILayout.Button("Clear Console", GUILayout.Height(kButtonHeight)))
                    myLog.Clear();

                GUILayout.EndHorizontal();

                // The scroll area is the full screen height minus one button row.
                scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Width(Screen.width), GUILayout.Height(Screen.height - kButtonHeight));
                GUILayout.TextArea(BuildLog());
                GUILayout.EndScrollView();

                GUILayout.EndVertical();
            }
            else
            {
                // CLOSED
                GUILayout.BeginVertical();

                GUILayout.Space(5);
                GUILayout.BeginHorizontal();

                GUILayout.Space(5);
                if (GUILayout.Button("D", GUILayout.Width(kButtonWidth), GUILayout.Height(kButtonHeight))) Show();

                GUILayout.EndHorizontal();

                GUILayout.EndVertical();
            }
        }

        private string BuildLog()
        {
            stringBuilder.Remove(0, stringBuilder.Length);

            foreach (var e in myLog)
            {
                LogEntry entry = e as LogEntry;
                // Keys always come from LogTypeToString, so they always exist in showFlags.
                if (entry != null && showFlags[entry.Type])
                {
                    stringBuilder.AppendLine(entry.ToString());
                }
            }

            return stringBuilder.ToString();
        }

        private string LogTypeToString(LogType type)
        {
            switch(type)
            {
                case LogType.Error:
                case LogType.Warning:
                case LogType.Log:
                    return type.ToString();
                // Exceptions are filed under "Error" so the three filter toggles cover every
                // entry.
                case LogType.Exception:
                    return LogType.Error.ToString();
                default:
                    return LogType.Log.ToString();
            }
        }

        public void Hide()
        {
            hidden = true;
        }

        public void Show()
        {
            hidden = false;
        }
    }
}
