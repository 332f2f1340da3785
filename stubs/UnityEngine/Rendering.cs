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
        private Vector3[] _v = Array.Empty<Vector3>();
        // Every sub-mesh's triangles in one list: only the walk mesh reads them.
        private readonly List<int> _t = new();
        private Bounds _b;

        public IndexFormat indexFormat { get; set; }
        internal Vector3[] Verts => _v;
        internal List<int> Tris => _t;
        public Bounds bounds => _b;
        /// <summary>
        /// This is write-only here, unlike Unity, where vertices can be read back.
        /// </summary>
        public Vector3[] vertices { set { _v = value; RecalculateBounds(); } }
        public int subMeshCount { set { } }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// UVs are dropped here, while Unity stores them on the mesh.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { }
        /// <summary>
        /// The triangles are appended to one shared list and the sub-mesh index is ignored, while
        /// Unity replaces that sub-mesh's triangles.
        /// </summary>
        public void SetTriangles(List<int> tris, int submesh) => _t.AddRange(tris);

        public void RecalculateBounds()
        {
            if (_v.Length == 0) { _b = default; return; }
            Vector3 a = _v[0], b = _v[0];
            foreach (Vector3 p in _v) { a = Vector3.Min(a, p); b = Vector3.Max(b, p); }
            _b = new Bounds((a + b) * 0.5f, b - a);
        }

        public void RecalculateNormals() { }

        // The built-in meshes that GameObject.CreatePrimitive shares, made once: only their bounds are
        // read (the cube and sphere 1 across, the cylinder 1 across and 2 tall).
        private static readonly Dictionary<PrimitiveType, Mesh> Prims = new();
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (Prims.TryGetValue(type, out var m)) return m;
            var size = type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            return Prims[type] = new Mesh { name = type.ToString() + " Instance", _b = new Bounds(Vector3.zero, size) };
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

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }

        /// <summary>
        /// The colour and the SetColor and SetFloat values are dropped here, while Unity stores
        /// them on the material.
        /// </summary>
        public Color color { set { } }

        public void SetColor(string n, Color v) { }
        public void SetFloat(string n, float v) { }
        public void EnableKeyword(string k) { }
    }

    public sealed class Light : Behaviour
    {
        /// <summary>
        /// Every light setting is dropped here, where Unity keeps it.
        /// </summary>
        public LightType type { set { } }
        public Color color { set { } }
        public float intensity { set { } }
        public float range { set { } }
        public float spotAngle { set { } }
        public LightShadows shadows { set { } }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                Camera first = null;
                // When no enabled camera is tagged MainCamera, this falls back to the first
                // enabled camera, where Unity returns null.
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
        /// <summary>
        /// This is always 0, so every terrain is flat here, unlike Unity, which samples the
        /// heightmap.
        /// </summary>
        public float GetInterpolatedHeight(float x, float y) => 0f;
    }

    public sealed class Terrain : Behaviour
    {
        public static Terrain[] activeTerrains => Object.All<Terrain>(false).FindAll(t => t.enabled).ToArray();
        public TerrainData terrainData { get; }
        public float SampleHeight(Vector3 worldPosition) => terrainData == null ? 0f : terrainData.GetInterpolatedHeight(worldPosition.x, worldPosition.z);
    }
}
