using System;
using System.Collections.Generic;
using UnityEngine;

namespace BaysideMod;

internal static partial class Town
{
    /// <summary>
    /// Where the drive's pavement on side e (line, 4.5 m out from the drive's points after the
    /// bridge) turns onto the ring's outer pavement: a kerb of radius CornerRadius about a centre
    /// CornerRadius out from both. The line is cut where the curve leaves it, the curve is laid
    /// from there to the ring's pavement, and the ring angle where it lands goes into _cornerAngles
    /// for BuildRing.
    /// </summary>
    private static void Corner(Transform parent, List<Vector3> after, float e, List<Vector3> line)
    {
        const float off = 4.5f;              // the ring's outer pavement, out from its centre line
        // The centre: where the line CornerRadius further out from the drive than the pavement
        // crosses the curve CornerRadius further out than the ring's pavement. Both lines are
        // offsets of the same points, so the same segment and fraction on the pavement give the
        // foot of the curve.
        var outer = Offset(after, e * (4.5f + CornerRadius), false, 0.12f);
        if (!Meet(outer, off + CornerRadius, out int seg, out float t, out float ang))
            throw new InvalidOperationException("the drive's pavement on the " + (e < 0 ? "left" : "right") + " never reaches the ring");
        Vector3 c = Vector3.Lerp(outer[seg], outer[seg + 1], t);
        Vector3 p1 = Vector3.Lerp(line[seg], line[seg + 1], t);
        // The ring's pavement runs parallel to the curve the centre is on, so the curve lands at
        // the same ring angle.
        Vector3 p2 = Island.RingAt(ang, p1.y) + Island.RingNormal(ang) * off;

        // The line ends where the curve starts.
        line.RemoveRange(seg + 1, line.Count - seg - 1);
        line.Add(p1);

        // The curve turns about c from p1 to p2, the short way, a piece every 10 degrees or so.
        Vector3 d1 = p1 - c, d2 = p2 - c; d1.y = 0; d2.y = 0;
        float a1 = Mathf.Atan2(d1.z, d1.x);
        float turn = Mathf.DeltaAngle(a1 * Mathf.Rad2Deg, Mathf.Atan2(d2.z, d2.x) * Mathf.Rad2Deg) * Mathf.Deg2Rad;
        int steps = Mathf.Max(2, Mathf.CeilToInt(Mathf.Abs(turn) * Mathf.Rad2Deg / 10f));
        var arc = new List<Vector3>(steps + 1);
        for (int k = 0; k <= steps; k++)
        {
            // The radius runs evenly from one end's to the other's, so both ends are met exactly.
            float f = k / (float)steps, a = a1 + turn * f, r = Mathf.Lerp(d1.magnitude, d2.magnitude, f);
            arc.Add(new Vector3(c.x + Mathf.Cos(a) * r, Mathf.Lerp(p1.y, p2.y, f), c.z + Mathf.Sin(a) * r));
        }
        StripObj(parent, "PavementCorner", arc, Island.WalkW, 0.4f, false, _curb, true);
        _cornerAngles[_cornerCount++] = ang;
    }
}
