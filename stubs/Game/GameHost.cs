// Stand-in for the game's own running (load, save, menu, its per-frame update): plain, so the mod runs outside the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using Prop = Il2CppScheduleOne.Property.Property;

namespace Il2CppScheduleOne
{
    public static class GameHost
    {
        public const int NewTime = 900;
        public const float NewBank = 30000f, NewCash = 5000f;
        private static readonly HashSet<(IntPtr, IntPtr)> Inside = new();
        private static readonly List<WaterCollider> Water = new();

        private static void Reset()
        {
            NPCManager.NPCRegistry.Clear();
            Prop.Properties.Clear(); Prop.OwnedProperties.Clear(); Prop.UnownedProperties.Clear();
            NPCMovement.cachedClosestReachablePoints.Clear(); NPCMovement.cachedClosestPointKeys.Clear();
            NavMeshUtility.ClearCache();
            Inside.Clear();
            Water.Clear();
        }

        // Builds the main scene and loads the save in saveFolder (a new save when it has none).
        public static void Load(string saveFolder)
        {
            var lm = Singleton<LoadManager>.Instance;
            lm.IsGameLoaded = false;
            Reset();
            EngineHost.LoadScene("Main");
            MainScene.Build();
            Water.AddRange(UnityEngine.Object.FindObjectsOfType<WaterCollider>(true));
            saveFolder = Path.GetFullPath(saveFolder);
            Directory.CreateDirectory(saveFolder);
            string game = Path.Combine(saveFolder, "Game.txt");
            if (!File.Exists(game)) WriteGame(game, NewTime, 0, NewBank, NewCash);
            var kv = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(game))
            {
                int i = line.IndexOf('=');
                if (i > 0) kv[line[..i].Trim()] = line[(i + 1)..].Trim();
            }
            float F(string k, float d) => kv.TryGetValue(k, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : d;
            var tm = NetworkSingleton<TimeManager>.Instance;
            tm.SetTime((int)F("Time", NewTime));
            tm.ElapsedDays = (int)F("Day", 0);
            var mm = NetworkSingleton<MoneyManager>.Instance;
            mm.onlineBalance = F("Bank", NewBank);
            mm.cashBalance = F("Cash", NewCash);
            lm.LoadedGameFolderPath = saveFolder;
            new Il2CppScheduleOne.Persistence.Loaders.PropertiesLoader().Load(saveFolder);
            lm.IsGameLoaded = true;
            lm.onLoadComplete.Invoke();
        }

        private static void WriteGame(string path, int time, int day, float bank, float cash) =>
            File.WriteAllText(path, string.Format(CultureInfo.InvariantCulture, "Time={0:0000}\nDay={1}\nBank={2}\nCash={3}\n", time, day, bank, cash));

        // Raises the save-start event, then writes afresh the clock, the money and a record per owned property.
        public static void Save()
        {
            var lm = Singleton<LoadManager>.Instance;
            if (!lm.IsGameLoaded) return;
            Singleton<SaveManager>.Instance.onSaveStart.Invoke();
            string folder = lm.LoadedGameFolderPath;
            var tm = NetworkSingleton<TimeManager>.Instance;
            var mm = NetworkSingleton<MoneyManager>.Instance;
            WriteGame(Path.Combine(folder, "Game.txt"), tm.CurrentTime, tm.ElapsedDays, mm.onlineBalance, mm.cashBalance);
            string dir = Path.Combine(folder, "Properties");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            foreach (var p in new List<Prop>(Prop.Properties))
            {
                if (p == null || !p.IsOwned) continue;
                string name = string.Join("_", p.PropertyCode.Split(Path.GetInvalidFileNameChars()));
                File.WriteAllText(Path.Combine(dir, name + ".json"), p.GetSaveData().GetJson());
            }
        }

        public static void ToMenu()
        {
            Singleton<LoadManager>.Instance.IsGameLoaded = false;
            EngineHost.LoadScene("Menu");
            Reset();
        }

        // The game's own update: the clock, NPC schedules and walking, the contacts, trigger callbacks.
        public static void Update(float dt)
        {
            if (!Singleton<LoadManager>.Instance.IsGameLoaded) return;
            NPCManager.NPCRegistry.RemoveAll(n => n == null);
            var npcs = new List<NPC>(NPCManager.NPCRegistry);
            var tm = NetworkSingleton<TimeManager>.Instance;
            if (tm != null)
            {
                int before = tm.CurrentTime, n = tm.Tick(dt);
                for (int k = 1; k <= n; k++)
                {
                    int t = TimeManager.AddMinutes(before, k);
                    foreach (var npc in npcs)
                    {
                        if (npc == null || !npc.gameObject.activeInHierarchy) continue;
                        var s = npc.GetComponent<NPCScheduleManager>();
                        if (s != null) s.MinutePassed(t);
                    }
                }
            }
            foreach (var npc in npcs)
                if (npc != null && npc.Movement != null && npc.Movement.isActiveAndEnabled) npc.Movement.Update();
            Il2CppScheduleOne.UI.Phone.ContactsApp.Instance?.Refresh();
            Triggers(npcs);
        }

        /// <summary>
        /// Does less than Unity's trigger physics: only water colliders are checked, a mover counts
        /// as inside when its transform position lies in the water collider's bounds rather than
        /// when the shapes overlap, and only OnTriggerEnter is sent, once per entry, with no
        /// OnTriggerStay or OnTriggerExit.
        /// </summary>
        private static void Triggers(List<NPC> npcs)
        {
            var movers = new List<Collider>();
            var pl = Player.Local;
            if (pl != null && pl.gameObject.activeInHierarchy) { var c = pl.GetComponent<Collider>(); if (c != null) movers.Add(c); }
            foreach (var npc in npcs)
                if (npc != null && npc.gameObject.activeInHierarchy) { var c = npc.GetComponent<Collider>(); if (c != null) movers.Add(c); }
            foreach (var w in Water)
            {
                if (w == null) continue;
                var tc = w.GetComponent<Collider>();
                if (tc == null || !tc.enabled || !tc.isTrigger || !w.isActiveAndEnabled) continue;
                var b = tc.bounds;
                foreach (var m in movers)
                {
                    if (m == null) continue;
                    var key = (w.Pointer, m.Pointer);
                    if (!b.Contains(m.transform.position)) { Inside.Remove(key); continue; }
                    if (Inside.Add(key)) w.OnTriggerEnter(m);
                }
            }
        }
    }
}
