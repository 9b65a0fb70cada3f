/*
 * Builds closed track centrelines from a seed as lists of points spaced Spacing apart around a
 * loop, with y as height, plus index ranges for overpasses, river bridges and tunnels. Generate
 * picks a method by seed version. Older seeds use a seeded polar shape with a straight spliced in.
 * Version 2 may use a figure-eight with one overpass instead, then adds rivers and tunnels.
 * Version 3 builds a belt of tangent-joined pulleys or the polar loop, then raises hills and
 * overpass decks over the flat plan. Check accepts or rejects every candidate, and Build turns
 * index ranges into distances along the loop.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using FeatureSpec = System.ValueTuple<ZaltaRel.Core.TrackFeatureKind, int, int, float, System.Collections.Generic.IReadOnlyList<Unity.Mathematics.float3>, float>;

namespace ZaltaRel.Track
{
    public static class TrackGenerator
    {
        /// <summary>
        /// Smallest circumradius Check accepts, measured through points four samples either side of
        /// each point.
        /// </summary>
        public const float MinRadius = 24f;
        public const float MinLength = 520f;
        public const float MaxLength = 1400f;
        /// <summary>
        /// Distance between neighbouring output samples. Index offsets throughout are multiplied or
        /// divided by it to convert between samples and distance, so a 35-unit ramp is 17.5
        /// samples.
        /// </summary>
        private const float Spacing = 2f;
        /// <summary>
        /// Number of polar points drawn before the curve is rescaled and resampled at Spacing.
        /// </summary>
        private const int DenseSamples = 2048;
        private const int MaxAttempts = 12;
        /// <summary>
        /// Sample adds this straight twice, once at the start and once on the far side, so it
        /// scales the curve to the target minus 220.
        /// </summary>
        public const float StraightLength = 110f;
        public const float OverpassHeight = 8f;
        public const float OverpassRamp = 80f;
        /// <summary>
        /// Vertical separation beyond which Check treats two strands as stacked and skips their
        /// horizontal gap test.
        /// </summary>
        public const float Clearance = 6f;
        public const float RiverBridgeHeight = 3f;
        public const float RiverRamp = 35f;
        public const float RiverHalfWidth = 6f;
        public const float TunnelHeight = 6.5f;
        /// <summary>
        /// TryRiver keeps bridges at least this far, plus their ramp, from both ends of the path.
        /// Build also places one checkpoint per this much length.
        /// </summary>
        public const float StartClear = 70f;
        public const float MinFigureEightLength = 820f;
        public const float FigureEightChance = 0.45f;
        public const float RiverChance = 0.7f;
        public const float TunnelShell = 12f;
        public const float MaxHillHeight = 16f;
        public const float MaxHillGrade = 0.13f;
        public const float MinPulleyRadius = 30f;
        public const float OrganicChanceV3 = 0.3f;
        public const float RiverChanceV3 = 0.3f;

        private const float TwoPi = 6.2831855f;

        /// <summary>
        /// Length blends from MinLength to MaxLength over 0..255, and Twistiness then stretches the
        /// result by up to 35%. For example, Length 255 with Twistiness 0 gives 1400, and Length 0
        /// with Twistiness 255 gives 520 × 1.35 = 702.
        /// </summary>
        public static float TargetLength(TrackParams parameters)
        {
            return math.lerp(MinLength, MaxLength, parameters.Length / 255f) * math.lerp(1f, 1.35f, parameters.Twistiness / 255f);
        }

        /// <summary>
        /// Same as the full overload, but the report is discarded.
        /// </summary>
        public static TrackLayout Generate(TrackSeed seed, TrackDimensions dimensions, int gridSlots, float relief = 1f)
        {
            return Generate(seed, dimensions, gridSlots, out _, relief);
        }

        /// <summary>
        /// Only the version-3 path uses relief. The oldest path passes null features to Build, so
        /// its layout has no feature list.
        /// </summary>
        public static TrackLayout Generate(TrackSeed seed, TrackDimensions dimensions, int gridSlots, out GenerationReport report, float relief = 1f)
        {
            if (seed.Version >= 3)
                return GenerateV3(seed, dimensions, gridSlots, out report, relief);
            if (seed.Version >= 2)
                return GenerateV2(seed, dimensions, gridSlots, out report);
            return Build(LoopPoints(seed, dimensions, out report), dimensions, gridSlots, null);
        }

        /// <summary>
        /// Draws one polar shape from the seed and tries it with its wiggle shrunk on each retry:
        /// amplitude scale 0.88^attempt, so 1 on the first try and about 0.245 on the twelfth.
        /// minGap is two half-footprints plus 4. The first sampled loop that Check accepts is
        /// returned, with attempt+1 and false in the report.
        /// </summary>
        private static List<float3> LoopPoints(TrackSeed seed, TrackDimensions dimensions, out GenerationReport report)
        {
            var shape = Shape.Draw(seed);
            float target = TargetLength(seed.Params);
            float minGap = 2f * dimensions.HalfFootprint + 4f;
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                var points = Sample(shape, math.pow(0.88f, (float)attempt), target);
                if (Check(points, minGap, out float minRadius, out float minDistance))
                {
                    report = new GenerationReport(attempt + 1, false, minRadius, minDistance);
                    return points;
                }
            }

            // After every attempt fails, a plain circle of at least 700 length is used. It is
            // returned whatever Check says, and Check here only fills the report, which carries
            // MaxAttempts and true.
            var fallback = Sample(Shape.Circle, 0f, math.max(target, 700f));
            Check(fallback, minGap, out float fallbackRadius, out float fallbackDistance);
            report = new GenerationReport(MaxAttempts, true, fallbackRadius, fallbackDistance);
            return fallback;
        }

        /// <summary>
        /// Each FeatureSpec holds a kind, first and last sample index, a height, an optional
        /// centreline path and that path's half-width. Indices may be negative or past the end, so
        /// each is wrapped before it is looked up in the cumulative distance table.
        /// </summary>
        private static TrackLayout Build(List<float3> points, TrackDimensions dimensions, int gridSlots, List<FeatureSpec> features = null)
        {
            int count = points.Count;
            // distances[i] is the length along the loop up to point i. The extra last entry
            // includes the closing segment back to point 0, so distances[count] is the full loop
            // length.
            var distances = new float[count + 1];
            for (int i = 0; i < count; i++)
                distances[i + 1] = distances[i] + math.distance(points[i], points[(i + 1) % count]);

            float length = distances[count];
            // One checkpoint per StartClear of length, never fewer than 8. A 1000-long loop gives
            // round(14.3) = 14, and a 400-long loop gives 6, which is raised to 8.
            int checkpoints = math.max(8, (int)math.round(length / StartClear));
            List<TrackFeature> built = null;
            if (features != null)
            {
                built = new List<TrackFeature>();
                foreach (var feature in features)
                {
                    // C# % keeps the sign, hence the double modulo. With count 500, index -5
                    // becomes (-5 + 500) % 500 = 495.
                    built.Add(new TrackFeature(feature.Item1,
                        distances[(feature.Item2 % count + count) % count],
                        distances[(feature.Item3 % count + count) % count],
                        feature.Item4, feature.Item5, feature.Item6));
                }
            }

            return new TrackLayout(points, dimensions.RoadWidth, checkpoints, gridSlots, dimensions.ShoulderWidth, built);
        }

        /// <summary>
        /// Turns a polar shape into an evenly spaced loop. It scales the dense curve, splices in a
        /// StraightLength straight that starts the path, and resamples the result every Spacing.
        /// </summary>
        private static List<float3> Sample(Shape shape, float amplitudeScale, float targetLength)
        {
            float3[] dense = Dense(shape, amplitudeScale);
            // Translating part of the curve keeps its length and the splice adds two straights of
            // 110, so scaling the curve to target minus 220 brings the total near the target. The
            // 200 floor keeps very short targets from collapsing.
            float scale = math.max(targetLength - 220f, 200f) / Perimeter(dense);
            for (int i = 0; i < dense.Length; i++)
                dense[i] *= scale;

            int count = dense.Length;
            // Direction of travel at dense[0], taken from its two neighbours. The start straight
            // is laid along it.
            float3 forward = math.normalize(dense[1] - dense[count - 1]);
            int turn = count / 2;
            float minDot = float.MaxValue;
            // Looks in the middle half of the curve for the point whose heading is most opposite
            // the start direction. The second straight joins there, so it runs roughly along the
            // track.
            for (int i = count / 4; i < 3 * count / 4; i++)
            {
                float dot = math.dot(math.normalize(dense[(i + 1) % count] - dense[i - 1]), forward);
                if (dot < minDot)
                {
                    minDot = dot;
                    turn = i;
                }
            }

            float3 straight = forward * StraightLength;
            // The path begins at the midpoint of the start straight and runs to its end. Points
            // 1..turn are shifted by the straight, the path then steps back to the unshifted curve
            // at turn, and it returns to dense[0]. The closing segment to the first point
            // completes the straight.
            var path = new List<float3>(count + 4) { dense[0] + straight * 0.5f, dense[0] + straight };
            for (int i = 1; i <= turn; i++)
                path.Add(dense[i] + straight);
            for (int i = turn; i < count; i++)
                path.Add(dense[i]);
            path.Add(dense[0]);

            var segments = new float[path.Count];
            float total = 0f;
            for (int i = 0; i < path.Count; i++)
            {
                segments[i] = math.distance(path[i], path[(i + 1) % path.Count]);
                total += segments[i];
            }

            // Resamples at a step as close to Spacing as fits an integer count. A total of 1000.8
            // gives 500 samples 2.0016 apart, and sample 0 is path[0], halfway along the start
            // straight.
            int samples = (int)math.round(total / Spacing);
            float step = total / samples;
            var result = new List<float3>(samples);
            int segment = 0;
            float covered = 0f;
            for (int i = 0; i < samples; i++)
            {
                float distance = i * step;
                // Advances to the segment that contains the wanted distance. The segment < Count-1
                // guard keeps the final wrapping segment from being overrun by rounding.
                while (covered + segments[segment] < distance && segment < path.Count - 1)
                {
                    covered += segments[segment];
                    segment++;
                }

                // A zero-length segment, such as the repeated dense[turn], would divide by zero,
                // so it yields its start point.
                float t = segments[segment] > 0f ? (distance - covered) / segments[segment] : 0f;
                result.Add(math.lerp(path[segment], path[(segment + 1) % path.Count], t));
            }

            return result;
        }

        /// <summary>
        /// Samples radius(theta) around a full turn. x is stretched by the square root of the
        /// aspect and z is divided by it, so aspect 1.44 gives ×1.2 and ÷1.2 while the x·z product
        /// is unchanged.
        /// </summary>
        private static float3[] Dense(Shape shape, float amplitudeScale)
        {
            float stretch = math.sqrt(shape.Aspect);
            float squash = 1f / stretch;
            var points = new float3[DenseSamples];
            for (int i = 0; i < DenseSamples; i++)
            {
                float theta = TwoPi * i / DenseSamples;
                float radius = shape.Radius(theta, amplitudeScale);
                points[i] = new float3(radius * math.cos(theta) * stretch, 0f, radius * math.sin(theta) * squash);
            }

            return points;
        }

        /// <summary>
        /// Length of the closed polyline, including the segment from the last point back to the
        /// first.
        /// </summary>
        private static float Perimeter(float3[] points)
        {
            float total = 0f;
            for (int i = 0; i < points.Length; i++)
                total += math.distance(points[i], points[(i + 1) % points.Length]);
            return total;
        }

        /// <summary>
        /// Tests a closed loop for two limits. Tightest curvature must be at least MinRadius, and
        /// any two points far apart along the loop must be at least minGap apart horizontally.
        /// Pairs whose heights differ by clearance or more are ignored, so a caller passing
        /// Clearance lets an overpass sit above the road below.
        /// </summary>
        public static bool Check(IReadOnlyList<float3> points, float minGap, out float minRadius, out float minDistance, float clearance = float.MaxValue)
        {
            int count = points.Count;
            minRadius = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                // Each point's radius comes from the circle through it and the points four samples
                // before and after, which are 8 units away at Spacing 2.
                float3 before = points[(i - 4 + count) % count];
                float3 here = points[i];
                float3 after = points[(i + 4) % count];
                minRadius = math.min(minRadius, Circumradius(before, here, after));
            }

            // Pairs nearer than this many samples along the loop, in either direction, are
            // neighbours on the same strand and are not compared. With minGap 14 the bound is
            // max(42, 90.48) / 2 = 45.24, so 46 samples.
            int skip = (int)math.ceil(math.max(3f * minGap, 90.477875f) / Spacing);
            float minSq = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                for (int j = i + skip; j < count; j++)
                {
                    // count-(j-i) is the distance going the other way round. Both ways must reach
                    // skip, so the points near the seam are excluded too.
                    if (count - (j - i) >= skip && math.abs(points[i].y - points[j].y) < clearance)
                        minSq = math.min(minSq, math.distancesq(points[i].xz, points[j].xz));
                }
            }

            // When no pair qualifies, minDistance stays at MaxValue and the gap test passes.
            minDistance = minSq == float.MaxValue ? float.MaxValue : math.sqrt(minSq);
            return minRadius >= MinRadius && minDistance >= minGap;
        }

        /// <summary>
        /// Radius of the circle through three points in the xz plane, found as the product of the
        /// three side lengths over four times the triangle area. For (-1,0), (0,1), (1,0) the sides
        /// are √2, √2 and 2 and doubleArea is 2, so 4 / (2·2) = 1.
        /// </summary>
        private static float Circumradius(float3 a, float3 b, float3 c)
        {
            float ab = math.distance(a.xz, b.xz);
            float bc = math.distance(b.xz, c.xz);
            float ca = math.distance(c.xz, a.xz);
            float doubleArea = math.abs((b.x - a.x) * (c.z - a.z) - (b.z - a.z) * (c.x - a.x));
            // Collinear points mean a straight, which is reported as infinite radius.
            if (doubleArea < 1e-05f)
                return float.MaxValue;
            return ab * bc * ca / (2f * doubleArea);
        }

        /// <summary>
        /// The figure-eight is drawn before the chance roll, so the rest of the draw sequence is
        /// the same whether or not it is used. A figure-eight gets one overpass feature and never a
        /// river. The polar loop may get a river. Both may get tunnels.
        /// </summary>
        private static TrackLayout GenerateV2(TrackSeed seed, TrackDimensions dimensions, int gridSlots, out GenerationReport report)
        {
            var rng = Rng.For((ulong)seed.Seed, "layout2");
            float target = TargetLength(seed.Params);
            float minGap = 2f * dimensions.HalfFootprint + 4f;
            var features = new List<FeatureSpec>();
            List<float3> points = null;
            report = default;

            var eight = FigureEight.Draw(rng, seed.Params);
            // Only targets of at least MinFigureEightLength can become figure-eights, and then
            // with 45% chance.
            if (target >= MinFigureEightLength && rng.NextFloat() < FigureEightChance)
            {
                for (int attempt = 0; attempt < 8 && points == null; attempt++)
                {
                    // Up to eight tries, each with less wiggle (0.85^attempt). Sample returns null
                    // when the start cannot be placed on the rising line.
                    var candidate = eight.Sample(math.pow(0.85f, (float)attempt), target, minGap, out int first, out int last);
                    // Clearance lets the raised crossing pass the gap test, because the two
                    // strands differ by OverpassHeight there.
                    if (candidate != null && Check(candidate, minGap, out float minRadius, out float minDistance, Clearance))
                    {
                        points = candidate;
                        features.Add((TrackFeatureKind.Overpass, first, last, OverpassHeight, null, 0f));
                        report = new GenerationReport(attempt + 1, false, minRadius, minDistance);
                    }
                }
            }

            if (points == null)
            {
                points = LoopPoints(seed, dimensions, out report);
                if (rng.NextFloat() < RiverChance)
                    TryRiver(rng, points, dimensions, features);
            }

            // Tunnels come last, so TunnelFits can avoid every bridge and river already added.
            AddTunnels(rng, points, dimensions, features);
            return Build(points, dimensions, gridSlots, features);
        }

        /// <summary>
        /// Tries MaxAttempts random straight rivers across the loop's bounding box. One is kept
        /// only if it cuts the loop exactly twice, at steep angles, away from the start and from
        /// each other, and if no other point lies near its banks. Bridge decks are then raised in
        /// points, and two River features that share one river polyline are added.
        /// </summary>
        private static void TryRiver(Rng rng, List<float3> points, TrackDimensions dimensions, List<FeatureSpec> features)
        {
            int count = points.Count;
            var min = new float2(float.MaxValue, float.MaxValue);
            var max = new float2(float.MinValue, float.MinValue);
            foreach (float3 point in points)
            {
                min = math.min(min, point.xz);
                max = math.max(max, point.xz);
            }

            float2 centre = (min + max) * 0.5f;
            float halfExtent = math.cmax(max - min) * 0.5f;
            // Track points away from the bridges must be at least this far across from the river's
            // centre line.
            float bankClear = dimensions.HalfFootprint + RiverHalfWidth + 2f;

            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                // Half a turn of angles covers every line direction. The line is shifted sideways
                // by up to a quarter of the box's larger extent from its centre.
                float angle = rng.Range(0f, math.PI);
                float offset = rng.Range(-0.25f, 0.25f) * halfExtent;
                var along = new float2(math.cos(angle), math.sin(angle));
                var across = new float2(-along.y, along.x);
                float2 origin = centre + across * offset;

                var hits = new List<(int Index, float Sine)>();
                for (int i = 0; i < count; i++)
                {
                    float2 from = points[i].xz - origin;
                    float2 to = points[(i + 1) % count].xz - origin;
                    float sideFrom = math.dot(from, across);
                    float sideTo = math.dot(to, across);
                    // A segment counts when its endpoints lie on opposite sides of the line. A
                    // segment starting exactly on the line is not counted.
                    if (sideFrom != 0f && math.sign(sideFrom) != math.sign(sideTo))
                    {
                        float2 direction = math.normalizesafe(to - from);
                        // The stored value is the sine of the angle between river and track, where
                        // 1 is a square crossing.
                        hits.Add((i, math.abs(along.x * direction.y - along.y * direction.x)));
                    }
                }

                if (hits.Count != 2)
                    continue;

                bool ok = true;
                var spans = new int[2];
                for (int h = 0; h < 2 & ok; h++)
                {
                    var (index, sine) = hits[h];
                    if (sine < 0.7f)
                        ok = false;
                    // Crossings at a shallower angle get a longer deck. A square crossing gives 9
                    // + 3 = 12 units and sine 0.7 about 15.9. spans is the deck plus ramp in
                    // samples: for 12 it is ceil(47 / 2) = 24.
                    float deck = 9f / math.max(sine, 0.1f) + 3f;
                    spans[h] = (int)math.ceil((deck + RiverRamp) / Spacing);
                    float position = index * Spacing;
                    float reach = spans[h] * Spacing;
                    // Converts the index to distance, and the bridge plus its reach must then lie
                    // more than StartClear from both the start and the end of the path.
                    if (position < StartClear + reach || position > count * Spacing - StartClear - reach)
                        ok = false;
                }

                if (!ok)
                    continue;

                int gap = math.abs(hits[0].Index - hits[1].Index);
                gap = math.min(gap, count - gap);
                // The two bridges, taken round the short way, must be at least both spans plus 15
                // samples apart, so their ramps never merge.
                if (gap < spans[0] + spans[1] + 15)
                    continue;

                // Every point outside both bridge spans must stay bankClear across from the river
                // line, so the road neither runs along the bank nor touches it elsewhere.
                for (int i = 0; i < count & ok; i++)
                {
                    if (!Near(i, hits[0].Index, spans[0], count) && !Near(i, hits[1].Index, spans[1], count)
                        && math.abs(math.dot(points[i].xz - origin, across)) < bankClear)
                        ok = false;
                }

                if (!ok)
                    continue;

                for (int h = 0; h < 2; h++)
                {
                    var (index, sine) = hits[h];
                    float deck = 9f / math.max(sine, 0.1f) + 3f;
                    for (int o = -spans[h]; o <= spans[h]; o++)
                    {
                        int j = ((index + o) % count + count) % count;
                        float3 point = points[j];
                        // Bump gives RiverBridgeHeight over the deck and smoothly falls to 0
                        // across RiverRamp. max keeps any height the point already has.
                        point.y = math.max(point.y, Bump(math.abs(o * Spacing), RiverBridgeHeight, deck, RiverRamp));
                        points[j] = point;
                    }
                }

                // The river polyline runs well past the loop's box on both sides, at points every
                // 10 units, all at height 0.
                float riverReach = halfExtent + 170f + 40f;
                var river = new List<float3>();
                for (float s = -riverReach; s <= riverReach; s += 10f)
                {
                    float2 q = origin + along * s;
                    river.Add(new float3(q.x, 0f, q.y));
                }

                // The ranges may be negative or past count, and Build wraps them.
                for (int h = 0; h < 2; h++)
                    features.Add((TrackFeatureKind.River, hits[h].Index - spans[h], hits[h].Index + spans[h], RiverBridgeHeight, river, RiverHalfWidth));
                return;
            }
        }

        /// <summary>
        /// True when i is within span samples of center round the shorter way of an n-long loop.
        /// For n 500, center 2, span 5, i 498 gives distance 496, then 4, so it is true.
        /// </summary>
        private static bool Near(int i, int center, int span, int n)
        {
            int distance = math.abs(i - center);
            return math.min(distance, n - distance) <= span;
        }

        /// <summary>
        /// Draws 0, 1 or 2 tunnels with chances 25%, 50% and 25%. Each gets up to 20 random
        /// placements, and a tunnel that never fits is dropped without a retry later.
        /// </summary>
        private static void AddTunnels(Rng rng, List<float3> points, TrackDimensions dimensions, List<FeatureSpec> features)
        {
            int count = points.Count;
            float roll = rng.NextFloat();
            int tunnels = roll < 0.25f ? 0 : roll < 0.75f ? 1 : 2;
            float shell = dimensions.HalfFootprint + TunnelShell;
            for (int tunnel = 0; tunnel < tunnels; tunnel++)
            {
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    // Tunnel length in samples, from 60 to 110 units, so 30 to 55 samples.
                    int length = (int)(rng.Range(60f, 110f) / Spacing);
                    // The 35-sample offset and the bound of count minus length minus 70 keep the
                    // draw off the seam of the loop, where the start lies. The max(1, …) keeps the
                    // bound positive on very short loops.
                    int first = 35 + rng.NextInt(math.max(1, count - length - 70));
                    int last = first + length;
                    if (TunnelFits(points, first, last, shell, features))
                    {
                        features.Add((TrackFeatureKind.Tunnel, first, last, TunnelHeight, null, 0f));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A tunnel range fits only if the road in and around it is at ground level, it overlaps no
        /// existing feature, it keeps its shell away from any river, and no other part of the track
        /// passes close to it.
        /// </summary>
        private static bool TunnelFits(List<float3> points, int first, int last, float shell, List<FeatureSpec> features)
        {
            int count = points.Count;
            for (int i = first - 10; i <= last + 10; i++)
            {
                // Ten samples of margin on each side must also be flat, which keeps tunnels off
                // hills, ramps and bridge decks.
                if (points[(i % count + count) % count].y > 0.05f)
                    return false;
            }

            foreach (var feature in features)
            {
                // Ranges are compared with the same 10-sample margin, and Overlap handles ranges
                // that wrap past the seam.
                if (Overlap(first - 10, last + 10, feature.Item2, feature.Item3, count))
                    return false;
                if (feature.Item5 != null)
                {
                    for (int i = first; i <= last; i++)
                    {
                        // Only features with a path, which are rivers here, are tested. Each
                        // tunnel point must be farther than the shell plus the river's half-width
                        // from the river.
                        if (DistanceToPath(points[i % count].xz, feature.Item5) < shell + feature.Item6)
                            return false;
                    }
                }
            }

            // Points within half the tunnel length plus 40 samples along the loop are the tunnel's
            // own approach and are skipped. Any other point, checked every second sample, must be
            // at least shell + 16 from the tunnel.
            int separation = (last - first) / 2 + 40;
            for (int i = first; i <= last; i += 2)
            {
                for (int j = 0; j < count; j += 2)
                {
                    int offset = math.abs(j - i);
                    if (math.min(offset, count - offset) >= separation
                        && math.distance(points[i % count].xz, points[j].xz) < shell + 16f)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares [a0,a1] with [b0,b1] shifted back one loop, not shifted and shifted forward one
        /// loop, so wrapped ranges are caught. With n 500, [480,495] against [-20,30] overlaps
        /// after shifting by +500 to [480,530].
        /// </summary>
        private static bool Overlap(int a0, int a1, int b0, int b1, int n)
        {
            for (int shift = -n; shift <= n; shift += n)
            {
                if (a0 <= b1 + shift && b0 + shift <= a1)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Distance from p to a polyline in xz. p is projected onto each segment, the projection is
        /// clamped to its ends, and the smallest distance wins. A single-point path returns
        /// MaxValue.
        /// </summary>
        private static float DistanceToPath(float2 p, IReadOnlyList<float3> path)
        {
            float best = float.MaxValue;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                float2 start = path[i].xz;
                float2 segment = path[i + 1].xz - start;
                // The lengthsq floor avoids dividing by zero on repeated points.
                float t = math.saturate(math.dot(p - start, segment) / math.max(math.lengthsq(segment), 1e-06f));
                best = math.min(best, math.distance(p, start + segment * t));
            }

            return best;
        }

        /// <summary>
        /// Chooses between an organic polar loop (30%) and a pulley belt. In both cases the flat
        /// plan is handed to Relief to add hills and overpasses, and the organic branch falls back
        /// to a flat loop. After 120 failed belts the method returns GenerateV2 instead. A river is
        /// tried only where no overpass exists, and tunnels are added last.
        /// </summary>
        private static TrackLayout GenerateV3(TrackSeed seed, TrackDimensions dimensions, int gridSlots, out GenerationReport report, float relief = 1f)
        {
            var rng = Rng.For((ulong)seed.Seed, "layout3");
            float target = TargetLength(seed.Params);
            float twist = seed.Params.Twistiness / 255f;
            float minGap = 2f * dimensions.HalfFootprint + 4f;
            var features = new List<FeatureSpec>();

            bool organic = rng.NextFloat() < OrganicChanceV3;
            float topologyRoll = rng.NextFloat();
            // Longer targets shift the topology roll toward more crossings. At target 1100,
            // longness is 0.5, so the thresholds become 0.35, 0.75 and 0.97. Targets under 850
            // never get crossings.
            float longness = math.saturate((target - 800f) / 600f);
            int loops = target < 850f ? 0
                : topologyRoll < 0.45f - 0.2f * longness ? 0
                : topologyRoll < 0.85f - 0.2f * longness ? 1
                : topologyRoll < 0.97f ? 2 : 3;
            float hillRoll = rng.NextFloat();
            // Hill counts 0–3 come with chances 30%, 35%, 25% and 10%. A relief above 1 adds two
            // or three more.
            int hills = hillRoll < 0.3f ? 0 : hillRoll < 0.65f ? 1 : hillRoll < 0.9f ? 2 : 3;
            if (relief > 1f)
                hills += 2 + (hillRoll < 0.5f ? 1 : 0);

            List<float3> points = null;
            report = default;
            if (organic)
            {
                var loop = LoopPoints(seed, dimensions, out report);
                var plan = new List<float2>(loop.Count);
                foreach (float3 point in loop)
                    plan.Add(point.xz);
                // Each failed Relief drops one hill every two tries: hills, hills, hills-1,
                // hills-1, and so on. A count at or below 0 means no hills. With no crossings,
                // Relief adds no features.
                for (int attempt = 0; attempt < 6 && points == null; attempt++)
                    points = Relief(rng, plan, 0, new List<(int A, int B, float Sine)>(), hills - attempt / 2, minGap, features, relief);
                if (points == null)
                    points = loop;
                if (rng.NextFloat() < RiverChanceV3)
                    RiverIfClear(rng, points, dimensions, features, minGap);
            }
            else
            {
                for (int attempt = 0; attempt < 120 && points == null; attempt++)
                {
                    // A failed Relief may already have added overpass features, so the list is
                    // cleared on each attempt.
                    features.Clear();
                    // After 60 attempts fewer crossings are accepted: loops-1 for attempts 60–89
                    // and loops-2 for attempts 90–119, never below 0.
                    int wanted = attempt < 60 ? loops : math.max(0, loops - 1 - (attempt - 60) / 30);
                    var belt = Belt.Draw(rng, twist, wanted);
                    var plan = belt.Fit(target, out var straights, out var sweeps);
                    if (plan == null || !belt.Valid(straights, sweeps))
                        continue;

                    var crossings = Crossings(plan);
                    // The planned crossings must match exactly, so a belt that crosses itself by
                    // accident, or fails to cross, is rejected.
                    if (crossings.Count != wanted)
                        continue;

                    bool ok = true;
                    // Every crossing needs a sine of at least 0.64, about 40 degrees or more.
                    foreach (var crossing in crossings)
                        ok &= crossing.Sine >= 0.64f;
                    if (!ok)
                        continue;

                    int longest = 0;
                    for (int i = 1; i < straights.Count; i++)
                    {
                        if (straights[i].Length > straights[longest].Length)
                            longest = i;
                    }

                    // The longest straight holds the start and must be at least 90 units.
                    if (straights[longest].Length < 90f)
                        continue;

                    // The start lies min(62, length − 25) units into the longest straight. For a
                    // 100-unit straight that is 62, so 31 samples past its first point, wrapped
                    // into the plan.
                    int start = (straights[longest].Start + (int)(math.min(62f, straights[longest].Length - 25f) / Spacing)) % plan.Count;
                    foreach (var crossing in crossings)
                    {
                        // Both strands of every crossing must be at least 140 units, 70 samples,
                        // from the start.
                        if (math.min(Cyclic(crossing.A, start, plan.Count), Cyclic(crossing.B, start, plan.Count)) * Spacing < 140f)
                            ok = false;
                    }

                    if (!ok)
                        continue;

                    points = Relief(rng, plan, start, crossings, hills, minGap, features, relief);
                    if (points != null)
                        report = new GenerationReport(attempt + 1, false, MinPulleyRadius, minGap);
                }

                if (points == null)
                    return GenerateV2(seed, dimensions, gridSlots, out report);
                // The river roll is always drawn. The river is tried only if no overpass feature
                // was added.
                if (rng.NextFloat() < RiverChanceV3 && features.Count == 0)
                    RiverIfClear(rng, points, dimensions, features, minGap);
            }

            AddTunnels(rng, points, dimensions, features);
            return Build(points, dimensions, gridSlots, features);
        }

        /// <summary>
        /// Runs TryRiver on points. If a river was added but the raised loop then fails Check with
        /// Clearance, points and features are restored to their earlier state.
        /// </summary>
        private static void RiverIfClear(Rng rng, List<float3> points, TrackDimensions dimensions, List<FeatureSpec> features, float minGap)
        {
            // The list is copied because TryRiver changes heights in place.
            var backup = new List<float3>(points);
            int before = features.Count;
            TryRiver(rng, points, dimensions, features);
            if (features.Count == before || Check(points, minGap, out _, out _, Clearance))
                return;

            points.Clear();
            points.AddRange(backup);
            features.RemoveRange(before, features.Count - before);
        }

        /// <summary>
        /// Index distance round an n-long loop the shorter way. With n 500, a 10 and b 490 give
        /// 480, then min(480, 20) = 20.
        /// </summary>
        private static int Cyclic(int a, int b, int n)
        {
            int offset = math.abs(a - b) % n;
            return math.min(offset, n - offset);
        }

        /// <summary>
        /// Smoothstep 3t² − 2t³ on t clamped to [0,1]. Its steepest slope is 1.5, at t 0.5.
        /// </summary>
        private static float Smooth(float t)
        {
            t = math.saturate(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Height profile at distance x from a centre: flat at height across the plateau, then a
        /// smooth fall to 0 over ramp. With height 8, plateau 10 and ramp 80, x 50 gives t 0.5 and
        /// a height of 4.
        /// </summary>
        private static float Bump(float x, float height, float plateau, float ramp)
        {
            if (x <= plateau)
                return height;
            return height * (1f - Smooth((x - plateau) / ramp));
        }

        /// <summary>
        /// Lifts a flat closed plan into 3D. Hill bumps and overpass decks are combined by max, and
        /// the plan is rejected (null) if the start area is not flat, any step is too steep, or
        /// Check fails. The result is rotated so index 0 is path[start], and overpass features are
        /// stored relative to that start.
        /// </summary>
        private static List<float3> Relief(Rng rng, List<float2> path, int start, List<(int A, int B, float Sine)> crossings, int hillCount, float minGap, List<FeatureSpec> features, float relief = 1f)
        {
            int count = path.Count;
            var heights = new float[count];
            float maxHill = MaxHillHeight * relief;
            // Relief scales hill height fully but caps grade and step growth at 1.6×.
            float grade = MaxHillGrade * math.min(relief, 1.6f);
            float maxStep = 0.2f * math.min(relief, 1.6f);

            var hills = new List<(int Centre, float Height, float Plateau, float Ramp)>();
            for (int i = 0; i < hillCount; i++)
            {
                float height = rng.Range(4f, maxHill);
                float plateau = rng.Range(0f, 100f);
                // Because smoothstep peaks at slope 1.5, a ramp of 1.5 × height / grade keeps the
                // hill's steepest part at grade. A 16-high hill at grade 0.13 gets a ramp of about
                // 184.6, and small hills get at least 60.
                float ramp = math.max(60f, 1.5f * height / grade);
                int centre = rng.NextInt(count);
                // A hill is kept only if its whole profile, plus an overpass ramp's worth, stays
                // away from the start. With plateau 50 and ramp 100 the centre must be more than
                // 230 units away, 115 samples.
                if (Cyclic(centre, start, count) * Spacing > plateau + ramp + OverpassRamp)
                    hills.Add((centre, height, plateau, ramp));
            }

            foreach (var hill in hills)
            {
                for (int i = 0; i < count; i++)
                    heights[i] = math.max(heights[i], Bump(Cyclic(i, hill.Centre, count) * Spacing, hill.Height, hill.Plateau, hill.Ramp));
            }

            // Copy of the hill heights alone, so a deck's ground level comes from terrain and not
            // from other decks.
            var terrain = (float[])heights.Clone();
            foreach (var crossing in crossings)
            {
                int over, under;
                // The strand reached later from the start, counting cyclically, is raised, and on
                // a tie B is raised.
                if (Cyclic(crossing.A, start, count) <= Cyclic(crossing.B, start, count))
                {
                    over = crossing.B;
                    under = crossing.A;
                }
                else
                {
                    over = crossing.A;
                    under = crossing.B;
                }

                // Shallower crossings need a longer flat deck. The sine is floored at 0.3. With
                // minGap 14 and a square crossing the deck is 19 units.
                float deck = minGap / math.max(crossing.Sine, 0.3f) + 5f;
                float ground = 0f;
                // Highest terrain under the lower strand over half the deck plus two samples each
                // side. A 19-unit deck gives (int)9.5 = 9, so offsets -11 to 11.
                for (int o = -(int)(deck / Spacing) - 2; o <= (int)(deck / Spacing) + 2; o++)
                    ground = math.max(ground, terrain[((under + o) % count + count) % count]);

                float height = ground + OverpassHeight;
                // Same 1.5 × height / grade rule, at grade 0.15, with OverpassRamp as a floor. A
                // height of 8 gives 80, and a height of 12 over a hill gives 120.
                float ramp = math.max(OverpassRamp, 1.5f * height / 0.15f);
                // The raised deck, its ramp and 60 more units must fit before the start. With deck
                // 19 and ramp 80 the over strand must be at least 159 units away.
                if (Cyclic(over, start, count) * Spacing < deck + ramp + 60f)
                    return null;

                for (int i = 0; i < count; i++)
                    heights[i] = math.max(heights[i], Bump(Cyclic(i, over, count) * Spacing, height, deck, ramp));

                int half = (int)math.ceil((deck + ramp) / Spacing);
                // The range spans deck plus ramp each side of the over index, with half = ceil(99
                // / 2) = 50 for the example above. Subtracting start matches the rotated output,
                // and Build wraps negative values.
                features.Add((TrackFeatureKind.Overpass, over - half - start, over + half - start, height, null, 0f));
            }

            // The road from 40 samples before the start to 30 after, 80 units back and 60 ahead,
            // must lie at ground level.
            for (int o = -40; o <= 30; o++)
            {
                if (heights[((start + o) % count + count) % count] > 0.01f)
                    return null;
            }

            for (int i = 0; i < count; i++)
            {
                // Rejects any step steeper than maxStep. At relief 1, neighbours may differ by at
                // most 0.2 × 2 = 0.4 in height.
                if (math.abs(heights[(i + 1) % count] - heights[i]) / Spacing > maxStep)
                    return null;
            }

            var result = new List<float3>(count);
            for (int i = 0; i < count; i++)
            {
                int j = (start + i) % count;
                result.Add(new float3(path[j].x, heights[j], path[j].y));
            }

            // Clearance lets the raised deck pass over the lower strand in the gap test.
            if (!Check(result, minGap, out _, out _, Clearance))
                return null;
            return result;
        }

        /// <summary>
        /// Finds every place where the closed plan crosses itself. Segments closer than 10 samples
        /// along the loop, in either direction, are not compared. Each crossing is stored once as
        /// (earlier index, later index, sine of the crossing angle).
        /// </summary>
        private static List<(int A, int B, float Sine)> Crossings(List<float2> path)
        {
            int count = path.Count;
            var result = new List<(int A, int B, float Sine)>();
            for (int i = 0; i < count; i++)
            {
                float2 a0 = path[i];
                float2 a1 = path[(i + 1) % count];
                for (int j = i + 10; j < count; j++)
                {
                    if (count - (j - i) < 10)
                        continue;

                    float2 b0 = path[j];
                    // Quick reject: segments whose starts are more than 6 units apart (36 squared)
                    // cannot meet at Spacing-sized steps.
                    if (math.distancesq(a0, b0) > 36f)
                        continue;

                    float2 b1 = path[(j + 1) % count];
                    float2 da = a1 - a0;
                    float2 db = b1 - b0;
                    float cross = da.x * db.y - da.y * db.x;
                    if (math.abs(cross) < 1e-06f)
                        continue;

                    float2 delta = b0 - a0;
                    // s and u locate the intersection along each segment. The half-open ranges
                    // keep a crossing through a shared endpoint from being counted twice.
                    float s = (delta.x * db.y - delta.y * db.x) / cross;
                    float u = (delta.x * da.y - delta.y * da.x) / cross;
                    if (s >= 0f && s < 1f && u >= 0f && u < 1f)
                        result.Add((i, j, math.abs(cross) / (math.length(da) * math.length(db))));
                }
            }

            return result;
        }

        /// <summary>
        /// Seeded polar shape: unit radius plus a few cosine harmonics, stretched by Aspect.
        /// </summary>
        private sealed class Shape
        {
            public int[] Harmonics;
            public float[] Amplitudes;
            public float[] Phases;
            public float Aspect;

            public static Shape Circle => new Shape
            {
                Harmonics = new int[0],
                Amplitudes = new float[0],
                Phases = new float[0],
                Aspect = 1f
            };

            /// <summary>
            /// Harmonics are drawn from the pool without repeats, and 3 and 4 appear twice so they
            /// come up more often. Amplitudes fall off as 1/√h and are then normalised to sum to
            /// total, which rises with Twistiness from 0.08 to 0.62.
            /// </summary>
            public static Shape Draw(TrackSeed seed)
            {
                var rng = Rng.For((ulong)seed.Seed, "layout");
                int count = 2 + rng.NextInt(3);
                var harmonics = new int[count];
                var pool = new List<int> { 2, 3, 3, 4, 4, 5, 6 };
                for (int i = 0; i < count; i++)
                {
                    harmonics[i] = pool[rng.NextInt(pool.Count)];
                    int picked = harmonics[i];
                    pool.RemoveAll(h => h == picked);
                }

                float total = math.lerp(0.08f, 0.62f, seed.Params.Twistiness / 255f);
                var amplitudes = new float[count];
                var phases = new float[count];
                float sum = 0f;
                for (int i = 0; i < count; i++)
                {
                    amplitudes[i] = rng.Range(0.4f, 1f) / math.sqrt((float)harmonics[i]);
                    phases[i] = rng.Range(0f, TwoPi);
                    sum += amplitudes[i];
                }

                for (int i = 0; i < count; i++)
                    amplitudes[i] *= total / sum;

                return new Shape
                {
                    Harmonics = harmonics,
                    Amplitudes = amplitudes,
                    Phases = phases,
                    Aspect = rng.Range(0.7f, 1.4f)
                };
            }

            /// <summary>
            /// Because the amplitudes sum to at most 0.62, an amplitudeScale of at most 1 keeps the
            /// radius at least 0.38, so the curve never passes through its centre.
            /// </summary>
            public float Radius(float theta, float amplitudeScale)
            {
                float radius = 1f;
                for (int i = 0; i < Harmonics.Length; i++)
                    radius += amplitudeScale * Amplitudes[i] * math.cos(Harmonics[i] * theta + Phases[i]);
                return radius;
            }
        }

        /// <summary>
        /// Figure-eight plan: two wobbly circular lobes joined by two straights that cross at the
        /// origin at an angle of twice alpha. The falling straight is raised where it passes over
        /// the rising one.
        /// </summary>
        private sealed class FigureEight
        {
            private float _r1;
            private float _r2;
            private float _alpha;
            private float _rotation;
            private readonly int[][] _harmonics = new int[2][];
            private readonly float[][] _amplitudes = new float[2][];
            private readonly float[][] _phases = new float[2][];

            /// <summary>
            /// Lobe radii vary by ±20% and alpha is 34–44 degrees. Each lobe gets two distinct
            /// harmonics from 2–5, with amplitudes normalised to a total from 0.03 to 0.22 as
            /// Twistiness rises.
            /// </summary>
            public static FigureEight Draw(Rng rng, TrackParams parameters)
            {
                var eight = new FigureEight
                {
                    _r1 = rng.Range(0.8f, 1.2f),
                    _r2 = rng.Range(0.8f, 1.2f),
                    _alpha = math.radians(rng.Range(34f, 44f)),
                    _rotation = rng.Range(0f, TwoPi)
                };
                float total = math.lerp(0.03f, 0.22f, parameters.Twistiness / 255f);
                for (int lobe = 0; lobe < 2; lobe++)
                {
                    var pool = new List<int> { 2, 3, 4, 5 };
                    eight._harmonics[lobe] = new int[2];
                    eight._amplitudes[lobe] = new float[2];
                    eight._phases[lobe] = new float[2];
                    float sum = 0f;
                    for (int h = 0; h < 2; h++)
                    {
                        int pick = rng.NextInt(pool.Count);
                        eight._harmonics[lobe][h] = pool[pick];
                        pool.RemoveAt(pick);
                        eight._amplitudes[lobe][h] = rng.Range(0.4f, 1f) / math.sqrt((float)eight._harmonics[lobe][h]);
                        eight._phases[lobe][h] = rng.Range(0f, TwoPi);
                        sum += eight._amplitudes[lobe][h];
                    }

                    for (int h = 0; h < 2; h++)
                        eight._amplitudes[lobe][h] *= total / sum;
                }

                return eight;
            }

            /// <summary>
            /// Returns the loop resampled at Spacing to targetLength, rotated about Y, with a
            /// height bump over the upper crossing. first and last are the sample indices bounding
            /// that overpass. It returns null when there is no room for the start on the rising
            /// straight.
            /// </summary>
            public List<float3> Sample(float amplitudeScale, float targetLength, float minGap, out int first, out int last)
            {
                first = last = 0;
                float sinA = math.sin(_alpha);
                float cosA = math.cos(_alpha);
                // A centre r/sin(alpha) from the origin puts a line through the origin at angle
                // alpha exactly r from that centre, so both straights are tangent to both lobes.
                // Each tangent point is left·cos(alpha) or right·cos(alpha) from the origin.
                float left = _r1 / sinA;
                float right = _r2 / sinA;
                var leftCentre = new float2(-left, 0f);
                var rightCentre = new float2(right, 0f);
                var rising = new float2(cosA, sinA);
                var falling = new float2(cosA, -sinA);
                float2 risingStart = -left * cosA * rising;
                float2 risingEnd = right * cosA * rising;
                float2 fallingStart = right * cosA * falling;
                float2 fallingEnd = -left * cosA * falling;

                float crossingHigh;
                float plateau;
                var raw = new List<float2>();
                var marks = new List<int>();

                void Line(float2 from, float2 to)
                {
                    marks.Add(raw.Count);
                    // Points along a straight in unit space at about 120 per unit, at least 8. The
                    // count only sets the accuracy of the later resampling.
                    int steps = math.max(8, (int)(math.distance(from, to) * 120f));
                    for (int s = 0; s < steps; s++)
                        raw.Add(math.lerp(from, to, (float)s / (float)steps));
                }

                void Arc(float2 center, float radius, float from, float sweep, int lobe)
                {
                    marks.Add(raw.Count);
                    for (int s = 0; s < 900; s++)
                    {
                        float t = s / 900f;
                        // The squared-sine envelope is zero at both ends of the arc, so each lobe
                        // meets its straights at exactly the lobe radius.
                        float envelope = math.sin(math.PI * t);
                        float wobble = 0f;
                        for (int h = 0; h < 2; h++)
                            wobble += _amplitudes[lobe][h] * math.sin(_harmonics[lobe][h] * math.PI * t + _phases[lobe][h]);
                        float r = radius * (1f + amplitudeScale * envelope * envelope * wobble);
                        float angle = from + sweep * t;
                        raw.Add(center + r * new float2(math.cos(angle), math.sin(angle)));
                    }
                }

                float Height(float travelled)
                {
                    return Bump(math.abs(travelled - crossingHigh), OverpassHeight, plateau, OverpassRamp);
                }

                // Order of pieces: rising straight, right lobe clockwise, falling straight, left
                // lobe anticlockwise. marks records where each piece begins.
                Line(risingStart, risingEnd);
                Arc(rightCentre, _r2, 1.5707964f + _alpha, -(math.PI + 2f * _alpha), 1);
                Line(fallingStart, fallingEnd);
                Arc(leftCentre, _r1, 1.5707964f - _alpha, math.PI + 2f * _alpha, 0);

                int rawCount = raw.Count;
                var along = new float[rawCount + 1];
                for (int i = 0; i < rawCount; i++)
                    along[i + 1] = along[i] + math.distance(raw[i], raw[(i + 1) % rawCount]);

                float scale = targetLength / along[rawCount];
                float length = along[rawCount] * scale;
                // lowCrossing is the distance from the path's beginning to the origin on the
                // rising straight. crossingHigh is the start of the falling straight (marks[2])
                // plus its run to the origin.
                float lowCrossing = left * cosA * scale;
                float lineEnd = (left + right) * cosA * scale;
                crossingHigh = along[marks[2]] * scale + right * cosA * scale;

                float startOffset;
                // The start is preferred 22 units before the low crossing, which needs 55 units
                // behind it. Otherwise it goes 58 units after the crossing, which needs 73 units
                // of straight left.
                if (lowCrossing - 22f >= 55f)
                    startOffset = lowCrossing - 22f;
                else if (lineEnd - lowCrossing >= 73f)
                    startOffset = lowCrossing + 58f;
                else
                    return null;

                // The straights cross at an angle of 2·alpha, so the deck plateau lengthens as
                // that angle narrows. With alpha 40 and minGap 14 the plateau is about 19.2.
                plateau = minGap / math.sin(2f * _alpha) + 5f;
                int samples = (int)math.round(length / Spacing);
                float step = length / samples;
                var rotation = quaternion.RotateY(_rotation);
                var points = new List<float3>(samples);
                int segment = 0;
                for (int i = 0; i < samples; i++)
                {
                    // Walks once round the loop starting at startOffset and wrapping at length.
                    float travelled = (startOffset + i * step) % length;
                    float rawDistance = travelled / scale;
                    // After a wrap the raw distance falls below the current segment, so the search
                    // restarts from the first segment.
                    if (i == 0 || rawDistance < along[segment])
                        segment = 0;
                    while (segment < rawCount - 1 && along[segment + 1] < rawDistance)
                        segment++;

                    float span = along[segment + 1] - along[segment];
                    float t = span > 0f ? (rawDistance - along[segment]) / span : 0f;
                    float2 flat = math.lerp(raw[segment], raw[(segment + 1) % rawCount], t) * scale;
                    points.Add(math.mul(rotation, new float3(flat.x, Height(travelled), flat.y)));
                }

                float reach = plateau + OverpassRamp;
                // Turns the overpass reach either side of crossingHigh into sample indices counted
                // from the start.
                first = (int)math.round(((crossingHigh - reach - startOffset) % length + length) % length / step);
                last = (int)math.round(((crossingHigh + reach - startOffset) % length + length) % length / step);
                return points;
            }
        }

        /// <summary>
        /// Closed belt around pulleys joined by tangent straights. A turn of 1 wraps a pulley with
        /// increasing angle, and -1 wraps it the other way, which makes the belt cross itself.
        /// </summary>
        private sealed class Belt
        {
            private readonly List<float2> _centers = new List<float2>();
            private readonly List<float> _radii = new List<float>();
            private readonly List<int> _turns = new List<int>();

            public static Belt Draw(Rng rng, float twist, int loops)
            {
                // Twist allows more pulleys. There are always at least 3, and at least 3 + loops
                // when loops are requested.
                int count = 3 + rng.NextInt(2 + (int)math.round(twist * 2f));
                if (loops > 0)
                    count = math.max(count, 3 + loops);

                float phase = rng.Range(0f, TwoPi);
                float aspect = rng.Range(0.6f, 1.6f);
                var centers = new float2[count];
                var radii = new float[count];
                var turns = new int[count];
                for (int i = 0; i < count; i++)
                {
                    // Centres sit on a jittered ring of radius 0.8–1.2, stretched by aspect. They
                    // are in unit space and are scaled later in Sample, while radii stay in track
                    // units.
                    float angle = phase + TwoPi * (i + rng.Range(-0.25f, 0.25f)) / count;
                    float distance = rng.Range(0.8f, 1.2f);
                    centers[i] = new float2(math.cos(angle) * distance * math.sqrt(aspect), math.sin(angle) * distance / math.sqrt(aspect));
                    radii[i] = rng.Range(MinPulleyRadius, 75f - 35f * twist);
                    turns[i] = 1;
                }

                var order = new List<int>();
                // Insertion at random positions gives a random order for picking pulleys to
                // reverse.
                for (int i = 0; i < count; i++)
                    order.Insert(rng.NextInt(order.Count + 1), i);

                var reversed = new List<int>();
                foreach (int index in order)
                {
                    // A pulley is reversed only if neither ring neighbour already is, and picking
                    // stops once loops have been reversed.
                    if (reversed.Count == loops)
                        break;

                    bool adjacent = false;
                    foreach (int other in reversed)
                        adjacent |= math.abs(index - other) == 1 || math.abs(index - other) == count - 1;

                    if (!adjacent)
                    {
                        reversed.Add(index);
                        turns[index] = -1;
                        // Reversed pulleys move outward and shrink to 30–38.
                        centers[index] *= rng.Range(1.3f, 1.6f);
                        radii[index] = rng.Range(MinPulleyRadius, 38f);
                    }
                }

                var belt = new Belt();
                for (int i = 0; i < count; i++)
                {
                    belt.Add(centers[i], radii[i], turns[i]);
                    int next = (i + 1) % count;
                    // Between two non-reversed neighbours an extra reversed pulley may be added
                    // just inside their midpoint. This adds an inward bend and not a crossing, and
                    // it happens more often with twist.
                    if (turns[i] >= 0 && turns[next] >= 0 && rng.NextFloat() < 0.15f + 0.4f * twist)
                    {
                        float2 middle = (centers[i] + centers[next]) * 0.5f;
                        float2 inward = -math.normalizesafe(middle);
                        belt.Add(middle + inward * rng.Range(0.12f, 0.35f), rng.Range(MinPulleyRadius, 45f), -1);
                    }
                }

                return belt;
            }

            private void Add(float2 center, float radius, int turn)
            {
                _centers.Add(center);
                _radii.Add(radius);
                _turns.Add(turn);
            }

            /// <summary>
            /// Rejects arcs nearly absent or wrapping more than about 5.3 radians, and straights
            /// shorter than 20 units.
            /// </summary>
            public bool Valid(List<(int Start, float Length)> straights, List<float> sweeps)
            {
                foreach (float sweep in sweeps)
                {
                    if (sweep < 0.12f || sweep > 5.3f)
                        return false;
                }

                foreach (var straight in straights)
                {
                    if (straight.Length < 20f)
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Scales the centre spacing until the belt length is within 4% of target, for up to
            /// six tries. Only the straights grow with scale, so the correction applies the
            /// remaining target to the straights alone.
            /// </summary>
            public List<float2> Fit(float target, out List<(int Start, float Length)> straights, out List<float> sweeps)
            {
                straights = null;
                sweeps = null;
                float scale = target / 5.6548667f;
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    var points = Sample(scale, out straights, out sweeps);
                    if (points == null)
                    {
                        // Sample fails when pulleys overlap at this scale, so the centres are
                        // spread further apart.
                        scale *= 1.25f;
                        continue;
                    }

                    float length = points.Count * Spacing;
                    if (math.abs(length - target) / target < 0.04f)
                        return points;

                    float arcs = 0f;
                    for (int i = 0; i < _radii.Count; i++)
                        arcs += _radii[i] * sweeps[i];

                    float lines = length - arcs;
                    if (lines < 1f)
                        return null;
                    scale *= math.max(0.3f, (target - arcs) / lines);
                }

                return null;
            }

            /// <summary>
            /// Builds the belt at a given scale. Each straight runs from one pulley's exit point to
            /// the next pulley's entry point, and each arc runs from entry to exit in the pulley's
            /// turn direction. Both are sampled near Spacing, and each straight is recorded by its
            /// first index and length.
            /// </summary>
            private List<float2> Sample(float scale, out List<(int Start, float Length)> straights, out List<float> sweeps)
            {
                int count = _centers.Count;
                straights = new List<(int Start, float Length)>(count);
                sweeps = new List<float>(count);
                var exits = new float2[count];
                var entries = new float2[count];
                var lengths = new float[count];
                for (int i = 0; i < count; i++)
                {
                    int next = (i + 1) % count;
                    float2 from = _centers[i] * scale;
                    float2 to = _centers[next] * scale;
                    // Signed difference of the two radii across the belt line. Same turn
                    // directions give an outer tangent, and opposite ones give a crossing tangent.
                    float offset = _turns[next] * _radii[next] - _turns[i] * _radii[i];
                    float2 delta = to - from;
                    float distance = math.length(delta);
                    // No such tangent exists when the centres are no farther apart than the
                    // offset.
                    if (distance <= math.abs(offset) + 0.001f)
                        return null;

                    // Tangent length by Pythagoras. The angle tilts the centre-to-centre direction
                    // by the offset so the line touches both circles.
                    float tangent = math.sqrt(distance * distance - offset * offset);
                    float angle = math.atan2(delta.y, delta.x) - math.atan2(offset, tangent);
                    var normal = new float2(-math.sin(angle), math.cos(angle));
                    exits[i] = from - _turns[i] * _radii[i] * normal;
                    entries[next] = to - _turns[next] * _radii[next] * normal;
                    lengths[i] = tangent;
                }

                var points = new List<float2>();
                for (int i = 0; i < count; i++)
                {
                    float2 centre = _centers[i] * scale;
                    float2 toEntry = entries[i] - centre;
                    float2 toExit = exits[i] - centre;
                    float from = math.atan2(toEntry.y, toEntry.x);
                    // Wraps the angle from entry to exit in the turn direction, and C# % keeps the
                    // sign, so negative results are lifted into [0, 2π). With turn -1, entry 0.5
                    // and exit 0.2 give a sweep of 0.3.
                    float sweep = (math.atan2(toExit.y, toExit.x) - from) * _turns[i] % TwoPi;
                    if (sweep < 0f)
                        sweep += TwoPi;
                    sweeps.Add(sweep);

                    // Arc steps are about arc length / Spacing, at least 1, so the belt length is
                    // close to point count × Spacing.
                    int arcSteps = math.max(1, (int)math.round(_radii[i] * sweep / Spacing));
                    for (int s = 0; s < arcSteps; s++)
                    {
                        float angle = from + _turns[i] * sweep * s / arcSteps;
                        points.Add(centre + _radii[i] * new float2(math.cos(angle), math.sin(angle)));
                    }

                    int lineSteps = math.max(1, (int)math.round(lengths[i] / Spacing));
                    // Records the index where this straight begins, which GenerateV3 uses to place
                    // the start.
                    straights.Add((points.Count, lengths[i]));
                    for (int s = 0; s < lineSteps; s++)
                        points.Add(math.lerp(exits[i], entries[(i + 1) % count], (float)s / (float)lineSteps));
                }

                return points;
            }
        }
    }
}
