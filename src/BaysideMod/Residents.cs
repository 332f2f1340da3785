using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using S1API.Entities;
using S1API.GameTime;
using S1API.Products;
using S1API.Properties;
using S1API.Properties.Interfaces;
using S1API.Economy;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.NPCs;
using S2_BS.PrivonorCommon;

namespace BaysideMod
{
    // The island's residents: six locals with their looks, the effects they like, what they spend and
    // when they order, plus the daily routine they walk around the island.
    internal static class Residents
    {
        /// <summary>
        /// Entries may be null or may lose their game object after a reload, so every loop checks
        /// both. DevWarp and DevSend index straight into this list.
        /// </summary>
        internal static readonly List<BaysideResident> Spawned = new List<BaysideResident>();

        /// <summary>
        /// Each entry's OrderTime uses the same hhmm form as the routine, so 1700 means 17:00.
        /// Spending runs from MinSpend to MaxSpend.
        /// </summary>
        internal static readonly Person[] People = new Person[]
        {
            new Person
            {
                Id = "bs_marisol",
                First = "Marisol",
                Last = "Vega",
                Gender = 1f,
                Skin = new Color32(196, 146, 108, 255),
                Hair = "Avatar/Hair/longcurly/LongCurly",
                HairCol = new Color(0.12f, 0.07f, 0.04f),
                Face = "Avatar/Layers/Face/Face_SlightSmile",
                Top = "Avatar/Layers/Top/V-Neck",
                TopCol = new Color(0.95f, 0.6f, 0.35f),
                BottomCol = new Color(0.2f, 0.28f, 0.45f),
                Shoes = "Avatar/Accessories/Feet/Sandals/Sandals",
                ShoeCol = new Color(0.45f, 0.3f, 0.2f),
                Likes = new PropertyBase[] { Property.Calming, Property.Refreshing }, MinSpend = 400, MaxSpend = 950,
                Affinities = new (DrugType, float)[] { (DrugType.Marijuana, 0.8f) },
                OrderDay = Day.Friday, OrderTime = 1700,
            },
            new Person
            {
                Id = "bs_theo",
                First = "Theo",
                Last = "Brandt",
                Gender = 0f,
                Skin = new Color32(236, 204, 178, 255),
                Hair = "Avatar/Hair/midfringe/MidFringe",
                HairCol = new Color(0.55f, 0.38f, 0.2f),
                Face = "Avatar/Layers/Face/Face_Smile",
                Top = "Avatar/Layers/Top/RolledButtonUp",
                TopCol = new Color(0.35f, 0.55f, 0.75f),
                Bottom = "Avatar/Layers/Bottom/CargoPants",
                BottomCol = new Color(0.32f, 0.3f, 0.24f),
                Likes = new PropertyBase[] { Property.Energizing, Property.Focused }, MinSpend = 600, MaxSpend = 1400,
                Affinities = new (DrugType, float)[] { (DrugType.Methamphetamine, 0.6f), (DrugType.Marijuana, 0.3f) },
                Standards = CustomerStandard.High,
                OrderDay = Day.Tuesday, OrderTime = 1300,
            },
            new Person
            {
                Id = "bs_hank",
                First = "Hank",
                Last = "Delaney",
                Gender = 0f,
                Height = 1.02f,
                Weight = 0.65f,
                Skin = new Color32(222, 180, 150, 255),
                Hair = "Avatar/Hair/receding/Receding",
                HairCol = new Color(0.55f, 0.55f, 0.55f),
                Face = "Avatar/Layers/Face/Face_SlightFrown",
                Top = "Avatar/Layers/Top/FlannelButtonUp",
                TopCol = new Color(0.55f, 0.18f, 0.15f),
                BottomCol = new Color(0.18f, 0.2f, 0.25f),
                Shoes = "Avatar/Accessories/Feet/CombatBoots/CombatBoots",
                ShoeCol = new Color(0.25f, 0.18f, 0.12f),
                Head = "Avatar/Accessories/Head/Beanie/Beanie",
                HeadCol = new Color(0.12f, 0.2f, 0.32f),
                Likes = new PropertyBase[] { Property.Sedating, Property.Munchies }, MinSpend = 300, MaxSpend = 700,
                Affinities = new (DrugType, float)[] { (DrugType.Marijuana, 0.7f) },
                Standards = CustomerStandard.Low,
                OrderDay = Day.Sunday, OrderTime = 1100,
            },
            new Person
            {
                Id = "bs_priya",
                First = "Priya",
                Last = "Nair",
                Gender = 1f,
                Skin = new Color32(150, 104, 74, 255),
                Hair = "Avatar/Hair/lowbun/LowBun",
                HairCol = new Color(0.05f, 0.04f, 0.03f),
                Face = "Avatar/Layers/Face/Face_NeutralPout",
                Top = "Avatar/Layers/Top/Buttonup",
                TopCol = new Color(0.92f, 0.92f, 0.9f),
                Bottom = "Avatar/Layers/Bottom/Jeans",
                BottomCol = new Color(0.1f, 0.1f, 0.12f),
                Shoes = "Avatar/Accessories/Feet/Flats/Flats",
                ShoeCol = new Color(0.1f, 0.1f, 0.1f),
                Head = "Avatar/Accessories/Head/SmallRoundGlasses/SmallRoundGlasses",
                HeadCol = new Color(0.1f, 0.1f, 0.1f),
                Likes = new PropertyBase[] { Property.ThoughtProvoking, Property.Euphoric }, MinSpend = 700, MaxSpend = 1600,
                Affinities = new (DrugType, float)[] { (DrugType.Cocaine, 0.6f), (DrugType.Marijuana, 0.4f) },
                Standards = CustomerStandard.High,
                OrderDay = Day.Thursday, OrderTime = 2000,
            },
            new Person
            {
                Id = "bs_owen",
                First = "Owen",
                Last = "Fitch",
                Gender = 0f,
                Skin = new Color32(104, 70, 50, 255),
                Hair = "Avatar/Hair/closebuzzcut/CloseBuzzCut",
                HairCol = new Color(0.05f, 0.04f, 0.03f),
                Face = "Avatar/Layers/Face/Face_OpenMouthSmile",
                Top = "Avatar/Layers/Top/T-Shirt",
                TopCol = new Color(0.95f, 0.78f, 0.2f),
                Bottom = "Avatar/Layers/Bottom/Jorts",
                BottomCol = new Color(0.4f, 0.5f, 0.65f),
                Head = "Avatar/Accessories/Head/Cap/Cap",
                HeadCol = new Color(0.1f, 0.3f, 0.55f),
                Likes = new PropertyBase[] { Property.Electrifying, Property.TropicThunder }, MinSpend = 450, MaxSpend = 1100,
                Affinities = new (DrugType, float)[] { (DrugType.Marijuana, 0.5f), (DrugType.Methamphetamine, 0.4f) },
                OrderDay = Day.Saturday, OrderTime = 1500,
            },
            new Person
            {
                Id = "bs_delia",
                First = "Delia",
                Last = "Moss",
                Gender = 1f,
                Height = 0.97f,
                Skin = new Color32(240, 210, 188, 255),
                Hair = "Avatar/Hair/messybob/MessyBob",
                HairCol = new Color(0.78f, 0.62f, 0.35f),
                Face = "Avatar/Layers/Face/Face_SmugPout",
                Top = "Avatar/Layers/Top/Tucked T-Shirt",
                TopCol = new Color(0.3f, 0.6f, 0.45f),
                BottomCol = new Color(0.85f, 0.82f, 0.74f),
                Chest = "Avatar/Accessories/Chest/OpenVest/OpenVest",
                ChestCol = new Color(0.4f, 0.3f, 0.22f),
                Likes = new PropertyBase[] { Property.Sneaky, Property.BrightEyed }, MinSpend = 500, MaxSpend = 1200,
                Affinities = new (DrugType, float)[] { (DrugType.Cocaine, 0.5f), (DrugType.Methamphetamine, 0.3f) },
                OrderDay = Day.Wednesday, OrderTime = 1900,
            },
        };

