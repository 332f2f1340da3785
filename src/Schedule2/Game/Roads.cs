/*
 * Plans ground-level roads in the Unity scene that link a point to the existing road network, and
 * shapes their heights. LandLink drives the work: it calls RouteToRoad with shrinking clearances.
 * RouteToRoad fills a 2 m grid using raycasts, building bounds and overlap boxes, searches it for
 * the nearest roomy road cell, and straightens the resulting cell chain. LandLink then resamples
 * the route, lifts it over existing road surfaces found by GroundY, evens its grade with Profile
 * and clears small props with ClearSoft. All calls share static caches: collider flags keyed by
 * native pointer, building bounds rebuilt every 30 s, and terrain extents rebuilt once per frame.
 */
using System;
using System.Collections.Generic;
using BaysideMod;
using UnityEngine;

namespace Schedule2.Game;

internal static class Roads
{
    /// <summary>
    /// Largest allowed rise per metre of horizontal run, so 0.07 allows 0.7 m of height change over
    /// 10 m.
    /// </summary>
    public const float MaxGrade = 0.07f;
    /// <summary>
    /// When set, RouteToRoad collects blocker labels and writes a cell summary to LastStats; when
    /// clear, neither is touched, so LastStats keeps its old text.
    /// </summary>
    internal static bool Debug;
    internal static string LastStats = "";

    // collider pointer -> flags: 1 = part of one of our islands, 2 = named as road
    private static readonly Dictionary<IntPtr, int> _cls = new Dictionary<IntPtr, int>();
    /// <summary>
    /// Labels of colliders that blocked grid cells in the latest RouteToRoad call. The list is
    /// cleared at the start of each call and capped at 25 entries.
    /// </summary>
    private static readonly List<string> Blockers = new List<string>();
    /// <summary>
    /// Building bounds cached by Buildings(). The list is rebuilt when it is null or older than 30
    /// s of real time, as measured against _bldAt.
    /// </summary>
    private static List<Bounds> _bld;
    private static float _bldAt = -999f;
    /// <summary>
    /// Parallel arrays, one slot per active terrain: the terrain itself, its world position (x, y,
    /// z) and its width and depth. TerrainY refills them at most once per frame number held in
    /// _terFrame.
    /// </summary>
    private static Terrain[] _ter;
    private static float[] _tx, _ty, _tz, _tw, _td;
    private static int _terFrame = -1;

    // evens out the heights along a line so that no step is steeper than maxGrade
    public static void Profile(List<Vector3> pts, float maxGrade = MaxGrade, bool fixStart = false, bool fixEnd = false, int window = 3)
    {
        // Lists shorter than three points are left untouched, since there is no interior point to
        // smooth.
        int count = pts.Count;
        if (count < 3) return;
        var raw = new float[count];
        var along = new float[count];
        // along[i] is the horizontal distance travelled from point 0, ignoring height. Each grade
        // step below is measured against this, not against the 3D length.
        for (int i = 0; i < count; i++)
        {
            raw[i] = pts[i].y;
            if (i > 0) along[i] = along[i - 1] + Vector2.Distance(new Vector2(pts[i].x, pts[i].z), new Vector2(pts[i - 1].x, pts[i - 1].z));
        }

        var y = new float[count];
        // Moving average of the raw heights over up to window points on each side. Near the ends
        // the window is cut off, so n shrinks: with window 3, point 0 averages points 0..3 only.
        for (int i = 0; i < count; i++)
        {
            float sum = 0f;
            int n = 0;
            for (int j = Mathf.Max(0, i - window); j <= Mathf.Min(count - 1, i + window); j++)
            {
                sum += raw[j];
                n++;
            }
            y[i] = sum / n;
        }
        // Fixed ends keep their original height, not the smoothed one. The clamp passes below
        // never move them.
        if (fixStart) y[0] = raw[0];
        if (fixEnd) y[count - 1] = raw[count - 1];

        // Forward passes limit each point against its predecessor and backward passes against its
        // successor. Four rounds let a sharp change spread both ways. With 5 m spacing and 0.07
        // grade, each step may differ by at most 0.35 m. A fixed end is never moved, so the limit
        // holds next to it only as far as its height allows.
        for (int pass = 0; pass < 4; pass++)
        {
            for (int i = 1; i < count; i++)
            {
                float step = (along[i] - along[i - 1]) * maxGrade;
                if (!fixEnd || i != count - 1) y[i] = Mathf.Clamp(y[i], y[i - 1] - step, y[i - 1] + step);
            }
            for (int i = count - 2; i >= 0; i--)
            {
                float step = (along[i + 1] - along[i]) * maxGrade;
                if (!fixStart || i != 0) y[i] = Mathf.Clamp(y[i], y[i + 1] - step, y[i + 1] + step);
            }
        }

        // Only y is rewritten; x and z of every point stay as they were.
        for (int i = 0; i < count; i++) pts[i] = new Vector3(pts[i].x, y[i], pts[i].z);
    }

    internal static void ForgetColliders()
    {
        // Clears every cached flag. Flags are otherwise kept forever, so flags worked out before a
        // root existed stay in place until this runs.
        _cls.Clear();
    }

