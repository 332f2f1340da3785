// A small working replacement for S1API, written from the mod's calls: the builders that apply an NPC's configuration to its game NPC.
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.NPCs.Schedules;
using S1API.Economy;
using S1API.Entities.Customer;
using S1API.Entities.Relation;
using S1API.Entities.Schedule;
using S1API.GameTime;
using S1API.Map;
using S1API.Products;
using S1API.Properties.Interfaces;
using UnityEngine;
using AvatarSettings = Il2CppScheduleOne.AvatarFramework.AvatarSettings;
using GameNPC = Il2CppScheduleOne.NPCs.NPC;
using GameCustomer = Il2CppScheduleOne.Economy.Customer;
using CustomerData = Il2CppScheduleOne.Economy.CustomerData;
using ModNPC = S1API.Entities.Customer.NPC;

namespace S1API.Entities
{
    public sealed class NPCPrefabBuilder
    {
        private readonly ModNPC _npc;
        private readonly GameNPC _game;
        private readonly List<string> _connections = new List<string>();

        internal NPCPrefabBuilder(ModNPC npc, GameNPC game) { _npc = npc; _game = game; }

        public NPCPrefabBuilder WithIdentity(string id, string firstName, string lastName)
        {
            _game.ID = id ?? ""; _game.FirstName = firstName ?? ""; _game.LastName = lastName ?? "";
            _game.hasLastName = !string.IsNullOrEmpty(lastName);
            return this;
        }

        public NPCPrefabBuilder WithAppearanceDefaults(Action<AvatarDefaultsBuilder> configure)
        {
            configure?.Invoke(new AvatarDefaultsBuilder(_npc.Appearance.Settings));
            return this;
        }

        public NPCPrefabBuilder WithSpawnPosition(Vector3 position) { _game.transform.position = position; return this; }

        public NPCPrefabBuilder WithRegion(Region region) { _game.Region = Convert.To<Il2CppScheduleOne.Map.EMapRegion>(region); return this; }

        public NPCPrefabBuilder EnsureCustomer()
        {
            if (_game.GetComponent<GameCustomer>() == null) _game.gameObject.AddComponent<GameCustomer>();
            return this;
        }

        public NPCPrefabBuilder WithCustomerDefaults(Action<CustomerDataBuilder> configure)
        {
            EnsureCustomer();
            configure?.Invoke(new CustomerDataBuilder(_game.GetComponent<GameCustomer>()));
            return this;
        }

        public NPCPrefabBuilder WithRelationshipDefaults(Action<RelationshipBuilder> configure)
        {
            configure?.Invoke(new RelationshipBuilder(_game.RelationData, _connections));
            return this;
        }

        public NPCPrefabBuilder WithSchedule(Action<SchedulePlanBuilder> configure)
        {
            var m = _game.GetComponent<NPCScheduleManager>() ?? _game.gameObject.AddComponent<NPCScheduleManager>();
            configure?.Invoke(new SchedulePlanBuilder(m));
            return this;
        }

        // Once every NPC of the load is registered: the connections named by id, both ways.
        internal void Connect()
        {
            foreach (string id in _connections)
            {
                GameNPC o = Il2CppScheduleOne.NPCs.NPCManager.GetNPC(id);
                if (o == null || o == _game) continue;
                if (!_game.RelationData.Connections.Contains(o)) _game.RelationData.Connections.Add(o);
                if (!o.RelationData.Connections.Contains(_game)) o.RelationData.Connections.Add(_game);
            }
        }

        public sealed class AvatarDefaultsBuilder
        {
            private readonly AvatarSettings _s;
            internal AvatarDefaultsBuilder(AvatarSettings s) { _s = s; }

            public float Gender { get => _s.Gender; set => _s.Gender = value; }
            public float Height { get => _s.Height; set => _s.Height = value; }
            public float Weight { get => _s.Weight; set => _s.Weight = value; }
            public Color SkinColor { get => _s.SkinColor; set => _s.SkinColor = value; }
            public Color LeftEyeLidColor { get => _s.LeftEyeLidColor; set => _s.LeftEyeLidColor = value; }
            public Color RightEyeLidColor { get => _s.RightEyeLidColor; set => _s.RightEyeLidColor = value; }
            public Color EyeBallTint { get => _s.EyeBallTint; set => _s.EyeBallTint = value; }
            public float PupilDilation { get => _s.PupilDilation; set => _s.PupilDilation = value; }
            public float EyebrowScale { get => _s.EyebrowScale; set => _s.EyebrowScale = value; }
            public float EyebrowThickness { get => _s.EyebrowThickness; set => _s.EyebrowThickness = value; }
            public string HairPath { get => _s.HairPath; set => _s.HairPath = value; }
            public Color HairColor { get => _s.HairColor; set => _s.HairColor = value; }

            public AvatarDefaultsBuilder WithFaceLayer(string path, Color color)
            { _s.FaceLayerSettings.Add(new AvatarSettings.LayerSetting { layerPath = path, layerTint = color }); return this; }
            public AvatarDefaultsBuilder WithBodyLayer(string path, Color color)
            { _s.BodyLayerSettings.Add(new AvatarSettings.LayerSetting { layerPath = path, layerTint = color }); return this; }
            public AvatarDefaultsBuilder WithAccessoryLayer(string path, Color color)
            { _s.AccessorySettings.Add(new AvatarSettings.AccessorySetting { path = path, color = color }); return this; }
        }
    }