        // Arrival spots used until the island is built.
        static readonly Vector3[] Docks = {
            new Vector3(-73.3f, -2.4f, -49.6f),
            new Vector3(-97.3f, -2.5f, -37.2f),
            new Vector3(-54.6f, -2.4f, -85.2f),
        };

        // Where resident i arrives: spread along the island road once the island is built, otherwise at one
        // of the docks, each staggered so nobody stands on someone else.
        public static Vector3 Arrive(int i) { int row = i / Docks.Length; return (Island.Built ? Island.RoadStart + new Vector3(-12f + 9f * (i % Docks.Length), 0.3f, -2.5f) : Docks[i % Docks.Length]) + new Vector3(row % 2 == 0 ? -1.1f : 1.1f, 0f, 0.7f * row); }

        // --- THE HOLIDAY ROUTINE -------------------------------------------------------------
        // Each resident has four stops on their own loop and the time of day picks the one
        // they should be at.
        public static Vector3 Current(int i, int hhmm)
        {
            // The array order matches Walk: 0 for early and night, 1 for canoes, 2 for grill, 3
            // for dance floor.
            Vector3[] walk = Walk(i);
            // This check must come first: a late hour such as 2200 also passes the 1800 test
            // below. Times are hhmm, so 2130 means 21:30, and the stop repeats over midnight until
            // 07:30.
            if (hhmm >= 2130 || hhmm < 730) return walk[0];   // tucked in
            if (hhmm >= 1800) return walk[3];                  // the dance floor
            if (hhmm >= 1430) return walk[2];                  // by the grill
            if (hhmm >= 1100) return walk[1];                  // the canoes
            return walk[0];                                    // by the fire pit, up early
        }

