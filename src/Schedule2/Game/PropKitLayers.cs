using System.Collections.Generic;
using UnityEngine;

namespace Schedule2.Game;

// The layers a made kit was made with: Record notes them, Tick puts back any the game changed,
// Reset forgets them all.
internal static class PropKitLayers
{
    private static readonly Dictionary<string, List<(GameObject go, int layer)>> Kept = new();
    private static readonly List<string> Codes = new();
    private static int _next;

    public static void Reset()
    {
        Kept.Clear();
        Codes.Clear();
        _next = 0;
    }

    // Every object of the kit's property and of its dock, with its layer as made.
    public static void Record(PropKit.Spec s)
    {
        if (s == null || s.Prop == null) return;
        var list = new List<(GameObject, int)>();
        foreach (var t in s.Prop.gameObject.GetComponentsInChildren<Transform>(true))
            if (t != null) list.Add((t.gameObject, t.gameObject.layer));
        if (s.DockObj != null)
            foreach (var t in s.DockObj.GetComponentsInChildren<Transform>(true))
                if (t != null) list.Add((t.gameObject, t.gameObject.layer));
        if (!Kept.ContainsKey(s.Code)) Codes.Add(s.Code);
        Kept[s.Code] = list;
    }

    // One kit a frame, in turn.
    public static void Tick()
    {
        if (Codes.Count == 0) return;
        _next = (_next + 1) % Codes.Count;
        foreach (var (go, layer) in Kept[Codes[_next]])
            if (go != null && go.layer != layer) go.layer = layer;
    }
}
