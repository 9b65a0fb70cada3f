/*
 * Works out where the circuit's boosts, ramps, hazards and themed set pieces go, and returns them
 * as RoadObject spans sorted by distance along the lap. Every choice comes from a stream built
 * from the seed and a fixed label, so the same seed and layout always give the same plan. Themed
 * specials draw from a second stream with its own label. Categories are placed in a fixed order:
 * themed specials, the island, ramps, boosts, puddles, obstacles, then cows. Each one retries
 * random spots until enough pass. The Clear check rejects anything that overlaps what is already
 * listed, so earlier categories claim road first and later ones fill the gaps.
 */
using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Places the world’s hazards and features along the circuit.
    /// </summary>
    public static class RoadObjectPlanner
    {
        /// <summary>
        /// Each chance is compared with one roll drawn at the start of Place, and a category is
        /// placed only when its roll is below this value.
        /// </summary>
        public const float BoostChance       = 0.7f;
        public const float ObstacleChance    = 0.5f;
        public const float PuddleChance      = 0.4f;
        public const float RampChance        = 0.35f;
        public const float IslandChance      = 0.3f;
        public const float CowChance         = 0.75f;
        /// <summary>
        /// Sizes are in the same units as layout distances. RoadSpecials reads BumperRadius back
        /// when it builds bumpers, so the planner's clearance and the built piece stay the same
        /// size.
        /// </summary>
        public const float IslandHalfWidth   = 1.5f;
        public const float RampLength        = 7f;
        public const float RampTop           = 1.2f;
        public const float RampHeight        = 0.9f;
        public const float SpecialChance     = 0.85f;
        public const float BumperRadius      = 3.6f;
        public const float FlipperLength     = 8f;
        public const float DataLaneWidth     = 3.4f;

        /// <summary>
        /// Every object is kept clear of the ice patches and lava flows given;
        /// pass null when the circuit has none.
        /// </summary>
        public static List<RoadObject> Place(TrackLayout layout, TrackTheme theme, uint seed,
                                             IReadOnlyList<IcePatch> ice,
                                             IReadOnlyList<LavaFlow> lava)
        {
            // The label keeps this stream apart from the one that Specials gets, so adding or
            // removing a theme's special does not shift the draws used here.
            var rng = Rng.For(seed, "amenagements");
            var result = new List<RoadObject>();
            float length = layout.Length;
            float roadHalf = layout.Width * 0.5f;

            // All six rolls are drawn before any placement loop runs. Whether a category appears
            // therefore depends only on the seed, not on how many draws the earlier retry loops
            // used up.
            float boostRoll    = rng.NextFloat();
            float obstacleRoll = rng.NextFloat();
            float puddleRoll   = rng.NextFloat();
            float rampRoll     = rng.NextFloat();
            float islandRoll   = rng.NextFloat();
            float cowRoll      = rng.NextFloat();

            // Clear accepts a span only if it keeps 120 units from the lap's start and 70 from its
            // end. It must also stay 10 units from every layout feature (probed every 4 units), 15
            // from any ice patch or lava flow, and margin from every object already placed. It
            // reads result live, and Specials receives it as a delegate, so each accepted object
            // blocks later ones at once.
            bool Clear(float start, float end, float margin)
            {
                if (start < 120f || end > length - 70f) return false;

                // Keep away from the circuit's own features.
                foreach (var feature in layout.Features)
                    for (float d = start - 10f; d <= end + 10f; d += 4f)
                        if (feature.Contains(d, length)) return false;

                // Keep off the ice.
                if (ice != null)
                    foreach (var patch in ice)
                        if (start < patch.End + 15f && end > patch.Start - 15f) return false;

                // Keep off the lava.
                if (lava != null)
                    foreach (var flow in lava)
                        if (start < flow.End + 15f && end > flow.Start - 15f) return false;

                // This is an interval overlap test with padding. An existing boost at 500–509 with
                // margin 30 rejects a new span at 530–540, because 530 < 539 and 540 > 470. A span
                // starting at 539 or later passes.
                foreach (var existing in result)
                    if (start < existing.End + margin && end > existing.Start - margin) return false;

                return true;
            }

            // How much the road turns between two points of a span.
            float Bend(float from, float to) =>
                math.acos(math.clamp(math.dot(layout.TangentAt(from), layout.TangentAt(to)), -1f, 1f));

            // Whether the road stays level over a span.
            bool FlatFooting(float from, float to)
            {
                // Heights are sampled every 5 units against the height at from, and the check
                // fails at the first point more than 0.4 off. The last sample can fall short of
                // to: from 0 to 12 checks 0, 5 and 10 only.
                float baseline = layout.PositionAt(from).y;
                for (float d = from; d <= to; d += 5f)
                    if (math.abs(layout.PositionAt(d).y - baseline) > 0.4f) return false;
                return true;
            }

            // Themed set pieces go down first, so everything else is laid out around them.
            if (theme != null)
                Specials(layout, theme, Rng.For(seed, "amenagements-ambiance"), result, Clear, Bend);

            // At most one island is placed, because the loop breaks on the first spot that passes.
            if (islandRoll < IslandChance)
            {
                // A central island splitting the road, with a boost on one side of it.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    // This is the island's length, 60 to 90 units, and s is where the island
                    // begins.
                    float span = rng.Range(60f, 90f);
                    // The upper bound keeps the island's end at least 70 units before the lap
                    // ends, which matches Clear's own limit.
                    float s    = rng.Range(120f, length - 70f - span);
                    // The padding of 30 before and 20 after keeps the approach and the exit free
                    // of other objects, not just the island itself.
                    if (!Clear(s - 30f, s + span + 20f, 30f)) continue;
                    // Bend gives the angle in radians between the road tangents at the two ends.
                    // The value is clamped before acos so rounding cannot produce NaN. Here 0.25
                    // rad is about 14 degrees. Only the end tangents are compared, so a span that
                    // turns and turns back reads as straight.
                    if (Bend(s - 25f, s + span + 15f) > 0.25f) continue;
                    if (!FlatFooting(s - 20f, s + span)) continue;
                    // This skips spots where the road at the island's start sits more than 0.5
                    // above zero height.
                    if (layout.PositionAt(s).y > 0.5f) continue;

                    result.Add(new RoadObject(RoadObjectKind.Island, s, s + span,
                        -IslandHalfWidth, IslandHalfWidth, PuddleEffect.Vertical, 0f, 0f));

                    // The side comes from the parity of s's whole part: 803.7 gives 803, which is
                    // odd, so the boost goes on the negative side. Its centre sits halfway between
                    // the island's edge and the road's edge. With roadHalf 6 that is 1.5 + 4.5 ×
                    // 0.5 = 3.75, so the 4.5-wide pad spans 1.5 to 6.0.
                    float lateral = (((int)s & 1) == 0 ? 1f : -1f)
                                  * (IslandHalfWidth + (roadHalf - IslandHalfWidth) * 0.5f);
                    // The boost starts 35% of the way along and runs 9 units. For a 70-unit island
                    // at 500, that is 524.5 to 533.5.
                    float boostStart = s + span * 0.35f;
                    result.Add(new RoadObject(RoadObjectKind.Boost, boostStart, boostStart + 9f,
                        lateral - 2.25f, lateral + 2.25f, PuddleEffect.Vertical, 0f, 0f));
                    break;
                }
            }

            if (rampRoll < RampChance)
            {
                // With no theme, Earth gravity is used. The next line sizes the landing run from
                // it: at a quarter of Earth's gravity, sqrt(4) = 2 gives 120 units, and the cap of
                // 3 gives 180 once gravity falls to a ninth of Earth's or less.
                float gravity = theme != null ? theme.Gravity : TrackTheme.EarthGravity;

                // How far a car flies off the lip; lower gravity carries it further.
                float arc = 60f * math.min(3f, math.sqrt(TrackTheme.EarthGravity / gravity));

                // The loop stops after 40 attempts even if it is still short, so fewer ramps than
                // wanted may be placed.
                int wanted = 1 + rng.NextInt(2);
                for (int attempt = 0; attempt < 40 && wanted > 0; attempt++)
                {
                    float s   = rng.Range(120f, length - 140f);
                    // The ramp object runs only from s to top, s + 8.2. Later objects therefore
                    // keep their margin from that span alone, not from the landing run that was
                    // checked here.
                    float top = s + RampLength + RampTop;
                    // The check reaches 40 units before the ramp and all the way to the end of the
                    // flight, so nothing already placed sits under the jump.
                    if (!Clear(s - 40f, top + arc, 25f)) continue;
                    if (Bend(s - 30f, top + arc) > 0.2f) continue;

                    // The ground must stay level through take-off and landing.
                    if (!FlatFooting(s - 10f, top + arc - 20f)) continue;

                    // Not on raised sections of the road.
                    if (layout.PositionAt(s).y > 0.5f) continue;

                    // With probability 0.4 (the PuddleChance value) the ramp is centred. Otherwise
                    // it goes to one side at roadHalf − 4: with roadHalf 6 the 6.5-wide ramp spans
                    // −1.25 to 5.25 or the mirror of that.
                    float lateral = rng.Chance(PuddleChance)
                        ? 0f
                        : (rng.Chance(0.5f) ? 1f : -1f) * (roadHalf - 4f);
                    result.Add(new RoadObject(RoadObjectKind.Ramp, s, top,
                        lateral - 3.25f, lateral + 3.25f, PuddleEffect.Vertical, 0f, 0f));
                    wanted--;
                }
            }

            if (boostRoll < BoostChance)
            {
                // The count scales with lap length and is clamped to 2–6. Length 1400 gives 4,
                // length 500 gives round(1.43) = 1 and is raised to 2, and length 3000 gives 9,
                // which is capped to 6.
                int wanted  = math.clamp((int)math.round(length / 350f), 2, 6);
                int placed  = 0;
                for (int attempt = 0; attempt < 60 && placed < wanted; attempt++)
                {
                    float s   = rng.Range(120f, length - 90f);
                    // Right out of a bend onto a straight; after thirty tries anywhere will do.
                    bool onExit = Bend(s - 30f, s - 5f) > 0.25f && Bend(s, s + 20f) < 0.12f;
                    // For the first 30 attempts, only exits from a bend are taken. The 25 units
                    // before s must turn more than 0.25 rad and the 20 after it less than 0.12.
                    // From attempt 30 on, this test is skipped.
                    if (!onExit && attempt < 30) continue;
                    // A margin of 30 keeps boosts, and anything else already placed, 30 units
                    // apart along the road.
                    if (!Clear(s, s + 9f, 30f)) continue;
                    // The pad is 4.5 wide around a centre within roadHalf − 3, so its outer edge
                    // stays at least 0.75 inside the road.
                    float lateral = rng.Range(-roadHalf + 3f, roadHalf - 3f);
                    result.Add(new RoadObject(RoadObjectKind.Boost, s, s + 9f,
                        lateral - 2.25f, lateral + 2.25f, PuddleEffect.Vertical, 0f, 0f));
                    placed++;
                }
            }

            // The puddle roll was drawn even when the theme has no puddles or no theme is given,
            // which keeps the later rolls unchanged.
            if (theme != null && theme.HasPuddles && puddleRoll < PuddleChance)
            {
                int wanted = 2 + rng.NextInt(3);
                for (int attempt = 0; attempt < 40 && wanted > 0; attempt++)
                {
                    float span = rng.Range(10f, 16f);
                    float s = rng.Range(120f, length - 70f - span);
                    if (!Clear(s, s + span, 25f)) continue;

                    float width = rng.Range(4f, 7f);
                    // The centre range keeps the whole puddle 0.5 inside the edges. With roadHalf
                    // 6 and width 6, the centre falls between −2.5 and 2.5.
                    float lateral = rng.Range(-roadHalf + width * 0.5f + 0.5f, roadHalf - width * 0.5f - 0.5f);
                    // Puddles carry the theme's PuddleEffect; every other kind placed here is
                    // given Vertical.
                    result.Add(new RoadObject(RoadObjectKind.Puddle, s, s + span,
                        lateral - width * 0.5f, lateral + width * 0.5f, theme.PuddleEffect, 0f, 0f));
                    wanted--;
                }
            }

            if (theme != null && theme.ObstacleStyle != ObstacleStyle.None && obstacleRoll < ObstacleChance)
            {
                int wanted = 2 + rng.NextInt(3);
                for (int attempt = 0; attempt < 40 && wanted > 0; attempt++)
                {
                    float span = rng.Range(10f, 16f);
                    float s = rng.Range(120f, length - 70f - span);
                    // The check starts 10 units before the obstacle so the run-up to it is also
                    // clear.
                    if (!Clear(s - 10f, s + span, 25f)) continue;

                    float direction = rng.Chance(0.5f) ? 1f : -1f;
                    float width = rng.Range(3f, 5f);
                    // The obstacle hugs one edge, 0.8 inside it, and reaches width inward. With
                    // roadHalf 6, direction −1 and width 4, edge is −5.2 and other is −1.2.
                    float edge = direction * (roadHalf - 0.8f);
                    float other = edge - direction * width;
                    // Taking the min and max keeps From below To on either side, giving −5.2 to
                    // −1.2 in that example.
                    result.Add(new RoadObject(RoadObjectKind.Obstacle, s, s + span,
                        math.min(other, edge), math.max(other, edge), PuddleEffect.Vertical, 0f, 0f));
                    wanted--;
                }
            }

            // Cows need a theme that has them and a roll below 0.75.
            if (theme != null && theme.Cows && cowRoll < CowChance)
            {
                int wanted = 2 + rng.NextInt(3);
                for (int attempt = 0; attempt < 40 && wanted > 0; attempt++)
                {
                    float s = rng.Range(150f, length - 90f);
                    if (!Clear(s - 12f, s + 12f, 20f)) continue;
                    // A cow spot may turn at most 0.5 rad over the 60 units around it.
                    if (Bend(s - 30f, s + 30f) > 0.5f) continue;

                    float side = rng.Chance(0.5f) ? 1f : -1f;
                    // The stand-off is the middle of the shoulder: roadHalf 6 with a 4-unit
                    // shoulder gives ±8.
                    float standOff = side * (roadHalf + layout.ShoulderWidth * 0.5f);
                    float offset = side * rng.Range(-1f, 4f);
                    // A cow is a zero-length span at s. Its From and To hold the stand-off and a
                    // side-signed offset rather than lateral edges. The two trailing values fill
                    // the slots that flippers carry as Period and Phase.
                    result.Add(new RoadObject(RoadObjectKind.Cow, s, s,
                        standOff, offset, PuddleEffect.Vertical, rng.Range(36f, 50f), rng.Range(0f, 50f)));
                    wanted--;
                }
            }

            // Sorting by Start puts the list in road order whatever order the categories were
            // added in. List.Sort is not stable, so objects with equal starts may swap.
            result.Sort((a, b) => a.Start.CompareTo(b.Start));
            return result;
        }

        static void Specials(TrackLayout layout, TrackTheme theme, Rng rng, List<RoadObject> result,
                             Func<float, float, float, bool> Clear, Func<float, float, float> Bend)
        {
            // The roll is drawn before the None check, so this stream always advances by one draw
            // first.
            float roll = rng.NextFloat();
            var special = theme.RoadSpecial;
            // Nothing is placed when the theme has no special, or when the roll lands at 0.85 or
            // above.
            if (special == RoadSpecial.None || roll >= SpecialChance) return;

            float length     = layout.Length;
            float roadHalf   = layout.Width * 0.5f;

            switch (special)
            {
                // Both themes produce DataLane objects. RoadSpecials later names the built object
                // after the theme.
                case RoadSpecial.DataLanes:
                case RoadSpecial.Currents:
                {
                    int wanted = 2 + rng.NextInt(2);
                    for (int attempt = 0; attempt < 50 && wanted > 0; attempt++)
                    {
                        float span = rng.Range(40f, 70f);
                        float start = rng.Range(120f, length - 70f - span);
                        if (!Clear(start - 10f, start + span + 10f, 20f)) continue;
                        if (Bend(start, start + span) > 0.45f) continue;

                        // The centre range keeps the 3.4-wide lane 1 unit inside each edge. With
                        // roadHalf 6 the centre lies within ±3.3, so the lane reaches at most
                        // ±5.0.
                        float lateral = rng.Range(-roadHalf + DataLaneWidth * 0.5f + 1f,
                                                  roadHalf - DataLaneWidth * 0.5f - 1f);
                        result.Add(new RoadObject(RoadObjectKind.DataLane, start, start + span,
                            lateral - DataLaneWidth * 0.5f, lateral + DataLaneWidth * 0.5f,
                            PuddleEffect.Vertical, 0f, 0f));
                        wanted--;
                    }
                    break;
                }

                // Debris and bombs both give Ball objects, and RoadSpecials tells them apart
                // through the theme.
                case RoadSpecial.Debris:
                case RoadSpecial.Bombs:
                {
                    int wanted = 2 + rng.NextInt(3);
                    for (int attempt = 0; attempt < 40 && wanted > 0; attempt++)
                    {
                        float radius = 3.2f;
                        float s = rng.Range(140f, length - 80f);
                        // The check pads 15 units before the ball's square footprint and 10 after
                        // it.
                        if (!Clear(s - radius - 15f, s + radius + 10f, 30f)) continue;

                        float lateral = rng.Range(-roadHalf + radius + 0.5f, roadHalf - radius - 0.5f);
                        // The footprint is a 6.4 square: s ± 3.2 along the road and lateral ± 3.2
                        // across it.
                        result.Add(new RoadObject(RoadObjectKind.Ball, s - radius, s + radius,
                            lateral - radius, lateral + radius, PuddleEffect.Vertical,
                            rng.Range(15f, 24f), rng.Range(0f, 24f)));
                        wanted--;
                    }
                    break;
                }

                case RoadSpecial.Balls:
                {
                    int wanted = 2 + rng.NextInt(2);
                    // side is the middle of the shoulder, so each steel ball runs from one
                    // shoulder to the other.
                    float side = roadHalf + layout.ShoulderWidth * 0.5f;
                    for (int attempt = 0; attempt < 40 && wanted > 0; attempt++)
                    {
                        float s = rng.Range(150f, length - 90f);
                        // The clearance uses RoadSpecials.SteelBallRadius, 2, although
                        // RoadSpecials builds non-pinball balls at radius 1.1.
                        if (!Clear(s - RoadSpecials.SteelBallRadius - 10f, s + RoadSpecials.SteelBallRadius + 10f, 25f)) continue;
                        if (Bend(s - 30f, s + 30f) > 0.5f) continue;

                        // The direction alternates with the count still wanted. With 3 wanted,
                        // entry is −1, so From is −side and To is +side. The next ball, with 2
                        // wanted, crosses the other way.
                        float entry = wanted % 2 == 0 ? 1f : -1f;
                        result.Add(new RoadObject(RoadObjectKind.SteelBall, s, s,
                            entry * side, -entry * side, PuddleEffect.Vertical,
                            rng.Range(12f, 18f), rng.Range(0f, 18f)));
                        wanted--;
                    }
                    break;
                }

                case RoadSpecial.Pinball:
                {
                    float side = roadHalf + layout.ShoulderWidth * 0.5f;
                    // Pinball steel balls are placed like the Balls ones, but get the 9–14 timing
                    // range instead of 12–18.
                    int ballsWanted = 1 + rng.NextInt(2);
                    for (int attempt = 0; attempt < 40 && ballsWanted > 0; attempt++)
                    {
                        float s = rng.Range(150f, length - 90f);
                        if (!Clear(s - RoadSpecials.SteelBallRadius - 12f, s + RoadSpecials.SteelBallRadius + 12f, 25f)) continue;
                        if (Bend(s - 30f, s + 30f) > 0.5f) continue;

                        float entry = ballsWanted % 2 == 0 ? 1f : -1f;
                        result.Add(new RoadObject(RoadObjectKind.SteelBall, s, s,
                            entry * side, -entry * side, PuddleEffect.Vertical,
                            rng.Range(9f, 14f), rng.Range(0f, 14f)));
                        ballsWanted--;
                    }

                    // A few bumpers against the road's edges.
                    int bumpers = 3 + rng.NextInt(3);
                    // At most 60 attempts are made for the bumpers, so fewer may be placed than
                    // wanted.
                    for (int attempt = 0; attempt < 60 && bumpers > 0; attempt++)
                    {
                        float s = rng.Range(130f, length - 80f);
                        if (!Clear(s - 8f, s + 8f, 20f)) continue;

                        // The bumper's outer edge sits 0.2 past the shoulder. With roadHalf 6 and
                        // a 2-unit shoulder, the centre is ±4.6 and the bumper spans 1.0 to 8.2 on
                        // that side.
                        float lateral = (rng.Chance(0.5f) ? 1f : -1f)
                                      * (roadHalf + layout.ShoulderWidth + 0.2f - BumperRadius);
                        result.Add(new RoadObject(RoadObjectKind.Bumper,
                            s - BumperRadius, s + BumperRadius,
                            lateral - BumperRadius, lateral + BumperRadius,
                            PuddleEffect.Vertical, 0f, 0f));
                        bumpers--;
                    }

                    // A flipper pair is 8 units long, and the bend check runs from 10 before it to
                    // 20 after it.
                    int flippers = 1 + rng.NextInt(2);
                    for (int attempt = 0; attempt < 40 && flippers > 0; attempt++)
                    {
                        float s = rng.Range(140f, length - 100f);
                        if (!Clear(s - 10f, s + FlipperLength + 10f, 25f)) continue;
                        if (Bend(s - 10f, s + FlipperLength + 20f) > 0.25f) continue;

                        // Flippers span the full road width. The trailing values, 2.2–3.2 and 0–3,
                        // come back as Period and Phase in RoadSpecials.Flippers.
                        result.Add(new RoadObject(RoadObjectKind.Flippers, s, s + FlipperLength,
                            -roadHalf, roadHalf, PuddleEffect.Vertical,
                            rng.Range(2.2f, 3.2f), rng.Range(0f, 3f)));
                        flippers--;
                    }
                    break;
                }

                case RoadSpecial.Toys:
                {
                    // One or two marble piles and one or two rows of dominoes.
                    int blocks   = 1 + rng.NextInt(2);
                    int dominoes = 1 + rng.NextInt(2);
                    for (int attempt = 0; attempt < 60 && blocks + dominoes > 0; attempt++)
                    {
                        // A block is chosen when blocks remain and either no dominoes remain or a
                        // coin flip says so. Once one kind runs out, only the other is tried.
                        bool block = blocks > 0 && (dominoes == 0 || rng.Chance(0.5f));
                        float len  = block ? rng.Range(8f, 12f) : rng.Range(9f, 13f);
                        float s    = rng.Range(120f, length - 70f - len);
                        // The check pads 10 units before the piece, so the run-in to it stays
                        // clear.
                        if (!Clear(s - 10f, s + len, 25f)) continue;

                        float width = block ? rng.Range(3.5f, 5f) : rng.Range(3f, 4.5f);
                        float from, to;
                        if (block)
                        {
                            float lateral = rng.Range(-roadHalf + width * 0.5f + 0.5f, roadHalf - width * 0.5f - 0.5f);
                            from = lateral - width * 0.5f;
                            to   = lateral + width * 0.5f;
                        }
                        else
                        {
                            // Lined up against one side of the road.
                            float side  = rng.Chance(0.5f) ? 1f : -1f;
                            // A domino row sits flush with one side, 0.6 inside the edge, and
                            // reaches width inward.
                            float edge  = side * (roadHalf - 0.6f);
                            float other = edge - side * width;
                            from = math.min(other, edge);
                            to   = math.max(other, edge);
                        }

                        // Marbles and dominoes are the only kinds placed with PuddleEffect.None.
                        result.Add(new RoadObject(block ? RoadObjectKind.Marbles : RoadObjectKind.Dominoes,
                            s, s + len, from, to, PuddleEffect.None, 0f, 0f));
                        if (block) blocks--; else dominoes--;
                    }
                    break;
                }
            }
        }
    }
}
