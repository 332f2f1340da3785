// Stand-in for the Unity engine (NavMesh, agents, links, surfaces): plain, for running the mod outside the game; walkable ground is the tops of the colliders a bake took in.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.AI;

namespace UnityEngine.AI
{
    using UnityEngine;
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        private int _area;
        private bool _set;
        public int agentTypeID { get; set; }
        public int areaMask { get => _set ? _area : -1; set { _area = value; _set = true; } }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
        public int agentTypeID { get; }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] _c = Array.Empty<Vector3>();
        // _lk[i]: the leg from corner i to corner i + 1 is a link.
        internal bool[] _lk = Array.Empty<bool>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Il2CppStructArray<Vector3> corners => new((Vector3[])_c.Clone());
        public void ClearCorners() { _c = Array.Empty<Vector3>(); _lk = Array.Empty<bool>(); status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// Has an empty body in this stub: builds here finish inside the calling method, so there
        /// is never a pending update to stop, whereas Unity's NavMeshBuilder.Cancel stops an
        /// asynchronous NavMeshData update.
        /// </summary>
        public static void Cancel(NavMeshData data) { }
    }

    public static class NavMesh
    {
        // Unity's default agent steps up at most this far.
        private const float Climb = 0.4f;
        private static readonly Dictionary<object, List<Top>> Baked = new(ReferenceEqualityComparer.Instance);
        // Where the tops of one bake join, worked out again after a bake changes.
        private static Dictionary<Top, List<(Top to, List<Vector3> at)>> _joins;

        // Host hooks: an owner's colliders become walkable ground (their tops, as they are now); dropping the owner takes them away.
        public static void AddColliders(object owner, IEnumerable<Collider> colliders)
        {
            if (!Baked.TryGetValue(owner, out var l)) Baked[owner] = l = new List<Top>();
            if (colliders != null)
                foreach (Collider c in colliders)
                    if (c != null && !c.isTrigger && !l.Exists(t => t.C == c) && Top.Of(c) is Top t) l.Add(t);
            _joins = null;
        }
        public static void RemoveColliders(object owner) { Baked.Remove(owner); _joins = null; }
        // The scene's own bake (the game host's, when the main scene loads).
        private static readonly object SceneOwner = new();
        public static void AddColliders(IEnumerable<Collider> colliders) => AddColliders(SceneOwner, colliders);
        public static void RemoveColliders() => RemoveColliders(SceneOwner);

        // By a ray down through the point: the nearest walkable top within maxDistance above or below it.
        private static Top Under(Vector3 p, float maxDistance, out Vector3 at)
        {
            Top best = null;
            at = Vector3.positiveInfinity;
            foreach (List<Top> bake in Baked.Values)
                foreach (Top t in bake)
                    if (t.At(p.x, p.z, out float y) && Math.Abs(y - p.y) <= maxDistance)
                    {
                        maxDistance = Math.Abs(y - p.y);
                        best = t;
                        at = new Vector3(p.x, y, p.z);
                    }
            return best;
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            Vector3 at = Vector3.positiveInfinity;
            // Only an areaMask of zero is refused; any other mask samples every baked top, since
            // areas are not modelled in this stub, unlike Unity, which samples only the areas
            // whose bits are set.
            Top t = areaMask == 0 ? null : Under(sourcePosition, maxDistance, out at);
            hit = new NavMeshHit { position = at };
            return t != null;
        }
        /// <summary>
        /// The filter's agentTypeID is ignored here and only its areaMask is passed on, while Unity
        /// also limits the query to the filter's agent type.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        // Two tops of one bake join where their footprints meet and their heights there are within a step.
        private static Dictionary<Top, List<(Top to, List<Vector3> at)>> Joins()
        {
            if (_joins != null) return _joins;
            _joins = new Dictionary<Top, List<(Top, List<Vector3>)>>();
            foreach (List<Top> bake in Baked.Values)
                foreach (Top t in bake) _joins[t] = new List<(Top, List<Vector3>)>();
            foreach (List<Top> bake in Baked.Values)
                for (int i = 0; i < bake.Count; i++)
                    for (int j = i + 1; j < bake.Count; j++)
                    {
                        Top a = bake[i], b = bake[j];
                        float x0 = Math.Max(a.B.min.x, b.B.min.x) - Top.Edge, x1 = Math.Min(a.B.max.x, b.B.max.x) + Top.Edge;
                        float z0 = Math.Max(a.B.min.z, b.B.min.z) - Top.Edge, z1 = Math.Min(a.B.max.z, b.B.max.z) + Top.Edge;
                        if (x0 > x1 || z0 > z1) continue;
                        var at = new List<Vector3>();
                        int nx = (int)Math.Ceiling(x1 - x0), nz = (int)Math.Ceiling(z1 - z0);
                        for (int u = 0; u < nx; u++)
                            for (int v = 0; v < nz; v++)
                            {
                                float x = x0 + (u + 0.5f) * (x1 - x0) / nx, z = z0 + (v + 0.5f) * (z1 - z0) / nz;
                                if (a.At(x, z, out float ya) && b.At(x, z, out float yb) && Math.Abs(ya - yb) <= Climb) at.Add(new Vector3(x, Math.Max(ya, yb), z));
                            }
                        if (at.Count == 0) continue;
                        _joins[a].Add((b, at));
                        _joins[b].Add((a, at));
                    }
            return _joins;
        }

        private static Vector3 Nearest(List<Vector3> points, Vector3 p)
        {
            Vector3 best = points[0];
            foreach (Vector3 q in points) if ((q - p).sqrMagnitude < (best - p).sqrMagnitude) best = q;
            return best;
        }

        private sealed class Step
        {
            public float D;
            public Vector3 P;
            public Top From;
            public Vector3[] Via;
            public bool Link;
        }

        // The shortest way over the tops: within a bake from top to top where they join, between bakes only over enabled
        // links, each joining the ground under its start point and its end point. Complete when the target's ground is
        // reached, else partial to the reached point nearest the target; false when the start is off the mesh.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            Vector3 a = default;
            Top from = areaMask == 0 ? null : Under(sourcePosition, 1f, out a);
            if (from == null) return false;
            Top to = Under(targetPosition, 1f, out Vector3 b);
            var links = new List<(Top from, Vector3 s, Top to, Vector3 e)>();
            foreach (Unity.AI.Navigation.NavMeshLink l in Object.All<Unity.AI.Navigation.NavMeshLink>(false))
            {
                if (!l.isActiveAndEnabled) continue;
                Vector3 s = l.transform.TransformPoint(l.startPoint), e = l.transform.TransformPoint(l.endPoint);
                Top ts = Under(s, 1f, out s), te = Under(e, 1f, out e);
                if (ts == null || te == null) continue;
                links.Add((ts, s, te, e));
                if (l.bidirectional) links.Add((te, e, ts, s));
            }
            var joins = Joins();
            var steps = new Dictionary<Top, Step> { [from] = new Step { P = a } };
            var done = new HashSet<Top>();
            while (!done.Contains(to))
            {
                Top u = null;
                foreach (var kv in steps) if (!done.Contains(kv.Key) && (u == null || kv.Value.D < steps[u].D)) u = kv.Key;
                if (u == null) break;
                done.Add(u);
                Step at = steps[u];
                void Try(Top v, Vector3[] via, bool link)
                {
                    float d = at.D;
                    Vector3 p = at.P;
                    foreach (Vector3 q in via) { d += Vector3.Distance(p, q); p = q; }
                    if (!done.Contains(v) && (!steps.TryGetValue(v, out Step old) || d < old.D)) steps[v] = new Step { D = d, P = p, From = u, Via = via, Link = link };
                }
                foreach (var (v, where) in joins[u]) Try(v, new[] { Nearest(where, at.P) }, false);
                foreach (var l in links) if (l.from == u) Try(l.to, new[] { l.s, l.e }, true);
            }
            Top end = to;
            if (!done.Contains(to))
            {
                float best = float.MaxValue;
                foreach (Top t in done)
                {
                    Vector3 q = t.Nearest(targetPosition, steps[t].P);
                    if ((q - targetPosition).sqrMagnitude < best) { best = (q - targetPosition).sqrMagnitude; end = t; b = q; }
                }
            }
            var hops = new List<Step>();
            for (Top t = end; steps[t].From != null; t = steps[t].From) hops.Insert(0, steps[t]);
            var c = new List<Vector3> { a };
            var lk = new List<bool> { false };
            void Add(Vector3 p) { if (Vector3.Distance(c[^1], p) >= 0.01f) { c.Add(p); lk.Add(false); } }
            foreach (Step h in hops)
            {
                Add(h.Via[0]);
                if (h.Link) { lk[^1] = true; c.Add(h.Via[1]); lk.Add(false); }
            }
            Add(b);
            path._c = c.ToArray();
            path._lk = lk.ToArray();
            path.status = end == to ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) =>
            CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) =>
            new() { agentTypeID = agentTypeID == 0 ? 0 : -1 };
        public static string GetSettingsNameFromID(int agentTypeID) => agentTypeID == 0 ? "Humanoid" : null;
    }

    // A walkable top as a bake took it in: a collider's world box, flat at its top, or for a mesh its upper surface, by a
    // ray down through each point of a half-metre grid.
    internal sealed class Top
    {
        internal const float Cell = 0.5f, Edge = 0.05f;
        internal readonly Collider C;
        internal readonly Bounds B;
        private readonly float[] _h;
        private readonly int _nx, _nz;

        private Top(Collider c, Mesh m)
        {
            C = c;
            B = c.Raw;
            if (m == null) return;
            _nx = Math.Max(1, (int)Math.Ceiling(B.size.x / Cell));
            _nz = Math.Max(1, (int)Math.Ceiling(B.size.z / Cell));
            _h = new float[_nx * _nz];
            Array.Fill(_h, float.NaN);
            Vector3[] v = m.Verts;
            var w = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) w[i] = c.transform.TransformPoint(v[i]);
            List<int> t = m.Tris;
            for (int k = 0; k + 2 < t.Count; k += 3)
            {
                Vector3 p0 = w[t[k]], p1 = w[t[k + 1]], p2 = w[t[k + 2]];
                float den = (p1.z - p2.z) * (p0.x - p2.x) + (p2.x - p1.x) * (p0.z - p2.z);
                if (Math.Abs(den) < 1e-6f) continue;
                int i0 = Index(Math.Min(p0.x, Math.Min(p1.x, p2.x)), B.min.x, _nx), i1 = Index(Math.Max(p0.x, Math.Max(p1.x, p2.x)), B.min.x, _nx);
                int j0 = Index(Math.Min(p0.z, Math.Min(p1.z, p2.z)), B.min.z, _nz), j1 = Index(Math.Max(p0.z, Math.Max(p1.z, p2.z)), B.min.z, _nz);
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++)
                    {
                        float x = B.min.x + (i + 0.5f) * Cell, z = B.min.z + (j + 0.5f) * Cell;
                        float l0 = ((p1.z - p2.z) * (x - p2.x) + (p2.x - p1.x) * (z - p2.z)) / den;
                        float l1 = ((p2.z - p0.z) * (x - p2.x) + (p0.x - p2.x) * (z - p2.z)) / den;
                        if (l0 < -1e-4f || l1 < -1e-4f || l0 + l1 > 1.0001f) continue;
                        float y = l0 * p0.y + l1 * p1.y + (1f - l0 - l1) * p2.y;
                        if (!(y <= _h[j * _nx + i])) _h[j * _nx + i] = y;
                    }
            }
        }

        internal static Top Of(Collider c)
        {
            c.Refresh();
            if (!c._has) return null;
            return new Top(c, c is MeshCollider mc ? mc.Mesh : null);
        }

        private static int Index(float v, float min, int n) => Math.Clamp((int)((v - min) / Cell), 0, n - 1);

        // The top's height at a point of its footprint.
        internal bool At(float x, float z, out float y)
        {
            y = B.max.y;
            if (x < B.min.x - Edge || x > B.max.x + Edge || z < B.min.z - Edge || z > B.max.z + Edge) return false;
            if (_h == null) return true;
            y = _h[Index(z, B.min.z, _nz) * _nx + Index(x, B.min.x, _nx)];
            return !float.IsNaN(y);
        }

        // The point of the top nearest p; or, where the top has no ground at all, the one given.
        internal Vector3 Nearest(Vector3 p, Vector3 or)
        {
            if (_h == null) return new Vector3(Math.Clamp(p.x, B.min.x, B.max.x), B.max.y, Math.Clamp(p.z, B.min.z, B.max.z));
            Vector3 best = or;
            for (int j = 0; j < _nz; j++)
                for (int i = 0; i < _nx; i++)
                {
                    float y = _h[j * _nx + i];
                    var q = new Vector3(B.min.x + (i + 0.5f) * Cell, y, B.min.z + (j + 0.5f) * Cell);
                    if (!float.IsNaN(y) && (q - p).sqrMagnitude < (best - p).sqrMagnitude) best = q;
                }
            return best;
        }
    }

    public class OffMeshLink : Behaviour { }

    public struct OffMeshLinkData
    {
        public Vector3 startPos { get; set; }
        public Vector3 endPos { get; set; }
        public bool valid { get; set; }
        public OffMeshLink offMeshLink { get; }
    }

    // Plans its path over the walk mesh; the game's movement walks it along the corners (Walk). At a link's start it
    // stands on the link until the link is completed: by itself when autoTraverseOffMeshLink is on.
    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3 _dest;
        private readonly NavMeshPath _path = new();
        private int _next;
        /// <summary>
        /// agentTypeID, areaMask, baseOffset, updatePosition, isStopped and pathPending have no
        /// setters in this stub, so they keep the values shown, whereas Unity lets a script set all
        /// of these except pathPending.
        /// </summary>
        public int agentTypeID { get; }
        public int areaMask { get; } = -1;
        public float speed { get; set; } = 3.5f;
        public float baseOffset { get; }
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updatePosition { get; } = true;
        public bool isStopped { get; }
        public bool hasPath { get; private set; }
        /// <summary>
        /// Always false: CalculatePath runs inside SetDestination and finishes before it returns,
        /// whereas Unity may compute a path over several frames and reports it pending meanwhile.
        /// </summary>
        public bool pathPending { get; }
        public bool isOnOffMeshLink { get; private set; }
        public OffMeshLinkData currentOffMeshLinkData { get; private set; }
        public NavMeshPathStatus pathStatus => _path.status;
        public bool isOnNavMesh => enabled && _go != null && _go.activeInHierarchy && NavMesh.SamplePosition(transform.position - Vector3.up * baseOffset, out _, 1f, areaMask);
        /// <summary>
        /// A straight line from the agent's foot to the destination, not the length along the
        /// path's corners as Unity gives it, so the two differ on a detour or across a link.
        /// </summary>
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position - Vector3.up * baseOffset, _dest) : 0f;
        public Vector3 destination { get => _dest; set => SetDestination(value); }
        public NavMeshPath path => _path;

        public bool SetDestination(Vector3 target)
        {
            _dest = target;
            isOnOffMeshLink = false;
            currentOffMeshLinkData = default;
            _next = 1;
            return hasPath = NavMesh.CalculatePath(transform.position - Vector3.up * baseOffset, target, areaMask, _path);
        }
        public void ResetPath() { hasPath = false; _path.ClearCorners(); isOnOffMeshLink = false; currentOffMeshLinkData = default; }
        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit h, 1f, areaMask)) return false;
            transform.position = h.position + Vector3.up * baseOffset;
            ResetPath();
            return true;
        }

        // Moves up to step metres towards the next corner, and stops on a link's start; true once the path's end is reached.
        internal bool Walk(float step)
        {
            Vector3[] c = _path._c;
            if (isOnOffMeshLink)
            {
                if (autoTraverseOffMeshLink && Towards(currentOffMeshLinkData.endPos, step)) CompleteOffMeshLink();
                return false;
            }
            if (_next >= c.Length) return true;
            if (_path._lk[_next - 1]) { isOnOffMeshLink = true; currentOffMeshLinkData = new OffMeshLinkData { startPos = c[_next - 1], endPos = c[_next], valid = true }; }
            else if (Towards(c[_next], step)) _next++;
            return false;
        }

        private bool Towards(Vector3 to, float step)
        {
            to += Vector3.up * baseOffset;
            transform.position = Vector3.MoveTowards(transform.position, to, step);
            return (transform.position - to).sqrMagnitude < 1e-8f;
        }

        // Puts the agent at the link's end, and on along its path.
        public void CompleteOffMeshLink()
        {
            if (isOnOffMeshLink) { transform.position = currentOffMeshLinkData.endPos + Vector3.up * baseOffset; _next++; }
            isOnOffMeshLink = false;
            currentOffMeshLinkData = default;
        }
    }

    public enum NavMeshCollectGeometry { PhysicsColliders = 1 }
}