        // Nudge anyone who is arriving at the dock, standing around, or wandered off the island.
        // Guests leave this to the host.
        // Debounce for the wander check: only those who have stood still for a while are sent on,
        // never someone who is just walking there.
        static float _nextNudge;

        /// <summary>
        /// Residents already moved off a dock. Entries are only ever added, so each resident gets
        /// that move at most once per key.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<nint> Moved = new System.Collections.Generic.HashSet<nint>();
        /// <summary>
        /// For each resident, the spot where they were first seen standing and the unscaled time of
        /// that sighting.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<nint, (UnityEngine.Vector3 pos, float since)> Still = new();
        static void Nudge()
        {
            // Guests skip this entirely. Nothing is nudged before the island is built either, so
            // dock arrivals wait until then.
            if (!Island.Built || FortifyApi.IsGuest || Time.unscaledTime < _nextNudge) return;
            // All checks below run at most once every 10 seconds of unscaled time. Pausing or
            // changing time scale does not stretch the interval.
            _nextNudge = Time.unscaledTime + 10f;
            // If the game clock cannot be read, noon is used. That puts everyone on the canoes
            // stop, walk[1].
            int t = 1200;
            try { t = S1API.GameTime.TimeManager.CurrentTime; } catch { }
            float now = Time.unscaledTime;
            foreach (var b in Spawned)
            {
                try
                {
                    // A resident without a live object or NPC component is skipped for this pass.
                    var go = b?.gameObject; var npc = go != null ? go.GetComponent<Il2CppScheduleOne.NPCs.NPC>() : null;
                    if (npc == null) continue;
                    // The native pointer is the identity key for Moved and Still. A rebuilt NPC
                    // gets a new key, so its records start over.
                    nint key = npc.Pointer; var pos = go.transform.position;
                    // No active behaviour shows as an empty string. Both that and "Follow
                    // Schedule" count as free to be nudged.
                    string beh = ""; try { beh = npc.Behaviour?.activeBehaviour?.Name ?? ""; } catch { }
                    // If reading movement throws, the resident counts as not moving.
                    bool moving = false; try { moving = npc.Movement != null && npc.Movement.IsMoving; } catch { }
                    // Still standing at a dock: the one-time move to their arrival spot.
                    if (Island.Built && !Moved.Contains(key) && !moving && npc.IsConscious)
                        foreach (var dk in Docks)
                            if ((dk - pos).sqrMagnitude < 16f) { Moved.Add(key); try { npc.Movement.Warp(Arrive(b.Slot)); } catch { } BaysideCore.Log.Msg("Bayside: " + b.FirstName + " moved from the docks to the drive out to the island."); break; }
                    if (Island.Inside(pos) && !moving && npc.IsConscious && !npc.isInBuilding && (beh.Length == 0 || beh == "Follow Schedule"))
                    {
                        // Standing still on the island for a full stretch without a behaviour of their
                        // own running: walk to a random spot on the pavement ring.
                        if (!Still.TryGetValue(key, out var rec) || (rec.pos - pos).sqrMagnitude > 1f) { Still[key] = (pos, now); continue; }
                        // Nudge runs at most every 10 seconds, so the real wait before a send is
                        // 30 to 40 seconds. Moving more than 1 unit restarts the clock, because
                        // the distance is compared squared against 1.
                        if (now - rec.since < 30f) continue;
                        // The angle is random over the full circle, so a resident's wander spot
                        // changes each time.
                        var dest = Island.RingAt(UnityEngine.Random.Range(0f, Mathf.PI * 2f), -4.8f);
                        float facing = Mathf.Atan2(dest.z - Island.Centre.z, dest.x - Island.Centre.x);
                        // The point is pushed 4.5 units outward along the ring normal, the same
                        // offset as pav in Walk. This keeps wander spots on the open deck beside
                        // the pavement.
                        dest += Island.RingNormal(facing) * 4.5f;
                        // The point snaps to the nearest navmesh within 4 units. If nothing is
                        // found, the raw point is used.
                        UnityEngine.AI.NavMeshHit sm; if (UnityEngine.AI.NavMesh.SamplePosition(dest, out sm, 4f, -1)) dest = sm.position;
                        try { npc.Movement.SetDestination(dest, (Il2CppSystem.Action<Il2CppScheduleOne.NPCs.NPCMovement.WalkResult>)null, true, 1.2f, 1f); } catch { }
                        // The timer restarts at the spot where they were standing. If they have
                        // not moved a full 30 seconds later, they get another random destination.
                        Still[key] = (pos, now);
                        continue;
                    }
                    // Anyone who fails the off-island conditions loses their stillness record. The
                    // 45-second count then starts fresh once they stop somewhere off the island.
                    if (Island.Inside(pos) || moving || !npc.IsConscious || npc.isInBuilding || (beh.Length > 0 && beh != "Follow Schedule")) { Still.Remove(key); continue; }
                    if (!Still.TryGetValue(key, out var rec2) || (rec2.pos - pos).sqrMagnitude > 1f) { Still[key] = (pos, now); continue; }
                    if (now - rec2.since < 45f) continue;
                    // Standing still and off the island: back to their routine. Pathfind, never teleport.
                    var spot = Current(b.Slot, t);
                    // Already within 5 units of their stop, measured flat without height and
                    // compared squared as 25: only the timer restarts, with no new destination.
                    if (new UnityEngine.Vector2(spot.x - pos.x, spot.z - pos.z).sqrMagnitude < 5f * 5f) { Still[key] = (pos, now); continue; }
                    UnityEngine.AI.NavMeshHit hit;
                    // The routine stop snaps to the navmesh within 8 units. If no mesh is found,
                    // the unsnapped stop is sent.
                    if (UnityEngine.AI.NavMesh.SamplePosition(spot, out hit, 8f, -1)) spot = hit.position;
                    npc.Movement.SetDestination(spot, (Il2CppSystem.Action<Il2CppScheduleOne.NPCs.NPCMovement.WalkResult>)null, true, 1.5f, 1f);
                    Still[key] = (pos, now);
                    BaysideCore.Log.Msg("Bayside: " + b.FirstName + " was standing around at " + Island.Fmt(pos) + "; sent on to " + Island.Fmt(spot) + ".");
                }
                catch { }
            }
        }

