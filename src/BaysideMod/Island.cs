using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using Schedule2;
using UnityEngine;

namespace BaysideMod;

/// <summary>The island, and the road that gets you to it.
///
/// The drive leaves a street or the coast road, runs over land to the shore, crosses
/// the water on a bridge up onto the island's plateau, and ends just outside the ring
/// road the houses stand on.</summary>
internal static class Island
{
    /// <summary>While set, slender things (poles, posts, signs) in the way of a route are
    /// collected to be switched off rather than counted as blocking it.</summary>
    private static bool _allowPoles;

    /// <summary>
    /// Semi-axes of the shore oval before its wobble, along x and along z.
    /// </summary>
    public const float Rx = 50f;
    public const float Rz = 60f;
    /// <summary>
    /// The plateau's edge, as a fraction of the shore radius at the same angle.
    /// </summary>
    public const float Plateau = 0.86f;
    /// <summary>
    /// Semi-axes of the ring road, along x and along z.
    /// </summary>
    public const float RingX = 23f;
    public const float RingZ = 33f;
    public const float RoadW = 7f;
    public const float WalkW = 2f;
    public const float ExpectedTop = -5f;

    public static GameObject Root;
    public static bool Built;
    public static float WaterY;
    public static float H;
    public static float DeckY;
    public static Vector3 RoadStart;
    public static Vector3 DriveDir;
    public static Vector3 PierEdge;
    public static Vector3 Landing;
    public static Vector3 RingJoin;
    /// <summary>
    /// In radians, as given by Angle.
    /// </summary>
    public static float AccessAngle;
    public static int BridgeFrom;
    public static int GateIdx;
    public static int BridgeTo;

    /// <summary>Is this the sort of thing that rises straight out of the ground, no wider
    /// than 1.6 m? Lamp arms, sign posts, hydrants, bollards, bins, benches' legs: anything
    /// inside a house, building, wall, dock, fence or quay doesn't count.</summary>
    private static bool Slender(Collider c)
    {
        try
        {
            var s = c.bounds.size;
            // Anything wider than 1.6 m across x or z, as its world bounds stand, is never
            // slender.
            if (Mathf.Max(s.x, s.z) > 1.6f) return false;
            // Names match on substrings, so any name that contains one of these words counts.
            const string junk = "pole,lamp,light,sign,bollard,hydrant,post,bin,bench";
            const string bad = "house,building,wall,dock,fence,quay";
            int n = 0;
            // walk up a few levels for a name that refuses: things inside a building or on
            // the dock aren't poles whatever they are called
            for (Transform t = c.transform; t != null && n < 5; t = t.parent, n++)
            {
                string nm = (t.name ?? "").ToLowerInvariant();
                if (Array.Exists(bad.Split(','), nm.Contains)) return false;
            }
            // then look up the whole chain for what it actually is
            for (Transform t = c.transform; t != null; t = t.parent)
            {
                string nm = (t.name ?? "").ToLowerInvariant();
                if (Array.Exists(junk.Split(','), nm.Contains)) return true;
            }
        }
        catch { }
        // If anything above throws, the thing is treated as not slender and so keeps blocking.
        return false;
    }

    /// <summary>Over the first 16 m of the drive, switch off slender props (poles, signs,
    /// bins, bench legs) that stand inside the lane. The island's own parts are never
    /// touched. Everything taken out is named.</summary>
    private static string NudgeOff()
    {
        var pts = Drive;
        if (pts.Count < 2) return null;
        const float keepClear = 16f;
        var hidden = new HashSet<int>();
        var names = new List<string>();
        float walked = 0f, halfLane = 3.9f;
        for (int i = 0; i < pts.Count - 1; i++)
        {
            // The check comes before the segment is walked, so the last segment looked at may
            // start just under 16 m and reach past it.
            if (walked > keepClear) break;
            var a = pts[i];
            var dir = (pts[i + 1] - a);
            dir.y = 0;
            float len = dir.magnitude;
            if (len < 0.01f) continue;
            dir /= len;
            var right = Vector3.Cross(Vector3.up, dir);
            // A 4.9 m sphere, centred 2 m over the segment's start, only gathers candidates; the
            // lane test below decides.
            foreach (var c in Physics.OverlapSphere(a + Vector3.up * 2f, halfLane + 1f, -1, QueryTriggerInteraction.Ignore))
            {
                if (c == null) continue;
                // the island's own parts stay
                if (Root != null && c.transform.IsChildOf(Root.transform)) continue;
                if (Slender(c))
                {
                    var host = PropRoot(c);
                    if (host == null || !hidden.Add(host.GetInstanceID())) continue;
                    var rel = c.bounds.center - a;
                    rel.y = 0;
                    float along = Vector3.Dot(rel, dir), across = Vector3.Dot(rel, right);
                    // Outside the lane (more than 1 m before or past the segment, or 3.6 m or more
                    // to either side), the id is given back so a later segment can still take the
                    // prop.
                    if (along < -1f || along > len + 1f || Mathf.Abs(across) >= halfLane - 0.3f) { hidden.Remove(host.GetInstanceID()); continue; }
                    host.SetActive(false);
                    names.Add(host.name);
                }
            }
            walked += len;
        }
        return names.Count == 0 ? null
            : "Bayside: taken out of the lanes where the drive leaves the street: " + string.Join(", ", names) + ".";
    }

    /// <summary>What to actually switch off, given the collider that's in the way: up to
    /// three levels up, stopping below a parent that is a house, building, map, region,
    /// wall, dock or fence, or that holds more than a dozen children.</summary>
    private static GameObject PropRoot(Collider c)
    {
        var t = c.transform;
        // The climb goes at most three levels. A parent with a refusing name or more than 12
        // children stops it below that parent, so the whole group isn't switched off.
        for (int up = 0; up < 3 && t.parent != null; up++)
        {
            string pn = (t.parent.name ?? "").ToLowerInvariant();
            if (pn.Contains("house") || pn.Contains("building") || pn.Contains("map")
                || pn.Contains("region") || pn.Contains("wall") || pn.Contains("dock") || pn.Contains("fence")
                || t.parent.childCount > 12) break;
            t = t.parent;
        }
        // If the first parent already refuses, the collider's own object is what gets switched
        // off.
        return t.gameObject;
    }

    public static void OnLoaded()
    {
        // the house builder is patched before the homes are loaded
        try { if (BaysideCore.Harm != null) Plots.PatchHouseBuilder(BaysideCore.Harm); }
        catch (Exception e) { BaysideCore.Log.Msg("Bayside: plot gate skipped (" + e.Message + ")."); }
        Homes.Load();
        _pending = true;
        _tries = 0;
        // Building waits 3 s after load.
        _buildAt = Time.unscaledTime + 3f;
    }

    public static void Reset()
    {
        _pending = false;
        Built = false;
        if (Root != null) { try { UnityEngine.Object.Destroy(Root); } catch { } }
        Root = null;
        Town.Reset();
        Homes.ClearBuilt();
        Nav.Reset();
        Watch.Reset();
        Marks.Reset();
        MapPaint.Reset();
        Drive.Clear();
        Ring.Clear();
        Spots.Clear();
        _devView = false;
    }

