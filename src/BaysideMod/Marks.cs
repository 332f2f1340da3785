/*
 * Keeps the mod's residents and the people they know current on the map and in the Contacts app.
 * Update runs at most every three seconds. It re-lists the contact cards on a widening schedule,
 * then refreshes each resident and each of their connections once per pass. Refresh sets up a map
 * marker only for the mod's own residents, then updates markers and contact cards. With the
 * FortifyApi DevKeys flag set, Report logs each resident's state once, about 25 seconds after the
 * first pass. Reset clears the schedules and lists but leaves _warned set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.UI.Relations;

namespace BaysideMod;

// Makes our residents show on the Contacts app and the map, and refreshes the people they know.
internal static class Marks
{
    private static float _next;                 // the next effect pass
    private static bool _warned;                // say a problem once, not on every pass
    private static float _circlesAt = -100f;    // when the circles were last listed

    /// <summary>
    /// Cards keyed by the NPC's native pointer; one NPC can have several cards.
    /// </summary>
    private static readonly Dictionary<IntPtr, List<RelationCircle>> Circles = new();
    /// <summary>
    /// Pointers already refreshed in the current pass.
    /// </summary>
    private static readonly HashSet<IntPtr> Done = new();

    private static void Refresh(NPC n, bool ours)
    {
        try
        {
            Customer c = n.GetComponent<Customer>();
            if (c != null)
            {
                // Only our own residents get a map marker set up here.
                if (ours && c._potentialCustomerPoI_k__BackingField == null && c.NPC != null) c.SetupPoI();
                // Runs for connections too, not only for the mod's residents.
                c.UpdatePotentialCustomerPoI();
            }

            // Refresh the contact cards that show this resident.
            if (!Circles.TryGetValue(n.Pointer, out List<RelationCircle> cs))
                return;
            foreach (RelationCircle rc in cs)
                if (rc != null) rc.UpdateBlackout();
        }
        catch (Exception e) { if (!_warned) { _warned = true; BaysideCore.Log.Warning($"Bayside: showing {n?.FirstName} on the map ({e.Message})."); } }
    }

    // Lists every contact card by the resident it shows.
    private static void FindCircles()
    {
        _circlesAt = Time.unscaledTime;
        Circles.Clear();
        // Passing true also finds inactive cards, so cards in a closed app are listed.
        Il2CppArrayBase<RelationCircle> all = UnityEngine.Object.FindObjectsOfType<RelationCircle>(true);
        for (int i = 0; all != null && i < all.Length; i++)
        {
            RelationCircle c = all[i];
            // The Unity bool test skips destroyed cards as well as null entries.
            NPC n = c ? c.AssignedNPC : null;
            if (n == null) continue;
            if (!Circles.TryGetValue(n.Pointer, out List<RelationCircle> l)) l = Circles[n.Pointer] = new List<RelationCircle>();
            l.Add(c);
        }
    }

    // "Knows nobody you know" settles why someone never appears.
    private static float _reportAt = -1f;
    /// <summary>
    /// _circleCount is the total number of cards at the last listing; _circlesSame counts
    /// consecutive listings with the same non-zero total.
    /// </summary>
    private static int _circleCount, _circlesSame;
    private static float _circlesFirst = -1f;
    private static void Report(IList<NPC> ours)
    {
        FindCircles();
        var b = new StringBuilder("Bayside: residents on the map and in Contacts:");
        foreach (NPC n in ours)
        {
            if (n == null) continue;
            NPCRelationData d = n.RelationData;
            Customer c = n.GetComponent<Customer>();
            NPCPoI p = c ? c._potentialCustomerPoI_k__BackingField : null;

            // A resident without cards leaves mine null, which is reported as 0.
            Circles.TryGetValue(n.Pointer, out List<RelationCircle> mine);
            int circles = mine?.Count ?? 0;

            var known = new List<string>();
            Il2CppSystem.Collections.Generic.List<NPC> conns = d?.Connections;
            for (int i = 0; conns != null && i < conns.Count; i++)
            {
                NPC o = conns[i];
                if (o != null && o.RelationData != null && o.RelationData.Unlocked) known.Add(o.FirstName);
            }
            // The states are checked in order: no relation data, already unlocked, knows an
            // unlocked contact, or knows nobody unlocked.
            string how = d == null ? "?" : d.Unlocked ? "a customer already" : known.Count > 0 ? "knows " + string.Join(", ", known) + " (you know them)" : "knows nobody you know yet";
            b.Append($"\n  {n.FirstName} {n.LastName} [{n.Region}]: {how}; map marker {(p == null ? "none" : p.enabled ? "SHOWN" : "hidden")}; contact cards {circles}");
        }
        BaysideCore.Log.Msg(b.ToString());
    }

    public static void Reset()
    {
        Circles.Clear(); Done.Clear(); _circlesAt = -100f; _circlesFirst = -1f; _next = 0f; _reportAt = -1f; _circleCount = 0; _circlesSame = 0;
    }

    public static void Update(IList<NPC> ours)
    {
        if (ours == null || ours.Count == 0 || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 3f;
        // The first pass schedules the report 25 seconds ahead.
        if (_reportAt < 0f) _reportAt = Time.unscaledTime + 25f;
        try
        {
            // The hunt for circles is quick at first and spaced out once the count settles.
            if (_circlesFirst < 0f) _circlesFirst = Time.unscaledTime;
            // Cards are re-listed every 30 seconds at first; once the count has repeated twice, or
            // 180 seconds have passed since the first hunt, the gap becomes 300 seconds.
            if (Time.unscaledTime - _circlesAt > (_circlesSame >= 2 || Time.unscaledTime - _circlesFirst > 180 ? 300f : 30f))
            { int was = _circleCount; FindCircles(); _circleCount = 0;
              // A changed count or a count of zero resets the streak to 0.
              foreach (var l in Circles.Values) _circleCount += l.Count; _circlesSame = _circleCount == was && _circleCount > 0 ? _circlesSame + 1 : 0; }
            // Own residents are refreshed first with ours true, so a resident who is also
            // someone's connection still gets marker setup before the dedupe skips them.
            Done.Clear();
            foreach (NPC n in ours)
                if (n != null && Done.Add(n.Pointer)) Refresh(n, true);
            foreach (NPC n in ours)
            {
                Il2CppSystem.Collections.Generic.List<NPC> c = n != null ? n.RelationData?.Connections : null;
                for (int i = 0; c != null && i < c.Count; i++)
                    if (c[i] != null && Done.Add(c[i].Pointer)) Refresh(c[i], false);
            }
            // Setting _reportAt to float.MaxValue makes the report run only once until Reset.
            if (S2_BS.PrivonorCommon.FortifyApi.DevKeys && Time.unscaledTime > _reportAt) { _reportAt = float.MaxValue; Report(ours); }
        }
        catch (Exception e) { if (!_warned) { _warned = true; BaysideCore.Log.Warning("Bayside: showing the residents on the map (" + e.Message + ")."); } }
    }
}
