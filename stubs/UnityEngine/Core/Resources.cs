// Stand-in for the Unity engine (UnityEngine.Resources, TextAsset, UnityEngine.SceneManagement): assets
// come from EngineHost.ResourcesPath: text files as TextAssets, prefabs and scenes as the component
// lists of manifest.json, and blank placeholders for images, sounds and the like.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public byte[] bytes { get; internal set; }
        public string text { get { return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'); } }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        static JObject manifest;
        static string manifestPath;

        /// <summary>The manifest (EngineHost.ResourcesPath/manifest.json): "prefabs" (path: component list or object with children), "scenes", and "assets" (path: placeholder type); the wiring of serialized fields ("with", "counts", "names", "values", "refs", "positions", "prefab fields") is read by EngineHost.Wire.</summary>
        internal static JObject Manifest
        {
            get
            {
                string path = Path.Combine(EngineHost.ResourcesPath, "manifest.json");
                if (manifest == null || manifestPath != path)
                {
                    manifest = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                    manifestPath = path;
                }
                return manifest;
            }
        }

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }

        public static Object Load(string path, Type type)
        {
            string key = path + "|" + type.FullName;
            if (cache.TryGetValue(key, out Object found) && found) return found;
            return cache[key] = Find(path, type);
        }

        static Object Find(string path, Type type)
        {
            string name = Path.GetFileName(path);
            if (type.IsAssignableFrom(typeof(GameObject)) || typeof(Component).IsAssignableFrom(type))
            {
                JToken entry = Manifest["prefabs"]?[path];
                if (entry is JArray || entry is JObject)
                {
                    if (!prefabs.TryGetValue(path, out GameObject prefab) || !prefab)
                        prefabs[path] = prefab = entry is JArray comps ? EngineHost.Build(name, comps.Select(c => (string)c)) : (GameObject)EngineHost.Build(entry, name);
                    return type == typeof(GameObject) || type == typeof(Object) ? prefab : prefab.GetComponent(type);
                }
                if (type != typeof(Object)) return null;
            }
            if (type.IsAssignableFrom(typeof(TextAsset)))
            {
                string dir = Path.Combine(EngineHost.ResourcesPath, Path.GetDirectoryName(path) ?? "");
                string file = Directory.Exists(dir) ? Directory.GetFiles(dir, name + ".*").FirstOrDefault() : null;
                if (file != null) return new TextAsset { name = name, bytes = File.ReadAllBytes(file) };
                if (type != typeof(Object)) return null;
            }
            if (type == typeof(Object))
            {
                string typeName = (string)Manifest["assets"]?[path];
                if (typeName == null) return null;
                type = EngineHost.ResolveType(typeName);
            }
            return Placeholder(type, name);
        }

        internal static Object Placeholder(Type type, string name)
        {
            if (type.IsAbstract) return null;
            ConstructorInfo ctor = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(c => c.GetParameters().Length).FirstOrDefault();
            if (ctor == null) return null;
            try
            {
                var blank = (Object)ctor.Invoke(ctor.GetParameters().Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray());
                blank.name = name;
                return blank;
            }
            catch (TargetInvocationException)
            {
                return null;
            }
        }

        /// <summary>A bundle's objects, built as assets from the manifest: "bundles": bundle name -> [{ "name", "components" } or textures].</summary>
        internal static IEnumerable<Object> BundleAssets(string bundle)
        {
            return Manifest["bundles"]?[bundle] is JArray items ? items.Select(i => EngineHost.Build(i)).ToList() : null;
        }

        /// <summary>
        /// This completes at once and frees nothing, unlike Unity, which unloads unreferenced
        /// assets over the following frames.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { done = true }; }

        /// <summary>
        /// The body is empty, so the asset stays loaded; Unity frees it and reloads it on next
        /// access.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }

        internal static void Reset()
        {
            foreach (GameObject go in prefabs.Values) Object.DestroyNow(go);
            prefabs.Clear();
            cache.Clear();
            manifest = null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    /// <summary>A load replaces every root object not kept by DontDestroyOnLoad with the manifest's objects for that scene.</summary>
    public static class SceneManager
    {
        static Scene active;
        static readonly List<KeyValuePair<string, AsyncOperation>> pending = new List<KeyValuePair<string, AsyncOperation>>();

        public static Scene GetActiveScene() { return active; }

        public static void LoadScene(string sceneName) { LoadSceneAsync(sceneName); }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            pending.Add(new KeyValuePair<string, AsyncOperation>(sceneName, op));
            return op;
        }

        internal static void ApplyPending()
        {
            while (pending.Count > 0)
            {
                var load = pending[0];
                pending.RemoveAt(0);
                if (!(Resources.Manifest["scenes"]?[load.Key] is JArray roots))
                {
                    Debug.LogError("Scene '" + load.Key + "' couldn't be loaded because it has not been added to the build settings.");
                    continue;
                }
                foreach (GameObject go in EngineHost.objects.ToArray())
                    if (!go.destroyed && go.transform.parent == null && !go.isAsset && !go.dontDestroyOnLoad) Object.DestroyNow(go);
                active = new Scene { name = load.Key };
                Time.levelLoadTime = Time.time;
                List<GameObject> built = roots.Select(r => (GameObject)EngineHost.Build(r)).ToList();
                foreach (GameObject go in built)
                {
                    go.isAsset = false;
                    go.RefreshActive();
                }
                load.Value.done = true;
            }
        }

        internal static void Reset()
        {
            pending.Clear();
            active = new Scene();
        }
    }
}
