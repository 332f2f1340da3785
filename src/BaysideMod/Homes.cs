using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppTMPro;
using MelonLoader;
using S1API.GameTime;
using S1API.Money;
using S2_BS.PrivonorCommon;
using Schedule2.Game;
using UnityEngine;
using UnityEngine.UI;

namespace BaysideMod;

/// <summary>
/// Owned holds indexes into Slots, Names and Prices (0 to 2), not plot slot numbers.
/// </summary>
internal sealed class HomesSave
{
    public bool Told { get; set; }
    public List<int> Owned { get; set; } = new();
    public List<int> Plots { get; set; } = new();
}

/// <summary>
/// Buyable island houses. Each one is a complete little home built on a free plot: foundation,
/// floor, walls with a real front door (a hinged door leaf you can walk through), a window on
/// every side, a ceiling with an inside light, a roof, a porch, a path and a mailbox in the yard,
/// and a realtor's "For Sale" sign. Window glass carries real emission and the inside pendants are
/// real lights, off all day, on at night once the house is yours. Once one is yours the door opens
/// as you approach, the lamps are lit after dark, the house counts as shelter, and Fortify Your Base
/// decorates the interior and the yard. The buy is a real transaction on the vanilla money path,
/// and unfurnished is a perfectly good home.
/// </summary>
internal static class Homes
{
    private const string SaveKey = "BaysideHomes";

    // The plot slots that get a house.
    public static readonly int[] Slots = { 1, 3, 5 };

    private static readonly string[] Names = { "Beach Cottage", "Harbor House", "Palm Bungalow" };
    private static readonly float[] Prices = { 18000f, 26000f, 21000f };

    public sealed class Home
    {
        public int I; public string Name; public float Price;
        public Transform Root, Hinge;
        public float W, D, Front, Wh, BaseY, DoorX;
        public TextMeshPro Text;
        public Vector3 Sign;
        public GameObject SignRoot;
        public float Open;
        public bool Applied;
        /// <summary>
        /// -1 matches neither 0 nor 1, so the first periodic check always rewrites the sign.
        /// </summary>
        public int SignShown = -1;
        public readonly List<Renderer> Lit = new();
        public readonly List<Light> Lights = new();
    }

    public static readonly List<Home> All = new();
    public static HomesSave State = new();
    public static string Hint;

    private static bool _ready;
    private static bool _night;
    private static bool _nightKnown;
    private static float _checkAt;
    private static float _noteAt;

    private static Material _glass, _glassLit, _lampOff, _lampOn, _white, _floor, _rug, _sign, _red, _post, _sold;

    /// <summary>
    /// A failed balance read counts as 0, so a sale cannot be offered on an unknown balance.
    /// </summary>
    private static float Bank { get { try { return Money.GetOnlineBalance(); } catch { return 0; } } }
    private static float Cash { get { try { return Money.GetCashBalance(); } catch { return 0; } } }

    public static bool Owned(int i) { return State.Owned.Contains(i); }

    public static void Load()
    {
        State = new HomesSave();
        try { string p = FortifyApi.GetData(SaveKey); if (!string.IsNullOrEmpty(p)) State = System.Text.Json.JsonSerializer.Deserialize<HomesSave>(p) ?? new HomesSave(); }
        catch (Exception e) { BaysideCore.Log.Warning("Bayside: couldn't read which homes you own (" + e.Message + ")."); State = new HomesSave(); }
        _ready = true;
        // Re-applying every home on the next Update rebuilds its build area, shelter and sign from
        // the newly loaded ownership.
        foreach (Home h in All) h.Applied = false;
    }

    public static void Save()
    {
        try { FortifyApi.SetData(SaveKey, System.Text.Json.JsonSerializer.Serialize(State)); }
        catch (Exception e) { BaysideCore.Log.Warning("Bayside: couldn't save your homes (" + e.Message + ")."); }
    }

