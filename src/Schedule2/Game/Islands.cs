using UnityEngine;

namespace Schedule2.Game;

// The family's other islands. This program doesn't build them: they have no root, and nothing
// is open, on a pad or inside them.

internal static class Southgate
{
    public static GameObject Root => null;
    public static bool Open(float x, float z, out float y) { y = 0f; return false; }
    public static bool OnPad(Vector3 p) => false;
    public static string Fmt(Vector3 v) => BaysideMod.Island.Fmt(v);
}

internal static class Offshore
{
    public static GameObject Root => null;
    // The sea level assumed when none is measured: Island's own guess, 4.5 m below the pier at -2.4.
    public const float WaterY = -6.9f;
    public static bool Inside(Vector3 p) => false;
}

internal static class Isles
{
    public static GameObject Root => null;
}
