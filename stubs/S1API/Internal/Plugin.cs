// A small working replacement for S1API, written from the mod's calls: starts S1API and spawns the mods' NPCs on each load.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using S1API.Entities;
using ModNPC = S1API.Entities.Customer.NPC;

namespace S1API.Internal
{
    /// <summary>
    /// After the first Start call, each completed load scans the loaded assemblies for concrete,
    /// non-generic classes deriving from the mod's NPC base, sorted by full name, then spawns,
    /// connects and notifies them, logging each NPC's failure without stopping the rest.
    /// </summary>
    public static class Plugin
    {
        private static bool _started;
        internal static readonly MelonLogger.Instance Log = new MelonLogger.Instance("S1API");

        public static void Start()
        {
            if (_started) return;
            _started = true;
            Singleton<LoadManager>.Instance.onLoadComplete.AddListener(SpawnAll);
        }

        private static IEnumerable<Type> NpcTypes()
        {
            var found = new List<Type>();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] ts;
                try { ts = a.GetTypes(); } catch (ReflectionTypeLoadException e) { ts = e.Types; }
                foreach (Type t in ts)
                    if (t != null && t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && typeof(ModNPC).IsAssignableFrom(t)) found.Add(t);
            }
            found.Sort((x, y) => string.CompareOrdinal(x.FullName, y.FullName));
            return found;
        }

        // Every NPC is made and configured first, so connections by id find NPCs made after them; then each is told it exists.
        private static void SpawnAll()
        {
            var made = new List<(ModNPC npc, NPCPrefabBuilder b)>();
            foreach (Type t in NpcTypes())
            {
                try
                {
                    var npc = (ModNPC)Activator.CreateInstance(t, true);
                    made.Add((npc, npc.Spawn()));
                }
                catch (Exception e) { Log.Error("Couldn't create NPC " + t.FullName + ": " + (e.InnerException ?? e).Message); }
            }
            foreach (var (npc, b) in made)
                try { b.Connect(); } catch (Exception e) { Log.Error("Couldn't connect NPC " + npc.GetType().Name + ": " + e.Message); }
            foreach (var (npc, _) in made)
                try { npc.Created(); } catch (Exception e) { Log.Error("NPC " + npc.GetType().Name + " failed in OnCreated: " + e.Message); }
        }
    }
}
