/*
 * Builds a small town on the island under one root transform and lights it at night. Build seeds a
 * fixed random generator, makes the shared materials, then builds in a set order: the drive with
 * its bridge, lamps, pavements and arch; the ring road; the shop; the park; the houses; the shore
 * trees; and the stopping spots. The order matters because later steps read footprints and corner
 * state that earlier steps write. Road pieces are strips laid along Island's point lines through
 * Offset, StripObj, Dashes and EdgeLines. Houses and trees are placed only where Fits, Overlaps,
 * RoadDist and InRock allow. Lamp lenses, lit windows, signs and spot lights go into static lists
 * that Update switches once a second and TrimShadows stops from casting shadows.
 */
using MelonLoader;
using S1API.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using S2_BS.PrivonorCommon;
using UnityEngine;
using System;
using System.Collections.Generic;

// Bayside's town: the drive and its bridge, the ring road, houses, a shop, a park,
// trees, streetlamps and signs, built from simple shapes. Lamps, windows and signs
// light up at night.

namespace BaysideMod;

internal static partial class Town
{
    /// <summary>
    /// Ground rectangle of something built: centre C, turn Yaw in degrees, width W and depth D in
    /// metres. Overlaps treats it as a circle of half its diagonal and ignores Yaw and the height
    /// of C.
    /// </summary>
    public struct Footprint { public Vector3 C; public float Yaw; public float W; public float D; }
    /// <summary>
    /// Filled through AddFootprint by the shop, the park and each house. Later placement tests read
    /// it, so anything built before a footprint is added cannot be kept clear of it.
    /// </summary>
    public static readonly List<Footprint> Footprints = new();

    /// <summary>
    /// Lamp lens renderers. Every lamp adds its lens here, whether or not it also got a real light.
    /// </summary>
    private static readonly List<Renderer> Lamps  = new();
    /// <summary>
    /// Spot lights from the lamps that have one. All start disabled, and Update turns on only those
    /// near the player at night.
    /// </summary>
    private static readonly List<Light>    Lights = new();
    /// <summary>
    /// Glass renderers that glow at night: house windows chosen as lit, plus the shop's windows and
    /// doors.
    /// </summary>
    private static readonly List<Renderer> Windows = new();
    /// <summary>
    /// Sign faces that switch from _signOff to _signOn at night.
    /// </summary>
    private static readonly List<Renderer> Signs   = new();
    /// <summary>
    /// Day or night state last applied to the lists above. It is only meaningful once _nightKnown
    /// is true.
    /// </summary>
    private static bool _night;
    /// <summary>
    /// False after Reset or Build, which makes the next Update re-apply materials even if night has
    /// not changed.
    /// </summary>
    private static bool _nightKnown;
    /// <summary>
    /// Unscaled time before which Update does nothing. Build sets it to 0 so the first Update after
    /// a build runs at once.
    /// </summary>
    private static float _checkAt;
    /// <summary>
    /// Seeded the same in every Build, so a rebuild gives the same layout as long as the calls draw
    /// from it in the same order. Any added or removed draw shifts every later house style, tree
    /// size and lit window.
    /// </summary>
    private static System.Random _rnd;
    /// <summary>
    /// Spot lights farther than this from the player stay off. Update compares squared distances,
    /// so 55 m is checked as 3025.
    /// </summary>
    private const float LightRange = 55f;
    /// <summary>
    /// BuildDrive sets this to 0 before making the drive's pavement corners, and BuildRing reads
    /// it. When it equals 2, the ring's outer kerb is drawn as an arc between the two stored
    /// angles.
    /// </summary>
    private static int _cornerCount;
    /// <summary>
    /// The two ring angles, in radians, where the drive's pavements meet the ring's outer kerb.
    /// BuildRing reads them only when _cornerCount is 2.
    /// </summary>
    private static readonly float[] _cornerAngles = new float[2];
    private const float CornerRadius = 5f;

    // shared materials
    private static Material _asphalt, _concrete, _curb, _line, _yellow, _dirt, _metal, _wood,
                            _brick, _hedge, _leaf, _leaf2, _palm, _trunk, _glass, _glassLit, _lampOff,
                            _lampOn, _stone, _waterMat, _white, _signOff, _signOn;
    /// <summary>
    /// Indexed by style % 9. Roof and door colours use (style*3+1) % 5 and (style*2+1) % 5. For
    /// style 4 that is wall 4, roof 13 % 5 = 3 and door 9 % 5 = 4.
    /// </summary>
    private static readonly Color[] WallCols = { new(0.93f,0.89f,0.78f), new(0.62f,0.75f,0.85f),
        new(0.66f,0.75f,0.62f), new(0.95f,0.86f,0.58f), new(0.92f,0.92f,0.90f), new(0.90f,0.64f,0.54f),
        new(0.76f,0.70f,0.83f), new(0.56f,0.63f,0.7f), new(0.68f,0.86f,0.77f) };
    private static readonly Color[] RoofCols = { new(0.24f,0.24f,0.26f), new(0.40f,0.26f,0.18f),
        new(0.52f,0.20f,0.16f), new(0.30f,0.36f,0.45f), new(0.26f,0.34f,0.28f) };
    private static readonly Color[] DoorCols = { new(0.15f,0.22f,0.40f), new(0.55f,0.12f,0.12f),
        new(0.10f,0.10f,0.10f), new(0.18f,0.38f,0.24f), new(0.93f,0.93f,0.9f) };

    /// <summary>
    /// The island's top height. Everything here is set on it as ground level.
    /// </summary>
    private static float H => Island.H;

    // Forget everything built, so nothing holds on to objects of an island that is rebuilt.
    public static void Reset()
    {
        // Plots keeps its own state, so it is cleared here together with this class's lists. Note
        // that Build does not clear Plots itself.
        Plots.Clear(); Footprints.Clear(); Lamps.Clear(); Lights.Clear();
        Windows.Clear(); Signs.Clear(); _nightKnown = false;
    }

    /// <summary>
    /// Creates every shared material. It must run before any of the Build steps, which read these
    /// fields. The three made by FortifyApi.Emissive are the night partners of _glass, _lampOff and
    /// _signOff, and Update swaps between the pairs.
    /// </summary>
    private static void Mats()
    {
        _asphalt = Shapes.M("asphalt", new Color(0.19f,0.19f,0.2f), 0.18f, 0f);
        _concrete = Shapes.M("concrete", new Color(0.6f,0.6f,0.58f), 0.12f, 0f);
        _curb = Shapes.M("curb", new Color(0.5f,0.5f,0.48f), 0.12f, 0f);
        _line = Shapes.M("line", new Color(0.66f,0.66f,0.63f), 0.2f, 0f);
        _yellow = Shapes.M("yellowline", new Color(0.84f,0.84f,0.82f), 0.2f, 0f);
        _dirt = Shapes.M("dirt", new Color(0.55f,0.47f,0.35f), 0.08f, 0f);
        _metal = Shapes.M("lampmetal", new Color(0.22f,0.24f,0.25f), 0.45f, 0.6f);
        _wood = Shapes.M("bench", new Color(0.45f,0.3f,0.18f), 0.2f, 0f);
        _brick = Shapes.M("brick", new Color(0.5f,0.25f,0.2f), 0.1f, 0f);
        _hedge = Shapes.M("hedge", new Color(0.18f,0.33f,0.16f), 0.1f, 0f);
        _leaf = Shapes.M("leaf", new Color(0.22f,0.40f,0.18f), 0.1f, 0f);
        _leaf2 = Shapes.M("leaf2", new Color(0.30f,0.47f,0.20f), 0.1f, 0f);
        _palm = Shapes.M("palm", new Color(0.26f,0.50f,0.22f), 0.15f, 0f);
        _trunk = Shapes.M("trunk", new Color(0.36f,0.26f,0.18f), 0.1f, 0f);
        _glass = Shapes.M("glass", new Color(0.16f,0.2f,0.25f), 0.85f, 0.1f);
        _glassLit = FortifyApi.Emissive("bs_glasslit", new Color(0.95f,0.8f,0.55f), new Color(1.6f,1.15f,0.6f), 0.6f);
        _lampOff = Shapes.M("lampoff", new Color(0.85f,0.85f,0.8f), 0.6f, 0f);
        _lampOn = FortifyApi.Emissive("bs_lampon", new Color(1f,0.92f,0.75f), new Color(3.2f,2.6f,1.6f), 0.6f);
        _stone = Shapes.M("stone", new Color(0.66f,0.64f,0.6f), 0.15f, 0f);
        _waterMat = Shapes.M("fountainwater", new Color(0.25f,0.45f,0.55f), 0.95f, 0.1f);
        _white = Shapes.M("trimwhite", new Color(0.93f,0.93f,0.9f), 0.25f, 0f);
        _signOff = Shapes.M("signoff", new Color(0.12f,0.36f,0.50f), 0.3f, 0f);
        _signOn = FortifyApi.Emissive("bs_signon", new(0.15f,0.5f,0.7f), new(0.25f,0.9f,1.3f), 0.4f);
    }

    public static void Build(Transform root)
    {
        // The fixed seed makes every rebuild lay out the same houses, styles and trees.
        _rnd = new System.Random(1999);
        _vanillaTrees = null;   // the terrain's prototypes / the world may have changed
        Mats();
        // Cleared before building so a rebuild does not keep renderers or footprints from the
        // previous island.
        Footprints.Clear(); Lamps.Clear(); Lights.Clear(); Windows.Clear(); Signs.Clear();

        // Three group objects under the root. Roads and houses go to two of them, and park, shore
        // and garden trees go to Greenery.
        var streets = Shapes.Obj(root, "Streets").transform;
        var homes = Shapes.Obj(root, "Homes").transform;
        var green = Shapes.Obj(root, "Greenery").transform;
        // Order matters here. BuildRing reads _cornerCount and _cornerAngles for its outer kerb,
        // and BuildDrive clears _cornerCount before making its corners. The shop and park also
        // record footprints before the houses and trees test against them.
        BuildDrive(streets);
        BuildRing(streets);
        BuildStore(homes);
        BuildPark(green);
        BuildHouses(homes, green);
        BuildShoreTrees(green);
        // Runs after every tree is planted, so it sees the trees from the park, the shore and the
        // houses' back gardens.
        Plots.ClearTrees(green);
        BuildSpots();
        // Together with the next line, this makes the next Update apply day or night materials to
        // the newly built renderers straight away.
        _nightKnown = false;
        _checkAt = 0f;
    }

