using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using BaysideMod;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using S2_BS.PrivonorCommon;
using Schedule2.Game;
using UnityEngine;
using Xunit;

public class DevAndReloadTests
{
    static Vector3 Me => Player.Local.transform.position;
    static int Count(string text) => Regex.Matches(World.Log, Regex.Escape(text)).Count;
    static string Since(int from) => World.Log.Substring(from);

    [Fact]
    public void Job9_DevKeysMoveThePlayerAndCameraToggleAHomeSendPeopleAndLogWhereResidentsAre()
    {
        var h = World.Built();
        MelonLaunchOptions.Core.IsDebug = true;
        try
        {
            h.Run("clock 0900");
            h.Wait(0.1f);
            Assert.Contains("screen: Bayside dev: you (", h.Run("show"));

            h.Run("press LeftControl Alpha6");
            Assert.True(Vector3.Distance(Me, Island.RoadStart - Island.DriveDir * 3f + Vector3.up * .4f) < 0.01f);
            h.Run("press LeftControl Alpha5");
            Assert.True(Island.OnTop(Me));

            h.Run("press LeftControl Alpha4");
            Assert.True(Camera.main.transform.position.y > Me.y + 50f);
            h.Run("press LeftControl Alpha4");
            Assert.Equal(Player.Local.transform, Camera.main.transform.parent);

            int from = World.Log.Length;
            h.Run("press LeftControl Alpha3");
            Assert.Matches(@"Bayside dev: at .+'s sign", Since(from));
            h.Run("press LeftControl Alpha2");
            var home = Homes.All.First(x => Since(from).Contains($"Bayside dev: {x.Name} owned "));
            bool now = Homes.Owned(home.I);
            Assert.Contains($"Bayside dev: {home.Name} owned {now}", Since(from));
            h.Run("press LeftControl Alpha2");
            Assert.Equal(!now, Homes.Owned(home.I));

            h.Run("press LeftControl Alpha1");
            Assert.Matches(@"Bayside dev: \w+ sent from .+ to the park .+: route complete", Since(from));
            h.Run("press LeftControl LeftShift Alpha1");
            Assert.Contains("to their stop for 0900", Since(from));

            h.Wait(31);
            Assert.Contains("Bayside residents:", Since(from));
        }
        finally { MelonLaunchOptions.Core.IsDebug = false; }
    }

    [Fact]
    public void DevKeysDoNothingWithoutTheFlagOrWithoutCtrl()
    {
        var h = World.Built();
        h.Run("go -140 0 115");
        int from = World.Log.Length;
        Assert.DoesNotContain("Bayside dev", h.Run("show"));
        h.Run("press LeftControl Alpha6");
        h.Run("press LeftControl Alpha1");
        h.Wait(31);
        Assert.DoesNotContain("Bayside residents:", Since(from));
        MelonLaunchOptions.Core.IsDebug = true;
        try
        {
            h.Run("press Alpha6");
            h.Run("press Alpha3");
            h.Run("press LeftShift Alpha1");
        }
        finally { MelonLaunchOptions.Core.IsDebug = false; }
        Assert.Equal(new Vector3(-140f, 0f, 115f), Me);
        Assert.DoesNotContain("Bayside dev", Since(from));
    }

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
    public void Job10_BackToTheMenuDropsTheIslandAndLoadingBuildsItAgainOnce()
    {
        var h = World.Built();
        var areas = (IDictionary)typeof(FortifyApi).GetField("BuildAreas", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Homes.State.Owned.Add(0);
        Homes.State.Plots.Add(0);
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
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "Bayside" && t.parent == null);
        Assert.Equal(layout, Layout());
        Assert.Equal(clearings, Clearings());
    }
}
