/*
 * Drives the running game through the shared test host's text commands and checks its screen text,
 * money, save files and log to test buying Bayside homes and plots, and the property kit that
 * turns owned plots into buildable properties. Props holds the shared helpers. Each test calls
 * Reset first and again in its finally block, so it starts with nothing owned and leaves nothing
 * owned for the next test. Log checks either take World.Log.Length as a mark before a step and
 * read only what follows it, or count occurrences, because the log keeps growing across tests.
 */
using System.Globalization;
using BaysideMod;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Property;
using S2_BS.PrivonorCommon;
using Schedule2.Game;
using UnityEngine;
using Xunit;

static class Props
{
    /// <summary>
    /// Uses the invariant culture so the decimal separator is always a dot, whatever the machine's
    /// locale, and commands built from it parse the same everywhere.
    /// </summary>
    public static string At(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", v.x, v.y, v.z);

    /// <summary>Standing under a sign: what the screen shows.</summary>
    public static string ShowAt(Host h, Vector3 sign) { h.Run("go " + At(sign + Vector3.down)); return h.Run("show"); }

    /// <summary>
    /// Returns only the log written after a mark taken earlier from World.Log.Length, so a check
    /// sees just the output of the step under test.
    /// </summary>
    public static string Since(int mark) => World.Log.Substring(mark);

    public static int Count(string text)
    {
        string log = World.Log; int n = 0;
        // Each search restarts one character after the last hit, so overlapping matches count too:
        // "aa" is found twice in "aaa".
        for (int i = log.IndexOf(text); i >= 0; i = log.IndexOf(text, i + 1)) n++;
        return n;
    }

    /// <summary>Nothing owned (the notice flag kept or set), no kit records, the save loaded again.</summary>
    public static Host Reset(bool? told = null, bool wait = true)
    {
        var h = World.Host;
        // Loads first if no game is loaded, so the state below is replaced while a save is in
        // play.
        if (!Singleton<LoadManager>.Instance.IsGameLoaded) h.Run("load");
        // A null told keeps the current notice flag; told: false makes the for-sale notice due
        // again.
        Homes.State = new HomesSave { Told = told ?? Homes.State.Told };
        Homes.Save();
        var dir = Path.Combine(Host.SaveFolder, "Properties");
        // Deletes only property files whose names start with the kit prefix, leaving the game's
        // own property records in place.
        if (Directory.Exists(dir)) foreach (var f in Directory.GetFiles(dir, PropKit.Prefix + "*")) File.Delete(f);
        // The menu-and-load round trip makes the game read the cleared state, and the clock starts
        // every test at the same morning time.
        h.Run("menu"); h.Run("load"); h.Run("clock 0900");
        // The finally blocks pass wait: false, since no test step follows that cleanup.
        if (wait) h.Wait(5);
        return h;
    }
}

public class HomeBuyingTests
{
    [Fact]
    public void AHomeIsBoughtAtItsSignOpensForItsOwnerLightsAtNightAndStaysOwnedAfterAReload()
    {
        var h = Props.Reset(told: false);
        try
        {
            var home = Homes.All[0];
            // A point one unit past the home's front edge, half its depth D along local z from the
            // root, turned into world coordinates.
            string door = "go " + Props.At(home.Root.TransformPoint(new Vector3(0, 0, home.D * 0.5f + 1f)));
            // Counts earlier notices so the test can require exactly one more.
            int notices = Props.Count("[Notification] Homes for sale on Bayside");
            h.Run(door);
            h.Wait(1);
            Assert.Equal(0f, home.Open); // not for one who doesn't own it
            h.Run("money 10000 20000");
            Assert.Contains($"screen: [E] Buy {home.Name} on Bayside (${home.Price:N0})", Props.ShowAt(h, home.Sign));
            h.Run("press E");
            // Bank 10000 plus cash 20000 is 30000; the bank is emptied first, so a 15000 price
            // leaves bank 0, cash 15000.
            Assert.Equal($"bank 0, cash {30000 - home.Price:0}", h.Run("money"));
            Assert.StartsWith("SOLD", home.Text.text);
            h.Wait(1);
            Assert.Equal(0f, home.Open); // nor for its owner away from the door
            h.Run(door);
            h.Wait(1);
            // DeltaAngle handles wrap-around, so a hinge yaw of 260 also matches -100; precision 1
            // compares to one decimal place.
            Assert.Equal(0f, Mathf.DeltaAngle(home.Hinge.localEulerAngles.y, -100f), 1);
            h.Run("clock 2000");
            h.Wait(2.1f);
            Assert.NotEmpty(home.Lights);
            Assert.All(home.Lights, l => Assert.True(l.enabled));
            // Only the owned home lights up; every other home's lights stay off.
            Assert.All(Homes.All.Where(o => o != home).SelectMany(o => o.Lights), l => Assert.False(l.enabled));
            h.Run("clock 0900");
            // Polls for up to 45 seconds and stops as soon as the for-sale notice appears again.
            for (int i = 0; i < 45 && Props.Count("[Notification] Homes for sale on Bayside") == notices; i++) h.Wait(1);
            Assert.Equal(notices + 1, Props.Count("[Notification] Homes for sale on Bayside"));

            h.Run("save"); h.Run("menu"); h.Run("load");
            // After the reload no further notice may appear within 45 seconds, so the flag
            // survived the save.
            h.Wait(45);
            Assert.Equal(notices + 1, Props.Count("[Notification] Homes for sale on Bayside"));
            // The reload rebuilds the homes, so the home is found again by its I.
            home = Homes.All.Single(o => o.I == home.I);
            Assert.StartsWith("SOLD", home.Text.text);
            Assert.Contains($"screen: {home.Name}: your home on Bayside.", Props.ShowAt(h, home.Sign));
        }
        finally { Props.Reset(wait: false); }
    }
}

public class PlotBuyingTests
{
    [Fact]
    public void APlotIsBoughtAtItsSignSavedAtOnceAndOnlyThenTakesHouseBuilderPosts()
    {
        var h = Props.Reset();
        try
        {
            var plot = Plots.All[0];
            string inside = "aim " + Props.At(plot.Root.position + Vector3.up * 0.2f);
            // Before buying, aiming inside the plot is refused with the price and where the sign
            // stands.
            Assert.Equal($"refused: Buy {plot.Name} first (${plot.Price:N0}, sign at the front of the plot).", h.Run(inside));
            h.Run("money 10000 20000");
            Assert.Contains($"screen: [E] Buy {plot.Name} (${plot.Price:N0}), then build on it with House Builder", Props.ShowAt(h, plot.Sign));
            h.Run("press E");
            // Runs one frame so the effects of the purchase are in place before checking.
            h.Frame();
            Assert.Equal($"bank 0, cash {30000 - plot.Price:0}", h.Run("money"));
            Assert.False(plot.SignRoot.activeSelf);
            // The saved homes record lists the plot straight after the purchase, with no save
            // command run.
            Assert.Contains($"\"Plots\":[{plot.I}]", File.ReadAllText(Path.Combine(Host.SaveFolder, "BaysideHomes.txt")));
            Assert.Equal("allowed", h.Run(inside));
        }
        finally { Props.Reset(wait: false); }
    }
}

public class PropertyKitTests
{
    [Fact]
    public void AnOwnedPlotBecomesAStorageUnitCopyWhoseSavedRecordWaitsForTheKitThenLoads()
    {
        var h = Props.Reset();
        try
        {
            var plot = Plots.All[1];
            // The code the kit gives this plot: the kit prefix, bay_plot and the plot's I.
            string code = PropKit.Prefix + "bay_plot" + plot.I;
            int mark = World.Log.Length;
            // Adding the plot to the state without paying is enough for the kit to make the
            // property within the wait.
            Homes.State.Plots.Add(plot.I);
            h.Wait(2.1f);
            Assert.Contains($"Properties: Bayside - {plot.Name} made (", Props.Since(mark));
            var made = Singleton<PropertyManager>.Instance.GetProperty(code);
            Assert.True(made.IsOwned);
            Assert.NotEmpty(made.Grids[0].Tiles);
            Assert.Contains(made, Property.OwnedProperties);
            // the scene id that every process gives this lot, so that host and clients match its network object
            Assert.Equal(0x5333_0000_020D_E920UL, made.GetComponent<Il2CppFishNet.Object.NetworkObject>()._SceneId_k__BackingField);
            string guid = Guid.NewGuid().ToString();
            // Places a bed at tile (2, 3) with a known GUID, so the reload can be checked to
            // restore that very item.
            NetworkSingleton<BuildManager>.Instance.CreateGridItem(Registry.GetItem("bed").GetDefaultInstance(1), made.Grids[0], new Vector2(2, 3), 0, guid);

            h.Run("save");
            Assert.True(File.Exists(Path.Combine(Host.SaveFolder, "Properties", code + ".json")));
            mark = World.Log.Length;
            h.Run("menu"); h.Run("load");
            Assert.Contains($"Properties: {code} waits for its home to be built before loading.", Props.Since(mark));
            // The kit's record is held as pending until the property exists, instead of loading at
            // once.
            Assert.NotNull(PropKit.Find(code).Pending);
            // Waits up to 10 seconds for the load message, then a little longer for the load to
            // finish.
            for (int i = 0; i < 10 && !Props.Since(mark).Contains("loaded from the save"); i++) h.Wait(1);
            h.Wait(2.1f);
            Assert.Contains($"Properties: Bayside - {plot.Name} loaded from the save.", Props.Since(mark));
            Assert.DoesNotContain("brought back", Props.Since(mark));
            made = PropKit.Find(code).Prop;
            Assert.True(made.IsOwned);
            Assert.Equal(guid, Assert.Single(made.BuildableItems).GUID);
        }
        finally { Props.Reset(wait: false); }
    }
}

public class PropertyRuleTests
{
    [Fact]
    public void BuyingTakesTheBankFirstThenCashAndAFailedPaymentOwnsNothing()
    {
        var h = Props.Reset();
        try
        {
            var mm = NetworkSingleton<MoneyManager>.Instance;
            var home = Homes.All[0];
            // Bank 30000 covers the price, so the home is paid from the bank alone and cash stays
            // 5000.
            h.Run("money 30000 5000");
            Homes.Buy(home);
            Assert.Equal($"bank {30000 - home.Price:0}, cash 5000", h.Run("money"));
            Assert.True(Homes.Owned(home.I));

            var plot = Plots.All[0];
            h.Run("money 0 20000");
            int paid = mm.Transactions.Count;
            Plots.Buy(plot);
            Assert.Equal($"bank 0, cash {20000 - plot.Price:0}", h.Run("money"));
            // A cash-only purchase adds no entry to the money manager's transactions.
            Assert.Equal(paid, mm.Transactions.Count);
            Assert.True(Plots.Owned(plot.I));

            var home2 = Homes.All[1]; var plot2 = Plots.All[1];
            int mark = World.Log.Length;
            // At the menu no game is loaded, so both purchases fail and each logs the failure
            // once.
            h.Run("menu");
            Homes.Buy(home2); Plots.Buy(plot2);
            Assert.False(Homes.Owned(home2.I));
            Assert.False(Plots.Owned(plot2.I));
            // Splitting on the message gives one more piece than it occurs, so the -1 makes this
            // exactly two failures.
            Assert.Equal(2, Props.Since(mark).Split("the payment didn't go through").Length - 1);
        }
        finally { Props.Reset(wait: false); }
    }

