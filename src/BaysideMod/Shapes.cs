using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BaysideMod;

/// <summary>Mod-tinted materials and primitive parts via the PrivonorCommon Fortify facade, plus raw meshes:
///   smooth-normal ribbons and gable roofs.</summary>
internal static class Shapes
{
    /// <summary>
    /// Mat takes metal before smooth, the reverse of this signature.
    /// </summary>
    public static Material M(string key, Color c, float smooth = 0.25f, float metal = 0f) =>
        S2_BS.PrivonorCommon.FortifyApi.Mat("bs_" + key, c, metal, smooth);

    public static GameObject Obj(Transform parent, string name)
    {
        GameObject go = new(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    public static GameObject MeshObj(Transform parent, string name, Mesh mesh, Material[] mats, bool collider = true)
    {
        GameObject go = Obj(parent, name);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        if (collider) go.AddComponent<MeshCollider>().sharedMesh = mesh;
        return go;
    }

    // ---- raw-mesh primitives (plain UnityEngine) ----
    public static Mesh Make(List<Vector3> v, List<Vector2> uv, params List<int>[] subs)
    {
        Mesh m = new Mesh();
        // 16-bit indices address at most 65535 vertices.
        if (v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
        m.SetVertices(ToIl(v));
        // Without matching UVs the mesh gets no UV channel.
        if (uv != null && uv.Count == v.Count) m.SetUVs(0, ToIl2(uv));
        m.subMeshCount = subs.Length;
        // Each index list becomes one submesh; the materials passed to MeshObj line up by index.
        for (int i = 0; i < subs.Length; i++) m.SetTriangles(ToIlInt(subs[i]), i);
        m.RecalculateNormals(); m.RecalculateBounds();
        return m;
    }

    static Il2CppSystem.Collections.Generic.List<Vector3> ToIl(List<Vector3> l)
    {
        var o = new Il2CppSystem.Collections.Generic.List<Vector3>(l.Count);
        foreach (var x in l) o.Add(x);
        return o;
    }

    static Il2CppSystem.Collections.Generic.List<Vector2> ToIl2(List<Vector2> l)
    {
        var o = new Il2CppSystem.Collections.Generic.List<Vector2>(l.Count);
        foreach (var x in l) o.Add(x);
        return o;
    }

    static Il2CppSystem.Collections.Generic.List<int> ToIlInt(List<int> l)
    {
        var o = new Il2CppSystem.Collections.Generic.List<int>(l.Count);
        foreach (var x in l) o.Add(x);
        return o;
    }

    public static GameObject Box(Transform parent, Vector3 pos, Vector3 size, Material m,
        float yaw = 0f, bool solid = false, string name = "box") =>
        S2_BS.PrivonorCommon.FortifyApi.Part(parent, PrimitiveType.Cube, pos, size, m,
            new Vector3(0f, yaw, 0f), solid, name);

    /// <summary>
    /// The cylinder primitive is 1 unit wide and 2 tall: radius 0.3, height 4 gives scale (0.6, 2,
    /// 0.6).
    /// </summary>
    public static GameObject Cyl(Transform parent, Vector3 pos, float radius, float height, Material m,
        bool solid = false, string name = "cyl") =>
        S2_BS.PrivonorCommon.FortifyApi.Part(parent, PrimitiveType.Cylinder, pos, new Vector3(radius * 2f, height * 0.5f, radius * 2f), m,
            null, solid, name);

    public static GameObject Ball(Transform parent, Vector3 pos, Vector3 size, Material m, string name = "ball") =>
        S2_BS.PrivonorCommon.FortifyApi.Part(parent, PrimitiveType.Sphere, pos, size, m, null, false, name);

    // ---- generic gentle-normal ribbon strip: deck/pier slabs, island rings. Two verts per path point (the
    //      ribbon's width axis); `thick>0` adds a bottom (and both edge skirts) so a slab doesn't read flat ----
    public static Mesh Strip(IList<Vector3> pts, float width, float thick, bool closed, float uvScale = 0.25f)
    {
        // Fewer than two points on an open path give no segments and an empty mesh.
        int n = pts.Count, segs = closed ? n : n - 1;
        var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
        var tl = new Vector3[n]; var tr = new Vector3[n]; var runs = new float[n + 1];
        float run = 0f;
        for (int i = 0; i < n; i++)
        {
            Vector3 prev = pts[closed ? (i - 1 + n) % n : Mathf.Max(0, i - 1)];
            Vector3 next = pts[closed ? (i + 1) % n : Mathf.Min(n - 1, i + 1)];
            // Central difference flattened to XZ keeps the width horizontal on sloped paths; open
            // ends use a one-sided difference.
            Vector3 t = next - prev; t.y = 0f;
            // Duplicate or vertically stacked neighbours give no direction, so fall back to
            // forward.
            if (t.sqrMagnitude < 1e-6f) t = Vector3.forward;
            t.Normalize();
            // Tangent turned 90° in XZ: t=(0,0,1) gives side=(1,0,0)*width/2, so tl is the left
            // edge.
            Vector3 side = new Vector3(t.z, 0f, -t.x) * (width * 0.5f);   // horizontal across the path
            if (i > 0) run += Vector3.Distance(pts[i - 1], pts[i]);
            tl[i] = pts[i] - side; tr[i] = pts[i] + side; runs[i] = run;
        }
        // A closed path ends on its first point again, one segment on, so the texture runs on over
        // the closing segment instead of back to zero.
        if (closed && n > 0) runs[n] = run + Vector3.Distance(pts[n - 1], pts[0]);
        int ends = closed && n > 0 ? n + 1 : n;
        Vector3 down = Vector3.down * thick;

        // add a vertex-per-path-point list for one ribbon component as its own mesh region, then triangulate it
        void Band(System.Func<int, Vector3> a, System.Func<int, Vector3> b, bool flip)
        {
            int baseIdx = v.Count;
            for (int i = 0; i < ends; i++)
            {
                v.Add(a(i % n)); v.Add(b(i % n));
                uv.Add(new Vector2(0f, runs[i] * uvScale));
                uv.Add(new Vector2(width * uvScale, runs[i] * uvScale));
            }
            for (int s = 0; s < segs; s++)
            {
                // A closed path's last segment joins the repeat of point 0 at the end.
                int d0 = baseIdx + s * 2; int d1 = d0 + 2;
                if (!flip)
                {
                    // With this winding the top faces +Y; skirts list lower then upper (left) or
                    // upper then lower (right) so both face outward.
                    tri.Add(d0); tri.Add(d1); tri.Add(d0 + 1);
                    tri.Add(d0 + 1); tri.Add(d1); tri.Add(d1 + 1);
                }
                else
                {
                    tri.Add(d0); tri.Add(d0 + 1); tri.Add(d1);
                    tri.Add(d0 + 1); tri.Add(d1 + 1); tri.Add(d1);
                }
            }
        }

        Band(i => tl[i], i => tr[i], false);                                   // top
        if (thick > 0.001f)
        {
            // Each band adds its own vertices, so RecalculateNormals never blends top and skirt
            // and the slab edges stay hard.
            Band(i => tl[i] + down, i => tl[i], false);                         // left skirt
            Band(i => tr[i], i => tr[i] + down, false);                          // right skirt
            Band(i => tl[i] + down, i => tr[i] + down, true);                     // bottom (flipped)
        }
        return Make(v, uv, tri);
    }

    // ---- a low-pitch open-gable roof, built as raw mesh:
    //   ridge along Z at height rise, eaves at (±(w/2+over), 0, ±(d/2+over)); local X = width, Z = depth ----
    public static Mesh GableRoof(float w, float d, float rise, float over)
    {
        float hx = w * 0.5f + over, hz = d * 0.5f + over;
        var v = new List<Vector3>();

        void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, List<int> t)
        {
            int s = v.Count; v.Add(p0); v.Add(p1); v.Add(p2); v.Add(p3);
            t.Add(s); t.Add(s + 1); t.Add(s + 2); t.Add(s); t.Add(s + 2); t.Add(s + 3);
        }

        var roof = new List<int>(); var gable = new List<int>();
        Vector3 ridgeN = new(0f, rise, -hz), ridgeS = new(0f, rise, hz);
        Vector3 nw0 = new(-hx, 0f, -hz), sw0 = new(-hx, 0f, hz), ne0 = new(hx, 0f, -hz), se0 = new(hx, 0f, hz);
        Quad(nw0, ridgeN, ridgeS, sw0, roof);            // left slope (-X)
        // Each slope appears twice with opposite winding so the open roof renders from above and
        // below under back-face culling.
        Quad(se0, ridgeS, ridgeN, ne0, roof);            // right slope (+X), winding flipped to face outward
        Quad(sw0, ridgeS, ridgeN, nw0, roof);            // left slope, reverse side
        Quad(ne0, ridgeN, ridgeS, se0, roof);            // right slope, reverse side

        int g = v.Count;                                  // gable ends (low-pitch pediments)
        // Pediments sit at the wall line (±d/2) and their apex follows the slope's inner face:
        // rise*(w/2)/hx, e.g. w=4, over=0.5, rise=1 gives 0.8, not 1. hx must not be zero.
        v.Add(new Vector3(-w * 0.5f, 0f, -d * 0.5f)); v.Add(new Vector3(0f, rise * (w * 0.5f) / hx, -d * 0.5f)); v.Add(new Vector3(w * 0.5f, 0f, -d * 0.5f));
        // Gable triangles go to the second submesh, facing outward at each end only.
        gable.Add(g); gable.Add(g + 1); gable.Add(g + 2);
        g = v.Count;
        v.Add(new Vector3(w * 0.5f, 0f, d * 0.5f)); v.Add(new Vector3(0f, rise * (w * 0.5f) / hx, d * 0.5f)); v.Add(new Vector3(-w * 0.5f, 0f, d * 0.5f));
        gable.Add(g);
        gable.Add(g + 1);
        gable.Add(g + 2);

        return Make(v, null, roof, gable);
    }
}
