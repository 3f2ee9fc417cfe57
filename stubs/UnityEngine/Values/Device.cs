// Stand-in for the Unity engine (UnityEngine.Screen, SystemInfo, Caching, LayerMask, Profiler, Rendering.CompareFunction):
// a plain device with a fixed 1920x1080 screen; it reports what the host machine is.
using System;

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

    // Downloaded asset bundles are not kept between runs: nothing is ever cached.
    public static class Caching
    {
        public static bool ready { get { return true; } }
        public static bool IsVersionCached(string url, int version) { return false; }
        public static bool MarkAsUsed(string url, int version) { return false; }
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