        // A resident's four stops: three on the pavement ring and one out in the park.
        public static Vector3[] Walk(int i)
        {
            const float y = -4.8f;                                 // the walkways' height
            const float pav = 4.5f;                                // out from the pavement's centre into the open deck
            Vector3 Park(float deg) => Island.At(deg * Mathf.Deg2Rad, 6, y);
            Vector3 Pave(float deg) { float a = deg * Mathf.Deg2Rad; return Island.RingAt(a, y) + Island.RingNormal(a) * pav; }
            // Each resident's start is 47 degrees on from the last. For i = 2: a = 204, so the
            // stops are Pave(204), Park(225), Pave(344) and Pave(134).
            float a = 110 + i * 47; // a different start for each, so nobody moves in lockstep

            // early and night, the canoes, the grill, the dance floor
            return new[] { Pave(a), Park(45 + i * 90), Pave(a + 140), Pave(a - 70) };
        }

        // The resident's avatar: body, face, hair, clothes and accessories.
        public static void Dress(S1API.Entities.NPCPrefabBuilder.AvatarDefaultsBuilder av, Person p)
        {
            av.Gender = p.Gender;
            av.Height = p.Height;
            av.Weight = p.Weight;
            av.SkinColor = p.Skin;
            av.LeftEyeLidColor = p.Skin;
            av.RightEyeLidColor = p.Skin;
            av.EyeBallTint = Color.white;
            av.PupilDilation = 0.7f;
            // Any Gender above 0.5 gets the thinner, smaller eyebrows. The residents use only 0
            // and 1.
            av.EyebrowScale = p.Gender > 0.5f ? 0.85f : 1f;
            av.EyebrowThickness = p.Gender > 0.5f ? 0.6f : 0.9f;
            // A resident with no hair gets an empty path rather than null.
            av.HairPath = p.Hair ?? ""; av.HairColor = p.HairCol;
            av.WithFaceLayer(p.Face, Color.black);
            av.WithBodyLayer(p.Top, p.TopCol);
            av.WithBodyLayer(p.Bottom, p.BottomCol);
            av.WithAccessoryLayer(p.Shoes, p.ShoeCol);
            // Head and chest accessories are optional and are added only when a path is set.
            if (p.Head != null) av.WithAccessoryLayer(p.Head, p.HeadCol);
            if (p.Chest != null) av.WithAccessoryLayer(p.Chest, p.ChestCol);
        }

