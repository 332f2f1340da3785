/*
 * Repaints part of the phone map so the island area and its drive road appear on it. Request arms
 * the work, and Update, called repeatedly, tries Paint at most every two seconds until it
 * succeeds, throws, or runs out of tries. Paint copies the map texture into a readable one and
 * finds the pixel box covering the island and road. It colours each pixel in that box through
 * Classify and swaps a new sprite into MapApp. Reset drops the request and the kept texture and
 * sprite.
 */
using System;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone.Map;

namespace BaysideMod;

internal static class MapPaint
{
    // Where Bayside sits on the phone's island map.
    private const float Xu = 0.00244450900f, Zv = 0.00244454000f;
    private static readonly Vector2 O = new(0.474357f, 0.509020f);

    /// <summary>
    /// Every colour here is opaque; Classify returns default (alpha 0) for points that should keep
    /// the original map pixel.
    /// </summary>
    private static readonly Color32 Grass = new(76, 101, 63, 255), Sand = new(128, 118, 92, 255);
    private static readonly Color32 Road = new(73, 73, 73, 255), Pave = new(127, 133, 136, 255);
    private static readonly Color32 Bridge = new(86, 65, 53, 255), Bldg = new(60, 60, 60, 255), Path = new(106, 97, 82, 255);

    private static bool _want, _done;
    private static float _nextTry;
    private static int _tries;
    /// <summary>
    /// The painted texture and sprite are held here so they stay referenced until Reset.
    /// </summary>
    private static Texture2D _tex;
    private static Sprite _sprite;

    public static void Request() { _want = true; _done = false; _tries = 0; _nextTry = 0f; }
    public static void Reset() { _want = false; _done = false; _tex = null; _sprite = null; }

    public static void Update()
    {
        // Does nothing once finished, when no request is pending, or before the two-second retry
        // time.
        if (_done || !_want || Time.unscaledTime < _nextTry) return;
        _nextTry = Time.unscaledTime + 2f;
        // Paint still runs on the pass that sets _done, so at most 21 attempts are made before
        // giving up.
        if (++_tries > 20) _done = true;
        try { if (Paint()) _done = true; }
        catch (Exception e) { _done = true; BaysideCore.Log.Warning("Bayside: map drawing failed (" + e.Message + ")."); }
    }

    private static bool Paint()
    {
        MapApp app = PlayerSingleton<MapApp>.Instance;
        // Returning false means the map is not ready yet, and Update retries later.
        if (app == null) return false;
        Sprite orig = app.MainMapSprite;
        if (orig == null || orig.texture == null) return false;

        Texture2D src = orig.texture;
        int w = src.width, h = src.height;
        Rect r = orig.textureRect;

        // The original is compressed with no CPU-readable copy; blit it, then readback.
        RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(src, rt);
        // The previous active render target is restored before the temporary one is released, so
        // ReadPixels reads from rt only.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D work = new Texture2D(w, h, TextureFormat.RGBA32, false);
        work.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        work.filterMode = src.filterMode;
        work.wrapMode = TextureWrapMode.Clamp;

        // Everything we can touch: the island, plus the road along the drive.
        float minX = Island.Centre.x - 56f, maxX = Island.Centre.x + 56f;
        float minZ = Island.Centre.z - 67.2f, maxZ = Island.Centre.z + 67.2f;
        foreach (Vector3 p in Island.Drive)
        { minX = Mathf.Min(minX, p.x - 8f); maxX = Mathf.Max(maxX, p.x + 8f);
          minZ = Mathf.Min(minZ, p.z - 8f); maxZ = Mathf.Max(maxZ, p.z + 8f); }

        // Floor on the low edge and ceil on the high edge keep partly covered pixels inside the
        // box; the clamps keep it on the texture.
        int x0 = Mathf.Clamp(Mathf.FloorToInt((O.x + Xu * minX) * w), 0, w - 1);
        int x1 = Mathf.Clamp(Mathf.CeilToInt((O.x + Xu * maxX) * w), 0, w - 1);
        int y0 = Mathf.Clamp(Mathf.FloorToInt((O.y + Zv * minZ) * h), 0, h - 1);
        int y1 = Mathf.Clamp(Mathf.CeilToInt((O.y + Zv * maxZ) * h), 0, h - 1);
        int rw = x1 - x0 + 1, rh = y1 - y0 + 1;
        if (rw <= 0 || rh <= 0) return true;

        // The block is row-major from its lower-left corner, so pixel (x, z) sits at (z - y0)·rw +
        // (x - x0).
        Il2CppStructArray<Color> px = work.GetPixels(x0, y0, rw, rh);
        float pav = 5.5f;   // a little town walkway
        for (int z = y0; z <= y1; z++)
        {
            // Each pixel centre is mapped back to world z by inverting the UV formula; x is done
            // the same way below.
            float fz = ((z + 0.5f) / h - O.y) / Zv;
            for (int x = x0; x <= x1; x++)
            {
                Color32 c = Classify(new Vector3(((x + 0.5f) / w - O.x) / Xu, 0f, fz), pav);
                if (c.a != 0) px[(z - y0) * rw + (x - x0)] = c;
            }
        }
        work.SetPixels(x0, y0, rw, rh, px);
        // Passing false, false skips mipmaps and keeps the texture CPU-readable.
        work.Apply(false, false);

        // Sprite.Create takes the pivot as a fraction of the rect, so the original pixel pivot is
        // divided by the rect size.
        Sprite ns = Sprite.Create(work, r, new Vector2(orig.pivot.x / r.width, orig.pivot.y / r.height),
            orig.pixelsPerUnit);
        ns.name = orig.name + " (Bayside)";
        app.MainMapSprite = ns;
        // Setting the background image is optional; any failure there is ignored.
        try { if (app.BackgroundImage != null) app.BackgroundImage.sprite = ns; } catch { }
        _tex = work; _sprite = ns;
        BaysideCore.Log.Msg($"Bayside: drawn on the phone map ({w}x{h}).");
        return true;
    }

