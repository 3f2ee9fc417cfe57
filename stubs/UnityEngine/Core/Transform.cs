// Stand-in for the Unity engine (UnityEngine.Transform): the object hierarchy, with
// local values kept and world values computed through the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 _localPosition, _localScale = Vector3.one;
        Quaternion _localRotation = Quaternion.identity;

        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }
        public Vector3 localEulerAngles { get { return _localRotation.eulerAngles; } set { _localRotation = Quaternion.Euler(value); } }

        public Vector3 position
        {
            get { return parentTransform == null ? _localPosition : parentTransform.TransformPoint(_localPosition); }
            set { _localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? _localRotation : parentTransform.rotation * _localRotation; }
            set { _localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        /// <summary>
        /// Scales multiply axis by axis and rotation is ignored; Unity derives lossyScale from the
        /// world matrix, so under a rotated, non-uniformly scaled parent the results differ.
        /// </summary>
        public Vector3 lossyScale { get { return parentTransform == null ? _localScale : Vector3.Scale(parentTransform.lossyScale, _localScale); } }
        public Vector3 right
        {
            get { return rotation * Vector3.right; }
            set
            {
                Vector3 axis = Vector3.Cross(Vector3.right, value);
                rotation = Quaternion.AngleAxis(Vector3.Angle(Vector3.right, value), axis.sqrMagnitude < 1e-12f ? Vector3.up : axis.normalized);
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return parentTransform == null ? v : parentTransform.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentTransform != null) p = parentTransform.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }

        static float Div(float a, float b) { return b == 0f ? 0f : a / b; }

        public void Translate(Vector3 t) { position += rotation * t; }

        public void Rotate(Vector3 euler) { _localRotation = _localRotation * Quaternion.Euler(euler); }

        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z)); }

        // Hierarchy

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }

        public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }

        public int childCount { get { return children.Count; } }

        public Transform GetChild(int index) { return children[index]; }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            SetParentQuiet(p, worldPositionStays);
            gameObject.RefreshActive();
        }

        internal void SetParentQuiet(Transform p, bool worldPositionStays)
        {
            if (p == parentTransform || destroyed) return;
            for (Transform a = p; a != null; a = a.parentTransform) if (a == this) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            AttachRaw(p);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        internal void AttachRaw(Transform p)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = p;
            if (p != null) p.children.Add(this);
        }

        internal void CopyLocal(Transform t)
        {
            _localPosition = t._localPosition;
            _localRotation = t._localRotation;
            _localScale = t._localScale;
        }

        public Transform Find(string name)
        {
            Transform t = this;
            foreach (string part in name.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Transform FindChild(string name) { return Find(name); }

        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
    }
}
