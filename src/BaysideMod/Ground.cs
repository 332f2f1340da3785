/*
 * Builds the island's ground as one mesh and scatters rocks along its shore. The mesh has a centre
 * vertex plus 17 rings of 128 vertices. Each ring sits at the shore distance for its angle scaled
 * by F, at Island.H plus Y. Triangles between the rings are split into three submeshes (grass,
 * sand, wet sand), each with its own material. Rocks come from a fixed-seed random sequence, so
 * every build lays out the same rocks.
 */
namespace BaysideMod
{
    using System.Collections.Generic;
    using UnityEngine;

    internal static class Ground
    {
        private const int Seg = 128;
        private static readonly float[] F = { .04f, .2f, .35f, .5f, .62f, .72f, .8f, .86f, .885f, .91f, .94f, .97f, 1f, 1.04f, 1.1f, 1.2f, 1.32f };
        private static readonly float[] Y = { 0, 0, 0, 0, 0, 0, 0, 0, -.1f, -.28f, -.6f, -1f, -1.45f, -2f, -2.7f, -3.6f, -4.6f };

        public static void Build(Transform parent)
        {
            // Vertex 0 is the centre and ring r starts at 1 + r * 128; the step wraps, so Idx(0,
            // 128) = Idx(0, 0) = 1 and the last quad of each ring closes the loop.
            int Idx(int ring, int step) => 1 + ring * Seg + ((step % Seg) + Seg) % Seg;
            Vector3 C = Island.Centre;
            float B = Island.H;

            var v = new List<Vector3> { new Vector3(C.x, B, C.z) };
            var grass = new List<int>(); var sand = new List<int>(); var wetSand = new List<int>();
            for (int ring = 0; ring < F.Length; ring++)
                // Rings from the shoreline outwards get a fine ripple.
                for (int step = 0; step < Seg; step++)
                {
                    float angle = (float)step / Seg * 2f * Mathf.PI;
                    float radius = Island.Shore(angle) * F[ring];
                    // Rings 0 to 7 have Y = 0, so the inland ground is flat at B; from ring 8 on,
                    // a wave of amplitude 0.06 with 17 crests per turn is added, phase-shifted by
                    // the ring number.
                    float by = B + Y[ring] + (ring >= 8 ? .06f * Mathf.Sin(angle * 17f + ring) : 0f);
                    v.Add(Island.At(angle, radius, by));
                }
            // The fan joins the centre to ring 0, with the same winding for every triangle.
            for (int step = 0; step < Seg; step++) { grass.Add(0); grass.Add(Idx(0, step + 1)); grass.Add(Idx(0, step)); }
            for (int s = 0; s < F.Length - 1; s++)
            {
                // Strip s lies between ring s and ring s + 1, so strips 0 to 6 are grass, 7 to 10
                // sand and 11 to 15 wet sand.
                var target = s < 7 ? grass : s < 11 ? sand : wetSand;
                for (int t = 0; t < Seg; t++)
                {
                    int a = Idx(s, t), d = Idx(s, t + 1), c = Idx(s + 1, t), e = Idx(s + 1, t + 1);
                    target.Add(a); target.Add(d); target.Add(c);
                    target.Add(d); target.Add(e); target.Add(c);
                }
            }
            Mesh mesh = Shapes.Make(v, null, new[] { grass, sand, wetSand });
            mesh.name = "BaysideGround";
            Material[] mats = { Shapes.M("grass", new Color(.26f, .35f, .2f), .08f), Shapes.M("sand", new Color(.66f, .58f, .42f), .12f), Shapes.M("wetsand", new Color(.52f, .46f, .33f), .35f) };
            Shapes.MeshObj(parent, "Ground", mesh, mats);

            // Rocks along the shore, kept clear of the access path.
            var rock = Shapes.M("rock", new Color(.42f, .41f, .39f), .15f);
            var r = new System.Random(7);
            // Draws within 14 degrees of the access angle are skipped rather than redrawn, so
            // fewer than 26 rocks are placed.
            for (int i = 0; i < 26; i++)
            {
                float a = (float)(r.NextDouble() * Mathf.PI * 2);
                if (Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, Island.AccessAngle * Mathf.Rad2Deg)) < 14f) continue;
                // rr lies in [0.9, 1.02), so rocks straddle the shoreline; y sinks with it, e.g.
                // rr = 0.96 gives a lerp fraction of 0.5 and y = B - 0.8.
                float rr = .9f + (float)r.NextDouble() * .12f;
                float s = Island.Shore(a) * rr;
                float y = B + Mathf.Lerp(-.2f, -1.4f, (rr - .9f) / .12f);
                float size = .6f + (float)r.NextDouble() * 1.4f;
                // The rock is stretched to 1.4 times its size in x and flattened to 0.8 times in
                // y.
                GameObject g = Shapes.Ball(parent, Island.At(a, s, y), new Vector3(size * 1.4f, size * .8f, size), rock, "Rock");
                g.transform.localRotation = Quaternion.Euler(0, (float)r.NextDouble() * 360f, (float)r.NextDouble() * 20f - 10f);
            }
        }
    }
}