    [Fact]
    public void TheSignHintTellsOwnersGuestsAndThoseShortOfMoneyAndOnlyABuyerBuysWithE()
    {
        var h = Props.Reset();
        try
        {
            var home = Homes.All[0]; var plot = Plots.All[0];
            // With too little money the hint shows the price and the balance, and E buys nothing.
            h.Run("money 100 0");
            Assert.Contains($"screen: {home.Name}: ${home.Price:N0} (you have $100)", Props.ShowAt(h, home.Sign));
            h.Run("press E");
            Assert.Contains($"screen: {plot.Name}: ${plot.Price:N0} (you have $100)", Props.ShowAt(h, plot.Sign));
            h.Run("press E");
            Assert.Equal("bank 100, cash 0", h.Run("money"));

            h.Run("money 90000 0");
            // As a client that is not the server, the hint only says the host can buy, and E buys
            // nothing even with 90000.
            Il2CppFishNet.InstanceFinder.IsServer = false;
            Assert.Contains($"screen: {home.Name}: ${home.Price:N0}. The host can buy it.", Props.ShowAt(h, home.Sign));
            h.Run("press E");
            Assert.Contains($"screen: {plot.Name}: ${plot.Price:N0}. The host can buy it.", Props.ShowAt(h, plot.Sign));
            h.Run("press E");
            Assert.Equal("bank 90000, cash 0", h.Run("money"));
            // Restored here and again in finally, so a failed assert can't leave the server flag
            // off for later tests.
            Il2CppFishNet.InstanceFinder.IsServer = true;

            Assert.False(Homes.Owned(home.I) || Plots.Owned(plot.I));
            Homes.State.Plots.Add(plot.I);
            Assert.Contains($"screen: {plot.Name}: your plot. Build on it with House Builder.", Props.ShowAt(h, plot.Sign));
        }
        finally { Il2CppFishNet.InstanceFinder.IsServer = true; Props.Reset(wait: false); }
    }