    /// <summary>
    /// Returns the cached flags for the collider, keyed by its native pointer. On a miss it works
    /// them out once: bit 1 if OursSlow finds the collider under one of the four roots, bit 2 if
    /// the name contains "road" in any case.
    /// </summary>
    private static int Cls(Collider c)
    {
        if (_cls.TryGetValue(c.Pointer, out int flags)) return flags;
        flags = 0;
        if (OursSlow(c)) flags |= 1;
        if ((c.name ?? "").IndexOf("road", StringComparison.OrdinalIgnoreCase) >= 0) flags |= 2;
        _cls[c.Pointer] = flags;
        return flags;
    }

    internal static bool IsRoadName(Collider c)
    {
        return c != null && (Cls(c) & 2) != 0;
    }

    public static bool Ours(Collider c)
    {
        if (c == null) return false;
        // With all four roots null, the method answers false without touching the cache, so no
        // flag is stored from this state.
        if (Southgate.Root == null && Offshore.Root == null && Isles.Root == null && Island.Root == null) return false;
        return (Cls(c) & 1) != 0;
    }

    private static bool OursSlow(Collider c)
    {
        if (c == null) return false;
        var t = c.transform;
        // Any exception while checking the hierarchy leaves the answer false.
        try
        {
            foreach (GameObject root in new GameObject[] { Southgate.Root, Offshore.Root, Isles.Root, Island.Root })
                if (root != null && t.IsChildOf(root.transform)) return true;
        }
        catch { }
        return false;
    }

