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
        public static float timeSinceLevelLoad { get; internal set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt * timeScale;
            unscaledDeltaTime = dt;
            time += deltaTime;
            timeSinceLevelLoad += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }
    }

    // The host's side of the engine: it runs the frames, presses keys, moves the mouse and switches scenes.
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
            Event.NewFrame();
        }

        public static void EndFrame()
        {
            var due = _pending.FindAll(p => p.at <= Time.time);
            _pending.RemoveAll(p => p.at <= Time.time);
            foreach (var p in due) Object.DestroyImmediate(p.obj);
            Input.Pressed.Clear();
        }

        public static void Press(params KeyCode[] keys) => Input.Pressed.UnionWith(keys);

        public static void SetMouse(Vector2 screenPos, bool leftDown)
        {
            Input.Mouse = new Vector3(screenPos.x, screenPos.y, 0f);
            if (leftDown) Input.Pressed.Add(KeyCode.Mouse0);
        }

        // Every object not kept across loads goes at once; the new scene becomes the active one.
        public static void LoadScene(string name)
        {
            var roots = new List<GameObject>();
            foreach (GameObject g in GameObject.LiveList()) if (g._tr._parent == null && g._scene != Scene.Ddol) roots.Add(g);
            foreach (GameObject g in roots) g.Kill();
            _pending.RemoveAll(p => Object.Dead(p.obj));
            Time.timeSinceLevelLoad = 0f;
            SceneManager.Switch(name);
        }

        internal static void Draw(Rect r, string text) { if (!string.IsNullOrEmpty(text)) _labels.Add((r, text)); }
        internal static void Defer(Object o, float t) { if (!_pending.Exists(p => ReferenceEquals(p.obj, o))) _pending.Add((o, Time.time + Math.Max(0f, t))); }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> Calls = new();
        public void RemoveAllListeners() => Calls.Clear();
        internal void Add(Delegate d) { if (d != null) Calls.Add(d); }
        internal void Remove(Delegate d) { int i = Calls.FindLastIndex(x => x.Equals(d)); if (i >= 0) Calls.RemoveAt(i); }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (Delegate d in Calls.ToArray()) ((UnityAction)d)(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (Delegate d in Calls.ToArray()) ((UnityAction<T0>)d)(arg0); }
    }
}
