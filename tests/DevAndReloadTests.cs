/*
 * Checks the developer keys and a return to the menu. The first test runs Example.dll as a child
 * process with --melonloader.debug and splits its output into steps. The other tests drive the
 * shared host from World.Built() and read World.Log from an offset taken before acting, so only
 * new lines count. The reload test snapshots the island's layout, tree clearings and build areas,
 * checks that the menu drops them, then loads and expects them back unchanged and built once.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using BaysideMod;
using Il2CppScheduleOne.PlayerScripts;
using S2_BS.PrivonorCommon;
using Schedule2.Game;
using UnityEngine;
using Xunit;

public class DevAndReloadTests
{
    static Vector3 Me => Player.Local.transform.position;
    /// <summary>
    /// Regex.Escape makes the text match literally; the count covers the whole log, so callers
    /// compare a count taken before with one taken after.
    /// </summary>
    static int Count(string text) => Regex.Matches(World.Log, Regex.Escape(text)).Count;
    static string Since(int from) => World.Log.Substring(from);

    /// <summary>The example started as users start it with the developer keys, in a folder of its own: each
    /// step's commands in turn, and what each step printed (a line the host doesn't know ends a step).</summary>
    static string[] WithDevKeys(params string[] steps)
    {
        // Uses a fresh temporary directory as the working folder, and the finally removes it with
        // everything in it even when the run throws.
        var dir = Directory.CreateTempSubdirectory("bayside-dev-").FullName;
        try
        {
            var p = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--melonloader.debug"])
                { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
            // Each step is followed by a line holding only '-', a command the host rejects; its
            // 'unknown command: -' reply is the marker that the output is split on below. Closing
            // input afterwards leaves the process no further commands.
            p.StandardInput.Write(string.Concat(steps.Select(s => s + "\n-\n")));
            p.StandardInput.Close();
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Eleven steps give s[0] to s[10], each holding what its own commands printed, and a
            // final piece holds whatever follows the last marker.
            return o.Split("unknown command: -" + Environment.NewLine);
        }
        finally { Directory.Delete(dir, true); }
    }

    static Vector3 At(string text, string what)
    {
        // Matches 'what at (x, y, z)' with optional minus signs; when the match fails, the assert
        // message names what was sought.
        var m = Regex.Match(text, Regex.Escape(what) + @" at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
        Assert.True(m.Success, what);
        return new Vector3(float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value), float.Parse(m.Groups[3].Value));
    }

    [Fact]
    public void DevKeysMoveThePlayerAndCameraToggleAHomeSendPeopleAndLogWhereResidentsAre()
    {
        World.Built(); // the island that the example builds on the same scene, to measure its answers by
        var s = WithDevKeys(
            "wait 5\npress Alpha6\npress Alpha3\npress LeftShift Alpha1\nshow",
            "press LeftControl Alpha6\nshow", "press LeftControl Alpha5\nshow",
            "press LeftControl Alpha4\nfind Main Camera", "press LeftControl Alpha4\nfind Main Camera",
            "press LeftControl Alpha3\nwait 0.1\nshow", "press LeftControl Alpha2\nwait 0.1\nshow", "press LeftControl Alpha2\nwait 0.1\nshow",
            "press LeftControl Alpha1", "press LeftControl LeftShift Alpha1", "wait 31");
        Assert.Contains("screen: Bayside dev: you (", s[0]);
        Assert.DoesNotContain("] Bayside dev:", s[0]);
        Assert.Equal(new Vector3(-140f, 0f, 115f), At(s[0], "player"));

        // After LeftControl+Alpha6 the player must stand 3 m back from RoadStart along DriveDir
        // and 0.4 m up, to within 0.1 m.
        Assert.True(Vector3.Distance(At(s[1], "player"), Island.RoadStart - Island.DriveDir * 3f + Vector3.up * .4f) < 0.1f);
        Assert.True(Island.OnTop(At(s[2], "player")));
        // LeftControl+Alpha4 is pressed twice: after the first press the camera is no longer under
        // Player and sits over 50 m above the player of s[2], and after the second it is back
        // under Player.
        Assert.DoesNotContain("Player/Main Camera", s[3]);
        Assert.True(At(s[3], "Main Camera").y > At(s[2], "player").y + 50f);
        Assert.Contains("Player/Main Camera at", s[4]);

        // The home named by the sign message in s[5] is offered for sale, shown as owned after the
        // first LeftControl+Alpha2, and offered for sale again after the second.
        string home = Regex.Match(s[5], @"Bayside dev: at (.+)'s sign").Groups[1].Value;
        Assert.Contains($"screen: [E] Buy {home} on Bayside", s[5]);
        Assert.Contains($"screen: {home}: your home on Bayside.", s[6]);
        Assert.Contains($"screen: [E] Buy {home} on Bayside", s[7]);

        // Each send must be reported with its route complete. After LeftControl+LeftShift+Alpha1
        // the stop's time must fall in the 0900s, and s[10], after 31 s of waiting, must hold the
        // residents' report.
        Assert.Matches(@"Bayside dev: \w+ sent from .+ to the park .+: route complete", s[8]);
        Assert.Matches(@"Bayside dev: \w+ sent from .+ to their stop for 09\d\d .+: route complete", s[9]);
        Assert.Contains("Bayside residents:", s[10]);
    }

    [Fact]
    public void DevKeysDoNothingWithoutTheFlag()
    {
        var h = World.Built();
        h.Run("go -140 0 115");
        int from = World.Log.Length;
        Assert.DoesNotContain("Bayside dev", h.Run("show"));
        // These are the same keys as in the debug run but pressed on the shared host, so the
        // player must stay put and no dev line may appear.
        h.Run("press LeftControl Alpha6");
        h.Run("press LeftControl Alpha1");
        h.Wait(31);
        Assert.DoesNotContain("Bayside residents:", Since(from));
        Assert.Equal(new Vector3(-140f, 0f, 115f), Me);
        Assert.DoesNotContain("Bayside dev", Since(from));
    }

    /// <summary>
    /// Collects the names and world positions of the island root's direct children in child order,
    /// so the equality check after reloading also requires the same order.
    /// </summary>
    static List<(string, Vector3)> Layout() =>
        Enumerable.Range(0, Island.Root.transform.childCount).Select(i => Island.Root.transform.GetChild(i))
            .Select(t => (t.name, t.position)).ToList();

    static List<Vector3> Clearings()
    {
        var root = GameObject.Find("WS_TreeClearings").transform;
        return Enumerable.Range(0, root.childCount).Select(root.GetChild)
            .Where(t => t.name.StartsWith("c|") && t.name.Contains("bayside_")).Select(t => t.localPosition).ToList();
    }

    [Fact]
    public void BackToTheMenuDropsTheIslandAndLoadingBuildsItAgainOnce()
    {
        var h = World.Built();
        // Reads the private static BuildAreas as an IDictionary so that its keys, and later its
        // emptiness, can be checked.
        var areas = (IDictionary)typeof(FortifyApi).GetField("BuildAreas", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Homes.State.Owned.Add(0);
        Homes.State.Plots.Add(0);
        // With home 0 and plot 0 owned and Applied cleared on all of them, the five-second wait
        // must register both as build areas.
        Homes.All.ForEach(x => x.Applied = false);
        Plots.All.ForEach(x => x.Applied = false);
        h.Wait(5);
        Assert.Contains("bayside_home_0", areas.Keys.OfType<string>());
        Assert.Contains("bayside_plot_0", areas.Keys.OfType<string>());
        Assert.Contains(PropKit.Specs.Values, s => s.Prop != null);
        var layout = Layout();
        var clearings = Clearings();
        Assert.NotEmpty(clearings);

        h.Run("menu");
        Assert.Null(GameObject.Find("Bayside"));
        Assert.Empty(areas);
        Assert.Empty(PropKit.Specs);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Property.Property>(), p => PropKit.IsOurs(p));
        Assert.Empty(Clearings());

        int built = Count("Bayside: the island is built");
        h.Run("load");
        h.Wait(10);
        Assert.Equal(built + 1, Count("Bayside: the island is built"));
        // A second build would leave two root objects named Bayside, so exactly one must exist.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "Bayside" && t.parent == null);
        Assert.Equal(layout, Layout());
        Assert.Equal(clearings, Clearings());
    }
}