    // A copy of a line moved sideways by d (positive is to the right) and up by dy.
    private static List<Vector3> Offset(System.Collections.Generic.IList<Vector3> pts, float d,
        bool closed, float dy = 0f)
    {
        // Each point moves along the right-hand normal of the direction from its previous to its
        // next neighbour. On an open line the ends use themselves as one neighbour, so the first
        // and last points follow their own segment. Example: points (0,0,0) and (0,0,10) with d =
        // 2 give (2,0,0) and (2,0,10).
        var outl = new List<Vector3>(pts.Count);
        int n = pts.Count;
        for (int i = 0; i < n; i++)
        {
            Vector3 a = pts[closed ? (i - 1 + n) % n : Mathf.Max(0, i - 1)];
            Vector3 b = pts[closed ? (i + 1) % n : Mathf.Min(n - 1, i + 1)];
            Vector3 dir = b - a; dir.y = 0;
            // Two neighbours in the same place on the ground give no direction, so forward is used
            // rather than dividing by zero.
            if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward;
            dir.Normalize();
            Vector3 side = new Vector3(dir.z, 0, -dir.x);     // to the right of the line
            outl.Add(pts[i] + side * d + Vector3.up * dy);
        }
        return outl;
    }

    /// <summary>
    /// Lays a flat strip of the given width and thickness along the points as one mesh object.
    /// Passing solid as false builds it without a collider.
    /// </summary>
    private static GameObject StripObj(Transform parent, string name, System.Collections.Generic.IList<Vector3> pts,
        float width, float thick, bool closed, Material m, bool solid = true)
        => Shapes.MeshObj(parent, name, Shapes.Strip(pts, width, thick, closed, 0.25f),
            new[] { m }, solid);

    // A white line along each edge of the road. On an open road the first and last 6 m are
    // left off, and `skip` leaves out any point it says to.
    private static void EdgeLines(Transform parent, List<Vector3> pts, bool closed, Func<Vector3, bool> skip)
    {
        // A line with fewer than two points has no edges to mark.
        if (pts == null || pts.Count < 2) return;
        Material m = Shapes.M("edge_white", new Color(0.84f, 0.84f, 0.82f), 0.3f, 0f);
        // distance along, so the ends of an open road can be left off
        float run = 0f; var along = new List<float> { 0f };
        for (int i = 1; i < pts.Count; i++) { run += Vector3.Distance(pts[i - 1], pts[i]); along.Add(run); }
        foreach (float e in new[] { -3.15f, 3.15f })
        {
            // Raised 15 mm so the paint sits above the road strip.
            var line = Offset(pts, e, closed, 0.015f);
            var seg = new List<Vector3>();
            // Emits the current run as a strip if it has at least two points, then starts a new
            // run. A single point left between skipped points is dropped.
            void Flush() { if (seg.Count >= 2) StripObj(parent, "EdgeLine", seg, 0.15f, 0.02f, false, m, false); seg = new(); }
            for (int i = 0; i < line.Count; i++)
            {
                // Example: on an open road 50 m long, a point 4 m in is dropped and so is one 44 m
                // in, because only 6 m are left after it. The painted line therefore runs from 6 m
                // to 44 m.
                bool keep = (closed || (along[i] >= 6f && run - along[i] >= 6f))
                          && (skip == null || !skip(line[i]));
                if (keep) seg.Add(line[i]); else Flush();
            }
            // On a closed loop, the last run is joined back to the first point only when a skip
            // test is given and it keeps that point.
            if (closed && seg.Count >= 2 && skip != null && !skip(line[0])) seg.Add(line[0]);
            Flush();
        }
    }

    private static void Dashes(Transform parent, System.Collections.Generic.IList<Vector3> pts, bool closed,
        Material m, float dash, float gap, float lift = 0.012f)
    {
        // Dashes continue across corners because phase carries the distance into the next segment.
        // Example with dash 2.4 and gap 2.6: on a 5 m segment the first dash starts 1.3 m in, the
        // next would start at 6.3 m, so phase becomes 1.3 and the next segment starts its first
        // dash 1.3 m in.
        int n = pts.Count;
        float phase = gap * 0.5f;                       // start half a gap in
        // A closed line also dashes the closing segment from the last point back to the first.
        for (int i = 0, pieces = closed ? n : n - 1; i < pieces; i++)
        {
            Vector3 a = pts[i], b = pts[(i + 1) % n];
            float seg = Vector3.Distance(a, b);
            float at = phase;
            while (at < seg)
            {
                // t is the dash's centre as a fraction of the segment. A dash that starts near the
                // end can stick out past the segment's end point.
                float t = (at + dash * 0.5f) / seg;
                var mid = Vector3.Lerp(a, b, t);
                Vector3 dir = b - a;
                float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                // The pitch follows the segment's slope so dashes lie flat on ramps and on the
                // bridge.
                float pitch = -Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg;
                FortifyApi.Part(parent, PrimitiveType.Cube, mid + Vector3.up * lift,
                    new Vector3(0.14f, 0.012f, dash), m, new Vector3(pitch, yaw, 0), false, "Dash");
                at += dash + gap;
            }
            phase = at - seg;
        }
    }

    // A copy of a path with its first `metres` cut off.
    private static List<Vector3> TrimStart(List<Vector3> path, float metres)
    {
        // In this case, and when the path is shorter than metres, the same list instance is
        // returned, not a copy.
        if (path == null || path.Count < 2) return path;
        float run = 0;
        for (int i = 1; i < path.Count; i++)
        {
            float seg = Vector3.Distance(path[i - 1], path[i]);
            if (run + seg >= metres)
            {
                // Example: points 0, 5 and 10 m along with metres = 7. At the second segment run
                // is 5, so t = (7-5)/5 = 0.4 and the new first point lies at 7 m, followed by the
                // 10 m point.
                var outl = new List<Vector3> { Vector3.Lerp(path[i - 1], path[i], seg > 0.001f ? (metres - run) / seg : 0f) };
                outl.AddRange(path.GetRange(i, path.Count - i));
                return outl.Count >= 2 ? outl : path;
            }
            run += seg;
        }
        return path;
    }

    // ----- roads ---------------------------------------------------------------------------------

