/*
 * Loads the save and checks the built island: its log lines, its homes and plots, pixels of the
 * phone map and the sunk instanced trees, and then the night lighting around the player.
 * IslandRuleTests calls the geometry and road helpers directly, reaching private ones through
 * World.Call or reflection. It uses hand-made inputs whose answers can be worked out by hand:
 * shore radius, on-top and inside tests, distances, map colours, path trimming, grade profiles and
 * tree clearings.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using BaysideMod;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone.Map;
using S2_BS.PrivonorCommon;
using Schedule2.Game;
using UnityEngine;
using Xunit;

public class IslandTests
{
    static Vector3 At(string line)
    {
        var m = Regex.Match(line, @" at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
        return new Vector3(float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value), float.Parse(m.Groups[3].Value));
    }

    static string[] Lines(string answer) => answer.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Maps world x and z linearly onto texture pixels: on the 2048-wide map, x = 0 gives column
    /// (int)(0.474357 * 2048) = 971 and x = 100 gives column 1472. GetPixel's Color is narrowed to
    /// Color32 so it can be compared byte by byte.
    /// </summary>
    static Color32 MapPixel(Vector3 w)
    {
        var tex = PlayerSingleton<MapApp>.Instance.MainMapSprite.texture;
        return tex.GetPixel((int)((0.474357f + 0.0024445f * w.x) * tex.width), (int)((0.50902f + 0.00244454f * w.z) * tex.height));
    }

    [Fact]
    public void ALoadBuildsTheIslandWithItsHomesAndPlots_PaintsTheMap_AndSinksTheTreesOnTheDrive()
    {
        var h = World.Host;
        // Going to the menu first makes this load build the island afresh, so the log taken from
        // here on holds the whole build.
        if (Singleton<LoadManager>.Instance.IsGameLoaded) h.Run("menu");
        int from = World.Log.Length;
        h.Run("load");
        h.Wait(5);
        string log = World.Log.Substring(from);
        Assert.Contains("Bayside: sea level -3.00 (Ocean).", log);
        Assert.Matches(@"the drive turns off the coast road at .* \(clear\), \d+ m over land, bridge [1-9]\d* m", log);
        Assert.DoesNotContain("couldn't measure the coast", log);
        Assert.Matches(@"Bayside: [1-9]\d* houses\.", log);
        Assert.Equal(2, Regex.Matches(log, "Bayside: building plot .* on the ring road").Count);
        Assert.Contains("Bayside: the island is built", log);
        Assert.Contains("Bayside: drawn on the phone map (2048x2048).", log);
        Assert.Matches(@"Trees: [1-9]\d* tree\(s\) cleared off the lot", log);

        var homes = Lines(h.Run("find Home_"));
        var plots = Lines(h.Run("find Plot_"));
        Assert.Equal(3, homes.Length);
        Assert.Equal(2, plots.Length);
        Assert.All(homes.Concat(plots), l => Assert.True(l.StartsWith("Bayside/Homes/") && Island.OnTop(At(l)), l));

        // the map: the drive over the land and the bridge over the sea, in the island's colours
        var bridge = Island.Drive[Island.BridgeFrom + 5];
        // Builds a horizontal unit vector across the bridge from the cross product of up with the
        // bridge's direction; 8 m along it lies off the deck, where the sea colour is expected.
        var side = Vector3.Cross(Vector3.up, (Island.Drive[Island.BridgeFrom + 6] - bridge).normalized);
        Assert.Equal(new Color32(73, 73, 73, 255), MapPixel(Island.Drive[2]));
        Assert.Equal(new Color32(86, 65, 53, 255), MapPixel(bridge));
        Assert.Equal(new Color32(40, 80, 120, 255), MapPixel(bridge + side * 8f));

        // the instanced trees on the drive's land are sunk; those far from it stand
        var trees = Singleton<InstancingManager>.Instance.BackedInstanceObjects[0];
        var px = trees.PositionData.GetPixels();
        var off = trees.PositionOffset;
        int sunk = 0, standing = 0;
        for (int i = 0; i < trees.InstanceCount; i++)
        {
            // PositionData stores each instance's position in its channels, with x in r, height in
            // g and z in b, relative to PositionOffset.
            var p = new Vector3(px[i].r + off.x, 0f, px[i].b + off.z);
            float d = float.MaxValue;
            // Takes the least horizontal distance to the drive's land segments only, up to
            // BridgeFrom. Trees between 2 and 20 m away are checked neither way, and both counts
            // must end above zero.
            for (int k = 1; k <= Island.BridgeFrom; k++) d = Math.Min(d, Island.DistToSegment(p, Island.Drive[k - 1], Island.Drive[k]));
            if (d < 2f) { Assert.True(px[i].g + off.y < -4000f); sunk++; }
            if (d > 20f) { Assert.True(px[i].g + off.y > -1f); standing++; }
        }
        Assert.True(sunk > 0 && standing > 0);
    }

    [Fact]
    public void AtNightTheLampsWindowsAndSignsLightAndOnlyLightsNearThePlayerAreOn_ByDayAllOff()
    {
        var h = World.Built();
        h.Run("go -140 0 115");
        var me = Player.Local.transform.position;
        try
        {
            foreach (bool night in new[] { true, false })
            {
                h.Run(night ? "clock 2000" : "clock 900");
                h.Wait(2);
                var lenses = Lines(h.Run("find Lens"));
                Assert.True(lenses.Length > 10);
                Assert.All(lenses, l => Assert.EndsWith(night ? "material bs_lampon" : "material bs_lampoff", l));
                var shop = Lines(h.Run("find ShopWindow"));
                Assert.NotEmpty(shop);
                Assert.All(shop, l => Assert.EndsWith(night ? "material bs_glasslit" : "material bs_glass", l));
                var signs = Lines(h.Run("find ArchFace"));
                Assert.NotEmpty(signs);
                Assert.All(signs, l => Assert.EndsWith(night ? "material bs_signon" : "material bs_signoff", l));
                var lights = Lines(h.Run("find Light")).Where(l => l.Contains("StreetLight/Light at")).ToList();
                // At night only street lights within 55 m of the player, whose position was taken
                // after the move, may be on, and at least one must be on and one off; by day all
                // must be off.
                foreach (var l in lights)
                    Assert.EndsWith(night && Vector3.Distance(At(l), me) < 55f ? "light on" : "light off", l);
                if (night) Assert.True(lights.Any(l => l.EndsWith("light on")) && lights.Any(l => l.EndsWith("light off")));
            }
        }
        finally { h.Run("clock 900"); }
    }
}

public class IslandRuleTests
{
    [Fact]
    public void TheShoreIsAWobblyOvalThatClosesAtTheSeam()
    {
        // Precision 1 compares after rounding to one decimal. The radii at +π and -π must agree to
        // three decimals, so the outline closes at the seam.
        Assert.Equal(52.38f, Island.Shore(0f), 1);
        Assert.Equal(58.32f, Island.Shore(Mathf.PI / 2), 1);
        Assert.Equal(Island.Shore(Mathf.PI), Island.Shore(-Mathf.PI), 3);
        for (float a = -Mathf.PI; a < Mathf.PI; a += 0.1f)
        {
            // oval is the radius at angle a of an ellipse with semi-axes Rx and Rz, 1 / sqrt((cos
            // a / Rx)² + (sin a / Rz)²); Shore may wobble at most 7.2% either way around it.
            float c = Mathf.Cos(a) / Island.Rx, s = Mathf.Sin(a) / Island.Rz, oval = 1f / Mathf.Sqrt(c * c + s * s);
            Assert.InRange(Island.Shore(a) / oval, 0.928f, 1.072f);
        }
    }

    [Fact]
    public void OnTopInsideAndDistToSegmentMeasureOnTheGround()
    {
        World.Built();
        // OnTop works against the smaller edge Shore * Plateau and Inside against the shore
        // itself; moving half a metre across either line flips the answer.
        float n = Mathf.PI / 2, edge = Island.Shore(n) * Island.Plateau, shore = Island.Shore(n);
        Assert.True(Island.OnTop(Island.Centre));
        Assert.True(Island.OnTop(Island.At(n, edge - 0.5f, 9f)));
        Assert.False(Island.OnTop(Island.At(n, edge - 0.5f, 0f), 1f));
        Assert.False(Island.OnTop(Island.At(n, edge + 0.5f, 0f)));
        Assert.True(Island.Inside(Island.At(n, shore - 0.5f, 0f)));
        Assert.False(Island.Inside(Island.At(n, shore + 0.5f, 0f)));
        // beside the bridge, out over the water
        var b = Island.Drive[20];
        var side = Vector3.Cross(Vector3.up, (Island.Drive[21] - Island.Drive[19]).normalized);
        // Drive[20] lies over the bridge: a point 5 m to its side still counts as inside, while
        // one 7 m to its side does not.
        Assert.True(Island.Inside(b + side * 5f));
        Assert.False(Island.Inside(b + side * 7f));

        Vector3 a0 = new(0, 0, 0), a1 = new(10, 0, 0);
        // Distances ignore height, so (5, 9, 3) is 3 from the segment rather than sqrt(90). Points
        // past either end measure to that end: (13, 0, 4) to (10, 0, 0) gives sqrt(9 + 16) = 5. A
        // segment made of one point measures to that point.
        Assert.Equal(3f, Island.DistToSegment(new Vector3(5, 9, 3), a0, a1), 3);
        Assert.Equal(5f, Island.DistToSegment(new Vector3(13, 0, 4), a0, a1), 3);
        Assert.Equal(5f, Island.DistToSegment(new Vector3(-3, 0, -4), a0, a1), 3);
        Assert.Equal(5f, Island.DistToSegment(new Vector3(3, 0, 4), a0, a0), 3);
    }

    [Fact]
    public void TheMapColoursWalkwaysBridgeRailsBuildingsTheRingPathsGrassAndSand()
    {
        World.Built();
        Color32 C(Vector3 p) => MapPaint.Classify(p, 5.5f);
        float n = Mathf.PI / 2, s = Island.Shore(n);
        var bridge = Island.Drive[(Island.BridgeFrom + Island.BridgeTo) / 2];
        var land = Island.Drive[3];
        var side = Vector3.Cross(Vector3.up, (Island.Drive[4] - Island.Drive[2]).normalized);
        var house = Town.Footprints.First(f => Homes.All.Any(x => Vector3.Distance(x.Root.position, f.C) < 1f)).C;
        // A point 4.8 m beside the bridge gets the bridge colour. A point 4.5 m beside the land
        // drive gets the walkway grey, and one 6 m beside it gets a colour with zero alpha.
        Assert.Equal(new Color32(86, 65, 53, 255), C(bridge + side * 4.8f));
        Assert.Equal(new Color32(127, 133, 136, 255), C(land + side * 4.5f));
        Assert.Equal(0, C(land + side * 6f).a);
        Assert.Equal(new Color32(60, 60, 60, 255), C(house));
        Assert.Equal(new Color32(73, 73, 73, 255), C(Island.RingAt(0f, 0f)));
        Assert.Equal(new Color32(127, 133, 136, 255), C(Island.RingAt(0f, 0f) + Island.RingNormal(0f) * 4.5f));
        Assert.Equal(new Color32(106, 97, 82, 255), C(Island.Centre + new Vector3(5.6f, 0f, 0f)));
        Assert.Equal(new Color32(76, 101, 63, 255), C(Island.At(n, s * 0.8f, 0f)));
        Assert.Equal(new Color32(128, 118, 92, 255), C(Island.At(n, s * 0.93f, 0f)));
    }

    [Fact]
    public void RoadDistFindsTheRingAllRoundAndTheDrive()
    {
        World.Built();
        // Angles on both sides of 0 and of ±π check that the ring is found across the seam; the 4
        // m outward check is skipped within 40° of AccessAngle.
        foreach (float a in new[] { -3.13f, -0.02f, 0f, 0.02f, 3.13f })
        {
            Assert.InRange(Town.RoadDist(Island.RingAt(a, 0f)), 0f, 0.1f);
            if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, Island.AccessAngle * Mathf.Rad2Deg)) > 40f)
                Assert.InRange(Town.RoadDist(Island.RingAt(a, 0f) + Island.RingNormal(a) * 4f), 3.9f, 4.1f);
        }
        Assert.InRange(Town.RoadDist(Island.Drive[20]), 0f, 0.1f);
    }

    [Fact]
    public void TrimStartCutsThatManyMetresOffTheFrontButNeverTheWholePath()
    {
        var path = new List<Vector3> { new(0, 0, 0), new(5, 0, 0), new(10, 0, 0) };
        // Cutting 7 m off a straight 10 m path drops the points at 0 and 5 and starts the result
        // at (7, 0, 0). Asking for 12 m, more than the whole length, returns the very same list,
        // and the input keeps its three points.
        var cut = (List<Vector3>)World.Call(typeof(Town), "TrimStart", path, 7f);
        Assert.Equal(new[] { new Vector3(7, 0, 0), new Vector3(10, 0, 0) }, cut);
        Assert.Same(path, World.Call(typeof(Town), "TrimStart", path, 12f));
        Assert.Equal(3, path.Count);
    }

    [Fact]
    public void ProfileHoldsEveryStepToTheGradeAndKeepsFixedEnds()
    {
        // Sets up a 10 m step between x = 3 and x = 4 on points 1 m apart; after profiling, no
        // rise between neighbours may exceed MaxGrade, with 1e-4 of slack.
        var step = Enumerable.Range(0, 8).Select(i => new Vector3(i, i < 4 ? 0f : 10f, 0)).ToList();
        Roads.Profile(step);
        for (int i = 1; i < step.Count; i++) Assert.True(Math.Abs(step[i].y - step[i - 1].y) <= Roads.MaxGrade + 1e-4f);

        float[] ys = { 0, 0, 0, 0, 3, 0, 0, 0, 0, 1 };
        var pinned = ys.Select((y, i) => new Vector3(0, y, i * 4f)).ToList();
        // Uses points 4 m apart with a 3 m spike and both ends held: the ends must stay at 0 and
        // 1, and each step may rise at most 4 * MaxGrade.
        Roads.Profile(pinned, Roads.MaxGrade, true, true);
        Assert.Equal(0f, pinned[0].y);
        Assert.Equal(1f, pinned[9].y);
        for (int i = 1; i < pinned.Count; i++) Assert.True(Math.Abs(pinned[i].y - pinned[i - 1].y) <= 4f * Roads.MaxGrade + 1e-4f);
    }

    [Fact]
    public void ATreeIsClearedWithinTheRadiusPlusPadOnTheGround()
    {
        World.Built();
        // the clearings that the island's build gathered, in the drive's order: out from the first, away from the rest
        var live = (List<(Vector3 c, float r)>)typeof(TreeCut).GetField("Live", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var (c, r) = live[0];
        var away = c - live[1].c; away.y = 0f; away.Normalize();
        bool Cleared(Vector3 p) => (bool)World.Call(typeof(TreeCut), "Cleared", p.x, p.z, 2.5f);
        // Steps out from the first clearing, away from the second, with a pad of 2.5: a point 2.4
        // m beyond the radius is cleared and one 2.6 m beyond is not.
        Assert.True(Cleared(c + away * (r + 2.4f)));
        Assert.False(Cleared(c + away * (r + 2.6f)));
    }

    [Fact]
    public void TakingTheDriveClearingsBackWhileAClearingWithNoTreesStandsDrawsTheTreesAgain()
    {
        var h = World.Built();
        var root = GameObject.Find("WS_TreeClearings").transform;
        // Keeps each drive clearing's key (the name after the last '|'), its local position and
        // its x scale as the radius, which is what the finally needs to add it back.
        var drive = Enumerable.Range(0, root.childCount).Select(root.GetChild).Where(t => t.name.Contains("|bayside_drive_"))
            .Select(t => (key: t.name.Substring(t.name.LastIndexOf('|') + 1), at: t.localPosition, r: t.localScale.x)).ToList();
        var im = Singleton<InstancingManager>.Instance;
        try
        {
            // A far clearing with no trees near it stays while the drive clearings go; after a
            // short wait, every instanced object must be drawn from its own PositionData again.
            TreeCut.Add("far_off", new Vector3(900f, 0f, 900f), 3f);
            drive.ForEach(c => TreeCut.Remove(c.key));
            h.Wait(0.1f);
            Assert.All(im.BackedInstanceObjects, d => Assert.Same(d.PositionData, im.Drawn[d]));
        }
        finally
        {
            TreeCut.Remove("far_off");
            drive.ForEach(c => TreeCut.Add(c.key, c.at, c.r));
            h.Wait(0.1f);
        }
    }
}
