/*
 * Lets several mods share tree clearings through one persistent scene object named RootName. Each
 * mod adds children named "c|<assembly:type>|<key>" whose position is a clearing's centre and
 * whose x scale is its radius, and raises the root's x position by one after every change. Update
 * elects one leader through an "L|" child whose x position is a heartbeat time; a heartbeat older
 * than 3 seconds is taken over. Only the leader acts: when the version changes, or when its
 * replaced textures have gone, it restores earlier changes and then sinks instanced trees and
 * hides live trees inside any mod's clearings. Restore undoes these changes.
 */
using System;

namespace S2_BS.PrivonorCommon
{
    using UnityEngine;

    /// <summary>
    /// Out-of-bounds tree handling, shared by every island mod.
    /// </summary>
    internal static class TreeCut
    {
        private const string RootName = "WS_TreeClearings";
        /// <summary>
        /// Different assemblies give different names, so each mod's clearings and leader mark stay
        /// apart under the shared root.
        /// </summary>
        private static readonly string Me = typeof(TreeCut).Assembly.GetName().Name + ":" + typeof(TreeCut).FullName;
        private static GameObject _root;
        private static float _checkAt;
        private static bool _leader;
        /// <summary>
        /// A root's version starts at 0 and only grows by 1, so -1 never matches and the first
        /// Update as leader always reads and applies.
        /// </summary>
        private static float _seenVersion = -1f;

        private static Transform Root()
        {
            if (_root == null)
            {
                // Looking up by name first reuses a root another mod made; DontDestroyOnLoad keeps
                // it across scene loads.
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
            // The version is carried in the root's x position, so any assembly can read it without
            // sharing a type.
            p.x += 1f;
            r.localPosition = p;
        }

        /// <summary>
        /// Returns the first child with exactly this name, or null.
        /// </summary>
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
                // The same key from the same mod finds the same child, so adding it again moves or
                // resizes that clearing instead of adding a second one.
                string n = "c|" + Me + "|" + key;
                Transform t = Find(n);
                if (t == null) { t = new GameObject(n).transform; t.SetParent(Root(), false); }
                t.localPosition = centre;
                // Only the x scale carries the radius; y and z stay 1.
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
                // Destroy takes effect later in the frame, so the child is unparented first and a
                // scan in the same frame no longer sees it.
                if (t != null) { t.SetParent(null); UnityEngine.Object.Destroy(t.gameObject); Bump(); }
            }
            catch { }
        }

