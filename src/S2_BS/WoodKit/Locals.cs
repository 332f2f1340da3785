using System.Collections.Generic;

namespace S2_BS.WoodKit
{
    using Il2CppScheduleOne.NPCs;
    using S2_BS.PrivonorCommon;

    /// <summary>
    /// Keeps an island's locals in the game: one the game dropped from its registry or switched
    /// off is put back.
    /// </summary>
    internal static class Locals
    {
        private static readonly HashSet<nint> Said = new HashSet<nint>();

        public static void Keep(List<NPC> npcs, string name)
        {
            var reg = NPCManager.NPCRegistry;
            if (npcs == null || reg == null) return;
            foreach (NPC n in npcs)
            {
                if (n == null) continue;
                bool listed = false;
                for (int i = 0; i < reg.Count && !listed; i++) listed = reg[i] != null && reg[i].Pointer == n.Pointer;
                bool off = !n.gameObject.activeSelf;
                if (listed && !off) continue;
                if (!listed) reg.Add(n);
                if (off) n.gameObject.SetActive(true);
                if (Said.Add(n.Pointer)) FortifyApi.Log(name + ": " + n.FirstName + " was put back in the game.");
            }
        }
    }
}
