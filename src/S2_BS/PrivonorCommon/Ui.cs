/*
 * Immediate-mode GUI helpers built on one pointer snapshot per frame. Capture copies the position
 * and a latched left click from FrameShare. Hover and Click test rectangles against that snapshot,
 * and Click uses up the click when it hits. Fill draws solid rectangles with cached 2x2 textures,
 * Frame draws borders from four fills, Text reuses label styles, and Button combines all of these.
 * Capture has to run before the others in an OnGUI pass, because they read the values it stores.
 */
namespace S2_BS.PrivonorCommon
{
    using UnityEngine;

    /// <summary>
    /// Immediate-mode drawing helpers. The pointer is read through Schedule2's shared mouse snapshot.
    /// </summary>
    internal static class Ui
    {
        private static Vector2 _mouse;
        private static bool _click;
        private static int _clickFrame;
        private static readonly System.Collections.Generic.Dictionary<int, GUIStyle>
            Styles = new System.Collections.Generic.Dictionary<int, GUIStyle>();

        /// <summary>Read the pointer once for the frame. Call once from OnGUI.</summary>
        public static void Capture()
        {
            Schedule2.FrameShare.Mouse(out _mouse, out bool clickNow);
            // A click nobody used stays latched for one more frame and is then dropped: a press at
            // frame 100 still counts at 101 and is cleared at 102.
            if (clickNow) { _click = true; _clickFrame = Time.frameCount; }
            else if (_click && Time.frameCount - _clickFrame > 1) { _click = false; }
        }

        public static bool Hover(Rect r) => r.Contains(_mouse);
        /// <summary>
        /// A hit clears the latch, so one press returns true for only the first matching rectangle
        /// tested after Capture.
        /// </summary>
        public static bool Click(Rect r) { if (_click && r.Contains(_mouse)) { _click = false; return true; } return false; }

        // Solid fills are cached by colour, so a settled screen allocates nothing.
        private static readonly System.Collections.Generic.Dictionary<int, GUIStyle>
            Solid = new System.Collections.Generic.Dictionary<int, GUIStyle>();
        private static GUIStyle SolidStyle(Color c)
        {
            // Each channel is clamped and rounded to one byte, so the four channels never overlap
            // in the key. For example, 0.5 gives 0.5*255+0.5 = 128.
            int key = ((int)(System.Math.Clamp(c.r, 0f, 1f) * 255 + .5f) << 24)
                    | ((int)(System.Math.Clamp(c.g, 0f, 1f) * 255 + .5f) << 16)
                    | ((int)(System.Math.Clamp(c.b, 0f, 1f) * 255 + .5f) << 8)
                    | (int)(System.Math.Clamp(c.a, 0f, 1f) * 255 + .5f);
            // A cached style whose texture has been destroyed is rebuilt rather than returned.
            if (Solid.TryGetValue(key, out GUIStyle cached) && cached != null && cached.normal.background != null)
                return cached;
            // Above 600 colours, every cached texture is destroyed and the cache starts over,
            // which keeps memory bounded.
            if (Solid.Count > 600)
            {
                foreach (GUIStyle s in Solid.Values)
                    if (s != null && s.normal.background != null) UnityEngine.Object.Destroy(s.normal.background);
                Solid.Clear();
            }
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // The pixel is rebuilt from the key, so the colour drawn is the byte-rounded one.
            byte r = (byte)((key >> 24) & 0xFF), g = (byte)((key >> 16) & 0xFF),
                 b = (byte)((key >> 8) & 0xFF), a = (byte)(key & 0xFF);
            var px = new Color32(r, g, b, a);
            t.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(new[] { px, px, px, px }));
            t.Apply();
            // This keeps Unity's unused-asset unloading from freeing a texture the cache still
            // holds.
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var st = new GUIStyle();
            st.normal.background = t;
            // With border, padding and margin at zero, the label fills exactly the given
            // rectangle.
            st.border = new RectOffset(0, 0, 0, 0);
            st.padding = new RectOffset(0, 0, 0, 0);
            st.margin = new RectOffset(0, 0, 0, 0);
            Solid[key] = st;
            return st;
        }

        /// <summary>
        /// A colour with alpha at or below 0.003 draws nothing and creates no style.
        /// </summary>
        public static void Fill(Rect r, Color c) { if (c.a > 0.003f) GUI.Label(r, "", SolidStyle(c)); }
        /// <summary>
        /// The four strips lie inside r, each t thick, and they overlap at the corners.
        /// </summary>
        public static void Frame(Rect r, Color c, float t = 2f)
        { Fill(new Rect(r.x, r.y, r.width, t), c); Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
          Fill(new Rect(r.x, r.y, t, r.height), c); Fill(new Rect(r.xMax - t, r.y, t, r.height), c); }

        public static void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool bold = true, bool wrap = true)
        {
            // TextAnchor values run from 0 to 8, so anchor*4+3 stays below 64 and sizes never
            // collide. For example, size 17, MiddleCenter (4), bold and wrap give 1088+16+2+1 =
            // 1107.
            int key = size * 64 + (int)a * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
            if (!Styles.TryGetValue(key, out GUIStyle st) || st == null)
            {
                st = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = a,
                    fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap };
                Styles[key] = st;
            }
            // One style is shared across colours, so the colour is set again on each call.
            st.normal.textColor = c;
            GUI.Label(r, s ?? "", st);
        }

        public static bool Button(Rect r, string label, bool enabled = true, bool selected = false, int size = 17)
        {
            bool over = enabled && Hover(r);
            // The fill colour is chosen in this order: disabled, then selected, then hovered, then
            // idle.
            Fill(r, !enabled ? new Color(0.18f, 0.18f, 0.2f, 0.9f)
                : selected ? new Color(0.85f, 0.65f, 0.2f, 0.97f)
                : over ? new Color(0.36f, 0.32f, 0.46f, 0.97f) : new Color(0.24f, 0.22f, 0.3f, 0.95f));
            Frame(r, enabled ? new Color(1, 1, 1, over ? 0.55f : 0.25f) : new Color(1, 1, 1, 0.08f));
            Text(r, label, size, !enabled ? new Color(0.5f, 0.5f, 0.55f) : selected ? Color.black : Color.white);
            // Click is tested only when the button is enabled, so a disabled button never uses up
            // the click.
            return enabled && Click(r);
        }
    }
}