        /// <summary>
        /// Every mod's copy calls this, so every copy competes to lead and the leader keeps its
        /// heartbeat fresh.
        /// </summary>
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
                    // Only the first "L|" child counts, so at most one copy leads.
                    if (c != null && c.name.StartsWith("L|")) { leader = c; break; }
                }
                // Unscaled time keeps the heartbeat running while the game is paused; e.g. a
                // leader last stamped at 10.0 is taken over at 13.5 but not at 12.9.
                float now = UnityEngine.Time.unscaledTime;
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
                    // The heartbeat is renewed on every leading Update, including ones that return
                    // early below.
                    leader.localPosition = new Vector3(now, 0f, 0f);

                    float version = root.localPosition.x;
                    // The replaced textures are compared by instance id.
                    bool changed = version != _seenVersion;
                    // With no version change, every 5 seconds the leader checks whether an entry
                    // it changed lost its data or now holds another texture than its copy; either
                    // case forces a full reapply.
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
                    // A reapply also pushes the next periodic check 5 seconds ahead.
                    _checkAt = now + 5f;

                    // Live is rebuilt from every mod's "c|" children, not only this mod's.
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

        /// <summary>
        /// Tests only x and z; pad widens every radius and the test is strict, e.g. radius 10 with
        /// pad 2.5 clears a tree 12.4 away but not one 12.5 away.
        /// </summary>
        private static bool Cleared(float x, float z, float pad)
        {
            foreach (var c in Live)
            {
                float dx = x - c.Item1.x, dz = z - c.Item1.z;
                float r = c.Item2 + pad;
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        // A GPU copy gives a readable texture.
        private static Texture2D Readable(Texture2D tex)
        {
            // Copies the texture through a temporary float render target and reads it back into a
            // new linear RGBAFloat texture. Position values stay plain numbers, and the copy is
            // readable on the CPU. The previously active render target is put back afterwards.
            int w = tex.width, h = tex.height;
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            Graphics.Blit(tex, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            var t = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
            t.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            t.Apply(false, false);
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

        /// <summary>
        /// Restoring first means each pass starts from the originals, so a clearing that shrank or
        /// went away frees its trees again. Restore restarts instancing itself only when no
        /// clearings are left; otherwise the restart further down covers it.
        /// </summary>
        private static void Apply()
        {
            int done = 0, trunksOff = 0;
            try
            {
                bool restored = Restore(restart: Live.Count == 0);
                if (Live.Count == 0) return;

                Il2CppScheduleOne.Instancing.InstancingManager im = null;
                try { im = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Instancing.InstancingManager>.Instance; } catch { }
                // If the singleton cannot be read, the scene is searched for the manager instead.
                if (im == null) im = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Instancing.InstancingManager>();
                if (im != null && im.BackedInstanceObjects != null)
                {
                    foreach (var d in im.BackedInstanceObjects)
                    {
                        if (d == null || d.PositionData == null) continue;
                        // Only entries whose Id contains "tree" in any case are touched; a null Id
                        // counts as empty.
                        if ((d.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;

                        Texture2D orig = d.PositionData;
                        // Each pixel is one instance: r and b, plus the entry's PositionOffset,
                        // give its world x and z, and g its height.
                        Texture2D mine = Readable(orig);
                        var px = mine.GetPixels();
                        Vector3 off = d.PositionOffset;
                        // The loop stops at whichever is smaller, the instance count or the pixel
                        // count.
                        int n = Math.Min(d.InstanceCount, px.Length);

                        int cleared = 0;
                        for (int i = 0; i < n; i++)
                        {
                            Color p = px[i];
                            // Sink a cleared tree far below the ground.
                            if (Cleared(p.r + off.x, p.b + off.z, 2.5f)) { p.g = -5000f - off.y; px[i] = p; cleared++; }
                        }
                        // An entry with no tree in a clearing keeps its original texture, and the
                        // unused copy is destroyed.
                        if (cleared == 0) { UnityEngine.Object.Destroy(mine); continue; }
                        mine.SetPixels(px);
                        mine.Apply(false, false);

                        d.PositionData = mine;
                        // The original is kept so Restore can put it back.
                        Sets.Add(new Set { D = d, Orig = orig, Mine = mine });
                        done += cleared;
                    }

                    // Restart instancing so it picks up the new textures, or the originals put back.
                    if (done > 0 || restored)
                    {
                        try { im.DisableInstancing(); im.EnableInstancing(); } catch { }
                    }
                }

                // The live trees inside a clearing: hide them.
                foreach (var f in UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Map.FoliageRustleSound>())
                {
                    // Live trees are found by FoliageRustleSound components on objects named
                    // "Tree...". Each one is deactivated and remembered so Restore can show it
                    // again.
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
            // Drops the records without putting textures back or showing trees. Resetting
            // _seenVersion makes a later return to leadership reapply everything.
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
                    // The original goes back only while the entry still holds this copy; a texture
                    // that something else put there is left alone.
                    if (s.D != null && s.Orig != null && s.Mine != null && s.D.PositionData != null
                        && s.D.PositionData.GetInstanceID() == s.Mine.GetInstanceID())
                    { s.D.PositionData = s.Orig; any = true; }
                    if (s.Mine != null) UnityEngine.Object.Destroy(s.Mine);
                }
                catch { }
            }
            Sets.Clear();
            // Trees hidden by Apply are shown again.
            foreach (GameObject g in Trunks) if (g != null) g.SetActive(true);
            Trunks.Clear();

            // Apply asks for a restart only when no clearings remain, because otherwise it
            // restarts instancing itself after rewriting the textures.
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
                // Only children carrying this mod's prefix are removed; clearings from other mods
                // stay.
                string mine = "c|" + Me + "|";
                bool any = false;
                // The loop counts down because removing a child shifts the indices of those after
                // it.
                for (int i = root.childCount - 1; i >= 0; i--)
                {
                    Transform c = root.GetChild(i);
                    if (c == null || !c.name.StartsWith(mine)) continue;
                    c.SetParent(null);
                    UnityEngine.Object.Destroy(c.gameObject);
                    any = true;
                }
                if (any) Bump();
                // A leader reapplies at once; other mods' leaders see the bumped version on their
                // next Update.
                if (_leader) Update();
            }
            catch { }
        }
    }
}