    [Fact]
    public void AMissingOrBrokenHomesRecordOwnsNothing()
    {
        World.Built();
        var keep = Homes.State;
        try
        {
            // An empty record and one that is not valid JSON; each must clear the ownership preset
            // in State.
            foreach (string record in new[] { "", "{not json" })
            {
                Homes.State = new HomesSave { Owned = { 0 }, Plots = { 1 } };
                FortifyApi.SetData("BaysideHomes", record);
                Homes.Load();
                Assert.False(Homes.Owned(0) || Plots.Owned(1), record);
            }
            // Only needs the read-failure message to appear once across both records.
            Assert.Contains("couldn't read which homes you own", World.Log);
        }
        finally { Homes.State = keep; Homes.Save(); }
    }

    [Fact]
    public void PropKitHoldKeepsOurRecordUntilTheKitIsMadeAndLetsEverythingElseThrough()
    {
        var h = Props.Reset();
        try
        {
            var pm = Singleton<PropertyManager>.Instance;
            var s = PropKit.Find(PropKit.Prefix + "bay_plot0");
            var rec = new PropertyData { PropertyCode = s.Code };
            // Without OurLoad, loading a record with the kit's code is held: the record and its
            // JSON are kept as pending.
            pm.LoadProperty(rec, "{}");
            Assert.Same(rec, s.Pending);
            Assert.Equal("{}", s.PendingJson);

            s.Pending = null;
            PropKit.OurLoad = true;
            // With OurLoad set the load passes through untouched; it is reset in finally so an
            // exception can't leave it set.
            try { pm.LoadProperty(rec, "{}"); } finally { PropKit.OurLoad = false; }
            Assert.Null(s.Pending);

            Homes.State.Plots.Add(0);
            h.Wait(2.1f);
            Assert.NotNull(s.Prop);
            // Once the property exists, a record for it is no longer held.
            pm.LoadProperty(rec, "{}");
            Assert.Null(s.Pending);

            // A code without the kit prefix passes through and creates no kit entry.
            pm.LoadProperty(new PropertyData { PropertyCode = "t_none" }, "{}");
            Assert.Null(PropKit.Find("t_none"));
        }
        finally { Props.Reset(wait: false); }
    }
}
