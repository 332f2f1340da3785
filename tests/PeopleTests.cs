/*
 * Checks the six island residents. After a fresh load they must be customers whose data matches
 * Residents.People, know each other, show up once one of them is known, and walk a routine driven
 * by the clock. The tests also check that walkways link the island and the sea's send-back spares
 * it, and that idle residents are nudged. The Nav helpers must measure along the drive, match way
 * ends, carry walkers across by hand and decide when the water applies. Flags, clock and
 * behaviours that a test changes are reset in finally blocks.
 */
using System.Reflection;
using BaysideMod;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Relations;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

public class PeopleTests
{
    /// <summary>
    /// Keeps only spawned residents whose objects still exist, paired with their NPC and ordered by
    /// slot, so r[i] is the same resident from run to run.
    /// </summary>
    static (BaysideResident b, NPC n)[] Live() => Residents.Spawned
        .Where(b => b != null && b.gameObject != null).Select(b => (b, b.gameObject.GetComponent<NPC>())).OrderBy(r => r.b.Slot).ToArray();

    static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    /// <summary>The save loaded anew and the island built on it; the log from that load on.</summary>
    static Func<string> Reloaded(Host h)
    {
        World.Built();
        h.Run("menu");
        int from = World.Log.Length;
        h.Run("load");
        h.Wait(11);
        // Reads the log lazily, so a later call also sees what was logged during further waits.
        return () => World.Log.Substring(from);
    }

    [Fact]
    public void SixResidentsAreCustomersWhoKnowEachOtherShowOnTheMapAndWalkTheirRoutine()
    {
        var h = World.Host;
        var log = Reloaded(h);
        string npcs = h.Run("npcs");
        foreach (var p in Residents.People) Assert.Contains($"{p.First} {p.Last} at", npcs);
        Assert.Contains("moved from the docks to the drive out to the island.", log());

        var r = Live();
        Assert.Equal(6, r.Length);
        foreach (var (b, n) in r)
        {
            var p = Residents.People[b.Slot];
            var d = n.GetComponent<Customer>().customerData;
            Assert.Equal((p.MinSpend, p.MaxSpend, p.MinOrders, p.MaxOrders, p.OrderTime), (d.MinWeeklySpend, d.MaxWeeklySpend, d.MinOrdersPerWeek, d.MaxOrdersPerWeek, d.OrderTime));
            Assert.Equal((p.OrderDay.ToString(), p.Standards.ToString()), (d.PreferredOrderDay.ToString(), d.Standards.ToString()));
            Assert.Equal(p.Likes.Select(l => l.ID), d.PreferredProperties);
            Assert.Equal(p.Affinities.Select(a => (a.Item1.ToString(), a.Item2)), d.DefaultAffinityData.ProductAffinities.Select(a => (a.DrugType.ToString(), a.Affinity)));
            // Connections must be exactly the other five ids, compared sorted so that order does
            // not matter.
            Assert.Equal(Residents.People.Where(o => o != p).Select(o => o.Id).OrderBy(x => x), n.RelationData.Connections.Select(c => c.ID).OrderBy(x => x));
            Assert.NotNull(n.GetComponent<Customer>().potentialCustomerPoI);
        }

        // Once one of them is known, the others' markers and contact cards are refreshed to show them.
        var known = r[0].n;
        try
        {
            // Unlocks the first resident; after 4 s, each of the others must have an enabled
            // customer marker and a RelationCircle that is not blacked out. The finally locks it
            // again and waits, so later tests start with everyone unknown.
            known.RelationData.Unlocked = true;
            h.Wait(4);
            foreach (var (_, n) in r.Skip(1))
            {
                Assert.True(n.GetComponent<Customer>().potentialCustomerPoI.enabled);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<RelationCircle>(true), c => c.AssignedNPC == n && !c.Blackout);
            }
        }
        finally { known.RelationData.Unlocked = false; h.Wait(4); }

