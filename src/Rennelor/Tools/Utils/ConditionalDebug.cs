/*
 * Wraps Unity's Debug logging with an optional filter tag and adds crash-report context. Log,
 * LogWarning and LogError format the message through GetFilteredMessage and pass the context
 * object on only when one is given; LogWarning and LogError then store the untagged message under
 * the Crashlytics keys log_last_warning and log_last_error. Because every public method is
 * conditional, those key updates disappear together with the log calls when the symbol is
 * undefined.
 */
using System;
using System.Diagnostics;

using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace Rennelor.Tools.Utils
{
    /// <summary>
    /// <para>
    /// Helper class with methods replicating <see cref="UnityEngine.Debug"/>,
    /// but annotated with <see cref="ConditionalAttribute"/>, which will
    /// strip their method calls when their
    /// </para>
    /// <see cref="CONSOLE_DISPLAY"/> conditional is not defined.
    /// </summary>
    public static class ConditionalDebug
    {
        private const string CONSOLE_DISPLAY = "CONSOLE_DISPLAY";
        /// <summary>
        /// The filter goes in brackets before the message.
        /// </summary>
        private static string _filterTemplate = "[{0}] {1}";
        
        [Conditional("CONSOLE_DISPLAY")]
        public static void Log(string message, string filter, Object context = null)
        {
            // Without a context the single-argument Debug overload is used.
            if (context == null)
            {
                Debug.Log(GetFilteredMessage(message, filter));
            }
            else
            {
                Debug.Log(GetFilteredMessage(message, filter), context);
            }
        }
        
        [Conditional("CONSOLE_DISPLAY")]
        public static void LogFormat(string message, string filter, params string[] parameters)
        {
        }
        
        [Conditional("CONSOLE_DISPLAY")]
        public static void LogFormat(Object context, string message, string filter, params string[] parameters)
        {
        }

        [Conditional("CONSOLE_DISPLAY")]
        public static void LogWarning(string message, string filter, Object context = null)
        {
            if (context == null)
            {
                Debug.LogWarning(GetFilteredMessage(message, filter));
            }
            else
            {
                Debug.LogWarning(GetFilteredMessage(message, filter), context);
            }

            // Only the latest warning is kept, each call overwriting the key, and the filter tag
            // is not included.
            Fabric.Crashlytics.Crashlytics.SetKeyValue("log_last_warning", message);
        }

        [Conditional("CONSOLE_DISPLAY")]
        public static void LogWarningFormat(string message, string filter, params string[] parameters)
        {
        }

        [Conditional("CONSOLE_DISPLAY")]
        public static void LogWarningFormat(Object context, string message, string filter, params string[] parameters)
        {
        }

        [Conditional("CONSOLE_DISPLAY")]
        public static void LogError(string message, string filter, Object context = null)
        {
            if (context == null)
            {
                Debug.LogError(GetFilteredMessage(message, filter));
            }
            else
            {
                Debug.LogError(GetFilteredMessage(message, filter), context);
            }

            Fabric.Crashlytics.Crashlytics.SetKeyValue("log_last_error", message);
        }

        [Conditional("CONSOLE_DISPLAY")]
        public static void LogErrorFormat(string message, string filter, params string[] parameters)
        {
        }

        [Conditional("CONSOLE_DISPLAY")]
        public static void LogErrorFormat(Object context, string message, string filter, params string[] parameters)
        {
        }

        /// <summary>
        /// A null or empty filter returns message unchanged; filter "UI" with message "Loaded"
        /// gives "[UI] Loaded".
        /// </summary>
        private static string GetFilteredMessage(string message, string filter)
        {
            return string.IsNullOrEmpty(filter)
                ? message
                : string.Format(_filterTemplate, filter, message);
        }
    }
}