    /// <summary>Forget the homes built this world and their build areas and shelters (on menu/scene reset).</summary>
    public static void ClearBuilt()
    {
        foreach (Home h in All)
        {
            // These keys match the ones Apply registers under, so stale areas and shelters from
            // the last world are removed.
            FortifyApi.RemoveBuildArea("bayside_home_" + h.I);
            FortifyApi.RemoveShelter("bayside_home_" + h.I);
        }
        All.Clear();
        Hint = null;
        _nightKnown = false;
        _noteAt = 0f;
    }

    // ------------------------------------------------------------------ materials

    private static void Mats()
    {
        _glass = Shapes.M("glass", new Color(0.16f, 0.20f, 0.25f), 0.85f, 0.10f);
        _glassLit = FortifyApi.Emissive("bs_glasslit", new Color(0.95f, 0.8f, 0.55f), new Color(1.6f, 1.15f, 0.6f), 0.6f);
        _lampOff = Shapes.M("lampoff", new Color(0.85f, 0.85f, 0.8f), 0.6f, 0f);
        _lampOn = FortifyApi.Emissive("bs_lampon", new Color(1f, 0.92f, 0.75f), new Color(3.2f, 2.6f, 1.6f), 0.6f);
        _white = Shapes.M("trimwhite", new Color(0.93f, 0.93f, 0.9f), 0.25f, 0f);
        _floor = Shapes.M("floorboards", new Color(0.55f, 0.38f, 0.22f), 0.3f, 0f);
        _rug = Shapes.M("rug", new Color(0.55f, 0.18f, 0.2f), 0.05f, 0f);
        _sign = Shapes.M("realtysign", new Color(0.95f, 0.95f, 0.92f), 0.3f, 0f);
        _red = Shapes.M("realtyred", new Color(0.75f, 0.1f, 0.12f), 0.3f, 0f);
        _post = Shapes.M("realtypost", new Color(0.3f, 0.22f, 0.15f), 0.2f, 0f);
        _sold = Shapes.M("realtysold", new Color(0.12f, 0.5f, 0.25f), 0.3f, 0f);
    }

    // ------------------------------------------------------------------ building

