using System;

namespace S2_BS.PrivonorCommon
{
    using System.Collections.Generic;
    using Il2CppScheduleOne.DevUtilities;
    using Il2CppScheduleOne.Persistence;
    using UnityEngine;

    /// <summary>
    /// The facade an island mod talks to: the game's state, save data, keys, materials and parts,
    /// and the build areas and shelters Fortify Your Base would read.
    /// </summary>
    internal static class FortifyApi
    {
        public static void Log(string s) => BaysideMod.BaysideCore.Log.Msg(s);

        // ---- the game's state ----

        /// <summary>Raised when the game starts a save.</summary>
        public static event Action BeforeSave;
        private static bool _hooked;

        /// <summary>Hook the game's save start, once. Host calls it when a save has loaded.</summary>
        internal static void HookSave()
        {
            if (_hooked) return;
            var sm = Singleton<SaveManager>.Instance;
            if (sm == null) return;
            sm.onSaveStart.AddListener(RaiseSave);
            _hooked = true;
        }

        private static void RaiseSave() => BeforeSave?.Invoke();

        public static bool InGame =>
            Il2CppScheduleOne.PlayerScripts.Player.Local != null
            && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Main";

        private static string Folder
        {
            get
            {
                var lm = Singleton<LoadManager>.Instance;
                return lm != null && lm.IsGameLoaded ? lm.LoadedGameFolderPath : null;
            }
        }

        /// <summary>A save is loaded, so its data can be read and written.</summary>
        public static bool DataReady => !string.IsNullOrEmpty(Folder);

        // One file per key in the loaded save's folder.
        private static string DataPath(string key)
        {
            string f = Folder;
            return string.IsNullOrEmpty(f) ? null : System.IO.Path.Combine(f, key + ".txt");
        }

        public static string GetData(string key)
        {
            string p = DataPath(key);
            return p != null && System.IO.File.Exists(p) ? System.IO.File.ReadAllText(p) : null;
        }

        public static void SetData(string key, string text)
        {
            string p = DataPath(key);
            if (p == null) return;
            System.IO.File.WriteAllText(p, text ?? "");
        }

        public static bool IsHost => Il2CppFishNet.InstanceFinder.IsHost;
        /// <summary>Connected to someone else's game.</summary>
        public static bool IsGuest => Il2CppFishNet.InstanceFinder.IsClient && !Il2CppFishNet.InstanceFinder.IsServer;

        // ---- keys ----

        public static KeyCode UseKey => KeyCode.E;
        public static bool KeyDown(KeyCode k) => Input.GetKeyDown(k);
        public static bool KeyHeld(KeyCode k) => Input.GetKey(k);
        /// <summary>The developer keys and reports, on under MelonLoader's debug mode.</summary>
        public static bool DevKeys => MelonLoader.MelonDebug.IsEnabled();

        // ---- screen ----

        /// <summary>A hint near the bottom middle of the screen. Call from OnGUI; null draws nothing.</summary>
        public static void Hint(string text)
        {
            if (text == null) return;
            float w = Mathf.Min(900f, Screen.width - 40f);
            var r = new Rect((Screen.width - w) * 0.5f, Screen.height - 160f, w, 44f);
            Ui.Fill(r, new Color(0f, 0f, 0f, 0.6f));
            Ui.Text(r, text, 18, Color.white);
        }

        public static void UiText(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true) =>
            Ui.Text(r, s, size, c, a, bold);

        public static void Notify(string title, string text)
        {
            try
            {
                var nm = Singleton<Il2CppScheduleOne.UI.NotificationsManager>.Instance;
                if (nm != null) nm.SendNotification(title, text, null);
            }
            catch (Exception e) { Log("Notice: " + e.Message); }
        }

        // ---- materials and parts ----

        private static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();

        /// <summary>One material per key on the game's lit shader. Metal comes before smooth.</summary>
        public static Material Mat(string key, Color c, float metal, float smooth)
        {
            if (Mats.TryGetValue(key, out Material m) && m != null) return m;
            m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = key, color = c };
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Smoothness", smooth);
            Mats[key] = m;
            return m;
        }

        /// <summary>A material that glows with the emission colour.</summary>
        public static Material Emissive(string key, Color c, Color emission, float smooth)
        {
            Material m = Mat(key, c, 0f, smooth);
            m.SetColor("_EmissionColor", emission);
            m.EnableKeyword("_EMISSION");
            return m;
        }

        /// <summary>A primitive placed in the parent's space; it keeps its collider only when solid.</summary>
        public static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material m,
            Vector3? euler, bool solid, string name)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            g.name = name;
            Transform t = g.transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.localRotation = euler.HasValue ? Quaternion.Euler(euler.Value) : Quaternion.identity;
            t.localScale = scale;
            if (m != null) g.GetComponent<Renderer>().sharedMaterial = m;
            if (!solid) { Collider c = g.GetComponent<Collider>(); if (c != null) UnityEngine.Object.DestroyImmediate(c); }
            return g;
        }

        // ---- Fortify Your Base ----

        // Kept by key for Fortify Your Base: where its items may be placed, and what counts as indoors.
        private static readonly Dictionary<string, (Func<Vector3, bool> Inside, Transform Root)> BuildAreas =
            new Dictionary<string, (Func<Vector3, bool>, Transform)>();
        private static readonly Dictionary<string, Func<Vector3, bool>> Shelters = new Dictionary<string, Func<Vector3, bool>>();

        public static void AddBuildArea(string key, Func<Vector3, bool> inside, Transform root) => BuildAreas[key] = (inside, root);
        public static void RemoveBuildArea(string key) => BuildAreas.Remove(key);
        public static void AddShelter(string key, Func<Vector3, bool> inside) => Shelters[key] = inside;
        public static void RemoveShelter(string key) => Shelters.Remove(key);

        /// <summary>Fortify Your Base is loaded.</summary>
        public static bool Linked
        {
            get
            {
                foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "FortifyYourBase") return true;
                return false;
            }
        }

        public static void AddTreeClearing(string key, Vector3 centre, float radius) => TreeCut.Add(key, centre, radius);

        // ---- the developer view ----

        private static Transform _camParent;
        private static Vector3 _camPos;
        private static Quaternion _camRot;
        private static bool _viewing;
        private static Camera _viewCam;

        /// <summary>The main camera looks from one point at another, until DevViewEnd.</summary>
        public static void DevView(Vector3 from, Vector3 at)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Transform t = cam.transform;
            // A camera of a new scene starts a new view.
            if (!_viewing || _viewCam != cam) { _viewCam = cam; _camParent = t.parent; _camPos = t.localPosition; _camRot = t.localRotation; _viewing = true; }
            t.SetParent(null, true);
            t.SetPositionAndRotation(from, Quaternion.LookRotation(at - from, Vector3.up));
        }

        public static void DevViewEnd()
        {
            if (!_viewing) return;
            _viewing = false;
            Camera cam = Camera.main;
            if (cam == null) return;
            Transform t = cam.transform;
            t.SetParent(_camParent, false);
            t.localPosition = _camPos;
            t.localRotation = _camRot;
        }
    }
}