    private static bool _pending;
    private static float _buildAt;
    private static int _tries;

    public static void Update()
    {
        if (_pending && !Built && Time.unscaledTime >= _buildAt)
        {
            // The check runs every 3 s of real time, whatever the game's time scale.
            _buildAt = Time.unscaledTime + 3f;
            // Twenty tries 3 s apart means that after about a minute with no local player, the
            // island is given up on.
            if (++_tries > 20) { _pending = false; BaysideCore.Log.Warning("Bayside: the town never finished loading, so the island wasn't built."); return; }
            if (Player.Local != null)
            {
                // This is cleared before building, so a build that throws is not tried again.
                _pending = false;
                try { Build(); }
                catch (Exception e)
                {
                    BaysideCore.Log.Error($"Bayside: building the island failed: {e}");
                    // A failed build leaves nothing behind, and Built stays false, so Update never
                    // runs the town.
                    if (Root != null) { try { UnityEngine.Object.Destroy(Root); } catch { } }
                    Root = null; Built = false;
                }
            }
        }
        if (Built)
        {
            Town.Update();
            DevKeys();
        }
    }

    // ---- the island's shape: a wobbly oval, and everything is measured from this ----

    /// <summary>The middle of the island on the map.</summary>
    public static readonly Vector3 Centre = new(-124f, 0f, 262f);
    private static readonly Vector3 CoastRoadA = new(-148f, 0f, 122f), CoastRoadB = new(-124f, 0f, 122f);
    public static readonly List<Vector3> Drive = new();
    public static readonly List<Vector3> Ring = new();
    public static readonly List<Vector3> Spots = new();
    internal static readonly List<string> Survey = new();

    /// <summary>How far back from the drive's first point, out along the street it leaves,
    /// the join onto that street begins.</summary>
    public static float JoinLead = 5f;
    /// <summary>The lower edge of the road band the drive was pushed up into, kept as
    /// its own strip under the riser so the join is a visible ramp rather than a short
    /// dead end at the old surface.</summary>
    public static readonly List<Vector3> JoinProfile = new();

    // ---- the shape of a candidate route, once laid ----

    private sealed class Route
    {
        public Vector3 Start, Dir, Landing, RingOuter;
        public float AccessAngle, Span, Score;
        public float[] Ys;
        /// <summary>For a route that goes round the houses: the waypoints (Start first).
        /// Null = straight out from the shoreline, the sound-side routes.</summary>
        public List<Vector3> Land;
        /// <summary>
        /// Plan, Ground and Ys run in step. ShoreIdx is the last point over land, LandIdx is the
        /// landing, and the points after it run out to the ring road.
        /// </summary>
        public int ShoreIdx, LandIdx, Blocked;
        /// <summary>Poles and signs the drive's line crossed, kept apart rather than
        /// counted as things that make the route impossible. Turned off once the route
        /// is built.</summary>
        public List<GameObject> Poles;
        public readonly List<Vector3> Plan = new();
        public readonly List<float> Ground = new();
        public string Why = "", AllWhy = "";
    }