    // The map colour of a world point (x, z); pav is the walkway width.
    internal static Color32 Classify(Vector3 w, float pav)
    {
        System.Collections.Generic.List<Vector3> d = Island.Drive;

        // The road first: the causeway, then the walkway.
        float db = float.MaxValue; int ib = -1;
        // Finds the nearest drive segment; ib is the index of that segment's end point.
        for (int i = 1; i < d.Count; i++)
        { float dd = Island.DistToSegment(w, d[i - 1], d[i]); if (dd < db) { db = dd; ib = i; } }
        if (ib > 0)
        {
            // Segments whose end index is above BridgeFrom and at most BridgeTo count as bridge.
            bool bridge = ib > Island.BridgeFrom && ib <= Island.BridgeTo;
            // Worked case with pav 5.5: at 4.5 units from the drive, a bridge segment gives Bridge
            // and a land segment gives Pave.
            if (db < 3.9f) return bridge ? Bridge : Road;           // the wide road
            if (bridge && db < 5.7f) return Bridge;                 // the causeway deck and guard rails
            if (!bridge && db < pav) return Pave;                   // the town walkway
        }

        // The shore radius depends on the angle around the centre, so the island outline need not
        // be a circle.
        Vector3 rel = w - Island.Centre; rel.y = 0;
        float s = Island.Shore(Mathf.Atan2(rel.z, rel.x));
        float h = rel.magnitude;
        if (h > s) return default;                                  // open water

        // The buildings.
        foreach (Town.Footprint f in Town.Footprints)
        {
            // Rotating by -Yaw puts the point in the footprint's own axes, where the test is a
            // plain half-width and half-depth box check.
            Vector3 l = Quaternion.Euler(0, -f.Yaw, 0) * (w - new Vector3(f.C.x, 0, f.C.z));
            if (Mathf.Abs(l.x) <= f.W * .5f && Mathf.Abs(l.z) <= f.D * .5f) return Bldg;
        }

        float rd = Town.RoadDist(w);
        if (rd < 3.8f) return Road;
        if (rd < pav) return Pave;
        // A ring 4.7 to 6.5 units from the centre is drawn as a path.
        if (Mathf.Abs(h - 5.6f) < 0.9f) return Path;
        // Points inside the Plateau fraction of the shore radius are grass; the rest, out to the
        // shore, are sand.
        return h < Island.Plateau * s ? Grass : Sand;
    }
}
