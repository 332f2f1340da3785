// Stand-in for the Unity engine (immediate-mode GUI, styles, Screen, UnityEngine.UI): plain, for running the mod outside the game; labels drawn are recorded per frame.

namespace UnityEngine
{
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new() { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy();
            border = other.border.Copy(); padding = other.padding.Copy(); margin = other.margin.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
        }
        public GUIStyleState normal { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; } = new() { normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) }, wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
    }

    public static class GUI
    {
        private static GUISkin _skin;
        public static GUISkin skin => _skin ??= new GUISkin();

        /// <summary>
        /// The style is ignored; Unity lays the text out and draws it with the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => EngineHost.Draw(position, text);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080; Unity reports the current window size.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        /// <summary>
        /// The sprite is thrown away; Unity's Image keeps and shows it.
        /// </summary>
        public Sprite sprite { set { } }
    }
}