    /// <summary>Lay one candidate route forward from a shoreline point, along a heading,
    /// for as long as it stays over land (or along the given waypoints); then the bridge
    /// from the end of that land round to the landing on the plateau; then a short run
    /// from there out to the ring road.</summary>
    private static Route Lay(Vector3 s, Vector3 dir, List<Vector3> land = null)
    {
        // ---- the ground down the line, measured rather than assumed ----
        const float lead = 2.5f;
        var r = new Route { Start = s, Dir = dir, Land = land };
        var from = s + dir * lead;
        var end = from;
        bool reached = false;
        if (land != null && land.Count >= 2)
        {
            // the line the drive actually follows, at the height of the ground under each
            // sample, or of the line itself where there is nothing under it
            for (int w = 0; w < land.Count - 1; w++)
            {
                var a = land[w];
                var b = land[w + 1];
                float lenw = Vector3.Distance(Flat(a), Flat(b));
                int ssw = Mathf.Max(1, Mathf.CeilToInt(lenw / 2f));
                // Each segment adds its start but not its end, so no waypoint is doubled. The
                // first waypoint is left out (the profile starts from s.y anyway), and the last
                // one is added below.
                for (int k = w == 0 ? 1 : 0; k < ssw; k++)
                {
                    var p = Vector3.Lerp(a, b, k / (float)ssw);
                    // The ray is cast from 3 m above the line, so a surface a little above the
                    // line is still found.
                    float py = GroundY(p, p.y + 3f, out var pgy) ? pgy : p.y;
                    r.Plan.Add(new Vector3(p.x, py, p.z));
                    r.Ground.Add(py);
                }
            }
            end = land[land.Count - 1];
            r.Plan.Add(end); r.Ground.Add(end.y);
            // The bridge leaves along the heading of the last leg.
            dir = Flat(land[land.Count - 1] - land[land.Count - 2]).normalized;
            r.Dir = dir;
            reached = true;
        }
        else
        {
            r.Plan.Add(from);
            r.Ground.Add(s.y);
        }
        for (float along = 4f; along <= 90f; along += 2f)
        {
            if (land != null) break;
            var p = s + dir * along;
            // A ray that meets nothing, or ground less than 0.25 m over the sea, marks where the
            // land runs out; the bridge starts from the last sample before it.
            if (!GroundY(p, s.y + 2.5f, out float gy) || gy < WaterY + 0.25f) { reached = true; break; }
            // A rise of more than 0.8 m over the start is read as level at the start height, so
            // something standing on the line doesn't lift the deck. The building and overlap tests
            // below deal with it instead.
            if (gy > s.y + 0.8f) gy = s.y;
            r.Plan.Add(new Vector3(p.x, gy, p.z));
            r.Ground.Add(gy);
            end = p;
        }
        // On a straight route, land that lasts the whole 90 m without reaching water gives no
        // route.
        if (!reached) return null;                       // never reached the water
        r.ShoreIdx = r.Plan.Count - 1;
        r.AccessAngle = Angle(end);
        // The landing sits 1.5 m inside the plateau edge, at the angle where the land ran out. On
        // a 52 m shore that is 52 × 0.86 − 1.5 ≈ 43.2 m from the centre.
        r.Landing = At(r.AccessAngle, Shore(r.AccessAngle) * Plateau - 1.5f, H);
        // just outside the ring road at the same angle, where the drive ends
        r.RingOuter = RingAt(r.AccessAngle, H) + RingNormal(r.AccessAngle) * 2.9f;

        // from where the land ran out to the crown, as a curve that eases the drive on
        // and off rather than a straight run with ninety degrees in it
        {
        // out0 points from the landing towards the centre. The second handle sits back along it,
        // so the drive arrives heading inward.
        var out0 = Centre - r.Landing; out0.y = 0; out0.Normalize();
        // The curve is built on flattened points, so the Plan heights from here on are zero; only
        // Ys carries heights over the water.
        var f0 = new Vector3(end.x, 0, end.z);
        var f1 = new Vector3(r.Landing.x, 0, r.Landing.z);
        r.Span = Vector3.Distance(f0, f1);
        // Both handles sit at 35% of the straight span; the first lies along the heading the land
        // ended on, so the drive leaves the shore without a kink.
        var c1 = f0 + dir * (r.Span * 0.35f);
        var c2 = f1 - out0 * (r.Span * 0.35f);
        // There is about one sample every 2 m and never fewer than 8; a 30 m span gives 15.
        int ss = Mathf.Max(8, Mathf.CeilToInt(r.Span / 2f));
        for (int k = 1; k <= ss; k++)
        {
            float t = k / (float)ss, u = 1 - t;
            var p = u * u * u * f0 + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * f1;
            r.Plan.Add(p);
            // Ground under the curve only counts if it is above the sea and no more than 0.5 m
            // over the top. Otherwise it is negative infinity, which the max in the profile
            // ignores. The last sample is the island top.
            r.Ground.Add(k == ss ? H : (GroundY(p, H + 6f, out float gy2) && gy2 > WaterY && gy2 < H + 0.5f ? gy2 : float.NegativeInfinity));
        }
        }
        r.LandIdx = r.Plan.Count - 1;
        // and a short run on from the landing out to the ring road
        {
            // One sample every 3 m or so, at least 2.
            int ss = Mathf.Max(2, Mathf.CeilToInt(Vector3.Distance(Flat(r.Landing), Flat(r.RingOuter)) / 3f));
            for (int k = 1; k <= ss; k++)
            {
                r.Plan.Add(Vector3.Lerp(r.Landing, r.RingOuter, k / (float)ss));
                r.Ground.Add(H);
            }
        }

        // ---- the profile: a tangent at each end into the curve between them ----
        float total = 0f;
        for (int k = 1; k <= r.LandIdx; k++) total += Vector3.Distance(Flat(r.Plan[k - 1]), Flat(r.Plan[k]));
        r.Ys = new float[r.Plan.Count];
        float walked = 0f;
        float worstGrade = 0f;
        for (int k = 0; k < r.Plan.Count; k++)
        {
            if (k > 0 && k <= r.LandIdx) walked += Vector3.Distance(Flat(r.Plan[k - 1]), Flat(r.Plan[k]));
            // This is a straight grade from the start height to H, spread over the flat length up
            // to the landing. Past the landing the drive is level at H.
            float line = k <= r.LandIdx ? Mathf.Lerp(s.y, H, total > 0 ? walked / total : 1f) : H;
            r.Ys[k] = Mathf.Max(line, r.Ground[k]);      // never below the ground it's over
        }
        // two passes of smoothing, never lifting where the ground wants more
        for (int pass = 0; pass < 2; pass++)
            for (int k = 1; k < r.ShoreIdx; k++)
                r.Ys[k] = Mathf.Max(r.Ground[k], (r.Ys[k - 1] + 2 * r.Ys[k] + r.Ys[k + 1]) * 0.25f);
        for (int k = 1; k <= r.LandIdx; k++)
        {
            float seg = Vector3.Distance(Flat(r.Plan[k - 1]), Flat(r.Plan[k]));
            // The steepest rise per metre over land and bridge; pieces under 0.1 m are skipped
            // because they would blow the ratio up.
            if (seg > .1f) worstGrade = Mathf.Max(worstGrade, Mathf.Abs(r.Ys[k] - r.Ys[k - 1]) / seg);
        }
        // the slice that has to fit between the banks where the drive meets the street
        var poleLane = new Vector3(3.9f, 1f, 0.9f);
        for (int k = 1; k <= r.LandIdx; k++)
        {
            var a = r.Plan[k - 1];
            var b = r.Plan[k];
            var seg = b - a;
            seg.y = 0;
            if (seg.sqrMagnitude < .01f) continue;
            // never cut through a house on the way over land: test what is actually
            // standing there now
            if (k <= r.ShoreIdx && Schedule2.Game.Roads.BuildingAt(new Vector3(b.x, r.Ys[k] + 1f, b.z), 3.5f))
            {
                // Reasons stop being added once the text passes 300 characters; the count goes on
                // regardless.
                if (r.AllWhy.Length < 300) r.AllWhy += "building@" + Fmt(b) + "; ";
                // A segment blocked by a building isn't also tested for colliders, so it counts
                // once.
                r.Blocked++;
                if (r.Why.Length == 0) r.Why = "a building";
                continue;
            }
            // OverlapBox takes half sizes, so the box is 7.8 m across, 2 m tall and 1.8 m along.
            // Centred 1.7 m up, it covers 0.7 m to 2.7 m above the deck.
            foreach (var c in Physics.OverlapBox(new Vector3(b.x, r.Ys[k] + 1.7f, b.z), poleLane, Quaternion.LookRotation(seg.normalized), -1, QueryTriggerInteraction.Ignore))
            {
                if (Soft(c)) continue;                   // vegetation, terrain and loose props
                // the settlement's own road, when the drive is meeting it part way: that's
                // where it's going
                if (r.Land != null
                    && (Schedule2.Game.Roads.Soft(c) || Schedule2.Game.Roads.FenceOf(c) != null)) continue;
                // While poles are allowed, a slender thing is collected for switching off instead
                // of counting. It can be collected more than once; Build only counts the ones
                // still active.
                if (_allowPoles && Slender(c)) { (r.Poles ??= new()).Add(PropRoot(c)); continue; }
                if (r.AllWhy.Length < 300) r.AllWhy += c.gameObject.name + "@" + Fmt(c.bounds.center) + "; ";
                r.Blocked++;
                if (r.Why.Length == 0) r.Why = c.gameObject.name;
                // Only the first hard collider in a segment counts, so each segment adds at most
                // one to Blocked.
                break;
            }
        }
        // cost: the length, a thousand for each thing in the way, and a little for a
        // gradient past the limit
        const float slopeLimit = 0.08f;
        // Lower is better. For example, 60 m with one thing in the way and a worst grade of 0.12
        // scores 60 + 1000 + (0.12 − 0.08) × 400 = 1076. Only the length up to the landing counts.
        r.Score = walked + r.Blocked * 1000f + Mathf.Max(0, worstGrade - slopeLimit) * 400f;
        return r;
    }

    /// <summary>Working out the route is slow, so the choice is kept in the load cache,
    /// keyed on the sea level and the island's centre: a saved choice is laid again on its
    /// own and reused if it still comes out clear under the same name; otherwise the full
    /// search runs, and a clear answer is saved for the next load.</summary>
    private static Route FindRoute()
    {
        // The sea level (to two decimals) and the centre make up the key, so a different sea level
        // or a moved island searches afresh.
        string key = "bayside.route|" + WaterY.ToString("0.00") + "|" + Schedule2.LoadCache.V(Centre);
        try
        {
            if (Schedule2.LoadCache.Get(key, out string saved) && saved.Length > 0)
            {
                var again = FindRouteCore(saved, out string againTag);
                // A saved tag is only trusted when laying it alone still gives a clear route under
                // the same tag; anything else falls through to the full search.
                if (again != null && again.Blocked == 0 && againTag == saved)
                {
                    Survey.Insert(0, "reused the saved route choice (" + saved + ")");
                    return again;
                }
            }
        }
        catch { }
        var best = FindRouteCore(null, out string tag);
        // Only a clear, tagged route is saved; the last-resort line straight at the island has no
        // tag.
        if (best != null && best.Blocked == 0 && tag != null) Schedule2.LoadCache.Put(key, tag);
        return best;
    }

