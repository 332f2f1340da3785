using UnityEngine;

namespace Schedule2;

// The pointer, read once a frame and shared by everyone who asks in that frame.
internal static class FrameShare
{
    private static int _frame = -1;
    private static Vector2 _pos;
    private static bool _click;

    // pos is in GUI coordinates (y runs down from the top), click is a left press this frame.
    public static void Mouse(out Vector2 pos, out bool click)
    {
        if (_frame != Time.frameCount)
        {
            _frame = Time.frameCount;
            Vector3 m = Input.mousePosition;
            _pos = new Vector2(m.x, Screen.height - m.y);
            _click = Input.GetMouseButtonDown(0);
        }
        pos = _pos;
        click = _click;
    }
}
