// A small working replacement for S1API, written from the mod's calls: the mod's NPC base, made into a game NPC on each load.
using Il2CppScheduleOne.NPCs.Schedules;
using UnityEngine;
using UnityEngine.AI;
using AvatarSettings = Il2CppScheduleOne.AvatarFramework.AvatarSettings;
using GameAvatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using GameNPC = Il2CppScheduleOne.NPCs.NPC;
using GameCustomer = Il2CppScheduleOne.Economy.Customer;

// NPC sits here, not in S1API.Entities: the mod names it beside S1API.Entities and Il2CppScheduleOne.NPCs (Residents.cs), where one NPC in each would be ambiguous.
namespace S1API.Entities.Customer
{
    public abstract class NPC
    {
        internal GameNPC Game;

        protected NPC() { Appearance = new NPCAppearance(this); Schedule = new NPCSchedule(this); }

        public virtual bool IsPhysical => false;
        public virtual bool IsCustomer => false;
        public NPCAppearance Appearance { get; }
        public NPCSchedule Schedule { get; }

        public GameObject gameObject => Game != null ? Game.gameObject : null;
        public string FirstName => Game != null ? Game.FirstName : null;

        protected virtual void ConfigurePrefab(NPCPrefabBuilder builder) { }
        protected virtual void OnCreated() { }

        // The game's NPC: body, walking, collider, avatar, schedule (off until enabled), customer when one; registered once configured.
        internal NPCPrefabBuilder Spawn()
        {
            var go = new GameObject(GetType().Name);
            var n = go.AddComponent<GameNPC>();
            var agent = go.AddComponent<NavMeshAgent>();
            agent.speed = 1.4f;
            var move = go.AddComponent<Il2CppScheduleOne.NPCs.NPCMovement>();
            move._agent = agent; n.Movement = move;
            var cc = go.AddComponent<CapsuleCollider>();
            cc.center = new Vector3(0f, 0.9f, 0f); cc.height = 1.8f; cc.radius = 0.3f; cc.isTrigger = true;
            var av = new GameObject("Avatar");
            av.transform.SetParent(go.transform, false);
            n.Avatar = av.AddComponent<GameAvatar>();
            go.AddComponent<NPCScheduleManager>();
            if (IsCustomer) go.AddComponent<GameCustomer>();
            Game = n;
            var b = new NPCPrefabBuilder(this, n);
            ConfigurePrefab(b);
            go.name = n.fullName.Length > 0 ? n.fullName : go.name;
            if (!IsPhysical) go.SetActive(false);
            n.Awake();
            return b;
        }

        internal void Created() => OnCreated();
    }

    public sealed class NPCAppearance
    {
        private readonly NPC _npc;
        internal AvatarSettings Settings = new AvatarSettings();
        internal NPCAppearance(NPC npc) { _npc = npc; }

        // Puts the configured looks on the NPC's avatar.
        public void Build()
        {
            var av = _npc.Game != null ? _npc.Game.Avatar : null;
            if (av == null) throw new System.InvalidOperationException("NPC has no avatar in the game");
            av.LoadAvatarSettings(Settings);
        }
    }

    public sealed class NPCSchedule
    {
        private readonly NPC _npc;
        internal NPCSchedule(NPC npc) { _npc = npc; }

        internal NPCScheduleManager Manager => _npc.Game != null ? _npc.Game.GetComponent<NPCScheduleManager>() : null;

        // Turns the schedule on: from now on the game walks the NPC to each stop at its time.
        public void Enable()
        {
            var m = Manager ?? throw new System.InvalidOperationException("NPC has no schedule in the game");
            m.EnableSchedule();
            var b = _npc.Game.Behaviour;
            if (b != null && b.activeBehaviour == null) b.activeBehaviour = new Il2CppScheduleOne.NPCs.Behaviour.Behaviour("Follow Schedule");
        }
    }
}
