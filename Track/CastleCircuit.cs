/*
 * Generates a closed track around a castle from a seed. An outer rectangle with 40 m corners,
 * slightly scaled and jittered, is followed by an inner detour of 45 m and 22 m turns that leads
 * back to the start on the bottom straight. Points are sampled about every 2 m, and the cumulative
 * distance is kept beside them. That distance drives a ramp up to 8 m, a plateau and a descent. A
 * CastlePlan built from the same measurements places the points in the world, and the result is a
 * TrackLayout that keeps the plan.
 */
using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using UnityEngine;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace ZaltaRel.Track
{
    /// <summary>Un circuit autour du château : une boucle de lignes droites et de virages en arc,
    /// avec une rampe qui monte à la hauteur des remparts, tient un palier puis redescend.</summary>
    public static class CastleCircuit
    {
        /// <summary>Hauteur de la rampe, longueur de chaque pente et pas d'échantillonnage du
        /// tracé, en mètres.</summary>
        public const float Height = 8f, Ramp = 75f, Step = 2f;

        public static TrackLayout Generate(TrackSeed seed, TrackDimensions dimensions, int gridSlots)
        {
            var rng = Rng.For(seed.Seed, "chateau-circuit");
            // A Params.Length of 0 gives a scale of 0.94 and 255 gives 1.1, so 128 gives about
            // 1.02.
            float f = lerp(0.94f, 1.1f, seed.Params.Length / 255f);
            float half = dimensions.HalfFootprint, inset = half + 0.5f;
            float outerX = 165f * f * rng.Range(0.95f, 1.05f), outerZ = 135f * f * rng.Range(0.95f, 1.05f);

            // The straights' centrelines sit inset from the outer size, so the road edge stays 0.5
            // m inside outerX and outerZ.
            float cx = outerX - inset, cz = outerZ - inset;
            // innerZ is capped so the inner rectangle keeps 12 m of clearance plus the road footprint
            // from the outer edge at outerZ - 2 inset.
            float innerX = 60f * f, innerZ = min(55f * f, outerZ - 2f * inset - 12f - 2f * half - 12f);
            // The bottom straight sits midway between the outer edge and the inner clearance line;
            // with outerZ - 2 inset = 120 and innerZ + 12 = 67, bz is -93.5.
            float bz = (-(outerZ - 2f * inset) - (innerZ + 12f)) * 0.5f;
            float t = innerZ - 3f - half - 1.5f, W = -t;
            float R = innerX - 3f - half - 1.5f;
            float S = -innerX + 3f + half + 8f;
            // The opening run from this start point is 30 m long, ending where the first 40 m
            // corner begins.
            float gx = cx - 40f - 30f;

            var points = new List<float2>();
            var marks = new List<float>();
            float rampStart, climbEnd, descentStart, descentStop;
            void run(float2 from, float2 to)
            {
                // The end point is left for the next piece to push; a span under 4 m still gets
                // its start point, and a 30 m span gives 15 points.
                int n = max(1, (int)(distance(from, to) / 2f));
                for (int i = 0; i < n; i++) push(lerp(from, to, i / (float)n));
            }
            void arc(float2 center, float radius, float from, float to)
            {
                // A quarter turn of radius 40 gives 31 points; the end angle is again left to the
                // next piece.
                int n = max(2, (int)(abs(to - from) * radius / 2f));
                for (int i = 0; i < n; i++)
                {
                    float a = lerp(from, to, i / (float)n);
                    push(center + new float2(cos(a), sin(a)) * radius);
                }
            }

            run(new float2(gx, bz), new float2(cx - 40f, bz));
            arc(new float2(cx - 40f, bz + 40f), 40f, -PI * 0.5f, 0f);

            run(new float2(cx, bz + 40f), new float2(cx, cz - 40f));
            arc(new float2(cx - 40f, cz - 40f), 40f, 0f, PI * 0.5f);
            run(new float2(cx - 40f, cz), new float2(-cx + 40f, cz));
            arc(new float2(-cx + 40f, cz - 40f), 40f, PI * 0.5f, PI);

            float exit = t + 45f;
            run(new float2(-cx, cz - 40f), new float2(-cx, exit));
            // This is the distance at which the left side turns into the inner detour; the descent
            // is placed from it.
            float cornerA = ctotal();
            arc(new float2(-cx + 45f, exit), 45f, PI, PI * 1.5f);
            run(new float2(-cx + 45f, t), new float2(R - 22f, t));
            arc(new float2(R - 22f, t - 22f), 22f, PI * 0.5f, 0f);
            run(new float2(R, t - 22f), new float2(R, W + 22f));
            arc(new float2(R - 22f, W + 22f), 22f, 0f, -PI * 0.5f);
            run(new float2(R - 22f, W), new float2(S + 22f, W));
            arc(new float2(S + 22f, W - 22f), 22f, PI * 0.5f, PI);
            run(new float2(S, W - 22f), new float2(S, bz + 22f));
            arc(new float2(S + 22f, bz + 22f), 22f, PI, PI * 1.5f);
            run(new float2(S + 22f, bz), new float2(gx, bz));

            rampStart = 10f;
            climbEnd = rampStart + Ramp;
            // The descent starts 15 m before that turn and ends 60 m into it, while the climb ends
            // 85 m from the start, inside the first corner.
            descentStart = cornerA - 15f;
            descentStop = descentStart + Ramp;

            var plan = new CastlePlan(new float2(rng.Range(-40f, 40f), rng.Range(-40f, 40f)),
                rng.Range(0f, Mathf.PI * 2f), rng.Chance(0.5f), outerX, outerZ, inset, Height, innerX, innerZ, 12f,
                new float2(-innerX + 9f, W + half + 3f), new float2(R - half - 3f, t - half - 3f),
                new float2(-innerX, t), new float2(S, -innerZ),
                rampStart, climbEnd, descentStart, descentStop);

            var at = new List<float3>(points.Count);
            for (int i = 0; i < points.Count; i++)
                at.Add(plan.World(points[i]) + new float3(0f, riseAt(marks[i]), 0f));

            // The closing gap back to the first point is added because the loop's end is never
            // pushed; a 1400 m loop gives 20 segments.
            float length = ctotal() + distance(points[points.Count - 1], points[0]);
            int segments = max(8, (int)round(length / 70f));
            var layout = new TrackLayout(at, dimensions.RoadWidth, segments, gridSlots, dimensions.ShoulderWidth);
            layout.SetCastlePlan(plan);
            return layout;

            float ctotal() => points.Count == 0 ? 0f : marks[marks.Count - 1];

            void push(float2 p)
            {
                marks.Add(points.Count == 0 ? 0f
                    : marks[marks.Count - 1] + distance(points[points.Count - 1], p));
                points.Add(p);
            }

            // La hauteur du sol à la distance d du départ : nulle hors de la rampe, elle monte
            // jusqu'à Height, tient un palier et redescend.
            float riseAt(float d)
            {
                // Halfway up the climb, at d = rampStart + 37.5, Ease(0.5) = 0.5 gives 4 m.
                if (d < rampStart || d > descentStop) return 0f;
                return d < climbEnd
                    ? Height * Ease((d - rampStart) / Ramp)
                    : d <= descentStart
                        ? Height
                        : Height * (1f - Ease((d - descentStart) / Ramp));
            }
        }

        /// <summary>Courbe de 0 à 1 : départ et arrivée adoucis, pente constante au milieu,
        /// sans cassure.</summary>
        static float Ease(float t)
        {
            t = saturate(t);
            const float k = 4f / 3f;
            // The curve is quadratic up to 0.25, a straight slope of 4/3 up to 0.75, and a
            // mirrored quadratic after that. The pieces meet at 1/6 and 5/6 with equal slope, and
            // Ease(0) = 0, Ease(1) = 1.
            if (t < 0.25f) return k * t * t / 0.5f;
            return t <= 0.75f ? k * (t - 0.125f) : 1f - k * (1f - t) * (1f - t) / 0.5f;
        }
    }
}