namespace Unity.AI.Navigation
{
    using UnityEngine;

    public enum CollectObjects { Children = 2 }

    /// <summary>
    /// startPoint, endPoint and bidirectional are read by NavMesh.CalculatePath; width, area and
    /// agentTypeID are stored but never read, so every link here is a single line open to any
    /// agent, unlike Unity, where they shape and filter the link.
    /// </summary>
    public class NavMeshLink : Behaviour
    {
        public int agentTypeID { get; set; }
        public Vector3 startPoint { get; set; } = new(0, 0, -2.5f);
        public Vector3 endPoint { get; set; } = new(0, 0, 2.5f);
        public float width { get; set; }
        public bool bidirectional { get; set; } = true;
        public int area { get; set; }
        /// <summary>
        /// Empty in this stub, unlike Unity, where it rebuilds the link from its current settings;
        /// here nothing is lost, because CalculatePath reads each enabled link's points afresh on
        /// every call.
        /// </summary>
        public void UpdateLink() { }
    }

    // A surface takes in the colliders under it (or all) when it builds or updates.
    public class NavMeshSurface : Behaviour
    {
        private List<Collider> _cols;
        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; }
        /// <summary>
        /// Not read by Collect, so colliders are always the geometry taken in, whereas Unity can
        /// bake from render meshes when this asks for them.
        /// </summary>
        public NavMeshCollectGeometry useGeometry { get; set; }
        public LayerMask layerMask { get; set; } = -1;
        public int defaultArea { get; set; }
        public NavMeshData navMeshData { get; set; }