    // a path on a 2 m grid from a point to the nearest road cell with enough room either side
    public static List<Vector3> RouteToRoad(Vector3 from, float maxR, float clear, Transform own, out string why)
    {
        // The grid is 2 m per cell with origin at from minus maxR. For maxR 20, size is 21 and the
        // grid spans 40 m, with from near cell (10, 10).
        Blockers.Clear();
        why = "";
        int size = Mathf.CeilToInt(maxR * 2f / 2f) + 1;
        float ox = from.x - maxR;
        float oz = from.z - maxR;
        // Uses Offshore.WaterY unless Island.WaterY is non-zero. If reading Island throws, the
        // Offshore value stays.
        float water = Offshore.WaterY;
        try
        {
            if (Island.WaterY != 0f) water = Island.WaterY;
        }
        catch { }

        // 0 blocked, 1 open ground, 2 road
        var cell = new byte[size, size];
        // Surface height per cell. It is kept even for cells left blocked, so the climb cost below
        // can use it.
        var height = new float[size, size];
        for (int x = 0; x < size; x++)
        {
            for (int z = 0; z < size; z++)
            {
                float wx = ox + x * 2f;
                float wz = oz + z * 2f;
                // Where Southgate.Open reports a height, the cell uses it and skips the raycast.
                // The cell is open only if it stands more than 0.6 m above the water.
                if (Southgate.Open(wx, wz, out float openY))
                {
                    if (openY > water + 0.6f)
                    {
                        cell[x, z] = 1;
                        height[x, z] = openY;
                    }
                    continue;
                }
                // Casts from y 250 down 400 m against all layers, ignoring triggers. A miss leaves
                // the cell blocked.
                if (!Physics.Raycast(new Vector3(wx, 250f, wz), Vector3.down, out RaycastHit hit, 400f, -1, QueryTriggerInteraction.Ignore) || hit.collider == null) continue;
                height[x, z] = hit.point.y;
                if (hit.point.y < water + 0.4f) continue;
                bool road = (hit.collider.name ?? "").IndexOf("road", StringComparison.OrdinalIgnoreCase) >= 0;
                // A road-named collider under one of our roots counts as road only when it is
                // outside `own` and OpenRoad accepts the hit point. Otherwise the cell is just
                // open ground.
                if (Ours(hit.collider))
                {
                    bool foreign = own == null || !hit.collider.transform.IsChildOf(own);
                    cell[x, z] = (byte)(foreign && road && OpenRoad(hit.collider, hit.point) ? 2 : 1);
                }
                else if (road)
                {
                    cell[x, z] = 2;
                }
                else
                {
                    // Any other surface is open only if it is nearly level (normal y above 0.85,
                    // about 32 degrees at most) and lies between 1.5 m below and 0.45 m above the
                    // terrain there. Without terrain under the cell, it stays blocked.
                    float ty = TerrainY(wx, wz);
                    if (!float.IsNaN(ty) && hit.normal.y > 0.85f && hit.point.y - ty < 0.45f && hit.point.y - ty > -1.5f) cell[x, z] = 1;
                }
            }
        }

        var fence = new bool[size, size];
        int buildings = 0, byBuildings = 0, byThings = 0;
        float span = size * 2f;
        // Marks as blocked every open cell whose height falls inside a building's box or up to 3 m
        // below it. Road cells are never blocked here.
        foreach (Bounds b in Buildings())
        {
            // Buildings wholly outside the grid's square are skipped. The rest are clamped to the
            // grid, rounding outward by one cell.
            if (b.max.x < ox || b.min.x > ox + span || b.max.z < oz || b.min.z > oz + span) continue;
            int x0 = Mathf.Max(0, Mathf.FloorToInt((b.min.x - ox) / 2f));
            int x1 = Mathf.Min(size - 1, Mathf.CeilToInt((b.max.x - ox) / 2f));
            int z0 = Mathf.Max(0, Mathf.FloorToInt((b.min.z - oz) / 2f));
            int z1 = Mathf.Min(size - 1, Mathf.CeilToInt((b.max.z - oz) / 2f));
            buildings++;
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (cell[x, z] != 0 && cell[x, z] != 2 && height[x, z] < b.max.y && height[x, z] > b.min.y - 3f)
                    {
                        cell[x, z] = 0;
                        byBuildings++;
                    }
        }

        for (int x = 0; x < size; x++)
        {
            for (int z = 0; z < size; z++)
            {
                if (cell[x, z] == 0) continue;
                var centre = new Vector3(ox + x * 2f, height[x, z] + 1.5f, oz + z * 2f);
                // The box centre is 1.5 m above the surface and the box is nearly a full 2 m cell
                // wide. It therefore tests the band from 0.4 m to 2.6 m above ground. Road cells
                // are tested too.
                foreach (Collider col in Physics.OverlapBox(centre, new Vector3(0.95f, 1.1f, 0.95f), Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
                {
                    // Our own colliders, terrain, road-named pieces, plants and soft things never
                    // block a cell.
                    if (col == null || Ours(col) || col.TryCast<TerrainCollider>() != null) continue;
                    string name = col.name ?? "";
                    if (name.IndexOf("road", StringComparison.OrdinalIgnoreCase) >= 0 || Skyline.PlantName(name)) continue;
                    var parent = col.transform.parent;
                    if (parent != null && Skyline.PlantName(parent.name ?? "")) continue;
                    if (Soft(col)) continue;
                    // A fence panel marks the cell as fenced rather than blocked. The search can
                    // then still cross it, at a cost.
                    if (FenceOf(col) != null)
                    {
                        fence[x, z] = true;
                        continue;
                    }
                    if (Debug && Blockers.Count < 25)
                    {
                        string label = (parent != null ? parent.name + "/" : "") + col.name;
                        if (!Blockers.Contains(label)) Blockers.Add(label);
                    }
                    // The first hard collider blocks the cell, and the rest of the overlap results
                    // are not examined.
                    cell[x, z] = 0;
                    byThings++;
                    break;
                }
            }
        }

        // Clearance in cells, rounded up. clear 5.5 gives 3 cells (6 m) and clear 3.25 gives 2
        // cells.
        int pad = Mathf.CeilToInt(clear / 2f);
        var roomy = new bool[size, size];

        if (Debug)
        {
            int blocked = 0, open = 0, roads = 0;
            for (int x = 0; x < size; x++)
                for (int z = 0; z < size; z++)
                {
                    if (cell[x, z] == 0) blocked++;
                    else if (cell[x, z] == 1) open++;
                    else roads++;
                }
            LastStats = "cells blocked " + blocked + " (by " + buildings + " buildings: " + byBuildings + ", by things: " + byThings + "), open " + open + ", road " + roads + "; blockers: " + string.Join(", ", Blockers);
        }

        // a cell is usable only when no blocked cell lies within the clearance radius
        for (int x = 0; x < size; x++)
        {
            for (int z = 0; z < size; z++)
            {
                if (cell[x, z] == 0) continue;
                bool free = true;
                for (int bx = Mathf.Max(0, x - pad); bx <= Mathf.Min(size - 1, x + pad) && free; bx++)
                    for (int bz = Mathf.Max(0, z - pad); bz <= Mathf.Min(size - 1, z + pad); bz++)
                        if (cell[bx, bz] == 0 && (bx - x) * (bx - x) + (bz - z) * (bz - z) <= pad * pad)
                        {
                            free = false;
                            break;
                        }
                roomy[x, z] = free;
            }
        }

        // Start cell nearest to from. With the origin at from minus maxR, this is always inside
        // the grid for positive maxR.
        int sx = Mathf.RoundToInt((from.x - ox) / 2f);
        int sz = Mathf.RoundToInt((from.z - oz) / 2f);
        var cost = new float[size, size];
        var prev = new int[size, size];
        for (int x = 0; x < size; x++)
            for (int z = 0; z < size; z++)
            {
                cost[x, z] = float.MaxValue;
                prev[x, z] = -1;
            }

        // Every cell in the 5 by 5 block around the start is seeded at cost zero, so the search
        // may leave from any of them.
        var queue = new PriorityQueue<int, float>();
        for (int x = Mathf.Max(0, sx - 2); x <= Mathf.Min(size - 1, sx + 2); x++)
        {
            for (int z = Mathf.Max(0, sz - 2); z <= Mathf.Min(size - 1, sz + 2); z++)
            {
                // Runs before the cell is opened. A seed cell that was blocked is opened with the
                // start height, but it stays not roomy, so other cells cannot step onto it.
                roomy[x, z] = cell[x, z] != 0 || roomy[x, z];
                if (cell[x, z] == 0)
                {
                    cell[x, z] = 1;
                    height[x, z] = from.y;
                }
                cost[x, z] = 0f;
                queue.Enqueue(x * size + z, 0f);
            }
        }

        int goal = -1;
        // Dijkstra search with lazy deletion: a queued entry whose cost has since been improved is
        // skipped. The first roomy road cell dequeued is the cheapest one reached.
        while (queue.TryDequeue(out int node, out float dist))
        {
            // Cells are encoded as x * size + z. For size 21, cell (3, 5) is 68.
            int cx = node / size;
            int cz = node % size;
            if (dist > cost[cx, cz]) continue;
            if (cell[cx, cz] == 2 && roomy[cx, cz])
            {
                goal = node;
                break;
            }
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (dx == 0 && dz == 0) continue;
                    int nx = cx + dx;
                    int nz = cz + dz;
                    if (nx < 0 || nz < 0 || nx >= size || nz >= size || !roomy[nx, nz]) continue;
                    float step = (dx != 0 && dz != 0 ? 1.414f : 1f) * 2f;
                    // Each step costs its length (2 m, or about 2.83 m diagonally), plus 6 per
                    // metre of height change, plus 30 for entering a fence cell. Climbs and fences
                    // are therefore avoided when a flatter detour is short enough.
                    float total = dist + step + Mathf.Abs(height[nx, nz] - height[cx, cz]) * 6f + (fence[nx, nz] ? 30f : 0f);
                    if (total < cost[nx, nz])
                    {
                        cost[nx, nz] = total;
                        prev[nx, nz] = node;
                        queue.Enqueue(nx * size + nz, total);
                    }
                }
            }
        }

        // The search emptied without reaching a roomy road cell.
        if (goal < 0)
        {
            why = "no way to a road within " + maxR.ToString("0") + " m";
            return null;
        }

        var chain = new List<int>();
        // Walks prev back to a seed, where prev is -1. The chain then runs from a seed cell to the
        // goal.
        for (int at = goal; at >= 0; at = prev[at / size, at % size]) chain.Add(at);
        chain.Reverse();

        // keep only the turns that a straight line cannot skip
        var route = new List<Vector3> { from };
        int cur = 0;
        while (cur < chain.Count - 1)
        {
            int next = cur + 1;
            // From the current cell, takes the farthest later cell that a straight line reaches
            // through roomy cells, or else the next cell.
            for (int far = chain.Count - 1; far > cur + 1; far--)
            {
                if (Line(Point(chain[cur]), Point(chain[far])))
                {
                    next = far;
                    break;
                }
            }
            cur = next;
            route.Add(Point(chain[cur]));
        }
        why = "route " + route.Count + " points";
        return route;

        bool Line(Vector3 a, Vector3 b)
        {
            // Samples the line every 1 m of horizontal length from a, rounding each sample to the
            // nearest cell. Any sample outside the grid or on a cell that is not roomy fails the
            // line.
            float len = Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
            for (float s = 0f; s <= len; s++)
            {
                var p = Vector3.Lerp(a, b, len < 0.01f ? 0f : s / len);
                int gx = Mathf.RoundToInt((p.x - ox) / 2f);
                int gz = Mathf.RoundToInt((p.z - oz) / 2f);
                if (gx < 0 || gz < 0 || gx >= size || gz >= size || !roomy[gx, gz]) return false;
            }
            return true;
        }

        Vector3 Point(int index)
        {
            // Turns an encoded cell back into its world position, with y taken from the cell's
            // recorded height.
            return new Vector3(ox + index / size * 2f, height[index / size, index % size], oz + index % size * 2f);
        }
    }