    /// <summary>The candidates, in order: straight north from the end of Northtown's street,
    /// along the inlet, round the houses from a stretch of shore, and out from the coast
    /// road at a spread of headings. The cheapest wins; <paramref name="only"/> limits the
    /// search to one named candidate. With nothing found at all, the route is laid from the
    /// middle of the coast road straight at the island.</summary>
    private static Route FindRouteCore(string only, out string tag)
    {
        // Survey is rebuilt on every call, so only the lines of the last search remain.
        Survey.Clear();
        Route best = null;
        tag = null;
        if (only == null || only == "north")
        {
            try
            {
                // the far end of Northtown's street: its northernmost point, nearest x -40 on a tie
                var streetEnd = Vector3.zero;
                bool foundStreet = false;
                // This is 41 × 56 downward rays, 1.5 m apart across and 1 m apart northward.
                for (float x = -72f; x <= -12f; x += 1.5f)
                    for (float z = 150f; z <= 205f; z++)
                    {
                        if (Physics.Raycast(new Vector3(x, 250f, z), Vector3.down, out var hit, 400f, -1, QueryTriggerInteraction.Ignore)
                            && hit.collider != null && Schedule2.Game.Roads.IsRoadName(hit.collider) && !Schedule2.Game.Roads.Ours(hit.collider))
                        {
                            // Ties within 1 cm of z go to the hit nearest x = −40.
                            if (!foundStreet || hit.point.z > streetEnd.z + 0.01f
                                || Mathf.Abs(hit.point.z - streetEnd.z) < 0.01f && Mathf.Abs(hit.point.x + 40f) < Mathf.Abs(streetEnd.x + 40f))
                            {
                                streetEnd = hit.point;
                                foundStreet = true;
                            }
                        }
                    }
                // then north from there until the ground drops to the water
                var quay = Vector3.zero;
                bool foundQuay = false;
                if (foundStreet)
                {
                    for (float step = 1f; step <= Rz; step++)
                    {
                        var p = streetEnd + new Vector3(0f, 0f, step);
                        if (!Physics.Raycast(new Vector3(p.x, 250f, p.z), Vector3.down, out var hit, 400f, -1, QueryTriggerInteraction.Ignore)
                            || hit.collider == null || hit.point.y < WaterY + 0.6f)
                        {
                            // Water must first be met at step 3 or later, so at least two dry
                            // metres lie between the street end and the water.
                            foundQuay = step > 2f;
                            break;
                        }
                        // The quay's height is capped at 1.5 m above the street end.
                        quay = new Vector3(p.x, Mathf.Min(hit.point.y, streetEnd.y + 1.5f), p.z);
                    }
                }
                Survey.Add("from Northtown: street end " + (foundStreet ? Fmt(streetEnd) : "not found") + ", quay edge " + (foundQuay ? Fmt(quay) : "not found"));
                if (foundQuay)
                {
                    var land = new List<Vector3>();
                    float len = Vector3.Distance(Flat(streetEnd), Flat(quay));
                    // One waypoint every 2 m or less, at least three points, with heights running
                    // straight from the street end to the quay.
                    int steps = Mathf.Max(2, Mathf.CeilToInt(len / 2f));
                    for (int k = 0; k <= steps; k++)
                    {
                        var p = Vector3.Lerp(streetEnd, quay, k / (float)steps);
                        p.y = Mathf.Lerp(streetEnd.y, quay.y, k / (float)steps);
                        land.Add(p);
                    }
                    Route north;
                    // Poles on this line are collected rather than blocking; the finally puts the
                    // flag back even if Lay throws.
                    _allowPoles = true;
                    try { north = Lay(land[0], Flat(land[1] - land[0]).normalized, land); }
                    finally { _allowPoles = false; }
                    if (north != null)
                    {
                        north.Land = land;
                        // With 1000 taken off, another clear candidate only wins by scoring more
                        // than 1000 less. A blocked northern route is never kept.
                        north.Score -= 1000f;
                        Survey.Add($"from Northtown (marker 38) to shore {Fmt(quay)}: {(north.Blocked == 0 ? "clear" : north.Blocked + " in the way: " + north.AllWhy)}, {north.Poles?.Count ?? 0} pole(s) to clear, score {north.Score:0}");
                        if (north.Blocked == 0) { best = north; tag = "north"; }
                    }
                }
                else Survey.Add("from Northtown: no shore north of the warehouse (water y " + WaterY.ToString("0.0") + ")");
            }
            catch (Exception e) { Survey.Add("from Northtown: " + e.Message); }
        }

        if (only == null || only == "inlet")
        {
            try
            {
                var inlet = new List<Vector3> { new(-120f, 0f, 123f), new(-106f, 0f, 124f), new(-101.5f, 0f, 128.5f), new(-101f, 0f, 154f) };
                bool open = true;
                for (int i = 0; i < inlet.Count; i++)
                {
                    // Each fixed waypoint is set on the ground found by casting from 20 m up; a
                    // waypoint with nothing under it closes the inlet.
                    if (!GroundY(inlet[i], 20f, out float gy)) { open = false; break; }
                    inlet[i] = new Vector3(inlet[i].x, gy, inlet[i].z);
                }
                string why = "";
                for (int i = 1; open && i < inlet.Count; i++)
                    if (!Schedule2.Game.Roads.LineClear(inlet[i - 1], inlet[i], i == 1 ? 3f : 4.4f, out why)) open = false;
                if (open)
                {
                    var r = Lay(inlet[0], Flat(inlet[1] - inlet[0]).normalized, inlet);
                    if (r != null)
                    {
                        r.Score -= 500f;
                        Survey.Add($"by the inlet: {(r.Blocked == 0 ? "clear" : r.Blocked + " in the way, first " + r.Why)}, score {r.Score:0}");
                        // Unlike the northern route, the inlet is kept even when blocked, as long
                        // as it is the cheapest so far.
                        if (best == null || r.Score < best.Score) { best = r; tag = "inlet"; }
                    }
                }
                else Survey.Add("by the inlet: " + why);
            }
            catch (Exception e) { Survey.Add("by the inlet: " + e.Message); }
        }

        if (only == null || only.StartsWith("houses:"))
        {
            try
            {
                var outward = Flat(Vector3.Lerp(CoastRoadA, CoastRoadB, 0.5f) - Centre).normalized;
                // 21 headings, 7° apart, up to 70° either side of the line from the centre to the
                // middle of the coast road.
                for (int turn = -70; turn <= 70; turn += 7)
                {
                    if (only != null && only != "houses:" + turn) continue;
                    var dir = Quaternion.Euler(0f, turn, 0f) * outward;
                    float ang = Angle(Centre + dir * 10f);
                    // the first dry ground out past the water on this heading, if it is terrain
                    var shore = Vector3.zero;
                    bool found = false;
                    // The search starts 6 m past the shore oval and steps out 2 m at a time, to
                    // 260 m from the centre.
                    for (float along = Shore(ang) + 6f; along <= 260f; along += 2f)
                    {
                        var p = Centre + dir * along;
                        if (Physics.Raycast(new Vector3(p.x, 250f, p.z), Vector3.down, out var hit, 400f, -1, QueryTriggerInteraction.Ignore)
                            && hit.collider != null && hit.point.y >= WaterY + 0.6f)
                        {
                            // If the first dry ground is not terrain, the heading is dropped
                            // rather than searched further.
                            if (hit.collider.GetIl2CppType().Name != "TerrainCollider") break;
                            shore = new Vector3(p.x, hit.point.y, p.z);
                            found = true;
                            break;
                        }
                    }
                    if (!found) continue;
                    List<Vector3> land = null;
                    string why = "";
                    // Widths are tried widest first; the first width that gives a path is used.
                    foreach (float width in new[] { 5.5f, 4.5f, 3.75f })
                    {
                        land = Schedule2.Game.Roads.RouteToRoad(shore, 80f, width, null, out why);
                        if (land != null) break;
                    }
                    if (land == null || land.Count < 2) { Survey.Add("shore " + Fmt(shore) + ": " + why); continue; }
                    // Lay walks the waypoints in order and bridges from the last one, so the list
                    // has to end at the shore.
                    land.Reverse();
                    var r = Lay(land[0], Flat(land[1] - land[0]).normalized, land);
                    if (r == null) continue;
                    r.Land = land;
                    // With 40 added, a clear coast-road route up to about 40 points dearer still
                    // wins.
                    r.Score += 40f;
                    Survey.Add($"round the houses from {Fmt(land[0])} to shore {Fmt(shore)}: {(r.Blocked == 0 ? "clear" : r.Blocked + " in the way, first " + r.Why)}, score {r.Score:0}");
                    if (best == null || r.Score < best.Score) { best = r; tag = "houses:" + turn; }
                }
            }
            catch (Exception e) { Survey.Add("round the houses: " + e.Message); }
        }

        // Thirteen starts, 2 m apart along the 24 m stretch of coast road.
        for (int i = 0; i <= 12; i++)
        {
            // The colon after the index keeps the tag "coast:1:" from also matching the tags of
            // starts 10, 11 and 12.
            if (only != null && !only.StartsWith("coast:" + i + ":")) continue;
            var start = Vector3.Lerp(CoastRoadA, CoastRoadB, i / 12f);
            // Starts whose ground is missing or lies outside −9 to 6 m are skipped.
            if (!GroundY(start, 4f, out float gy) || gy < -9f || gy > 6f) continue;
            start.y = gy;
            var toward = Centre - start;
            toward.y = 0;
            toward.Normalize();
            for (int turn = -5; turn <= 5; turn++)
            {
                if (only != null && only != "coast:" + i + ":" + turn) continue;
                // Headings run from −30° to 30° in 6° steps about the line to the island's centre.
                var r = Lay(start, Quaternion.Euler(0f, turn * 6f, 0f) * toward);
                if (r == null) continue;
                // The penalty is 2 per step off straight, up to 10 at ±30°.
                r.Score += Mathf.Abs(turn) * 2f;
                Survey.Add($"{Fmt(start)} turn {turn * 6}: {(r.Blocked == 0 ? "clear" : r.Blocked + " in the way, first " + r.Why)}, score {r.Score:0}");
                if (S2_BS.PrivonorCommon.FortifyApi.DevKeys)
                    BaysideCore.Log.Msg($"Bayside survey: from {Fmt(start)} turn {turn * 6}: {r.ShoreIdx * 2f + 2.5f:0} m over land, bridge {r.Span:0.0} m, {(r.Blocked == 0 ? "clear" : r.Blocked + " in the way, first " + r.Why)}, score {r.Score:0}.");
                if (best == null || r.Score < best.Score) { best = r; tag = "coast:" + i + ":" + turn; }
            }
        }

        if (best != null) return best;
        // A search limited to one candidate that finds nothing returns null, so FindRoute falls
        // back to the full search.
        if (only != null) return null;
        var mid = Vector3.Lerp(CoastRoadA, CoastRoadB, 0.5f);
        mid.y = 0;
        var inward = Centre - mid;
        inward.y = 0;
        inward.Normalize();
        BaysideCore.Log.Warning("Bayside: couldn't measure the coast; using the map.");
        // This can still be null when the line never reaches water; Build then gives up.
        return Lay(mid, inward);
    }

