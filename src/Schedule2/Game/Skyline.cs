using System;
using UnityEngine;

namespace Schedule2.Game;

// What stands in a road's way: plants, which give way, and towers, which don't.
internal static class Skyline
{
    private static readonly string[] Plants = { "tree", "palm", "bush", "shrub", "hedge", "grass", "flower", "plant", "foliage" };
    // A collider this tall or taller, named as a tower, is a tower.
    private const float TowerHeight = 8f;

    public static bool PlantName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // "street" holds "tree", so it is taken out first.
        string n = name.ToLowerInvariant().Replace("street", "");
        foreach (string w in Plants)
            if (n.Contains(w)) return true;
        return false;
    }

    // A tower standing within the square of half-width `half` round p, at any height: a tall
    // collider whose own or parent's name says tower. The first found is named.
    public static bool TowerAt(Vector3 p, float half, out string name)
    {
        name = null;
        foreach (Collider c in Physics.OverlapBox(p, new Vector3(half, 500f, half), Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
        {
            if (c == null || c.bounds.size.y < TowerHeight) continue;
            string n = c.name ?? "";
            if (n.IndexOf("tower", StringComparison.OrdinalIgnoreCase) < 0)
            {
                var parent = c.transform.parent;
                n = parent != null ? parent.name ?? "" : "";
                if (n.IndexOf("tower", StringComparison.OrdinalIgnoreCase) < 0) continue;
            }
            name = n;
            return true;
        }
        return false;
    }
}