    public static void Build(Transform parent, Vector3 c, float yaw, float w, float d, float frontYard,
        int slot, Material wall, Material roof, Material door, float h)
    {
        if (_glass == null) Mats();
        // Only listed slots get a house, and idx also indexes Names and Prices, so those arrays
        // must stay the same length as Slots.
        int idx = Array.IndexOf(Slots, slot);
        if (idx < 0) return;
        Home H = new Home { I = idx, Name = Names[idx], Price = Prices[idx],
            W = w, D = d, Front = frontYard, Wh = 3.3f, BaseY = 0.4f, DoorX = 0f };

        Transform home = Shapes.Obj(parent, "Home_" + H.Name.Replace(" ", "")).transform;
        home.position = new Vector3(c.x, h, c.z);
        home.rotation = Quaternion.Euler(0, yaw, 0);
        H.Root = home;

        PropKit.Register("bay_home" + idx, "Bayside - " + H.Name,
            () => H.Root, new Vector3(0, H.BaseY + 0.02f, 0), w - 0.5f, d - 0.5f,
            () => Owned(H.I), H.Wh - 0.1f);
        // A dock point off the side of the yard.
        PropKit.SetDock("bay_home" + idx, new Vector3(-w * 0.42f, 0.05f, d * 0.5f + frontYard * 0.5f));

        float W = w, D = d;

        // ----- physical house (local space, front wall at +Z, back wall at -Z) -----
        float WH = H.Wh, BY = H.BaseY;
        float hw = 0.18f;
        float hd = D * 0.5f;

        // foundation + a visible floor plate inside
        Shapes.Box(home, new Vector3(0, BY * 0.5f, 0), new Vector3(W + 0.3f, BY, D + 0.3f),
            Shapes.M("concrete", new Color(0.6f, 0.6f, 0.58f), 0.12f, 0f), solid: true, name: "Foundation");
        // The floor plate is inset by the wall thickness on every side so it never pokes through
        // the walls.
        Shapes.Box(home, new Vector3(0, BY + 0.01f, 0), new Vector3(W - hw * 2, 0.02f, D - hw * 2), _floor, solid: false, name: "Floorboards");
        Shapes.Box(home, new Vector3(0, BY + 0.025f, -D * 0.05f), new Vector3(W * 0.42f, 0.012f, D * 0.4f), _rug, solid: false, name: "Rug");

        // back wall (solid)
        Shapes.Box(home, new Vector3(0, BY + WH * 0.5f, -hd + hw * 0.5f), new Vector3(W, WH, hw), wall, solid: true, name: "BackWall");

        // side walls, one solid panel each
        foreach (float side in new float[] { -1, 1 })
            Shapes.Box(home, new Vector3(side * (W * 0.5f - hw * 0.5f), BY + WH * 0.5f, 0),
                new Vector3(hw, WH, D), wall, solid: true, name: "SideWall");

        // front wall in three pieces around the door opening (1.3 wide, 2.3 high, centred at DoorX).
        float doorW = 1.3f, doorH = 2.3f;
        float dx = H.DoorX;
        // The wall is split around the door. With W = 8 and DoorX = 0, each side piece is (-0.65)
        // - (-4) = 3.35 wide. DoorX must keep both widths positive.
        float leftW = (dx - doorW * 0.5f) - (-W * 0.5f);
        float rightW = (W * 0.5f) - (dx + doorW * 0.5f);
        Shapes.Box(home, new Vector3(-W * 0.5f + leftW * 0.5f, BY + WH * 0.5f, hd - hw * 0.5f),
            new Vector3(leftW, WH, hw), wall, solid: true, name: "FrontWall");
        Shapes.Box(home, new Vector3(W * 0.5f - rightW * 0.5f, BY + WH * 0.5f, hd - hw * 0.5f),
            new Vector3(rightW, WH, hw), wall, solid: true, name: "FrontWall");
        Shapes.Box(home, new Vector3(dx, BY + doorH + (WH - doorH) * 0.5f, hd - hw * 0.5f),
            new Vector3(doorW, WH - doorH, hw), wall, solid: true, name: "Lintel");

        // Door frame trim (white posts + header)
        Shapes.Box(home, new Vector3(dx, BY + doorH + 0.06f, hd + 0.02f),
            new Vector3(doorW + 0.24f, 0.12f, 0.06f), _white, solid: false, name: "DoorTrim");
        foreach (float side in new float[] { -1, 1 })
            Shapes.Box(home, new Vector3(dx + side * (doorW * 0.5f + 0.06f), BY + doorH * 0.5f, hd + 0.02f),
                new Vector3(0.12f, doorH, 0.06f), _white, solid: false, name: "DoorTrim");

        // The hinged door leaf, a child of a pivot at the left jamb. Turning it around the hinge
        // (Update drives the local rotation) leaves a real walk-through gap. Closed it fills the
        // opening; the knob sits near the far edge.
        Transform hinge = Shapes.Obj(home, "Hinge").transform;
        // The pivot sits at the left jamb, and the leaf box is offset by half its width so it
        // swings from that edge.
        hinge.localPosition = new Vector3(dx - doorW * 0.5f + 0.04f, BY, hd - hw * 0.5f);
        hinge.localRotation = Quaternion.identity;
        H.Hinge = hinge;
        Shapes.Box(hinge, new Vector3(doorW * 0.5f - 0.04f, doorH * 0.5f, 0),
            new Vector3(doorW - 0.10f, doorH - 0.04f, 0.07f), door, solid: true, name: "Door");
        Shapes.Box(hinge, new Vector3(doorW - 0.3f, 1.0f, 0.06f), new Vector3(0.07f, 0.07f, 0.06f),
            Shapes.M("bs_knob_brass", new Color(0.56f, 0.44f, 0.1f), 0.2f, 0f), solid: false, name: "Knob");

        // ceiling with fascia (overhang on top)
        Shapes.Box(home, new Vector3(0, BY + WH - 0.06f, 0), new Vector3(W, 0.12f, D), _white, solid: true, name: "Ceiling");
        Shapes.Box(home, new Vector3(0, BY + WH - 0.08f, 0), new Vector3(W + 0.10f, 0.16f, D + 0.10f), _white, solid: false, name: "Fascia");

        // roof: a gable whose span and turn follow the slot's parity.
        bool ridgeFront = slot % 2 == 0;
        // For example, W = 8 gives a rise of 8 * 0.36 = 2.88 above the ceiling.
        float rise = ridgeFront ? D * 0.38f : W * 0.36f;
        Mesh gable = ridgeFront ? Shapes.GableRoof(D, W, rise, 0.45f) : Shapes.GableRoof(W, D, rise, 0.45f);
        GameObject roofOb = Shapes.MeshObj(home, "Roof", gable, new[] { roof, wall }, collider: false);
        roofOb.transform.localPosition = new Vector3(0, BY + WH, 0);
        if (ridgeFront) roofOb.transform.localRotation = Quaternion.Euler(0, 90, 0);

        // windows: frame, glass and an inner pane; two in front, one on each side, two at the back.
        foreach (float sx in new float[] { -W * 0.3f, W * 0.3f })
            Window(H, home, new Vector3(sx, BY + 1.6f, hd), Vector3.forward, 1.3f, 1.25f, hw);
        foreach (float side in new float[] { -1, 1 })
            Window(H, home, new Vector3(side * W * 0.5f, BY + 1.6f, -D * 0.12f), new Vector3(side, 0, 0), 1.1f, 1.15f, hw);
        foreach (float sx in new float[] { -W * 0.25f, W * 0.25f })
            Window(H, home, new Vector3(sx, BY + 1.6f, -hd), -Vector3.forward, 1.2f, 1.15f, hw);

        // one inside pendant and the porch lamp, plus their real Lights, off all day
        GameObject pendant = Shapes.Box(home, new Vector3(0, BY + WH - 0.16f, 0), new Vector3(0.5f, 0.08f, 0.5f), _lampOff, solid: false, name: "CeilingLight");
        H.Lit.Add(pendant.GetComponent<Renderer>());
        GameObject porchL = Shapes.Box(home, new Vector3(dx + doorW * 0.5f + 0.35f, BY + 2.1f, hd + 0.1f),
            new Vector3(0.18f, 0.26f, 0.14f), _lampOff, solid: false, name: "PorchLight");
        H.Lit.Add(porchL.GetComponent<Renderer>());
        AddLight(H, home, new Vector3(0, BY + WH - 0.4f, 0), 9f, 1.4f);
        AddLight(H, home, new Vector3(dx + doorW * 0.5f + 0.35f, BY + 2, hd + 0.5f), 5f, 0.8f);

        // porch: two steps, a path across the yard, and the mailbox
        Material concrete = Shapes.M("concrete", new Color(0.6f, 0.6f, 0.58f), 0.12f, 0f);
        Shapes.Box(home, new Vector3(dx, 0.10f, hd + 0.95f), new Vector3(1.8f, 0.20f, 0.5f), concrete, solid: true, name: "Step");
        Shapes.Box(home, new Vector3(dx, 0.2f, hd + 0.45f), new Vector3(1.8f, 0.4f, 0.6f), concrete, solid: true, name: "Step");
        // The path starts 1.2 past the front wall, beyond both steps, and overlaps 0.3 into the
        // yard edge. With frontYard = 5 it is 4.1 long and centred 3.1 in front of the wall.
        Shapes.Box(home, new Vector3(dx, 0.03f, hd + 1.2f + (frontYard - 1.2f) * 0.5f),
            new Vector3(1.2f, 0.06f, frontYard - 1.2f + 0.3f), concrete, solid: false, name: "Path");

        float mailX = dx - 1.3f;
        Shapes.Box(home, new Vector3(mailX, 0.55f, hd + frontYard - 0.5f), new Vector3(0.08f, 1.1f, 0.08f), _post, solid: false, name: "MailPost");
        Shapes.Box(home, new Vector3(mailX, 1.18f, hd + frontYard - 0.5f), new Vector3(0.26f, 0.26f, 0.46f), door, solid: false, name: "Mailbox");

        // ----- the realtor's "FOR SALE" sign, a child of its own so it can drop when owned -----
        Vector3 signPole = new Vector3(W * 0.3f, 0, hd + frontYard - 0.7f);
        Transform signOb = Shapes.Obj(home, "ForSaleSign").transform;
        H.SignRoot = signOb.gameObject;
        Shapes.Box(signOb, signPole + new Vector3(0, 0.75f, 0), new Vector3(0.09f, 1.5f, 0.09f), _post, solid: false, name: "SignPost");
        Shapes.Box(signOb, signPole + new Vector3(0.62f, 1.42f, 0), new Vector3(1.3f, 0.07f, 0.07f), _post, solid: false, name: "SignArm");
        Shapes.Box(signOb, signPole + new Vector3(0.68f, 1.0f, 0), new Vector3(1.1f, 0.72f, 0.05f), _sign, solid: false, name: "SignBoard");
        Shapes.Box(signOb, signPole + new Vector3(0.68f, 1.29f, 0.03f), new Vector3(1.1f, 0.14f, 0.01f), _red, solid: false, name: "SignBand");
        Shapes.Box(signOb, signPole + new Vector3(0.68f, 1.29f, -0.03f), new Vector3(1.1f, 0.14f, 0.01f), _red, solid: false, name: "SignBand");
        // This is a world position taken once, after the root is placed. The buy prompt measures 3
        // m from it and will not follow the house if it moves later.
        H.Sign = home.TransformPoint(signPole + new Vector3(0.68f, 1.0f, 0));
        H.Text = Text(signOb, "", home.TransformPoint(signPole + new Vector3(0.68f, 0.98f, 0.035f)),
            home.rotation, new Vector2(0.98f, 0.5f), new Color(0.12f, 0.12f, 0.14f));
        // the realty name in white on the red band
        Text(signOb, "BAYSIDE REALTY", home.TransformPoint(signPole + new Vector3(0.68f, 1.29f, 0.04f)),
            home.rotation, new Vector2(1f, 0.12f), Color.white);

        All.Add(H);
        SetSign(H);
    }