    /// <summary>Ease the first metres of the drive onto the street it leaves from: the
    /// surface under the join is sampled every quarter metre (across the lane once it is
    /// on the drive), the hollows between higher samples are filled, the slope is held to
    /// a gentle grade both ways and smoothed, and the drive's first points and the join
    /// strip take the result.</summary>
    private static void SmoothJoin()
    {
        if (Drive.Count < 6) return;
        const float joinLen = 13.5f, stepLen = 0.25f;
        // 13.5 / 0.25 + 1 gives 55 samples, from 5 m behind the drive's first point (JoinLead) to
        // 8.5 m along it.
        int n = Mathf.CeilToInt(joinLen / stepLen) + 1;
        var along = new float[n];
        var floor = new float[n];
        var want = new float[n];
        var dist = new List<float> { 0f };
        Vector3 PointAt(float d)
        {
            for (int j = 1; j < Drive.Count; j++)
                if (dist[j] >= d)
                    return Vector3.Lerp(Drive[j - 1], Drive[j], (d - dist[j - 1]) / Mathf.Max(0.001f, dist[j] - dist[j - 1]));
            return Drive[Drive.Count - 1];
        }
        for (int i = 1; i < Drive.Count; i++)
            dist.Add(dist[i - 1] + Vector3.Distance(Flat(Drive[i - 1]), Flat(Drive[i])));

        // the street's own height at the far end of the join
        float street = Drive[0].y - 0.035f;
        var back = Flat(Drive[0] - Drive[1]).normalized;
        var leadPoint = Drive[0] + back * JoinLead;
        float top = float.NegativeInfinity;
        foreach (var h in Physics.RaycastAll(new Vector3(leadPoint.x, Drive[0].y + 3f, leadPoint.z), Vector3.down, 6f, -1, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null) continue;
            if (Root != null && h.collider.transform.IsChildOf(Root.transform)) continue;
            if (h.point.y > top) top = h.point.y;
        }
        // The probe back on the street is only believed when it lands within 0.5 m of the expected
        // height, so a hit far above or below can't drag the join with it.
        if (!float.IsNegativeInfinity(top) && Mathf.Abs(top - street) < 0.5f) street = top;

        for (int k = 0; k < n; k++)
        {
            along[k] = -JoinLead + k * stepLen;
            var p = along[k] < 0f ? Drive[0] + back * -along[k] : PointAt(along[k]);
            float high = float.NegativeInfinity;
            // Behind the first point, one ray down the middle is used. On the drive, three rays (2
            // m either side and the centre) are cast, and the highest hit wins, so the whole lane
            // clears its highest bump.
            foreach (float side in along[k] < 0f ? new float[1] : new[] { -2f, 0f, 2f })
            {
                var fwd = Flat(along[k] < 0f ? Drive[1] - Drive[0] : PointAt(along[k] + 0.5f) - PointAt(Mathf.Max(0f, along[k] - 0.5f))).normalized;
                var q = p + new Vector3(fwd.z, 0f, -fwd.x) * side;
                foreach (var h in Physics.RaycastAll(new Vector3(q.x, street + 3f, q.z), Vector3.down, 6f, -1, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null) continue;
                    if (Root != null && h.collider.transform.IsChildOf(Root.transform)) continue;
                    if (h.point.y > high) high = h.point.y;
                }
            }
            // If nothing is hit, or the highest hit is more than 0.6 m over the street, the sample
            // falls back to street height. Otherwise it rides 0.01 m over what is there for the
            // first 2 m behind the drive, and 0.035 m (the drive's own raise) from there on.
            floor[k] = float.IsNegativeInfinity(high) || high > street + 0.6f ? street + 0.01f : high + (along[k] < -2f ? 0.01f : 0.035f);
            // From 6.5 m along (13.5 − 5 − 2), the drive's own height counts as well. The last 2 m
            // of the join then meet the drive, with no step where the eased part ends.
            want[k] = along[k] > joinLen - JoinLead - 2f ? Mathf.Max(floor[k], p.y) : floor[k];
        }

        // fill the dips between higher samples within four metres either way
        var filled = (float[])want.Clone();
        for (int k = 1; k < n - 1; k++)
        {
            float before = float.NegativeInfinity, after = float.NegativeInfinity;
            for (int j = Mathf.Max(0, k - 16); j <= k; j++) before = Mathf.Max(before, want[j]);
            for (int j = k; j <= Mathf.Min(n - 1, k + 16); j++) after = Mathf.Max(after, want[j]);
            // A sample is lifted only when something higher stands within 16 samples (4 m) on both
            // sides. A dip between two raised stretches is bridged, while a slope that simply
            // falls away is left as it is.
            filled[k] = Mathf.Max(want[k], Mathf.Min(before, after));
        }
        want = filled;
        // The street end is pinned to the street surface before the grade limit runs, and again
        // after smoothing, which would otherwise pull it.
        want[0] = street + 0.01f;
        // These two passes hold the fall to 0.0125 m per 0.25 m sample, a 5% grade, going either
        // way. They only ever raise a sample, so nothing ends up below its floor.
        for (int k = n - 2; k >= 1; k--) want[k] = Mathf.Max(want[k], want[k + 1] - 0.0125f);
        for (int k = 1; k < n; k++) want[k] = Mathf.Max(want[k], want[k - 1] - 0.0125f);
        for (int pass = 0; pass < 6; pass++)
            for (int k = 1; k < n - 1; k++)
                want[k] = Mathf.Max(floor[k], (want[k - 1] + 2f * want[k] + want[k + 1]) * 0.25f);
        want[0] = street + 0.01f;

        // Only the drive's points within the first 8.5 m take the eased height; the rest keep
        // their profile.
        for (int i = 0; i < Drive.Count && dist[i] <= joinLen - JoinLead - 0.01f; i++)
        {
            // This is the sample nearest the point; for example, 3 m along gives (3 + 5) / 0.25,
            // which is sample 32.
            int k = Mathf.Clamp(Mathf.RoundToInt((dist[i] + JoinLead) / stepLen), 0, n - 1);
            Drive[i] = new Vector3(Drive[i].x, want[k], Drive[i].z);
        }
        JoinProfile.Clear();
        // This takes every second sample, 0.5 m apart, from the far end of the join up to 0.4 m
        // short of the drive's first point.
        for (int k = 0; k < n && along[k] < -0.4f; k += 2)
        {
            var p = Drive[0] + back * -along[k];
            JoinProfile.Add(new Vector3(p.x, want[k], p.z));
        }
    }

