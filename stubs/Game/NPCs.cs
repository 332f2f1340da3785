// Stand-in for the game (Schedule I: NPCs, customers, relations, schedules, looks, map, contacts): plain, so the mod runs outside the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs.Relation;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppScheduleOne.NPCs
{
    public static class NPCManager
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new();

        public static NPC GetNPC(string id)
        {
            foreach (var n in NPCRegistry) if (n != null && n.ID == id) return n;
            return null;
        }
    }

    // The game's NPC: identity, region, movement, relation, customer (a Customer component beside it).
    public class NPC : MonoBehaviour
    {
        public string FirstName = "", LastName = "", ID = "";
        public bool hasLastName = true;
        public EMapRegion Region = EMapRegion.Northtown;
        public NPCMovement Movement;
        public NPCRelationData RelationData = new();
        public Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour Behaviour = new();
        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;
        public bool IsConscious = true;
        public bool IsInVehicle;
        public bool isInBuilding;
        public string fullName => hasLastName && LastName.Length > 0 ? FirstName + " " + LastName : FirstName;

        // Joins the registry (the game does this when the NPC wakes); also links its parts.
        public void Awake()
        {
            if (Movement == null) Movement = GetComponent<NPCMovement>();
            if (Movement != null) Movement.npc = this;
            if (Avatar == null) Avatar = GetComponentInChildren<Il2CppScheduleOne.AvatarFramework.Avatar>();
            NPCManager.NPCRegistry.RemoveAll(n => n == null);
            if (!NPCManager.NPCRegistry.Contains(this)) NPCManager.NPCRegistry.Add(this);
        }
    }

    public class NPCPathCache
    {
        public class PathCache
        {
            public Vector3 Start, End;
            public PathCache(Vector3 start, Vector3 end) { Start = start; End = end; }
        }
        public Il2CppSystem.Collections.Generic.List<PathCache> Paths = new();
    }

    // Walks to its destination at a walking pace, along its agent's path.
    public class NPCMovement : MonoBehaviour
    {
        public enum WalkResult { Interrupted, Success }

        public static Il2CppSystem.Collections.Generic.Dictionary<Vector3, Vector3> cachedClosestReachablePoints = new();
        public static Il2CppSystem.Collections.Generic.List<Vector3> cachedClosestPointKeys = new();

        public NPC npc;
        public NavMeshAgent _agent;
        public NPCPathCache _pathCache = new();
        public Transform _currentLadder;
        public float WalkSpeed = 1.4f;
        public bool IsMoving { get; private set; }
        public Vector3 CurrentDestination { get; private set; }
        private Il2CppSystem.Action<WalkResult> _callback;

        public bool CanMove() => npc == null || (npc.IsConscious && !npc.IsInVehicle);

        public Vector3 GetClosestReachablePoint(Vector3 pos)
        {
            if (cachedClosestReachablePoints.TryGetValue(pos, out var p)) return p;
            p = Il2CppScheduleOne.DevUtilities.NavMeshUtility.SamplePosition(pos, out var hit, 5f, -1) ? hit.position : pos;
            cachedClosestReachablePoints[pos] = p;
            cachedClosestPointKeys.Add(pos);
            return p;
        }

        public void SetDestination(Vector3 pos, Il2CppSystem.Action<WalkResult> callback = null, bool interruptExistingCallback = true,
            float successThreshold = 1f, float cacheMaxDistSqr = 1f)
        {
            if (interruptExistingCallback && _callback != null) { var old = _callback; _callback = null; old(WalkResult.Interrupted); }
            var to = GetClosestReachablePoint(pos);
            var from = transform.position;
            bool known = false;
            foreach (var c in _pathCache.Paths)
                if ((c.Start - from).sqrMagnitude <= cacheMaxDistSqr && (c.End - to).sqrMagnitude <= cacheMaxDistSqr) known = true;
            if (!known) _pathCache.Paths.Add(new NPCPathCache.PathCache(from, to));
            CurrentDestination = to;
            _callback = callback;
            IsMoving = true;
            if (_agent != null) _agent.destination = to;
        }

        public void Warp(Vector3 position)
        {
            transform.position = position;
            IsMoving = false;
            _callback = null;
            if (_agent != null) _agent.ResetPath();
        }

        // The game's movement update (the mod patches it); the host calls it every frame. The agent walks its path's corners.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (!IsMoving || !CanMove() || _agent == null) return;
            var pos = transform.position;
            if (!_agent.Walk(WalkSpeed * Time.deltaTime))
            {
                var d = transform.position - pos;
                d.y = 0f;
                if (d.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
                return;
            }
            IsMoving = false;
            _agent.ResetPath();
            var cb = _callback; _callback = null;
            cb?.Invoke(WalkResult.Success);
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Behaviour
{
    public class Behaviour
    {
        public string Name;
        public Behaviour(string name) { Name = name; }
    }

    public class NPCBehaviour
    {
        public Behaviour activeBehaviour;
    }
}

namespace Il2CppScheduleOne.NPCs.Relation
{
    public class NPCRelationData
    {
        public enum EUnlockType { Recommendation, DirectApproach }

        public float RelationDelta = 2f;
        public bool Unlocked;
        public EUnlockType UnlockType = EUnlockType.Recommendation;
        public Il2CppSystem.Collections.Generic.List<NPC> Connections = new();

        public bool IsMutuallyKnown()
        {
            foreach (var c in Connections) if (c != null && c.RelationData != null && c.RelationData.Unlocked) return true;
            return false;
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Schedules
{
    public abstract class NPCAction
    {
        public int StartTime;
    }

    // Walks to Destination when the clock reaches StartTime.
    public class NPCSignal_WalkToLocation : NPCAction
    {
        public Vector3 Destination;
    }

    // The deal signal: the customer may be sent to a deal from StartTime on.
    public class NPCSignal_HandleDeal : NPCAction { }

    public class NPCScheduleManager : MonoBehaviour
    {
        public List<NPCAction> ActionList = new();
        public bool ScheduleEnabled;

        public void EnableSchedule() => ScheduleEnabled = true;

        // Called by the host for each minute the clock passes.
        public void MinutePassed(int time)
        {
            if (!ScheduleEnabled) return;
            var npc = GetComponent<NPC>();
            if (npc == null || npc.Movement == null || !npc.IsConscious) return;
            foreach (var a in ActionList)
                if (a is NPCSignal_WalkToLocation w && w.StartTime == time) npc.Movement.SetDestination(w.Destination);
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework
{
    public class AvatarSettings
    {
        public struct LayerSetting { public string layerPath; public Color layerTint; }
        public struct AccessorySetting { public string path; public Color color; }

        public float Gender, Height = 1f, Weight = 0.5f;
        public Color SkinColor = new(0.78f, 0.63f, 0.51f), LeftEyeLidColor, RightEyeLidColor, EyeBallTint = Color.white, HairColor = Color.black;
        public float PupilDilation = 0.5f, EyebrowScale = 1f, EyebrowThickness = 1f;
        public string HairPath = "";
        public List<LayerSetting> FaceLayerSettings = new(), BodyLayerSettings = new();
        public List<AccessorySetting> AccessorySettings = new();
    }

    public class Avatar : MonoBehaviour
    {
        public AvatarSettings CurrentSettings;
        public void LoadAvatarSettings(AvatarSettings settings) { CurrentSettings = settings; }
    }
}

namespace Il2CppScheduleOne.Product
{
    public enum EDrugType { Marijuana, Methamphetamine, Cocaine }
}

namespace Il2CppScheduleOne.Economy
{
    public enum ECustomerStandard { Low, Moderate, High }

    public class ProductTypeAffinity
    {
        public Il2CppScheduleOne.Product.EDrugType DrugType;
        public float Affinity;
    }

    public class CustomerAffinityData
    {
        public List<ProductTypeAffinity> ProductAffinities = new();
    }

    public class CustomerData
    {
        public float MinWeeklySpend = 200f, MaxWeeklySpend = 500f;
        public int MinOrdersPerWeek = 1, MaxOrdersPerWeek = 3;
        public Il2CppScheduleOne.GameTime.EDay PreferredOrderDay = Il2CppScheduleOne.GameTime.EDay.Monday;
        public int OrderTime = 1200;
        public ECustomerStandard Standards = ECustomerStandard.Moderate;
        public bool CanBeDirectlyApproached = true;
        public bool GuaranteeFirstSampleSuccess;
        public float MinMutualRelationRequirement = 3f, MaxMutualRelationRequirement = 5f;
        public float CallPoliceChance = 0.1f;
        public float DependenceMultiplier = 1f, BaseAddiction;
        public CustomerAffinityData DefaultAffinityData = new();
        public List<string> PreferredProperties = new();
    }

    public class Customer : MonoBehaviour
    {
        public CustomerData customerData = new();
        public float CurrentAddiction;
        public NPCPoI _potentialCustomerPoI_k__BackingField;
        public NPCPoI potentialCustomerPoI => _potentialCustomerPoI_k__BackingField;
        public Il2CppScheduleOne.NPCs.NPC NPC => GetComponent<Il2CppScheduleOne.NPCs.NPC>();

        // The map marker of a customer not yet known.
        public void SetupPoI()
        {
            if (_potentialCustomerPoI_k__BackingField != null) return;
            var go = new GameObject("PotentialCustomerPoI");
            go.transform.SetParent(transform, false);
            var poi = go.AddComponent<NPCPoI>();
            poi.enabled = false;
            _potentialCustomerPoI_k__BackingField = poi;
        }

        // Shown while the customer is locked and someone they know is known to the player.
        public void UpdatePotentialCustomerPoI()
        {
            var poi = _potentialCustomerPoI_k__BackingField;
            var n = NPC;
            if (poi == null || n == null) return;
            poi.enabled = !n.RelationData.Unlocked && n.RelationData.IsMutuallyKnown();
        }
    }
}

namespace Il2CppScheduleOne.Map
{
    public enum EMapRegion { Northtown, Westville }

    public class NPCPoI : MonoBehaviour { }

    public class ParkingLot : MonoBehaviour
    {
        public string BakedGUID = "";
    }

    public class FoliageRustleSound : MonoBehaviour { }

    // The sea's trigger: whatever enters it is sent back to the shore.
    public class WaterCollider : MonoBehaviour
    {
        public static float ShoreZ = 118f, ShoreY;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            if (other == null) return;
            var p = other.transform.position;
            var shore = new Vector3(Mathf.Clamp(p.x, -395f, 295f), ShoreY, ShoreZ);
            var npc = other.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>();
            if (npc != null) { npc.Movement?.Warp(shore); return; }
            if (other.GetComponentInParent<Il2CppScheduleOne.PlayerScripts.Player>() != null)
                Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance?.Teleport(shore);
        }
    }
}

namespace Il2CppScheduleOne.UI.Relations
{
    public class RelationCircle : MonoBehaviour
    {
        public Il2CppScheduleOne.NPCs.NPC AssignedNPC;
        public bool Blackout = true;

        public void AssignNPC(Il2CppScheduleOne.NPCs.NPC npc) { AssignedNPC = npc; UpdateBlackout(); }

        // Unknown faces are blacked out: neither the NPC nor anyone they know is known to the player.
        public void UpdateBlackout()
        {
            var d = AssignedNPC != null ? AssignedNPC.RelationData : null;
            Blackout = d == null || !(d.Unlocked || d.IsMutuallyKnown());
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    // The contacts app: a RelationCircle per NPC in the registry.
    public class ContactsApp : Il2CppScheduleOne.DevUtilities.PlayerSingleton<ContactsApp>
    {
        private int _seen = -1;

        public void Refresh()
        {
            var reg = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
            if (reg.Count == _seen) return;
            _seen = reg.Count;
            var have = new HashSet<Il2CppScheduleOne.NPCs.NPC>();
            foreach (var c in GetComponentsInChildren<Il2CppScheduleOne.UI.Relations.RelationCircle>(true))
                if (c.AssignedNPC != null) have.Add(c.AssignedNPC);
            foreach (var n in reg)
            {
                if (n == null || have.Contains(n)) continue;
                var go = new GameObject("RelationCircle " + n.fullName);
                go.transform.SetParent(transform, false);
                go.AddComponent<Il2CppScheduleOne.UI.Relations.RelationCircle>().AssignNPC(n);
            }
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Map
{
    public class MapApp : Il2CppScheduleOne.DevUtilities.PlayerSingleton<MapApp>
    {
        public Sprite MainMapSprite;
        public UnityEngine.UI.Image BackgroundImage;
    }
}

namespace Il2CppScheduleOne.Instancing
{
    // One kind of instanced object: one pixel of PositionData per instance, r,g,b = x,y,z from PositionOffset.
    public class InstanceObjectData
    {
        public string Id = "";
        public Texture2D PositionData;
        public int InstanceCount;
        public Vector3 PositionOffset;
    }

    public class InstancingManager : Il2CppScheduleOne.DevUtilities.Singleton<InstancingManager>
    {
        public Il2CppSystem.Collections.Generic.List<InstanceObjectData> BackedInstanceObjects = new();

        // What instancing draws: each entry's position texture as it stood when instancing was last enabled.
        public readonly Dictionary<InstanceObjectData, Texture2D> Drawn = new();

        public void EnableInstancing() { foreach (var d in BackedInstanceObjects) Drawn[d] = d.PositionData; }
        public void DisableInstancing() => Drawn.Clear();
    }
}