    private static void Window(Home home, Transform t, Vector3 at, Vector3 normal,
        float w, float h, float th)
    {
        bool side = Mathf.Abs(normal.x) > 0.5f;
        // Side windows lie in the wall's YZ plane, so their thin axis is X rather than Z.
        Vector3 frame = side ? new Vector3(0.06f, h + 0.18f, w + 0.18f) : new Vector3(w + 0.18f, h + 0.18f, 0.06f);
        Vector3 pane = side ? new Vector3(0.05f, h, w) : new Vector3(w, h, 0.05f);
        Shapes.Box(t, at + normal * 0.03f, frame, _white, solid: false, name: "Frame");
        home.Lit.Add(Shapes.Box(t, at + normal * 0.05f, pane, _glass, solid: false, name: "Glass")
            .GetComponent<Renderer>());
        // a second pane on the inner face of the wall
        Shapes.Box(t, at - normal * (th + 0.01f), pane, _glass, solid: false, name: "GlassIn");
    }

    private static void AddLight(Home home, Transform t, Vector3 at, float range, float intensity)
    {
        try
        {
            GameObject g = new GameObject("Light");
            g.transform.SetParent(t, false);
            g.transform.localPosition = at;
            Light L = g.AddComponent<Light>();
            L.type = LightType.Point;
            L.range = range;
            L.intensity = intensity;
            L.color = new Color(1f, 0.85f, 0.65f);
            L.shadows = LightShadows.None;
            // Lights start disabled, and only the night check in Update turns them on.
            L.enabled = false;
            home.Lights.Add(L);
        }
        catch { }
    }

