using System;
using System.Collections.Generic;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using S2_BS.PrivonorCommon;
using UnityEngine;
using UnityEngine.AI;

namespace BaysideMod;

// Watches the walkers near the ways on while the island stands: one that stands still on the
// other side of a way from where it is going has its old routes forgotten, so it plans again
// over the way. With the developer keys, Ctrl+1 sends the nearest person to the park and
// Ctrl+Shift+1 the nearest resident to their routine stop.
internal static class Watch
{
    // Standing still: on the way somewhere, but moved less than StillDist in StillFor seconds.
    private const float StillDist = 0.5f, StillFor = 4f;
    private static float _checkAt;
    private static readonly Dictionary<nint, (Vector3 pos, Vector3 dest, float since)> _still = new();
    private static readonly HashSet<nint> _seen = new();

    public static void Reset()
    {
        _still.Clear();
        _checkAt = 0f;
    }

    public static void Update()
    {
        DevKeys();
        // Once a second of real time is enough to see who stands still.
        float now = Time.unscaledTime;
        if (now < _checkAt) return;
        _checkAt = now + 1f;
        _seen.Clear();
        foreach (Nav.Walker w in Nav.NearList)
        {
            try
            {
                NavMeshAgent agent = w.Agent;
                // Only a walker that has somewhere to go can be stuck.
                if (agent == null || w.Move == null || !w.Move.IsMoving) continue;
                Vector3 pos = agent.transform.position, dest = agent.destination;
                _seen.Add(w.Key);
                // Moving off, or a new destination, starts the clock again.
                if (!_still.TryGetValue(w.Key, out var rec) || (rec.pos - pos).sqrMagnitude > StillDist * StillDist
                    || (rec.dest - dest).sqrMagnitude > 1f)
                {
                    _still[w.Key] = (pos, dest, now);
                    continue;
                }
                if (now - rec.since < StillFor || Nav.IsCrossing(w.Key)) continue;
                Nav.Way way = Nav.WayFor(agent.agentTypeID);
                if (way == null || Nav.IslandSide(pos, way) == Nav.IslandSide(dest, way)) continue;
                Nav.ForgetFor(w.Move);
                // The clock starts again, so one still standing there is helped again only after
                // another StillFor seconds.
                _still[w.Key] = (pos, dest, now);
                if (FortifyApi.DevKeys)
                    BaysideCore.Log.Msg($"Bayside: {w.Name} stood still at {Island.Fmt(pos)} across the way from {Island.Fmt(dest)}; old routes forgotten.");
            }
            catch { }
        }
        // Walkers no longer near a way are dropped.
        if (_still.Count > _seen.Count)
            foreach (nint key in new List<nint>(_still.Keys))
                if (!_seen.Contains(key)) _still.Remove(key);
    }

    private static void DevKeys()
    {
        if (!FortifyApi.DevKeys || !(FortifyApi.KeyHeld(KeyCode.LeftControl) || FortifyApi.KeyHeld(KeyCode.RightControl))
            || !FortifyApi.KeyDown(KeyCode.Alpha1)) return;
        try
        {
            var pl = Player.Local;
            if (pl == null) return;
            Vector3 me = pl.transform.position;
            if (FortifyApi.KeyHeld(KeyCode.LeftShift) || FortifyApi.KeyHeld(KeyCode.RightShift)) SendResident(me);
            else SendNearest(me);
        }
        catch (Exception e) { BaysideCore.Log.Warning("Bayside dev send: " + e.Message); }
    }

    // The nearest NPC walks to the park, and the route it can take is logged.
    private static void SendNearest(Vector3 me)
    {
        NPC best = null;
        float bestSq = float.MaxValue;
        foreach (Schedule2.Npcs.Info info in Schedule2.Npcs.All)
        {
            if (info.Npc == null || info.Move == null || info.Agent == null) continue;
            float sq = (info.Npc.transform.position - me).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = info.Npc; }
        }
        if (best == null) { BaysideCore.Log.Msg("Bayside dev: nobody to send."); return; }
        Send(best, Nav.Park, 6f, "the park");
    }

    // The nearest resident walks to the stop their routine has for this time of day.
    private static void SendResident(Vector3 me)
    {
        NPC best = null;
        int slot = -1;
        float bestSq = float.MaxValue;
        foreach (BaysideResident b in Residents.Spawned)
        {
            var go = b != null ? b.gameObject : null;
            var npc = go != null ? go.GetComponent<NPC>() : null;
            if (npc == null || npc.Movement == null) continue;
            float sq = (npc.transform.position - me).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = npc; slot = b.Slot; }
        }
        if (best == null) { BaysideCore.Log.Msg("Bayside dev: no resident to send."); return; }
        // If the game clock can't be read, noon is used.
        int t = 1200;
        try { t = S1API.GameTime.TimeManager.CurrentTime; } catch { }
        Send(best, Residents.Current(slot, t), 8f, "their stop for " + t.ToString("0000"));
    }

    // The destination snaps to the walkways within snap metres; with none there it is sent as it is.
    private static void Send(NPC npc, Vector3 to, float snap, string what)
    {
        Vector3 from = npc.transform.position;
        if (NavMesh.SamplePosition(to, out NavMeshHit hit, snap, -1)) to = hit.position;
        npc.Movement.SetDestination(to, (Il2CppSystem.Action<NPCMovement.WalkResult>)null, true, 1.5f, 1f);
        int agent = 0;
        try { if (npc.Movement._agent != null) agent = npc.Movement._agent.agentTypeID; } catch { }
        BaysideCore.Log.Msg($"Bayside dev: {npc.FirstName} sent from {Island.Fmt(from)} to {what} {Island.Fmt(to)}: {Nav.Route(agent, from, to)}.");
    }
}
