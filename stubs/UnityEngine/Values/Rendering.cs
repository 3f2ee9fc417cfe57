// Stand-in for the Unity engine (UnityEngine.Renderer, SpriteRenderer, MeshRenderer, MeshFilter, Mesh, Material, Shader, Camera):
// nothing is drawn; each keeps the values it is given. Camera maps screen and world with a plain orthographic projection.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        // A renderer carries a blank material, as one in a prefab would.
        private Material _shared = new Material((Shader)null), _own;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get { return _shared; } set { _shared = value; _own = null; } }
        // As in the engine, reading material gives this renderer its own copy of the shared one.
        public Material material
        {
            get
            {
                if (_own == null || _own != _shared) _shared = _own = new Material(_shared);
                return _own;
            }
            set { _shared = _own = value; }
        }

        // World box of the mesh on this object; without a mesh, of a unit quad (a blank sprite).
        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                MeshFilter f = GetComponent<MeshFilter>();
                Bounds local = f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f));
                Vector3 mn = local.min, mx = local.max;
                Bounds b = new Bounds(t.TransformPoint(mn), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { return sharedMesh ?? (sharedMesh = new Mesh()); } set { sharedMesh = value; } }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set
            {
                _vertices = (Vector3[])value.Clone();
                Bounds b = new Bounds(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
                foreach (Vector3 v in _vertices) b.Encapsulate(v);
                bounds = b;
            }
        }
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Bounds bounds { get; private set; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        public Shader(string name) { this.name = name; }
        // No shader files exist: every name finds a blank shader of that name.
        public static Shader Find(string name) { return new Shader(name); }
        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                int id;
                if (!_ids.TryGetValue(name, out id)) _ids[name] = id = _ids.Count + 1;
                return id;
            }
        }
        internal static string IdToName(int id) { lock (_ids) foreach (var p in _ids) if (p.Value == id) return p.Key; return "#" + id; }
    }

    public class Material : Object
    {
        // Copy on write: a clone made by Instantiate shares this table until either side writes.
        private sealed class Table
        {
            public Material owner;
            public Dictionary<string, object> values;
        }
        private Table _table;

        public Material(Shader shader) : this((Material)null) { this.shader = shader; }
        public Material(Material source)
        {
            _table = new Table { owner = this, values = source != null ? new Dictionary<string, object>(source._table.values) : new Dictionary<string, object>() };
            if (source != null) { shader = source.shader; name = source.name; }
        }
        public Shader shader { get; set; }

        private T Get<T>(string key, T fallback) { object v; return _table.values.TryGetValue(key, out v) && v is T ? (T)v : fallback; }
        private void Set(string key, object v)
        {
            if (!ReferenceEquals(_table.owner, this)) _table = new Table { owner = this, values = new Dictionary<string, object>(_table.values) };
            _table.values[key] = v;
        }

        public bool HasProperty(string name) { return _table.values.ContainsKey(name); }
        public void SetColor(string name, Color c) { Set(name, c); }
        public Color GetColor(string name) { return Get(name, Color.clear); }
        public void SetFloat(string name, float f) { Set(name, f); }
        public void SetFloat(int id, float f) { Set(Shader.IdToName(id), f); }
        public float GetFloat(string name) { return Get(name, 0f); }
        public void SetVector(string name, Vector4 v) { Set(name, v); }
        public void SetMatrix(string name, Matrix4x4 m) { Set(name, m); }
        public void SetTexture(string name, Texture t) { Set(name, t); }
        public void SetTexture(int id, Texture t) { Set(Shader.IdToName(id), t); }
        public Texture GetTexture(string name) { return Get<Texture>(name, null); }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Color color { get { return Get("_Color", Color.white); } set { SetColor("_Color", value); } }
    }

    public class Camera : Behaviour
    {
        // Where the camera's view begins, in front of it (the engine's default; an orthographic
        // camera's may lie behind it, as the UI camera's does).
        public float nearClipPlane { get; set; } = 0.3f;
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        // Normalised viewport rectangle.
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int pixelWidth { get { return (int)(rect.width * (targetTexture != null ? targetTexture.width : Screen.width)); } }
        public int pixelHeight { get { return (int)(rect.height * (targetTexture != null ? targetTexture.height : Screen.height)); } }

        // The first enabled camera on an active object tagged "MainCamera", else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (!c.enabled) continue;
                    if (c.gameObject.tag == "MainCamera") return c;
                    if (first == null) first = c;
                }
                return first;
            }
        }

        private float UnitsPerPixel { get { return 2f * orthographicSize / Math.Max(1, pixelHeight); } }
        private Vector2 PixelCenter { get { return new Vector2(rect.x * Screen.width + pixelWidth / 2f, rect.y * Screen.height + pixelHeight / 2f); } }

        // Screen z is the distance in front of the camera, as in the engine.
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            Vector2 c = PixelCenter;
            return transform.position + transform.rotation * new Vector3((p.x - c.x) * UnitsPerPixel, (p.y - c.y) * UnitsPerPixel, p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector2 c = PixelCenter;
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            return new Vector3(local.x / UnitsPerPixel + c.x, local.y / UnitsPerPixel + c.y, local.z);
        }
        public Ray ScreenPointToRay(Vector3 p) { return new Ray(ScreenToWorldPoint(new Vector3(p.x, p.y, nearClipPlane)), transform.rotation * Vector3.forward); }
    }
}