    // the bounds of everything in the world that stands like a building, refreshed every 30 s
    private static List<Bounds> Buildings()
    {
        // Measured in real time, so the 30 s refresh is independent of game time scale.
        if (_bld != null && Time.realtimeSinceStartup - _bldAt < 30f) return _bld;
        _bld = new List<Bounds>();
        _bldAt = Time.realtimeSinceStartup;
        foreach (MeshRenderer mr in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            try
            {
                if (mr == null || !mr.enabled) continue;
                Bounds bounds = mr.bounds;
                Vector3 size = bounds.size;
                // Keeps enabled renderers at least 2.2 m tall with a larger footprint side between
                // 2.5 m and 60 m.
                if (size.y < 2.2f || Mathf.Max(size.x, size.z) < 2.5f || Mathf.Max(size.x, size.z) > 60f) continue;

                bool skip = false;
                var t = mr.transform;
                // The renderer and up to three of its ancestors are checked. Plants, objects with
                // the listed prefixes, and one exact name exclude it.
                for (int up = 0; up < 4 && t != null && !skip; up++, t = t.parent)
                {
                    string n = t.name ?? "";
                    if (Skyline.PlantName(n) || n.StartsWith("S2_") || n.StartsWith("SG_") || n.StartsWith("OS_") || n.StartsWith("IS_") || n == "Bayside") skip = true;
                }
                if (skip) continue;

                var parent = mr.transform.parent;
                string names = (mr.name ?? "").ToLowerInvariant() + "|" + (parent != null ? (parent.name ?? "").ToLowerInvariant() : "");
                // Surfaces, paths, water, bridges and cables are excluded by the renderer's or its
                // parent's name, matched in lower case.
                if (names.Contains("road") || names.Contains("sidewalk") || names.Contains("pavement") || names.Contains("curb") || names.Contains("kerb")
                    || names.Contains("ground") || names.Contains("terrain") || names.Contains("grass") || names.Contains("path") || names.Contains("parking")
                    || names.Contains("driveway") || names.Contains("decal") || names.Contains("water") || names.Contains("ramp") || names.Contains("bridge")
                    || names.Contains("wire") || names.Contains("cable")) continue;

                float ground = TerrainY(bounds.center.x, bounds.center.z);
                // The box must stand on the terrain: its bottom no more than 1.5 m above the
                // ground and its top at least 2.5 m above it. Where no terrain is found, the
                // renderer is left out. A renderer that throws is skipped on its own.
                if (!float.IsNaN(ground) && bounds.min.y <= ground + 1.5f && bounds.max.y >= ground + 2.5f) _bld.Add(bounds);
            }
            catch { }
        }
        return _bld;
    }