        // Setting the clock to 1059 and waiting 5 s must bring the 1100 stop: each destination
        // must lie within 0.5 m of the stop that Current gives for 1100.
        h.Run("clock 1059");
        h.Wait(5);
        foreach (var (b, n) in r) Assert.True(Flat(n.Movement.CurrentDestination, Residents.Current(b.Slot, 1100)) < 0.5f, b.FirstName);
    }

    [Fact]
    public void WalkwaysJoinTheIslandAndTheSeaSendsBackOnlyWhatIsOffIt()
    {
        var h = World.Host;
        var log = Reloaded(h);
        Assert.Matches(@"people can walk onto the island \(.*ways on from the coast road: Humanoid", log());
        Assert.Contains("walk from the Docks to the park and back: Humanoid complete/complete;", log());
        Assert.NotNull(Island.Root.transform.Find("BaysideWay_Humanoid"));

        // Sets the private static _waterMsgAt to -100, so this run starts from a known value
        // whatever earlier tests left.
        typeof(Nav).GetField("_waterMsgAt", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -100f);
        var bridge = Island.Drive[(Island.BridgeFrom + Island.BridgeTo) / 2];
        h.Run("go -140 0 115");
        int from = World.Log.Length;
        h.Run(FormattableString.Invariant($"go {bridge.x} {bridge.y} {bridge.z}"));
        h.Wait(1);
        Assert.True(Vector3.Distance(Player.Local.transform.position, bridge) < 0.01f);
        Assert.Contains("kept Player on the bridge/island (sea warp skipped", World.Log.Substring(from));

        h.Run("go -140 0 115");
        // Off the island the sea still acts: going to z = 300 leaves the player at (-40, 0, 118).
        Assert.Equal("player at (-40.0, 0.0, 118.0)", h.Run("go -40 0 300"));
    }

    [Fact]
    public void RoutineStopsFollowTheClockAndArrivalsSpreadOut()
    {
        World.Built();
        var w = Residents.Walk(2);
        // Times are hhmm integers. Stop 0 runs until 1059, stop 1 from 1100, stop 2 from 1430,
        // stop 3 from 1800, and stop 0 again from 2130; both sides of each change are checked.
        foreach (var (t, s) in new[] { (0, 0), (729, 0), (730, 0), (1059, 0), (1100, 1), (1429, 1), (1430, 2), (1759, 2), (1800, 3), (2129, 3), (2130, 0), (2359, 0) })
            Assert.Equal(w[s], Residents.Current(2, t));

        var stops = Enumerable.Range(0, 6).SelectMany(Residents.Walk).ToList();
        Assert.All(stops, s => Assert.True(Island.OnTop(s)));
        var early = Enumerable.Range(0, 6).Select(i => Residents.Walk(i)[0]).ToList();
        // No two residents' first stops may lie within 1 m of each other, and no resident may have
        // two stops that close; every resident's second stop is 6 m from the centre.
        Assert.All(early, s => Assert.Single(early, o => Flat(o, s) < 1f));
        Assert.All(Enumerable.Range(0, 6), i => Assert.All(Residents.Walk(i), s => Assert.Single(Residents.Walk(i), o => Flat(o, s) < 1f)));
        Assert.All(Enumerable.Range(0, 6), i => Assert.Equal(6f, Flat(Residents.Walk(i)[1], Island.Centre), 3));

        var arrive = Enumerable.Range(0, 6).Select(Residents.Arrive).ToList();
        // Arrivals must lie within 15 m of RoadStart, have navmesh within 1 m and be at least 1 m
        // apart. With Built cleared, every arrival has z below -30, and the finally sets Built
        // again.
        Assert.All(arrive, a => Assert.True(Flat(a, Island.RoadStart) < 15f && NavMesh.SamplePosition(a, out _, 1f, -1)));
        Assert.All(arrive, a => Assert.Single(arrive, o => Flat(o, a) < 1f));
        Island.Built = false;
        try { Assert.All(Enumerable.Range(0, 6), i => Assert.True(Residents.Arrive(i).z < -30f)); }
        finally { Island.Built = true; }
    }

    [Fact]
    public void NudgeMovesOffTheDocksOnceWandersOnTheIslandAndSendsBackWhoStandsOffIt()
    {
        var h = World.Built();
        h.Run("clock 0800");
        var r = Live();
        // Sets up four residents at once: r[0] in the park, r[1] standing off the island, r[2]
        // busy with a Deal behaviour and r[3] at the docks.
        Vector3 dock = new(-73.3f, -2.4f, -49.6f), off = new(-100f, 0f, 100f), busy = new(-60f, 0f, 100f);
        r[0].n.Movement.Warp(Nav.Park);
        r[1].n.Movement.Warp(off);
        r[2].n.Movement.Warp(busy);
        r[3].n.Movement.Warp(dock);
        r[2].n.Behaviour.activeBehaviour = new Il2CppScheduleOne.NPCs.Behaviour.Behaviour("Deal");
        try
        {
            h.Wait(11);
            // After 11 s the resident at the docks has not moved at all. 52 s later, r[0] has
            // wandered over 1 m but stays inside, r[1] is logged and sent to its 0800 stop, and
            // the busy r[2] stays put.
            Assert.Equal(dock, r[3].n.transform.position);
            h.Wait(52);
            Assert.True(Flat(r[0].n.transform.position, Nav.Park) > 1f && Island.Inside(r[0].n.transform.position));
            Assert.Contains($"Bayside: {r[1].b.FirstName} was standing around at {Island.Fmt(off)}; sent on to", World.Log);
            Assert.True(Flat(r[1].n.Movement.CurrentDestination, Residents.Current(r[1].b.Slot, 800)) < 0.5f);
            Assert.Equal(busy, r[2].n.transform.position);
        }
        finally { r[2].n.Behaviour.activeBehaviour = null; }
    }

    [Fact]
    public void DrivePositionsAndSidesOfTheWay()
    {
        World.Built();
        var d = Island.Drive;
        var way = Nav.WayFor(0);
        // AlongDrive clamps its input: a negative distance gives the first point and a huge one
        // the last. Half the first segment's length gives that segment's midpoint.
        Assert.Equal(d[0], Nav.AlongDrive(-3f));
        Assert.Equal(d[^1], Nav.AlongDrive(1e4f));
        float first = Vector3.Distance(d[0], d[1]);
        Assert.True(Vector3.Distance((d[0] + d[1]) / 2f, Nav.AlongDrive(first / 2f)) < 1e-3f);

        var at = Nav.AlongDrive(30f);
        var dir = (Nav.AlongDrive(31f) - at).normalized;
        var beside = at + Vector3.Cross(Vector3.up, dir) * 2f;
        // AlongOf returns the distance along the drive and sets side, which is +2 for a point 2 m
        // off along Cross(up, dir).
        Assert.True(Math.Abs(Nav.AlongOf(beside, out float side) - 30f) < 0.1f);
        Assert.Equal(2f, side, 2);

        // The island centre counts as the island side even with no way given. A point on the drive
        // counts only when the way is given, a point 8 m beside it does not count, and RoadStart
        // does not count either.
        Assert.True(Nav.IslandSide(Island.Centre, null));
        Assert.True(Nav.IslandSide(at, way));
        Assert.False(Nav.IslandSide(at, null));
        Assert.False(Nav.IslandSide(at + Vector3.Cross(Vector3.up, dir) * 8f, way));
        Assert.False(Nav.IslandSide(Island.RoadStart, way));

        // Match pairs a way's two ends in either order and allows up to about 3 m of error: 2.9 m
        // matches and 3.1 m does not.
        Assert.Same(way, Nav.Match(way.Town, way.Isle));
        Assert.Same(way, Nav.Match(way.Isle + Vector3.right * 2.9f, way.Town));
        Assert.Null(Nav.Match(way.Town + Vector3.right * 3.1f, way.Isle));

        var kept = d.ToList();
        // With the drive emptied, AlongDrive falls back to RoadStart and AlongOf gives 0 with side
        // set to float.MaxValue; the finally puts the points back.
        d.Clear();
        try
        {
            Assert.Equal(Island.RoadStart, Nav.AlongDrive(5f));
            Assert.Equal(0f, Nav.AlongOf(at, out side));
            Assert.Equal(float.MaxValue, side);
        }
        finally { d.AddRange(kept); }
    }

    [Fact]
    public void WalkersOnTheWayAreCarriedAcrossByHandAndLetGoWhenTheyLeaveIt()
    {
        var h = World.Built();
        h.Run("clock 0800");
        var way = Nav.WayFor(0);
        var m = Live()[4].n.Movement;
        var agent = m._agent;
        // Steps up to 900 frames (30 * 30) until the condition holds, and answers false if it
        // never does.
        bool Frames(Func<bool> until) { for (int i = 0; i < 30 * 30; i++) { if (until()) return true; h.Frame(); } return false; }

        m.Warp(Nav.Docks);
        m.SetDestination(Nav.Park);
        // While the walker is carried across, automatic link traversal is off; once across, it is
        // on again, and the agent is off the link, still moving and on the island side.
        Assert.True(Frames(() => Nav.IsCrossing(m.Pointer)));
        Assert.False(agent.autoTraverseOffMeshLink);
        Assert.True(Frames(() => !Nav.IsCrossing(m.Pointer)));
        Assert.True(agent.autoTraverseOffMeshLink);
        Assert.False(agent.isOnOffMeshLink);
        Assert.True(m.IsMoving && Nav.IslandSide(m.transform.position, way));

        // Back over the way, and warped off it halfway: the crossing is dropped, and the walker stays where it was put.
        m.SetDestination(Nav.Docks);
        Assert.True(Frames(() => Nav.IsCrossing(m.Pointer)));
        m.Warp(Nav.Docks);
        h.Frame();
        Assert.False(Nav.IsCrossing(m.Pointer));
        Assert.True(agent.autoTraverseOffMeshLink);
        Assert.Equal(Nav.Docks, m.transform.position);
    }

    [Fact]
    public void TheSeaIsSkippedOnlyAboveTheWaterOnTheIslandOnceBuilt()
    {
        World.Built();
        var probe = new GameObject("probe").AddComponent<BoxCollider>();
        bool Sea(Vector3 at) { probe.transform.position = at; return (bool)World.Call(typeof(Nav), "BeforeWaterEnter", probe); }
        try
        {
            var top = Island.Centre + Vector3.up * Island.H;
            // BeforeWaterEnter must answer true in three cases: for a collider over the island's
            // centre but only 0.3 m above the water, for a null collider, and for the island's top
            // while Built is false.
            Assert.True(Sea(new Vector3(top.x, Island.WaterY + 0.3f, top.z)));
            Assert.True((bool)World.Call(typeof(Nav), "BeforeWaterEnter", new object[] { null }));
            Island.Built = false;
            try { Assert.True(Sea(top)); }
            finally { Island.Built = true; }
        }
        finally { UnityEngine.Object.Destroy(probe.gameObject); }
    }
}
