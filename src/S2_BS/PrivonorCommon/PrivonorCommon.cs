using System;

#region 1. TreeCut
namespace S2_BS.PrivonorCommon
{
    using UnityEngine;

    /// <summary>
    /// Out-of-bounds tree handling, shared by every island mod.
    /// </summary>
    internal static class TreeCut
    {
        private const string RootName = "WS_TreeClearings";
        private static readonly string Me = typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName;
        private static GameObject _root;
        private static float _checkAt;
        private static bool _leader;
        private static float _seenVersion = -1f;

        private static Transform Root()
        {
            if (_root == null)
            {
                _root = GameObject.Find(RootName);
                if (_root == null)
                {
                    _root = new GameObject(RootName);
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
            }
            return _root.transform;
        }

        // Something changed: nudge the root's version.
        private static void Bump()
        {
            Transform r = Root();
            Vector3 p = r.localPosition;
            p.x += 1f;
            r.localPosition = p;
        }

        private static Transform Find(string name)
        {
            Transform r = Root();
            for (int i = 0; i < r.childCount; i++)
            {
                Transform c = r.GetChild(i);
                if (c != null && c.name == name) return c;
            }
            return null;
        }

        /// <summary>Clear the trees around this point: the ground textures, and a live tree too.</summary>
        public static void Add(string key, Vector3 centre, float radius)
        {
            if (key == null) return;
            try
            {
                string n = "c|" + Me + "|" + key;
                Transform t = Find(n);
                if (t == null) { t = new GameObject(n).transform; t.SetParent(Root(), false); }
                t.localPosition = centre;
                t.localScale = new Vector3(radius, 1f, 1f);
                Bump();
            }
            catch (Exception ex) { FortifyApi.Log("Trees: " + ex.Message); }
        }

        /// <summary>The mod took this place back.</summary>
        public static void Remove(string key)
        {
            if (key == null) return;
            try
            {
                Transform t = Find("c|" + Me + "|" + key);
                // Detach before Destroy: Destroy only takes effect at frame end, and until then
                // Find and the leader's scan would still see the clearing.
                if (t != null) { t.SetParent(null); UnityEngine.Object.Destroy(t.gameObject); Bump(); }
            }
            catch { }
        }

        public static void Update()
        {
            try
            {
                Transform root = Root();

                // the leader: the first L| child under the root
                Transform leader = null;
                for (int i = 0; i < root.childCount; i++)
                {
                    Transform c = root.GetChild(i);
                    if (c != null && c.name.StartsWith("L|")) { leader = c; break; }
                }
                float now = UnityEngine.Time.unscaledTime;
                // No leader exists yet, so this mod becomes it. The leader's x position holds its
                // last heartbeat time in unscaled seconds.
                if (leader == null)
                {
                    leader = new GameObject("L|" + Me).transform;
                    leader.SetParent(root, false);
                    leader.localPosition = new Vector3(now, 0f, 0f);   // mark it fresh
                }
                else if (leader.name != "L|" + Me && now - leader.localPosition.x > 3f)
                {
                    // The previous leader is not running this any more: take over.
                    leader.name = "L|" + Me;
                }

                bool wasLeader = _leader;
                _leader = leader.name == "L|" + Me;
                if (!_leader)
                {
                    // Standing down: drop the cached rows so a takeover does not repaint stale clearings.
                    if (wasLeader) Forget();
                }
                else
                {
                    // Refresh the heartbeat every frame we lead, or another mod takes over after 3
                    // seconds.
                    leader.localPosition = new Vector3(now, 0f, 0f);

                    // The root's x position is a change counter shared by every mod: any Add,
                    // Remove or Reset bumps it, so a mismatch with the last seen value means the
                    // clearing list must be rebuilt.
                    float version = root.localPosition.x;
                    // The replaced textures are compared by instance id.
                    bool changed = version != _seenVersion;
                    // Even without a counter change, every 5 seconds check whether the game
                    // swapped any replaced texture back. A missing entry or a different texture
                    // forces a full reapply.
                    if (!changed && now >= _checkAt)
                    {
                        _checkAt = now + 5f;
                        if (Live.Count > 0) foreach (Set s in Sets)
                                if (s.D == null || s.D.PositionData == null
                                    || (s.Mine != null && s.D.PositionData.GetInstanceID() != s.Mine.GetInstanceID()))
                                { changed = true; break; }
                    }
                    if (!changed) return;
                    _seenVersion = version;
                    _checkAt = now + 5f;

                    // Clearings are read from every mod's children, not only this one's, so the
                    // leader applies the union of all of them.
                    Live.Clear();
                    for (int i = 0; i < root.childCount; i++)
                    {
                        Transform c = root.GetChild(i);
                        if (c == null || !c.name.StartsWith("c|")) continue;
                        Live.Add(new ValueTuple<Vector3, float>(c.localPosition, c.localScale.x));
                    }
                    Apply();
                }
            }
            catch { }
        }

        private static bool Cleared(float x, float z, float pad)
        {
            foreach (var c in Live)
            {
                float dx = x - c.Item1.x, dz = z - c.Item1.z;
                float r = c.Item2 + pad;
                // Squared distances avoid a square root. For example, a tree 3 units from a centre
                // with radius 1 and pad 2.5 is inside, since 9 < 12.25.
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        // A GPU copy gives a readable texture.
        private static Texture2D Readable(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            // Blitting into a float, linear target keeps the stored positions exact and free of
            // colour-space conversion. ReadPixels then works even when the source is not
            // CPU-readable.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            Graphics.Blit(tex, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            var t = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
            t.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            t.Apply(false, false);
            // Put back the previous active target so later rendering is unaffected.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            t.filterMode = tex.filterMode;
            t.wrapMode = tex.wrapMode;
            t.name = "WS_TreeCut";
            return t;
        }

        // The textures we replaced: which instance entry, its original, and our copy.
        private sealed class Set
        {
            public Il2CppScheduleOne.Instancing.InstanceObjectData D;
            public Texture2D Orig, Mine;
        }
        private static readonly System.Collections.Generic.List<Set> Sets = new System.Collections.Generic.List<Set>();
        private static readonly System.Collections.Generic.List<GameObject> Trunks =
            new System.Collections.Generic.List<GameObject>();

        // The clearings, read out of the scene once per change rather than once per tree per change:
        // centre x,z and the radius.
        private static readonly System.Collections.Generic.List<ValueTuple<Vector3, float>> Live =
            new System.Collections.Generic.List<ValueTuple<Vector3, float>>();

        private static void Apply()
        {
            int done = 0, trunksOff = 0;
            try
            {
                // With no clearings left, Restore restarts instancing itself, because Apply
                // returns before its own restart.
                bool restored = Restore(restart: Live.Count == 0);
                if (Live.Count == 0) return;

                Il2CppScheduleOne.Instancing.InstancingManager im = null;
                try { im = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Instancing.InstancingManager>.Instance; } catch { }
                if (im == null) im = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Instancing.InstancingManager>();
                if (im != null && im.BackedInstanceObjects != null)
                {
                    foreach (var d in im.BackedInstanceObjects)
                    {
                        if (d == null || d.PositionData == null) continue;
                        if ((d.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;

                        Texture2D orig = d.PositionData;
                        Texture2D mine = Readable(orig);
                        var px = mine.GetPixels();
                        Vector3 off = d.PositionOffset;
                        // Never read past the texture, even if InstanceCount is larger.
                        int n = Math.Min(d.InstanceCount, px.Length);

                        int cleared = 0;
                        for (int i = 0; i < n; i++)
                        {
                            Color p = px[i];
                            // Sink a cleared tree far below the ground.
                            if (Cleared(p.r + off.x, p.b + off.z, 2.5f)) { p.g = -5000f - off.y; px[i] = p; cleared++; }
                        }
                        // An untouched entry keeps its original texture, and the unused copy is
                        // destroyed.
                        if (cleared == 0) { UnityEngine.Object.Destroy(mine); continue; }
                        mine.SetPixels(px);
                        mine.Apply(false, false);

                        d.PositionData = mine;
                        Sets.Add(new Set { D = d, Orig = orig, Mine = mine });
                        done += cleared;
                    }

                    // Restart instancing so it picks up the new textures, or the originals put back.
                    if (done > 0 || restored)
                    {
                        // Instancing only picks up the new textures after a disable and enable.
                        try { im.DisableInstancing(); im.EnableInstancing(); } catch { }
                    }
                }

                // The live trees inside a clearing: hide them.
                foreach (var f in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Map.FoliageRustleSound>())
                {
                    if (f == null || !f.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                    Vector3 p = f.transform.position;
                    if (!Cleared(p.x, p.z, 2.5f)) continue;
                    f.gameObject.SetActive(false);
                    Trunks.Add(f.gameObject);
                    trunksOff++;
                }
            }
            catch (Exception ex) { FortifyApi.Log("Trees: couldn't clear the lot (" + ex.Message + ")."); return; }

            FortifyApi.Log($"Trees: {done} tree(s) cleared off the lot ({trunksOff} trunk(s)).");
        }

        // Standing down: forget what we replaced.
        private static void Forget()
        {
            Sets.Clear();
            Trunks.Clear();
            _seenVersion = -1f;
        }

        // Put the ground textures back and show the hidden trees again. When asked, and anything
        // was put back, restart instancing. Tells whether anything was put back.
        private static bool Restore(bool restart)
        {
            bool any = false;
            foreach (Set s in Sets)
            {
                try
                {
                    // Only restore the original while the entry still holds our copy. If something
                    // else replaced it since, that texture is left alone. Our copy is destroyed
                    // either way.
                    if (s.D != null && s.Orig != null && s.Mine != null && s.D.PositionData != null
                        && s.D.PositionData.GetInstanceID() == s.Mine.GetInstanceID())
                    { s.D.PositionData = s.Orig; any = true; }
                    if (s.Mine != null) UnityEngine.Object.Destroy(s.Mine);
                }
                catch { }
            }
            Sets.Clear();
            foreach (GameObject g in Trunks) if (g != null) g.SetActive(true);
            Trunks.Clear();

            if (restart && any)
            {
                try
                {
                    var im = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Instancing.InstancingManager>.Instance;
                    if (im != null) { im.DisableInstancing(); im.EnableInstancing(); }
                }
                catch { }
            }
            return any;
        }

        /// <summary>
        /// Remove every clearing this mod added so the trees return without a restart.
        /// </summary>
        public static void Reset()
        {
            try
            {
                Transform root = Root();
                string mine = "c|" + Me + "|";
                bool any = false;
                // Walk backwards because detaching a child shifts the indices of those after it.
                for (int i = root.childCount - 1; i >= 0; i--)
                {
                    Transform c = root.GetChild(i);
                    if (c == null || !c.name.StartsWith(mine)) continue;
                    c.SetParent(null);
                    UnityEngine.Object.Destroy(c.gameObject);
                    any = true;
                }
                if (any) Bump();
                // A leader reapplies at once. Otherwise the change waits for the leader's next
                // Update.
                if (_leader) Update();
            }
            catch { }
        }
    }
}
#endregion

#region 2. Ui
namespace S2_BS.PrivonorCommon
{
    using UnityEngine;

    /// <summary>
    /// Immediate-mode drawing helpers. The pointer is read through Schedule2's shared mouse snapshot.
    /// </summary>
    internal static class Ui
    {
        private static Vector2 _mouse;
        private static bool _click;
        private static int _clickFrame;
        private static readonly System.Collections.Generic.Dictionary<int, GUIStyle>
            Styles = new System.Collections.Generic.Dictionary<int, GUIStyle>();

        /// <summary>Read the pointer once for the frame. Call once from OnGUI.</summary>
        public static void Capture()
        {
            Schedule2.FrameShare.Mouse(out _mouse, out bool clickNow);
            // OnGUI runs several times per frame. A click stays latched into the next frame so
            // every event pass can see it, and it lapses after that if nothing claims it.
            if (clickNow) { _click = true; _clickFrame = Time.frameCount; }
            else if (_click && Time.frameCount - _clickFrame > 1) { _click = false; }
        }

        public static bool Hover(Rect r) => r.Contains(_mouse);
        /// <summary>
        /// Claiming the click clears it, so only the first rect hit in a pass reacts.
        /// </summary>
        public static bool Click(Rect r) { if (_click && r.Contains(_mouse)) { _click = false; return true; } return false; }

        // Solid fills are cached by colour, so a settled screen allocates nothing.
        private static readonly System.Collections.Generic.Dictionary<int, GUIStyle>
            Solid = new System.Collections.Generic.Dictionary<int, GUIStyle>();
        private static GUIStyle SolidStyle(Color c)
        {
            // Each channel is rounded to a byte and packed as RGBA. For example, opaque red
            // (1,0,0,1) becomes 0xFF0000FF.
            int key = ((int)(System.Math.Clamp(c.r, 0f, 1f) * 255 + .5f) << 24)
                    | ((int)(System.Math.Clamp(c.g, 0f, 1f) * 255 + .5f) << 16)
                    | ((int)(System.Math.Clamp(c.b, 0f, 1f) * 255 + .5f) << 8)
                    | (int)(System.Math.Clamp(c.a, 0f, 1f) * 255 + .5f);
            // A cached style whose texture was destroyed is rebuilt rather than returned.
            if (Solid.TryGetValue(key, out GUIStyle cached) && cached != null && cached.normal.background != null)
                return cached;
            // Beyond 600 colours the whole cache is dropped and its textures destroyed, which
            // bounds memory when colours are animated.
            if (Solid.Count > 600)
            {
                foreach (GUIStyle s in Solid.Values)
                    if (s != null && s.normal.background != null) UnityEngine.Object.Destroy(s.normal.background);
                Solid.Clear();
            }
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            byte r = (byte)((key >> 24) & 0xFF), g = (byte)((key >> 16) & 0xFF),
                 b = (byte)((key >> 8) & 0xFF), a = (byte)(key & 0xFF);
            var px = new Color32(r, g, b, a);
            t.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(new[] { px, px, px, px }));
            t.Apply();
            // Keeps unloading unused assets from removing textures that cached styles still point
            // at.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var st = new GUIStyle();
            st.normal.background = t;
            st.border = new RectOffset(0, 0, 0, 0);
            st.padding = new RectOffset(0, 0, 0, 0);
            st.margin = new RectOffset(0, 0, 0, 0);
            Solid[key] = st;
            return st;
        }

        /// <summary>
        /// Nearly transparent fills are skipped entirely.
        /// </summary>
        public static void Fill(Rect r, Color c) { if (c.a > 0.003f) GUI.Label(r, "", SolidStyle(c)); }
        public static void Frame(Rect r, Color c, float t = 2f)
        { Fill(new Rect(r.x, r.y, r.width, t), c); Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
          Fill(new Rect(r.x, r.y, t, r.height), c); Fill(new Rect(r.xMax - t, r.y, t, r.height), c); }

        public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
        {
            // TextAnchor has nine values, so anchor*4 plus the two flag bits stays below 64 and
            // each size gets its own block of keys.
            int key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
            if (!Styles.TryGetValue(key, out GUIStyle st) || st == null)
            {
                st = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a,
                    fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
                Styles[key] = st;
            }
            // Styles are shared across colours, so the colour must be set on every call.
            st.normal.textColor = c;
            GUI.Label(r, s ?? "", st);
        }

        public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
        {
            bool over = enabled && Hover(r);
            Fill(r, !enabled ? new Color(0.18f, 0.18f, 0.2f, 0.9f)
                : selected ? new Color(0.85f, 0.65f, 0.2f, 0.97f)
                : over ? new Color(0.36f, 0.32f, 0.46f, 0.97f) : new Color(0.24f, 0.22f, 0.3f, 0.95f));
            Frame(r, enabled ? new Color(1, 1, 1, over ? 0.55f : 0.25f) : new Color(1, 1, 1, 0.08f));
            Text(r, label, size, !enabled ? new Color(0.5f, 0.5f, 0.55f) : selected ? Color.black : Color.white);
            return enabled && Click(r);
        }
    }
}
#endregion

#region 3. BaysideCore and the residents
namespace BaysideMod
{
    using System;
    using System.Collections.Generic;
    using MelonLoader;
    using S1API.Entities.Customer;
    using S1API.Entities.Relation;
    using S1API.Entities.Schedule;
    using S1API.Entities;
    using S1API.Map;
    using S1API.Products;

    public sealed class BaysideCore : MelonMod
    {
        internal static MelonLogger.Instance Log;
        internal static bool PropsOn;
        internal static HarmonyLib.Harmony Harm;

        private static float _warnedAt = -100f;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            try
            {
                S2_BS.WoodKit.Host.Init(this, "Bayside", "Bayside", "bs_", null,
                    Island.OnLoaded,
                    () =>
                    {
                        Island.Reset();
                        if (PropsOn) { try { Schedule2.Game.PropKit.Reset(); } catch { } }
                    });
                PropsOn = true;
                // Prop patches and the prop tick only run when no assembly named
                // EldeLio.Schedule2 is loaded.
                foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "EldeLio.Schedule2") { PropsOn = false; break; }
                if (PropsOn)
                {
                    HarmonyInstance.PatchAll(typeof(Schedule2.Game.PropKitLookup));
                    HarmonyInstance.PatchAll(typeof(Schedule2.Game.PropKitHold));
                    HarmonyInstance.PatchAll(typeof(Schedule2.Game.PropKitLoaded));
                }

                Residents.Init();
                S2_BS.PrivonorCommon.FortifyApi.BeforeSave += Homes.Save;
                Harm = HarmonyInstance;
                Nav.Patch(HarmonyInstance);
                // Set last, so OnGUI draws nothing unless every step above succeeded.
                S2_BS.WoodKit.Host.Ok = true;
                Log.Msg("Bayside loaded: a new island neighbourhood out in the water north of Westville, with a bridge, streets, houses and new people.");
            }
            catch (Exception e)
            {
                Log.Error("Bayside couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        public override void OnUpdate()
        {
            if (!S2_BS.WoodKit.Host.Update()) return;
            try
            {
                Schedule2.Perf.Time("BS.Island", Island.Update);
                // Homes, plots, navigation and watching need the island to exist. Map painting and
                // residents run regardless.
                if (Island.Built)
                {
                    Schedule2.Perf.Time("BS.Homes", Homes.Update);
                    Plots.Update();
                    Schedule2.Perf.Time("BS.Nav", Nav.Update);
                    Schedule2.Perf.Time("BS.Watch", Watch.Update);
                }
                Schedule2.Perf.Time("BS.MapPaint", MapPaint.Update);
                Schedule2.Perf.Time("BS.Residents", Residents.Update);
                if (PropsOn) Schedule2.Game.PropKit.Tick();
            }
            catch (Exception e)
            {
                // Errors are logged at most once every 30 seconds, because this runs every frame.
                if (UnityEngine.Time.unscaledTime - _warnedAt > 30f) { _warnedAt = UnityEngine.Time.unscaledTime; LoggerInstance.Warning("Bayside: " + e.ToString()); }
            }
        }

        public override void OnGUI()
        {
            if (!S2_BS.WoodKit.Host.Ok || !S2_BS.PrivonorCommon.FortifyApi.InGame) return;
            S2_BS.WoodKit.Host.DrawHint();
            S2_BS.PrivonorCommon.FortifyApi.Hint(Homes.Hint ?? Plots.Hint);
            Island.DevGui();
        }
    }

    public abstract class BaysideResident : NPC
    {
        protected abstract int Index { get; }
        public override bool IsPhysical => true;
        public override bool IsCustomer => true;

        internal int Slot => Index;

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            // Index selects this resident's entry in Residents.People, so each subclass must use a
            // distinct, valid index.
            Person p = Residents.People[Index];
            var others = new List<string>();
            // Every other resident becomes a connection, matched by reference, not by Id.
            foreach (Person o in Residents.People)
                if (!ReferenceEquals(o, p)) others.Add(o.Id);
            UnityEngine.Vector3[] walk = Residents.Walk(Index);

            b.WithIdentity(p.Id, p.First, p.Last)
             .WithAppearanceDefaults(av => Residents.Dress(av, p))
             .WithSpawnPosition(Residents.Arrive(Index))
             .WithRegion(Region.Westville)
             .EnsureCustomer()
             .WithCustomerDefaults(cd =>
             {
                 cd.WithSpending(p.MinSpend, p.MaxSpend)
                   .WithOrdersPerWeek(p.MinOrders, p.MaxOrders)
                   .WithPreferredOrderDay(p.OrderDay)
                   .WithOrderTime(p.OrderTime)
                   .WithStandards(p.Standards)
                   .AllowDirectApproach(true)
                   .GuaranteeFirstSample(true)
                   .WithMutualRelationRequirement(2f, 3.5f)
                   .WithCallPoliceChance(0.06f)
                   .WithDependence(0.15f, 1.1f)
                   .WithAffinities(p.Affinities);
                 if (p.Likes != null && p.Likes.Length > 0) cd.WithPreferredProperties(p.Likes);
             })
             .WithRelationshipDefaults(r => r.WithDelta(1.2f).SetUnlocked(false).SetUnlockType(NPCRelationship.UnlockType.DirectApproach).WithConnectionsById(others))
             .WithSchedule(plan => plan
                 .EnsureDealSignal()
                 .WalkTo(walk[0], 730).WalkTo(walk[1], 1100).WalkTo(walk[2], 1430)
                 .WalkTo(walk[3], 1800).WalkTo(walk[0], 2130));
        }

        protected override void OnCreated()
        {
            base.OnCreated();
            try { Appearance.Build(); } catch { }
            try { Schedule.Enable(); } catch { }
            Residents.Spawned.Add(this);
        }
    }

    public sealed class BaysideMarisol : BaysideResident { protected override int Index => 0; }
    public sealed class BaysideTheo    : BaysideResident { protected override int Index => 1; }
    public sealed class BaysideHank    : BaysideResident { protected override int Index => 2; }
    public sealed class BaysidePriya   : BaysideResident { protected override int Index => 3; }
    public sealed class BaysideOwen    : BaysideResident { protected override int Index => 4; }
    public sealed class BaysideDelia   : BaysideResident { protected override int Index => 5; }
}

#endregion

#region 4. Ground
namespace BaysideMod
{
    using System.Collections.Generic;
    using UnityEngine;

    internal static class Ground
    {
        private const int Seg = 128;
        private static readonly float[] F = { .04f, .2f, .35f, .5f, .62f, .72f, .8f, .86f, .885f, .91f, .94f, .97f, 1f, 1.04f, 1.1f, 1.2f, 1.32f };
        private static readonly float[] Y = { 0, 0, 0, 0, 0, 0, 0, 0, -.1f, -.28f, -.6f, -1f, -1.45f, -2f, -2.7f, -3.6f, -4.6f };

        public static void Build(Transform parent)
        {
            // Vertex 0 is the centre, followed by 128 per ring. The step wraps, so Idx(0, 128) is
            // 1 and the last quad of a ring closes onto the first.
            int Idx(int ring, int step) => 1 + ring * Seg + ((step % Seg) + Seg) % Seg;
            Vector3 C = Island.Centre;
            float B = Island.H;

            var v = new List<Vector3> { new Vector3(C.x, B, C.z) };
            var tris = new List<int>(); var wet = new List<int>(); var deep = new List<int>();
            for (int ring = 0; ring < F.Length; ring++)
                // Rings from the shoreline outwards get a fine ripple.
                for (int step = 0; step < Seg; step++)
                {
                    float angle = (float)step / Seg * 2f * Mathf.PI;
                    float radius = Island.Shore(angle) * F[ring];
                    // Rings 0 to 7 stay flat at island height. From ring 8, at 0.885 of the shore
                    // radius, the ground drops and gets the ripple.
                    float by = B + Y[ring] + (ring >= 8 ? .06f * Mathf.Sin(angle * 17f + ring) : 0f);
                    v.Add(Island.At(angle, radius, by));
                }
            // The centre fan goes into the grass submesh.
            for (int step = 0; step < Seg; step++) { tris.Add(0); tris.Add(Idx(0, step + 1)); tris.Add(Idx(0, step)); }
            for (int s = 0; s < F.Length - 1; s++)
            {
                // Bands 0 to 6 are grass, 7 to 10 sand and 11 to 15 wet sand, in the material
                // order below.
                var target = s < 7 ? tris : s < 11 ? wet : deep;
                for (int t = 0; t < Seg; t++)
                {
                    int a = Idx(s, t), d = Idx(s, t + 1), c = Idx(s + 1, t), e = Idx(s + 1, t + 1);
                    target.Add(a); target.Add(d); target.Add(c);
                    target.Add(d); target.Add(e); target.Add(c);
                }
            }
            Mesh mesh = Shapes.Make(v, null, new[] { tris, wet, deep });
            mesh.name = "BaysideGround";
            Material[] mats = { Shapes.M("grass", new Color(.26f, .35f, .2f), .08f), Shapes.M("sand", new Color(.66f, .58f, .42f), .12f), Shapes.M("wetsand", new Color(.52f, .46f, .33f), .35f) };
            Shapes.MeshObj(parent, "Ground", mesh, mats);

            // Rocks along the shore, kept clear of the access path.
            var rock = Shapes.M("rock", new Color(.42f, .41f, .39f), .15f);
            // A fixed seed gives the same rocks on every load.
            var r = new System.Random(7);
            // Up to 26 rocks. Any falling within 14 degrees of the access angle are skipped rather
            // than redrawn.
            for (int i = 0; i < 26; i++)
            {
                float a = (float)(r.NextDouble() * Mathf.PI * 2);
                if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, Island.AccessAngle * Mathf.Rad2Deg)) < 14f) continue;
                float rr = .9f + (float)r.NextDouble() * .12f;
                float s = Island.Shore(a) * rr;
                // Rocks further out sit lower: 0.9 of the shore radius gives -0.2, and 1.02 gives
                // -1.4.
                float y = B + Mathf.Lerp(-.2f, -1.4f, (rr - .9f) / .12f);
                float z = .6f + (float)r.NextDouble() * 1.4f;
                GameObject g = Shapes.Ball(parent, Island.At(a, s, y), new Vector3(z * 1.4f, z * .8f, z), rock, "Rock");
                g.transform.localRotation = Quaternion.Euler(0, (float)r.NextDouble() * 360f, (float)r.NextDouble() * 20f - 10f);
            }
        }
    }
}
#endregion