    internal static class Convert
    {
        // S1API's enums carry the game's names; a value maps to the game's value of the same name.
        internal static T To<T>(Enum value) where T : struct, Enum => Enum.Parse<T>(value.ToString());
    }
}

namespace S1API.Entities.Customer
{
    public sealed class CustomerDataBuilder
    {
        private readonly GameCustomer _c;
        private CustomerData D => _c.customerData;
        internal CustomerDataBuilder(GameCustomer c) { _c = c; }

        public CustomerDataBuilder WithSpending(float minWeekly, float maxWeekly) { D.MinWeeklySpend = minWeekly; D.MaxWeeklySpend = maxWeekly; return this; }
        public CustomerDataBuilder WithOrdersPerWeek(int min, int max) { D.MinOrdersPerWeek = min; D.MaxOrdersPerWeek = max; return this; }
        public CustomerDataBuilder WithPreferredOrderDay(Day day) { D.PreferredOrderDay = Convert.To<Il2CppScheduleOne.GameTime.EDay>(day); return this; }
        public CustomerDataBuilder WithOrderTime(int hhmm) { D.OrderTime = hhmm; return this; }
        public CustomerDataBuilder WithStandards(CustomerStandard standards) { D.Standards = Convert.To<Il2CppScheduleOne.Economy.ECustomerStandard>(standards); return this; }
        public CustomerDataBuilder AllowDirectApproach(bool allow) { D.CanBeDirectlyApproached = allow; return this; }
        public CustomerDataBuilder GuaranteeFirstSample(bool guarantee) { D.GuaranteeFirstSampleSuccess = guarantee; return this; }
        public CustomerDataBuilder WithMutualRelationRequirement(float min, float max) { D.MinMutualRelationRequirement = min; D.MaxMutualRelationRequirement = max; return this; }
        public CustomerDataBuilder WithCallPoliceChance(float chance) { D.CallPoliceChance = chance; return this; }

        public CustomerDataBuilder WithDependence(float baseAddiction, float dependenceMultiplier)
        {
            D.BaseAddiction = baseAddiction; D.DependenceMultiplier = dependenceMultiplier; _c.CurrentAddiction = baseAddiction;
            return this;
        }

        public CustomerDataBuilder WithAffinities(IEnumerable<(DrugType type, float affinity)> affinities)
        {
            var list = D.DefaultAffinityData.ProductAffinities;
            list.Clear();
            foreach (var (type, affinity) in affinities)
                list.Add(new Il2CppScheduleOne.Economy.ProductTypeAffinity { DrugType = Convert.To<Il2CppScheduleOne.Product.EDrugType>(type), Affinity = Mathf.Clamp(affinity, -1f, 1f) });
            return this;
        }

        public CustomerDataBuilder WithPreferredProperties(params PropertyBase[] properties)
        {
            D.PreferredProperties.Clear();
            foreach (PropertyBase p in properties) if (p != null) D.PreferredProperties.Add(p.ID);
            return this;
        }
    }
}

namespace S1API.Entities.Relation
{
    public static class NPCRelationship
    {
        public enum UnlockType { DirectApproach }
    }

    public sealed class RelationshipBuilder
    {
        private readonly Il2CppScheduleOne.NPCs.Relation.NPCRelationData _d;
        private readonly List<string> _connections;
        internal RelationshipBuilder(Il2CppScheduleOne.NPCs.Relation.NPCRelationData d, List<string> connections) { _d = d; _connections = connections; }

        public RelationshipBuilder WithDelta(float delta) { _d.RelationDelta = Mathf.Clamp(delta, 0f, 5f); return this; }
        public RelationshipBuilder SetUnlocked(bool unlocked) { _d.Unlocked = unlocked; return this; }
        public RelationshipBuilder SetUnlockType(NPCRelationship.UnlockType type) { _d.UnlockType = Convert.To<Il2CppScheduleOne.NPCs.Relation.NPCRelationData.EUnlockType>(type); return this; }
        public RelationshipBuilder WithConnectionsById(IEnumerable<string> ids) { foreach (string id in ids) if (!string.IsNullOrEmpty(id)) _connections.Add(id); return this; }
    }
}

namespace S1API.Entities.Schedule
{
    public sealed class SchedulePlanBuilder
    {
        private readonly NPCScheduleManager _m;
        internal SchedulePlanBuilder(NPCScheduleManager m) { _m = m; }

        public SchedulePlanBuilder EnsureDealSignal()
        {
            foreach (NPCAction a in _m.ActionList) if (a is NPCSignal_HandleDeal) return this;
            _m.ActionList.Add(new NPCSignal_HandleDeal());
            return this;
        }

        // At hhmm the NPC walks to the destination.
        public SchedulePlanBuilder WalkTo(Vector3 destination, int startTime)
        {
            _m.ActionList.Add(new NPCSignal_WalkToLocation { StartTime = startTime, Destination = destination });
            return this;
        }
    }
}