    // ---- building the island ----

    /// <summary>Find the sea level: the highest top of a wide, flat water mesh over the
    /// island's centre that sits below the pier; failing that, a guess below the pier.</summary>
    private static float FindWater(float pierY)
    {
        // Ask the level geometry itself: a wide flat slab that is water (a name or
        // material saying water or ocean, or a name saying sea) under this part of the bay
        // and whose top sits under the pier, and read off its height. Anything above the
        // pier is pier, not sea; with dev keys on, every candidate is reported.
        float best = float.NaN;
        string bestName = "";
        try
        {
            foreach (var mr in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                if (mr == null) continue;
                string nm = (mr.gameObject.name ?? "").ToLowerInvariant();
                string mat = "";
                // A material that can't be read leaves the material name empty, and the mesh is
                // judged by its own name.
                try { mat = mr.sharedMaterial != null ? mr.sharedMaterial.name : ""; } catch { }
                mat = mat.ToLowerInvariant();
                if (!(nm.Contains("water") || nm.Contains("ocean") || nm.Contains("sea")
                      || mat.Contains("water") || mat.Contains("ocean"))) continue;
                var b = mr.bounds;
                // Only slabs at least 40 × 40 m and at most 4 m thick count.
                if (b.size.x < 40f || b.size.z < 40f || b.size.y > 4f) continue;
                if (Centre.x < b.min.x || Centre.x > b.max.x || Centre.z < b.min.z || Centre.z > b.max.z) continue;
                float top = b.max.y;
                if (top > pierY - 0.3f) continue;               // pier, not the sea
                if (S2_BS.PrivonorCommon.FortifyApi.DevKeys) BaysideCore.Log.Msg($"Bayside survey: water candidate '{mr.gameObject.name}' ({mat}) top {top:0.00}, size {b.size}.");
                if (float.IsNaN(best) || top > best) { best = top; bestName = mr.gameObject.name; }
            }
        }
        catch (Exception e) { BaysideCore.Log.Msg("Bayside survey: water search (" + e.Message + ")."); }
        if (S2_BS.PrivonorCommon.FortifyApi.DevKeys)
        {
            // the full stack down the bay centre, triggers included, to show what was
            // actually there when the search ran
            try
            {
                foreach (var h in Physics.RaycastAll(new Vector3(Centre.x, pierY + 30f, Centre.z),
                    Vector3.down, 80f, -1, QueryTriggerInteraction.Collide))
                    BaysideCore.Log.Msg($"Bayside survey: down the bay: '{h.collider.gameObject.name}' at {h.point.y:0.00} (trigger {h.collider.isTrigger}, layer {LayerMask.LayerToName(h.collider.gameObject.layer)}).");
            }
            catch { }
        }
        // With the pier at −2.4, as Build passes it, the guess is −6.9.
        if (float.IsNaN(best)) { best = pierY - 4.5f; bestName = "a guess below the pier"; }
        BaysideCore.Log.Msg($"Bayside: sea level {best:0.00} ({bestName}).");
        return best;
    }

