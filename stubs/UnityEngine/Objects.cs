// Stand-in for the Unity engine (Object, GameObject, Component, Behaviour, MonoBehaviour, Instantiate, Find): plain, for running the mod outside the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { DontUnloadUnusedAsset = 32 }
    public enum FindObjectsSortMode { None }
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }

    public class Object
    {
        private static int _ids;
        internal int _id = ++_ids;
        internal bool _dead;
        internal string _name = "";

        public string name
        {
            get => this is Component c && c._go is not null ? c._go._name : _name;
            set { if (this is Component c && c._go is not null) c._go._name = value; else _name = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        internal static bool Dead(Object o) => o is null || o._dead;
        public static bool operator ==(Object x, Object y) { bool a = Dead(x), b = Dead(y); return a || b ? a && b : ReferenceEquals(x, y); }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object x ? this == x : o is null && _dead;
        public override int GetHashCode() => _id;
        public override string ToString() => Dead(this) ? "null" : $"{name} ({GetType().FullName})";

        internal virtual void Kill() => _dead = true;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!Dead(obj)) EngineHost.Defer(obj, t); }
        public static void DestroyImmediate(Object obj) { if (!Dead(obj)) obj.Kill(); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?._go;
            if (Dead(go)) return;
            go.transform.root.gameObject.SetScene(Scene.Ddol);
        }

        // Instantiate: copies a whole hierarchy with its components; references inside the copy point at the copy.
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

        private static Object Clone(Object original, Transform parent)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?._go;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(src, map);
            foreach (var kv in new List<KeyValuePair<object, object>>(map))
                if (kv.Key is Component oc && oc is not Transform) CopyFields(oc, (Component)kv.Value, map);
            copy._name = src._name + "(Clone)";
            Transform t = copy.transform, st = src.transform;
            Vector3 wp = st.position; Quaternion wr = st.rotation;
            copy.SetScene(parent is null ? SceneManager.Active : parent._go._scene);
            t.SetParent(parent, false);
            if (parent is null) t.SetPositionAndRotation(wp, wr);
            return (Object)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src._name) { _active = src._active, layer = src.layer, _tag = src._tag, hideFlags = src.hideFlags };
            map[src] = go;
            Transform s = src.transform;
            if (s is RectTransform) go.ReplaceTransform(new RectTransform());
            Transform d = go.transform;
            d._lp = s._lp; d._lr = s._lr; d._ls = s._ls;
            map[s] = d;
            foreach (Component c in src._comps)
            {
                if (c is Transform || c._dead) continue;
                Component n = (Component)New(c.GetType());
                n._go = go; go._comps.Add(n);
                map[c] = n;
            }
            foreach (Transform k in s._kids)
            {
                GameObject kc = CopyTree(k._go, map);
                kc.transform._parent = d; d._kids.Add(kc.transform);
            }
            foreach (Component c in go._comps) c.OnAttach();
            return go;
        }

        internal static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new();
        private static FieldInfo[] FieldsOf(Type t)
        {
            if (FieldCache.TryGetValue(t, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (Type k = t; k != null && k != typeof(Object) && k != typeof(object); k = k.BaseType)
                list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            list.RemoveAll(f => f.DeclaringType == typeof(Component) && f.Name == nameof(Component._go));
            return FieldCache[t] = list.ToArray();
        }

        /// <summary>
        /// Copies every instance field, private and non-serialized ones included, whereas Unity's
        /// Instantiate copies only serialized fields and leaves the rest at their defaults; state
        /// such as a dictionary or a cached value therefore carries into the copy here but not in
        /// the game.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(from.GetType()))
                f.SetValue(to, Remap(f.GetValue(from), map, 0));
            to.OnCopied();
        }

        private static readonly Dictionary<Type, bool> HasRefs = new();
        private static bool Refs(Type t)
        {
            if (HasRefs.TryGetValue(t, out bool r)) return r;
            HasRefs[t] = false;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsValueType || (f.FieldType != t && !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && Refs(f.FieldType))) r = true;
            return HasRefs[t] = r;
        }

        // A copied field value: engine objects inside the copied hierarchy become their copies, other engine objects stay
        // shared; plain data (arrays, lists, dictionaries, the game's own classes and structs) is copied, keeping aliasing.
        private static object Remap(object v, Dictionary<object, object> map, int depth)
        {
            if (v is null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is MemberInfo) return v;
            if (t.IsValueType && !Refs(t)) return v;
            if (!t.IsValueType && map.TryGetValue(v, out var done)) return done;
            if (depth > 5) return v;
            if (v is Array a)
            {
                var c = (Array)a.Clone();
                map[v] = c;
                Type et = t.GetElementType();
                if (!et.IsValueType || Refs(et)) for (int i = 0; i < c.Length; i++) c.SetValue(Remap(c.GetValue(i), map, depth + 1), i);
                return c;
            }
            if (t.IsGenericType && v is IList l)
            {
                var c = (IList)New(t);
                map[v] = c;
                foreach (object e in l) c.Add(Remap(e, map, depth + 1));
                return c;
            }
            if (t.IsGenericType && v is IDictionary d)
            {
                var c = (IDictionary)New(t);
                map[v] = c;
                foreach (DictionaryEntry e in d) c[Remap(e.Key, map, depth + 1)] = Remap(e.Value, map, depth + 1);
                return c;
            }
            string ns = t.Namespace ?? "";
            if (ns.StartsWith("System") || ns == "Il2CppSystem") return v;
            object copy = MemberwiseCloneOf(v);
            if (!t.IsValueType) map[v] = copy;
            for (Type k = t; k != null && k != typeof(object) && k != typeof(ValueType); k = k.BaseType)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, Remap(f.GetValue(v), map, depth + 1));
            return copy;
        }
        private static readonly MethodInfo Mwc = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object MemberwiseCloneOf(object v) => Mwc.Invoke(v, null);

        // Finding objects: live, active in the hierarchy unless asked for inactive ones too.
        internal static List<T> All<T>(bool inactive)
        {
            var r = new List<T>();
            bool wantGo = typeof(T).IsAssignableFrom(typeof(GameObject));
            foreach (GameObject go in GameObject.LiveList())
            {
                if (!inactive && !go.activeInHierarchy) continue;
                if (wantGo && go is T g) r.Add(g);
                foreach (Component c in go._comps) if (c is T t && !c._dead) r.Add(t);
            }
            return r;
        }
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => new(All<T>(false).ToArray());
        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object => new(All<T>(includeInactive).ToArray());
        public static Il2CppArrayBase<T> FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => new(All<T>(false).ToArray());
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { var l = All<T>(includeInactive); return l.Count > 0 ? l[0] : null; }
    }

    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> _live = new();
        private static int _deadCount;
        internal readonly List<Component> _comps = new();
        internal Transform _tr;
        internal bool _active = true;
        internal string _tag = "Untagged";
        internal Scene _scene;
        public int layer;

        public GameObject(string name, params Type[] components)
        {
            _name = name ?? "";
            _tr = new Transform { _go = this };
            _comps.Add(_tr);
            _scene = SceneManager.Active;
            _live.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        internal static IEnumerable<GameObject> LiveList()
        {
            for (int i = 0; i < _live.Count; i++) if (!_live[i]._dead) yield return _live[i];
        }

        public Transform transform => _tr;
        public Scene scene => _scene;
        /// <summary>
        /// Accepts any string, turning null into "Untagged", and has no getter; Unity throws when
        /// the tag is not defined in the project and lets the tag be read back.
        /// </summary>
        public string tag { set => _tag = value ?? "Untagged"; }
        public bool CompareTag(string t) => _tag == t;
        public bool activeSelf => _active;
        public bool activeInHierarchy { get { for (Transform t = _tr; t != null; t = t._parent) if (!t._go._active) return false; return true; } }
        /// <summary>
        /// Only flips the flag and bumps Transform.Ver; no OnEnable or OnDisable runs on the
        /// object's components, as Unity would call them.
        /// </summary>
        public void SetActive(bool value) { if (_active != value) { _active = value; Transform.Ver++; } }

        internal void SetScene(Scene s)
        {
            _scene = s;
            foreach (Transform k in _tr._kids) k._go.SetScene(s);
        }

        internal void ReplaceTransform(Transform n)
        {
            Transform o = _tr;
            n._go = this; n._lp = o._lp; n._lr = o._lr; n._ls = o._ls; n._parent = o._parent; n._kids.AddRange(o._kids);
            foreach (Transform k in n._kids) k._parent = n;
            if (o._parent != null) o._parent._kids[o._parent._kids.IndexOf(o)] = n;
            _comps[0] = n; _tr = n; o._dead = true;
            Transform.Ver++;
        }

        internal override void Kill()
        {
            if (_dead) return;
            foreach (Transform k in _tr._kids.ToArray()) k._go.Kill();
            foreach (Component c in _comps) { c.OnDetach(); c._dead = true; }
            _tr._parent?._kids.Remove(_tr);
            _tr._parent = null;
            _dead = true;
            Transform.Ver++;
            if (++_deadCount > 256 && _deadCount > _live.Count / 4) { _live.RemoveAll(g => g._dead); _deadCount = 0; }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && _tr is not RectTransform) { ReplaceTransform(new RectTransform()); return _tr; }
                return _tr;
            }
            var c = (Component)New(type);
            c._go = this;
            _comps.Add(c);
            c.OnAttach();
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in _comps) if (c is T t && !c._dead) return t; return default; }

        private void Down<T>(List<T> r, bool inactive, bool first)
        {
            if (!inactive && !activeInHierarchy) return;
            foreach (Component c in _comps) if (c is T t && !c._dead) { r.Add(t); if (first) return; }
            foreach (Transform k in _tr._kids) { k._go.Down(r, inactive, first); if (first && r.Count > 0) return; }
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); Down(r, includeInactive, false); return r.ToArray(); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var r = new List<T>(); Down(r, includeInactive, true); return r.Count > 0 ? r[0] : default; }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _tr; t != null; t = t._parent)
            {
                if (!includeInactive && !t._go.activeInHierarchy) continue;
                foreach (Component c in t._go._comps) if (c is T x && !c._dead) return x;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            string[] path = name.Trim('/').Split('/');
            bool rooted = name.StartsWith("/");
            foreach (GameObject go in LiveList())
            {
                if (go._name != path[^1] || !go.activeInHierarchy) continue;
                Transform t = go._tr;
                bool ok = true;
                for (int i = path.Length - 2; i >= 0 && ok; i--) { t = t._parent; ok = t != null && t._go._name == path[i]; }
                if (ok && (!rooted || t._parent == null)) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }

    }

    public class Component : Object
    {
        internal GameObject _go;
        internal virtual void OnAttach() { }
        internal virtual void OnDetach() { }
        internal virtual void OnCopied() { }
        internal override void Kill()
        {
            if (_dead || this is Transform) return;
            OnDetach();
            _go?._comps.Remove(this);
            _dead = true;
            Transform.Ver++;
        }

        public GameObject gameObject => _go;
        public Transform transform => _go?._tr;
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag in this stub: setting it calls no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !_dead && _go != null && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class AsyncOperation
    {
        /// <summary>
        /// Always true in this stub, since the operations it stands for finish before they are
        /// returned; Unity's asynchronous operations report completion later.
        /// </summary>
        public bool isDone => true;
    }

    public static class Debug
    {
        private static string Text(object m) => m is Object o && Object.Dead(o) ? "null" : m?.ToString() ?? "Null";
        /// <summary>
        /// Writes to standard output with a "Warning: " prefix, whereas Unity sends the message to
        /// its log and console.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + Text(message));
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private static readonly Dictionary<int, string> Names = new() { [1] = "DontDestroyOnLoad" };
        private static int _next = 1;
        internal static readonly Scene Ddol = new() { _h = 1 };
        internal static Scene Make(string name) { var s = new Scene { _h = ++_next }; Names[s._h] = name; return s; }
        internal static void Forget(Scene s) => Names.Remove(s._h);
        private int _h;

        public string name => Names.TryGetValue(_h, out var n) ? n : null;
        public bool IsValid() => Names.ContainsKey(_h);
        public static bool operator ==(Scene a, Scene b) => a._h == b._h;
        public static bool operator !=(Scene a, Scene b) => a._h != b._h;
        public override bool Equals(object o) => o is Scene s && s._h == _h;
        public override int GetHashCode() => _h;
    }

    public static class SceneManager
    {
        internal static Scene Active = Scene.Make("Menu");
        public static Scene GetActiveScene() => Active;
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid()) throw new ArgumentException("MoveGameObjectToScene needs a live root object and a valid scene.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.SetScene(scene);
        }

        internal static void Switch(string name)
        {
            Scene old = Active;
            Active = Scene.Make(name);
            Scene.Forget(old);
        }
    }
}
