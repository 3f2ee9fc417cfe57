// Stand-in for the Unity engine's player loop: EngineHost does what the engine does between the
// game's scripts (life-cycle messages, coroutines, destroys, scene loads, input), driven by the
// host or a test one simulated frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class EngineHost
    {
        public static float FrameTime = 1f / 30f;
        public static string ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
        /// <summary>Application.dataPath: the build's folder, or the project's assets folder where the host does the editor's part.</summary>
        public static string DataPath = AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string StreamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string PersistentDataPath = Path.Combine(Path.GetTempPath(), "engine-host", "persistent");
        public static string TemporaryCachePath = Path.Combine(Path.GetTempPath(), "engine-host", "cache");

        /// <summary>Exceptions thrown by the game's callbacks and coroutines (logged, not rethrown, as the engine does).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>Set once the game calls Application.Quit: on a device the app ends, so the host ends the program.</summary>
        public static bool QuitRequested { get; internal set; }

        public static event Action<Vector2> Tapped;
        public static event Action<Vector2, Vector2> Dragged;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
        internal static readonly List<(MonoBehaviour mb, string method, float time)> invokes = new List<(MonoBehaviour, string, float)>();
        internal static readonly List<Task> webTasks = new List<Task>();
        internal static readonly Queue<Action> inputFrames = new Queue<Action>();
        internal static bool endOfFrame;
        static int wireDepth;
        // The fields whose blank objects are being made, innermost last.
        static readonly Stack<string> making = new Stack<string>();

        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) if (go.transform.parent == null) Object.DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            invokes.Clear();
            inputFrames.Clear();
            Exceptions.Clear();
            Input.Clear();
            GUI.Reset();
            Time.Reset();
            Resources.Reset();
            SceneManagement.SceneManager.Reset();
            PlayerPrefs.Reset();
            Caching.Reset();
            QuitRequested = false;
        }

        /// <summary>The program's end (the host's quit, or after Application.Quit): the engine writes PlayerPrefs to disk, as it does when the app ends.</summary>
        public static void Quit()
        {
            PlayerPrefs.Save();
        }

        public static void RunFrames(int n) { for (int i = 0; i < n; i++) Step(); }

        public static bool RunUntil(Func<bool> done, int maxFrames = 100000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Step();
            }
            return done();
        }

        /// <summary>One frame: clock, input, Start, Update, coroutines, animators, LateUpdate, OnGUI, end of frame, destroys.</summary>
        public static void Step()
        {
            lock (webTasks)
            {
                webTasks.RemoveAll(t => t.IsCompleted);
                if (webTasks.Count > 0) Task.WaitAny(webTasks.ToArray(), (int)(FrameTime * 1000));
            }
            Time.Advance(FrameTime);
            Input.Clear();
            if (inputFrames.Count > 0) inputFrames.Dequeue()();
            SceneManagement.SceneManager.ApplyPending();

            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.started && Runs(mb))
                {
                    mb.started = true;
                    if (Send(mb, "Start") is IEnumerator e) StartCoroutine(mb, e, "Start");
                }
            foreach (MonoBehaviour mb in behaviours.ToArray()) if (mb.started && Runs(mb)) Send(mb, "Update");
            foreach (var inv in invokes.ToArray())
                if (Time.time >= inv.time)
                {
                    invokes.Remove(inv);
                    if (inv.mb) Send(inv.mb, inv.method);
                }
            RunCoroutines();
            Animator.StepAll();
            foreach (MonoBehaviour mb in behaviours.ToArray()) if (mb.started && Runs(mb)) Send(mb, "LateUpdate");
            GUI.BeginPass();
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb.started && Runs(mb))
                {
                    GUI.drawer = mb.name;
                    Send(mb, "OnGUI");
                }
            GUI.EndPass();
            endOfFrame = true;
            RunCoroutines();
            endOfFrame = false;

            foreach (var d in pendingDestroys.ToArray())
                if (Time.time >= d.Value)
                {
                    pendingDestroys.Remove(d);
                    Object.DestroyNow(d.Key);
                }
            SceneManagement.SceneManager.ApplyPending();
        }

        static bool Runs(MonoBehaviour mb) { return !mb.destroyed && mb.enabledFlag && mb.go.live; }

        /// <summary>A finger's tap at a screen point: the UI plugin's item hit there takes the click (see ItemAt), and the touch reaches the game's input.</summary>
        public static void Tap(Vector2 screenPos)
        {
            tk2dUIItem item = ItemAt(screenPos);
            if (item != null) Click(item);
            inputFrames.Enqueue(() => Input.Press(screenPos, TouchPhase.Began));
            inputFrames.Enqueue(() => Input.Release(screenPos));
            Guard(() => Tapped?.Invoke(screenPos));
        }

        public static void Drag(Vector2 from, Vector2 to)
        {
            inputFrames.Enqueue(() => Input.Press(from, TouchPhase.Began));
            inputFrames.Enqueue(() => Input.Press(to, TouchPhase.Moved));
            inputFrames.Enqueue(() => Input.Release(to));
            Guard(() => Dragged?.Invoke(from, to));
        }

        /// <summary>A key pressed in one frame and released in the next (Android's back button is KeyCode.Escape).</summary>
        public static void PressKey(KeyCode key)
        {
            inputFrames.Enqueue(() => Input.Key(key, true));
            inputFrames.Enqueue(() => Input.Key(key, false));
        }

        /// <summary>The application paused (true) or resumed (false): OnApplicationPause on every running script.</summary>
        public static void ApplicationPause(bool paused)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray()) if (Runs(mb)) Send(mb, "OnApplicationPause", paused);
        }

        /// <summary>Clicks the tk2dUIItem on the active object of that name (or, where it has none, the first under it: a tap on an object lands on its children's colliders), else taps the immediate-mode GUI button of that label; false if there is none, or its item takes no tap now.</summary>
        public static bool Click(string objectName)
        {
            tk2dUIItem item = objects.Where(go => go.name == objectName && go.activeInHierarchy).Select(go => go.GetComponent<tk2dUIItem>() ?? go.GetComponentInChildren<tk2dUIItem>()).FirstOrDefault(i => i != null);
            if (item == null) return GUI.Tap(objectName);
            return Click(item);
        }

        /// <summary>
        /// The item a tap at that screen point reaches, as the UI plugin casts a ray from the camera:
        /// the nearest of those whose collider it hits (an item with none, whose blank object has no
        /// art, stands as the default collider's unit box at its place); null where none is hit.
        /// </summary>
        public static tk2dUIItem ItemAt(Vector2 screenPos)
        {
            Camera camera = Camera.main;
            if (camera == null) return null;
            Ray ray = camera.ScreenPointToRay(screenPos);
            tk2dUIItem nearest = null;
            float distance = float.MaxValue;
            foreach (tk2dUIItem item in Items())
            {
                Collider box = item.GetComponent<Collider>() ?? new Collider { go = item.gameObject };
                if (box.Raycast(ray, out RaycastHit hit, float.MaxValue) && hit.distance < distance)
                {
                    nearest = item;
                    distance = hit.distance;
                }
            }
            return nearest;
        }

        /// <summary>The tk2dUIItems a tap reaches now, in the order of their objects (as FindObjectsOfType).</summary>
        public static tk2dUIItem[] Items()
        {
            return Object.FindObjectsOfType<tk2dUIItem>().Where(i => i.TakesTap).ToArray();
        }

        /// <summary>The labels of the immediate-mode GUI buttons and toggles a tap reaches now, with what a toggle shows ("[x] LABEL" when on, "[ ] LABEL" when off; null for a button).</summary>
        public static (string label, string text)[] GuiButtons()
        {
            return GUI.Buttons();
        }

        /// <summary>The immediate-mode GUI labels drawn last frame, with the name of the object that drew each.</summary>
        public static (string name, string text)[] GuiTexts()
        {
            return GUI.Texts();
        }

        /// <summary>Clicks the given tk2dUIItem, as Click does the first of a name; false if it takes no tap now (see tk2dUIItem.SimulateClick).</summary>
        public static bool Click(tk2dUIItem item)
        {
            if (!item.TakesTap) return false;
            Guard(item.SimulateClick);
            return true;
        }

        // Input reaches the game from the engine's loop, where a handler's exception is logged, not thrown.
        internal static void Guard(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        // Messages: called by name, private ones and inherited ones included, as the engine does.

        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();

        internal static object Send(MonoBehaviour mb, string name, params object[] args)
        {
            Type type = mb.GetType();
            if (!methods.TryGetValue((type, name, args.Length), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
                methods[(type, name, args.Length)] = m;
            }
            if (m == null) return null;
            try
            {
                return m.Invoke(mb, args);
            }
            catch (TargetInvocationException e)
            {
                Report(e.InnerException);
                return null;
            }
        }

        internal static void Report(Exception e)
        {
            Exceptions.Add(e);
            Debug.LogException(e);
        }

        // Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine, string method)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (mb.go == null || !mb.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = mb, method = method };
            c.stack.Add(routine);
            coroutines.Add(c);
            Resume(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour mb, Func<Coroutine, bool> match)
        {
            foreach (Coroutine c in coroutines) if (c.owner == mb && (match == null || match(c))) c.done = true;
        }

        static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray()) if (!c.done && Ready(c)) Resume(c);
            coroutines.RemoveAll(c => c.done);
        }

        static bool Ready(Coroutine c)
        {
            if (c.wait is WaitForEndOfFrame) return endOfFrame && Time.frameCount >= c.endFrame;
            if (endOfFrame) return false;
            if (c.wait is Coroutine inner) return inner.done;
            if (Time.frameCount <= c.yieldFrame) return false;
            if (c.wait is WaitForSeconds) return Time.time >= c.resumeAt;
            if (c.wait is AsyncOperation op) return op.isDone;
            if (c.wait is CustomYieldInstruction custom) return !custom.keepWaiting;
            return true;
        }

        static void Resume(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack[c.stack.Count - 1];
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    c.done = true;
                    Report(e);
                    return;
                }
                if (c.done) return;
                if (!more)
                {
                    c.stack.RemoveAt(c.stack.Count - 1);
                    if (c.stack.Count > 0) continue;
                    c.done = true;
                    if (!endOfFrame) foreach (Coroutine waiter in coroutines.ToArray()) if (!waiter.done && waiter.wait == c) Resume(waiter);
                    return;
                }
                object y = top.Current;
                // A custom yield instruction is waited on from the next frame, as the engine does.
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    c.stack.Add(nested);
                    continue;
                }
                c.wait = y;
                c.yieldFrame = Time.frameCount;
                c.endFrame = endOfFrame ? Time.frameCount + 1 : Time.frameCount;
                if (y is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
                return;
            }
        }

        // Serialized fields: blank stand-ins for the references a scene or prefab file would hold.

        internal static void Wire(Component c)
        {
            if (!(c is MonoBehaviour) || wireDepth >= 5) return;
            wireDepth++;
            try
            {
                foreach (FieldInfo f in Object.SerializedFields(c.GetType()))
                {
                    // Values a scene file sets (manifest "values": "Type.field" -> value, or the Resources path of an asset;
                    // for a component, {"property": value} sets those of the component the field holds).
                    Newtonsoft.Json.Linq.JToken set = Resources.Manifest["values"]?[f.DeclaringType.Name + "." + f.Name];
                    if (set != null && !(set is Newtonsoft.Json.Linq.JObject)) f.SetValue(c, set.Type == Newtonsoft.Json.Linq.JTokenType.String && typeof(Object).IsAssignableFrom(f.FieldType) ? Resources.Load((string)set, f.FieldType) : set.ToObject(f.FieldType));
                    // References a scene file holds to other objects of the same prefab (manifest "refs": "Type.field" -> a
                    // path from the component's object, or a list of them for an array: "" the object itself, "../X" a sibling,
                    // "X/Y" the blank object Y made inside X, X made blank where no field has made it yet).
                    if (Resources.Manifest["refs"]?[f.DeclaringType.Name + "." + f.Name] is Newtonsoft.Json.Linq.JToken path) f.SetValue(c, Refer(c.transform, path, f.FieldType, f.DeclaringType.Name + "." + f.Name));
                    object v = f.GetValue(c);
                    if (v == null || v is Object o && !o)
                    {
                        object blank = Blank(f.FieldType, f.Name, c.transform, f.DeclaringType.Name + "." + f.Name);
                        if (blank != null) f.SetValue(c, blank);
                    }
                    // Where the scene file places the object a field holds (manifest "positions": "Type.field" -> local [x, y, z]).
                    if (Resources.Manifest["positions"]?[f.DeclaringType.Name + "." + f.Name] is Newtonsoft.Json.Linq.JArray place && place.Count == 3 && !(place[0] is Newtonsoft.Json.Linq.JArray))
                        (f.GetValue(c) is GameObject placed ? placed.transform : ((Component)f.GetValue(c)).transform).localPosition = new Vector3((float)place[0], (float)place[1], (float)place[2]);
                    if (set is Newtonsoft.Json.Linq.JObject props && f.GetValue(c) is Component held)
                        foreach (Newtonsoft.Json.Linq.JProperty p in props.Properties()) SetProperty(held, p);
                }
            }
            finally
            {
                wireDepth--;
            }
        }

        // A property a scene or prefab file sets on a component ("property": value).
        static void SetProperty(Component held, Newtonsoft.Json.Linq.JProperty p)
        {
            PropertyInfo pi = held.GetType().GetProperty(p.Name);
            pi.SetValue(held, p.Value.ToObject(pi.PropertyType));
        }

        static object Refer(Transform from, Newtonsoft.Json.Linq.JToken path, Type t, string field)
        {
            if (path is Newtonsoft.Json.Linq.JArray list)
            {
                Array a = Array.CreateInstance(t.GetElementType(), list.Count);
                for (int i = 0; i < list.Count; i++) a.SetValue(Refer(from, list[i], t.GetElementType(), field + i), i);
                return a;
            }
            Transform target = from;
            string[] parts = ((string)path).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length && target != null; i++)
            {
                Transform next = parts[i] == ".." ? target.parent : target.Find(parts[i]);
                if (next == null && i == parts.Length - 1) return Blank(t, parts[i], target, field);
                // An object the path passes through that no field has made yet: the scene file holds it.
                if (next == null && parts[i] != "..") next = ((GameObject)Blank(typeof(GameObject), parts[i], target, field)).transform;
                target = next;
            }
            if (target == null) throw new InvalidOperationException("Manifest refs name no object: " + path);
            if (t == typeof(GameObject)) return target.gameObject;
            // The component the scene file places on that object (an animator added there runs this field's controller).
            Component held = target.GetComponent(t) ?? target.gameObject.AddComponent(t);
            if (held is Animator animator && animator.controller == null) animator.controller = field;
            return held;
        }

        static object Blank(Type t, string name, Transform parent, string field)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray)
            {
                // Arrays a scene file fills (manifest "counts": "Type.field" -> number of blank elements, or
                // "names": "Type.field" -> the elements' object names, which the code looks them up by); else empty.
                var names = Resources.Manifest["names"]?[field] as Newtonsoft.Json.Linq.JArray;
                int n = names?.Count ?? (int?)Resources.Manifest["counts"]?[field] ?? 0;
                Array a = Array.CreateInstance(t.GetElementType(), n);
                for (int i = 0; i < n; i++) a.SetValue(Blank(t.GetElementType(), names != null ? (string)names[i] : name + i, parent, field + i), i);
                // Where the scene file places the elements (manifest "positions": "Type.field" -> local [x, y, z] of each).
                if (Resources.Manifest["positions"]?[field] is Newtonsoft.Json.Linq.JArray places)
                    for (int i = 0; i < n && i < places.Count; i++)
                    {
                        Transform e = a.GetValue(i) is GameObject g ? g.transform : ((Component)a.GetValue(i)).transform;
                        e.localPosition = new Vector3((float)places[i][0], (float)places[i][1], (float)places[i][2]);
                    }
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
            // An abstract field (or a base class one) holds the concrete type the scene file names first in "with" (e.g. a Collider field, a BoxCollider).
            if (Resources.Manifest["with"]?[field] is Newtonsoft.Json.Linq.JArray concrete && (t.IsAbstract || t.IsAssignableFrom(ResolveType((string)concrete[0])))) t = ResolveType((string)concrete[0]);
            if (t.IsAbstract || t.IsInterface || t.ContainsGenericParameters) return null;
            if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t))
            {
                if (typeof(Transform).IsAssignableFrom(t) && t != typeof(Transform)) return null;
                var go = new GameObject(name, true);
                // A field that holds a prefab (manifest "prefab fields") gets a blank asset, kept out of the scene.
                if (!(Resources.Manifest["prefab fields"] is Newtonsoft.Json.Linq.JArray prefabFields && prefabFields.Any(p => (string)p == field)))
                {
                    go.transform.AttachRaw(parent);
                    go.isAsset = false;
                }
                Object result;
                making.Push(field);
                try
                {
                    result = t == typeof(GameObject) ? go : t == typeof(Transform) ? go.transform : (Object)go.AddComponent(t);
                    // Components a scene file keeps beside this one (manifest "with": "Type.field" or type name -> component types).
                    if ((Resources.Manifest["with"]?[field] ?? Resources.Manifest["with"]?[t.Name]) is Newtonsoft.Json.Linq.JArray with) foreach (var w in with) if (go.GetComponent(ResolveType((string)w)) == null) go.AddComponent(ResolveType((string)w));
                }
                finally
                {
                    making.Pop();
                }
                // An animator runs the controller the manifest gives for this field ("animators"); inside an object made
                // for another field, the one given for "Outer.field/Type.field" where there is one (that object's own controller).
                string nested = making.Count > 0 ? making.Peek() + "/" + field : null;
                foreach (Animator animator in go.GetComponents<Animator>()) animator.controller = nested != null && Resources.Manifest["animators"]?[nested] != null ? nested : field;
                go.RefreshActive();
                return result;
            }
            if (typeof(Object).IsAssignableFrom(t)) return Resources.Placeholder(t, name);
            bool serializable = t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !t.FullName.StartsWith("System.");
            if (!serializable || t.GetConstructor(Type.EmptyTypes) == null) return null;
            // The serializer also fills a nested class's unset strings, arrays, lists and nested classes.
            object inst = Activator.CreateInstance(t);
            foreach (FieldInfo f in Object.SerializedFields(t))
                if (f.GetValue(inst) == null && !typeof(Object).IsAssignableFrom(f.FieldType) && f.FieldType != t) f.SetValue(inst, Blank(f.FieldType, f.Name, parent, t.Name + "." + f.Name));
            return inst;
        }

        // Types named in the manifest: full name first, then simple name, across loaded assemblies.

        static Dictionary<string, Type> types;

        internal static Type ResolveType(string name)
        {
            if (types == null || !types.ContainsKey(name))
            {
                try { Assembly.Load("Game"); } catch (Exception) { }
                types = new Dictionary<string, Type>();
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] all;
                    try { all = a.GetTypes(); } catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
                    foreach (Type t in all.Where(t => typeof(Object).IsAssignableFrom(t)))
                    {
                        types[t.FullName] = t;
                        if (!types.ContainsKey(t.Name)) types[t.Name] = t;
                    }
                }
            }
            if (!types.TryGetValue(name, out Type found)) throw new TypeLoadException("Manifest names an unknown type: " + name);
            return found;
        }

        internal static GameObject Build(string name, IEnumerable<string> components)
        {
            var go = new GameObject(name, true);
            // A type listed n times gets n components (e.g. two AudioSources); one already added by RequireComponent counts.
            var listed = new List<Type>();
            foreach (string c in components)
            {
                Type t = ResolveType(c);
                listed.Add(t);
                if (go.GetComponents<Component>().Count(x => t.IsInstanceOfType(x)) < listed.Count(x => x == t)) go.AddComponent(t);
            }
            return go;
        }

        // A manifest object { "name", "components", "position": [x, y, z] (local), "values": {property: value}, "children": [objects] }; in a
        // bundle, { "name", "texture": [] } is a blank texture, or with [x, y, w, h] one clear outside that pixel rectangle.
        internal static Object Build(Newtonsoft.Json.Linq.JToken item, string name = null)
        {
            name = (string)item["name"] ?? name;
            // A bundle's text asset, read from a file under Resources.
            if (item["text"] != null) return new TextAsset { name = name, bytes = Resources.Load<TextAsset>((string)item["text"]).bytes };
            if (item["texture"] is Newtonsoft.Json.Linq.JArray r)
            {
                var tex = (Texture2D)Resources.Placeholder(typeof(Texture2D), name);
                Color32[] px = tex.GetPixels32();
                for (int i = 0; i < px.Length && r.Count == 4; i++)
                    if (i % tex.width < (int)r[0] || i % tex.width >= (int)r[0] + (int)r[2] || i / tex.width < (int)r[1] || i / tex.width >= (int)r[1] + (int)r[3]) px[i].a = 0;
                tex.SetPixels32(px);
                return tex;
            }
            GameObject go = Build(name, item["components"]?.Select(c => (string)c) ?? new string[0]);
            if (item["position"] is Newtonsoft.Json.Linq.JArray p) go.transform.localPosition = new Vector3((float)p[0], (float)p[1], (float)p[2]);
            // Values the prefab file sets on its components ("values": property -> value, e.g. a text's "text").
            foreach (Newtonsoft.Json.Linq.JProperty v in (item["values"] as Newtonsoft.Json.Linq.JObject)?.Properties() ?? Enumerable.Empty<Newtonsoft.Json.Linq.JProperty>())
                SetProperty(go.GetComponents<Component>().First(c => c.GetType().GetProperty(v.Name) != null), v);
            foreach (var child in item["children"] ?? new Newtonsoft.Json.Linq.JArray())
            {
                var c = (GameObject)Build(child);
                c.transform.AttachRaw(go.transform);
                c.isAsset = false;
            }
            return go;
        }
    }
}
