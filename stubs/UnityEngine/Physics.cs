// Stand-in for the Unity engine (Physics queries over colliders' world bounds, colliders, rigidbodies, layers): plain, for running the mod outside the game.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        // The layer names this stand-in knows: Unity's built-in ones.
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        private int m_Mask;
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new() { m_Mask = i };
        /// <summary>
        /// Only Unity's built-in layer names are known here, so any layer from 6 to 31 gives an
        /// empty string, where Unity returns the name the project set for it.
        /// </summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> Reg = new();
        private int _cv = -1;
        internal bool _has, _ca;
        internal Bounds _cb;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => _go?.GetComponentInParent<Rigidbody>(true);
        internal override void OnAttach() => Reg.Add(this);
        internal override void OnCopied() => _cv = -1;

        // The collider's own box in its object's space; false when it has no shape.
        internal virtual bool Box(out Vector3 center, out Vector3 size) { center = default; size = default; return false; }
        internal void Refresh()
        {
            if (_cv == Transform.Ver || _dead) return;
            _cv = Transform.Ver;
            _ca = _go.activeInHierarchy;
            _has = Box(out Vector3 c, out Vector3 s);
            _cb = _has ? Renderer.WorldBox(transform, c, s) : new Bounds(transform.position, Vector3.zero);
        }
        // The world box whatever the enabled state (the bake uses it).
        internal Bounds Raw { get { Refresh(); return _cb; } }
        internal bool Usable { get { if (_dead) return false; Refresh(); return enabled && _ca && _has; } }
        public Bounds bounds => Usable ? _cb : default;
    }

    public class BoxCollider : Collider
    {
        private Vector3 _c, _s = Vector3.one;
        /// <summary>
        /// These setters only store values here, whereas Unity's BoxCollider center and size can
        /// also be read back.
        /// </summary>
        public Vector3 center { set { _c = value; Transform.Ver++; } }
        public Vector3 size { set { _s = value; Transform.Ver++; } }
        internal override bool Box(out Vector3 c, out Vector3 s) { c = _c; s = _s; return true; }
    }

    public class SphereCollider : Collider
    {
        // Unity's default sphere (centre at the origin, radius 0.5): nothing changes it.
        internal override bool Box(out Vector3 c, out Vector3 s) { c = Vector3.zero; s = Vector3.one; return true; }
    }

    public class CapsuleCollider : Collider
    {
        private Vector3 _c;
        private float _r = 0.5f, _h = 2f;
        public Vector3 center { set { _c = value; Transform.Ver++; } }
        public float radius { set { _r = value; Transform.Ver++; } }
        public float height { set { _h = value; Transform.Ver++; } }
        // Along Y, Unity's default direction (nothing changes it).
        internal override bool Box(out Vector3 c, out Vector3 s)
        {
            c = _c; s = new Vector3(_r * 2f, Math.Max(_h, _r * 2f), _r * 2f);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        private Mesh _m;
        /// <summary>
        /// This is write-only here, whereas Unity's sharedMesh can also be read.
        /// </summary>
        public Mesh sharedMesh { set { _m = value; Transform.Ver++; } }
        internal Mesh Mesh => Dead(_m) ? null : _m;
        internal override bool Box(out Vector3 c, out Vector3 s)
        {
            c = default; s = default;
            if (Dead(_m)) return false;
            c = _m.bounds.center; s = _m.bounds.size;
            return true;
        }
    }

    // No shape: nothing gives it terrain data.
    public class TerrainCollider : Collider { }

    public class Rigidbody : Component
    {
        /// <summary>
        /// With no setter this is always false here, while Unity lets code set isKinematic.
        /// </summary>
        public bool isKinematic { get; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        // The usable colliders a query sees, by layer mask and trigger rule.
        internal static List<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            var r = new List<Collider>();
            Scan(mask, q, c => r.Add(c));
            return r;
        }
        private static void Scan(int mask, QueryTriggerInteraction q, Action<Collider> take)
        {
            bool triggers = q != QueryTriggerInteraction.Ignore;   // UseGlobal: Unity's default, queries hit triggers
            var reg = Collider.Reg;
            int dead = 0;
            for (int i = 0; i < reg.Count; i++)
            {
                Collider c = reg[i];
                if (c._dead) { dead++; continue; }
                if (!c.Usable || (c.isTrigger && !triggers) || (mask & (1 << c._go.layer)) == 0) continue;
                take(c);
            }
            if (dead > 64 && dead > reg.Count / 4) reg.RemoveAll(c => c._dead);
        }

        // Where a ray from outside the box first meets it, and that face's normal; a ray starting inside misses.
        internal static bool RayBox(Bounds b, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0; n = default;
            Vector3 c = b.center, e = b.extents;
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
            int axis = -1;
            if (!Slab(o.x, d.x, c.x - e.x, c.x + e.x, 0, ref t0, ref t1, ref axis) || !Slab(o.y, d.y, c.y - e.y, c.y + e.y, 1, ref t0, ref t1, ref axis)
                || !Slab(o.z, d.z, c.z - e.z, c.z + e.z, 2, ref t0, ref t1, ref axis) || t0 < 0f || axis < 0) return false;
            t = t0;
            float s = (axis == 0 ? d.x : axis == 1 ? d.y : d.z) > 0 ? -1f : 1f;
            n = axis == 0 ? new Vector3(s, 0, 0) : axis == 1 ? new Vector3(0, s, 0) : new Vector3(0, 0, s);
            return true;
        }
        private static bool Slab(float o, float d, float mn, float mx, int i, ref float t0, ref float t1, ref int axis)
        {
            if (Math.Abs(d) < 1e-12f) return o >= mn && o <= mx;
            float u = (mn - o) / d, v = (mx - o) / d;
            if (u > v) (u, v) = (v, u);
            if (u > t0) { t0 = u; axis = i; }
            if (v < t1) t1 = v;
            return t0 <= t1;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit best = default;
            Vector3 d = direction.normalized;
            float near = maxDistance;
            if (d.sqrMagnitude > 0f)
                Scan(layerMask, queryTriggerInteraction, c =>
                {
                    // Each collider is hit as its world axis-aligned box, so for spheres,
                    // capsules, meshes and rotated boxes the hit, point and normal can differ from
                    // Unity, which tests the true shape.
                    if (RayBox(c._cb, origin, d, out float t, out Vector3 n) && t <= near && (best.collider == null || t < best.distance))
                    { near = t; best = new RaycastHit { collider = c, point = origin + d * t, normal = n, distance = t }; }
                });
            hitInfo = best;
            return best.collider != null;
        }
        // Every hit along the ray, nearest first.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var r = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f) return r.ToArray();
            Scan(layerMask, queryTriggerInteraction, c =>
            {
                if (RayBox(c._cb, origin, d, out float t, out Vector3 n) && t <= maxDistance)
                    r.Add(new RaycastHit { collider = c, point = origin + d * t, normal = n, distance = t });
            });
            // The hits are sorted nearest first here, whereas Unity promises no order for
            // RaycastAll hits.
            r.Sort((a, b) => a.distance.CompareTo(b.distance));
            return r.ToArray();
        }
        // A rotated box is tested by its axis-aligned hull.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0 && orientation.y == 0 && orientation.z == 0 && orientation.w == 0) orientation = Quaternion.identity;
            Vector3 a = orientation * new Vector3(halfExtents.x, 0, 0), b = orientation * new Vector3(0, halfExtents.y, 0), c = orientation * new Vector3(0, 0, halfExtents.z);
            Vector3 e = new(Math.Abs(a.x) + Math.Abs(b.x) + Math.Abs(c.x), Math.Abs(a.y) + Math.Abs(b.y) + Math.Abs(c.y), Math.Abs(a.z) + Math.Abs(b.z) + Math.Abs(c.z));
            var box = new Bounds(center, e * 2f);
            return Candidates(layerMask, queryTriggerInteraction).FindAll(k => k._cb.Intersects(box)).ToArray();
        }
        /// <summary>
        /// The sphere is tested against each collider's world axis-aligned box, so this can report
        /// colliders that Unity, which uses the true shape, would not.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Candidates(layerMask, queryTriggerInteraction).FindAll(k => k._cb.SqrDistance(position) <= radius * radius).ToArray();
    }
}
