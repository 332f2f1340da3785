// Stand-in for the Unity engine (Mesh, renderers, materials, shaders, lights, cameras, LOD groups, terrain) as data: plain, for running the mod outside the game.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt32 = 1 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Point = 2 }
    public enum LightShadows { None }

    public sealed class Mesh : Object
    {
        private Vector3[] _v = Array.Empty<Vector3>(), _n = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private readonly List<int[]> _subs = new() { Array.Empty<int>() };
        private Bounds _b;

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds => _b;
        public Vector3[] vertices { set { _v = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); } }
        public Vector2[] uv { set => _uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
        public int[] triangles { set { _subs.Clear(); _subs.Add((int[])(value ?? Array.Empty<int>()).Clone()); RecalculateBounds(); } }
        public int subMeshCount
        {
            set { while (_subs.Count > Math.Max(1, value)) _subs.RemoveAt(_subs.Count - 1); while (_subs.Count < value) _subs.Add(Array.Empty<int>()); }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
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
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; Transform.Ver++; } }
    }

    public class Renderer : Component
    {
        private Material[] _mats = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { if (_mats.Length == 0) _mats = new Material[1]; else _mats = (Material[])_mats.Clone(); _mats[0] = value; }
        }
        public Material[] sharedMaterials { set => _mats = (Material[])(value ?? Array.Empty<Material>()).Clone(); }

        private Bounds? Local() => GetComponent<MeshFilter>()?.sharedMesh?.bounds;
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
        private readonly Dictionary<string, object> _p = new();
        private readonly HashSet<string> _kw = new();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }

        public Color color { set { _p["_Color"] = value; _p["_BaseColor"] = value; } }

        public void SetColor(string n, Color v) => _p[n] = v;
        public void SetFloat(string n, float v) => _p[n] = v;
        public void EnableKeyword(string k) => _kw.Add(k);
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
    }

    public sealed class LODGroup : Component { }

    public sealed class TreePrototype
    {
        public GameObject prefab { get; }
    }

    public sealed class TerrainData : Object
    {
        public Vector3 size { get; } = new(1000, 600, 1000);
        public TreePrototype[] treePrototypes { get; } = Array.Empty<TreePrototype>();
        public float GetInterpolatedHeight(float x, float y) => 0f;
    }

    public sealed class Terrain : Behaviour
    {
        public static Terrain[] activeTerrains => Object.All<Terrain>(false).FindAll(t => t.enabled).ToArray();
        public TerrainData terrainData { get; }
        public float SampleHeight(Vector3 worldPosition) => terrainData == null ? 0f : terrainData.GetInterpolatedHeight(worldPosition.x, worldPosition.z);
    }
}
