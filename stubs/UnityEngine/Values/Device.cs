// Stand-in for the Unity engine (UnityEngine.Screen, SystemInfo, Caching, LayerMask, Profiler, Rendering.CompareFunction):
// a plain device with a fixed 1920x1080 screen; it reports what the host machine is; the bundle cache is kept in a file.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
        public static float dpi = 326f;
        public static int sleepTimeout { get; set; }
    }

    public enum DeviceType { Unknown, Handheld, Console, Desktop }

    public static class SystemInfo
    {
        public static string deviceModel { get { return "Stand-in device"; } }
        public static string deviceName { get { return Environment.MachineName; } }
        public static DeviceType deviceType { get { return DeviceType.Handheld; } }
        public static string operatingSystem { get { return Environment.OSVersion.VersionString; } }
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20); } }
        public static string processorType { get { return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Unknown"; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static int graphicsDeviceID { get { return 0; } }
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static string graphicsDeviceType { get { return "Null"; } }
        public static string graphicsDeviceVendor { get { return "None"; } }
        public static int graphicsDeviceVendorID { get { return 0; } }
        public static string graphicsDeviceVersion { get { return "NULL 1.0"; } }
        public static int graphicsMemorySize { get { return 0; } }
        public static bool graphicsMultiThreaded { get { return false; } }
        public static int maxTextureSize { get { return 4096; } }
    }

    // The engine's cache of downloaded asset bundles: each bundle (by the file name of its url) and
    // version that WWW.LoadFromCacheOrDownload fetched, kept in UnityCache/Shared/cache.json under
    // persistentDataPath across runs.
    public static class Caching
    {
        static Dictionary<string, List<int>> cached;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "UnityCache", "Shared", "cache.json"); } }

        static Dictionary<string, List<int>> Cached
        {
            get
            {
                if (cached == null)
                    cached = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Dictionary<string, List<int>>>(File.ReadAllText(FilePath)) : new Dictionary<string, List<int>>();
                return cached;
            }
        }

        // The engine names a cached bundle after its url's file name, whatever folder or host it came from.
        static string Name(string url) { return Path.GetFileName(url.Split('?')[0]); }

        public static bool ready { get { return true; } }
        public static bool IsVersionCached(string url, int version) { return Cached.TryGetValue(Name(url), out List<int> versions) && versions.Contains(version); }
        public static bool MarkAsUsed(string url, int version) { return IsVersionCached(url, version); }

        // A bundle's version fetched: kept in the cache.
        internal static void Add(string url, int version)
        {
            if (!Cached.TryGetValue(Name(url), out List<int> versions)) Cached[Name(url)] = versions = new List<int>();
            versions.Add(version);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Cached));
        }

        internal static void Reset() { cached = null; }
    }

    public struct LayerMask
    {
        private static readonly string[] _names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Game", "UICaseBar" };
        public static int NameToLayer(string layerName) { return Array.IndexOf(_names, layerName); }
    }

    public static class Profiler
    {
        public static int maxNumberOfSamplesPerFrame { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}