    /// <summary>The ground's height at a point, cast down 40 m from the given height, or
    /// false if the ray meets nothing.</summary>
    private static bool GroundY(Vector3 p, float fromY, out float y)
    {
        // On a miss y is 0, so callers must go by the return value.
        y = 0;
        if (!Physics.Raycast(new Vector3(p.x, fromY, p.z), Vector3.down, out var hit, 40f, -1, QueryTriggerInteraction.Ignore)) return false;
        y = hit.point.y;
        return true;
    }

    /// <summary>Soft things (vegetation, terrain, props that move), as distinct from the
    /// buildings and rock a route must not cross.</summary>
    private static bool Soft(Collider c)
    {
        if (c == null || c.attachedRigidbody != null) return true;     // props move; buildings are static bodies
        try { if (c.GetIl2CppType().Name == "TerrainCollider") return true; } catch { }
        var t = c.transform;
        // Checks the collider's object and the two parents above it.
        for (int up = 0; up < 3 && t != null; up++, t = t.parent)
        {
            string nm = (t.name ?? "").ToLowerInvariant();
            // "tree" counts only at the start of a name; the other words count anywhere.
            if (nm.StartsWith("tree") || nm.Contains("bush") || nm.Contains("shrub") || nm.Contains("hedge")
                || nm.Contains("grass") || nm.Contains("flower") || nm.Contains("terrain") || nm.Contains("ground")
                || nm.Contains("foliage")) return true;
        }
        return false;
    }

    public static float Shore(float angle)
    {
        // the ellipse with a bit of wobble, the way a bay's coast isn't a circle
        float cs = Mathf.Cos(angle), sn = Mathf.Sin(angle);
        // This is the polar radius of an ellipse with semi-axes Rx along x and Rz along z: 50 m at
        // angle 0, 60 m at π/2.
        float r = 1f / Mathf.Sqrt(cs / Rx * (cs / Rx) + sn / Rz * (sn / Rz));
        // The three ripples add at most 7.2% either way. At angle 0 the factor is about 1.048, so
        // 50 m becomes about 52.4 m.
        return r * (1f + .035f * Mathf.Sin(3f * angle + .7f) + .025f * Mathf.Sin(5f * angle + 2.1f) + .012f * Mathf.Sin(9f * angle + .3f));
    }

    /// <summary>
    /// Radians about the centre, from −π to π, with 0 along +x.
    /// </summary>
    public static float Angle(Vector3 p) => Mathf.Atan2(p.z - Centre.z, p.x - Centre.x);
    public static Vector3 Dir(float a) => new(Mathf.Cos(a), 0, Mathf.Sin(a));
    public static Vector3 At(float angle, float r, float y) => new(Centre.x + Mathf.Cos(angle) * r, y, Centre.z + Mathf.Sin(angle) * r);
    public static Vector3 RingAt(float angle, float y) => new(Centre.x + Mathf.Cos(angle) * RingX, y, Centre.z + Mathf.Sin(angle) * RingZ);
    /// <summary>
    /// This is the ellipse's gradient, so it points straight out from the ring at that angle.
    /// </summary>
    public static Vector3 RingNormal(float angle) => new Vector3(Mathf.Cos(angle) / RingX, 0, Mathf.Sin(angle) / RingZ).normalized;
    /// <summary>Is a point on the plateau itself (not on the road, the bridge end, or in the water)?</summary>
    public static bool OnTop(Vector3 p, float margin = 0f)
    {
        var d = p - Centre; d.y = 0;
        // A margin pulls the test inward by that many metres.
        return d.magnitude + margin < Shore(Angle(p)) * Plateau;
    }

    /// <summary>Is a point on the island, or within 6 m of the drive?</summary>
    public static bool Inside(Vector3 p)
    {
        var d = p - Centre; d.y = 0;
        // Uses the full shore radius, not the plateau's.
        if (d.magnitude < Shore(Angle(p))) return true;
        for (int i = 1; i < Drive.Count; i++)
            if (DistToSegment(p, Drive[i - 1], Drive[i]) < 6f) return true;
        return false;
    }