    public static bool BuildingAt(Vector3 p, float pad)
    {
        // pad widens every building horizontally only. The height test matches the one RouteToRoad
        // uses: below the top and no more than 3 m under the bottom.
        foreach (Bounds b in Buildings())
            if (p.x > b.min.x - pad && p.x < b.max.x + pad && p.z > b.min.z - pad && p.z < b.max.z + pad && p.y < b.max.y && p.y > b.min.y - 3f)
                return true;
        return false;
    }

    private static bool HardName(string n)
    {
        n = (n ?? "").ToLowerInvariant();
        // Substring test on the lower-cased name. Any match on the object or its near ancestors
        // makes Soft refuse it.
        return n.Contains("fence") || n.Contains("wall") || n.Contains("house") || n.Contains("building") || n.Contains("pole") || n.Contains("light")
            || n.Contains("lamp") || n.Contains("colliders") || n.Contains("gate") || n.Contains("hydrant") || n.Contains("sign") || n.Contains("stash")
            || n.Contains("drop") || n.Contains("hopper") || n.Contains("logo") || n.Contains("atm") || n.Contains("vending") || n.Contains("machine")
            || n.Contains("step");
    }

    // small loose things a road may push aside
    internal static bool Soft(Collider c)
    {
        try
        {
            // Anything with a rigidbody counts as soft, whatever its name.
            if (c.attachedRigidbody != null) return true;
            var t = c.transform;
            for (int up = 0; up < 3 && t != null; up++, t = t.parent)
                if (HardName(t.name)) return false;
            Vector3 size = c.bounds.size;
            // Otherwise a collider is soft only if it is under 2.5 m tall and under 3 m across. An
            // exception counts as not soft.
            return size.y < 2.5f && Mathf.Max(size.x, size.z) < 3f;
        }
        catch
        {
            return false;
        }
    }

    // the single fence panel a collider belongs to, if any
    internal static GameObject FenceOf(Collider c)
    {
        try
        {
            var t = c.transform;
            // Walks from the collider's object up at most two parents. A house or building name at
            // any of these levels stops the walk with no result.
            for (int up = 0; up < 3 && t != null; up++, t = t.parent)
            {
                string n = (t.name ?? "").ToLowerInvariant();
                if (n.Contains("house") || n.Contains("building")) return null;
                // A fence name counts on the collider's own object. Higher up, it counts only if
                // that object has no parent or fewer than 30 siblings.
                if (n.Contains("fence") && (t.parent == null || t.parent.childCount < 30 || up == 0))
                {
                    Vector3 size = c.bounds.size;
                    // The size test uses the collider's bounds. A collider wider than 12 m is not
                    // treated as a single panel.
                    if (Mathf.Max(size.x, size.z) > 12f) return null;
                    return t.gameObject;
                }
            }
        }
        catch { }
        return null;
    }