    private static TextMeshPro Text(Transform parent, string text, Vector3 pos, Quaternion rot, Vector2 size, Color col)
    {
        try
        {
            GameObject go = new GameObject("Text");
            // The parent keeps the world pose set just below. Rotation is given in world space, so
            // the text follows the house's yaw.
            go.transform.SetParent(parent, true);
            go.transform.position = pos;
            go.transform.rotation = rot * Quaternion.Euler(0, 180, 0);    // face the player walking up
            TextMeshPro tm = go.AddComponent<TextMeshPro>();
            tm.text = text;
            tm.enableAutoSizing = true;
            tm.fontSizeMin = 0.3f; tm.fontSizeMax = 30f;
            tm.alignment = TextAlignmentOptions.Center;
            tm.color = col;
            tm.fontStyle = FontStyles.Bold;
            tm.rectTransform.sizeDelta = size;
            return tm;
        }
        catch (Exception e) { BaysideCore.Log.Msg("Bayside: sign text skipped (" + e.Message + ")."); return null; }
    }

    private static void SetSign(Home h)
    {
        try
        {
            // Before Load, every sign reads for sale whatever the list holds.
            bool forSale = !(_ready && Owned(h.I));
            h.SignShown = forSale ? 1 : 0;
            if (h.SignRoot != null) h.SignRoot.SetActive(forSale);
            if (h.Text == null) return;
            h.Text.text = forSale ? ("FOR SALE\n<size=60%>" + h.Name.ToUpperInvariant() + "  $" + h.Price.ToString("N0") + "</size>")
                : ("SOLD\n<size=60%>" + h.Name.ToUpperInvariant() + "</size>");
            h.Text.color = forSale ? new Color(0.12f, 0.12f, 0.14f) : new Color(0.1f, 0.45f, 0.2f);
        }
        catch { }
    }

