/*
 * Builds extra properties at runtime by copying the game's storage unit property, or a motel room
 * if no storage unit exists, and reshaping the copy's grid, bounds and dock to fit a lot described
 * by a Spec. Register fills the Specs table. Tick, called repeatedly, builds each lot once its
 * frame transform exists and the lot is owned or has save data waiting, then applies that save and
 * the ownership. Make hides the copied shell, rebuilds the tile grid from 0.5-unit tiles, and
 * gives ids derived from the code so every run and every peer get the same ones. Drop clears dead
 * entries and stale copies from the game's static property lists. Reset tears everything down, so
 * Register must run again after it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace Schedule2.Game;

// Adds properties the game doesn't have, each a copy of the game's storage unit.
internal static class PropKit
{
    /// <summary>
    /// One lot: the settings from Register and SetDock, plus the runtime state that Tick and Make
    /// keep for it. Centre and Dock are points in the Frame transform's local space. W, D and H are
    /// world-space width, depth and height.
    /// </summary>
    internal sealed class Spec
    {
        public string Code, Name;
        public Func<Transform> Frame;
        public Vector3 Centre;
        public float W, D, H = 3.2f;
        /// <summary>
        /// One-shot flag: Make probes for the floor once, moves Centre onto it and clears this
        /// flag, whether or not anything was hit.
        /// </summary>
        public bool AutoFloor;
        public Func<bool> Owned;
        public Property Prop;
        /// <summary>
        /// Save data waiting for the copy to exist. Tick takes it together with PendingJson in one
        /// step and passes both to LoadProperty.
        /// </summary>
        public PropertyData Pending;
        public string PendingJson;
        /// <summary>
        /// Objects from that save, held back until SavedObjectsAt (1.5 seconds of unscaled time
        /// after the load) and then loaded at most once.
        /// </summary>
        public Il2CppReferenceArray<DynamicSaveData> SavedObjects;
        public float SavedObjectsAt;
        public Vector3? Dock;
        public float DockYaw;
        public GameObject DockObj;
        /// <summary>
        /// Status text read by DevState: the reason when Make gives up, or a summary of what it
        /// built.
        /// </summary>
        public string Why = "not made";
    }

    /// <summary>
    /// Keyed by the prefixed code, so Find and SetDock need the prefix and Register adds it.
    /// </summary>
    internal static readonly Dictionary<string, Spec> Specs = new();
    internal const string Prefix = "ws_bs_";
    /// <summary>
    /// When true, Tick treats every lot as owned, whatever its Owned callback returns.
    /// </summary>
    internal static bool DevAllOwned;

    /// <summary>
    /// Adds the prefix when it is missing and changes nothing for an unregistered code, so it must
    /// follow Register. Make reads Dock only while building, so a dock set after the lot exists has
    /// no effect until the next Make.
    /// </summary>
    public static void SetDock(string code, Vector3 local, float yaw = 0f)
    {
        if (!code.StartsWith(Prefix)) code = Prefix + code;
        if (Specs.TryGetValue(code, out var s)) { s.Dock = local; s.DockYaw = yaw; }
    }

    public static void Register(string code, string name, Func<Transform> frame, Vector3 centre,
        float w, float d, Func<bool> owned, float h = 3.2f, bool autoFloor = false)
    {
        code = Prefix + code;
        // Registering a code again keeps the Spec's runtime state (Prop, Pending, Dock) and
        // replaces only its settings.
        if (!Specs.TryGetValue(code, out var s)) Specs[code] = s = new Spec { Code = code };
        s.Name = name; s.Frame = frame; s.Centre = centre;
        s.W = w; s.D = d; s.Owned = owned; s.H = h; s.AutoFloor = autoFloor;
    }

    public static bool IsOurs(string? code) => code != null && code.StartsWith(Prefix);
    /// <summary>
    /// Any exception while reading the code counts as not ours.
    /// </summary>
    public static bool IsOurs(Property? p) { try { return p != null && IsOurs(p.PropertyCode); } catch { return false; } }

    public static void Reset()
    {
        PropKitLayers.Reset();
        foreach (var s in Specs.Values)
        {
            try
            {
                // Prop is cleared before Drop, so Drop sees this copy as a stray prefixed property
                // and removes it from the game's lists before the object is destroyed.
                if (s.Prop != null) { var p = s.Prop; s.Prop = null; Drop(null); UnityEngine.Object.Destroy(p.gameObject); }
                if (s.DockObj != null) UnityEngine.Object.Destroy(s.DockObj);
            }
            catch { }
            // Clears the state even when a destroy above threw.
            s.Prop = null; s.DockObj = null; s.Pending = null; s.PendingJson = null; s.Why = "not made";
        }
        // After this the table is empty, and lots come back only after Register is called again.
        Specs.Clear();
        if (_holder != null) UnityEngine.Object.Destroy(_holder);
        _holder = null;
    }

    private static GameObject? _holder;
    private static float _next;
    internal static bool OurLoad;

    public static void Tick()
    {
        try { PropKitLayers.Tick(); } catch { }
        // The rest runs at most once every 2 seconds of unscaled time, so it keeps going while the
        // time scale is zero.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 2f;
        foreach (var s in Specs.Values)
        {
            try
            {
                bool own = false;
                try { own = DevAllOwned || (s.Owned != null && s.Owned()); } catch { }
                // A lot is built only when it is owned or when a save is waiting for it.
                if (!own && s.Pending == null) continue;
                // Only make ours once the floor exists either way.
                Transform frame = null;
                try { frame = s.Frame?.Invoke(); } catch { }
                if (frame == null) continue;
                // Make can give up (no source, no grid). Prop then stays null, and the next pass
                // tries again.
                if (s.Prop == null) { Make(s, frame); if (s.Prop != null) PropKitLayers.Record(s); }
                if (s.Prop == null) continue;
                if (s.Pending != null)
                {
                    var pd = s.Pending; var pj = s.PendingJson;
                    // Cleared before the load, so a load that throws isn't tried again on every
                    // pass.
                    s.Pending = null; s.PendingJson = null;
                    // OurLoad is true only during this LoadProperty call. The finally block resets
                    // it even when the load throws.
                    OurLoad = true;
                    try
                    {
                        Singleton<Il2CppScheduleOne.Property.PropertyManager>.Instance.LoadProperty(pd, pj);
                        S2Game.L.Msg($"Properties: {s.Name} loaded from the save.");
                        if (pd.Objects != null && pd.Objects.Length > 0)
                        {
                            // Only a save that has objects schedules the second object pass below.
                            s.SavedObjects = pd.Objects; s.SavedObjectsAt = Time.unscaledTime + 1.5f;
                        }
                    }
                    catch (Exception ex) { S2Game.L.Warning($"Properties: {s.Name} load: {(ex.InnerException ?? ex).Message.Split('\n')[0]}"); }
                    finally { OurLoad = false; }
                }
                // Runs after the load, so ownership from Owned or DevAllOwned is applied on top of
                // whatever the save set.
                if (own && !s.Prop.IsOwned) PropKit.SetOwned(s.Prop);
                // LoadProperty only restores the buildables list: run the object loaders again now,
                // a little later, if the property is still empty.
                if (s.SavedObjects != null && Time.unscaledTime >= s.SavedObjectsAt)
                {
                    // Taken once: whether or not anything loads, these objects aren't tried again.
                    var objs = s.SavedObjects; s.SavedObjects = null;
                    int had = 0;
                    try { had = s.Prop.BuildableItems.Count; } catch { }
                    // If the load already brought back items, the objects are skipped so nothing
                    // is made twice.
                    if (had == 0)
                    {
                        int ok = 0, bad = 0;
                        for (int i = 0; i < (objs?.Length ?? 0); i++)
                        {
                            var obj = objs[i];
                            try
                            {
                                var l = obj == null ? null : Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance.GetObjectLoader(obj.DataType);
                                // A null entry, or a data type with no loader, counts as failed.
                                if (l == null) { bad++; continue; }
                                l.Load(obj); ok++;
                            }
                            catch (Exception ex) { bad++; S2Game.L.Warning($"Properties: {s.Name} object {obj?.DataType}: {(ex.InnerException ?? ex).Message.Split('\n')[0]}"); }
                        }
                        S2Game.L.Msg($"Properties: {s.Name} brought back {ok} saved object(s){(bad > 0 ? $", {bad} failed" : "")}.");
                    }
                }
            }
            catch (Exception ex) { S2Game.L.Warning($"Properties: {s.Name}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Picks the game property to copy: the first with code storageunit, or failing that the first
    /// motelroom. Copies made here are skipped so a copy is never cloned again. Returns null when
    /// neither exists.
    /// </summary>
    private static Property? Source()
    {
        var all = Property.Properties;
        Property best = null;
        for (int i = 0; all != null && i < all.Count; i++)
        {
            var p = all[i];
            if (p == null || IsOurs(p)) continue;
            string c = ""; try { c = p.PropertyCode ?? ""; } catch { }
            if (c == "storageunit") return p;
            if (best == null && c == "motelroom") best = p;
        }
        return best;
    }

    /// <summary>
    /// Hashes the text with MD5 and uses the 16 bytes as a Guid, so the same text always gives the
    /// same Guid across runs and machines. Make uses this for the dock, its parking lots and the
    /// grids.
    /// </summary>
    private static Guid GuidFor(string s)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)));
    }

    /// <summary>
    /// Builds one lot. On failure it destroys the copy, sets Why and leaves Prop null. Order
    /// matters: the copy is edited while inactive under the holder, then placed, activated,
    /// registered, retiled and spawned.
    /// </summary>
    private static void Make(Spec s, Transform frame)
    {
        var src = Source();
        if (src == null) { s.Why = "the game's storage unit wasn't found"; return; }
        // The holder is inactive and survives scene loads. Copies made under it stay inactive, so
        // Unity holds back their Awake and OnEnable until they are activated.
        if (_holder == null) { _holder = new GameObject("S2_PropKit_Holder"); _holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_holder); }

        var go = UnityEngine.Object.Instantiate(src.gameObject, _holder.transform);
        go.name = $"S2_Prop_{s.Code}";
        var p = go.GetComponent<Property>();
        if (p == null) { UnityEngine.Object.Destroy(go); s.Why = "no property on the copy"; return; }

        p.propertyCode = s.Code;
        p.propertyName = s.Name;
        p.Price = 0f;
        p.OwnedByDefault = false;
        // Each lot gets its own ownership variable, created below as false unless the database
        // already has it in either letter case.
        p.IsOwnedVariable = "S2_" + s.Code + "_Owned";
        try
        {
            var vars = NetworkSingleton<Il2CppScheduleOne.Variables.VariableDatabase>.Instance;
            if (vars != null && vars.VariableDict != null
                && !vars.VariableDict.ContainsKey(p.IsOwnedVariable)
                && !vars.VariableDict.ContainsKey(p.IsOwnedVariable.ToLower()))
                vars.CreateVariable(p.IsOwnedVariable, default(Il2CppScheduleOne.Variables.VariableDatabase.EVariableType),
                    "false", false, default(Il2CppScheduleOne.Variables.EVariableMode), null,
                    default(Il2CppScheduleOne.Variables.EVariableReplicationMode));
        }
        catch { }
        // Set directly so the copy starts unowned, whatever the source's state was.
        p._IsOwned_k__BackingField = false;
        p.EmployeeCapacity = 0;
        p.ContentCullingEnabled = false;

        // A real dock, cloned from the copy's first one.
        try
        {
            Il2CppScheduleOne.Delivery.LoadingDock? donorDock = null;
            var docks = p.LoadingDocks;
            // Only the first of the copy's docks is used as a template.
            if (docks != null && docks.Length > 0) donorDock = docks[0];
            if (s.Dock.HasValue && donorDock != null)
            {
                // Cloned before the copy's own docks are destroyed below. The clone sits under the
                // holder rather than under go, so that cleanup misses it.
                var dv = UnityEngine.Object.Instantiate(donorDock.gameObject, _holder.transform);
                dv.name = $"S2_Dock_{s.Code}";
                var nd = dv.GetComponent<Il2CppScheduleOne.Delivery.LoadingDock>();
                nd.BakedGUID = GuidFor(s.Code + ":dock").ToString();
                nd.ParentProperty = p;
                try
                {
                    int lo = 0;
                    // Each parking lot gets an id from the code and its index: code + ':lot:0' for
                    // the first, then ':lot:1', and so on.
                    foreach (var pl in dv.GetComponentsInChildren<Il2CppScheduleOne.Map.ParkingLot>(true))
                        pl.BakedGUID = GuidFor(s.Code + ":lot:" + lo++).ToString();
                }
                catch { }
                s.DockObj = dv;
                p.LoadingDocks = new Il2CppReferenceArray<Il2CppScheduleOne.Delivery.LoadingDock>(new[] { nd });
            }
            else p.LoadingDocks = new Il2CppReferenceArray<Il2CppScheduleOne.Delivery.LoadingDock>(0);
        }
        catch (Exception ex) { S2Game.L.Warning($"Properties: {s.Name} dock: {ex.Message}"); }

        // The donor's own docks, its items, its for-sale sign and its poster go.
        try
        {
            // The check skips go itself, so a dock component on the root doesn't take the whole
            // copy down with it.
            foreach (var ld in go.GetComponentsInChildren<Il2CppScheduleOne.Delivery.LoadingDock>(true))
                if (ld != null && ld.gameObject != go) UnityEngine.Object.Destroy(ld.gameObject);
        }
        catch { }
        // DestroyImmediate, unlike Destroy, removes the donor's items at once, before the copy's
        // components are searched again or the copy is activated.
        foreach (var bi in go.GetComponentsInChildren<Il2CppScheduleOne.EntityFramework.BuildableItem>(true))
            if (bi != null) UnityEngine.Object.DestroyImmediate(bi.gameObject);
        try { if (p.ForSaleSign != null) p.ForSaleSign.SetActive(false); } catch { }
        try { if (p.ListingPoster != null) p.ListingPoster.gameObject.SetActive(false); } catch { }
        Il2CppScheduleOne.Tiles.Grid grid = null;
        try
        {
            var gs = go.GetComponentsInChildren<Il2CppScheduleOne.Tiles.Grid>(true);
            if (gs != null && gs.Length > 0) grid = gs[0];
        }
        catch { }
        // Without a grid there is nothing to build on, so the copy is dropped and Tick retries
        // later.
        if (grid == null) { UnityEngine.Object.Destroy(go); s.Why = "the storage unit has no grid"; return; }

        // Hide the shell: only the grid and the bounds colliders stay.
        var keepArt = new System.Collections.Generic.HashSet<nint>();
        // Objects are matched by native pointer. One set holds the grid's whole subtree, the other
        // the property's bounds colliders.
        foreach (var t in grid.GetComponentsInChildren<Transform>(true)) keepArt.Add(t.Pointer);
        var keepCol = new System.Collections.Generic.HashSet<nint>();
        try
        {
            foreach (var c in p.propertyBoundsColliders)
                if (c != null) keepCol.Add(c.Pointer);
        }
        catch { }
        // Renderers outside the grid go dark, colliders survive only inside the grid or as bounds
        // colliders, and every light is turned off.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            if (r != null && !keepArt.Contains(r.transform.Pointer)) r.enabled = false;
        foreach (var c in go.GetComponentsInChildren<Collider>(true))
            if (c != null && !keepArt.Contains(c.transform.Pointer) && !keepCol.Contains(c.Pointer)) c.enabled = false;
        foreach (var l in go.GetComponentsInChildren<Light>(true))
            if (l != null) l.enabled = false;

        // Every grid in the copy gets a fixed id from the code and its index, the first being code
        // + ':grid:0'.
        int gi = 0; foreach (var g in go.GetComponentsInChildren<Il2CppScheduleOne.Tiles.Grid>(true)) g._guid = GuidFor(s.Code + ":grid:" + gi++).ToString();

        var rot = frame.rotation;
        if (s.AutoFloor)
        {
            // Five points under the lot: centre and four corners. The lowest hit is the floor.
            float best = float.MaxValue;
            // The corner offsets are a third of width and depth from the centre, so for W 6 and D
            // 3 the corners sit at x ±2 and z ±1.
            var probes = new[] { (0f, 0f), (-s.W / 3f, -s.D / 3f), (s.W / 3f, -s.D / 3f), (-s.W / 3f, s.D / 3f), (s.W / 3f, s.D / 3f) };
            RaycastHit hit = default;
            foreach (var (dx, dz) in probes)
            {
                // Each ray starts 2.4 above the frame's origin level and reaches 4.5 down,
                // ignoring triggers.
                var o = frame.TransformPoint(new Vector3(s.Centre.x + dx, 2.4f, s.Centre.z + dz));
                if (UnityEngine.Physics.Raycast(o, Vector3.down, out hit, 4.5f, UnityEngine.Physics.AllLayers, QueryTriggerInteraction.Ignore))
                {
                    float y = frame.InverseTransformPoint(hit.point).y;
                    // Heights are read back in frame space. With hits at 0.2 and -0.05, the lowest
                    // (-0.05) wins and Centre.y becomes -0.04.
                    if (y < best) best = y;
                }
            }
            // With no hit, Centre keeps its height, but the flag below still turns off.
            if (best < float.MaxValue) s.Centre = new Vector3(s.Centre.x, best + 0.01f, s.Centre.z);
            s.AutoFloor = false;
        }
        var worldPos = frame.TransformPoint(s.Centre);
        // MoveGameObjectToScene accepts only root objects, so the copy leaves the holder first. It
        // then joins the source's scene instead of the holder's DontDestroyOnLoad scene.
        go.transform.SetParent(null, false);
        try { UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, src.gameObject.scene); } catch { }
        go.transform.SetPositionAndRotation(worldPos, rot);

        // Move the dock out of the holder and into place.
        if (s.DockObj != null && s.Dock.HasValue)
        {
            try
            {
                s.DockObj.transform.SetParent(null, false);
                try { UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(s.DockObj, src.gameObject.scene); } catch { }
                // The dock point is in frame space. DockYaw turns the dock about the vertical axis
                // after the frame's rotation is applied.
                s.DockObj.transform.SetPositionAndRotation(
                    frame.TransformPoint(s.Dock.Value),
                    rot * Quaternion.Euler(0f, s.DockYaw, 0f));
                s.DockObj.SetActive(true);
            }
            catch (Exception ex) { S2Game.L.Warning($"Properties: {s.Name} dock place: {ex.Message}"); }
        }

        // Tiles are 0.5 units with 0.1 held back: W 6 gives floor(5.9 / 0.5) = 11 columns, and a
        // lot narrower than 0.6 still gets one.
        int cols = Mathf.Max(1, Mathf.FloorToInt((s.W - 0.1f) / 0.5f));
        int rows = Mathf.Max(1, Mathf.FloorToInt((s.D - 0.1f) / 0.5f));
        // Shifts the grid origin back by (cols - 1) * 0.25 on each axis so the tiles centre on
        // Centre. For example, 11 columns run from -2.5 to +2.5. The 0.01 lifts the tiles off the
        // floor.
        var gridCentre = frame.TransformPoint(s.Centre + new Vector3(-cols * 0.25f + 0.25f, 0.01f, -rows * 0.25f + 0.25f));
        grid.transform.SetPositionAndRotation(gridCentre, rot);

        // Size the property's bounds colliders to the lot.
        try
        {
            foreach (var m in p.propertyBoundsColliders)
            {
                if (m == null) continue;
                // Each collider sits at the lot centre, and its centre is raised by half of H so
                // the box stands on the floor.
                m.transform.SetPositionAndRotation(worldPos, rot);
                var scale = m.transform.lossyScale;
                // World units to this collider's own units: undo its scale.
                m.center = new Vector3(0f, s.H * 0.5f / Mathf.Max(0.01f, scale.y), 0f);
                // With an x scale of 2, a 6-wide lot gives size.x 3. The 0.01 lower limit keeps a
                // zero scale from dividing by zero.
                m.size = new Vector3(s.W / Mathf.Max(0.01f, scale.x), s.H / Mathf.Max(0.01f, scale.y), s.D / Mathf.Max(0.01f, scale.z));
            }
        }
        catch { }

        // Every spawn point is set 0.1 above the lot centre.
        foreach (var sp in new[] { p.SpawnPoint, p.InteriorSpawnPoint, p.NPCSpawnPoint })
            try { if (sp != null) sp.position = worldPos + Vector3.up * 0.1f; } catch { }

        // Clears dead and stray copies from the game's lists before this one is added. p isn't
        // Prop yet, but it isn't in those lists either.
        Drop(null);
        s.Prop = p;
        // Active first, then registered.
        go.SetActive(true);
        // Added as unowned. Tick's SetOwned moves it across once the lot is owned.
        try { if (!Property.Properties.Contains(p)) Property.Properties.Add(p); } catch { }
        try { if (!Property.UnownedProperties.Contains(p)) Property.UnownedProperties.Add(p); } catch { }
        try { if (!p.Grids.Contains(grid)) p.Grids.Add(grid); } catch { }

        int made = 0, dropped = 0;
        try
        {
            var olds = new System.Collections.Generic.List<Il2CppScheduleOne.Tiles.Tile>();
            foreach (var t in grid.Tiles) if (t != null) olds.Add(t);
            // The first old tile serves as a template, copied under the inactive holder before the
            // old tiles are destroyed.
            var tileObj = olds.Count > 0 ? olds[0] : null;
            // If the grid had no tiles, nothing is rebuilt and made stays 0.
            if (tileObj != null)
            {
                var template = UnityEngine.Object.Instantiate(tileObj.gameObject, _holder.transform);
                foreach (var t in olds)
                {
                    try { grid.DeregisterTile(t); } catch { }
                    UnityEngine.Object.DestroyImmediate(t.gameObject); dropped++;
                }
                // Makes cols × rows new tiles, each at (cx * 0.5, 0, cz * 0.5) in grid space.
                for (int cx = 0; cx < cols; cx++)
                for (int cz = 0; cz < rows; cz++)
                {
                    var t = UnityEngine.Object.Instantiate(template, grid.transform);
                    t.name = $"Tile ({cx},{cz})";
                    t.transform.localPosition = new Vector3(cx * 0.5f, 0f, cz * 0.5f);
                    t.transform.localRotation = Quaternion.identity;
                    t.SetActive(true);
                    var tile = t.GetComponent<Il2CppScheduleOne.Tiles.Tile>();
                    tile.InitializePropertyTile(cx, cz, 0f, grid);
                    if (!grid.Tiles.Contains(tile)) grid.RegisterTile(tile);
                    made++;
                }
                UnityEngine.Object.Destroy(template);
                grid.SetGridSize();
                // Clear stale coordinate lookups left by the tiles that were just removed.
                try { grid._coordinateToTile?.Clear(); } catch { }
                grid.ProcessCoordinateDataPairs();
            }
        }
        catch (Exception ex) { S2Game.L.Warning($"Properties: {s.Name} grid: {(ex.InnerException ?? ex).Message.Split('\n')[0]}"); }

        Spawn(go, s.Code);
        s.Why = $"made ({made} tiles, {cols}x{rows}, grid {grid.Width}x{grid.Height}, {dropped} old tiles out)";
        S2Game.L.Msg($"Properties: {s.Name} {s.Why} at {Southgate.Fmt(worldPos)}.");
    }

    // A scene id of its own, derived from the code.
    private static void Spawn(GameObject go, string code)
    {
        try
        {
            // Nothing happens without a NetworkObject, or when the object is already spawned.
            var no = go.GetComponent<Il2CppFishNet.Object.NetworkObject>();
            if (no == null || no.IsSpawned) return;
            // The fixed high bits set these ids apart. Masking with int.MaxValue drops the hash's
            // sign bit, so it can only fill the low 31 bits. The hash is the code's own, the same
            // in every process, so host and clients give the lot the same id.
            int hash = 0;
            // For the code "ab" the loop gives 97 * 31 + 98 = 3105, so the id becomes
            // 0x5333000000000C21.
            foreach (char ch in code) hash = hash * 31 + ch;
            no._SceneId_k__BackingField = 0x5333_0000_0000_0000UL | (ulong)(hash & int.MaxValue);
            var sm = Il2CppFishNet.InstanceFinder.ServerManager;
            // Only the server spawns the object. Elsewhere the id is set and nothing else happens.
            if (sm != null && Il2CppFishNet.InstanceFinder.IsServer) sm.Spawn(no, null, default);
        }
        catch (Exception ex) { S2Game.L.Warning($"Properties network: {(ex.InnerException ?? ex).Message.Split('\n')[0]}"); }
    }

    // Call the game's own Owned routine, then keep the owned and unowned lists in step.
    internal static void SetOwned(Property p)
    {
        // If RecieveOwned fails, the failure is logged and the lists are still updated.
        try { p.RecieveOwned(); }
        catch (Exception ex) { S2Game.L.Warning($"Properties owned: {ex.Message}"); }
        try
        {
            if (!Property.OwnedProperties.Contains(p)) Property.OwnedProperties.Add(p);
            Property.UnownedProperties.Remove(p);
        }
        catch { }
    }

    /// <summary>
    /// Walks the game's three static property lists backwards so RemoveAt doesn't skip an entry. It
    /// removes null entries, entries whose code throws when read, and prefixed entries held neither
    /// by a Spec nor by keep. Every caller here passes null.
    /// </summary>
    private static void Drop(Property? keep)
    {
        foreach (var l in new[] { Property.Properties, Property.OwnedProperties, Property.UnownedProperties })
        {
            try
            {
                for (int i = l.Count - 1; i >= 0; i--)
                {
                    var p = l[i];
                    bool dead = p == null;
                    bool ours = false;
                    try
                    {
                        if (!dead && IsOurs(p.PropertyCode))
                        {
                            ours = true;
                            foreach (var s in Specs.Values)
                                if (s.Prop != null && s.Prop.Pointer == p.Pointer) ours = false;
                            if (keep != null && keep.Pointer == p.Pointer) ours = false;
                        }
                    }
                    catch { dead = true; }
                    if (dead || ours) l.RemoveAt(i);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Exact key lookup: callers pass the prefixed code or try both forms.
    /// </summary>
    internal static Spec? Find(string code) => code != null && Specs.TryGetValue(code, out var s) ? s : null;

    /// <summary>
    /// Writes one segment per Spec, each ended by ' || '. Grid and item details appear only for
    /// built lots, and a failure there just leaves them out.
    /// </summary>
    public static string DevState()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var s in Specs.Values)
        {
            bool own = false; try { own = s.Owned!(); } catch { }
            sb.Append(s.Code).Append(" '").Append(s.Name).Append("' owned ").Append(own)
              .Append(" frame ").Append(s.Frame?.Invoke() != null)
              .Append(" | ").Append(s.Why);
            if (s.Prop != null)
            {
                try
                {
                    var g = s.Prop.Grids[0];
                    sb.Append(" | grid ").Append(g.Width).Append('x').Append(g.Height).Append(" tiles ").Append(g.Tiles.Count)
                      .Append(" propOwned ").Append(s.Prop.IsOwned).Append(" items ").Append(s.Prop.BuildableItems.Count)
                      .Append(" at ").Append(g.transform.position.ToString("F1"));
                }
                catch { }
            }
            sb.Append(" || ");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Looks up the lot by prefixed code, then by raw code, and falls back to any game property
    /// with exactly that code, where the last match in the list wins. It then asks BuildManager for
    /// a grid item of quantity 1 at tile (x, y) on the first grid, with rotation 0 and a new Guid,
    /// and reports the result as text.
    /// </summary>
    public static string DevPlace(string code, string id, int x, int y)
    {
        var s = Find(PropKit.Prefix + code) ?? Find(code);
        Property? p = s?.Prop;
        if (p == null)
        {
            var all = Property.Properties;
            for (int i = 0; all != null && i < all.Count; i++)
                if (all[i] != null && all[i].PropertyCode == code) p = all[i];
        }
        if (p == null) return "no property " + code;
        try
        {
            var item = Il2CppScheduleOne.Registry.GetItem(id);
            if (item == null) return "no item " + id;
            var bi = NetworkSingleton<Il2CppScheduleOne.Building.BuildManager>.Instance
                .CreateGridItem(item.GetDefaultInstance(1), p.Grids[0], new Vector2(x, y), 0, System.Guid.NewGuid().ToString(), null);
            var net = p.GetComponent<Il2CppFishNet.Object.NetworkObject>();
            return $"placed {id} -> {(bi != null ? bi.name + " at " + bi.transform.position.ToString("F1") : "null")}" +
                   $" | items {p.BuildableItems.Count} | spawned {(net != null && net.IsSpawned)}";
        }
        catch (Exception ex) { return "place failed: " + (ex.InnerException ?? ex).Message.Split('\n')[0]; }
    }

    /// <summary>
    /// Passes the point 0.3 above the lot centre to Me.Teleport and reports it. Nothing moves when
    /// there is no Spec or no frame.
    /// </summary>
    public static string DevGo(string code)
    {
        var s = Find(Prefix + code) ?? Find(code);
        if (s == null) return "no " + code;
        var fr = s.Frame?.Invoke();
        if (fr == null) return "no frame";
        var w = fr.TransformPoint(s.Centre) + Vector3.up * 0.3f;
        Me.Teleport(w);
        return "at " + w.ToString("F1");
    }
}
