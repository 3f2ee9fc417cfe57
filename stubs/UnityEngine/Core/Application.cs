// Stand-in for the Unity engine (UnityEngine.Application, Time, Debug, PlayerPrefs, Network, Handheld,
// UnityException): the device as the game sees it, with a simulated clock and a console log.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13 }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        // The game is built for Android phones: the stand-in reports that device, with no editor.
        public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
        public static bool isMobilePlatform { get { return true; } }
        public static bool isEditor { get { return false; } }
        /// <summary>
        /// A fixed value here; on a device it is the version set in the build.
        /// </summary>
        public static string version { get { return "1.0"; } }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Fixed here, whatever the host's own connection.
        /// </summary>
        public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
        public static string dataPath { get { return EngineHost.DataPath; } }
        public static string streamingAssetsPath { get { return EngineHost.StreamingAssetsPath; } }
        public static string persistentDataPath { get { return Folder(EngineHost.PersistentDataPath); } }
        public static string temporaryCachePath { get { return Folder(EngineHost.TemporaryCachePath); } }

        static string Folder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Only logs; on a device the engine opens the address in the browser or a matching app.
        /// </summary>
        public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }

        // On a device the app ends here: the host ends the program after this frame (EngineHost.QuitRequested).
        public static void Quit()
        {
            Debug.Log("Application.Quit");
            EngineHost.QuitRequested = true;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type) { logMessageReceived?.Invoke(condition, stackTrace, type); }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// The simulated clock here, equal to unscaledTime, where Unity reads the real time since
        /// the app started.
        /// </summary>
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        public static float timeSinceLevelLoad { get { return time - levelLoadTime; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static float levelLoadTime;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = levelLoadTime = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Write(LogType.Log, message); }
        public static void Log(object message, Object context) { Write(LogType.Log, message); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
        public static void LogWarningFormat(string format, params object[] args) { Write(LogType.Warning, string.Format(format, args)); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        public static void LogErrorFormat(string format, params object[] args) { Write(LogType.Error, string.Format(format, args)); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace); }

        static void Write(LogType type, object message, string stackTrace = "")
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine("[" + type + "] " + text + (string.IsNullOrEmpty(stackTrace) ? "" : "\n" + stackTrace));
            Application.RaiseLog(text, stackTrace ?? "", type);
        }
    }

    /// <summary>Kept in PlayerPrefs.json under persistentDataPath; read on first use (a string as it was saved, a date's too), written by Save and at the program's end (EngineHost.Quit).</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> prefs;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        static Dictionary<string, object> Prefs
        {
            get
            {
                if (prefs == null)
                    prefs = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) : new Dictionary<string, object>();
                return prefs;
            }
        }

        public static bool HasKey(string key) { return Prefs.ContainsKey(key); }
        public static void DeleteKey(string key) { Prefs.Remove(key); }
        public static void DeleteAll() { Prefs.Clear(); }
        public static void SetInt(string key, int value) { Prefs[key] = (long)value; }
        public static int GetInt(string key, int defaultValue = 0) { return Prefs.TryGetValue(key, out object v) && v is long l ? (int)l : defaultValue; }
        public static void SetString(string key, string value) { Prefs[key] = value; }
        public static string GetString(string key, string defaultValue = "") { return Prefs.TryGetValue(key, out object v) && v is string s ? s : defaultValue; }
        public static void Save() { File.WriteAllText(FilePath, JsonConvert.SerializeObject(Prefs)); }

        internal static void Reset() { prefs = null; }
    }

    public enum ConnectionTesterStatus { Error = -2, Undetermined = -1, PublicIPIsConnectable = 2 }

    public static class Network
    {
        // Matches Application.internetReachability: the device counts as connected.
        public static ConnectionTesterStatus TestConnection(bool forceTest) { return ConnectionTesterStatus.PublicIPIsConnectable; }
    }

    public enum AndroidActivityIndicatorStyle { DontShow = -1, Large = 0, InversedLarge = 1, Small = 2, InversedSmall = 3 }

    public static class Handheld
    {
        /// <summary>
        /// These do nothing here; on a device they set, show and hide the system's activity
        /// spinner.
        /// </summary>
        public static void SetActivityIndicatorStyle(AndroidActivityIndicatorStyle style) { }
        public static void StartActivityIndicator() { }
        public static void StopActivityIndicator() { }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