    public static int ClearSoft(List<Vector3> pts, float half)
    {
        int moved = 0;
        // Each segment is swept by a box turned along it. The box reaches half to each side and
        // spans 0.1 m to 2.3 m above the segment's midpoint height. Segments under 0.1 m long are
        // skipped.
        for (int i = 1; i < pts.Count; i++)
        {
            Vector3 a = pts[i - 1];
            Vector3 b = pts[i];
            Vector3 dir = b - a;
            dir.y = 0f;
            float len = dir.magnitude;
            if (len < 0.1f) continue;
            Vector3 fwd = dir / len;
            Vector3 mid = (a + b) / 2f;
            Quaternion rot = Quaternion.LookRotation(fwd, Vector3.up);
            foreach (Collider col in Physics.OverlapBox(mid + Vector3.up * 1.2f, new Vector3(half, 1.1f, len / 2f), rot, -1, QueryTriggerInteraction.Ignore))
            {
                if (col == null || Ours(col) || col.TryCast<TerrainCollider>() != null) continue;
                if ((col.name ?? "").IndexOf("road", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                // Fence panels are switched off rather than moved. Each successful switch-off
                // counts.
                GameObject panel = FenceOf(col);
                if (panel != null)
                {
                    try
                    {
                        panel.SetActive(false);
                        moved++;
                    }
                    catch { }
                    continue;
                }
                if (!Soft(col)) continue;

                try
                {
                    if (col.attachedRigidbody != null)
                    {
                        // push a loose body out to the nearer side of the road
                        Vector3 side = Vector3.Cross(Vector3.up, fwd);
                        Transform body = col.attachedRigidbody.transform;
                        float off = Vector3.Dot(body.position - mid, side) >= 0f ? half + 1.5f : -(half + 1.5f);
                        // Keeps the body's position along the segment and moves it sideways to
                        // half + 1.5 m from the centre line, on the side it already lay. It is set
                        // 0.3 m above the midpoint height. With half 4.5, it lands 6 m off the
                        // line.
                        body.position = mid + side * off + Vector3.up * 0.3f + fwd * Vector3.Dot(body.position - mid, fwd);
                    }
                    else
                    {
                        GameObject go = col.gameObject;
                        string n = (go.name ?? "").ToLowerInvariant();
                        // When the object's name looks generic, its parent is switched off
                        // instead, provided the parent exists and has no hard name.
                        if ((n.StartsWith("cube") || n.StartsWith("cylinder") || n.Contains("lod0") || n.StartsWith("body") || n.StartsWith("collider"))
                            && go.transform.parent != null && !HardName(go.transform.parent.name))
                            go = go.transform.parent.gameObject;
                        go.SetActive(false);
                    }
                    // A collider found by two overlapping segment boxes is handled, and counted,
                    // once for each.
                    moved++;
                }
                catch { }
            }
        }
        // The total adds the props hidden by ClearLooseDecor, whose scan works from renderers
        // rather than colliders.
        return moved + ClearLooseDecor(pts, half);
    }

    // small props without colliders that sit on the road surface
    private static int ClearLooseDecor(List<Vector3> pts, float half)
    {
        int hidden = 0;
        if (pts == null || pts.Count < 2) return 0;

        // Horizontal box around all points, grown by half + 2 m. Renderers whose centre lies
        // outside it are skipped before any costly check.
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        foreach (Vector3 p in pts)
        {
            minX = Mathf.Min(minX, p.x);
            maxX = Mathf.Max(maxX, p.x);
            minZ = Mathf.Min(minZ, p.z);
            maxZ = Mathf.Max(maxZ, p.z);
        }
        minX -= half + 2f;
        maxX += half + 2f;
        minZ -= half + 2f;
        maxZ += half + 2f;

        try
        {
            // A single try covers the whole scan, so an exception ends it early and the count
            // reached so far is returned.
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                Bounds b = r.bounds;
                Vector3 c = b.center;
                if (c.x < minX || c.x > maxX || c.z < minZ || c.z > maxZ) continue;
                // Only props up to 2.5 m tall and 3 m across, and not vanishingly small (bounds
                // diagonal at least 0.15 m), are candidates.
                if (b.size.y > 2.5f || b.size.x > 3f || b.size.z > 3f || b.size.magnitude < 0.15f) continue;
                if (r.GetComponentInParent<Terrain>() != null) continue;

                bool ours = false, fixture = false;
                int depth = 0;
                // The ancestor walk goes to the root to find our own objects or a player. Fixture
                // names count only on the renderer and its two nearest ancestors. The first match
                // decides.
                for (Transform t = r.transform; t != null; t = t.parent, depth++)
                {
                    string n = t.name ?? "";
                    if (n.StartsWith("S2_") || n.StartsWith("BS_") || n.StartsWith("Bayside") || n.IndexOf("Player", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ours = true;
                        break;
                    }
                    if (depth < 3 && (HardName(n)
                        || n.IndexOf("road", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("sidewalk", StringComparison.OrdinalIgnoreCase) >= 0
                        || (n.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0 && n.IndexOf("outdoor", StringComparison.OrdinalIgnoreCase) < 0)
                        || n.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("porch", StringComparison.OrdinalIgnoreCase) >= 0
                        || n.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        fixture = true;
                        break;
                    }
                }
                if (ours || fixture || r.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>() != null) continue;

                float near = float.MaxValue;
                float roadY = 0f;
                for (int i = 1; i < pts.Count; i++)
                {
                    // Nearest segment according to Island.DistToSegment. roadY is the mean of that
                    // segment's two end heights.
                    float d = Island.DistToSegment(c, pts[i - 1], pts[i]);
                    if (d < near)
                    {
                        near = d;
                        roadY = Mathf.Lerp(pts[i - 1].y, pts[i].y, 0.5f);
                    }
                }
                // The prop must lie within half minus 0.2 m of the centre line. Its box must also
                // overlap the band from 1 m below to 2 m above roadY.
                if (near > half - 0.2f || b.min.y > roadY + 2f || b.max.y < roadY - 1f) continue;

                GameObject target = r.gameObject;
                LODGroup lod = r.GetComponentInParent<LODGroup>();
                // When every renderer under the prop's LOD group is small, the whole group is
                // switched off, not just this renderer.
                if (lod != null && lod.transform != null)
                {
                    bool allSmall = true;
                    foreach (Renderer part in lod.GetComponentsInChildren<Renderer>())
                    {
                        if (part == null) continue;
                        Vector3 s = part.bounds.size;
                        if (s.y > 2.5f || s.x > 3f || s.z > 3f)
                        {
                            allSmall = false;
                            break;
                        }
                    }
                    if (allSmall) target = lod.gameObject;
                }

                try
                {
                    target.SetActive(false);
                    hidden++;
                }
                catch { }
            }
        }
        catch { }
        return hidden;
    }

    // the island's own road counts as a way out only along the drive before the bridge
    private static bool OpenRoad(Collider c, Vector3 p)
    {
        try
        {
            GameObject root = Island.Root;
            // Road colliders outside Island.Root always count as a way out.
            if (root == null || !c.transform.IsChildOf(root.transform)) return true;
            List<Vector3> drive = Island.Drive;
            // Only drive points before BridgeFrom minus 2 qualify. With BridgeFrom 10, that is
            // points 0 to 7. With no drive or end below 1, the island's road never qualifies.
            int end = Island.BridgeFrom - 2;
            if (drive == null || drive.Count == 0 || end < 1) return false;
            int best = -1;
            float bestSq = float.MaxValue;
            for (int i = 0; i < drive.Count; i++)
            {
                float sq = new Vector2(drive[i].x - p.x, drive[i].z - p.z).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = i;
                }
            }
            // The nearest drive point, measured horizontally, must be one that qualifies and must
            // lie within 6 m (36 is 6 squared). Any exception answers false.
            return best >= 0 && best < end && bestSq < 36f;
        }
        catch
        {
            return false;
        }
    }

    public static bool LineClear(Vector3 a, Vector3 b, float half, out string why)
    {
        why = "";
        Vector3 dir = b - a;
        dir.y = 0f;
        float len = dir.magnitude;
        // Lines shorter than 0.5 m horizontally pass without any check.
        if (len < 0.5f) return true;
        dir /= len;
        Quaternion rot = Quaternion.LookRotation(dir, Vector3.up);
        float water = Offshore.WaterY;
        try
        {
            if (Island.WaterY != 0f) water = Island.WaterY;
        }
        catch { }

        // Samples every 1 m from a along the horizontal direction. Points where LandY finds no
        // land above water are skipped.
        for (float s = 0f; s <= len; s++)
        {
            Vector3 p = a + dir * s;
            float y = LandY(p.x, p.z, water);
            if (float.IsNaN(y)) continue;
            // Towers are tested with 1 m more margin than buildings.
            if (Skyline.TowerAt(p, half + 1f, out string tower))
            {
                why = tower + " at " + p.ToString("F0");
                return false;
            }
            if (BuildingAt(new Vector3(p.x, y + 1f, p.z), half))
            {
                why = "a building at " + p.ToString("F0");
                return false;
            }
            // The box reaches half to each side and 0.5 m along the line, and spans 0.4 m to 2.4 m
            // above the land. Soft things and fence panels pass, since ClearSoft removes them.
            foreach (Collider col in Physics.OverlapBox(new Vector3(p.x, y + 1.4f, p.z), new Vector3(half, 1f, 0.5f), rot, -1, QueryTriggerInteraction.Ignore))
            {
                if (col == null || Ours(col) || col.TryCast<TerrainCollider>() != null) continue;
                string n = col.name ?? "";
                if (n.IndexOf("road", StringComparison.OrdinalIgnoreCase) >= 0 || Skyline.PlantName(n)) continue;
                var parent = col.transform.parent;
                if (parent != null && Skyline.PlantName(parent.name ?? "")) continue;
                if (Soft(col) || FenceOf(col) != null) continue;
                // The failure reason names the collider, with its parent if it has one, and the
                // sample position.
                why = (parent != null ? parent.name + "/" : "") + n + " at " + p.ToString("F0");
                return false;
            }
        }
        return true;
    }

    // road points found on rings around p, at least 6 m apart
    public static List<Vector3> RoadsAround(Vector3 p, float max)
    {
        var found = new List<Vector3>();
        // Rings start at 6 m and grow by 3 m up to max. Points from inner rings are found first.
        // Each ring uses at least 12 samples, or about 1.2 per metre of radius: r 30 gives 36
        // samples about 5.2 m apart.
        for (float radius = 6f; radius <= max; radius += 3f)
        {
            int steps = Mathf.Max(12, Mathf.RoundToInt(radius * 1.2f));
            for (int i = 0; i < steps; i++)
            {
                float angle = i * Mathf.PI * 2f / steps;
                Vector3 q = p + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                // Only the topmost hit is used. It must be road-named and not ours.
                if (!Physics.Raycast(new Vector3(q.x, 250f, q.z), Vector3.down, out RaycastHit hit, 400f, -1, QueryTriggerInteraction.Ignore) || hit.collider == null || Ours(hit.collider)) continue;
                if ((hit.collider.name ?? "").IndexOf("road", StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool near = false;
                // A hit within 6 m horizontally of an earlier one is dropped, so the first point
                // found in each area is kept.
                foreach (Vector3 f in found)
                {
                    if (new Vector2(f.x - hit.point.x, f.z - hit.point.z).sqrMagnitude < 36f)
                    {
                        near = true;
                        break;
                    }
                }
                if (!near) found.Add(hit.point);
            }
        }
        return found;
    }

    public static float TerrainY(float x, float z)
    {
        int frame = Time.frameCount;
        // Terrain extents are reread once per frame number. A null terrain list gives empty
        // arrays, and then every query returns NaN.
        if (frame != _terFrame || _ter == null)
        {
            _terFrame = frame;
            var all = Terrain.activeTerrains;
            int count = all?.Length ?? 0;
            _ter = new Terrain[count];
            _tx = new float[count];
            _ty = new float[count];
            _tz = new float[count];
            _tw = new float[count];
            _td = new float[count];
            for (int i = 0; i < count; i++)
            {
                Terrain t = all[i];
                _ter[i] = null;
                if (t == null || t.terrainData == null) continue;
                Vector3 pos = t.transform.position;
                Vector3 size = t.terrainData.size;
                _ter[i] = t;
                _tx[i] = pos.x;
                _ty[i] = pos.y;
                _tz[i] = pos.z;
                _tw[i] = size.x;
                _td[i] = size.z;
            }
        }

        for (int i = 0; i < _ter.Length; i++)
        {
            Terrain t = _ter[i];
            // Bounds are inclusive. Where terrains overlap, the first in the list answers.
            if (t == null || x < _tx[i] || z < _tz[i] || x > _tx[i] + _tw[i] || z > _tz[i] + _td[i]) continue;
            // SampleHeight is relative to the terrain's own position, so the terrain's y is added.
            return t.SampleHeight(new Vector3(x, 0f, z)) + _ty[i];
        }
        return float.NaN;
    }

    public static float LandY(float x, float z, float water)
    {
        // A road or Southgate open height takes priority. Terrain is used only when neither exists
        // and the terrain is more than 0.3 m above water.
        float y = GroundY(x, z);
        if (float.IsNaN(y))
        {
            float ty = TerrainY(x, z);
            if (!float.IsNaN(ty) && ty > water + 0.3f) y = ty;
        }
        // A road height at or below water plus 0.3 m also gives NaN. Terrain is not tried in that
        // case.
        if (!float.IsNaN(y) && !(y < water + 0.3f)) return y;
        return float.NaN;
    }

    // the height of the highest road that is not ours under the point, or NaN (the hits come in
    // no order)
    public static float GroundY(float x, float z)
    {
        // A height from Southgate.Open is returned before any raycast.
        if (Southgate.Open(x, z, out float openY)) return openY;
        float top = float.NegativeInfinity;
        foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(x, 250f, z), Vector3.down, 400f, -1, QueryTriggerInteraction.Ignore))
        {
            Collider c = hit.collider;
            if (c == null) continue;
            int flags = Cls(c);
            // Takes hits named as road that are not ours (bit 2 set, bit 1 clear), keeping the
            // highest.
            if ((flags & 1) == 0 && (flags & 2) != 0 && hit.point.y > top) top = hit.point.y;
        }
        return float.IsNegativeInfinity(top) ? float.NaN : top;
    }

    // a road from the shore to the existing network, trying narrower widths until one fits
    public static List<Vector3> LandLink(Vector3 shore, float maxR, Transform own, out float width, out string why)
    {
        // width stays 9 if every attempt fails. why then holds whatever the last attempt reported.
        width = 9f;
        why = "";
        // Clearances are tried from widest to narrowest. Road widths follow as min(9, (clear -
        // 0.5) * 2): 9, 8, 6.5 and 5.5 m.
        foreach (float clear in new float[] { 5.5f, 4.5f, 3.75f, 3.25f })
        {
            List<Vector3> route = RouteToRoad(shore, maxR, clear, own, out why);
            // A single-point route, where the start already touches a roomy road, is treated as a
            // failure, the same as null.
            if (route == null || route.Count < 2) continue;

            width = Mathf.Min(9f, (clear - 0.5f) * 2f);
            var pts = new List<Vector3>();
            for (int i = 0; i < route.Count - 1; i++)
            {
                Vector3 a = route[i];
                Vector3 b = route[i + 1];
                float len = Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
                // Splits each segment into equal pieces no longer than 4 m. A 10 m segment gives 3
                // pieces of about 3.33 m. The last route point is added after the loop.
                int steps = Mathf.Max(1, Mathf.CeilToInt(len / 4f));
                for (int s = 0; s < steps; s++) pts.Add(Vector3.Lerp(a, b, (float)s / steps));
            }
            pts.Add(route[route.Count - 1]);
            // Edge samples sit 0.4 m inside the road's half-width. For width 9, that is 4.1 m from
            // the centre.
            float half = width * 0.5f - 0.4f;

            // the highest road surface under the centre and both edges at a point
            float Highest(int index)
            {
                Vector3 v = pts[index];
                // Uses the direction to the next point, or from the previous one for the last
                // point. Falls back to world forward when the points coincide.
                Vector3 dir = index + 1 < pts.Count ? pts[index + 1] - v : v - pts[index - 1];
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
                dir.Normalize();
                // Horizontal perpendicular to the direction, used to offset the edge samples.
                var side = new Vector3(dir.z, 0f, -dir.x);
                float top = float.NaN;
                foreach (float off in new float[] { 0f, -half, half })
                {
                    float gy = GroundY(v.x + side.x * off, v.z + side.z * off);
                    if (!float.IsNaN(gy) && (float.IsNaN(top) || gy > top)) top = gy;
                }
                return top;
            }

            // Interior points are raised onto any road surface below them, plus 0.06 m. The end
            // points keep their heights and are then held fixed by Profile.
            for (int i = 1; i < pts.Count - 1; i++)
            {
                Vector3 p = pts[i];
                float top = Highest(i);
                if (!float.IsNaN(top)) p.y = Mathf.Max(p.y, top);
                p.y += 0.06f;
                pts[i] = p;
            }
            // A window of 2 smooths less than the default 3.
            Profile(pts, MaxGrade, true, true, 2);
            // Profile may have pulled points below an existing road. Those are lifted back to 0.05
            // m above it. This runs after the grade clamp, so a lifted point can exceed MaxGrade.
            for (int i = 1; i < pts.Count - 1; i++)
            {
                Vector3 p = pts[i];
                float top = Highest(i);
                if (!float.IsNaN(top) && p.y < top + 0.04f)
                {
                    p.y = top + 0.05f;
                    pts[i] = p;
                }
            }

            // ClearSoft gets the full half-width, wider than the 0.4 m inset used for height
            // sampling.
            int moved = ClearSoft(pts, width * 0.5f);
            why = "round the houses, " + width.ToString("0") + " m wide, " + pts.Count + " points" + (moved > 0 ? ", " + moved + " small thing(s) moved off it" : "");
            return pts;
        }
        return null;
    }

    public static float Steepest(List<Vector3> pts)
    {
        // Largest |rise| / horizontal run over all segments, skipping segments under 0.01 m. A
        // rise of 0.35 m over 5 m gives 0.07. Fewer than two points give 0.
        float steepest = 0f;
        for (int i = 1; i < pts.Count; i++)
        {
            float len = Vector2.Distance(new Vector2(pts[i].x, pts[i].z), new Vector2(pts[i - 1].x, pts[i - 1].z));
            if (len > 0.01f) steepest = Mathf.Max(steepest, Mathf.Abs(pts[i].y - pts[i - 1].y) / len);
        }
        return steepest;
    }
}
