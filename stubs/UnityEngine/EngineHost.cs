// Stand-in for the Unity engine (the player loop the host drives: frames, time, deferred destroys, scenes; UnityEvent): plain, for running the mod outside the game.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            time += dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }
    }

    // The host's side of the engine: it runs the frames, presses keys and switches scenes.
    public static class EngineHost
    {
        private static readonly List<(Rect rect, string text)> _labels = new();
        private static readonly List<(Object obj, float at)> _pending = new();

        public static IReadOnlyList<(Rect rect, string text)> Labels => _labels;
        public static IEnumerable<GameObject> Live => GameObject.LiveList();

        public static void BeginFrame(float dt)
        {
            Time.Advance(dt);
            _labels.Clear();
        }

        public static void EndFrame()
        {
            var due = _pending.FindAll(p => p.at <= Time.time);
            _pending.RemoveAll(p => p.at <= Time.time);
            foreach (var p in due) Object.DestroyImmediate(p.obj);
            Input.Pressed.Clear();
        }

        public static void Press(params KeyCode[] keys) => Input.Pressed.UnionWith(keys);

        // Every object not kept across loads goes at once; the new scene becomes the active one.
        public static void LoadScene(string name)
        {
            var roots = new List<GameObject>();
            foreach (GameObject g in GameObject.LiveList()) if (g._tr._parent == null && g._scene != Scene.Ddol) roots.Add(g);
            foreach (GameObject g in roots) g.Kill();
            _pending.RemoveAll(p => Object.Dead(p.obj));
            SceneManager.Switch(name);
        }

        internal static void Draw(Rect r, string text) { if (!string.IsNullOrEmpty(text)) _labels.Add((r, text)); }
        internal static void Defer(Object o, float t) { if (!_pending.Exists(p => ReferenceEquals(p.obj, o))) _pending.Add((o, Time.time + Math.Max(0f, t))); }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) { if (call != null) _calls.Add(call); }
        public void Invoke() { foreach (UnityAction a in _calls.ToArray()) a(); }
    }
}
