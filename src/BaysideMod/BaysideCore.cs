/*
 * Starts the Bayside mod and runs its work each frame. OnInitializeMelon hands WoodKit the load
 * and reset callbacks, decides whether props run, sets up residents, hooks Homes.Save to
 * FortifyApi's BeforeSave and patches navigation, keeping Log, PropsOn and Harm in statics.
 * OnUpdate works only on frames that WoodKit's Update allows. OnGUI draws only after a complete
 * start, while in game. BaysideResident builds an NPC customer with a daily walk from one entry of
 * Residents.People, and each sealed subclass picks its entry by Index.
 */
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

        /// <summary>
        /// Starts at -100 so the first error is always logged: at unscaledTime 5 the gap is 105,
        /// above 30.
        /// </summary>
        private static float _warnedAt = -100f;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            try
            {
                // The reset callback reads PropsOn when it is called, not when it is made, so it
                // sees the value decided below; a prop reset error is dropped after Island.Reset
                // has already run.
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
                // Steps that finished before the failure stay in effect, such as patches already
                // applied or handlers added, but Host.Ok stays false so OnGUI draws nothing.
                Log.Error("Bayside couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
        }

        public override void OnUpdate()
        {
            if (!S2_BS.WoodKit.Host.Update()) return;
            // One try covers every subsystem, so an exception skips the rest of this frame's
            // updates; the next frame starts over from Island.
            try
            {
                // Island updates first so Built reflects this frame before the check below.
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
                // The prop tick is untimed and runs only if the prop patches were applied at
                // start.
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
            // Homes' hint takes precedence; Plots' hint shows only when Homes.Hint is null.
            S2_BS.PrivonorCommon.FortifyApi.Hint(Homes.Hint ?? Plots.Hint);
            Island.DevGui();
        }
    }

    /// <summary>
    /// An NPC built entirely from Residents data chosen by Index; subclasses supply only the index.
    /// </summary>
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
            // Walk must return at least four points, since the schedule below uses indexes 0 to 3.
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
                 // Preferred properties are set only when Likes has entries; null or empty leaves
                 // the builder's default.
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
            // Each call is guarded on its own, so a failure in either still leaves the resident
            // added to Spawned.
            try { Appearance.Build(); } catch { }
            try { Schedule.Enable(); } catch { }
            Residents.Spawned.Add(this);
        }
    }

    /// <summary>
    /// Each subclass's Index must be distinct and within Residents.People; these six use 0 to 5.
    /// </summary>
    public sealed class BaysideMarisol : BaysideResident { protected override int Index => 0; }
    public sealed class BaysideTheo    : BaysideResident { protected override int Index => 1; }
    public sealed class BaysideHank    : BaysideResident { protected override int Index => 2; }
    public sealed class BaysidePriya   : BaysideResident { protected override int Index => 3; }
    public sealed class BaysideOwen    : BaysideResident { protected override int Index => 4; }
    public sealed class BaysideDelia   : BaysideResident { protected override int Index => 5; }
}
