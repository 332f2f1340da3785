using System.Collections.Generic;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.AI;

namespace Schedule2;

// Every NPC in the game's registry with its movement, agent and the agent's transform, gathered at
// most once a frame.
internal static class Npcs
{
    internal sealed class Info
    {
        public NPC Npc;
        public NPCMovement Move;
        public NavMeshAgent Agent;
        public Transform AgentTr;
    }

    private static readonly List<Info> _all = new();
    private static int _frame = -1;

    public static List<Info> All
    {
        get
        {
            if (_frame == Time.frameCount) return _all;
            _frame = Time.frameCount;
            _all.Clear();
            try
            {
                var reg = NPCManager.NPCRegistry;
                for (int i = 0; reg != null && i < reg.Count; i++)
                {
                    NPC npc = reg[i];
                    if (npc == null) continue;
                    // A part that can't be read is left null; callers check each.
                    var info = new Info { Npc = npc };
                    try
                    {
                        info.Move = npc.Movement;
                        info.Agent = info.Move != null ? info.Move._agent : null;
                        info.AgentTr = info.Agent != null ? info.Agent.transform : null;
                    }
                    catch { }
                    _all.Add(info);
                }
            }
            catch { }
            return _all;
        }
    }
}