        private List<Collider> Collect()
        {
            IEnumerable<Collider> src = collectObjects == CollectObjects.Children ? _go.GetComponentsInChildren<Collider>(false) : Object.All<Collider>(false);
            var r = new List<Collider>();
            foreach (Collider c in src)
                if (c.Usable && (layerMask & (1 << c._go.layer)) != 0) r.Add(c);
            return r;
        }
        private void Take()
        {
            _cols = Collect();
            NavMesh.RemoveColliders(this);
            NavMesh.AddColliders(this, _cols);
        }

        public void BuildNavMesh()
        {
            navMeshData ??= new NavMeshData(agentTypeID) { name = _go.name };
            Take();
            AddData();
        }
        /// <summary>
        /// Takes the colliders in at once and returns an operation that is already done, whereas
        /// Unity's UpdateNavMesh runs asynchronously and its operation finishes later.
        /// </summary>
        public AsyncOperation UpdateNavMesh(NavMeshData data)
        {
            if (data != null) navMeshData = data;
            Take();
            return new AsyncOperation();
        }
        public void AddData()
        {
            if (navMeshData == null) return;
            if (_cols != null) NavMesh.AddColliders(this, _cols);
        }
        public void RemoveData()
        {
            NavMesh.RemoveColliders(this);
        }
        internal override void OnDetach() => NavMesh.RemoveColliders(this);
    }
}
