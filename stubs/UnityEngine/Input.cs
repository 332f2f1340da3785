// Stand-in for the Unity engine (Input, KeyCode): plain, for running the mod outside the game; the host presses keys and moves the mouse.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new();
        internal static Vector3 Mouse = new(Screen.width * 0.5f, Screen.height * 0.5f, 0f);

        public static bool GetKey(KeyCode key) => Pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool GetMouseButton(int button) => Pressed.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Pressed.Contains(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => Mouse;
    }
}
