// Stand-in for the Unity engine (UnityEngine.Collider, BoxCollider, Rigidbody, Physics): no physics engine runs; rays are tested
// for real against the axis-aligned world box of each enabled collider on an active object.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        protected virtual Bounds LocalBounds { get { return new Bounds(Vector3.zero, Vector3.one); } }

        // World box of the local box, ignoring rotation.
        public Bounds bounds
        {
            get
            {
                Vector3 s = Vector3.Scale(LocalBounds.size, transform.lossyScale);
                return new Bounds(transform.TransformPoint(LocalBounds.center), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            Bounds b = bounds;
            float d;
            if (!enabled || !gameObject.activeInHierarchy || !b.IntersectRay(ray, out d) || d > maxDistance) return false;
            Vector3 p = ray.origin + ray.direction * d, size = b.size;
            hitInfo = new RaycastHit
            {
                collider = this, point = p, distance = d,
                textureCoord = new Vector2(size.x > 0f ? (p.x - b.min.x) / size.x : 0f, size.y > 0f ? (p.y - b.min.y) / size.y : 0f)
            };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Bounds LocalBounds { get { return new Bounds(center, size); } }
    }

    // A collider's hits report the object of the nearest Rigidbody above it (a compound collider).
    public class Rigidbody : Component { }

    public static class Physics
    {
        // Layer 2 ("Ignore Raycast") is left out unless asked for.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask = ~(1 << 2))
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                RaycastHit h;
                if ((layerMask & (1 << c.gameObject.layer)) != 0 && c.Raycast(ray, out h, maxDistance)) hits.Add(h);
            }
            return hits.ToArray();
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            RaycastHit[] hits = RaycastAll(ray, maxDistance);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Ray ray, float maxDistance, int layerMask) { return RaycastAll(ray, maxDistance, layerMask).Length > 0; }
    }
}
