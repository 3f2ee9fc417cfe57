// Stand-in for the Unity engine (UnityEngine.GameObject): carries components, is active or not in
// its hierarchy, and drives the life-cycle messages of its scripts as it becomes active or is destroyed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeFlag = true, live, isAsset, dontDestroyOnLoad;
        Transform _transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            live = !asset;
            EngineHost.objects.Add(this);
            _transform = (Transform)Attach(new Transform());
        }

        public Transform transform { get { return _transform; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any value is accepted here, where Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, where Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return activeFlag; } }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeFlag) return false;
                Transform p = _transform.parentTransform;
                return p == null ? !isAsset : p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // A destroyed object is ignored here, where Unity throws MissingReferenceException.
            if (destroyed || activeFlag == value) return;
            activeFlag = value;
            RefreshActive();
        }

        // Fires Awake/OnEnable/OnDisable for every object below whose activeInHierarchy changed.
        internal void RefreshActive()
        {
            bool now = activeInHierarchy;
            if (now != live)
            {
                live = now;
                foreach (Component c in components.ToArray())
                {
                    if (live != now) return;
                    if (c.destroyed) continue;
                    if (c is MonoBehaviour mb) { if (now) mb.Activate(); else mb.Deactivate(); }
                }
            }
            foreach (Transform child in _transform.children.ToArray()) child.gameObject.RefreshActive();
        }

        // Components

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { r.m_Type0, r.m_Type1 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            EngineHost.Wire(c);
            if (live && c is MonoBehaviour mb && !mb.destroyed) mb.Activate();
            return c;
        }

        internal Component Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EngineHost.behaviours.Add(mb);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (live) mb.Deactivate();
                if (mb.awoken) EngineHost.Send(mb, "OnDestroy");
                EngineHost.behaviours.Remove(mb);
            }
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyHierarchy()
        {
            Transform p = _transform.parentTransform;
            if (p != null) p.children.Remove(_transform);
            DestroyTree();
        }

        // The whole hierarchy's scripts hear OnDisable and OnDestroy while it still stands (a parent's
        // OnDestroy may reach its children's components); then every object of it is gone.
        void DestroyTree()
        {
            CloseTree();
            RemoveTree();
        }

        void CloseTree()
        {
            foreach (Transform child in _transform.children.ToArray()) child.gameObject.CloseTree();
            if (live)
            {
                live = false;
                foreach (Component c in components.ToArray()) if (c is MonoBehaviour mb) mb.Deactivate();
            }
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.awoken) EngineHost.Send(mb, "OnDestroy");
                if (c is MonoBehaviour b) EngineHost.behaviours.Remove(b);
            }
        }

        void RemoveTree()
        {
            foreach (Transform child in _transform.children.ToArray()) child.gameObject.RemoveTree();
            foreach (Component c in components) c.destroyed = true;
            destroyed = true;
            EngineHost.objects.Remove(this);
        }

        // A not yet placed copy of this hierarchy (components created, their fields copied by the caller).
        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var go = new GameObject(name, true) { activeFlag = activeFlag, layer = layer, tag = tag };
            map[this] = go;
            map[_transform] = go._transform;
            go._transform.CopyLocal(_transform);
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                Component n = c is MonoBehaviour ? (Component)Activator.CreateInstance(c.GetType(), true) : c.CloneRaw();
                if (n is Behaviour nb) nb.enabledFlag = ((Behaviour)c).enabledFlag;
                map[c] = go.Attach(n);
            }
            foreach (Transform child in _transform.children)
            {
                GameObject cc = child.gameObject.CopyTree(map);
                cc.isAsset = false;
                cc._transform.AttachRaw(go._transform);
            }
            return go;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() { return components.Where(c => !c.destroyed).OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        // As the engine documents: the object itself is always searched, even when inactive; its
        // children only when active in the hierarchy, unless includeInactive.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>(GetComponents<T>());
            foreach (Transform child in _transform.children) child.gameObject.Collect(list, includeInactive);
            return list.ToArray();
        }

        bool ActiveChain() { return activeFlag && (_transform.parentTransform == null || _transform.parentTransform.gameObject.ActiveChain()); }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !ActiveChain()) return;
            list.AddRange(GetComponents<T>());
            foreach (Transform child in _transform.children) child.gameObject.Collect(list, includeInactive);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (GameObject root in EngineHost.objects.ToArray())
                    if (root.activeInHierarchy && root._transform.parentTransform == null && root.name == parts[0])
                    {
                        Transform t = root._transform.Find(parts[1]);
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            return EngineHost.objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
        }
    }
}