    private static void BuildDrive(Transform parent)
    {
        // The drive's centre line, from the ring junction outwards. Its indices also mark where
        // the bridge begins and ends.
        List<Vector3> pts = Island.Drive;
        var road = Shapes.Obj(parent, "BaysideDrive").transform;

        // The road surface starts with the join onto the ring, then follows the drive.
        var surface = new List<Vector3>(Island.JoinProfile);
        surface.AddRange(pts);
        // Used only when join and drive together have fewer than two points.
        StripObj(road, "Road", surface.Count >= 2 ? surface : TrimStart(pts, 3.5f),
                 Island.RoadW, 0.3f, false, _asphalt);
        // The dashes and edge lines follow only the drive points, not the join section in front of
        // them.
        Dashes(road, pts, false, _yellow, 2.4f, 2.6f);
        EdgeLines(road, pts, false, null);

        // The bridge: a deck with walkways, parapets and rails, on pillars where it is over the water.
        var span = pts.GetRange(Island.BridgeFrom, Island.BridgeTo - Island.BridgeFrom + 1);
        var bridge = Shapes.Obj(road, "Bridge").transform;
        // The deck is 11.2 m wide and sits 2 cm below the road's centre line.
        StripObj(bridge, "Deck", Offset(span, 0f, false, -0.02f), 11.2f, 1.1f, false, _concrete, true);
        // The same walkway, parapet and rail are built on each side: walkway centre 4.35 m out,
        // parapet and rail 5.38 m out.
        foreach (float e in new[] { -1f, 1f })
        {
            StripObj(bridge, "Walkway", Offset(span, e * 4.35f, false, 0.14f), 1.7f, 0.3f, false, _curb, true);
            StripObj(bridge, "Parapet", Offset(span, e * 5.38f, false, 1.05f), 0.34f, 1.3f, false, _concrete, true);
            StripObj(bridge, "Rail", Offset(span, e * 5.38f, false, 1.12f), 0.42f, 0.07f, false, _metal, false);
        }
        // Starting high lets the first point over the water get pillars straight away.
        float since = 99;
        // The first and last bridge points are skipped because the direction below needs a
        // neighbour on each side.
        for (int i = 1; i < span.Count - 1; i++)
        {
            since += Vector3.Distance(span[i - 1], span[i]);
            var p = span[i];
            Vector3 o = p - Island.Centre; o.y = 0;
            // A point counts as over water when it is farther from the centre than 97% of the
            // shore radius at its angle. It must also be more than 4 m from the pier edge on the
            // ground, and at least 9 m along from the last pair of pillars.
            if (o.magnitude > Island.Shore(Island.Angle(p)) * 0.97f
                && Vector3.Distance(new Vector3(p.x, 0, p.z), new Vector3(Island.PierEdge.x, 0, Island.PierEdge.z)) > 4f
                && since >= 9f)                               // a pair of legs every ~9 m across the water
            {
                since = 0;
                Vector3 d = span[i + 1] - span[i - 1]; d.y = 0; d.Normalize();
                Vector3 sd = new Vector3(d.z, 0, -d.x);       // straddles the deck
                // Pillars reach from 1.1 m under the deck line to 6 m below the water. Each
                // cylinder is centred halfway between, with that span as its height.
                float top = p.y - 1.1f, bottom = Island.WaterY - 6f;
                float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                foreach (float s in new[] { -3.2f, 3.2f })
                    Shapes.Cyl(bridge, new Vector3(p.x, (top + bottom) * 0.5f, p.z) + sd * s, 0.55f,
                               top - bottom, _concrete, true, "Pillar");
                // The cap's 9.6 m length lies along its local x, which the road's yaw turns across
                // the deck, so it spans both pillars at ±3.2 m.
                Shapes.Box(bridge, new Vector3(p.x, top - 0.35f, p.z), new Vector3(9.6f, 0.7f, 1.4f),
                           _concrete, yaw, false, "Cap");
            }
        }

        // The first lamp goes at the first point at least 6 m along. Each later one is 15 m past
        // the point actually used, so long segments can stretch the spacing.
        float run = 0, next = 6;
        bool left = true;
        for (int i = 1; i < pts.Count; i++)
        {
            run += Vector3.Distance(pts[i - 1], pts[i]);
            if (run < next) continue;
            next = run + 15f;
            Vector3 dir = (pts[i] - pts[i - 1]); dir.y = 0; dir.Normalize();
            Vector3 side = new Vector3(dir.z, 0, -dir.x);
            bool onBridge = i >= Island.BridgeFrom && i <= Island.BridgeTo;
            // On the bridge a lamp stands on the parapet line, 5.38 m out and 1.05 m up. Elsewhere
            // it stands on the pavement, 4.7 m out.
            float gap = onBridge ? 5.38f : 4.7f;
            Vector3 lamp = pts[i] + (left ? -side : side) * gap + Vector3.up * (onBridge ? 1.05f : 0.12f);
            // The facing is the opposite of the side offset, so the lamp's arm reaches back over
            // the road. Whether it gets a real light depends on whether the point index is even,
            // not on which side it stands.
            Lamp(road, lamp, -(left ? -side : side), i % 2 == 0);
            left = !left;
        }

        // Pavement on both sides, before and after the bridge.
        var before = pts.GetRange(0, Island.BridgeFrom + 1);
        var after = pts.GetRange(Island.BridgeTo, pts.Count - Island.BridgeTo);
        before = TrimStart(before, 9f);          // the junction corner already has a pavement
        if (before.Count >= 2)
            foreach (float e in new[] { -1f, 1f })
                StripObj(road, "Pavement", Offset(before, e * 4.5f, false, 0.12f),
                         Island.WalkW, 0.4f, false, _curb, true);

        // Cleared before the corners are made, so BuildRing never sees a count from an earlier
        // build.
        _cornerCount = 0;
        if (after.Count >= 2)
        {
            foreach (float e in new[] { -1f, 1f })
            {
                var line = Offset(after, e * 4.5f, false, 0.12f);
                // A failing corner is only logged, and the pavement for that side is still built.
                try { Corner(road, after, e, line); } catch (Exception x) { MelonLogger.Warning("Bayside corner: " + x.Message); }
                if (line.Count >= 2)                              // stretched 1.2 m back at its start
                {
                    Vector3 d = line[0] - line[1]; d.y = 0;
                    if (d.sqrMagnitude > 1e-4f) line.Insert(0, line[0] + d.normalized * 1.2f);
                }
                StripObj(road, "Pavement", line, Island.WalkW, 0.4f, false, _curb, true);
            }
        }

        // The archway that says Bayside, about 9 m along the road. It is a child of the road so
        // PlaceArch can move all of it in one go.
        int ai = 0; float dist = 0;
        while (ai < pts.Count - 1 && dist < 9f) { dist += Vector3.Distance(pts[ai], pts[ai + 1]); ai++; }
        // Direction from the neighbours on either side of point ai, clamped at the ends. The arch
        // therefore lines up with the road's local heading.
        Vector3 pdir = pts[Mathf.Min(ai + 1, pts.Count - 1)] - pts[Mathf.Max(ai - 1, 0)]; pdir.y = 0; pdir.Normalize();
        Vector3 side2 = new Vector3(pdir.z, 0, -pdir.x);          // across the road
        float yawA = Mathf.Atan2(pdir.x, pdir.z) * Mathf.Rad2Deg;
        // Set 3.5 cm lower than the road point.
        Vector3 gate = pts[ai] - Vector3.up * 0.035f;
        // Added with worldPositionStays false, so the arch root takes the road object's transform.
        // Its parts are placed at world positions under it.
        var gateRoot = new GameObject("BS_Arch"); gateRoot.transform.SetParent(road, false);
        // Saved so that PlaceArch can later move the whole arch from its built position to a new
        // road point.
        _arch = gateRoot.transform; _archPivot = gate; _archYaw = yawA; _archIndex = ai;
        foreach (float e in new[] { -1f, 1f })
            Shapes.Box(_arch, gate + side2 * (e * 4.8f) + Vector3.up * 2.9f, new Vector3(0.45f, 5.8f, 0.45f), _metal, yawA, true, "ArchPost");
        Shapes.Box(_arch, gate + Vector3.up * 5.95f, new Vector3(10.2f, 1.25f, 0.3f), _signOff, yawA, false, "ArchBoard");
        // The board behind and this face both start with _signOff, but only this face joins Signs,
        // so only it lights up at night.
        var sign = Shapes.Box(_arch, gate + Vector3.up * 5.95f, new Vector3(9.8f, 1f, 0.34f), _signOff, yawA, false, "ArchFace");
        Signs.Add(sign.GetComponent<Renderer>());
        // The two texts sit 0.2 m in front of and behind the board's centre, turned 180 degrees
        // apart, so each side of the arch carries one of them.
        Text(_arch, "BAYSIDE",
             gate + Vector3.up * 5.95f - pdir * 0.2f,
             Quaternion.Euler(0, yawA + 180, 0), new Vector2(9.4f, 0.95f), Color.white);
        Text(_arch, "TO TOWN",
             gate + Vector3.up * 5.95f + pdir * 0.2f,
             Quaternion.Euler(0, yawA, 0), new Vector2(9.4f, 0.95f), Color.white);
        // If a road to avoid was given before this build, the arch is moved at once.
        if (AvoidLine != null) PlaceArch();
    }

    // If another road (AvoidLine) runs too close to the arch, PlaceArch moves the arch along the
    // first 140 m of the Bayside road to the first spot that is at least AvoidClear from that road
    // at its middle, and a little less at both of its posts.
    public static float AvoidClear = 12f;
    /// <summary>
    /// Root of the arch built by BuildDrive. It is null until a build has run.
    /// </summary>
    private static Transform _arch;
    /// <summary>
    /// The arch's middle on the road as built, in world space, with the arch's build-time turn.
    /// PlaceArch works from these values, not from the current transform.
    /// </summary>
    private static Vector3 _archPivot;
    private static float _archYaw;
    /// <summary>
    /// Drive index the arch was built at. PlaceArch starts its search here.
    /// </summary>
    private static int _archIndex;

    /// <summary>
    /// A line of points on the ground. When it is null or has fewer than two points, PlaceArch
    /// leaves the arch as built.
    /// </summary>
    public static List<Vector3> AvoidLine;

    // Shortest distance on the ground from a point to a line of points.
    private static float DistToLine(Vector3 p, List<Vector3> line)
    {
        // Heights are flattened to zero. A line with fewer than two points gives float.MaxValue,
        // which counts as clear.
        float best = float.MaxValue;
        for (int i = 1; i < line.Count; i++)
            best = Mathf.Min(best, Island.DistToSegment(new Vector3(p.x, 0, p.z),
                new Vector3(line[i - 1].x, 0, line[i - 1].z), new Vector3(line[i].x, 0, line[i].z)));
        return best;
    }

    public static string PlaceArch()
    {
        // Returns a message in every case, for the caller to show or log.
        if (_arch == null || AvoidLine == null || AvoidLine.Count < 2) return "arch: nothing to do";
        var pts = Island.Drive;
        if (pts.Count < 3) return "arch: no drive";
        // Only the first 140 m of the road from where the arch was built.
        int found = -1;
        float d = 0f;
        // The search only runs forward from the built index and goes as far as the second-to-last
        // point. It tests the built spot itself first, so an arch that is already clear gets found
        // at its own index.
        for (int i = Mathf.Max(1, _archIndex); i < pts.Count - 1; i++)
        {
            d += Vector3.Distance(pts[i - 1], pts[i]);
            if (d > 140f) break;
            Vector3 step = pts[i + 1] - pts[i - 1]; step.y = 0; step.Normalize();
            Vector3 across = new Vector3(step.z, 0, -step.x);
            // the arch spans the whole road, so look when it is clear on both hands too
            if (DistToLine(pts[i] + across * 5.2f, AvoidLine) >= AvoidClear - 4.6f
                && DistToLine(pts[i] - across * 5.2f, AvoidLine) >= AvoidClear - 4.6f
                && DistToLine(pts[i], AvoidLine) >= AvoidClear)
            { found = i; break; }
        }
        if (found < 0) return "arch: no clear spot on the first 140 m of the Bayside road, left where it was";

        // found is at least 1 here, so found - 1 is a valid index.
        Vector3 step2 = pts[Mathf.Min(found + 1, pts.Count - 1)] - pts[found - 1]; step2.y = 0; step2.Normalize();
        float newYaw = Mathf.Atan2(step2.x, step2.z) * Mathf.Rad2Deg;
        Vector3 newPivot = pts[found] - Vector3.up * 0.035f;
        Quaternion qN = Quaternion.Euler(0f, newYaw - _archYaw, 0f);
        // This sets the arch's transform rather than adding to it. It works from the pivot and yaw
        // saved at build time, so calling it again gives the same result. Since qN * _archPivot +
        // position equals newPivot, the built pivot lands on the new road point, turned by the change
        // in the road's heading.
        _arch.position = newPivot - qN * _archPivot;
        _arch.rotation = qN;
        return "Bayside arch moved " + Vector3.Distance(newPivot, _archPivot).ToString("0")
            + " m along the Bayside road, clear of the other road.";
    }

    // Where two segments cross, if they do.
    private static bool SegX(Vector3 p1, Vector3 p2, Vector3 q1, Vector3 q2, out float t, out float u)
    {
        // Both segments are taken on the ground (x and z). t is the position along p1 to p2 and u
        // along q1 to q2, both 0 to 1 when they cross. Example: p from (0,0) to (2,0) and q from
        // (1,-1) to (1,1) give den = 4 and t = u = 0.5.
        t = u = 0;
        float dx = p2.x - p1.x, dz = p2.z - p1.z, ex = q2.x - q1.x, ez = q2.z - q1.z;
        float den = dx * ez - dz * ex;
        // Parallel or nearly parallel segments are treated as not crossing.
        if (Mathf.Abs(den) < 1e-6f) return false;
        float rx = q1.x - p1.x, rz = q1.z - p1.z;
        t = (rx * ez - rz * ex) / den; u = (rx * dz - rz * dx) / den;
        return t >= 0 && t <= 1 && u >= 0 && u <= 1;
    }