    // ------------------------------------------------------------------ states

    private static bool InYard(Home h, Vector3 p)
    {
        if (h.Root == null) return false;
        Vector3 l = h.Root.InverseTransformPoint(p);
        // generous bounds: the walls alone would strand anyone who passed through the door
        return Mathf.Abs(l.x) <= h.W * 0.5f + 2.4f && l.z >= -h.D * 0.5f - 2.6f
            && l.z <= h.D * 0.5f + h.Front && l.y > -1.5f && l.y < h.BaseY + h.Wh + 4f;
    }

    /// <summary>The inside of the house: the shelter probe only counts a standing spot here.</summary>
    private static bool InHouse(Home h, Vector3 p)
    {
        if (h.Root == null) return false;
        Vector3 l = h.Root.InverseTransformPoint(p);
        // The 0.1 inset keeps a spot inside the walls, and y > 0 is measured from the house root.
        return Mathf.Abs(l.x) < h.W * 0.5f - 0.1f && Mathf.Abs(l.z) < h.D * 0.5f - 0.1f
            && l.y > 0f && l.y < h.BaseY + h.Wh;
    }

    private static void Apply(Home h)
    {
        h.Applied = true;
        // The sign is refreshed before the early return so un-owned homes also show "FOR SALE".
        SetSign(h);
        string sub = "bayside_home_" + h.I;
        if (!Owned(h.I))
        {
            FortifyApi.RemoveBuildArea(sub);
            FortifyApi.RemoveShelter(sub);
            return;
        }
        // Build area and shelter exist only while owned, and both are removed again when ownership
        // goes.
        FortifyApi.AddBuildArea(sub, p => InYard(h, p), h.Root);
        FortifyApi.AddShelter(sub, p => InHouse(h, p));
        _nightKnown = false;
    }

