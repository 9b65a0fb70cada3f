using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Concave pockets dug into the outside wall at a few sharp corners.
    ///
    /// A pocket widens the verge to its full depth around the corner's crown and eases back
    /// to nothing on either side. It is placed only where every node it reaches is low, away
    /// from track features, not already taken, and where the widened line stays clear of the
    /// rest of the centreline. One to three pockets are wanted per track; a track may come
    /// out with fewer, or none.
    /// </summary>
    public static class TrackPockets
    {
        public const float MinWidth = 8f;          // shallowest pocket depth
        public const float MaxWidth = 14f;         // deepest pocket depth

        private const int Plateau = 12;            // nodes at full depth either side of the crown
        private const int Ramp = 14;               // nodes over which the depth eases to zero
        private const float MinTurn = 0.5f;        // heading change, in radians, that makes a corner

        public static void Plan(TrackLayout layout, TrackTheme theme, uint seed, float wallLine)
        {
            if (theme == null || !theme.Pockets || theme.OpenTrack || theme.FloatingTrack
                || layout.CastlePlan.HasValue || layout.Castle.HasValue) return;
            IReadOnlyList<float3> pts = layout.Points;
            int n = pts.Count;
            // A pocket and its clearance need room well beyond one reach either side; shorter
            // tracks get none.
            if (n < 4 * (Plateau + Ramp)) return;

            var rng = Rng.For(seed, "poches");
            float3 up = new float3(0, 1, 0);

            // Arc length at each node, and the signed heading change the route makes there.
            // Turn is positive to the right, so its sign says which side the wall is on.
            var distance = new float[n];
            // Directions are flattened to the ground plane and indices wrap both ways, so negative
            // offsets are allowed.
            float3 Dir(int a, int b) { float3 d = pts[(b % n + n) % n] - pts[(a % n + n) % n]; return math.normalizesafe(new float3(d.x, 0, d.z), default); }
            float3 Right(int i) { return math.normalizesafe(math.cross(up, Dir(i - 1, i + 1)), default); }
            bool NearFeature(int i)
            {
                foreach (var f in layout.Features)
                {
                    // Each feature is padded by 30 units on both ends; an end before its start
                    // means the feature wraps past the finish.
                    float a = f.Start - 30f, b = (f.End >= f.Start ? f.End : f.End + layout.Length) + 30f;
                    float d = distance[((i % n) + n) % n];
                    // The second test catches a node just after the start line against a feature
                    // that wraps past it.
                    if ((d >= a && d <= b) || (d + layout.Length >= a && d + layout.Length <= b)) return true;
                }
                return false;
            }
            for (int i = 1; i < n; i++) distance[i] = distance[i - 1] + math.distance(pts[i - 1], pts[i]);
            var turn = new float[n];
            for (int i = 0; i < n; i++)
            {
                // Heading is compared over 10 nodes either side, so a turn is measured across a
                // wide span rather than node to node.
                float3 against = Dir(i - 10, i), ahead = Dir(i, i + 10);
                float a = math.acos(math.clamp(math.dot(against, ahead), -1f, 1f));
                turn[i] = math.dot(ahead, Right(i)) > 0 ? a : -a;
            }

            var candidates = new List<int>();
            for (int i = 0; i < n; i++)
            {
                float m = math.abs(turn[i]);
                if (m < MinTurn) continue;
                bool peak = true;
                // A candidate is a local maximum of turn magnitude within 6 nodes each side; ties
                // keep both.
                for (int k = -6; k <= 6 && peak; k++) peak = k == 0 || math.abs(turn[((i + k) % n + n) % n]) <= m;
                if (peak) candidates.Add(i);
            }
            // Shuffle so the corners picked vary with the seed.
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                int j = rng.NextInt(i + 1);
                (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
            }

            // One to three pockets wanted per track.
            int target = 1 + rng.NextInt(3), made = 0;
            float[] inset = null, outset = null;
            var taken = new bool[n];
            foreach (int crown in candidates)
            {
                if (made == target) break;
                // The outside of the corner is opposite the side it turns toward.
                int side = turn[crown] > 0 ? -1 : 1;       // a left turn's outside is the right wall
                float want = rng.Range(MinWidth, MaxWidth);
                const int reach = Plateau + Ramp;
                // Keeps the whole pocket, plus 70 nodes, off the start of the sample list, so no
                // pocket straddles the index seam.
                bool ok = math.min(crown, n - crown) > reach + 70;

                // Every node the pocket reaches must be free, low and away from features, and
                // the widened line beside it must stay clear of the centreline elsewhere.
                for (int k = -reach; k <= reach && ok; k++)
                {
                    int i = ((crown + k) % n + n) % n;
                    float w = Width(k, want);
                    // Only nodes below 0.3 in height take a pocket.
                    ok = !taken[i] && pts[i].y < 0.3f && !NearFeature(i);
                    if (ok && w > 0)
                    {
                        // Probes a point 2 units beyond the widened wall and demands at least a
                        // unit more than that depth of clearance from any part of the centreline.
                        float3 offrace = pts[i] + Right(i) * side * (wallLine + w + 2f);
                        ok = layout.DistanceToCenterline(offrace) >= wallLine + w + 1f;
                    }
                }
                if (!ok) continue;

                if (inset == null) { inset = new float[n]; outset = new float[n]; }
                // Left-hand pockets go in inset and right-hand ones in outset; overlapping pockets
                // keep the deeper value.
                float[] keep = side < 0 ? inset : outset;
                for (int k = -reach; k <= reach; k++)
                {
                    int i = ((crown + k) % n + n) % n;
                    keep[i] = math.max(keep[i], Width(k, want));
                    taken[i] = true;
                }
                // Keep the next centre's reach out of this one's.
                for (int k = -reach - 20; k <= reach + 20; k++) taken[((crown + k) % n + n) % n] = true;
                made++;
            }

            if (inset != null) layout.SetPockets(inset, outset);
        }

        /// <summary>Depth at offset k from the crown: full over the plateau, easing to zero over the ramp.</summary>
        private static float Width(int k, float width)
        {
            int a = math.abs(k);
            if (a <= Plateau) return width;
            // Smoothstep ease: with Plateau 12 and Ramp 14, k = 19 gives t = 0.5 and half the
            // depth; k = 26 gives zero.
            float t = math.saturate((a - Plateau) / (float)Ramp);
            return width * (1f - t * t * (3f - 2f * t));
        }
    }
}
