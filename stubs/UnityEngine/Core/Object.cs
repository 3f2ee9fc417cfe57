// Stand-in for the Unity engine (UnityEngine.Object): base of every engine object, with the engine's
// rule that a destroyed object compares equal to null, and Destroy/Instantiate/Find.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string _name = "";

        public string name
        {
            get { return this is Component c && (object)c.gameObject != null ? c.gameObject.name : _name; }
            set { if (this is Component c && (object)c.gameObject != null) c.gameObject.name = value; else _name = value ?? ""; }
        }

        static bool Alive(Object o) { return (object)o != null && !o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            return !la || !lb ? !la && !lb : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return Alive(o); }

        public override bool Equals(object o) { return o is Object u ? this == u : o == null && !Alive(this); }

        public override int GetHashCode() { return base.GetHashCode(); }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // Destroy

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineHost.pendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) { DestroyNow(obj); }

        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform t) Debug.LogError("Can't destroy Transform component of '" + t.name + "'.");
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // Instantiate

        public static Object Instantiate(Object original) { return Clone(original, null, false, null, null); }

        public static Object Instantiate(Object original, Transform parent) { return Clone(original, parent, false, null, null); }

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) { return Clone(original, parent, worldPositionStays, null, null); }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Clone(original, null, true, position, rotation); }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) { return Clone(original, parent, true, position, rotation); }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null, false, null, null); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent, false, null, null); }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Clone(original, parent, worldPositionStays, null, null); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Clone(original, null, true, position, rotation); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Clone(original, parent, true, position, rotation); }

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // A source that is neither a GameObject nor a Component is copied shallowly here,
                // so its reference fields stay shared with the original; Unity copies the
                // serialized data of such objects (a ScriptableObject, say) into an independent
                // instance.
                Object copy = (Object)original.MemberwiseClone();
                copy._name = original._name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = source.CopyTree(map);
            clone.name = source.name + "(Clone)";
            clone.isAsset = false;
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform))
                    CopySerializedFields(c, (Component)pair.Value, map);
            Transform t = clone.transform;
            if (parent != null) t.SetParentQuiet(parent, worldStays);
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;
            clone.RefreshActive();
            return original is GameObject ? (Object)clone : map[original];
        }

        // Serialized state, as the engine's serializer sees it: public or [SerializeField] fields.
        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsInitOnly && !f.IsNotSerialized
                        && !typeof(Delegate).IsAssignableFrom(f.FieldType) && !typeof(IDictionary).IsAssignableFrom(f.FieldType))
                        yield return f;
        }

        static void CopySerializedFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType()))
                f.SetValue(to, CloneValue(f.GetValue(from), map, 0));
        }

        static object CloneValue(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null field of a serializable class type stays null in this stub, whereas Unity's
            // serializer gives the clone a fresh instance of that class.
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a)
            {
                Array na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CloneValue(a.GetValue(i), map, depth), i);
                return na;
            }
            Type t = v.GetType();
            if (v is IList l && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList nl = (IList)Activator.CreateInstance(t);
                foreach (object e in l) nl.Add(CloneValue(e, map, depth));
                return nl;
            }
            // Nesting stops after 8 levels, and deeper values keep the original reference; Unity's
            // serializer limit is 10 levels.
            if (t.IsDefined(typeof(SerializableAttribute), false) && depth < 8 && t.GetConstructor(Type.EmptyTypes) != null)
            {
                object n = Activator.CreateInstance(t);
                foreach (FieldInfo f in SerializedFields(t)) f.SetValue(n, CloneValue(f.GetValue(v), map, depth + 1));
                return n;
            }
            // The clone gets this same reference for a class not marked Serializable; Unity does
            // not serialize such a field, so its clone keeps its own initial value.
            return v;
        }

        // Find

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }

        public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }

        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }

        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject go in EngineHost.objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.components) if (type.IsInstanceOfType(c)) found.Add(c);
            }
            return found.ToArray();
        }
    }
}