    /// <summary>
    /// Bank money is spent first and only the remainder comes from cash. For example, with a price
    /// of 18,000 and 5,000 in the bank, 5,000 is taken from the bank and 13,000 from cash. If the
    /// payment throws, the method returns before ownership is recorded.
    /// </summary>
    internal static void Buy(Home h)
    {
        float bank = Bank, price = h.Price;
        try
        {
            if (bank >= price) Money.CreateOnlineTransaction("Bayside Realty", -price, 1f, h.Name + " on Bayside");
            else
            {
                if (bank > 0f) Money.CreateOnlineTransaction("Bayside Realty", -bank, 1f, h.Name + " on Bayside");
                Money.ChangeCashBalance(-(price - bank), true, true);
            }
        }
        catch (Exception e) { BaysideCore.Log.Warning("Bayside: the payment didn't go through (" + e.Message + ")."); return; }

        // The guard keeps an index from being stored twice.
        if (!State.Owned.Contains(h.I)) State.Owned.Add(h.I);
        Apply(h);
        // Ownership is changed only in memory here, and persists once Save runs.
        FortifyApi.Notify(h.Name + " is yours", FortifyApi.Linked
            ? "The front door opens as you walk up. Furnish it with Fortify Your Base items, inside and out in the yard."
            : "The front door opens as you walk up, and the lights come on at night. Make it yours.");
        BaysideCore.Log.Msg("Bayside: bought " + h.Name + " for $" + price.ToString("N0") + ".");
    }

    private static int _devNext;
    private static float _signCheckAt;

    /// <summary>Developer keys, with Ctrl held: 3 jumps to the next home's sign, 2 toggles
    /// ownership of the nearest home.</summary>
    private static void DevKeys(Vector3 pos)
    {
        if (!FortifyApi.DevKeys || (!FortifyApi.KeyHeld(KeyCode.LeftControl) && !FortifyApi.KeyHeld(KeyCode.RightControl))) return;
        if (FortifyApi.KeyDown(KeyCode.Alpha3) && All.Count > 0)
        {
            // The counter wraps with modulo, so repeated presses cycle through every home in
            // order.
            Home h = All[_devNext++ % All.Count];
            Island.Jump(h.Root.TransformPoint(new Vector3(h.W * 0.3f + 0.68f, 0.4f, h.D * 0.5f + h.Front + 1.6f)), h.Root.position);
            BaysideCore.Log.Msg("Bayside dev: at " + h.Name + "'s sign " + Island.Fmt(h.Sign) + " (owned " + Owned(h.I) + ").");
        }

        if (FortifyApi.KeyDown(KeyCode.Alpha2))
        {
            // own or un-own the nearest one, to test the sold state and the lights without paying
            Home near = null; float best = 30f;
            foreach (Home h in All) { float d = Vector3.Distance(pos, h.Root.position); if (d < best) { best = d; near = h; } }
            if (near != null)
            {
                // This edits State directly, so the change persists only if a save follows.
                if (Owned(near.I)) State.Owned.Remove(near.I); else State.Owned.Add(near.I);
                Apply(near); _nightKnown = false;
                BaysideCore.Log.Msg("Bayside dev: " + near.Name + " owned " + Owned(near.I) + " (not saved unless you save).");
            }
        }
    }