        public static void Init() { }

        // Keep the list of the residents' game NPCs in step with Spawned, hand it to the keeper and the
        // marks, nudge the residents, and with dev keys on log where everyone is every 30 seconds.
        static float _logAt;
        static readonly List<NPC> _npcs = new List<NPC>();  // the real NPCs, refreshed only when the count changes
        static int _npcsFor = -1;
        public static void Update()
        {
            try
            {
                // The list is rebuilt only when the count changes. Entries that are null or lack
                // an NPC component are left out, so _npcs can be shorter than Spawned.
                if (_npcsFor != Spawned.Count)   // residents spawn later: refresh when that happens, not every frame
                {
                    _npcsFor = Spawned.Count; _npcs.Clear();
                    foreach (var w in Spawned) { var g = w != null ? w.gameObject : null; var n = g != null ? g.GetComponent<NPC>() : null; if (n != null) _npcs.Add(n); }
                }
                // Unity's == reports destroyed objects as null, so a dead first entry means the
                // list is stale. Only the first entry is checked. Setting -1 forces a rebuild on
                // the next frame.
                if (_npcs.Count > 0 && _npcs[0] == null) { _npcsFor = -1; }   // a scene reload killed them: re-find
                else
                {
                    S2_BS.WoodKit.Locals.Keep(_npcs, "Bayside");
                    Marks.Update(_npcs);
                    Nudge();
                }
            }
            catch { _npcsFor = -1; }

            // The position log below needs dev keys and a built island, and runs once every 30
            // seconds.
            if (!FortifyApi.DevKeys) return;

            if (!Island.Built) return;

            if (Time.unscaledTime < _logAt) return;
            _logAt = Time.unscaledTime + 30f;
            try
            {
                var sb = new StringBuilder("Bayside residents:");
                foreach (var b in Spawned)
                {
                    if (b == null) continue;
                    var go = b.gameObject; if (go == null) continue;
                    Vector3 p = go.transform.position;
                    sb.Append($" {b.FirstName} {Island.Fmt(p)}{(Island.Inside(p) ? " (island)" : "")};");
                }
                BaysideCore.Log.Msg(sb.ToString());
            }
            catch (Exception e) { BaysideCore.Log.Msg("Bayside residents: " + e.Message); }
        }
        public static string DevWalkers()
        {
            var sb = new System.Text.StringBuilder();
            // the ways, then each resident's position, movement, behaviour and navigation agent state
            foreach (var w in Nav.Ways) sb.Append($"way {w.Kind} {Island.Fmt(w.Town)}->{Island.Fmt(w.Isle)} | ");
            foreach (var b in Spawned)
            {
                try
                {
                    var npc = b == null ? null : b.gameObject?.GetComponent<NPC>();
                    if (npc == null) continue;
                    var ag = npc.Movement._agent;
                    string nav = "-";
                    // The path corners and agent flags show whether a walk is stuck, pending or
                    // finished. The last corner is where the current path actually ends.
                    if (ag != null) { var p = ag.path; int cn = p != null ? p.corners.Length : 0; nav = $"en {ag.enabled} hasPath {ag.hasPath} pend {ag.pathPending} status {ag.pathStatus} link {ag.isOnOffMeshLink} auto {ag.autoTraverseOffMeshLink} stop {ag.isStopped} rem {ag.remainingDistance:0.0} corners {cn} last {(cn > 0 ? Island.Fmt(p.corners[cn - 1]) : "-")} dest {Island.Fmt(ag.destination)} type {ag.agentTypeID} mask {ag.areaMask} onMesh {ag.isOnNavMesh}"; }
                    sb.Append($"{b.FirstName} at {Island.Fmt(npc.transform.position)} moving {npc.Movement.IsMoving} beh {npc.Behaviour?.activeBehaviour?.Name} :: {nav} || ");
                }
                catch (Exception e) { sb.Append(b.FirstName + " err " + e.Message + " || "); }
            }
            return sb.ToString();
        }

        // Put a resident where you say. index = Spawned[] position, args: x,y,z
        public static string DevWarp(int i, string sx, string sy, string sz)
        {
            // The index must be within Spawned. float.Parse follows the machine's culture for the
            // decimal separator and throws on text it cannot read.
            var b = Spawned[i]; var npc = b.gameObject.GetComponent<NPC>();
            npc.Movement.Warp(new Vector3(float.Parse(sx), float.Parse(sy), float.Parse(sz)));
            return "warped " + b.FirstName;
        }

        // Send a resident walking to a point. index = Spawned[] position, args: x,y,z
        public static string DevSend(int i, string sx, string sy, string sz)
        {
            // The same index and parsing rules as DevWarp apply. The resident walks there by
            // pathfinding instead of being placed.
            var b = Spawned[i]; var npc = b.gameObject.GetComponent<NPC>();
            var dest = new Vector3(float.Parse(sx), float.Parse(sy), float.Parse(sz));
            npc.Movement.SetDestination(dest, (Il2CppSystem.Action<Il2CppScheduleOne.NPCs.NPCMovement.WalkResult>)null, true, 1.5f, 1f);
            return "sent " + b.FirstName + " to " + Island.Fmt(dest);
        }
    }
}
