using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace Schedule2.Game;

// The logger the game parts write to: Bayside's own.
internal static class S2Game
{
    internal static MelonLogger.Instance L => BaysideMod.BaysideCore.Log;
}

// The local player.
internal static class Me
{
    public static void Teleport(Vector3 to)
    {
        var pm = PlayerSingleton<PlayerMovement>.Instance;
        if (pm != null) pm.Teleport(to);
    }
}
