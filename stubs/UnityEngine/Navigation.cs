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
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Il2CppStructArray<Vector3> corners => new((Vector3[])_c.Clone());
        public void ClearCorners() { _c = Array.Empty<Vector3>(); status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMeshBuilder
    {
        public static void Cancel(NavMeshData data) { }
    }

    public static class NavMesh
    {
        private static readonly Dictionary<object, List<Collider>> Baked = new(ReferenceEqualityComparer.Instance);

        // Host hooks: an owner's colliders become walkable ground (their tops); dropping the owner takes them away.
        public static void AddColliders(object owner, IEnumerable<Collider> colliders)
        {
            if (!Baked.TryGetValue(owner, out var l)) Baked[owner] = l = new List<Collider>();
            if (colliders != null) foreach (Collider c in colliders) if (c != null && !l.Contains(c)) l.Add(c);
        }
        public static void RemoveColliders(object owner) => Baked.Remove(owner);
        // The scene's own bake (the game host's, when the main scene loads).
        private static readonly object SceneOwner = new();
        public static void AddColliders(IEnumerable<Collider> colliders) => AddColliders(SceneOwner, colliders);
        public static void RemoveColliders() => RemoveColliders(SceneOwner);

        // By a ray down through the position from maxDistance above: the nearest walkable top within maxDistance.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = Vector3.positiveInfinity };
            if (areaMask == 0) return false;
            float best = maxDistance;
            bool found = false;
            foreach (var kv in Baked)
            {
                kv.Value.RemoveAll(c => c == null);
                foreach (Collider c in kv.Value)
                {
                    Bounds b = c.Raw;
                    if (c.isTrigger || !c._has) continue;
                    Vector3 mn = b.min, mx = b.max;
                    if (sourcePosition.x < mn.x || sourcePosition.x > mx.x || sourcePosition.z < mn.z || sourcePosition.z > mx.z) continue;
                    float d = Math.Abs(mx.y - sourcePosition.y);
                    if (d <= best) { best = d; found = true; hit = new NavMeshHit { position = new Vector3(sourcePosition.x, mx.y, sourcePosition.z) }; }
                }
            }
            return found;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) =>
            SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        // A straight path: complete when both ends stand on walkable ground, partial when only the start does.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!SamplePosition(sourcePosition, out NavMeshHit a, 1f, areaMask)) return false;
            if (SamplePosition(targetPosition, out NavMeshHit b, 1f, areaMask)) { path._c = new[] { a.position, b.position }; path.status = NavMeshPathStatus.PathComplete; }
            else { path._c = new[] { a.position }; path.status = NavMeshPathStatus.PathPartial; }
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) =>
            CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);

        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) =>
            new() { agentTypeID = agentTypeID == 0 ? 0 : -1 };
        public static string GetSettingsNameFromID(int agentTypeID) => agentTypeID == 0 ? "Humanoid" : null;
    }

    public class OffMeshLink : Behaviour { }

    public struct OffMeshLinkData
    {
        public Vector3 startPos { get; set; }
        public Vector3 endPos { get; set; }
        public bool valid { get; set; }
        public OffMeshLink offMeshLink { get; }
    }

    // Data the game's movement reads and writes; Warp and the destination calls move and plan plainly.
    public sealed class NavMeshAgent : Behaviour
    {
        private Vector3 _dest;
        private readonly NavMeshPath _path = new();
        public int agentTypeID { get; }
        public int areaMask { get; } = -1;
        public float speed { get; set; } = 3.5f;
        public float baseOffset { get; }
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updatePosition { get; } = true;
        public bool isStopped { get; }
        public bool hasPath { get; set; }
        public bool pathPending { get; set; }
        public bool isOnOffMeshLink { get; set; }
        public OffMeshLinkData currentOffMeshLinkData { get; set; }
        public NavMeshPathStatus pathStatus => _path.status;
        public bool isOnNavMesh => enabled && _go != null && _go.activeInHierarchy && NavMesh.SamplePosition(transform.position - Vector3.up * baseOffset, out _, 1f, areaMask);
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position - Vector3.up * baseOffset, _dest) : 0f;
        public Vector3 destination { get => _dest; set => SetDestination(value); }
        public NavMeshPath path => _path;

        public bool SetDestination(Vector3 target)
        {
            _dest = target; pathPending = false; hasPath = true;
            Vector3 from = transform.position - Vector3.up * baseOffset;
            NavMesh.CalculatePath(from, target, areaMask, _path);
            if (_path.status != NavMeshPathStatus.PathComplete) _path._c = new[] { from, target };
            return true;
        }
        public void ResetPath() { hasPath = false; _path.ClearCorners(); }
        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit h, 1f, areaMask)) return false;
            transform.position = h.position + Vector3.up * baseOffset;
            isOnOffMeshLink = false;
            ResetPath();
            return true;
        }
        public void CompleteOffMeshLink() { isOnOffMeshLink = false; currentOffMeshLinkData = default; }
    }

}

namespace Unity.AI.Navigation
{
    using UnityEngine;

    public enum CollectObjects { Children = 2 }
    public enum NavMeshCollectGeometry { PhysicsColliders = 1 }

    public class NavMeshLink : Behaviour
    {
        public int agentTypeID { get; set; }
        public Vector3 startPoint { get; set; } = new(0, 0, -2.5f);
        public Vector3 endPoint { get; set; } = new(0, 0, 2.5f);
        public float width { get; set; }
        public bool bidirectional { get; set; } = true;
        public int area { get; set; }
        public void UpdateLink() { }
    }

    // A surface takes in the colliders under it (or all) when it builds or updates.
    public class NavMeshSurface : Behaviour
    {
        private List<Collider> _cols;
        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; }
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
