// Stand-in for the Unity engine (Input, KeyCode): plain, for running the mod outside the game; the host presses keys.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6,
        E = 101,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        Mouse0 = 323
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new();

        public static bool GetKey(KeyCode key) => Pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool GetMouseButtonDown(int button) => Pressed.Contains(KeyCode.Mouse0 + button);
        // No host call moves the pointer: it stays at the centre of the screen.
        public static Vector3 mousePosition => new(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
    }
}