    private static bool Meet(List<Vector3> dl, float e, out int seg, out float t, out float ang)
    {
        // Cuts the ring, shifted e along its normal, into 720 pieces of half a degree and crosses
        // each piece with every segment of dl. Of all the crossings, it keeps the one nearest
        // RingJoin on the ground. seg and t locate it on dl, and ang is the ring angle in radians.
        seg = -1; t = 0; ang = 0;
        float best = float.MaxValue;
        const int steps = 720;
        float dA = Mathf.PI * 2f / steps;
        for (int k = 0; k < steps; k++)
        {
            float a0 = k * dA, a1 = (k + 1) * dA;
            var c0 = Island.RingAt(a0, 0) + Island.RingNormal(a0) * e;
            var c1 = Island.RingAt(a1, 0) + Island.RingNormal(a1) * e;
            for (int i = 0; i + 1 < dl.Count; i++)
            {
                if (!SegX(dl[i], dl[i + 1], c0, c1, out float ti, out float u)) continue;
                var pt = Vector3.Lerp(dl[i], dl[i + 1], ti);
                float d = new Vector2(pt.x - Island.RingJoin.x, pt.z - Island.RingJoin.z).sqrMagnitude;
                if (d < best) { best = d; seg = i; t = ti; ang = Mathf.Lerp(a0, a1, u); }
            }
        }
        return seg >= 0;
    }

    private static void BuildRing(Transform parent)
    {
        var ring = Shapes.Obj(parent, "HarborLoop").transform;
        var ctr = Island.Ring;

        // The ring is closed, so its road strip and dashes also run over the closing segment.
        StripObj(ring, "Road", ctr, Island.RoadW, 0.3f, true, _asphalt);
        Dashes(ring, ctr, true, _yellow, 2.4f, 2.6f);
        // If there is no drive, a point far out of reach is used so the skip test below never
        // matches.
        Vector3 dEnd = Island.Drive.Count > 0 ? Island.Drive[Island.Drive.Count - 1] : Vector3.one * 99999f;
        // Edge lines leave a gap within 9 m of the drive's last point, where the drive runs onto
        // the ring.
        EdgeLines(ring, ctr, true, (q) => new Vector2(q.x - dEnd.x, q.z - dEnd.z).magnitude < 9f);

        float off = 4.5f;                    // kerb line, kept clear of the road edge
        // Inner and outer pavements sit 4.5 m to either side of the centre line, raised 0.116 m.
        // The inner one is a closed loop, while the outer one is built below as an open strip with
        // a gap at the junction.
        StripObj(ring, "PavementIn", Offset(ctr, -off, true, 0.116f), Island.WalkW, 0.4f, true, _curb);
        var outCurb = Offset(ctr, off, true, 0.116f);

        // The outer pavement starts at the point nearest the join and leaves a gap round it.
        int n = outCurb.Count, junctionAt = 0;
        float best = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            float d = Vector3.Distance(new Vector3(outCurb[i].x, 0, outCurb[i].z),
                                       new Vector3(Island.RingJoin.x, 0, Island.RingJoin.z));
            if (d < best) { best = d; junctionAt = i; }
        }
        var afterJunction = new List<Vector3>();
        // When the drive made both of its pavement corners, their angles mark where the outer kerb
        // should stop.
        if (_cornerCount == 2)
        {
            // three-way: the outer kerb is an arc round the rest of the ring, between the
            // two angles where the drive's pavements meet it
            float ang0 = Island.AccessAngle;
            // a1 and a2 are the corners' signed angles from the access angle, wrapped to within
            // half a turn. The arc runs from the larger one, the long way round, to the smaller
            // one plus a full turn. Example: corners at +0.2 and -0.2 rad around access 0 give an
            // arc from 0.2 to about 6.083 rad, drawn with 180 steps.
            float a1 = Mathf.DeltaAngle(ang0 * Mathf.Rad2Deg, _cornerAngles[0] * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            float a2 = Mathf.DeltaAngle(ang0 * Mathf.Rad2Deg, _cornerAngles[1] * Mathf.Rad2Deg) * Mathf.Deg2Rad;
            float s0 = ang0 + Mathf.Max(a1, a2), s1 = ang0 + Mathf.Min(a1, a2) + Mathf.PI * 2f;
            int steps = Mathf.Max(8, Mathf.CeilToInt((s1 - s0) / (Mathf.PI * 2) * 192));
            for (int i = 0; i <= steps; i++)
            {
                float ang = Mathf.Lerp(s0, s1, i / (float)steps);
                afterJunction.Add(Island.RingAt(ang, H + 0.039f + 0.116f) + Island.RingNormal(ang) * off);
            }
        }
        else
        for (int i = 0; i < n; i++)
        {
            // Starting at the vertex nearest the join and dropping every vertex within 8.1 m of it
            // gives one run that begins just past the gap and ends just before it. This is why the
            // strip is built open.
            int v = (junctionAt + i) % n;
            if (Vector3.Distance(new Vector3(outCurb[v].x, 0, outCurb[v].z),
                                 new Vector3(Island.RingJoin.x, 0, Island.RingJoin.z)) >= 8.1f)
                afterJunction.Add(outCurb[v]);
        }
        // A strip needs more than two points here. Otherwise no outer pavement is built.
        if (afterJunction.Count > 2)
            StripObj(ring, "PavementOut", afterJunction, Island.WalkW, 0.4f, false, _curb);

        // A lamp candidate comes at every 8th ring vertex. Its angle is i/n of a full turn, which
        // assumes the ring's vertices are evenly spaced by angle starting at 0. Those within 12°
        // of the access road are skipped, and every other one gets a real light.
        for (int i = 0; i < n; i += 8)
        {
            float ang = (float)i / n * Mathf.PI * 2;
            if (Mathf.Abs(Mathf.DeltaAngle(ang * Mathf.Rad2Deg, Island.AccessAngle * Mathf.Rad2Deg)) < 12f) continue; // keep away from the junction
            var nrm = Island.RingNormal(ang);
            Lamp(ring, Island.RingAt(ang, H + 0.12f) + nrm * 5.15f, -nrm, i / 8 % 2 == 0);
        }
    }

    // ----- street furniture ------------------------------------------------------------------

    private static void Lamp(Transform parent, Vector3 basePos, Vector3 facing, bool withLight)
    {
        // The lamp's local +z is turned to the flattened facing. The arm and head stick out about
        // 1.4 m that way.
        facing.y = 0; facing.Normalize();
        float yaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
        var lamp = Shapes.Obj(parent, "StreetLight").transform;
        lamp.position = basePos; lamp.rotation = Quaternion.Euler(0, yaw, 0);
        Shapes.Cyl(lamp, new Vector3(0, 0.25f, 0), 0.16f, 0.5f, _metal, false, "Foot");
        Shapes.Cyl(lamp, new Vector3(0, 3.1f, 0), 0.08f, 6.2f, _metal, true, "Pole");
        Shapes.Box(lamp, new Vector3(0, 6.15f, 0.7f), new Vector3(0.08f, 0.08f, 1.45f), _metal, 0, false, "Arm");
        Shapes.Box(lamp, new Vector3(0, 6.08f, 1.38f), new Vector3(0.42f, 0.16f, 0.62f), _metal, 0, false, "Hood");
        var bulb = Shapes.Box(lamp, new Vector3(0, 5.98f, 1.38f), new Vector3(0.34f, 0.06f, 0.52f), _lampOff, 0, false, "Lens");
        // Every lens is listed, even on lamps without a light, so all of them glow at night.
        Lamps.Add(bulb.GetComponent<Renderer>());
        if (!withLight) return;
        var lgo = Shapes.Obj(lamp, "Light");
        lgo.transform.localPosition = new Vector3(0, 5.8f, 1.38f);
        // A turn of 90 degrees about x points the spot straight down.
        lgo.transform.localRotation = Quaternion.Euler(90, 0, 0);
        var l = lgo.AddComponent<Light>();
        l.type = LightType.Spot; l.range = 17f; l.spotAngle = 120f;
        l.intensity = 3.2f; l.color = new Color(1f, 0.86f, 0.62f); l.shadows = LightShadows.None;
        // Starts off. Only Update turns it on, at night and near the player.
        l.enabled = false;
        Lights.Add(l);
    }

    private static void Bench(Transform parent, Vector3 pos, float yaw)
    {
        var b = Shapes.Obj(parent, "Bench").transform;
        b.position = pos; b.rotation = Quaternion.Euler(0, yaw, 0);
        Shapes.Box(b, new Vector3(0, 0.45f, 0), new Vector3(1.8f, 0.07f, 0.5f), _wood, 0, true, "Seat");
        Shapes.Box(b, new Vector3(0, 0.8f, -0.24f), new Vector3(1.8f, 0.4f, 0.06f), _wood, 0, false, "Back");
        foreach (float s in new[] { -0.75f, 0.75f })
            Shapes.Box(b, new Vector3(s, 0.22f, 0), new Vector3(0.07f, 0.45f, 0.45f), _metal, 0, false, "Leg");
    }

    // The game's own trees and palms, taken from the terrain's tree prototypes.
    private static List<GameObject> _vanillaTrees;

    private static List<GameObject> VanillaTrees()
    {
        // Cached between calls. Build clears the cache so each build scans the terrains again.
        if (_vanillaTrees != null) return _vanillaTrees;
        _vanillaTrees = new List<GameObject>();
        // Prefabs are kept unique by name across all active terrains.
        var names = new HashSet<string>();
        try
        {
            foreach (var t in Terrain.activeTerrains)
            {
                if (t == null || t.terrainData == null) continue;
                foreach (var proto in t.terrainData.treePrototypes)
                {
                    var prefab = proto?.prefab;
                    if (prefab == null || !names.Add(prefab.name)) continue;
                    // bushes, shrubs, grass, rocks, dead trees, stumps and logs are on the same
                    // prototype list but are not trees; and only things 3-40 m tall are kept
                    string n = prefab.name.ToLowerInvariant();
                    // A name is dropped if it contains any of these words anywhere, in any case,
                    // so even a longer word with "log" inside it excludes the prefab.
                    if (n.Contains("bush") || n.Contains("shrub") || n.Contains("grass")
                        || n.Contains("rock") || n.Contains("dead") || n.Contains("stump")
                        || n.Contains("log")) continue;
                    // b becomes the union of the world bounds of every renderer in the prefab,
                    // inactive ones included.
                    Bounds b = default;
                    bool has = false;
                    foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                        if (r != null) { if (!has) { b = r.bounds; has = true; } else b.Encapsulate(r.bounds); }
                    // A prefab is kept only if it has a renderer and its total height is above 3 m
                    // and below 40 m.
                    if (has && b.size.y > 3f && b.size.y < 40f) _vanillaTrees.Add(prefab);
                }
            }
        }
        catch (Exception e) { BaysideCore.Log?.Msg("Bayside: the game's trees couldn't be used (" + e.Message + "); using simple ones."); }
        // Only a non-empty result is logged. Prefabs collected before an exception stay in the
        // cached list.
        if (_vanillaTrees.Count > 0)
        {
            var listed = new List<string>();
            foreach (var p in _vanillaTrees) listed.Add(p.name);
            BaysideCore.Log?.Msg("Bayside: planting the game's own trees (" + string.Join(", ", listed) + ").");
        }
        return _vanillaTrees;
    }

