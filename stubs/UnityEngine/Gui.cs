// Stand-in for the Unity engine (immediate-mode GUI, styles, Screen, Event, Cursor, UnityEngine.UI): plain, for running the mod outside the game; labels drawn are recorded per frame.
using System;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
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
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); richText = other.richText;
            border = other.border.Copy(); padding = other.padding.Copy(); margin = other.margin.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
        }
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public RectOffset margin { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public Vector2 CalcSize(GUIContent content)
        {
            float f = fontSize > 0 ? fontSize : 13;
            return new Vector2((content?.text?.Length ?? 0) * f * 0.55f + padding.horizontal, f * 1.2f + padding.vertical);
        }
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new() { name = "label", normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) }, wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
        public GUIStyle box { get; set; } = new() { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button { get; set; } = new() { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
    }

    public static class GUI
    {
        private static GUISkin _skin;
        public static GUISkin skin { get => _skin ??= new GUISkin(); set => _skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;

        public static void Label(Rect position, string text) => EngineHost.Draw(position, text);
        public static void Label(Rect position, string text, GUIStyle style) => EngineHost.Draw(position, text);
        public static void Label(Rect position, GUIContent content) => EngineHost.Draw(position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => EngineHost.Draw(position, content?.text);
        public static void Box(Rect position, string text) => EngineHost.Draw(position, text);
        public static void Box(Rect position, string text, GUIStyle style) => EngineHost.Draw(position, text);
        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) { EngineHost.Draw(position, text); return enabled && Event.current.type == EventType.MouseDown && Event.current.button == 0 && position.Contains(Event.current.mousePosition); }
        public static bool Button(Rect position, GUIContent content) => Button(position, content?.text);
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    // Event.current: a repaint, or a left mouse-down in the frame the host clicks; the pointer in GUI coordinates.
    public class Event
    {
        private static readonly Event _cur = new();
        private bool _used;
        public static Event current { get => _cur; set { } }
        public EventType type { get => _used ? EventType.Used : Input.GetMouseButtonDown(0) ? EventType.MouseDown : EventType.Repaint; set => _used = value == EventType.Used; }
        public Vector2 mousePosition { get { Vector3 m = Input.mousePosition; return new Vector2(m.x, Screen.height - m.y); } set { } }
        public int button => 0;
        public KeyCode keyCode => KeyCode.None;
        public bool isMouse => type == EventType.MouseDown;
        public void Use() => _used = true;
        internal static void NewFrame() => _cur._used = false;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform { get { if (transform is not RectTransform) _go.AddComponent<RectTransform>(); return (RectTransform)transform; } }
    }
    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }
}
