/*
 * Builds buyable plots beside the ring road, each a dirt pad with corner stakes and a For Sale
 * sign, and keeps them in All. Update runs the plot logic. It lazily registers or removes each
 * plot's build area, hides the sign once the plot is owned, and sets Hint when the player is near
 * a sign. When the player can pay and presses the use key, it calls Buy. Buy takes the money,
 * records the plot index in Homes.State.Plots and clears Applied, so the next Update registers the
 * build area again. PatchHouseBuilder adds a postfix that rejects placements inside plots the
 * player does not own.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Il2CppScheduleOne.PlayerScripts;
using S1API.Money;
using S2_BS.PrivonorCommon;
using Schedule2.Game;
using UnityEngine;

namespace BaysideMod;

internal static class Plots
{
    /// <summary>
    /// Build only makes a plot for a style listed here. The style's index picks its name from Names
    /// and becomes the plot id used for ownership, so style 6 gives index 1, "Palm Lane Plot".
    /// </summary>
    public static readonly int[] Styles = { 2, 6 };
    private static readonly string[] Names = { "Harbor View Plot", "Palm Lane Plot" };
    private const float Price = 18000f;
    public static string Hint;
    internal sealed class Plot
    {
        public int I;
        public string Name;
        public float Price;
        public Transform Root;
        public Vector3 Sign;
        public bool Applied;
        public UnityEngine.GameObject SignRoot;
    }
    /// <summary>
    /// All plots share these sizes and each Build call overwrites them, so every footprint test
    /// uses the last plot's size. For example, w = 9 and d = 6 give W = max(10, 11) = 11 and D =
    /// max(9, 8) = 9.
    /// </summary>
    internal static float W = 12f, D = 11f;
    public static readonly List<Plot> All = new List<Plot>();
    private static Material _dirt, _post, _sign, _band;

    /// <summary>
    /// If the balance query throws, it reads as 0, so a failure looks like having no funds.
    /// </summary>
    private static float Bank { get { try { return Money.GetOnlineBalance(); } catch { return 0f; } } }
    private static float Cash { get { try { return Money.GetCashBalance(); } catch { return 0f; } } }

    /// <summary>
    /// Returns the first loaded assembly's type with this full name, or null. Assemblies that throw
    /// on lookup are skipped.
    /// </summary>
    private static Type FindType(string name)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type t = null;
            try { t = asm.GetType(name, false); } catch { }
            if (t != null) return t;
        }
        return null;
    }

    /// <summary>True when the player owns the plot.</summary>
    public static bool Owned(int i)
    {
        // Ownership is the plot index being in the saved list. It is false while the state or the
        // list is null.
        return Homes.State != null && Homes.State.Plots != null && Homes.State.Plots.Contains(i);
    }

    public static void Clear()
    {
        // _gated is left set, so a later PatchHouseBuilder call still does not patch twice.
        _gatedLog = false;
        foreach (var p in All)
        {
            try { FortifyApi.RemoveBuildArea("bayside_plot_" + p.I); } catch { }
        }
        All.Clear();
        Hint = null;
    }

    /// <summary>
    /// A buildable plot facing the ring road: a dirt pad with corner stakes and a For Sale
    /// sign. Buying claims it for House Builder and its items place on it like on a property.
    /// </summary>
    public static void Build(Transform parent, Vector3 c, float yaw, float w, float d, int style, float h)
    {
        // The four materials are made on the first Build call and shared by every plot after that.
        if (_dirt == null)
        {
            _dirt = Shapes.M("cm_plot_dirt", new Color(0.72f, 0.55f, 0.38f), 0.05f);
            _post = Shapes.M("cm_plot_post", new Color(0.35f, 0.24f, 0.14f), 0.20f);
            _sign = Shapes.M("cm_plot_sign", new Color(0.95f, 0.94f, 0.90f), 0.30f);
            _band = Shapes.M("cm_plot_band", new Color(0.72f, 0.36f, 0.16f), 0.30f);
        }
        int i = Array.IndexOf(Styles, style);
        if (i < 0) return;
        W = Mathf.Max(10f, w + 2f);
        D = Mathf.Max(9f, d + 2f);
        var r = Shapes.Obj(parent, "Plot_" + Names[i].Replace(" ", "")).transform;
        r.position = new Vector3(c.x, h, c.z);
        r.rotation = Quaternion.Euler(0, yaw, 0);
        var plot = new Plot { I = i, Name = Names[i], Price = Plots.Price, Root = r };
        // The pad's top is at 0.12 in local space, so the 0.13 offset passed to PropKit puts
        // placed items just above it.
        Shapes.Box(r, new Vector3(0f, 0.06f, 0f), new Vector3(W, 0.12f, D), _dirt, 0f, true, "Pad");
        foreach (float sx in new[] { -1f, 1f })
            foreach (float sz in new[] { -1f, 1f })
                Shapes.Box(r, new Vector3(sx * (W * 0.5f - 0.1f), 0.5f, sz * (D * 0.5f - 0.1f)), new Vector3(0.14f, 1f, 0.14f), _post, 0f, false, "Stake");
        // The sign stands 1.2 beyond the front (+z) edge, offset sideways by 30% of the width.
        var s = new Vector3(W * 0.3f, 0f, D * 0.5f + 1.2f);
        var so = Shapes.Obj(r, "ForSaleSign");
        var st = so.transform;
        plot.SignRoot = so;
        Shapes.Box(st, s + new Vector3(0f, 0.75f, 0f), new Vector3(0.09f, 1.5f, 0.09f), _post, 0f, false, "SignPost");
        Shapes.Box(st, s + new Vector3(0f, 1.15f, 0f), new Vector3(1.4f, 0.8f, 0.05f), _sign, 0f, false, "SignBoard");
        Shapes.Box(st, s + new Vector3(0f, 1.48f, 0.03f), new Vector3(1.4f, 0.14f, 0.01f), _band, 0f, false, "SignBand");
        // Stored in world space 1 m above the sign's base, this is the point Update measures the 3
        // m approach distance from.
        plot.Sign = r.TransformPoint(s + new Vector3(0f, 1.0f, 0f));
        // The root and the ownership test are passed as lambdas, so the current root and ownership
        // are read each time they are called. The registered area is the pad shrunk by 0.7 on each
        // axis.
        PropKit.Register("bay_plot" + i, "Bayside - " + Names[i], () => plot.Root,
            new Vector3(0f, 0.13f, 0f), W - 0.7f, D - 0.7f, () => Owned(plot.I));
        PropKit.SetDock("bay_plot" + i, new Vector3(W * 0.5f + 2.2f, 0.13f, D * 0.25f), 0f);
        All.Add(plot);
        BaysideCore.Log.Msg("Bayside: building plot " + Names[i] + " on the ring road at " + Island.Fmt(c) + ".");
    }

    /// <summary>Removes the ring-road trees sitting on or next to the plots.</summary>
    public static void ClearTrees(Transform green)
    {
        if (green == null) return;
        int removed = 0;
        // A tree is destroyed when its position lies within 1.8 of any plot's footprint in that
        // plot's x/z. The break counts each tree only once, and height is not checked.
        for (int i = green.childCount - 1; i >= 0; i--)
        {
            var t = green.GetChild(i);
            foreach (var p in All)
            {
                if (p.Root == null) continue;
                var l = p.Root.InverseTransformPoint(t.position);
                if (Mathf.Abs(l.x) <= W * 0.5f + 1.8f && Mathf.Abs(l.z) <= D * 0.5f + 1.8f)
                {
                    UnityEngine.Object.Destroy(t.gameObject);
                    removed++;
                    break;
                }
            }
        }
        if (removed > 0) BaysideCore.Log.Msg("Bayside: " + removed + " tree(s) cleared off the plots.");
    }

    /// <summary>True if the point is within any plot's footprint.</summary>
    public static bool InPlot(Vector3 p)
    {
        foreach (var pl in All)
        {
            if (pl.Root == null) continue;
            var l = pl.Root.InverseTransformPoint(p);
            // The footprint is treated as a box from 1.5 below the root to 40 above it.
            if (Mathf.Abs(l.x) <= W * 0.5f && Mathf.Abs(l.z) <= D * 0.5f && l.y > -1.5f && l.y < 40f) return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the same box test as InPlot, but returns the first plot that matches.
    /// </summary>
    private static Plot PlotAt(Vector3 p)
    {
        foreach (var pl in All)
        {
            if (pl.Root == null) continue;
            var l = pl.Root.InverseTransformPoint(p);
            if (Mathf.Abs(l.x) <= W * 0.5f && Mathf.Abs(l.z) <= D * 0.5f && l.y > -1.5f && l.y < 40f) return pl;
        }
        return null;
    }

    // applied lazily
    private static void Apply(Plot p)
    {
        // Applied is set before the attempt, so a failing call is not retried every frame. The
        // build-area test checks only local x/z against the shared W and D.
        p.Applied = true;
        try
        {
            if (Owned(p.I))
                FortifyApi.AddBuildArea("bayside_plot_" + p.I,
                    v => { var l = p.Root.InverseTransformPoint(v); return Mathf.Abs(l.x) <= W * 0.5f && Mathf.Abs(l.z) <= D * 0.5f; },
                    p.Root);
            else
                FortifyApi.RemoveBuildArea("bayside_plot_" + p.I);
        }
        catch { }
    }

    public static void Update()
    {
        // Hint is cleared on every call. The loop stops at the first plot whose sign is within 3
        // m, so plots after it in All skip Apply and the sign toggle on that call.
        Hint = null;
        var me = Player.Local;
        if (me == null) return;
        var pos = me.transform.position;
        foreach (var p in All)
        {
            if (p.Root == null) continue;
            if (!p.Applied) Apply(p);
            bool owned = Owned(p.I);
            // The toggle only runs when the sign's state is wrong: it shows the sign for an
            // unowned plot and hides it for an owned one.
            if (p.SignRoot != null && p.SignRoot.activeSelf == owned) p.SignRoot.SetActive(!owned);
            if (Vector3.Distance(pos, p.Sign) > 3f) continue;
            if (Owned(p.I))
            {
                Hint = p.Name + ": your plot. Build on it with House Builder.";
                return;
            }
            if (FortifyApi.IsGuest) { Hint = $"{p.Name}: ${p.Price:N0}. The host can buy it."; return; }
            // Bank and cash are added together to decide whether the plot is affordable.
            float funds = Bank + Cash;
            Hint = funds >= p.Price ? $"[{FortifyApi.UseKey}] Buy {p.Name} (${p.Price:N0}), then build on it with House Builder" : $"{p.Name}: ${p.Price:N0} (you have ${funds:N0})";
            if (funds >= p.Price && FortifyApi.KeyDown(FortifyApi.UseKey)) { Buy(p); return; }
            break;
        }
    }

    internal static void Buy(Plot p)
    {
        // Buy does not check funds itself; Update does that before calling it. With a price of
        // 18000 and a bank balance of 5000, 5000 comes from the bank and the other 13000 from
        // cash.
        float bank = Bank;
        float price = p.Price;
        // bank first, the rest in cash
        try
        {
            if (bank >= price)
                Money.CreateOnlineTransaction("Bayside Realty", -price, 1f, p.Name + " on Bayside");
            else
            {
                if (bank > 0f) Money.CreateOnlineTransaction("Bayside Realty", -bank, 1f, p.Name + " on Bayside");
                Money.ChangeCashBalance(-(price - bank), true, true);
            }
        }
        catch (Exception e) { BaysideCore.Log.Warning("Bayside: the payment didn't go through (" + e.Message + ")."); return; }
        // The Contains check stops a repeat purchase from adding the index twice.
        if (!Homes.State.Plots.Contains(p.I)) Homes.State.Plots.Add(p.I);
        p.Applied = false;
        Homes.Save();
        FortifyApi.Notify(p.Name + " is yours", "Build on it with House Builder. Your items place on it like any property and deliveries come to its bay.");
    }

    private static bool _gated;
    private static bool _gatedLog;

    /// <summary>Stops House Builder posts going down inside a plot the player doesn't own.</summary>
    public static void PatchHouseBuilder(Harmony h)
    {
        // The patch is applied at most once per run.
        if (_gated) return;
        _gated = true;
        // Each of the two type names is tried. A missing type or Aim method is skipped silently,
        // and any other error is logged.
        foreach (string name in new[] { "HouseBuilder.Building", "HoldTheFort.Building" })
        {
            try
            {
                var t = FindType(name);
                if (t == null) continue;
                var m = AccessTools.Method(t, "Aim");
                if (m == null) continue;
                h.Patch(m, postfix: new HarmonyMethod(typeof(Plots), nameof(AimPost)));
            }
            catch (Exception e)
            {
                BaysideCore.Log.Msg("Bayside: " + name + " plot gate skipped (" + e.Message + ").");
            }
        }
    }

    /// <summary>
    /// Harmony matches these parameters to the original Aim method's pos and problem by name. The
    /// postfix only vetoes a placement the original accepted, and only when it falls inside an
    /// unowned plot. Any exception leaves the original result unchanged.
    /// </summary>
    private static void AimPost(ref bool __result, ref Vector3 pos, ref string problem)
    {
        try
        {
            if (!__result) return;
            var plot = PlotAt(pos);
            if (plot == null || Owned(plot.I)) return;
            __result = false;
            problem = $"Buy {plot.Name} first (${plot.Price:N0}, sign at the front of the plot).";
        }
        catch { }
    }

    internal static string Dev()
    {
        var sb = new StringBuilder();
        // Builds one status line per plot showing its name, whether it is owned and where its sign
        // is.
        foreach (var p in All) sb.Append(p.Name + " owned " + Owned(p.I) + " sign " + p.Sign.ToString("F1") + " | ");
        return sb.ToString();
    }
}