    // Plant one of the game's trees.
    private static bool GameTree(Transform parent, Vector3 pos, float scale)
    {
        var prefabs = VanillaTrees();
        // False makes the caller build its own simple shape instead.
        if (prefabs.Count == 0) return false;
        try
        {
            // Draws twice from _rnd, once for the prefab and once for the turn, so what follows in
            // the build depends on this order.
            var src = prefabs[_rnd.Next(prefabs.Count)];
            var go = UnityEngine.Object.Instantiate(src, parent);
            go.name = "Tree (Bayside)";
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0, (float)_rnd.NextDouble() * 360f, 0);
            // Scales relative to the prefab's own scale, not to 1.
            go.transform.localScale = src.transform.localScale * scale;
            go.SetActive(true);
            // A tree with no collider anywhere in it gets a capsule 4 m tall, centred 2 m up so
            // its base is at the ground. The capsule is added on the tree's root and scales with
            // it.
            if (go.GetComponentInChildren<Collider>() == null)
            {
                var cap = go.AddComponent<CapsuleCollider>();
                cap.radius = 0.35f; cap.height = 4f; cap.center = new Vector3(0, 2f, 0);
            }
            return true;
        }
        catch { return false; }
    }

    private static void Tree(Transform parent, Vector3 pos, float scale)
    {
        // Simple tree: a trunk 2.6 m tall times scale, with three overlapping crowns in one of the
        // two leaf colours, chosen 50/50.
        if (GameTree(parent, pos, scale)) return;
        var t = Shapes.Obj(parent, "Tree").transform;
        t.position = pos; t.rotation = Quaternion.Euler(0, (float)_rnd.NextDouble() * 360f, 0);
        Shapes.Cyl(t, new Vector3(0, 1.3f * scale, 0), 0.17f * scale, 2.6f * scale, _trunk, true, "Trunk");
        var leaf = _rnd.NextDouble() < 0.5 ? _leaf : _leaf2;
        Shapes.Ball(t, new Vector3(0, 3.3f * scale, 0), new Vector3(3f, 2.6f, 3f) * scale, leaf, "Crown");
        Shapes.Ball(t, new Vector3(0.7f * scale, 2.8f * scale, 0.3f * scale), new Vector3(2f, 1.8f, 2f) * scale, leaf, "Crown");
        Shapes.Ball(t, new Vector3(-0.5f * scale, 3.9f * scale, -0.4f * scale), new Vector3(1.9f, 1.7f, 1.9f) * scale, leaf, "Crown");
    }

    private static void Palm(Transform parent, Vector3 pos, float scale)
    {
        // Simple palm. Its parts hang off a child tilted 6 to 16 degrees, so the whole palm leans.
        if (GameTree(parent, pos, scale)) return;
        var p = Shapes.Obj(parent, "Palm").transform;
        p.position = pos;
        float lean = 6f + (float)_rnd.NextDouble() * 10f;
        p.rotation = Quaternion.Euler(0, (float)_rnd.NextDouble() * 360f, 0);
        var top = Shapes.Obj(p, "Lean").transform;
        top.localRotation = Quaternion.Euler(lean, 0, 0);
        float h = 5.2f * scale;
        // Four stacked trunk pieces, each 7% thinner than the one below. Only the bottom one is
        // solid.
        for (int i = 0; i < 4; i++)
            Shapes.Cyl(top, new Vector3(0, h * (i + 0.5f) / 4f, 0), 0.16f * scale * (1f - i * 0.07f), h / 4f + 0.05f, _trunk, i == 0, "Trunk");
        // Seven fronds spread evenly around the top, about 51.4 degrees apart. Each blade is
        // tilted 24 degrees so it droops.
        for (int i = 0; i < 7; i++)
        {
            var fr = Shapes.Obj(top, "Frond").transform;
            fr.localPosition = new Vector3(0, h, 0);
            fr.localRotation = Quaternion.Euler(0, i * (360f / 7f), 0);
            var blade = Shapes.Box(fr, new Vector3(0, -0.35f * scale, 1.35f * scale),
                                   new Vector3(0.65f * scale, 0.05f, 2.8f * scale), _palm, 0, false, "Leaf");
            blade.transform.localRotation = Quaternion.Euler(24f, 0, 0);
        }
        Shapes.Ball(top, new Vector3(0, h, 0), Vector3.one * 0.5f * scale, _trunk, "Nuts");
    }

    private static bool Overlaps(Vector3 c, float w, float d, float pad)
    {
        // Both shapes are taken as circles of half their diagonal, with pad added to the new one.
        // Example: a 2 by 2 tree with pad 0.5 has r of about 1.91. Against the park's 5.4 by 5.4
        // footprint (about 3.82), it is blocked when the centres are closer than about 5.73 m.
        float r = 0.5f * Mathf.Sqrt(w * w + d * d) + pad;
        foreach (var f in Footprints)
        {
            float fr = 0.5f * Mathf.Sqrt(f.W * f.W + f.D * f.D);
            if (Vector3.Distance(new Vector3(c.x, 0, c.z), new Vector3(f.C.x, 0, f.C.z)) < r + fr) return true;
        }
        return false;
    }

    public static float RoadDist(Vector3 p)
    {
        // Combines the distance to the ring with the distance to every drive segment and returns
        // the smaller one.
        float best = float.MaxValue;
        int n = Island.Ring.Count;
        float a = Island.Angle(p);
        // The angle is mapped into 0 to 2π and then to the ring vertex at that fraction of the
        // loop. Only the 13 segments around it are checked. Example: n = 192 and a = π/2 give
        // centre 48, so segments 42 to 54 are checked.
        int centre = Mathf.RoundToInt((a < 0 ? a + Mathf.PI * 2 : a) / (Mathf.PI * 2) * n);
        for (int i = centre - 6; i <= centre + 6; i++)
        {
            // The double modulo wraps negative indices and indices past the end of the closed
            // ring.
            int j = ((i % n) + n) % n, k = (j + 1) % n;
            best = Mathf.Min(best, Island.DistToSegment(p, Island.Ring[j], Island.Ring[k]));
        }
        for (int i = 1; i < Island.Drive.Count; i++)
            best = Mathf.Min(best, Island.DistToSegment(p, Island.Drive[i - 1], Island.Drive[i]));
        return best;
    }

    // A lot fits if all its corners, sides and centre are on the island and away from the
    // roads, and nothing already built, raised ground or a solid object is in the way.
    private static bool Fits(Vector3 c, float yaw, float w, float d, float pad)
    {
        var q = Quaternion.Euler(0, yaw, 0);
        // Tests nine points: the four corners, the four side midpoints and the centre of the lot
        // grown by pad. sx and sz each run through -1, 0 and 1.
        for (int i = 0; i < 9; i++)
        {
            float sx = (i % 3 - 1), sz = (i / 3 - 1);
            Vector3 p = c + q * new Vector3(sx * (w * 0.5f + pad), 0, sz * (d * 0.5f + pad));
            if (!Island.OnTop(p, 0.8f)) return false;
            // Every sampled point must also be at least 5.9 m from any road centre line.
            if (RoadDist(p) < 5.9f) return false;
        }
        // not on top of a Bayside house or the park, and not in raised terrain or a solid object
        return !Overlaps(c, w, d, pad) && !InRock(c, q, w, d);
    }

    // Raised terrain, or a solid non-moving object that isn't Bayside's own, where a house
    // would be built.
    private static bool InRock(Vector3 c, Quaternion q, float w, float d)
    {
        try
        {
            // Checks a 5 by 5 grid over the lot grown by 1.5 m in each dimension. Ground more than
            // 0.4 m above H blocks the lot, and a NaN height is ignored.
            for (int i = 0; i < 25; i++)
            {
                Vector3 p = c + q * new Vector3(((i % 5) / 4f - 0.5f) * (w + 1.5f), 0, ((i / 5) / 4f - 0.5f) * (d + 1.5f));
                float g = Schedule2.Game.Roads.TerrainY(p.x, p.z);
                if (!float.IsNaN(g) && g > Island.H + 0.4f) return true;
            }
            // The box spans H + 0.5 to H + 6.5 vertically and reaches 0.8 m past the house on each
            // side. Objects lower than 0.5 m above the ground are not caught.
            var hits = Physics.OverlapBox(new Vector3(c.x, Island.H + 3.5f, c.z),
                new Vector3(w * 0.5f + 0.8f, 3f, d * 0.5f + 0.8f), q, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            foreach (var col in hits)
            {
                // Terrain is left to the height samples above, so it is skipped here.
                if (col == null || col.TryCast<TerrainCollider>() != null) continue;
                var root = col.transform.root;
                string rn = root != null ? root.name ?? "" : "";
                // Objects whose root name starts with Bayside, S2_ or BS_ never block. The arch's
                // root BS_Arch is one of these.
                if (rn.StartsWith("Bayside") || rn.StartsWith("S2_") || rn.StartsWith("BS_")) continue;
                // Colliders with no rigidbody, or with a kinematic one, block. Colliders on moving
                // bodies do not.
                if (col.attachedRigidbody == null || col.attachedRigidbody.isKinematic) return true;
            }
        }
        catch { }
        // Reached also after any exception, in which case the lot counts as clear.
        return false;
    }

    private static void AddFootprint(Vector3 c, float yaw, float w, float d)
        => Footprints.Add(new Footprint { C = c, Yaw = yaw, W = w, D = d });

    private static void Window(Transform parent, Vector3 at, Vector3 normal, float w, float h, bool lit)
    {
        // A normal mostly along x means a side wall, so the frame and pane are thin in x.
        // Otherwise they are thin in z.
        bool x = Mathf.Abs(normal.x) > 0.5f;
        Vector3 frame = x ? new Vector3(0.06f, h + 0.18f, w + 0.18f) : new Vector3(w + 0.18f, h + 0.18f, 0.06f);
        Vector3 pane = x ? new Vector3(0.05f, h, w) : new Vector3(w, h, 0.05f);
        // The frame is 0.18 m larger than the pane and sits 3 cm out from the wall. The glass sits
        // 5 cm out, in front of the frame.
        Shapes.Box(parent, at + normal * 0.03f, frame, _white, 0, false, "Frame");
        var glass = Shapes.Box(parent, at + normal * 0.05f, pane, _glass, 0, false, "Glass");
        // Only windows chosen as lit join Windows. The others stay dark glass at night.
        if (lit) Windows.Add(glass.GetComponent<Renderer>());
    }

    private static void House(Transform parent, Transform green, Vector3 c, float yaw, float w, float d, int style, float frontYard)
    {
        // Styles in Plots.Styles are built by Plots with the front yard added to the depth. The
        // footprint uses Plots' own size plus 3 m and ignores w and d.
        if (Array.IndexOf(Plots.Styles, style) >= 0)
        {
            Plots.Build(parent, c, yaw, w, d + frontYard, style, H);
            AddFootprint(new Vector3(c.x, H, c.z), yaw, Plots.W + 3f, Plots.D + 3f);
            return;
        }
        // Styles listed in Homes.Slots are built to their own plan.
        if (Array.IndexOf(Homes.Slots, style) >= 0)
        {
            // The same colour rules as the built-in house below. The footprint again uses Plots.W
            // and Plots.D plus 3 m.
            var wall = Shapes.M("wall" + (style % WallCols.Length), WallCols[style % WallCols.Length], 0.15f, 0f);
            var roof = Shapes.M("roof" + (style % RoofCols.Length), RoofCols[(style * 3 + 1) % RoofCols.Length], 0.2f, 0f);
            var door = Shapes.M("door" + (style % DoorCols.Length), DoorCols[(style * 2 + 1) % DoorCols.Length], 0.35f, 0f);
            Homes.Build(parent, c, yaw, w, d, frontYard, style, wall, roof, door, H);
            AddFootprint(new Vector3(c.x, H, c.z), yaw, Plots.W + 3f, Plots.D + 3f);
            return;
        }
        var house = Shapes.Obj(parent, "House").transform;
        house.position = new Vector3(c.x, H, c.z);
        house.rotation = Quaternion.Euler(0, yaw, 0);
        var wallMat = Shapes.M("wall" + style % WallCols.Length, WallCols[style % WallCols.Length], 0.15f, 0f);
        var roofMat = Shapes.M("roof" + style % RoofCols.Length, RoofCols[(style * 3 + 1) % RoofCols.Length], 0.2f, 0f);
        var doorMat = Shapes.M("door" + style % DoorCols.Length, DoorCols[(style * 2 + 1) % DoorCols.Length], 0.35f, 0f);

        // Everything about the house comes from style, which BuildHouses passes as its running
        // count. Example: style 6 is one storey (6 % 3 = 0), has a garage (6 % 4 = 2), has its
        // ridge along the depth (even) and has a chimney (6 % 3 is not 2).
        bool twoStorey = style % 3 == 1, hasGarage = style % 4 == 2 || style % 4 == 3;
        // Draws from _rnd once per house, giving three in four houses lit windows.
        bool ridgeAlong = style % 2 == 0, lit = _rnd.NextDouble() < 0.75;
        // An upper floor adds 2.6 m of wall. Everything sits on a 0.4 m slab.
        float wallH = twoStorey ? 5.8f : 3.2f, slab = 0.4f;

        Shapes.Box(house, new Vector3(0, slab * 0.5f, 0), new Vector3(w + 0.3f, slab, d + 0.3f), _concrete, 0, false, "Foundation");
        Shapes.Box(house, new Vector3(0, slab + wallH * 0.5f, 0), new Vector3(w, wallH, d), wallMat, 0, true, "Walls");
        Shapes.Box(house, new Vector3(0, slab + wallH - 0.08f, 0), new Vector3(w + 0.1f, 0.16f, d + 0.1f), _white, 0, false, "Fascia");

        // With the ridge along the depth, the roof mesh is made with depth first and turned 90
        // degrees, and its height is 0.38 d. Otherwise it is 0.36 w. Example: w 9.5 and d 7.6 give
        // 2.89 m or 3.42 m.
        float roofH = ridgeAlong ? d * 0.38f : w * 0.36f;
        var roofMesh = ridgeAlong ? Shapes.GableRoof(d, w, roofH, 0.45f) : Shapes.GableRoof(w, d, roofH, 0.45f);
        var roofGo = Shapes.MeshObj(house, "Roof", roofMesh, new[] { roofMat, wallMat }, false);
        roofGo.transform.localPosition = new Vector3(0, slab + wallH, 0);
        if (ridgeAlong) roofGo.transform.localRotation = Quaternion.Euler(0, 90, 0);

        // Styles with style % 3 == 2 get no chimney. The chimney rises 0.9 m above the roof's
        // height, centred at 55% of it.
        if (style % 3 != 2)
            Shapes.Box(house, new Vector3(w * 0.28f, slab + wallH + roofH * 0.55f, -d * 0.15f), new Vector3(0.7f, roofH + 0.9f, 0.7f), _brick, 0, false, "Chimney");

        // Front door
        float doorX = hasGarage ? -w * 0.15f : 0f, fz = d * 0.5f;
        Shapes.Box(house, new Vector3(doorX, slab + 1.08f, fz + 0.02f), new Vector3(1.3f, 2.3f, 0.05f), _white, 0, false, "DoorFrame");
        Shapes.Box(house, new Vector3(doorX, slab + 1.03f, fz + 0.05f), new Vector3(1f, 2.06f, 0.06f), doorMat, 0, false, "Door");
        Shapes.Box(house, new Vector3(doorX + 0.36f, slab + 1f, fz + 0.1f), new Vector3(0.07f, 0.07f, 0.06f), _yellow, 0, false, "Knob");
        Shapes.Box(house, new Vector3(doorX, 0.2f, fz + 0.7f), new Vector3(2f, 0.4f, 1.2f), _concrete, 0, true, "Step");
        // Only one-storey houses get a porch roof on two posts.
        if (!twoStorey)
        {
            Shapes.Box(house, new Vector3(doorX, slab + 2.55f, fz + 0.85f), new Vector3(2.6f, 0.12f, 1.7f), _white, 0, false, "PorchRoof");
            foreach (float e in new[] { -1.15f, 1.15f })
                Shapes.Box(house, new Vector3(doorX + e, slab + 1.27f, fz + 1.55f), new Vector3(0.12f, 2.55f, 0.12f), _white, 0, false, "PorchPost");
        }

        // Windows
        foreach (float x in hasGarage ? new[] { -w * 0.38f, w * 0.12f } : new[] { -w * 0.3f, w * 0.3f })
            Window(house, new Vector3(x, slab + 1.6f, fz), Vector3.forward, 1.3f, 1.25f, lit);
        // Upper windows go left, above the door and right. The one above the door is never lit.
        if (twoStorey)
            foreach (float x in new[] { -w * 0.3f, doorX, w * 0.3f })
                Window(house, new Vector3(x, slab + 4.3f, fz), Vector3.forward, 1.2f, 1.15f, lit && x != doorX);
        // Side windows go on both walls, or only on the left one when the garage stands against
        // the right. They never light up.
        foreach (float s in new[] { -1f, 1f })
            if (!hasGarage || s < 0)
            {
                Window(house, new Vector3(s * w * 0.5f, slab + 1.6f, -d * 0.12f), new Vector3(s, 0, 0), 1.1f, 1.15f, false);
                if (twoStorey) Window(house, new Vector3(s * w * 0.5f, slab + 4.3f, -d * 0.12f), new Vector3(s, 0, 0), 1.1f, 1.1f, false);
            }
        // Of the two back windows, only the left one can be lit.
        foreach (float x in new[] { -w * 0.25f, w * 0.25f })
            Window(house, new Vector3(x, slab + 1.6f, -fz), Vector3.back, 1.2f, 1.15f, lit && x < 0);

        // Garage door, with the driveway it opens onto
        float garageX = w * 0.5f + 1.9f;
        if (hasGarage)
        {
            Shapes.Box(house, new Vector3(garageX, slab + 1.45f, -0.3f), new Vector3(3.8f, 2.9f, d - 0.6f), wallMat, 0, true, "Garage");
            Shapes.Box(house, new Vector3(garageX, slab + 2.95f, -0.3f), new Vector3(4.1f, 0.18f, d - 0.3f), roofMat, 0, false, "GarageRoof");
            Shapes.Box(house, new Vector3(garageX, slab + 1.15f, fz - 0.3f + 0.03f), new Vector3(3f, 2.3f, 0.06f), _white, 0, false, "GarageDoor");
            for (int p = 1; p < 4; p++)
                Shapes.Box(house, new Vector3(garageX, slab + 0.02f + p * 0.58f, fz - 0.3f + 0.07f), new Vector3(3f, 0.03f, 0.02f), _concrete, 0, false, "Panel");
            // The driveway runs from just behind the garage's front across the whole front yard,
            // ending 0.5 m past it.
            Shapes.Box(house, new Vector3(garageX, 0.03f, fz - 0.3f + frontYard * 0.5f + 0.4f), new Vector3(3.2f, 0.06f, frontYard + 0.8f), _concrete, 0, false, "Driveway");
        }

        // Front path, a mailbox beside it, and a hedge along the garden's sides
        Shapes.Box(house, new Vector3(doorX, 0.03f, fz + 1.3f + (frontYard - 1.3f) * 0.5f), new Vector3(1.2f, 0.06f, frontYard - 1.3f + 0.3f), _concrete, 0, false, "Path");
        // The mailbox stands 1.3 m left of the door and 0.5 m inside the yard's edge.
        float mx = doorX - 1.3f;
        Shapes.Box(house, new Vector3(mx, 0.55f, fz + frontYard - 0.5f), new Vector3(0.08f, 1.1f, 0.08f), _wood, 0, false, "MailPost");
        Shapes.Box(house, new Vector3(mx, 1.18f, fz + frontYard - 0.5f), new Vector3(0.26f, 0.26f, 0.46f), doorMat, 0, false, "Mailbox");

        // Hedges run from the back wall to 1 m short of the yard's edge, 1.4 m out from each side
        // wall. The right hedge is left out where the garage is.
        float hs = -d * 0.5f;
        float he = fz + frontYard - 1f;
        Shapes.Box(house, new Vector3(-w * 0.5f - 1.4f, 0.45f, (hs + he) * 0.5f), new Vector3(0.7f, 0.9f, he - hs), _hedge, 0, true, "Hedge");
        if (!hasGarage) Shapes.Box(house, new Vector3(w * 0.5f + 1.4f, 0.45f, (hs + he) * 0.5f), new Vector3(0.7f, 0.9f, he - hs), _hedge, 0, true, "Hedge");

        // One tree behind the house
        Vector3 far = house.TransformPoint(new Vector3(w * 0.15f, 0, -d * 0.5f - 2.6f));
        far.y = H;
        if (Island.OnTop(far, 1.5f))
            Tree(green, far, 0.85f + (float)_rnd.NextDouble() * 0.35f);

        // The footprint covers the house plus any garage, with its centre moved 1.9 m toward the
        // garage. The front yard is not included.
        float fw = w + (hasGarage ? 3.8f : 0f);
        float off = hasGarage ? 1.9f : 0f;
        AddFootprint(house.TransformPoint(new Vector3(off, 0, 0)), yaw, fw, d);
    }

    private static void BuildHouses(Transform parent, Transform green)
    {
        int built = 0;
        float pavementEdge = 5.5f;
        const float frontYard = 6f;
        // next is the distance along the ring at which the next lot is tried, so the
        // first try comes 6 m in.
        float run = 0, next = frontYard;
        // Walks the ring in 720 angle steps, adding up the distance on the ground, and tries a lot
        // whenever that distance reaches next.
        Vector3 last = Island.RingAt(0, 0);
        const int steps = 720;
        for (int k = 1; k <= steps; k++)
        {
            float a = k / (float)steps * Mathf.PI * 2f;
            var p = Island.RingAt(a, 0);
            run += Vector3.Distance(p, last);
            last = p;
            if (run < next) continue;
            // Nothing is built within 16 degrees of the access road.
            if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, Island.AccessAngle * Mathf.Rad2Deg)) < 16f) continue;

            var normal = Island.RingNormal(a);
            // The house's front (local +z) points along -normal, back across the road.
            float yaw = Mathf.Atan2(-normal.x, -normal.z) * Mathf.Rad2Deg;

            bool placed = false;
            // three lot sizes on the outer side of the ring, largest first; the first that fits is built
            foreach (var s in new (float, float, float)[] {
                    (9.5f + (built % 3), 7.6f, 3.6f),
                    (8.6f, 7f, 3f),
                    (8f, 6.6f, 2.6f) })
            {
                var (w, d, setback) = s;
                // The front wall is pavementEdge + setback from the centre line, so the front yard
                // exactly fills the setback. With the first size, the house centre is 5.5 + 3.6 +
                // 3.8 = 12.9 m out.
                Vector3 c = p + normal * (pavementEdge + setback + d * 0.5f);
                // Uses the same rule as House applies to style, because built is passed as the
                // style.
                bool hasGarage = built % 4 == 2 || built % 4 == 3;
                float width = w + (hasGarage ? 3.8f : 0f);
                // The lot centre moves 1.9 m toward any garage and 1.2 m back, covering the garage
                // and the garden tree.
                Vector3 at = c + Quaternion.Euler(0, yaw, 0) * new Vector3(hasGarage ? 1.9f : 0f, 0, -1.2f);  // lot centre
                // The lot is grown by 2.8 m in width and 2.4 m in depth, plus 0.4 m padding,
                // before the fit test.
                if (!Fits(at, yaw, width + 2.8f, d + 2.4f, 0.4f)) continue;
                House(parent, green, c, yaw, w, d, built, setback);
                placed = true;
                break;
            }
            if (placed)
            {
                built++;
                // After a house, the walk skips 15.5 m before trying again.
                next = run + 15.5f;   // kept clear of the next house
                continue;
            }
            // When no size fitted, the walk tries again 2 m further on.
            next = run + 2f;              // nothing fitted here, look a little further on
        }

        // And a few on the inner side of the ring at set angles, away from the access road and
        // clear of the park in the middle.
        foreach (float deg in new[] { 98f, 122f, 146f, 214f, 238f, 262f, 286f, 310f, 334f, 26f })
        {
            float a = deg * Mathf.Deg2Rad;
            // Angles within 30 degrees of the access road are skipped, which also keeps these
            // houses clear of the shop.
            if (Mathf.Abs(Mathf.DeltaAngle(deg, Island.AccessAngle * Mathf.Rad2Deg)) < 30f) continue;
            var p = Island.RingAt(a, 0);
            var normal = Island.RingNormal(a);
            // These fronts face along +normal, outwards toward the ring road from the inner side.
            float yaw = Mathf.Atan2(normal.x, normal.z) * Mathf.Rad2Deg;
            // the larger lot first; if it doesn't fit, the smaller one
            foreach (var (w, d, setback) in new (float, float, float)[] { (8.6f, 7f, 3f), (8f, 6.4f, 2.4f) })
            {
                Vector3 c = p - normal * (pavementEdge + setback + d * 0.5f);
                bool hasGarage = built % 4 == 2 || built % 4 == 3;
                float width = w + (hasGarage ? 3.8f : 0f);
                Vector3 at = c + Quaternion.Euler(0, yaw, 0) * new Vector3(hasGarage ? 1.9f : 0f, 0, -1.2f);
                // A lot must stay at least 13 m plus half its larger side from the centre.
                // Example: width 8.6 and depth 7 need 17.3 m.
                if (Vector3.Distance(new Vector3(at.x, 0, at.z), new Vector3(Island.Centre.x, 0, Island.Centre.z))
                        < 13f + Mathf.Max(width, d) * 0.5f) continue;
                if (!Fits(at, yaw, width + 2.8f, d + 2.4f, 0.4f)) continue;
                House(parent, green, c, yaw, w, d, built, setback);
                // The same count continues from the outer houses, so styles keep cycling.
                built++;
                break;
            }
        }
        BaysideCore.Log.Msg($"Bayside: {built} houses.");
    }

    // ----- shop ----------------------------------------------------------------------------------

    private static void BuildStore(Transform parent)
    {
        // at the access road, on the inner side of the ring, set back behind its pavement
        float ang = Island.AccessAngle;
        var normal = Island.RingNormal(ang);
        float w = 15f, d = 10f;
        // 5.5 m to the pavement's edge, 2.5 m of forecourt space, then half the depth: 13 m in
        // from the centre line.
        float back = 5.5f + 2.5f + d * 0.5f;
        Vector3 c = Island.RingAt(ang, 0) - normal * back;
        // The shop's front (local +z) faces along +normal, out toward the ring.
        float yaw = Mathf.Atan2(normal.x, normal.z) * Mathf.Rad2Deg;

        var store = Shapes.Obj(parent, "BaysideMart").transform;
        store.position = new Vector3(c.x, H, c.z);
        store.rotation = Quaternion.Euler(0, yaw, 0);
        var wall = Shapes.M("storewall", new Color(0.86f,0.84f,0.80f), 0.2f, 0f);
        var accent = Shapes.M("storeaccent", new Color(0.12f,0.45f,0.55f), 0.3f, 0f);

        Shapes.Box(store, new Vector3(0, 0.15f, 0), new Vector3(w + 0.4f, 0.3f, d + 0.4f), _concrete, 0, false, "Slab");
        Shapes.Box(store, new Vector3(0, 2.7f, 0), new Vector3(w, 4.8f, d), wall, 0, true, "Walls");
        Shapes.Box(store, new Vector3(0, 5.25f, 0), new Vector3(w + 0.3f, 0.3f, d + 0.3f), _asphalt, 0, false, "Roof");
        Shapes.Box(store, new Vector3(0, 5f, d * 0.5f + 0.04f), new Vector3(w + 0.1f, 0.5f, 0.1f), accent, 0, false, "Band");
        float fz = d * 0.5f;
        foreach (float x in new[] { -4.4f, 4.4f })
        {
            Shapes.Box(store, new Vector3(x, 1.75f, fz + 0.02f), new Vector3(5.2f, 2.5f, 0.06f), _metal, 0, false, "ShopFrame");
            var win = Shapes.Box(store, new Vector3(x, 1.75f, fz + 0.05f), new Vector3(5f, 2.3f, 0.05f), _glass, 0, false, "ShopWindow");
            // The shop's windows and doors are always listed, so unlike house windows they light
            // up every night.
            Windows.Add(win.GetComponent<Renderer>());
        }
        Shapes.Box(store, new Vector3(0, 1.45f, fz + 0.02f), new Vector3(2.4f, 2.5f, 0.06f), _metal, 0, false, "DoorFrame");
        var doors = Shapes.Box(store, new Vector3(0, 1.4f, fz + 0.05f), new Vector3(2.2f, 2.3f, 0.05f), _glass, 0, false, "Doors");
        Windows.Add(doors.GetComponent<Renderer>());
        Shapes.Box(store, new Vector3(0, 3.25f, fz + 0.8f), new Vector3(w - 0.6f, 0.1f, 1.7f), accent, 0, false, "Awning").transform.localRotation = Quaternion.Euler(-14, 0, 0);
        var sign = Shapes.Box(store, new Vector3(0, 4.15f, fz + 0.12f), new Vector3(8.6f, 1.1f, 0.14f), _signOff, 0, false, "Sign");
        Signs.Add(sign.GetComponent<Renderer>());
        // Given a world position and rotation, because Text sets world position and rotation after
        // parenting.
        Text(store, "BAYSIDE MART", store.TransformPoint(new Vector3(0, 4.15f, fz + 0.21f)), store.rotation,
             new Vector2(8.2f, 0.9f), Color.white);
        Shapes.Box(store, new Vector3(-w * 0.5f + 1f, 0.8f, fz + 0.8f), new Vector3(1.4f, 1.3f, 0.8f), _white, 0, true, "IceBox");
        Shapes.Box(store, new Vector3(w * 0.5f - 0.8f, 0.55f, fz + 0.7f), new Vector3(0.7f, 1f, 0.7f), Shapes.M("bin", new Color(0.18f, 0.32f, 0.22f), 0.3f, 0f), 0, true, "Bin");
        Bench(store, store.TransformPoint(new Vector3(w * 0.5f - 2.6f, 0, fz + 1.1f)), yaw + 180);
        Shapes.Box(store, new Vector3(0, 0.03f, fz + 1.3f), new Vector3(w, 0.06f, 2.6f), _concrete, 0, false, "Forecourt");
        // Recorded before the houses are built, so they keep clear of the shop. The forecourt and
        // awning are not included.
        AddFootprint(c, yaw, w, d);
    }

    // ----- the park in the middle of the island -----------------------------------------------

    private static void BuildPark(Transform parent)
    {
        // a fountain in the middle with a ring path round it, walks out towards the ring road
        // (except one that would pass by the access road), benches, lamps and trees.
        var c = new Vector3(Island.Centre.x, H, Island.Centre.z);
        var park = Shapes.Obj(parent, "Park").transform;
        // Fountain pieces stacked from the ground at the centre: basin, water, column, bowl, bowl
        // water.
        Shapes.Cyl(park, c + Vector3.up * 0.3f, 2.7f, 0.6f, _stone, true, "Basin");
        Shapes.Cyl(park, c + Vector3.up * 0.56f, 2.4f, 0.06f, _waterMat, false, "Water");
        Shapes.Cyl(park, c + Vector3.up * 1.2f, 0.32f, 1.6f, _stone, false, "Column");
        Shapes.Cyl(park, c + Vector3.up * 1.95f, 0.95f, 0.22f, _stone, false, "Bowl");
        Shapes.Cyl(park, c + Vector3.up * 2.07f, 0.8f, 0.04f, _waterMat, false, "BowlWater");

        var path = new List<Vector3>();
        // A closed loop of 48 points, 5.6 m round the centre.
        for (int s = 0; s < 48; s++) path.Add(Island.At(s / 48f * Mathf.PI * 2f, 5.6f, H + 0.025f));
        StripObj(park, "Path", path, 1.8f, 0.06f, true, _dirt, false);
        // Walks run from 6.4 m out to 5.3 m inside the ring's centre line, at four angles.
        foreach (float deg in new[] { 0f, 90f, 180f, 270f })
        {
            float ang = deg * Mathf.Deg2Rad;
            var a = Island.At(ang, 6.4f, H + 0.022f);
            var b = Island.RingAt(ang, 0) - Island.RingNormal(ang) * 5.3f;
            b.y = H + 0.022f;
            // 13 m in from the ring at the access angle, the same spot where BuildStore puts the
            // shop's centre.
            var access = Island.RingAt(Island.AccessAngle, 0) - Island.RingNormal(Island.AccessAngle) * 13f;
            bool crosses = false;
            // a walk that passes within 9.5 m of the spot by the access road is left out
            for (int k = 0; k <= 10; k++)
            {
                var m = Vector3.Lerp(a, b, k / 10f);
                if (new Vector2(m.x - access.x, m.z - access.z).magnitude < 9.5f) { crosses = true; break; }
            }
            if (!crosses)
                StripObj(park, "Path", new List<Vector3> { a, b }, 1.6f, 0.06f, false, _dirt, false);
        }

        foreach (float deg in new[] { 45f, 135f, 225f, 315f })
        {
            var p = Island.At(deg * Mathf.Deg2Rad, 6.9f, H);
            // Each bench at 6.9 m is turned toward the fountain. A stopping spot goes 6 m out at
            // the same angle.
            Bench(park, p, Mathf.Atan2(c.x - p.x, c.z - p.z) * Mathf.Rad2Deg);
            Island.Spots.Add(Island.At(deg * Mathf.Deg2Rad, 6f, H + 0.05f));
        }
        foreach (float deg in new[] { 20f, 160f, 200f, 340f })
        {
            var p = Island.At(deg * Mathf.Deg2Rad, 7.2f, H);
            // Lamps face the centre. Only those at 20 and 200 degrees get a real light.
            Lamp(park, p, (c - p).normalized, deg == 20f || deg == 200f);
        }
        for (int i = 0; i < 20; i++)
        {
            float ang = i / 20f * Mathf.PI * 2f + 0.17f;
            // Twenty trees, starting 0.17 rad round, alternate between 9.2 m and 11.6 m out, plus
            // up to 1.6 m of random jitter. The random draws happen even for trees that are then
            // skipped.
            var p = Island.At(ang, 9.2f + (i % 2 == 0 ? 0f : 2.4f) + (float)_rnd.NextDouble() * 1.6f, H);
            if (RoadDist(p) < 7f) continue;
            if (Overlaps(p, 2, 2, 0.5f)) continue;
            Tree(park, p, 0.9f + (float)_rnd.NextDouble() * 0.4f);
        }
        // Added after the park's own trees, so they are not tested against it. Houses and shore
        // trees are.
        AddFootprint(c, 0, 5.4f, 5.4f);
    }

    private static void BuildShoreTrees(Transform parent)
    {
        // just inside the shoreline, away from the roads
        for (int i = 0; i < 64; i++)
        {
            // 64 angles, each moved by up to 0.05 rad.
            float a = i / 64f * Mathf.PI * 2f + (float)_rnd.NextDouble() * 0.05f;
            if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, Island.AccessAngle * Mathf.Rad2Deg)) < 10f) continue;
            // Trees go between 80.5% and 83.5% of the shore radius at that angle.
            float r = Island.Shore(a) * (0.835f - (float)_rnd.NextDouble() * 0.03f);
            var p = Island.At(a, r, H);
            if (Overlaps(p, 1.5f, 1.5f, 0.6f)) continue;
            if (RoadDist(p) < 6.5f) continue;
            // Even indices get palms and indices with i % 4 == 1 get trees, so at most 32 palms
            // and 16 trees, with every fourth place left empty.
            if (i % 2 == 0) Palm(parent, p, 0.85f + (float)_rnd.NextDouble() * 0.4f);
            else if (i % 4 == 1) Tree(parent, p, 0.8f + (float)_rnd.NextDouble() * 0.3f);
        }
    }

    // Spots on the ring's pavement where people can stop: round the outer kerb away from the
    // access road, and one on the inner kerb just past it.
    private static void BuildSpots()
    {
        // 16 stopping spots on the outer kerb line, 4.5 m out, skipping those within 14 degrees of
        // the access road.
        float off = 4.5f;
        for (int i = 0; i < 16; i++)
        {
            float a = i / 16f * Mathf.PI * 2f + 0.1f;
            if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, Island.AccessAngle * Mathf.Rad2Deg)) < 14f)
                continue;
            Island.Spots.Add(Island.RingAt(a, H + 0.2f) + Island.RingNormal(a) * off);
        }
        // One more on the inner kerb, 0.18 rad (about 10 degrees) past the access angle.
        float on = Island.AccessAngle + 0.18f;
        Island.Spots.Add(Island.RingAt(on, H + 0.2f) - Island.RingNormal(on) * off);
    }

    // ----- signs that actually spell things -------------------------------------------------

    private static void Text(Transform parent, string text, Vector3 pos, Quaternion rot, Vector2 size, Color col)
    {
        try
        {
            var go = new GameObject("Text");
            // Parented keeping world position, then placed in world space.
            go.transform.SetParent(parent, true);
            go.transform.position = pos;
            // Turned a further 180 degrees about y relative to rot.
            go.transform.rotation = rot * Quaternion.Euler(0, 180, 0);
            var t = go.AddComponent<Il2CppTMPro.TextMeshPro>();
            t.text = text;
            // Auto-sizing shrinks or grows the text between 0.5 and 40 so it fits the size box.
            t.enableAutoSizing = true; t.fontSizeMin = 0.5f; t.fontSizeMax = 40f;
            t.alignment = Il2CppTMPro.TextAlignmentOptions.Center;
            t.color = col; t.fontStyle = Il2CppTMPro.FontStyles.Bold;
            t.rectTransform.sizeDelta = size;
        }
        catch (Exception e) { BaysideCore.Log.Msg("Bayside: sign text skipped (" + e.Message + ")."); }
    }

    // ----- night: lamps, windows and signs lit; lights on only near the player ---------------

    public static void Update()
    {
        // Runs at most once a second of unscaled time, so it also keeps working while game time is
        // slowed or paused.
        if (Time.unscaledTime < _checkAt) return;
        _checkAt = Time.unscaledTime + 1f;
        bool night;
        // If the game time cannot be read, it counts as day.
        try { night = S1API.GameTime.TimeManager.IsNight; } catch { night = false; }

        // Materials are swapped only when night changes, or once after a build or reset. Setting
        // sharedMaterial lets all of them share the one material.
        if (!_nightKnown || night != _night)
        {
            _nightKnown = true;
            _night = night;
            foreach (var r in Lamps) if (r != null) r.sharedMaterial = night ? _lampOn : _lampOff;
            foreach (var r in Windows) if (r != null) r.sharedMaterial = night ? _glassLit : _glass;
            foreach (var r in Signs) if (r != null) r.sharedMaterial = night ? _signOn : _signOff;
        }

        Vector3 playerPos;
        // Without a local player, distances are measured from the world origin.
        try { var p = Player.Local; playerPos = p != null ? p.transform.position : Vector3.zero; } catch { playerPos = Vector3.zero; }
        // Each light is on only at night and within LightRange of the player. enabled is written
        // only when it changes.
        foreach (var l in Lights)
            if (l != null) { bool on = night && (l.transform.position - playerPos).sqrMagnitude < LightRange * LightRange; if (l.enabled != on) l.enabled = on; }
    }

    // --- cast fewer shadows --------------------------------------------------------------
    // Small parts (under 1.25 m from their centre in every direction), and every lamp lens,
    // window and sign, stop casting shadows, for frame rate.
    public static void TrimShadows(GameObject root)
    {
        // Counts the renderers turned off by the size rule. The listed lenses, windows and signs
        // below are not counted.
        int turned = 0;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            try
            {
                // Extents are half sizes in world space, so 1.25 means under 2.5 m across in every
                // direction. Example: a 1.8 m bench seat stops casting shadows, while a 9.5 m
                // house wall keeps them.
                var e = r.bounds.extents;
                if (Mathf.Max(e.x, Mathf.Max(e.y, e.z)) < 1.25f
                    && r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.Off)
                {
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    turned++;
                }
            }
            catch { }
        }
        // Lamp lenses, windows and signs stop casting shadows whatever their size.
        foreach (var list in new[] { Lamps, Windows, Signs })
            foreach (var r in list)
                if (r != null) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        BaysideCore.Log.Msg($"Bayside: {turned} small parts don't cast shadows (for frame rate).");
    }
}