    /// <summary>Distance from a point to a line segment on the ground.</summary>
    public static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        ab.y = 0;
        var ap = p - a;
        ap.y = 0;
        float l = ab.x * ab.x + ab.z * ab.z;
        // A segment shorter than 1 mm collapses to a, so the distance to a is returned.
        float t = l > 1e-6f ? (ap.x * ab.x + ap.z * ab.z) / l : 0f;
        if (t < 0) t = 0; else if (t > 1) t = 1;
        var c = new Vector3(a.x + ab.x * t, 0, a.z + ab.z * t);
        return Mathf.Sqrt((p.x - c.x) * (p.x - c.x) + (p.z - c.z) * (p.z - c.z));
    }

    private static bool Down(Vector3 from, float dist, out RaycastHit hit)
        => Physics.Raycast(from, Vector3.down, out hit, dist, -1, QueryTriggerInteraction.Ignore);

    private static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
    /// <summary>Where on the plateau's edge the drive would land when coming from a
    /// point, at ground level.</summary>
    private static Vector3 LandingFor(Vector3 from)
    {
        float a = Angle(from);
        return At(a, Shore(a) * Plateau - 1.5f, 0f);
    }
    public static string Fmt(Vector3 v) => $"({v.x:0.0}, {v.y:0.00}, {v.z:0.0})";

    private static void Build()
    {
        float t0 = Time.realtimeSinceStartup;
        Reset();
        Root = new GameObject("Bayside");
        Root.transform.position = Vector3.zero;
        long waterT0 = Perf.Start();
        // The pier height of −2.4 also sets the fallback sea level, at −6.9.
        WaterY = FindWater(-2.4f);
        Perf.Stop("BS.B.Water", waterT0);
        // the island top sits 1.5 m above the sea
        H = WaterY + 1.5f;
        long routeT0 = Perf.Start();
        var route = FindRoute();
        Perf.Stop("BS.B.Route", routeT0);
        if (route == null) { BaysideCore.Log.Warning("Bayside: no way to the island could be laid out."); return; }
        RoadStart = route.Start;
        DriveDir = route.Dir;
        DeckY = RoadStart.y;
        AccessAngle = route.AccessAngle;
        Landing = route.Landing;
        RingJoin = RingAt(AccessAngle, H);
        var plan = route.Plan;
        var ys = route.Ys;
        var groundUnder = route.Ground;
        int shoreIdx = route.ShoreIdx;

        // ---- the drive, as laid down ----
        // Every point is sampled from the route decided above instead of being built
        // again with its own rules.
        Drive.Clear();
        for (int i = 0; i < plan.Count; i++)
            Drive.Add(new Vector3(plan[i].x, ys[i] + 0.035f, plan[i].z));
        // This is the default when no point over land stands more than 0.7 m above its ground.
        BridgeFrom = shoreIdx;
        // poles and signs the drive's line crossed are switched off
        if (route.Poles != null)
        {
            int off = 0;
            foreach (var p in route.Poles)
            {
                try { if (p != null && p.activeSelf) { p.SetActive(false); off++; } } catch { }
            }
            BaysideCore.Log.Msg($"Bayside: {off} pole(s)/sign(s) taken off the drive from Northtown.");
        }
        // slender props standing in the lane where the drive leaves the street are
        // taken out
        try
        {
            // Colliders on switched-off objects no longer take part in raycasts. Doing this before
            // SmoothJoin keeps these props out of the join's ground samples.
            string note = NudgeOff();
            if (note != null) BaysideCore.Log.Msg(note);
        }
        catch (Exception e) { BaysideCore.Log.Warning("Bayside: nudge " + e.Message); }
        // a route that goes round the houses has the small things along it moved off
        if (route.Land != null)
        {
            try
            {
                int off = Schedule2.Game.Roads.ClearSoft(route.Land, 5f);
                BaysideCore.Log.Msg($"Bayside: the drive goes round the houses ({route.Land.Count} turns){(off > 0 ? ", " + off + " small thing(s) moved off it" : "")}.");
            }
            catch { }
        }

        // ease the drive's first metres onto the street it leaves from
        try { SmoothJoin(); }
        catch (Exception e) { BaysideCore.Log.Warning("Bayside: join " + e.Message); }

        // ---- the bridge: from where the land ran out, over the gap, down onto the deck ----
        for (int i = 1; i <= shoreIdx; i++)
            if (ys[i] - groundUnder[i] > 0.7f) { BridgeFrom = Mathf.Max(1, i - 1); break; }
        BridgeTo = route.LandIdx;
        // BridgeFrom is one point before the first land point standing more than 0.7 m over its
        // ground, and never below 1. It is read after SmoothJoin, so it carries the eased height
        // when it falls within the join.
        PierEdge = Drive[BridgeFrom];

        // the gate is about 14 m along the drive from where the bridge starts
        GateIdx = BridgeFrom;
        float acc = 0f;
        // Distances are flat; if the drive runs out before 14 m, the gate stops at the
        // second-to-last point.
        for (int i = BridgeFrom + 1; i < Drive.Count - 1; i++) { acc += Vector3.Distance(Flat(Drive[i - 1]), Flat(Drive[i])); GateIdx = i; if (acc >= 14f) break; }

        float bridgeLen = route.Span;

        // ---- trees cleared along the drive over land, at every other point ----
        for (int i = 0; i <= shoreIdx; i += 2) S2_BS.PrivonorCommon.FortifyApi.AddTreeClearing("bayside_drive_" + i, plan[i], 3.5f);

        // ---- the ring the houses sit on ----
        Ring.Clear();
        int rs = 96;
        // 96 points, one every 3.75°. They sit 4 mm over the drive's 0.035 m raise, so the two
        // surfaces aren't at one height where they meet.
        for (int i = 0; i < rs; i++) Ring.Add(RingAt(i / (float)rs * Mathf.PI * 2f, H + 0.035f + 0.004f));

        BaysideCore.Log.Msg($"Bayside: the drive turns off the coast road at {Fmt(RoadStart)} ({(route.Blocked == 0 ? "clear" : route.Blocked + " in the way, first " + route.Why)}), {shoreIdx * 2f + 2.5f:0} m over land, bridge {bridgeLen:0} m, island top at {H:0.00}.");
        Perf.Time("BS.B.Ground", () => Ground.Build(Root.transform));
        Perf.Time("BS.B.Town", () => Town.Build(Root.transform));
        Perf.Time("BS.B.Nav", () => Nav.Build(Root));
        MapPaint.Request();
        try { Town.TrimShadows(Root); } catch (Exception e) { BaysideCore.Log.Msg("Bayside: shadow trim skipped (" + e.Message + ")."); }
        // Set only after everything else, so a throw on the way leaves it false.
        Built = true;
        BaysideCore.Log.Msg($"Bayside: the island is built ({Root.transform.childCount} parts, {(Time.realtimeSinceStartup - t0) * 1000f:0} ms).");
    }

    private const int Solid = -1;
    private static bool _devView;

    // ---- dev movement ----

    private static void DevKeys()
    {
        // The dev keys must be on and Ctrl held.
        if (!S2_BS.PrivonorCommon.FortifyApi.DevKeys || !(S2_BS.PrivonorCommon.FortifyApi.KeyHeld(KeyCode.LeftControl) || S2_BS.PrivonorCommon.FortifyApi.KeyHeld(KeyCode.RightControl))) return;
        if (S2_BS.PrivonorCommon.FortifyApi.KeyDown(KeyCode.Alpha6)) Jump(RoadStart - DriveDir * 3f + Vector3.up * .4f, RoadStart + DriveDir * 20f);
        if (S2_BS.PrivonorCommon.FortifyApi.KeyDown(KeyCode.Alpha5))
        {
            Jump(RingAt(AccessAngle + 0.4f, H) + Vector3.up * .4f, Centre + Vector3.up * H);
        }
        if (S2_BS.PrivonorCommon.FortifyApi.KeyDown(KeyCode.Alpha4))
        {
            if (_devView) { _devView = false; S2_BS.PrivonorCommon.FortifyApi.DevViewEnd(); }
            else
            {
                _devView = true; var o = new Vector3(Centre.x, H, Centre.z);
                S2_BS.PrivonorCommon.FortifyApi.DevView(o + (RoadStart - o) * .85f + Vector3.up * 75f, Vector3.Lerp(o, PierEdge, .35f));
            }
        }
    }

    internal static void Jump(Vector3 to, Vector3 face)
    {
        try
        {
            var pm = PlayerSingleton<PlayerMovement>.Instance;
            var d = face - to; d.y = 0;
            if (pm == null) return;
            // A target straight above or below gives no flat heading, so the player then faces +z.
            pm.Teleport(to, Quaternion.LookRotation(d.sqrMagnitude > .01f ? d.normalized : Vector3.forward, Vector3.up), true);
        }
        catch (Exception e) { BaysideCore.Log.Warning("Bayside dev jump: " + e.Message); }
    }

    public static void DevGui()
    {
        if (!Built || !S2_BS.PrivonorCommon.FortifyApi.DevKeys) return;
        try
        {
            var pl = Player.Local; if (pl == null) return;
            var p = pl.transform.position;
            var r = new Rect(10, 10, 1200, 24);
            S2_BS.PrivonorCommon.FortifyApi.UiText(r, $"Bayside dev: you {Fmt(p)}  sea {WaterY:0.00}  top {H:0.00}  Ctrl+6 drive, Ctrl+5 island, Ctrl+4 view, Ctrl+1 send nearest, Ctrl+Shift+1 resident home{(Nav.Baking ? "  (walkways being made)" : Nav.Ok ? "" : "  (no way on)")}",
                14, Color.white, TextAnchor.MiddleLeft, true);
        }
        catch { }
    }
}
