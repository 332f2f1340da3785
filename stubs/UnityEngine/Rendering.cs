// Stand-in for the Unity engine (Mesh, renderers, materials, shaders, lights, cameras, LOD groups, terrain) as data: plain, for running the mod outside the game.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Mesh : Object
    {
        private Vector3[] _v = Array.Empty<Vector3>(), _n = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private readonly List<int[]> _subs = new() { Array.Empty<int>() };
        private Bounds _b;

        public Mesh() { }
        internal override Object CloneAsset()
        {
            var m = new Mesh { name = name, _v = _v, _n = _n, _uv = _uv, _b = _b, indexFormat = indexFormat };
            m._subs.Clear(); m._subs.AddRange(_subs);
            return m;
        }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => _v.Length;
        public Bounds bounds { get => _b; set => _b = value; }
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set { _v = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])_n.Clone(); set => _n = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public int[] triangles
        {
            get { var r = new List<int>(); foreach (int[] s in _subs) r.AddRange(s); return r.ToArray(); }
            set { _subs.Clear(); _subs.Add((int[])(value ?? Array.Empty<int>()).Clone()); RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count > Math.Max(1, value)) _subs.RemoveAt(_subs.Count - 1); while (_subs.Count < value) _subs.Add(Array.Empty<int>()); }
        }

        public void Clear() { _v = Array.Empty<Vector3>(); _n = Array.Empty<Vector3>(); _uv = Array.Empty<Vector2>(); _subs.Clear(); _subs.Add(Array.Empty<int>()); _b = default; }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => _n = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(tris.ToArray(), submesh, calculateBounds, baseVertex);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            if (submesh >= _subs.Count) subMeshCount = submesh + 1;
            int[] t = (int[])tris.Clone();
            if (baseVertex != 0) for (int i = 0; i < t.Length; i++) t[i] += baseVertex;
            _subs[submesh] = t;
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])_subs[submesh].Clone();

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { _b = default; return; }
            Vector3 a = _v[0], b = _v[0];
            foreach (Vector3 p in _v) { a = Vector3.Min(a, p); b = Vector3.Max(b, p); }
            _b = new Bounds((a + b) * 0.5f, b - a);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            foreach (int[] s in _subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    Vector3 f = Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _n = n;
        }

        // The built-in meshes that GameObject.CreatePrimitive shares, built once.
        private static readonly Dictionary<PrimitiveType, Mesh> Prims = new();
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (Prims.TryGetValue(type, out var m)) return m;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Quad(Vector3 c, Vector3 n, float su, float sv)
            {
                Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, w = Vector3.Cross(n, u);
                int s = v.Count;
                v.Add(c - u * su - w * sv); v.Add(c + u * su - w * sv); v.Add(c + u * su + w * sv); v.Add(c - u * su + w * sv);
                uv.Add(new(0, 0)); uv.Add(new(1, 0)); uv.Add(new(1, 1)); uv.Add(new(0, 1));
                t.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            void Tri(int a, int b, int c) { if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), v[a] + v[b] + v[c]) < 0) (b, c) = (c, b); t.Add(a); t.Add(b); t.Add(c); }
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back }) Quad(n * 0.5f, n, 0.5f, 0.5f);
                    break;
                case PrimitiveType.Plane: Quad(Vector3.zero, Vector3.up, 5f, 5f); break;
                case PrimitiveType.Quad: Quad(Vector3.zero, Vector3.back, 0.5f, 0.5f); break;
                default:
                    // A lathe of rings (height, radius) round the Y axis, eight sides.
                    var prof = type == PrimitiveType.Sphere ? new[] { (0.5f, 0f), (0.35f, 0.35f), (0f, 0.5f), (-0.35f, 0.35f), (-0.5f, 0f) }
                        : new[] { (1f, 0f), (1f, 0.5f), (-1f, 0.5f), (-1f, 0f) };
                    for (int i = 0; i < prof.Length; i++)
                        for (int j = 0; j <= 8; j++)
                        {
                            float ph = j * Mathf.PI / 4f;
                            v.Add(new Vector3(Mathf.Cos(ph) * prof[i].Item2, prof[i].Item1, Mathf.Sin(ph) * prof[i].Item2));
                            uv.Add(new(j / 8f, i / (prof.Length - 1f)));
                        }
                    for (int i = 0; i + 1 < prof.Length; i++)
                        for (int j = 0; j < 8; j++) { int p0 = i * 9 + j, p1 = p0 + 9; Tri(p0, p0 + 1, p1); Tri(p0 + 1, p1 + 1, p1); }
                    break;
            }
            m = new Mesh { name = type.ToString() + " Instance" };
            m.vertices = v.ToArray(); m.uv = uv.ToArray(); m.triangles = t.ToArray();
            m.RecalculateNormals();
            return Prims[type] = m;
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh _mesh;
        private bool _own;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; _own = false; Transform.Ver++; } }
        public Mesh mesh
        {
            get
            {
                if (_mesh == null) { _mesh = new Mesh(); _own = true; }
                else if (!_own) { _mesh = (Mesh)_mesh.CloneAsset(); _mesh.name += " Instance"; _own = true; }
                return _mesh;
            }
            set => sharedMesh = value;
        }
        internal override void OnCopied() => _own = false;
    }

    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _mats = Array.Empty<Material>();
        private bool _inst;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { if (_mats.Length == 0) _mats = new Material[1]; else _mats = (Material[])_mats.Clone(); _mats[0] = value; _inst = false; }
        }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set { _mats = (Material[])(value ?? Array.Empty<Material>()).Clone(); _inst = false; } }
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Instance(); return sharedMaterials; } set => sharedMaterials = value; }
        private void Instance()
        {
            if (_inst) return;
            for (int i = 0; i < _mats.Length; i++)
                if (_mats[i] != null) _mats[i] = new Material(_mats[i]) { name = _mats[i].name + " (Instance)" };
            _inst = true;
        }
        internal override void OnCopied() => _inst = false;

        internal virtual Bounds? Local() => GetComponent<MeshFilter>()?.sharedMesh?.bounds;
        public Bounds bounds => Local() is Bounds b ? WorldBox(transform, b.center, b.size) : new Bounds(transform.position, Vector3.zero);

        // The world axis-aligned box around a local box seen through a transform.
        internal static Bounds WorldBox(Transform t, Vector3 c, Vector3 size)
        {
            Aff w = t.World();
            Vector3 e = size * 0.5f, wc = w.Point(c);
            Vector3 a = Abs(w.c0 * e.x), b = Abs(w.c1 * e.y), d = Abs(w.c2 * e.z);
            return new Bounds(wc, (a + b + d) * 2f);
        }
        private static Vector3 Abs(Vector3 v) => new(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class MeshRenderer : Renderer { }
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new();
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        internal static Material Default => _def ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
        private static Material _def;
        private static readonly HashSet<string> Common = new() { "_Color", "_BaseColor", "_MainTex", "_BaseMap", "_EmissionColor", "_EmissionMap", "_Metallic", "_Smoothness", "_Glossiness", "_Cutoff", "_BumpMap", "_Surface", "_Cull" };
        private readonly Dictionary<string, object> _p = new();
        private readonly HashSet<string> _kw = new();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var kv in source._p) _p[kv.Key] = kv.Value;
            _kw.UnionWith(source._kw);
            enableInstancing = source.enableInstancing;
        }
        internal override Object CloneAsset() => new Material(this);

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }

        public Color color
        {
            get => GetColor(_p.ContainsKey("_BaseColor") || !_p.ContainsKey("_Color") ? "_BaseColor" : "_Color");
            set { _p["_Color"] = value; _p["_BaseColor"] = value; }
        }
        public Texture mainTexture
        {
            get => GetTexture(_p.ContainsKey("_BaseMap") ? "_BaseMap" : "_MainTex");
            set { _p["_MainTex"] = value; _p["_BaseMap"] = value; }
        }

        public bool HasProperty(string n) => _p.ContainsKey(n) || Common.Contains(n);
        private T Get<T>(string n, T def) => _p.TryGetValue(n, out var v) && v is T t ? t : def;
        public void SetColor(string n, Color v) { _p[n] = v; if (n == "_Color" || n == "_BaseColor") color = v; }
        public Color GetColor(string n) => Get(n, n is "_Color" or "_BaseColor" ? Color.white : Color.black);
        public void SetFloat(string n, float v) => _p[n] = v;
        public float GetFloat(string n) => Get(n, 0f);
        public void SetInt(string n, int v) => _p[n] = (float)v;
        public int GetInt(string n) => (int)Get(n, 0f);
        public void SetTexture(string n, Texture t) { _p[n] = t; if (n == "_MainTex" || n == "_BaseMap") mainTexture = t; }
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void EnableKeyword(string k) => _kw.Add(k);
        public void DisableKeyword(string k) => _kw.Remove(k);
        public bool IsKeywordEnabled(string k) => _kw.Contains(k);
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in Object.All<Camera>(false)) { if (!c.enabled) continue; if (c._go.CompareTag("MainCamera")) return c; first ??= c; }
                return first;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float depth { get; set; }

    }

    public sealed class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
    }

    public sealed class TreePrototype
    {
        public GameObject prefab { get; set; }
    }

    public sealed class TerrainData : Object
    {
        public Vector3 size { get; set; } = new(1000, 600, 1000);
        public TreePrototype[] treePrototypes { get; set; } = Array.Empty<TreePrototype>();
        public float GetInterpolatedHeight(float x, float y) => 0f;
    }

    public sealed class Terrain : Behaviour
    {
        public static Terrain[] activeTerrains => Object.All<Terrain>(false).FindAll(t => t.enabled).ToArray();
        public static Terrain activeTerrain { get { var a = activeTerrains; return a.Length > 0 ? a[0] : null; } }
        public TerrainData terrainData { get; set; }
        public float SampleHeight(Vector3 worldPosition) => terrainData == null ? 0f : terrainData.GetInterpolatedHeight(worldPosition.x, worldPosition.z);
    }
}
