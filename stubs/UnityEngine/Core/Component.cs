// Stand-in for the Unity engine (UnityEngine.Component, Behaviour, MonoBehaviour, ScriptableObject):
// scripts on a GameObject, with enabled state, coroutines and Invoke run by the stand-in's player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go?.transform; } }

        internal virtual Component CloneRaw() { return (Component)MemberwiseClone(); }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public Component GetComponent(Type type) { return go.GetComponent(type); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return go.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get { return enabledFlag; }
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb && go != null && go.live && mb.awoken && !destroyed)
                {
                    if (value) mb.CallEnable(); else mb.CallDisable();
                }
            }
        }

        public bool isActiveAndEnabled { get { return enabledFlag && go != null && go.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enableCalled;

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                EngineHost.Send(this, "Awake");
            }
            if (enabledFlag && go.live && !destroyed) CallEnable();
        }

        internal void Deactivate()
        {
            CallDisable();
            EngineHost.StopCoroutines(this, null);
        }

        internal void CallEnable()
        {
            if (enableCalled) return;
            enableCalled = true;
            EngineHost.Send(this, "OnEnable");
        }

        internal void CallDisable()
        {
            if (!enableCalled) return;
            enableCalled = false;
            EngineHost.Send(this, "OnDisable");
        }

        public Coroutine StartCoroutine(IEnumerator routine) { return EngineHost.StartCoroutine(this, routine, null); }

        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            object r = value == null ? EngineHost.Send(this, methodName) : EngineHost.Send(this, methodName, value);
            return r is IEnumerator e ? EngineHost.StartCoroutine(this, e, methodName) : null;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }

        public void StopCoroutine(IEnumerator routine) { EngineHost.StopCoroutines(this, c => c.stack.Count > 0 && c.stack[0] == routine); }

        public void StopCoroutine(string methodName) { EngineHost.StopCoroutines(this, c => c.method == methodName); }

        public void StopAllCoroutines() { EngineHost.StopCoroutines(this, null); }

        public void Invoke(string methodName, float time) { EngineHost.invokes.Add((this, methodName, Time.time + time)); }
    }

    /// <summary>
    /// Empty here: Unity's CreateInstance and its life-cycle messages are not available.
    /// </summary>
    public class ScriptableObject : Object
    {
    }
}
