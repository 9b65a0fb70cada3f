using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Turns the sampled centerline into real, lit geometry. Built once per track.
    /// </summary>
    public static class TrackMeshBuilder
    {
        private static readonly float3 Up = new float3(0, 1, 0);

        /// <summary>A centred road strip as wide as the track.</summary>
        public static Mesh Road(TrackLayout layout, float lift = 0.02f) =>
            Ribbon(layout, -layout.Width / 2, layout.Width / 2, lift, layout.Width, "Road");

        /// <summary>
        /// A strip with a fixed lateral extent.
        /// V runs along the track, so a texture repeats every vLength regardless of strip width.
        /// </summary>
        public static Mesh Ribbon(TrackLayout layout, float from, float to, float lift, float vLength, string name = "Ribbon") =>
            Ribbon(layout, _ => from, _ => to, lift, vLength, name);

        /// <summary>
        /// The same strip with its lateral extent given per node.
        /// </summary>
        public static Mesh Ribbon(TrackLayout layout, Func<int, float> fromAt, Func<int, float> toAt, float lift, float vLength, string name = "Ribbon")
        {
            IReadOnlyList<float3> pts = layout.Points;
            int n = pts.Count;
            var verts = new List<Vector3>(2 * (n + 1)); var uvs = new List<Vector2>(2 * (n + 1)); var tris = new List<int>(6 * n);
            float len = 0;
            for (int i = 0; i <= n; i++)
            {
                // The loop runs one step past the last node and repeats node 0, so the strip
                // closes with its own seam vertices rather than sharing the first pair.
                float3 p = pts[i % n];
                if (i > 0) len += math.distance(pts[i - 1], p);
                float3 right = Right(layout, i % n);
                verts.Add((Vector3)(p + right * fromAt(i % n) + Up * lift));
                verts.Add((Vector3)(p + right * toAt(i % n) + Up * lift));
                // V grows with the distance walked along the centreline, e.g. 30 units walked with
                // vLength 10 gives V = 3.
                uvs.Add(new Vector2(0, len / vLength));
                uvs.Add(new Vector2(1, len / vLength));
                if (i == n) break;
                // Two triangles per node pair; vertex a is the left edge, a + 1 the right, a + 2
                // and a + 3 the next pair.
                int a = 2 * i; tris.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
            }
            return Build(name, verts, uvs, tris);
        }

        /// <summary>
        /// A ribbon that exists only between two track distances. The strip is swept by distance (<see cref="TrackLayout.PositionAt"/>/<see cref="TrackLayout.TangentAt"/>), not over the sampled nodes.
        /// </summary>
        public static Mesh RibbonRange(TrackLayout layout, float start, float end, float from, float to, float lift, float vLength)
        {
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            // About one segment per unit of distance, never fewer than 2, so a short range still
            // gets a swept strip.
            int n = Mathf.Max(2, Mathf.CeilToInt(end - start));
            for (int i = 0; i <= n; i++)
            {
                float d = math.lerp(start, end, i / (float)n);
                float3 p = layout.PositionAt(d);
                // Falls back to world X when the tangent is vertical or zero, so the strip never
                // collapses to a line.
                float3 right = math.normalizesafe(math.cross(Up, layout.TangentAt(d)), new float3(1, 0, 0));
                verts.Add((Vector3)(p + right * from + Up * lift));
                verts.Add((Vector3)(p + right * to + Up * lift));
                uvs.Add(new Vector2(0, (d - start) / vLength));
                uvs.Add(new Vector2(1, (d - start) / vLength));
                if (i == n) break;
                int a = 2 * i; tris.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
            }
            return Build("Plaque", verts, uvs, tris);
        }

        /// <summary>
        /// A vertical wall along one side of the road.
        ///
        /// <paramref name="keep"/>, where given, says per node whether the wall has faces
        /// there; where it is false the wall is left open.
        /// <paramref name="offsets"/>, where given, places the wall per node rather than at one
        /// distance from the road's edge.
        /// </summary>
        public static Mesh Wall(TrackLayout layout, int side, float offset, float height, bool[] keep = null, float[] offsets = null)
        {
            IReadOnlyList<float3> pts = layout.Points;
            int n = pts.Count;
            var verts = new List<Vector3>(4 * (n + 1)); var uvs = new List<Vector2>(4 * (n + 1)); var tris = new List<int>(12 * n);
            float len = 0;
            for (int pass = 0; pass < 2; pass++)
            {
                int baseV = verts.Count;
                // Each pass restarts the arc length, so both faces carry the same U along the
                // wall.
                len = 0;
                for (int i = 0; i <= n; i++)
                {
                    float3 p = pts[i % n];
                    if (i > 0) len += math.distance(pts[i - 1], p);
                    // The wall stands at half the road width plus the offset, on the side given by
                    // the sign of side; per-node offsets override the single one.
                    float3 bottom = p + Right(layout, i % n) * side * (layout.Width / 2 + (offsets != null ? offsets[i % n] : offset));
                    verts.Add((Vector3)bottom);
                    verts.Add((Vector3)(bottom + Up * height));
                    // U is distance over height, so the texture keeps square tiles however tall
                    // the wall is.
                    uvs.Add(new Vector2(len / height, 0));
                    uvs.Add(new Vector2(len / height, 1));
                    if (i == n) break;
                    // keep is indexed by the segment's start node, so an open entry removes the
                    // segment up to the next node.
                    if (keep == null || keep[i])
                    {
                        int a = baseV + 2 * i;
                        // Opposite windings on the two passes, so the wall shows from both sides.
                        bool front = (side < 0) == (pass == 0);
                        tris.AddRange(front ? new[] { a, a + 1, a + 2, a + 2, a + 1, a + 3 } : new[] { a, a + 2, a + 1, a + 2, a + 3, a + 1 });
                    }
                }
            }
            return Build("Wall", verts, uvs, tris);
        }

        /// <summary>A line across the full road width at a track distance.</summary>
        public static Mesh Line(TrackLayout layout, float distance, float depth, float lift = 0.03f)
        {
            float3 c = layout.PositionAt(distance);
            float3 t = layout.TangentAt(distance) * depth / 2;
            // The half-width vector across the road; the line spans the full road width and depth
            // along the tangent.
            float3 r = math.normalizesafe(math.cross(Up, layout.TangentAt(distance))) * layout.Width / 2;
            float3 at = c + Up * lift;
            var verts = new List<Vector3> { at - r - t, at + r - t, at - r + t, at + r + t };
            var uvs = new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            return Build("Line", verts, uvs, new List<int> { 0, 2, 1, 1, 2, 3 });
        }

        /// <summary>
        /// The horizontal right-hand vector at a node: the up axis crossed with the tangent
        /// taken between the neighbouring nodes.
        /// </summary>
        private static float3 Right(TrackLayout layout, int index)
        {
            IReadOnlyList<float3> pts = layout.Points;
            int n = pts.Count;
            // A central difference between the neighbours, wrapping at both ends, so the right
            // vector is smooth through each node.
            float3 tangent = math.normalizesafe(pts[(index + 1) % n] - pts[(index - 1 + n) % n], new float3(0, 0, 1));
            return math.normalizesafe(math.cross(Up, tangent), new float3(1, 0, 0));
        }

        private static Mesh Build(string name, List<Vector3> vertices, List<Vector2> uvs, List<int> triangles)
        {
            var m = new Mesh { name = name };
            m.SetVertices(vertices);
            m.SetUVs(0, uvs);
            m.SetTriangles(triangles, 0);
            // Normals are recalculated from the windings, so reversing a triangle's order flips
            // its lighting side.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
