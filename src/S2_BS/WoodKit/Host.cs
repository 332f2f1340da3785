using System;

namespace S2_BS.WoodKit
{
    using Il2CppScheduleOne.DevUtilities;
    using Il2CppScheduleOne.Persistence;
    using MelonLoader;
    using S2_BS.PrivonorCommon;

    /// <summary>
    /// Runs an island mod in the game: tells it when a save has loaded and when the game went back
    /// to the menu, keeps the shared tree clearings going, and draws its hint.
    /// </summary>
    internal static class Host
    {
        /// <summary>Set by the mod once it has started; nothing runs until then.</summary>
        public static bool Ok;
        private static string _name;
        private static Func<string> _hint;
        private static Action _onLoaded, _onReset;
        private static bool _loaded;

        public static void Init(MelonMod mod, string name, string title, string prefix, Func<string> hint,
            Action onLoaded, Action onReset)
        {
            _name = name; _hint = hint; _onLoaded = onLoaded; _onReset = onReset;
            _loaded = false;
        }

        /// <summary>Each frame. True while a save is loaded in the main scene.</summary>
        public static bool Update()
        {
            if (!Ok) return false;
            TreeCut.Update();
            var lm = Singleton<LoadManager>.Instance;
            bool game = lm != null && lm.IsGameLoaded;
            bool now = game && FortifyApi.InGame;
            if (now && !_loaded)
            {
                _loaded = true;
                FortifyApi.HookSave();
                Run(_onLoaded, "loading");
            }
            else if (!game && _loaded)
            {
                // Back at the menu: forget the world, and give the trees back.
                _loaded = false;
                Run(_onReset, "reset");
                TreeCut.Reset();
            }
            return now;
        }

        private static void Run(Action a, string what)
        {
            try { a?.Invoke(); }
            catch (Exception e) { FortifyApi.Log(_name + ": " + what + " failed: " + e.Message); }
        }

        /// <summary>Each OnGUI: read the pointer, then draw the mod's hint if it has one.</summary>
        public static void DrawHint()
        {
            Ui.Capture();
            string h = null;
            try { h = _hint?.Invoke(); } catch { }
            FortifyApi.Hint(h);
        }
    }
}
