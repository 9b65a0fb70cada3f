/*
 * Builds the round no-go zones used for placing decor, and picks, sizes and builds the optional
 * lake inside the circuit. Blockers fills a list of circles from structure features, side pockets
 * and raised track, and it records river paths in _rivers. LakeSpot reads _blockers, so _blockers
 * must be filled first; FindLakeSpot does this, while InnerLake relies on it already being set.
 * BuildLake adds the lake's own circle, so later Blocked tests steer decor around the water.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Track
{
    public static partial class DecorBuilder
    {
        // Zones bâties : place saturée.
        private static List<(float2 c, float r)> Blockers(TrackLayout layout, float wallLine)
        {
            // Each entry is a centre on the ground plane and a radius; _rivers is reset here as
            // well, so each call starts with no rivers.
            var list = new List<(float2 c, float r)>();
            _rivers = new List<IReadOnlyList<float3>>();
            foreach (var f in layout.Features)
            {
                if (f.Kind == TrackFeatureKind.Structure)
                {
                    float seg = 6f;
                    // A structure that wraps past the start gets its end shifted by the track
                    // length: Start 950, End 30 and Length 1000 give b = 1030.
                    float a = f.Start, b = f.End >= f.Start ? f.End : f.End + layout.Length;
                    // Samples run every 6 m from one step before the start to one step after the
                    // end, 944 to 1034 in the example above, so the circles overlap past both
                    // ends.
                    for (float d = a - seg; d <= b + seg; d += seg)
                        list.Add((layout.PositionAt(d).xz, wallLine + 14f));
                }
                else if (f.Kind == TrackFeatureKind.River && f.Path != null && !_rivers.Contains(f.Path))
                    _rivers.Add(f.Path);
            }
            // Les enclaves sont d'anciens parterres : rien ne doit y repousser au prochain passage.
            if (layout.HasPockets)
                for (int bi = 0; bi < layout.Points.Count; bi += 3)
                    for (int s = -1; s <= 1; s += 2)
                    {
                        // Only every third control point is tested, once on each side (s = -1 and
                        // s = 1); a non-positive size means there is no pocket on that side.
                        float p = layout.Pocket(bi, s);
                        if (p <= 0f) continue;
                        float n = layout.Points.Count;
                        // The neighbour indices wrap around, so with 30 points, bi = 0 uses points
                        // 29 and 1 to get its direction.
                        int a = (int)(bi - 1 + n) % (int)n, b = (int)(bi + 1) % (int)n;
                        float3 fwd = math.normalizesafe(layout.Points[b] - layout.Points[a]);
                        float3 right = math.normalizesafe(math.cross(new float3(0, 1, 0), fwd));
                        float rad = p * 0.5f;
                        // A pocket of size 20 gives rad 10, centred wallLine + 10 out to that
                        // side, with a blocking radius of 11.5.
                        list.Add(((layout.Points[bi] + right * s * (wallLine + rad)).xz, rad + 1.5f));
                    }
            // Voie surélevée : le sol dessous reste libre, d'autant plus large qu'elle est haute.
            var pts = layout.Points;
            for (int n = 0; n < pts.Count; n += 3)
                if (pts[n].y > 0.5f)
                    list.Add((pts[n].xz, wallLine + 1.6f * pts[n].y + 2f));
            return list;
        }

        private static void InnerLake(TrackLayout layout, TrackTheme theme, Transform root, float wallLine)
        {
            if (theme.LakeWater == null) return;
            var spot = LakeSpot(layout, wallLine);
            if (spot == null) return;
            float2 center = spot.Value.Item1;
            float free = spot.Value.Item2;
            // A lake with enough room is still skipped when WantsLake rejects it.
            if (!WantsLake(layout, free)) return;
            int t = 0;
            Debug.Log($"Lac : centre ({center.x:0}, {center.y:0}), place {free:0} m, abscisse la plus proche {layout.Project(new float3(center.x, 0f, center.y), ref t):0} m");
            BuildLake(layout, theme, root, center, free);
        }

        private static bool WantsLake(TrackLayout layout, float free)
        {
            // Room above AlwaysLakeRoom always gives a lake; otherwise a random draw, using a
            // value derived from the layout hash, is compared with LakeChance.
            return free > AlwaysLakeRoom || new Rng(layout.Hash ^ 500965u).NextFloat() < LakeChance;
        }

        /// <summary>Le lac de ce circuit s'il y en a un — sans le construire.</summary>
        public static bool HasLake(TrackLayout layout, float wallLine)
        {
            var spot = FindLakeSpot(layout, wallLine);
            return spot != null && WantsLake(layout, spot.Value.Item2);
        }

        /// <summary>L'amorce du lac : le point intérieur au circuit qui a le plus de place,
        /// loin de la voie et des zones bloquées.</summary>
        public static (float2 c, float free)? FindLakeSpot(TrackLayout layout, float wallLine)
        {
            // Rebuilds the blockers, and with them _rivers, before the search that reads them.
            _blockers = Blockers(layout, wallLine);
            return LakeSpot(layout, wallLine);
        }

        private static (float2 c, float free)? LakeSpot(TrackLayout layout, float wallLine)
        {
            float2 lo = default, hi = default;
            layout.Bounds(ref lo, ref hi);
            var pts = layout.Points;
            float2 best = float2.zero; float bestFree = 0f;
            const float step = 8f;
            // Tests the centres of an 8 m grid over the layout bounds and keeps only points inside
            // the loop.
            for (float x = lo.x + step * 0.5f; x < hi.x; x += step)
                for (float y = lo.y + step * 0.5f; y < hi.y; y += step)
                {
                    float2 p = new float2(x, y);
                    if (!Inside(pts, p)) continue;
                    // Free room is the distance to the centreline minus wallLine and an 8 m
                    // margin, then cut by each blocker's edge less 4 m. Distance 60 and wallLine
                    // 10 give 42; a blocker 30 m away with radius 20 lowers this to 6.
                    float free = layout.DistanceToCenterline(new float3(x, 0, y)) - wallLine - 8f;
                    foreach (var b in _blockers)
                        free = math.min(free, math.distance(b.Item1, p) - b.Item2 - 4f);
                    if (free > bestFree) { bestFree = free; best = p; }
                }
            // Under 18 m of room means no lake; the nullable cast gives both branches of the
            // conditional one type.
            return bestFree < 18f ? null : ((float2 c, float free)?)(best, bestFree);
        }
        private static void BuildLake(TrackLayout layout, TrackTheme theme, Transform root, float2 best, float bestFree)
        {
            // Room is capped at 150 m and scaled by 0.8, so 200 m of room gives a radius of 120.
            float r = math.min(bestFree, 150f) * 0.8f;
            var rng = new Rng(layout.Hash ^ 107749u);
            float a0 = rng.Range(0f, 6.3f), p = rng.Range(0f, 6.3f);
            float squash = rng.Range(0.85f, 1f);
            const int seg = 56;
            var pts = new float3[seg]; var band = new float3[seg];
            for (int i = 0; i < seg; i++)
            {
                float u = math.TAU * i / seg;
                // The wobble stays between 0.76 and 1.0, so the shore never reaches past r.
                float wob = 0.88f + 0.07f * math.sin(3 * u + a0) + 0.05f * math.sin(5 * u + p);
                float2 d = new float2(math.cos(u), math.sin(u) * squash);
                float rr = r * wob;
                pts[i] = new float3(best.x + d.x * rr, 0.05f, best.y + d.y * rr);
                // The shore band sits 5 m outside the water edge and slightly lower, at 0.035
                // against 0.05.
                band[i] = new float3(best.x + d.x * (rr + 5f), 0.035f, best.y + d.y * (rr + 5f));
            }
            var water = new MeshBuilder();
            water.AddFlat(new float3(best.x, 0.05f, best.y), pts, 24);
            var shore = new MeshBuilder();
            var flat = new float3[seg];
            for (int i = 0; i < seg; i++) flat[i] = new float3(pts[i].x, 0.035f, pts[i].z);
            shore.AddRingStrip(flat, band, 6f);
            Emit(root, "Lac", water, theme.LakeWater, UnityEngine.Rendering.ShadowCastingMode.Off);
            Emit(root, "Berges du lac", shore, theme.Bank != null ? theme.Bank : theme.Ground, UnityEngine.Rendering.ShadowCastingMode.Off);
            // The 7 m added to the radius keeps later decor off the shore band.
            _blockers.Add((best, r + 7f));
            _lake = (best, r);
        }

        private static bool Inside(IReadOnlyList<float3> loop, float2 p)
        {
            bool c = false;
            // Uses even-odd ray casting on the ground plane. The straddle test runs first, so the
            // division only happens when a.y and b.y differ.
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                float2 a = loop[i].xz, b = loop[j].xz;
                if ((a.y > p.y) != (b.y > p.y)
                    && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) c = !c;
            }
            return c;
        }

        private static bool Blocked(float3 p, float radius)
        {
            foreach (var b in _blockers)
                if (math.distancesq(b.Item1, p.xz) < (b.Item2 + radius) * (b.Item2 + radius)) return true;
            foreach (var path in _rivers)
                for (int i = 0; i + 1 < path.Count; i++)
                {
                    float2 a = path[i].xz, ab = path[i + 1].xz - a;
                    // Projects the point onto each river segment, clamped to the segment. The 1e-6
                    // floor avoids division by zero when two path points coincide.
                    float t = math.saturate(math.dot(p.xz - a, ab) / math.max(math.lengthsq(ab), 1e-6f));
                    // Rivers block 9 m on either side of their line, plus the item's radius.
                    if (math.distance(p.xz, a + ab * t) < 9f + radius) return true;
                }
            return false;
        }

        /// <summary>Le sol est en contrebas de la voie quand on passe dessous ou au-dessus d'une ville :
        /// sans ce test, des arbres poussent sur les toits.</summary>
        private static bool OnStructure(TrackLayout layout, float d)
        {
            // Any track position above 0.05 counts as structure, as does any distance inside a
            // structure feature, wrap included.
            if (layout.PositionAt(d).y > 0.05f) return true;
            foreach (var f in layout.Features)
                if (f.Kind == TrackFeatureKind.Structure && f.Contains(d, layout.Length)) return true;
            return false;
        }
    }
}
