/*
 * Bakes an island nav mesh for each walker agent type under a given root object, then joins each
 * mesh to the town's nav mesh with NavMeshLinks placed along the Island drive. Build starts the
 * bakes. Update calls Poll every frame until all bakes end or a 30 s deadline passes, and then
 * Finish joins the meshes, clears cached routes, warps stray island NPCs onto the mesh and logs a
 * test walk. After that, Update rescans NPCs near a link every 0.3 s, and on the host it moves any
 * agent on a matched link by hand. Two Harmony prefixes help: one skips NPCMovement.Update for
 * those agents, and one skips the water trigger on the island or bridge. All state is static and
 * shared, and Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using S2_BS.PrivonorCommon;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace BaysideMod;

// Walkways onto the island: one baked walk mesh per walker type, joined to the town's walkways
// by links where the drive turns off the coast road. Walkers are carried over those links by hand
// on the host, and kept from being warped back ashore by the sea.
internal static class Nav
{
    /// <summary>
    /// Set by Finish only when at least one way was joined. It gates the scanning in Update and the
    /// movement prefix.
    /// </summary>
    public static bool Ok;
    /// <summary>
    /// True from Build until Poll hands over to Finish. While it is set, Update does nothing but
    /// poll.
    /// </summary>
    public static bool Baking;

    /// <summary>
    /// Metres between drive samples. With 140 samples the survey covers 0 to 69.5 m up the drive.
    /// </summary>
    private const float Step = 0.5f;
    private const int Samples = 140;
    /// <summary>
    /// Width of the main link. It is also the search radius when reseating and the lowest speed for
    /// carrying a walker over a link.
    /// </summary>
    private const float Width = 2.5f;

    private static GameObject _root;
    /// <summary>
    /// Real time at the start of the bake, used only for the timing in the log.
    /// </summary>
    private static float _bakeT0;
    /// <summary>
    /// Unscaled-time deadline. After it, Poll stops waiting for background bakes and rebuilds them
    /// in one go.
    /// </summary>
    private static float _bakeUntil;
    /// <summary>
    /// Next unscaled time at which Update runs Scan.
    /// </summary>
    private static float _scanAt;

    public static readonly List<Way> Ways = new List<Way>();
    private static readonly List<Bake> _bakes = new List<Bake>();
    private static readonly List<NavMeshLink> _links = new List<NavMeshLink>();
    /// <summary>
    /// Unscaled time of the last global cache clear. It starts at -100 so the first ForgetFor
    /// clears the caches at once.
    /// </summary>
    private static float _forgotAt = -100f;
    /// <summary>
    /// Walkers within 30 m of either end of a way, rebuilt by each Scan.
    /// </summary>
    private static readonly List<Walker> _near = new List<Walker>();
    /// <summary>
    /// Movement pointers of the walkers in _near, so the movement prefix can look them up quickly
    /// every frame.
    /// </summary>
    private static readonly HashSet<nint> _nearSet = new HashSet<nint>();
    /// <summary>
    /// Walkers being carried over a link by Tend, keyed by movement pointer.
    /// </summary>
    private static readonly Dictionary<nint, Cross> _crossing = new Dictionary<nint, Cross>();
    /// <summary>
    /// Host flag cached at each scan. Tending and crossings happen only while it is true.
    /// </summary>
    private static bool _host = true;
    /// <summary>
    /// Limits the water-skip log message to one every 30 s.
    /// </summary>
    private static float _waterMsgAt = -100f;

    /// <summary>
    /// Start point of the test walk in Probe. It is a fixed point before the island exists, and an
    /// offset from the road start afterwards.
    /// </summary>
    public static Vector3 Docks
    {
        get
        {
            if (!Island.Built)
            {
                return new Vector3(-54.6f, -2.4f, -85.2f);
            }
            return Island.RoadStart + new Vector3(-8f, 0.4f, -1.5f);
        }
    }

    /// <summary>
    /// End point of the test walk: 6 m along +x from the island centre, at island height.
    /// </summary>
    public static Vector3 Park => new Vector3(Island.Centre.x + 6f, Island.H, Island.Centre.z);

    public static List<Walker> NearList => _near;

    /// <summary>
    /// Cancels bakes that are still running, removes each surface's data and disables each link,
    /// then empties every list and flag. Each step swallows its own exception, so one destroyed
    /// object does not stop the rest. Link objects are disabled but not destroyed.
    /// </summary>
    public static void Reset()
    {
        foreach (Bake bake in _bakes)
        {
            try
            {
                // Cancelling makes sense only for a background bake that hasn't finished.
                if (bake.Op != null && !bake.Op.isDone && bake.Data != null)
                {
                    NavMeshBuilder.Cancel(bake.Data);
                }
            }
            catch
            {
            }
            try
            {
                if (bake.Surf != null)
                {
                    bake.Surf.RemoveData();
                }
            }
            catch
            {
            }
        }
        foreach (NavMeshLink link in _links)
        {
            try
            {
                if (link != null)
                {
                    link.enabled = false;
                }
            }
            catch
            {
            }
        }
        _bakes.Clear();
        _links.Clear();
        Ok = false;
        Baking = false;
        Ways.Clear();
        _root = null;
        _near.Clear();
        _nearSet.Clear();
        _crossing.Clear();
        _forgotAt = -100f;
    }

    /// <summary>
    /// Starts one bake per agent type. Failures here leave Ok and Baking false, so people stay in
    /// town.
    /// </summary>
    public static void Build(GameObject root)
    {
        // Reset comes first, so data and links from an earlier build are dropped before new ones
        // are added.
        Reset();
        _root = root;
        try
        {
            // Every survey runs before any island surface data is added. TownAt therefore records
            // only where the town's walkways already reach along the drive.
            List<Kind> kinds = Kinds();
            List<Plan> plans = new List<Plan>();
            foreach (Kind kind in kinds)
            {
                plans.Add(Survey(kind.Id, kind.Name));
            }
            _bakeT0 = Time.realtimeSinceStartup;
            for (int i = 0; i < kinds.Count; i++)
            {
                Bake bake = new Bake { K = kinds[i], P = plans[i] };
                // One NavMeshSurface per agent type. It collects the physics colliders of the
                // root's children on every layer.
                NavMeshSurface surf = root.AddComponent<NavMeshSurface>();
                surf.agentTypeID = bake.K.Id;
                surf.collectObjects = CollectObjects.Children;
                surf.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
                surf.layerMask = ~0;
                surf.defaultArea = 0;
                bake.Surf = surf;
                // Background path: the empty NavMeshData is registered with AddData, then
                // UpdateNavMesh fills it asynchronously. If that throws or returns no operation, a
                // blocking BuildNavMesh is tried. If that also fails, the bake is marked Failed
                // and its agent type gets no way.
                try
                {
                    bake.Data = new NavMeshData(bake.K.Id);
                    surf.navMeshData = bake.Data;
                    surf.AddData();
                    bake.Op = surf.UpdateNavMesh(bake.Data);
                    if (bake.Op == null)
                    {
                        throw new Exception("no background build");
                    }
                }
                catch (Exception ex)
                {
                    bake.Op = null;
                    try
                    {
                        surf.BuildNavMesh();
                        bake.Done = true;
                        bake.InOneGo = true;
                    }
                    catch (Exception ex2)
                    {
                        bake.Failed = true;
                        BaysideCore.Log.Msg($"Bayside: walkways for {bake.K.Name} walkers couldn't be made ({ex.Message}; {ex2.Message}).");
                    }
                }
                _bakes.Add(bake);
            }
            // Set even if every bake finished or failed at once. The next Update then calls Poll,
            // which goes straight to Finish.
            Baking = true;
            _bakeUntil = Time.unscaledTime + 30f;
        }
        catch (Exception ex)
        {
            Ok = false;
            Baking = false;
            BaysideCore.Log.Warning("Bayside: the island's walkways couldn't be set up (" + ex.Message + "); people will stay in town.");
        }
    }

    /// <summary>
    /// Marks a running bake done when its operation finishes; a null operation or an error while
    /// reading it also counts as done. While any bake still runs and the deadline hasn't passed, it
    /// returns early. After the deadline, it cancels each straggler and rebuilds it in one go. It
    /// then clears Baking, so Finish runs once per build.
    /// </summary>
    private static void Poll()
    {
        bool allDone = true;
        foreach (Bake bake in _bakes)
        {
            if (!bake.Done && !bake.Failed)
            {
                bool done;
                try
                {
                    done = bake.Op == null || bake.Op.isDone;
                }
                catch
                {
                    done = true;
                }
                if (done)
                {
                    bake.Done = true;
                }
                else
                {
                    allDone = false;
                }
            }
        }
        if (!allDone && Time.unscaledTime < _bakeUntil)
        {
            return;
        }
        if (!allDone)
        {
            foreach (Bake bake in _bakes)
            {
                if (!bake.Done && !bake.Failed)
                {
                    try
                    {
                        NavMeshBuilder.Cancel(bake.Data);
                    }
                    catch
                    {
                    }
                    try
                    {
                        bake.Surf.BuildNavMesh();
                        bake.Done = true;
                        bake.InOneGo = true;
                    }
                    catch
                    {
                        bake.Failed = true;
                    }
                }
            }
        }
        Baking = false;
        Finish();
    }

    /// <summary>
    /// Joins each done bake to the town through Join and collects the resulting ways. It then
    /// clears cached routes so NPCs replan with the new links, reseats stray NPCs on the host, logs
    /// a summary and probes a walk.
    /// </summary>
    private static void Finish()
    {
        try
        {
            // _root is null after a Reset, and then there is nothing to join.
            if (_root == null)
            {
                return;
            }
            // Measured in real time from the start of the bake, so the time of any blocking
            // fallback build is included.
            float ms = (Time.realtimeSinceStartup - _bakeT0) * 1000f;
            int inOneGo = 0;
            StringBuilder ways = new StringBuilder();
            foreach (Bake bake in _bakes)
            {
                if (bake.InOneGo)
                {
                    inOneGo++;
                }
                if (bake.Done)
                {
                    Way way = Join(_root, bake.P);
                    if (way != null)
                    {
                        Ways.Add(way);
                        ways.Append(ways.Length > 0 ? ", " : "").Append($"{way.Kind} {Vector3.Distance(way.Town, way.Isle):0.0} m");
                    }
                }
            }
            Ok = Ways.Count > 0;
            int forgotten = ForgetOldRoutes();
            int reseated = Ok ? Reseat() : 0;
            if (!Ok)
            {
                BaysideCore.Log.Msg("Bayside: the island's walkways couldn't be joined to the town's; people will stay in town.");
            }
            else
            {
                BaysideCore.Log.Msg($"Bayside: people can walk onto the island (walkways made in {ms:0} ms{(inOneGo > 0 ? $", {inOneGo} in one go" : " in the background")}; ways on from the coast road: {ways}; {forgotten} old route(s) forgotten{(reseated > 0 ? $"; {reseated} on the island stood on its walkways" : "")}).");
            }
            if (Ok)
            {
                Probe();
            }
        }
        catch (Exception ex)
        {
            Ok = false;
            BaysideCore.Log.Warning("Bayside: the island's walkways couldn't be joined (" + ex.Message + "); people will stay in town.");
        }
    }

    /// <summary>
    /// Collects the agent types to bake for. These are the three named settings the game knows,
    /// plus the agent type of each registered NPC, with duplicates dropped by AddKind. If none is
    /// found, it falls back to id 0 under the name Humanoid.
    /// </summary>
    private static List<Kind> Kinds()
    {
        List<Kind> list = new List<Kind>();
        foreach (string name in new string[] { "Humanoid", "BigHumanoid", "IgnoreCosts" })
        {
            // The id stays int.MinValue if the lookup throws, and that value means the name is
            // skipped.
            int id = int.MinValue;
            try
            {
                id = NavMeshUtility.GetNavMeshAgentID(name);
            }
            catch
            {
            }
            if (id != int.MinValue)
            {
                AddKind(id, name, list);
            }
        }
        try
        {
            Il2CppSystem.Collections.Generic.List<NPC> registry = NPCManager.NPCRegistry;
            if (registry != null)
            {
                for (int i = 0; i < registry.Count; i++)
                {
                    NavMeshAgent agent = registry[i]?.Movement?._agent;
                    if (agent != null)
                    {
                        int id = agent.agentTypeID;
                        // Name used if the settings-name lookup throws.
                        string name = "agent " + id.ToString();
                        try
                        {
                            name = NavMesh.GetSettingsNameFromID(id);
                        }
                        catch
                        {
                        }
                        AddKind(id, name, list);
                    }
                }
            }
        }
        catch
        {
        }
        if (list.Count == 0)
        {
            list.Add(new Kind { Id = 0, Name = "Humanoid" });
        }
        return list;
    }

    /// <summary>
    /// Adds an id only once, and only if its build settings can be read and report that same agent
    /// type id.
    /// </summary>
    private static void AddKind(int id, string name, List<Kind> list)
    {
        foreach (Kind kind in list)
        {
            if (kind.Id == id)
            {
                return;
            }
        }
        try
        {
            NavMeshBuildSettings settings = NavMesh.GetSettingsByID(id);
            if (settings.agentTypeID != id)
            {
                return;
            }
        }
        catch
        {
            return;
        }
        list.Add(new Kind { Id = id, Name = name });
    }

    /// <summary>
    /// The area mask -1 has every bit set, so all areas are walkable for the agent type.
    /// </summary>
    public static NavMeshQueryFilter Filter(int agent)
    {
        return new NavMeshQueryFilter { agentTypeID = agent, areaMask = -1 };
    }

    /// <summary>
    /// Walks the drive polyline and subtracts each segment's length until the remaining distance
    /// falls inside a segment, then interpolates within it. For example, with points (0,0,0),
    /// (10,0,0), (10,0,10) and along 12, the first segment takes 10 and the second segment gives
    /// (10,0,2). Past the end it returns the last point. An empty drive gives RoadStart.
    /// </summary>
    public static Vector3 AlongDrive(float along)
    {
        List<Vector3> drive = Island.Drive;
        if (drive.Count == 0)
        {
            return Island.RoadStart;
        }
        if (along <= 0f)
        {
            return drive[0];
        }
        for (int i = 1; i < drive.Count; i++)
        {
            float len = Vector3.Distance(drive[i - 1], drive[i]);
            if (along <= len)
            {
                // The length guard avoids dividing by zero where two drive points coincide.
                return Vector3.Lerp(drive[i - 1], drive[i], len > 0.001f ? along / len : 0f);
            }
            along -= len;
        }
        return drive[drive.Count - 1];
    }

    /// <summary>
    /// Projects p onto each drive segment in the horizontal plane and keeps the nearest one. It
    /// returns the distance up the drive to that foot and sets side to the flat distance from it.
    /// For example, with segment (0,0,0)-(10,0,0) and p (4,3,5): t=0.4, the foot is (4,0,0), side
    /// is 5 and the result is 4. With fewer than two points it returns 0 and side stays
    /// float.MaxValue.
    /// </summary>
    public static float AlongOf(Vector3 p, out float side)
    {
        List<Vector3> drive = Island.Drive;
        side = float.MaxValue;
        if (drive.Count < 2)
        {
            return 0f;
        }
        float best = float.MaxValue;
        float bestAlong = 0f;
        float walked = 0f;
        for (int i = 1; i < drive.Count; i++)
        {
            Vector3 from = drive[i - 1];
            Vector3 seg = drive[i] - from;
            seg.y = 0f;
            Vector3 rel = p - from;
            rel.y = 0f;
            float sq = seg.sqrMagnitude;
            float len = Mathf.Sqrt(sq);
            // t is clamped, so a point beyond either end of a segment is measured to that end.
            float t = sq > 1e-06f ? Mathf.Clamp01(Vector3.Dot(rel, seg) / sq) : 0f;
            float dist = (rel - seg * t).magnitude;
            if (dist < best)
            {
                best = dist;
                bestAlong = walked + len * t;
            }
            walked += len;
        }
        side = best;
        return bestAlong;
    }

    /// <summary>
    /// A point counts as island-side if it lies inside the shore radius at its angle around the
    /// centre. With a way given, it also counts if it lies within 6.5 m of the drive and no more
    /// than 0.75 m before the way's join. For example, with Along 20, a point at 19.5 m counts and
    /// one at 19 m does not.
    /// </summary>
    public static bool IslandSide(Vector3 p, Way w)
    {
        Vector3 off = p - Island.Centre;
        off.y = 0f;
        if (off.magnitude < Island.Shore(Island.Angle(p)))
        {
            return true;
        }
        if (w == null)
        {
            return false;
        }
        float along = AlongOf(p, out float side);
        return side < 6.5f && along >= w.Along - 0.75f;
    }

    /// <summary>
    /// Snaps RoadStart (raised 0.3 m) to town mesh within 5 m to get Town. It then records which of
    /// the 140 drive points have town mesh within 1.25 m. Searching from the farthest such sample
    /// back, it keeps the first sample with a complete path from Town as ReachPt and ReachAt.
    /// </summary>
    private static Plan Survey(int agent, string kind)
    {
        Plan plan = new Plan { Agent = agent, Kind = kind };
        NavMeshQueryFilter filter = Filter(agent);
        if (NavMesh.SamplePosition(Island.RoadStart + Vector3.up * 0.3f, out NavMeshHit town, 5f, filter))
        {
            plan.Town = town.position;
            plan.HaveTown = true;
        }
        for (int i = 0; i < Samples; i++)
        {
            plan.TownAt[i] = NavMesh.SamplePosition(AlongDrive(i * Step), out NavMeshHit _, 1.25f, filter);
        }
        if (plan.HaveTown)
        {
            try
            {
                NavMeshPath path = new NavMeshPath();
                for (int i = Samples - 1; i >= 0; i--)
                {
                    if (plan.TownAt[i]
                        && NavMesh.SamplePosition(AlongDrive(i * Step), out NavMeshHit hit, 1.25f, filter)
                        && NavMesh.CalculatePath(plan.Town, hit.position, filter, path)
                        && path.status == NavMeshPathStatus.PathComplete)
                    {
                        plan.ReachPt = hit.position;
                        plan.ReachAt = i;
                        break;
                    }
                }
            }
            catch
            {
            }
        }
        return plan;
    }

    /// <summary>
    /// lastTown is the last sample with town mesh before a gap wider than 2 m. For example, if
    /// TownAt holds up to 20, i=25 gives 2.5 m and stops the loop with lastTown at 20. The search
    /// for the island end then starts 2 m further on, at sample 24 here and never before 3. It
    /// takes the first sample without town mesh that now has mesh within 0.8 m, which after baking
    /// is the island mesh.
    /// </summary>
    private static Way Join(GameObject root, Plan p)
    {
        if (!p.HaveTown)
        {
            BaysideCore.Log.Msg("Bayside: no town walkway for " + p.Kind + " walkers where the drive turns off.");
            return null;
        }
        NavMeshQueryFilter filter = Filter(p.Agent);
        int lastTown = -1;
        for (int i = 0; i < Samples; i++)
        {
            if (p.TownAt[i])
            {
                lastTown = i;
            }
            else if ((i - lastTown) * Step > 2f)
            {
                break;
            }
        }
        for (int i = Mathf.Max(lastTown + 4, 3); i < Samples; i++)
        {
            if (!p.TownAt[i] && NavMesh.SamplePosition(AlongDrive(i * Step), out NavMeshHit isle, 0.8f, filter))
            {
                // The town end is the farthest reachable point if it lies within the town's reach,
                // otherwise the snapped road start.
                Vector3 town = p.ReachAt >= 0 && p.ReachAt <= lastTown ? p.ReachPt : p.Town;
                Way way = new Way { Agent = p.Agent, Kind = p.Kind, Town = town, Isle = isle.position, Along = i * Step };
                GameObject go = new GameObject("BaysideWay_" + p.Kind);
                go.transform.SetParent(root.transform, false);
                // The main link is bidirectional, Width wide, in area 0, and parented to the root.
                // Reset disables it through _links.
                NavMeshLink link = go.AddComponent<NavMeshLink>();
                link.agentTypeID = p.Agent;
                link.startPoint = way.Town;
                link.endPoint = way.Isle;
                link.width = Width;
                link.bidirectional = true;
                link.area = 0;
                link.UpdateLink();
                _links.Add(link);
                try
                {
                    // Side links are tried 1.1 m and 2.2 m to either side, perpendicular to the
                    // main link. Each is kept only if both of its ends snap to mesh within 0.6 m
                    // and lie no more than 2.8 m from the main link's ends.
                    Vector3 dir = way.Isle - way.Town;
                    dir.y = 0f;
                    if (dir.sqrMagnitude > 0.01f)
                    {
                        Vector3 across = Vector3.Cross(Vector3.up, dir.normalized);
                        int more = 0;
                        foreach (float n in new float[] { -1f, 1f, -2f, 2f })
                        {
                            Vector3 shift = across * (n * 1.1f);
                            if (NavMesh.SamplePosition(way.Town + shift, out NavMeshHit start, 0.6f, filter)
                                && NavMesh.SamplePosition(way.Isle + shift, out NavMeshHit end, 0.6f, filter)
                                && !(Vector3.Distance(start.position, way.Town) > 2.8f)
                                && !(Vector3.Distance(end.position, way.Isle) > 2.8f))
                            {
                                GameObject sideGo = new GameObject("BaysideWay_" + p.Kind + "_" + n.ToString("0"));
                                sideGo.transform.SetParent(root.transform, false);
                                NavMeshLink sideLink = sideGo.AddComponent<NavMeshLink>();
                                sideLink.agentTypeID = p.Agent;
                                sideLink.startPoint = start.position;
                                sideLink.endPoint = end.position;
                                sideLink.width = 1f;
                                sideLink.bidirectional = true;
                                sideLink.area = 0;
                                sideLink.UpdateLink();
                                _links.Add(sideLink);
                                more++;
                            }
                        }
                        if (FortifyApi.DevKeys)
                        {
                            BaysideCore.Log.Msg($"Bayside survey: {p.Kind} {more} more way(s) on beside the first.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    BaysideCore.Log.Msg("Bayside: side ways skipped (" + ex.Message + ").");
                }
                if (FortifyApi.DevKeys)
                {
                    BaysideCore.Log.Msg($"Bayside survey: {p.Kind} way on from {Island.Fmt(way.Town)} to {Island.Fmt(way.Isle)} ({way.Along:0.0} m up the drive; the town's walkways reach {Mathf.Max(0, lastTown) * Step:0.0} m).");
                }
                return way;
            }
        }
        BaysideCore.Log.Msg("Bayside: no spot on the drive to join " + p.Kind + " walkers to the island.");
        return null;
    }

    /// <summary>
    /// Returns the way for this agent type. Failing that it returns the first way, or null if there
    /// are none.
    /// </summary>
    public static Way WayFor(int agent)
    {
        foreach (Way way in Ways)
        {
            if (way.Agent == agent)
            {
                return way;
            }
        }
        if (Ways.Count <= 0)
        {
            return null;
        }
        return Ways[0];
    }

    /// <summary>
    /// For each way, snaps Docks and Park to mesh within 6 m and logs the path status in both
    /// directions. It only logs and changes no state.
    /// </summary>
    private static void Probe()
    {
        try
        {
            StringBuilder sb = new StringBuilder("Bayside: walk from the Docks to the park and back:");
            foreach (Way way in Ways)
            {
                NavMeshQueryFilter filter = Filter(way.Agent);
                if (!NavMesh.SamplePosition(Docks, out NavMeshHit docks, 6f, filter) || !NavMesh.SamplePosition(Park, out NavMeshHit park, 6f, filter))
                {
                    sb.Append($" {way.Kind} (no spot);");
                }
                else
                {
                    NavMeshPath there = new NavMeshPath();
                    NavMeshPath back = new NavMeshPath();
                    bool hasThere = NavMesh.CalculatePath(docks.position, park.position, filter, there);
                    bool hasBack = NavMesh.CalculatePath(park.position, docks.position, filter, back);
                    sb.Append($" {way.Kind} {(hasThere ? Status(there) : "none")}/{(hasBack ? Status(back) : "none")};");
                }
            }
            BaysideCore.Log.Msg(sb.ToString());
        }
        catch (Exception ex)
        {
            BaysideCore.Log.Msg("Bayside: walk check (" + ex.Message + ").");
        }
    }

    private static string Status(NavMeshPath p)
    {
        try
        {
            return p.status == NavMeshPathStatus.PathComplete ? "complete" : p.status == NavMeshPathStatus.PathPartial ? "partial" : "invalid";
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>
    /// Builds a diagnostic text for one walker's route. It notes whether any pair of consecutive
    /// path corners matches a way's ends within 3 m, which shows the route uses a join link.
    /// </summary>
    public static string Route(int agent, Vector3 from, Vector3 to)
    {
        try
        {
            NavMeshQueryFilter filter = Filter(agent);
            if (!NavMesh.SamplePosition(from, out NavMeshHit start, 3f, filter))
            {
                return "no walkway where they stand";
            }
            if (!NavMesh.SamplePosition(to, out NavMeshHit end, 6f, filter))
            {
                return "no walkway at the destination";
            }
            NavMeshPath path = new NavMeshPath();
            if (!NavMesh.CalculatePath(start.position, end.position, filter, path))
            {
                return "no route";
            }
            Il2CppStructArray<Vector3> corners = path.corners;
            bool overWay = false;
            for (int i = 1; i < corners.Length; i++)
            {
                if (Match(corners[i - 1], corners[i]) != null)
                {
                    overWay = true;
                    break;
                }
            }
            return $"route {Status(path)}, {corners.Length} corners{(overWay ? ", over the way on" : "")}";
        }
        catch (Exception ex)
        {
            return "route check failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Clears the NavMeshUtility cache, the shared closest-point caches in NPCMovement and every
    /// registered NPC's path cache, and returns how many paths were dropped. It stamps _forgotAt,
    /// so ForgetFor waits 10 s before clearing the global caches again.
    /// </summary>
    public static int ForgetOldRoutes()
    {
        int forgotten = 0;
        _forgotAt = Time.unscaledTime;
        try
        {
            NavMeshUtility.ClearCache();
        }
        catch
        {
        }
        try
        {
            NPCMovement.cachedClosestReachablePoints?.Clear();
            NPCMovement.cachedClosestPointKeys?.Clear();
        }
        catch
        {
        }
        try
        {
            Il2CppSystem.Collections.Generic.List<NPC> registry = NPCManager.NPCRegistry;
            if (registry != null)
            {
                for (int i = 0; i < registry.Count; i++)
                {
                    Il2CppSystem.Collections.Generic.List<NPCPathCache.PathCache> paths = registry[i]?.Movement?._pathCache?.Paths;
                    if (paths != null && paths.Count != 0)
                    {
                        forgotten += paths.Count;
                        paths.Clear();
                    }
                }
            }
        }
        catch
        {
        }
        return forgotten;
    }

    /// <summary>
    /// Always clears this NPC's own path cache. The global caches are cleared at most once every 10
    /// s, however often this is called.
    /// </summary>
    public static void ForgetFor(NPCMovement m)
    {
        try
        {
            m?._pathCache?.Paths?.Clear();
        }
        catch
        {
        }
        if (Time.unscaledTime - _forgotAt < 10f)
        {
            return;
        }
        _forgotAt = Time.unscaledTime;
        try
        {
            NavMeshUtility.ClearCache();
        }
        catch
        {
        }
        try
        {
            NPCMovement.cachedClosestReachablePoints?.Clear();
            NPCMovement.cachedClosestPointKeys?.Clear();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Host only. It warps each NPC that is on the island, outside vehicles and buildings, and has
    /// an enabled agent off the mesh, to the nearest mesh point within Width. It counts only the
    /// warps that succeed, and an error on one NPC skips just that NPC.
    /// </summary>
    private static int Reseat()
    {
        if (!FortifyApi.IsHost)
        {
            return 0;
        }
        int reseated = 0;
        try
        {
            Il2CppSystem.Collections.Generic.List<NPC> registry = NPCManager.NPCRegistry;
            if (registry == null)
            {
                return 0;
            }
            for (int i = 0; i < registry.Count; i++)
            {
                try
                {
                    NPC npc = registry[i];
                    if (npc == null || npc.IsInVehicle || npc.isInBuilding)
                    {
                        continue;
                    }
                    NavMeshAgent agent = npc.Movement?._agent;
                    if (agent != null && agent.enabled && !agent.isOnNavMesh)
                    {
                        Vector3 pos = agent.transform.position;
                        if (Island.Inside(pos) && NavMesh.SamplePosition(pos, out NavMeshHit hit, Width, Filter(agent.agentTypeID)) && agent.Warp(hit.position))
                        {
                            reseated++;
                        }
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        return reseated;
    }

    /// <summary>
    /// Per-frame entry point. Scans run every 0.3 s of unscaled time, but Tend runs every frame, so
    /// carried walkers move smoothly.
    /// </summary>
    public static void Update()
    {
        if (Baking)
        {
            Poll();
            return;
        }
        if (!Ok)
        {
            return;
        }
        if (Time.unscaledTime >= _scanAt)
        {
            _scanAt = Time.unscaledTime + 0.3f;
            _host = FortifyApi.IsHost;
            Scan();
        }
        if (_host)
        {
            for (int i = 0; i < _near.Count; i++)
            {
                Tend(_near[i]);
            }
        }
    }

    /// <summary>
    /// Checks horizontal distance to either end of any way. Comparing squared distances avoids a
    /// square root.
    /// </summary>
    private static bool NearAWay(Vector3 p, float r)
    {
        float rSq = r * r;
        foreach (Way way in Ways)
        {
            Vector3 toTown = p - way.Town;
            toTown.y = 0f;
            Vector3 toIsle = p - way.Isle;
            toIsle.y = 0f;
            if (toTown.sqrMagnitude < rSq || toIsle.sqrMagnitude < rSq)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rebuilds the near lists, keyed by movement pointer. On a client the lists stay empty and
    /// crossings are dropped without restoring their auto flag, which also makes the movement
    /// prefix pass everything through. Crossings whose walker left the near set have their
    /// auto-traverse flag restored.
    /// </summary>
    private static void Scan()
    {
        _near.Clear();
        _nearSet.Clear();
        if (!_host)
        {
            _crossing.Clear();
            return;
        }
        try
        {
            List<Schedule2.Npcs.Info> all = Schedule2.Npcs.All;
            for (int i = 0; i < all.Count; i++)
            {
                Schedule2.Npcs.Info info = all[i];
                NPC npc = info.Npc;
                if (npc == null)
                {
                    continue;
                }
                NPCMovement move = info.Move;
                if (move == null)
                {
                    continue;
                }
                NavMeshAgent agent = info.Agent;
                Transform agentTr = info.AgentTr;
                if (agent != null && agentTr != null && NearAWay(agentTr.position, 30f))
                {
                    _near.Add(new Walker { Key = move.Pointer, Npc = npc, Move = move, Agent = agent, Name = npc.FirstName });
                    _nearSet.Add(move.Pointer);
                }
            }
        }
        catch
        {
        }
        if (_crossing.Count <= 0)
        {
            return;
        }
        // Keys are gathered first because the dictionary can't be changed while it is being
        // enumerated.
        List<nint> gone = null;
        foreach (KeyValuePair<nint, Cross> pair in _crossing)
        {
            if (!_nearSet.Contains(pair.Key))
            {
                if (gone == null)
                {
                    gone = new List<nint>();
                }
                gone.Add(pair.Key);
            }
        }
        if (gone == null)
        {
            return;
        }
        foreach (nint key in gone)
        {
            Cross cross = _crossing[key];
            _crossing.Remove(key);
            try
            {
                cross.Agent.autoTraverseOffMeshLink = cross.WasAuto;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns the first way whose two ends lie within 3 m (3D distance) of start and end, in
    /// either order, so crossings both on and off the island match.
    /// </summary>
    public static Way Match(Vector3 start, Vector3 end)
    {
        foreach (Way way in Ways)
        {
            if ((Vector3.Distance(start, way.Town) < 3f && Vector3.Distance(end, way.Isle) < 3f)
                || (Vector3.Distance(start, way.Isle) < 3f && Vector3.Distance(end, way.Town) < 3f))
            {
                return way;
            }
        }
        return null;
    }

    /// <summary>
    /// On the first frame an agent stands on a matching link, Tend records its state and turns off
    /// auto traverse. It sets a speed of 1.6 times the agent's speed, clamped to 2.5 to 7, and a
    /// timeout of twice the travel time plus 3 s. For example, speed 3.5 gives 5.6 m/s, and 14 m
    /// away gives 14/5.6*2+3 = 8 s. Once the agent is off the link or disabled, the crossing ends
    /// without completing the link.
    /// </summary>
    private static void Tend(Walker w)
    {
        try
        {
            NavMeshAgent agent = w.Agent;
            if (agent == null)
            {
                return;
            }
            bool crossing = _crossing.TryGetValue(w.Key, out Cross cross);
            if (!agent.enabled || !agent.isOnOffMeshLink)
            {
                if (crossing)
                {
                    Done(w.Key, cross, false);
                }
                return;
            }
            if (!crossing)
            {
                OffMeshLinkData data = agent.currentOffMeshLinkData;
                if (Match(data.startPos, data.endPos) == null)
                {
                    return;
                }
                cross = new Cross
                {
                    Agent = agent,
                    To = data.endPos,
                    WasAuto = agent.autoTraverseOffMeshLink,
                    Speed = Mathf.Clamp(agent.speed * 1.6f, Width, 7f)
                };
                cross.Until = Time.time + Vector3.Distance(agent.transform.position, cross.To) / cross.Speed * 2f + 3f;
                agent.autoTraverseOffMeshLink = false;
                _crossing[w.Key] = cross;
                if (FortifyApi.DevKeys)
                {
                    BaysideCore.Log.Msg($"Bayside: {w.Name} walks over the way on, {Island.Fmt(data.startPos)} to {Island.Fmt(data.endPos)} (auto {cross.WasAuto}, follows {agent.updatePosition}, speed {agent.speed:0.0}).");
                }
            }
            Transform tr = agent.transform;
            Vector3 pos = tr.position;
            // The target is raised by baseOffset to the height the transform keeps above the mesh.
            Vector3 target = cross.To + Vector3.up * agent.baseOffset;
            Vector3 next = Vector3.MoveTowards(pos, target, cross.Speed * Time.deltaTime);
            Vector3 facing = target - pos;
            facing.y = 0f;
            tr.position = next;
            // Turns toward the target at up to 360°/s, but only while it is more than 5 cm away
            // horizontally (0.0025 is 0.05 squared).
            if (facing.sqrMagnitude > 0.0025f)
            {
                tr.rotation = Quaternion.RotateTowards(tr.rotation, Quaternion.LookRotation(facing.normalized, Vector3.up), 360f * Time.deltaTime);
            }
            // Arriving within 2 cm (0.0004 is 0.02 squared) or passing the timeout completes the
            // link.
            if ((next - target).sqrMagnitude < 0.0004f || Time.time > cross.Until)
            {
                Done(w.Key, cross, true);
            }
        }
        catch
        {
            // On any error the crossing is dropped without restoring the auto flag.
            _crossing.Remove(w.Key);
        }
    }

    /// <summary>
    /// Removes the crossing. On a completed crossing, if the agent is still on the link, it
    /// completes the link so the agent carries on along its path. It restores the auto-traverse
    /// flag in every case.
    /// </summary>
    private static void Done(nint key, Cross c, bool complete)
    {
        _crossing.Remove(key);
        try
        {
            if (complete && c.Agent.isOnOffMeshLink)
            {
                c.Agent.CompleteOffMeshLink();
            }
        }
        catch
        {
        }
        try
        {
            c.Agent.autoTraverseOffMeshLink = c.WasAuto;
        }
        catch
        {
        }
    }

    public static bool IsCrossing(nint movement)
    {
        return _crossing.ContainsKey(movement);
    }

    /// <summary>
    /// Each prefix is applied in its own try, so if one fails the other still goes in.
    /// </summary>
    public static void Patch(Harmony h)
    {
        try
        {
            Prefixes.Patch(h, typeof(NPCMovement), "Update", nameof(BeforeMovementUpdate));
        }
        catch (Exception ex)
        {
            BaysideCore.Log.Warning("Bayside: people may stop where the drive turns off (" + ex.Message + ").");
        }
        try
        {
            Prefixes.Patch(h, typeof(WaterCollider), "OnTriggerEnter", nameof(BeforeWaterEnter));
        }
        catch (Exception ex)
        {
            BaysideCore.Log.Warning("Bayside: the sea may send walkers back to shore (" + ex.Message + ").");
        }
    }

    private static class Prefixes
    {
        /// <summary>
        /// Does nothing when the method can't be found by name.
        /// </summary>
        public static void Patch(Harmony h, Type type, string method, string prefix)
        {
            System.Reflection.MethodInfo target = AccessTools.Method(type, method);
            if (target != null)
            {
                h.Patch(target, new HarmonyMethod(typeof(Nav), prefix));
            }
        }
    }

    /// <summary>
    /// Returning false skips WaterCollider.OnTriggerEnter. This happens for colliders more than 0.4
    /// m above the water inside the island, inside the Offshore area, or on the Southgate pad. On
    /// any error the original handler runs.
    /// </summary>
    private static bool BeforeWaterEnter(Collider other)
    {
        try
        {
            if (!Island.Built || other == null)
            {
                return true;
            }
            Vector3 pos = other.transform.position;
            if ((pos.y > Island.WaterY + 0.4f && Island.Inside(pos)) || Schedule2.Game.Offshore.Inside(pos) || Schedule2.Game.Southgate.OnPad(pos))
            {
                if (Time.unscaledTime > _waterMsgAt + 30f)
                {
                    _waterMsgAt = Time.unscaledTime;
                    BaysideCore.Log.Msg("Bayside: kept " + other.name + " on the bridge/island (sea warp skipped at " + Island.Fmt(pos) + ").");
                }
                return false;
            }
        }
        catch
        {
        }
        return true;
    }

    /// <summary>
    /// Skips NPCMovement.Update only for a near walker that is not on a ladder and stands on a
    /// matched way link, so the game's movement doesn't fight Tend. A non-null OffMeshLink
    /// component marks a link that isn't one of the NavMeshLinks made here, and that walker is left
    /// alone.
    /// </summary>
    private static bool BeforeMovementUpdate(NPCMovement __instance)
    {
        if (!Ok || _nearSet.Count == 0)
        {
            return true;
        }
        try
        {
            if (__instance == null || !_nearSet.Contains(__instance.Pointer))
            {
                return true;
            }
            if (__instance._currentLadder != null)
            {
                return true;
            }
            NavMeshAgent agent = __instance._agent;
            if (agent == null || !agent.isOnOffMeshLink)
            {
                return true;
            }
            OffMeshLinkData data = agent.currentOffMeshLinkData;
            if (data.offMeshLink != null)
            {
                return true;
            }
            return Match(data.startPos, data.endPos) == null;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// One join per agent type. Town and Isle are the main link's ends, and Along is the distance
    /// up the drive to the island end.
    /// </summary>
    internal sealed class Way
    {
        public int Agent;
        public string Kind;
        public Vector3 Town;
        public Vector3 Isle;
        public float Along;
    }

    /// <summary>
    /// State of one agent type's bake. InOneGo marks a bake done by blocking BuildNavMesh rather
    /// than in the background.
    /// </summary>
    private sealed class Bake
    {
        public Kind K;
        public Plan P;
        public NavMeshSurface Surf;
        public NavMeshData Data;
        public AsyncOperation Op;
        public bool Done;
        public bool Failed;
        public bool InOneGo;
    }

    /// <summary>
    /// Survey result. TownAt holds one flag per drive sample, and ReachAt stays -1 when no sample
    /// was reachable.
    /// </summary>
    private sealed class Plan
    {
        public int Agent;
        public string Kind;
        public Vector3 Town;
        public bool HaveTown;
        public Vector3 ReachPt;
        public readonly bool[] TownAt = new bool[Samples];
        public int ReachAt = -1;
    }

    internal sealed class Walker
    {
        /// <summary>
        /// Movement pointer, the same key used in _nearSet and _crossing.
        /// </summary>
        public nint Key;
        public NPC Npc;
        public NPCMovement Move;
        public NavMeshAgent Agent;
        public string Name;
    }

    /// <summary>
    /// To is the link's end point, Until is a timeout in Time.time, and WasAuto is the flag to
    /// restore afterwards.
    /// </summary>
    private sealed class Cross
    {
        public NavMeshAgent Agent;
        public Vector3 To;
        public float Speed;
        public float Until;
        public bool WasAuto;
    }

    private struct Kind
    {
        public int Id;
        public string Name;
    }
}
