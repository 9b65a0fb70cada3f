/*
 * Builds all the highway-themed scenery around a track layout, placing it by distance along the
 * track and by a lateral offset along the right vector. Placement first finds stretches for an
 * opposite carriageway and stores them in LastOppositeRuns. The lamp pass then reads those runs,
 * so that order matters. Later passes add an entry arch, sign gantries, noise-wall series, one
 * rest area, buildings, trees, hills and clouds. Every piece goes into one MeshBuilder per
 * material, and those are emitted together at the end. All randomness comes from the passed Rng,
 * so the same seed gives the same scenery.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Track
{
    public static partial class DecorBuilder
    {
        static void Highway(TrackLayout layout, TrackTheme theme, Rng rng,
            Transform root, float clearance, float wallOffset)
        {
            // Lateral distance from the centreline to the wall line. For example, a width of 12
            // and a wallOffset of 0.5 give 6.5.
            float wallLine = layout.Width * 0.5f + wallOffset;
            var concrete = new MeshBuilder();
            var metal = new MeshBuilder();
            var lamps = new MeshBuilder();
            var sign = Builders(3);
            var tollCanopy = new MeshBuilder();
            var tollFascia = new MeshBuilder();
            var trailers = Builders(3);
            var tollHuts = new MeshBuilder();
            var noiseWalls = new MeshBuilder();
            var trunks = new MeshBuilder();
            var leaves = new MeshBuilder();
            var hills = new MeshBuilder();
            var clouds = new MeshBuilder();
            var roofs = new MeshBuilder();
            var buildings = new MeshBuilder();
            float3 up = new float3(0, 1, 0);
            // The opposite carriageway lies on the negative (left) side. With wallLine 6.5,
            // oppWall is -8.1 and muretInner is -20.6, a 12.5-wide band.
            float oppWall = OppositeInner(wallLine);
            float muretInner = oppWall - 12.5f;

            var runs = new List<(float From, float To)>();
            // Unit lateral vector at distance d. When the tangent points along +z, cross(up,
            // tangent) is +x, so positive laterals go to the right.
            float3 Right(float d) => math.normalize(math.cross(up, layout.TangentAt(d)));
            // Yaw in degrees about Y, measured from +z. A tangent of (1,0,0) gives 90.
            float Heading(float d)
            {
                float3 t = layout.TangentAt(d);
                return math.degrees(math.atan2(t.x, t.z));
            }
            // Yaw of the lateral vector, a quarter turn from Heading on level track. Lamp poles
            // and arms use it so their boxes line up across the road.
            float CrossHeading(float d)
            {
                float3 r = Right(d);
                return math.degrees(math.atan2(r.x, r.z));
            }
            // Angle in radians between the tangents span before and span after distance. The clamp
            // keeps rounding error from pushing the dot product outside acos's domain.
            float Bend(float distance, float span) => math.acos(
                math.clamp(math.dot(layout.TangentAt(distance - span), layout.TangentAt(distance + span)), -1f, 1f));
            // Accepts a spot only if three things hold. No other part of the track comes closer
            // than the lateral offset implies (within radius plus 0.5). The spot lies beyond the
            // wall line by at least radius. Blocked does not reject it. Example: lateral -8.1,
            // radius 1 and wallLine 6.5 need off > 6.6 and off > 7.5.
            bool Clear(float distance, float lateral, float radius)
            {
                float3 p = layout.PositionAt(distance) + Right(distance) * lateral;
                float off = layout.DistanceToCenterline(p);
                return off > math.abs(lateral) - radius - 0.5f && off > wallLine + radius && !Blocked(p, radius);
            }
            // Linear scan with inclusive ends, so a lamp exactly at a run boundary counts as
            // opposite.
            bool Opposite(float distance)
            {
                foreach (var run in runs)
                {
                    if (distance >= run.From && distance <= run.To) return true;
                }
                return false;
            }
            // A gantry needs three things: no structure at, 10 m before or 10 m after the spot; a
            // bend under 0.28 rad over ±25 m; and a gap of more than 60 m from the entry arch at
            // 48. Both posts must also pass Clear.
            bool GantryFits(float distance) => !OnStructure(layout, distance)
                && !OnStructure(layout, distance - 10f) && !OnStructure(layout, distance + 10f)
                && Bend(distance, 25f) < 0.28f && math.abs(distance - 48f) > 60f
                && Clear(distance, wallLine + TrackWallHeight, 0.4f) && Clear(distance, -(wallLine + TrackWallHeight), 0.4f);

            // Tronçons de chaussée d'en face, hors ouvrages et virages serrés
            float runStart = -1, prev = 0;
            // Steps of 4 m, with the last step clamped to exactly Length. That sample always
            // fails, so it closes any open run, and the next step leaves the loop. For Length 1002
            // the samples are …, 1000, 1002, then the loop exits at 1006.
            for (float d = 0; d <= layout.Length; d = d < layout.Length ? math.min(d + 4f, layout.Length) : d + 4f)
            {
                // The point must be clear at both edges of the band and at its middle.
                bool run = d < layout.Length && !OnStructure(layout, d)
                    && Bend(d, 20f) < 0.35f
                    && Clear(d, oppWall, 1f)
                    && Clear(d, muretInner, 1f) && Clear(d, (oppWall + muretInner) * 0.5f, 1f);
                // A run starts at its first passing sample.
                if (run && runStart < 0) runStart = d;
                else if (!run && runStart >= 0)
                {
                    // A run ends at the last passing sample (prev). It is kept only if it spans
                    // at least 60 m. For example, a run starting at 100 whose first failure is at
                    // 164 covers 100..160 and is kept.
                    if (prev - runStart >= 60f)
                    {
                        runs.Add((runStart, prev));
                    }
                    runStart = -1;
                }
                // prev holds the last sample checked, which is the last passing one when a failure
                // closes the run.
                prev = d;
            }
            // Published before the lamps read runs through Opposite.
            LastOppositeRuns = runs;
            foreach (var run in runs)
            {
                EmitMesh(root, "Chaussée d'en face",
                    TrackMeshBuilder.RibbonRange(layout, run.From, run.To,
                        muretInner, oppWall, 0.03f, 12.5f),
                    theme.Road);
                // Barrier boxes are 4.05 long at a 4 m step, so neighbours overlap by 0.05 and
                // leave no gaps. They sit 0.6 outside the outer edge of the carriageway.
                for (float d = run.From; d < run.To; d += 4f)
                {
                    metal.AddBox(
                        layout.PositionAt(d) + Right(d) * (muretInner - 0.6f) + up * 0.45f,
                        new float3(0.25f, 0.35f, 4.05f), Heading(d));
                }
            }

            // A non-positive RealLightEvery disables real lights, which also keeps the modulo
            // below from dividing by zero.
            bool realLights = !Application.isMobilePlatform && theme.RealLightEvery > 0;
            int lampCount = 0;
            // Poles are spaced 36 m apart, starting 18 m in, on the left side 0.8 beyond the wall
            // line.
            for (float d = 18f; d < layout.Length; d += 36f)
            {
                if (OnStructure(layout, d)) continue;
                if (!Clear(d, -(wallLine + 0.8f), 0.3f)) continue;
                float3 right = Right(d);
                float yaw = CrossHeading(d);
                float3 p = layout.PositionAt(d) - right * (wallLine + 0.8f);
                metal.AddBox(p, new float3(0.3f, 11f, 0.3f), yaw);
                // The arm reaches 2 m back over the track and the lamp head hangs at 3.9 m.
                metal.AddBox(p + right * 2f + up * 10.8f, new float3(0.16f, 0.16f, 4f), yaw);
                lamps.AddBox(p + right * 3.9f + up * 10.62f, new float3(0.6f, 0.16f, 1.2f), yaw);
                // Over an opposite carriageway the arm and lamp are mirrored outward to light it
                // too.
                if (Opposite(d))
                {
                    metal.AddBox(p - right * 2f + up * 10.8f, new float3(0.16f, 0.16f, 4f), yaw);
                    lamps.AddBox(p - right * 3.9f + up * 10.62f, new float3(0.6f, 0.16f, 1.2f), yaw);
                }
                if (realLights)
                {
                    // Only poles that reach this point are counted, so every Nth placed pole gets
                    // a point light. With RealLightEvery 3, poles 0, 3 and 6 get one. The continue
                    // is safe because nothing follows in the loop body.
                    if (lampCount++ % theme.RealLightEvery != 0) continue;
                    var light = new GameObject("Lampadaire").AddComponent<Light>();
                    light.transform.SetParent(root, false);
                    light.transform.position = p + right * 3.9f + up * 10f;
                    light.type = LightType.Point;
                    light.range = 28f;
                    light.intensity = 4f;
                    // Uses the first theme colour, or white when there are none.
                    light.color = theme.LightColors.Length > 0 ? theme.LightColors[0] : Color.white;
                    light.shadows = LightShadows.None;
                }
            }

            // Arche d'entrée
            if (!OnStructure(layout, 38) && !OnStructure(layout, 48) && !OnStructure(layout, 58)
                && Bend(48f, 12f) < 0.25f
                && Clear(48f, wallLine + 1.6f, 0.5f) && Clear(48f, -(wallLine + 1.6f), 0.5f))
            {
                // The arch stands at 48 m; the structure checks at 38, 48 and 58 cover its roughly
                // 14 m depth.
                float3 p = layout.PositionAt(48f);
                float3 right = Right(48f);
                float3 tangent = layout.TangentAt(48f);
                float yaw = Heading(48f);
                // The canopy spans both walls plus 4.5 on each side. wallLine 6.5 gives 22.
                float span = 2 * wallLine + 9;
                tollCanopy.AddBox(p + up * 6.6f, new float3(span, 0.9f, 14f), yaw, new float2(4f, 4f));
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int foot = -1; foot <= 1; foot += 2)
                    {
                        // Four legs stand at ±(wallLine+1.6) laterally and ±5 m along the track.
                        concrete.AddBox(p + right * side * (wallLine + 1.6f) + tangent * (foot * 5),
                            new float3(0.9f, 6.6f, 0.9f), yaw, new float2(4f, 4f));
                        // Each booth is added only where its own spot is clear, so one side can
                        // have fewer booths.
                        if (Clear(48f + foot * 2, side * (wallLine + 4.2f), 1.8f))
                        {
                            concrete.AddBox(p + right * side * (wallLine + 4.2f) + tangent * (foot * 2),
                                new float3(2.2f, 2.6f, 3f), yaw, new float2(4f, 4f));
                        }
                    }
                }
                // The fascia centre at -7.15 puts this 0.2-thick panel just behind the 14-deep
                // canopy's rear face.
                tollFascia.AddBox(p - tangent * 7.15f + up * 6.2f, new float3(span, 1.7f, 0.2f),
                    yaw, new float2(-span, 1.7f), new float2(-0.2f, 0));
            }

            // Portiques de signalisation, jamais au milieu d'un virage
            int gantry = 0;
            // After each attempt, d0 advances by a random 220–320 m. When a gantry is placed, d0
            // first jumps to it, so the next spacing is measured from the gantry itself.
            for (float d0 = 140f; d0 < layout.Length - 60f; d0 += rng.Range(220f, 320f))
            {
                float found = -1;
                // Searches a 90 m window in 6 m steps and keeps the first spot that fits.
                for (float d = d0; d < d0 + 90f && d < layout.Length - 40f; d += 6f)
                {
                    if (GantryFits(d))
                    {
                        found = d;
                        break;
                    }
                }
                if (found < 0) continue;
                d0 = found;
                var p = layout.PositionAt(found);
                var right = Right(found);
                var tangent = layout.TangentAt(found);
                var yaw = Heading(found);
                for (int side = -1; side <= 1; side += 2)
                {
                    metal.AddBox(p + right * side * (wallLine + TrackWallHeight),
                        new float3(0.45f, 8.4f, 0.45f), yaw);
                }
                metal.AddBox(p + up * 7.8f, new float3(2 * wallLine + 2.8f, 0.6f, 0.45f), yaw);
                metal.AddBox(p + up * 7.4f - tangent * 0.4f,
                    new float3(2 * wallLine + 2.8f, 0.2f, 0.2f), yaw);
                for (int side = 0; side < 2; side++)
                {
                    // Rotates through the three sign builders so the two panels differ: gantry 0
                    // uses builders 0 and 1, gantry 1 uses 1 and 2, gantry 2 uses 2 and 0.
                    var builder = sign[(gantry + side) % sign.Length];
                    // Panels sit at ±24% of the road width, one over each half.
                    float lateral = (side == 0 ? -1f : 1f) * layout.Width * 0.24f;
                    builder.AddBox(p + right * lateral + up * 4.9f - tangent * 0.45f,
                        new float3(6.4f, 3.2f, 0.15f), yaw,
                        new float2(-6.4f, 3.2f), new float2(-0.15f, 0));
                }
                gantry++;
            }

            // Auvents le long de la piste, par séries aléatoires
            float toll = 0f;
            // A series starts with a 1.5% chance per 4 m sample. Any sample that fails the checks
            // ends it and resets its length.
            bool tolling = false;

            for (float d = 0; d < layout.Length; d += 4f)
            {
                // A series that starts here is tested on this same sample.
                if (!tolling && rng.Chance(0.015f)) tolling = true;
                bool roof = tolling && !OnStructure(layout, d)
                    && Bend(d, 10f) < 0.4f && math.abs(d - 48f) > 25f
                    && Clear(d, wallLine + 3f, 1f);
                if (!roof)
                {
                    tolling = false;
                    toll = 0f;
                    continue;
                }
                var right = Right(d);
                // Panels are 4.1 long at a 4 m step, so they overlap. Posts stand 0.2 further out.
                noiseWalls.AddBox(layout.PositionAt(d) + right * (wallLine + 3f),
                    new float3(0.25f, 4.2f, 4.1f),
                    Heading(d), new float2(4f, 4.2f));
                metal.AddBox(layout.PositionAt(d) + right * (wallLine + 3.2f),
                    new float3(0.3f, 4.4f, 0.3f), Heading(d));
                toll += 4;
                // A series can only end by chance after more than 160 m, with a 5% chance per
                // sample.
                if (toll > 160f && rng.Chance(0.05f)) tolling = false;
            }

            // Aire avec remorques, cabines et arbres
            for (int i = 0; i < 30; i++)
            {
                // Tries random spots up to 30 times. The break after the first success means at
                // most one rest area is built.
                float d = rng.Range(0f, layout.Length);
                if (math.abs(d - 48f) < 80f || Bend(d, 35f) > 0.3f) continue;
                bool ok = true;
                // Checks seven points 10 m apart (±30 m) for the 64 m-long pad at wallLine+26. A
                // radius of 13 covers the pad's 24 m width.
                for (int k = -3; k <= 3 && ok; k++)
                {
                    ok = !OnStructure(layout, d + k * 10f) && Clear(d + k * 10f, wallLine + 26f, 13);
                }
                if (!ok) continue;
                float3 right = Right(d);
                float3 tangent = layout.TangentAt(d);
                float yaw = Heading(d);
                float3 position = layout.PositionAt(d) + right * (wallLine + 26);
                concrete.AddBox(position, new float3(24f, 0.08f, 64f), yaw, new float2(4f, 4f));
                for (int j = 0; j < 5; j++)
                {
                    // Each of the five trailer slots is skipped with a 15% chance. The slots run
                    // laterally from -9 to +8.6 in steps of 4.4.
                    if (rng.Chance(0.15f)) continue;
                    float3 trailer = position + right * (-9f + j * 4.4f) + tangent * rng.Range(-14f, -8f);
                    trailers[rng.NextInt(trailers.Length)].AddBox(trailer, new float3(2.5f, 3.8f, 12f), yaw, new float2(4f, 4f));
                    // The hut and its base sit 7.6 m ahead of the trailer's centre.
                    tollHuts.AddBox(trailer + tangent * 7.6f + up * 0.4f, new float3(2.5f, 2.8f, 2.6f), yaw);
                    concrete.AddBox(trailer + tangent * 7.6f, new float3(2.4f, 0.5f, 2.4f), yaw);
                }
                // The service building stands 18 m ahead on the pad, and its roof slab overhangs
                // by 0.75 on each side.
                float3 building = position + right * 6f + tangent * 18f;
                buildings.AddBox(building, new float3(9f, 3.6f, 14f), yaw, new float2(4f, 4f));
                concrete.AddBox(building + up * 3.6f,
                    new float3(10.5f, 0.4f, 15.5f), yaw, new float2(4f, 4f));
                for (int j = 0; j < 6; j++)
                {
                    // Six trees are spread 24–34 m ahead and across the pad's width.
                    float3 c = position + right * rng.Range(-10f, 12f) + tangent * rng.Range(24f, 34f);
                    trunks.AddCylinder(c, 0.3f, 2.4f, 6);
                    float r = rng.Range(2f, 3f);
                    leaves.AddSphere(c + up * (2.2f + r * 0.8f), new float3(r, r * 0.9f, r));
                }
                break;
            }

            // Bâtiments à toit, loin de la piste
            for (int i = 0; i < 6; i++)
            {
                float3 position = Anywhere(layout, rng, 119f);
                // A building is skipped if it is under 70 m from the centreline or if Blocked
                // rejects it at a 20 m radius. This gives at most six.
                if (layout.DistanceToCenterline(position) < 70f) continue;
                if (Blocked(position, 20f)) continue;
                float yaw = rng.Range(0f, 90f);
                var rotation = quaternion.RotateY(math.radians(yaw));
                buildings.AddBox(position, new float3(12f, 5.5f, 8f), yaw, new float2(4f, 4f));
                roofs.AddRoof(position + up * 5.5f, new float3(9f, 3f, 13f), yaw + 90, new float2(4f, 4f));
                // The second, larger wing is offset by (14, 0, 4) in the building's own rotated
                // frame. Its roof is not rotated by 90.
                float3 centre = position + math.mul(rotation, new float3(14, 0, 4));
                buildings.AddBox(centre, new float3(10f, 7f, 16f), yaw, new float2(4f, 4f));
                roofs.AddRoof(centre + up * 7f, new float3(11f, 3.5f, 17f), yaw, new float2(4f, 4f));
            }
            // The count is truncated. A DecorDensity of 0.5 gives 160 attempts.
            int groves = (int)(320f * theme.DecorDensity);
            for (int i = 0; i < groves; i++)
            {
                float3 p = Anywhere(layout, rng, 127.5f);
                float off = layout.DistanceToCenterline(p);
                if (off < clearance + 12f) continue;
                // prox grows from 0 at the clearance to 1 at 150 m beyond it.
                float prox = math.saturate((off - clearance) / 150f);
                // Plus clairsemé en s'éloignant de la piste
                float falloff = math.lerp(0.5f, 0.15f, prox);
                if (rng.NextFloat() > falloff) continue;
                if (Blocked(p, 3f)) continue;
                int cluster = rng.NextInt(1, 5);
                for (int c = 0; c < cluster; c++)
                {
                    float3 q = p + new float3(rng.Range(-6f, 6f), 0, rng.Range(-6f, 6f));
                    // Each tree in a cluster is checked on its own, because the ±6 scatter can
                    // bring it back near the track.
                    if (layout.DistanceToCenterline(q) < clearance + 8f) continue;
                    float s = rng.Range(0.8f, 1.3f);
                    trunks.AddCylinder(q, 0.35f * s, 2.6f * s, 6);
                    float r = rng.Range(2.4f, 3.4f) * s;
                    leaves.AddSphere(q + up * (2.4f * s + r * 0.8f), new float3(r, r * 0.9f, r));
                }
            }

            // Alignements d'arbres
            for (int i = 0; i < 4; i++)
            {
                float3 start = Anywhere(layout, rng, Margin * 0.6f);
                // The two angles are drawn independently. The small x nudge keeps normalize away
                // from a zero vector when cos and sin both come out near 0.
                float3 heading = new float3(math.cos(rng.Range(0f, math.PI)), 0, math.sin(rng.Range(0f, math.PI)));
                heading = math.normalize(heading + new float3(0.001f, 0, 0));
                // Fourteen trees spaced 6 m apart make a 78 m row. Points too near the track or
                // blocked are skipped, leaving gaps in the row.
                for (int k = 0; k < 14; k++)
                {
                    float3 p = start + heading * (k * 6f);
                    if (layout.DistanceToCenterline(p) < clearance + 10f) continue;
                    if (Blocked(p, 2f)) continue;
                    trunks.AddCylinder(p, 0.25f, 3f, 5);
                    leaves.AddSphere(p + up * 9f, new float3(1.8f, 7.5f, 1.8f), 8, 7);
                }
            }

            // Collines et nuages autour du circuit
            float2 min = default, max = default;
            layout.Bounds(ref min, ref max);
            float2 mid = (min + max) * 0.5f;
            // Ring radius is half the larger bounds extent plus 187.5. Bounds of 800 by 600 give
            // 587.5. The float2 bounds use .y for world z.
            float centerRadius = math.max(max.x - min.x, max.y - min.y) * 0.5f + 127.5f + 60f;
            for (int k = 0; k < 16; k++)
            {
                // Sixteen hills sit at even angles with ±0.1 rad jitter and are sunk by 14% of
                // their size so they rise out of the ground.
                float angle = math.PI * 2f * k / 16f + rng.Range(-0.1f, 0.1f);
                float dist = centerRadius + rng.Range(0f, 80f);
                float size = rng.Range(80f, 150f);
                hills.AddSphere(new float3(
                    mid.x + math.cos(angle) * dist,
                    -size * 0.14f,
                    mid.y + math.sin(angle) * dist),
                    new float3(size, size * rng.Range(0.22f, 0.34f), size * rng.Range(0.7f, 1f)), 14, 8);
            }
            for (int k = 0; k < 14; k++)
            {
                float angle = rng.Range(0f, math.PI * 2f);
                // Cloud clusters sit anywhere from 60 m out to the hill ring, 80–120 m up.
                float r = rng.Range(60f, centerRadius);
                float3 p = new float3(mid.x + math.cos(angle) * r, rng.Range(80f, 120f), mid.y + math.sin(angle) * r);
                int n = rng.NextInt(3, 6);
                for (int i = 0; i < n; i++)
                {
                    float size = rng.Range(9f, 16f);
                    // Puffs are laid in a row along x, shifted back by about half the row length,
                    // so the cluster roughly surrounds p. Puff sizes vary, so it is not exactly
                    // centred.
                    clouds.AddSphere(p + new float3(i * size * 0.9f - n * size * 0.45f, rng.Range(-2f, 3f), rng.Range(-4f, 4f)),
                        new float3(size, size * 0.6f, size * 0.8f), 10, 7);
                }
            }

            // Global containers (one per material, regardless of count)
            Emit(root, "Béton", concrete, theme.DecorPrimary, ShadowCastingMode.On);
            Emit(root, "Métal", metal, Slot(theme.DecorSecondary, 0));
            Emit(root, "Lampes", lamps, theme.DecorLight, ShadowCastingMode.Off);
            for (int i = 0; i < sign.Length; i++)
            {
                // Sign builders map to accent slots 0–2. The fascia uses 3 and the trailers 4–6.
                Emit(root, $"Panneaux {i + 1}", sign[i], Slot(theme.DecorAccents, i));
            }
            Emit(root, "Auvent du péage", tollCanopy, theme.DecorPrimary);
            Emit(root, "Bandeau du péage", tollFascia, Slot(theme.DecorAccents, 3), ShadowCastingMode.Off);
            for (int i = 0; i < trailers.Length; i++)
            {
                Emit(root, $"Remorques {i + 1}", trailers[i], Slot(theme.DecorAccents, 4 + i));
            }
            Emit(root, "Cabines", tollHuts, Slot(theme.DecorAccents, 6));
            Emit(root, "Murs anti-bruit", noiseWalls, Slot(theme.DecorSecondary, 1));
            Emit(root, "Troncs", trunks, Slot(theme.DecorSecondary, 2));
            Emit(root, "Feuillage", leaves, Slot(theme.DecorSecondary, 3));
            Emit(root, "Collines", hills, Slot(theme.DecorSecondary, 4), ShadowCastingMode.Off);
            Emit(root, "Nuages", clouds, Slot(theme.DecorSecondary, 5), ShadowCastingMode.Off);
            Emit(root, "Toits", roofs, Slot(theme.DecorSecondary, 6));
            Emit(root, "Bâtiments", buildings, Slot(theme.DecorSecondary, 7));
        }

        /// <summary>
        /// Lateral offset of the opposite carriageway's inner edge: 1.6 past the wall line, on the
        /// negative side.
        /// </summary>
        public static float OppositeInner(float wallLine) => -(wallLine + 1.6f);

        static void EmitMesh(Transform root, string name, Mesh mesh, Material material)
        {
            // Quietly does nothing for a null or empty mesh or a missing material, so empty runs
            // produce no objects.
            if (mesh == null || mesh.vertexCount == 0 || material == null) return;
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
    }
}
