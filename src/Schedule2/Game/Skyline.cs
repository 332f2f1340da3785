using System;
using UnityEngine;

namespace Schedule2.Game;

// What stands in a road's way: plants, which give way, and towers, which don't.
internal static class Skyline
{
    // A collider this tall or taller, named as a tower, is a tower.
    private const float TowerHeight = 8f;

    public static bool PlantName(string name)
    {
        string n = (name ?? "").ToLowerInvariant();
        // "tree" counts only at the start of a name; the other words count anywhere.
        return n.StartsWith("tree") || n.Contains("bush") || n.Contains("shrub") || n.Contains("hedge")
            || n.Contains("grass") || n.Contains("flower") || n.Contains("foliage");
    }

    // A tower standing within the square of half-width `half` round p, at any height: a tall
    // collider whose own or parent's name says tower. The first found is named.
    public static bool TowerAt(Vector3 p, float half, out string name)
    {
        name = null;
        foreach (Collider c in Physics.OverlapBox(p, new Vector3(half, 500f, half), Quaternion.identity, Physics.AllLayers, QueryTriggerInteraction.Ignore))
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