    public static void Update()
    {
        Hint = null;
        // Nothing runs until Load has set _ready and the save data is available. This keeps signs
        // and shelters from acting on a default, empty ownership list.
        if (!_ready || All.Count == 0 || !FortifyApi.DataReady) return;

        // keep each sign in step with ownership, checked every 1.5 seconds
        if (Time.unscaledTime >= _signCheckAt)
        {
            _signCheckAt = Time.unscaledTime + 1.5f;
            foreach (Home h in All)
                if (h.SignShown != (Owned(h.I) ? 0 : 1)) SetSign(h);
        }

        Player me = Player.Local;
        if (me == null) return;

        bool guest = FortifyApi.IsGuest;
        Vector3 pos = me.transform.position;

        foreach (Home h in All)
        {
            if (h.Root == null) continue;
            if (!h.Applied) Apply(h);

            bool owned = Owned(h.I);
            if (Vector3.Distance(pos, h.Sign) < 3f)
            {
                if (owned) Hint = h.Name + ": your home on Bayside.";
                else if (guest) Hint = h.Name + ": $" + h.Price.ToString("N0") + ". The host can buy it.";
                else
                {
                    float funds = Bank + Cash;
                    Hint = funds >= h.Price ? "[" + FortifyApi.UseKey + "] Buy " + h.Name + " on Bayside ($" + h.Price.ToString("N0") + ")"
                        : h.Name + ": $" + h.Price.ToString("N0") + " (you have $" + funds.ToString("N0") + ")";
                    // The affordability test uses bank plus cash, matching how Buy splits the
                    // payment.
                    if (funds >= h.Price && FortifyApi.KeyDown(FortifyApi.UseKey)) Buy(h);
                }
            }

            // the door swings open for the owner standing near the doorway
            Vector3 doorPos = h.Root.TransformPoint(new Vector3(h.DoorX, h.BaseY + 1.0f, h.D * 0.5f));
            // Open runs from 0 (closed) to 1 (open) at 1.6 per second, so a full swing takes about
            // 0.6 s. Un-owned houses always close.
            float want = owned && Vector3.Distance(pos, doorPos) < 2.6f ? 1f : 0f;
            if (!Mathf.Approximately(h.Open, want))
            {
                h.Open = Mathf.MoveTowards(h.Open, want, Time.deltaTime * 1.6f);
                if (h.Hinge != null)
                    h.Hinge.localRotation = Quaternion.Euler(0, -100f * Mathf.SmoothStep(0, 1, h.Open), 0);
            }
        }

        DevKeys(pos);

        // one notice, ~40s in, once per save
        if (!guest && !State.Told)
        {
            // A zero _noteAt means the notice is not scheduled yet. The first eligible frame
            // schedules it 40 s out, and ClearBuilt resets it.
            if (_noteAt <= 0f) _noteAt = Time.unscaledTime + 40f;
            else if (Time.unscaledTime >= _noteAt)
            {
                // Told is part of the saved state, so the notice shows once per save only after
                // that save is written.
                State.Told = true;
                // The range quotes Prices[0] and Prices[1], which are the lowest and highest of
                // the current prices. Reordering Prices changes the quoted range.
                FortifyApi.Notify("Homes for sale on Bayside", "Three houses on the island, $" + Prices[0].ToString("N0")
                    + " to $" + Prices[1].ToString("N0") + ". Buy one at its Bayside Realty sign.");
            }
        }

        // ----- the lamps and window glass follow the night, checked every 2 seconds -----
        if (Time.unscaledTime < _checkAt) return;
        _checkAt = Time.unscaledTime + 2f;
        bool night;
        // If night cannot be read, it is treated as day, so lamps stay off.
        try { night = TimeManager.IsNight; } catch { night = false; }
        // Materials and lights are only swapped when night flips or when _nightKnown was cleared.
        // Apply and ClearBuilt clear it, so a house bought mid-night lights up at the next
        // two-second check instead of waiting for dawn and dusk.
        if (_nightKnown && night == _night) return;
        _nightKnown = true;
        _night = night;
        foreach (Home h in All)
        {
            bool on = night && Owned(h.I);
            foreach (Renderer r in h.Lit)
            {
                if (r == null) continue;
                // Lamp renderers and window panes share one list. The object name decides whether
                // the lamp or the glass material pair applies, so a lamp whose name lacks "Light"
                // would get glass materials.
                bool isLight = r.gameObject.name.Contains("Light");
                r.sharedMaterial = isLight ? (on ? _lampOn : _lampOff) : (on ? _glassLit : _glass);
            }
            foreach (Light l in h.Lights) if (l != null) l.enabled = on;
        }
    }
}
