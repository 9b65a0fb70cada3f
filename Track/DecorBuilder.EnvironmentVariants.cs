/*
 * Builds procedural underwater scenery around a closed track loop as static meshes and a few
 * animated objects under a root transform. Tube decides section by section where a glass tube may
 * cover the track, builds glass, arches and lamps, and returns its per-section keep flags. Seabed
 * scatters rocks, corals, shells, seagrass, kelp, a wreck and bubble vents, using Free and
 * _blockers to keep items apart and off the track, and hands the coral work to BranchCoral and the
 * vent streams to Bubbles. SurfaceAndShafts adds the scrolling sea surface and light shafts, with
 * Piece as a helper that hosts one mesh.
 */
using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Track
{
    public static partial class DecorBuilder
    {
        // ------------------------------------------------------------------
        // The glass tube over the track
        //
        //   Built section by section, every 4 m along the track: a section
        // is only kept if no turn and no other stretch of the track is in
        // its way.
        // ------------------------------------------------------------------
        private static bool[] Tube(
            TrackLayout layout, TrackTheme theme, Transform root, float wallLine)
        {
            //   The tube's radius is just outside the wall line.
            float tubeRadius = wallLine + 0.3f;
            // One section per 4 m, truncated, with at least 4; for example a 402 m loop gives
            // (int)100.5 = 100 sections, and the last one is stretched to end at 402 m.
            int sections = Math.Max(4, (int)(layout.Length / 4f));
            bool[] kept = new bool[sections];

            IReadOnlyList<float3> points = layout.Points;
            // Cumulative distance along the polyline to each point, with distance[0] left at 0, so
            // each point can be compared with a section's start distance.
            float[] distance = new float[points.Count];
            for (int i = 1; i < points.Count; i++)
            {
                distance[i] = distance[i - 1] + math.distance(points[i - 1], points[i]);
            }

            float3 up = new float3(0f, 1f, 0f);
            for (int i = 0; i < sections; i++)
            {
                float from = i * 4f;
                // A section starts kept, and each test below can only clear the flag.
                kept[i] = true;

                //   Not across a turn, with 6 m to spare on either side.
                foreach (TrackFeature feature in layout.Features)
                {
                    if (feature.Kind != TrackFeatureKind.Turn)
                    {
                        continue;
                    }

                    // When End is below Start the turn wraps past the loop's end, so the window is
                    // the union of both tails; for example with Start 390 and End 10, a section at
                    // 2 m is caught by 2 < 16, while one at 200 m fails both tests and stays kept.
                    bool crosses = feature.End >= feature.Start
                        ? from > feature.Start - 6f && from < feature.End + 6f
                        : from > feature.Start - 6f || from < feature.End + 6f;
                    if (crosses)
                    {
                        kept[i] = false;
                    }
                }

                //   Nor where another stretch of the track passes close above or
                // beside it.
                if (kept[i])
                {
                    float3 center = layout.PositionAt(from);
                    // The loop stops at the first point that rejects the section.
                    for (int j = 0; j < points.Count && kept[i]; j++)
                    {
                        //   Points within 40 m along the loop are this same part of the track.
                        float along = math.abs(distance[j] - from);
                        // The shorter way round the loop counts, so on a 400 m loop a point at 390
                        // m is only 10 m from a section at 0 m and is skipped as the same stretch.
                        if (math.min(along, layout.Length - along) < 40f)
                        {
                            continue;
                        }

                        float3 at = points[j];
                        //   How far above this point that stretch is, and how close in plan.
                        float drop = at.y - center.y;
                        float across = math.distance(center.xz, at.xz);
                        // Another stretch rising between 1 and 17.5 m above the section and within
                        // tubeRadius + 4 in plan would run through the tube's dome; with wallLine
                        // 3 the radius is 3.3, so the plan limit is 7.3 m.
                        if (drop > 1f && drop < 17.5f && across < tubeRadius + 4f)
                        {
                            kept[i] = false;
                        }
                        else if (math.abs(drop) <= 1f && across < 2f * tubeRadius + 1f)
                        {
                            kept[i] = false;
                        }
                    }
                }
            }

            MeshBuilder glass = new MeshBuilder();
            MeshBuilder bands = new MeshBuilder();
            MeshBuilder lights = new MeshBuilder();
            // Number of panels across the half circle; the UV divisors of 18 below match it, so
            // the texture spans the arc once.
            int around = 18;
            float3[] low = new float3[around + 1];
            float3[] high = new float3[around + 1];
            for (int i = 0; i < sections; i++)
            {
                // A section is drawn only when both its start and its end (the next section's
                // start, wrapping to section 0) are kept, so no tube ends inside a rejected
                // section.
                if (!kept[i] || !kept[(i + 1) % sections])
                {
                    continue;
                }

                float fromT = i * 4f;
                //   The last section ends at the loop's end.
                float toT = (i + 1) % sections == 0 ? layout.Length : (i + 1) * 4f;
                float3 centerA = layout.PositionAt(fromT);
                float3 centerB = layout.PositionAt(toT);
                // A horizontal side direction from the tangent; normalizesafe yields zero instead
                // of NaN if the tangent points straight up.
                float3 outA = math.normalizesafe(math.cross(up, layout.TangentAt(fromT)), float3.zero);
                float3 outB = math.normalizesafe(math.cross(up, layout.TangentAt(toT)), float3.zero);

                for (int s = 0; s <= around; s++)
                {
                    // Angles run from 0 to PI, giving a half circle from one side over the top to
                    // the other, with around + 1 ring points.
                    float angle = math.PI * s / around;
                    low[s] = TubePoint(centerA, outA, tubeRadius, angle, 0f);
                    high[s] = TubePoint(centerB, outB, tubeRadius, angle, 0f);
                }

                //   A glass section: panels from one side over the top to the other,
                // each facing in towards a point above the track.
                float3 glassNormal = (centerA + centerB) * 0.5f + up * TrackWallHeight;
                for (int b = 0; b < around; b++)
                {
                    float3 face = (low[b] + low[b + 1] + high[b] + high[b + 1]) * 0.25f;
                    // The v coordinate is the distance along the track divided by 8, so the glass
                    // texture repeats every 8 m regardless of section length.
                    glass.AddPanel(low[b], low[b + 1], high[b + 1], high[b],
                        glassNormal - face, new float2(b / 18f, fromT / 8f),
                        new float2((b + 1) / 18f, fromT / 8f),
                        new float2((b + 1) / 18f, toT / 8f), new float2(b / 18f, toT / 8f));
                }

                //   Every third section: three lamps along the top of the tube.
                if (i % 3 == 0)
                {
                    // PI/2 is the top of the arc; PI/5 and 0.8 PI put the other two lamps 36
                    // degrees from each foot up towards the top.
                    foreach (float angle in new[] { math.PI / 2f, math.PI / 5f, math.PI * 0.8f })
                    {
                        lights.AddSphere(TubePoint(centerA, outA, tubeRadius, angle, -0.1f),
                            new float3(0.22f), 6, 4);
                    }

                    //   A metal arch just outside the glass, from one side over the top
                    // to the other.
                    List<float3> line = new List<float3>();
                    List<float> width = new List<float>();
                    // Thirteen points from angle 0 to PI give twelve segments over the arch, all
                    // with the same width.
                    for (int j = 0; j <= 12; j++)
                    {
                        line.Add(TubePoint(centerA, outA, tubeRadius, math.PI * j / 12f, 0.3f));
                        width.Add(0.28f);
                    }

                    bands.AddTube(line, width, 6, 4f);
                    //   A block at each of the arch's feet.
                    bands.AddBox(TubePoint(centerA, outA, tubeRadius, 0f, 0.2f) - up * 0.4f,
                        new float3(0.9f, 0.6f, 0.9f));
                    bands.AddBox(TubePoint(centerA, outA, tubeRadius, math.PI, 0.2f) - up * 0.4f,
                        new float3(0.9f, 0.6f, 0.9f));
                }
            }

            // The three tube meshes take slots 0, 1 and 2 of DecorSecondary; only the arches cast
            // shadows.
            Emit(root, "Tube de verre", glass, Slot(theme.DecorSecondary, 0),
                ShadowCastingMode.Off);
            Emit(root, "Arceaux", bands, Slot(theme.DecorSecondary, 1), ShadowCastingMode.On);
            Emit(root, "Lampes du tube", lights, Slot(theme.DecorSecondary, 2),
                ShadowCastingMode.Off);

            // The flags are returned uncut, including sections that were kept but not drawn
            // because the next one was rejected.
            return kept;
        }

        // ------------------------------------------------------------------
        // The sea floor: rocks, five kinds of coral, seagrass, plants, a wreck, bubbles
        // ------------------------------------------------------------------
        private static void Seabed(
            TrackLayout layout, TrackTheme theme, Rng rng, Transform root,
            float clearance)
        {
            MeshBuilder rocks = new MeshBuilder();
            // Ten builders, each emitted as its own mesh: 0 to 2 branch corals, 2 fans, 3 organ
            // pipes, 4 brain corals, 6 anemones, 7 starfish, 8 shells and 9 seagrass.
            MeshBuilder[] corals = Builders(10);
            MeshBuilder wreck = new MeshBuilder();
            MeshBuilder treasure = new MeshBuilder();
            float3 up = new float3(0f, 1f, 0f);

            // A spot is usable only when its footprint of the given radius stays beyond the
            // clearance from the centerline and Blocked does not reject it.
            bool Free(float3 spot, float radius)
            {
                return layout.DistanceToCenterline(spot) > clearance + radius
                    && !Blocked(spot, radius);
            }

            // Picks a random distance along the loop and a random side, then moves out sideways by
            // clearance plus a random extra between from and to, dropped to the floor at y = 0; a
            // negative from lets the spot fall inside the clearance, which callers with their own
            // looser check accept.
            float3 Near(float from, float to)
            {
                float at = rng.Range(0f, layout.Length);
                float side = rng.Chance(0.5f) ? 1f : -1f;
                float3 outward = math.normalizesafe(
                    math.cross(up, layout.TangentAt(at)), float3.zero);
                float3 spot = layout.PositionAt(at)
                    + outward * side * (clearance + rng.Range(from, to));
                spot.y = 0f;
                return spot;
            }

            //   Rocks: clusters of flattened blobs, some of them big.
            for (int i = 0; i < 90; i++)
            {
                // The first 40 tries stay within 4 to 60 m beyond the clearance and are kept
                // smaller, at most 4.5 m against 9 m for the rest.
                float3 spot = i < 40 ? Near(4f, 60f) : Anywhere(layout, rng, 119f);
                float size = rng.Range(1.5f, i < 40 ? 4.5f : 9f);
                if (!Free(spot, size))
                {
                    continue;
                }

                for (int b = 0; b < 1 + rng.NextInt(3); b++)
                {
                    // Each blob is offset by up to size in x and z, and lifted by a fifth of its
                    // own scale so its lower part sits in the floor.
                    float3 off = new float3(rng.Range(-1f, 1f), 0f, rng.Range(-1f, 1f)) * size;
                    float s = size * rng.Range(0.5f, 1f);
                    rocks.AddSphere(spot + off + up * (s * 0.2f),
                        new float3(s * rng.Range(0.9f, 1.4f), s * rng.Range(0.55f, 0.9f),
                            s * rng.Range(0.9f, 1.3f)), 9, 6, rng.Range(0f, 360f));
                }

                // The footprint recorded for the cluster is 1.5 times its size, since the offset
                // blobs spread wider than the single radius Free checked.
                _blockers.Add((spot.xz, size * 1.5f));
            }

            //   Corals: the five kinds, near the track first.
            for (int i = 0; i < 260; i++)
            {
                // Of 260 tries, the first 200 are placed 0.5 to 30 m beyond the clearance; the
                // footprint tested is 70 percent of the height.
                float3 spot = i < 200 ? Near(0.5f, 30f) : Anywhere(layout, rng, 85f);
                int kind = rng.NextInt(5);
                float height = rng.Range(1.2f, 3.2f);
                if (!Free(spot, height * 0.7f))
                {
                    continue;
                }

                switch (kind)
                {
                    case 0:
                    {
                        // The branch coral goes into one of the first builders, picked at random,
                        // so the same kind is split over several meshes and materials.
                        BranchCoral(corals[rng.NextInt(3)], rng, spot, height);
                        break;
                    }
                    case 1:
                    {
                        //   A brain coral: a knobbly ball sitting on the floor.
                        corals[4].AddSphere(spot - up * (height * 0.25f),
                            new float3(height, height * 0.75f, height), 12, 8,
                            rng.Range(0f, 360f));
                        break;
                    }
                    case 2:
                    {
                        //   A fan coral: a thin disc on a short stem.
                        float3 along = Towards(layout, spot);
                        // The disc is 0.12 thin along the direction from Towards, so its broad
                        // face turns across that direction, raised to 0.9 of the height above a
                        // stem of 0.3 of it.
                        corals[2].AddEllipsoid(spot + up * (height * 0.9f),
                            new float3(height * 1.2f, height, 0.12f),
                            quaternion.LookRotationSafe(along, up), 12, 8);
                        corals[2].AddCylinder(spot, 0.12f, height * 0.3f, 5);
                        break;
                    }
                    case 3:
                    {
                        //   An organ pipe coral: tubes in a bundle.
                        for (int t = 0; t < 3 + rng.NextInt(3); t++)
                        {
                            // Tubes spread up to 0.8 times the height in x and z, each with its
                            // own radius and a height of 0.72 to 2.04 times the coral height.
                            float3 off = spot + new float3(
                                rng.Range(-0.8f, 0.8f), 0f, rng.Range(-0.8f, 0.8f)) * height;
                            corals[3].AddCylinder(off, rng.Range(0.3f, 0.55f),
                                rng.Range(1.2f, 3.4f) * height * 0.6f, 9);
                        }

                        break;
                    }
                    default:
                    {
                        //   Anemones: stubby stalks, each with a swollen head.
                        for (int t = 0; t < 4; t++)
                        {
                            float3 off = spot + new float3(rng.Range(-1f, 1f), 0f,
                                rng.Range(-1f, 1f)) * height * 0.6f;
                            // Each anemone is a 0.6 m stalk topped by a flattened ball whose
                            // center is 0.15 m above the stalk's top.
                            corals[6].AddCylinder(off, 0.35f, 0.6f, 8);
                            corals[6].AddSphere(off + up * 0.75f,
                                new float3(0.55f, 0.35f, 0.55f), 8, 5);
                        }

                        break;
                    }
                }
            }

            //   Starfish and shells, scattered near the track.
            for (int i = 0; i < 70; i++)
            {
                float3 spot = Near(-2f, 25f);
                // The looser check allows items down to 4 m inside the clearance, so shells and
                // stars can lie closer to the track than corals, with only a 1 m radius tested
                // against Blocked.
                if (layout.DistanceToCenterline(spot) < clearance - 4f
                    || Blocked(spot, 1f))
                {
                    continue;
                }

                // Even tries make starfish, odd tries make shells.
                if (i % 2 == 0)
                {
                    //   A five-pointed star lying flat on the floor.
                    float size = rng.Range(0.35f, 0.7f);
                    float3[] rings = new float3[10];
                    float turn = rng.Range(0f, 6.3f);
                    for (int s = 0; s < 10; s++)
                    {
                        // Ten points 36 degrees apart, alternating full size and 0.4 of it, give
                        // five tips and five inner corners.
                        float a = turn + s * math.PI / 5f;
                        rings[s] = spot + up * 0.08f + new float3(
                            math.cos(a), 0f, math.sin(a)) * (s % 2 == 0 ? size : size * 0.4f);
                    }

                    // The star's center sits 0.06 m above its rim points.
                    corals[7].AddFlat(spot + up * 0.14f, rings, 1f);
                }
                else
                {
                    //   A shell: a small flattened blob.
                    corals[8].AddSphere(spot, new float3(0.35f, 0.18f, 0.28f)
                        * rng.Range(0.8f, 1.6f), 8, 4, rng.Range(0f, 360f));
                }
            }

            //   Seagrass: tufts of thin blades.
            for (int i = 0; i < 40; i++)
            {
                float3 spot = Near(-1f, 35f);
                // Each tuft takes a 2 m radius for Blocked, while the clearance test lets it come
                // 3 m inside the clearance.
                if (layout.DistanceToCenterline(spot) < clearance - 3f || Blocked(spot, 2f))
                {
                    continue;
                }

                // Forty blades per tuft spread over a 6 m square, each with a base 0.14 m wide,
                // turned 1.7 radians from the previous blade, and a tip leaning up to 0.4 m
                // sideways.
                for (int k = 0; k < 40; k++)
                {
                    float3 foot = spot + new float3(
                        rng.Range(-3f, 3f), 0f, rng.Range(-3f, 3f));
                    float3 away = new float3(rng.Range(-0.4f, 0.4f), 0f, rng.Range(-0.4f, 0.4f));
                    float height = rng.Range(0.6f, 1.6f);
                    float3 along = new float3(math.cos(k * 1.7f), 0f, math.sin(k * 1.7f)) * 0.07f;
                    corals[9].AddTriangle(foot - along, foot + along,
                        foot + up * height + away, twoSided: true);
                }
            }

            //   Plants: tall stems with small leaves, swaying together.
            for (int i = 0; i < 9; i++)
            {
                // Nine tries, the first five within 6 to 30 m beyond the clearance, each needing
                // an 8 m radius free, which matches the footprint recorded after it.
                float3 spot = i < 5 ? Near(6f, 30f) : Anywhere(layout, rng, 85f);
                if (!Free(spot, 8f))
                {
                    continue;
                }

                // Each plant gets its own transform so KelpSway can move it as a whole; the stems
                // below are in its local space, centered on spot.
                Transform plant = new GameObject("Laminaires").transform;
                plant.SetParent(root, false);
                plant.position = spot;

                MeshBuilder stems = new MeshBuilder();
                for (int s = 0; s < 8; s++)
                {
                    // Eight stems within a 6 m square around the plant's origin, each 9 to 22 m
                    // tall.
                    float3 at = new float3(rng.Range(-6f, 6f), 0f, rng.Range(-6f, 6f));
                    float height = rng.Range(9f, 22f);
                    List<float3> line = new List<float3>();
                    List<float> width = new List<float>();
                    float phase = rng.Range(0f, 6.3f);
                    for (int p = 0; p <= 10; p++)
                    {
                        float t = p / 10f;
                        // The stem wanders up to 0.8 m in x and 0.6 m in z through sine and cosine
                        // waves offset by the stem's phase, and thins from 0.18 at the foot to
                        // 0.06 at the top.
                        line.Add(at + new float3(
                            math.sin(t * 3f + phase) * 0.8f, t * height,
                            math.cos(t * 2.3f + phase) * 0.6f));
                        width.Add(math.lerp(0.18f, 0.06f, t));
                    }

                    stems.AddTube(line, width, 5, 3f);
                    //   Leaves along the stem, alternating.
                    for (int l = 2; l < 10; l++)
                    {
                        // Leaves sit on joints 2 to 9, skipping the foot and the tip, each turned
                        // 2.1 radians from the last.
                        float3 joint = line[l];
                        float3 away = new float3(math.cos(l * 2.1f + phase), 0f,
                            math.sin(l * 2.1f + phase));
                        stems.AddTriangle(joint, joint + away * 1.6f + up * 1.2f,
                            joint + up * 1.4f, twoSided: true);
                    }
                }

                GameObject strand = new GameObject("Lanières");
                strand.transform.SetParent(plant, false);
                strand.AddComponent<MeshFilter>().sharedMesh = stems.ToMesh("Laminaires");
                MeshRenderer strandRenderer = strand.AddComponent<MeshRenderer>();
                strandRenderer.sharedMaterial = Slot(theme.DecorAccents, 5);
                strandRenderer.shadowCastingMode = ShadowCastingMode.Off;

                _blockers.Add((spot.xz, 8f));
                // Each plant gets its own random sway phase, so neighbouring plants are not in
                // step.
                plant.gameObject.AddComponent<KelpSway>().Phase = rng.Range(0f, 6.3f);
            }

            //   A wreck, half sunk in the floor well outside the track.
            float3? wreckAt = NearestFreeSpot(layout, rng, clearance + 12f, 22f);
            if (wreckAt is float3 spotWreck)
            {
                float3 along = Towards(layout, spotWreck);
                // The heading in degrees from the direction from Towards, measured from +z towards
                // +x, with up to 30 degrees of random turn.
                float turn = math.degrees(math.atan2(along.x, along.z)) + rng.Range(-30f, 30f);
                Transform wrecked = new GameObject("Épave").transform;
                wrecked.SetParent(root, false);
                // The wreck is sunk 1.2 m and rolled 22 degrees on its side, with a slight 4
                // degree pitch.
                wrecked.SetPositionAndRotation(spotWreck - up * 1.2f,
                    Quaternion.Euler(4f, turn, 22f));

                MeshBuilder timber = new MeshBuilder();
                // The hull outline runs from -14 to 16 along its length, with a point at 16 as the
                // bow.
                Prism(timber, new float3(0f, 0f, 0f), new[]
                {
                    new float2(-3.5f, -14f), new float2(3.5f, -14f), new float2(4.5f, 0f),
                    new float2(3f, 10f), new float2(0f, 16f), new float2(-3f, 10f),
                    new float2(-4.5f, 0f),
                }, 6.5f);
                //   A cabin, a mast and a broken one.
                timber.AddBox(new float3(0f, 6.5f, -10f), new float3(6f, 3f, 6f), 0f,
                    new float2(2f, 2f));
                timber.AddCylinder(new float3(0f, 6.5f, 2f), 0.5f, 16f, 8);
                timber.AddCylinder(new float3(0f, 6.5f, -4f), 0.45f, 7f, 8);

                GameObject hull = new GameObject("Coque");
                hull.transform.SetParent(wrecked, false);
                hull.AddComponent<MeshFilter>().sharedMesh = timber.ToMesh("Épave");
                MeshRenderer hullRenderer = hull.AddComponent<MeshRenderer>();
                hullRenderer.sharedMaterial = Slot(theme.DecorSecondary, 6);

                //   A chest beside it, with a little gold showing.
                float3 forward = math.normalizesafe(math.cross(up, along), float3.zero);
                // The chest, spar and treasure are placed from spotWreck directly, not inside the
                // wreck transform, so the wreck's tilt and sinking do not apply to them.
                float3 chest = spotWreck + forward * 14f;
                wreck.AddBox(chest, new float3(2.2f, 1.2f, 1.4f), turn);
                // The lid sits 1.8 m up, on top of the 1.2 m box, turned 8 degrees further so it
                // looks ajar.
                wreck.AddBox(chest + up * 1.2f + new float3(0f, 0.6f, 0f),
                    new float3(2.2f, 0.25f, 1.4f), turn + 8f);
                // Sixteen flat coins on top of the chest, then ten more scattered over a 5 m
                // square on the floor around it.
                for (int t = 0; t < 16; t++)
                {
                    treasure.AddSphere(chest + up * 1.15f + new float3(
                        rng.Range(-0.8f, 0.8f), rng.Range(0f, 0.3f), rng.Range(-0.5f, 0.5f)),
                        new float3(0.22f, 0.07f, 0.22f), 8, 3);
                }

                for (int t = 0; t < 10; t++)
                {
                    treasure.AddSphere(chest + new float3(
                        rng.Range(-2.5f, 2.5f), 0.04f, rng.Range(-2.5f, 2.5f)),
                        new float3(0.22f, 0.06f, 0.22f), 8, 3);
                }

                //   A fallen spar lying on the floor beside it.
                List<float3> trail = new()
                {
                    spotWreck + along * 10f + up * 0.4f,
                    spotWreck + along * 10f + forward * 15f + up * 0.6f,
                };
                wreck.AddTube(trail, new List<float> { 0.45f, 0.35f }, 8, 4f);

                // The wreck's footprint is recorded only after the chest and spar are built, and
                // covers a 22 m radius around the hull's spot.
                _blockers.Add((spotWreck.xz, 22f));

                //   Bubbles rising from the hull and from the chest.
                Bubbles(theme, root, spotWreck + up * 2f, rng, 4f);
                Bubbles(theme, root, chest + up * 1.5f, rng, 6f);
            }

            //   A few vents around the track, each with its stream of bubbles.
            for (int i = 0; i < 10; i++)
            {
                // Ten tries for vents, each needing a 1 m radius free, with a random rate of 3 to
                // 7 bubbles per second.
                float3 at = Near(2f, 25f);
                if (Free(at, 1f))
                {
                    Bubbles(theme, root, at, rng, rng.Range(3f, 7f));
                }
            }

            // Rocks take DecorPrimary as it is, while every other mesh here takes a slot of a
            // theme list.
            Emit(root, "Rochers", rocks, theme.DecorPrimary, ShadowCastingMode.On);
            for (int c = 0; c < corals.Length; c++)
            {
                // Builder 5 is skipped here.
                if (c == 5)
                {
                    continue;
                }

                // Each builder c takes slot c of DecorAccents, the same list the kelp takes slot 5
                // from; only the seagrass, builder 9, casts no shadow.
                Emit(root, $"Fond {c + 1}", corals[c], Slot(theme.DecorAccents, c),
                    c == 9 ? ShadowCastingMode.Off : ShadowCastingMode.On);
            }

            // The wreck's timber uses DecorSecondary slot 6, as its hull does, so both look alike.
            Emit(root, "Bois d'épave", wreck, Slot(theme.DecorSecondary, 6), ShadowCastingMode.On);
            Emit(root, "Trésor", treasure, Slot(theme.DecorSecondary, 7),
                ShadowCastingMode.Off);
        }

        /// <summary>
        /// One coral made of branches: each branch forks a little and keeps going,
        /// as a real staghorn grows. Built into one shared builder.
        /// </summary>
        private static void BranchCoral(
            MeshBuilder builder, Rng rng, float3 foot, float size)
        {
            float3 up = new float3(0f, 1f, 0f);

            void Branch(float3 from, float3 direction, float length, float radius, int depth)
            {
                float3 tip = from + direction * length;
                // Each branch is a single tube narrowing to 75 percent of its radius, capped by a
                // ball at the tip so joints look rounded.
                builder.AddTube(new List<float3> { from, tip }, new List<float> { radius, radius * 0.75f }, 6, 2f);
                builder.AddSphere(tip, new float3(radius * 0.8f), 6, 4, 0f);
                if (depth == 0)
                {
                    return;
                }

                // A depth-2 call forks three times and a depth-1 call twice, so one coral has 1 +
                // 3 + 6 = 10 branches.
                for (int b = 0; b < 2 + (depth > 1 ? 1 : 0); b++)
                {
                    //   Each branch keeps away from a neighbour by turning and lifting.
                    float3 turn = new float3(rng.Range(-0.7f, 0.7f), 0f, rng.Range(-0.7f, 0.7f));
                    // The random sideways turn plus a 0.4 lift is normalized, and normalizesafe
                    // yields zero if the sum cancels out.
                    float3 next = math.normalizesafe(direction + turn + up * 0.4f, float3.zero);
                    // Each level shrinks the length to 60 to 80 percent and the radius to 70
                    // percent; with size 2 the trunk is 1.2 long and 0.24 thick, its children
                    // 0.168 thick and the last level about 0.118.
                    Branch(tip, next, length * rng.Range(0.6f, 0.8f), radius * 0.7f, depth - 1);
                }
            }

            // The trunk grows straight up from the foot, its length 60 percent of size and its
            // radius 12 percent.
            Branch(foot, up, size * 0.6f, size * 0.12f, 2);
        }

        /// <summary>
        /// Bubbles from a vent: little glass spheres rising from the seabed and
        /// drifting out of sight. They live in world space, so bubbles already
        /// released keep rising where they are.
        /// </summary>
        private static void Bubbles(TrackTheme theme, Transform root, float3 at, Rng rng, float rate)
        {
            // Without a material in slot 5 no bubble object is made at all.
            Material glass = Slot(theme.DecorSecondary, 5);
            if (glass == null)
            {
                return;
            }

            GameObject systemHost = new GameObject("Bulles");
            systemHost.transform.SetParent(root, false);
            systemHost.transform.position = at;
            //   A stream of bubbles pours out of a vent as a narrow cone pointing
            //   straight up.
            systemHost.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);

            ParticleSystem system = systemHost.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared so its modules are set up before it first
            // plays.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(9f, 14f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.55f);
            main.startColor = new UnityEngine.Color(0.85f, 0.97f, 1f, 0.8f);
            // At the highest rate of 7 per second and the longest lifetime of 14 s, about 98
            // bubbles are alive at once, under this cap of 160.
            main.maxParticles = 160;
            // Prewarm with loop makes the stream start as if it had already been running, with
            // bubbles already spread up the column.
            main.prewarm = true;
            main.loop = true;
            ParticleSystem.EmissionModule emission = system.emission;
            // Mobile platforms emit at half the rate.
            emission.rateOverTime = rate * (Application.isMobilePlatform ? 0.5f : 1f);
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 4f;
            shape.radius = 0.4f;
            ParticleSystem.NoiseModule noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.5f;
            noise.frequency = 0.4f;

            // Adding a ParticleSystem adds its renderer as well, so the renderer is fetched rather
            // than added.
            ParticleSystemRenderer renderer = systemHost.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = glass;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            system.Play();
        }

        // ------------------------------------------------------------------
        // Above: the sea's surface and light shafts
        // ------------------------------------------------------------------
        private static void SurfaceAndShafts(
            TrackLayout layout, TrackTheme theme, Rng rng, Transform root,
            float clearance)
        {
            //   The surface reaches well past the track's bounds.
            layout.Bounds(out float2 min, out float2 max);
            // The bounds grow by 340 m on every side, so the surface reaches far past the track.
            min -= 340f;
            max += 340f;

            //   One big downward-facing panel forms the surface, scrolled on its own.
            MeshBuilder surface = new MeshBuilder();
            float3 down = new float3(0f, -1f, 0f);
            surface.AddPanel(
                new float3(min.x, SeaSurface, min.y), new float3(max.x, SeaSurface, min.y),
                new float3(max.x, SeaSurface, max.y), new float3(min.x, SeaSurface, max.y),
                down, (max - min) / 22f);
            Material surfaceMaterial = Slot(theme.DecorSecondary, 3);
            // Without a surface material the surface mesh is built but no object is made.
            if (surfaceMaterial != null)
            {
                Transform panel = Piece(root, "Surface", surface.ToMesh("Surface"),
                    surfaceMaterial, Vector3.zero);
                panel.gameObject.AddComponent<UvScroll>().Speed = 0.015f;
            }

            //   Light shafts: slanted planes from the floor up to the surface, away
            // from the track.
            MeshBuilder shafts = new MeshBuilder();
            // One shared slant for every shaft, leaning towards +x and +z, normalized so lean.y is
            // about 0.94.
            float3 lean = math.normalizesafe(new float3(0.35f, 1f, 0.2f), float3.zero);
            for (int i = 0; i < 24; i++)
            {
                float3 at = Anywhere(layout, rng, 85f);
                // Shafts are kept only 12 m or more beyond the clearance from the centerline, so
                // they stay away from the track.
                if (layout.DistanceToCenterline(at) < clearance + 12f)
                {
                    continue;
                }

                // Dividing by lean.y scales the slant so its rise is SeaSurface, so the top
                // reaches the surface when the foot is at height 0.
                float3 top = at + lean * ((SeaSurface) / lean.y);
                float r = rng.Range(3f, 7f);
                //   Two crossed planes per shaft, so it reads from any bearing.
                for (int p = 0; p < 2; p++)
                {
                    // One plane spans x and the other z; each is 1.6 times wider at the floor than
                    // at the surface.
                    float3 side = p == 0 ? new float3(1, 0, 0) : new float3(0, 0, 1);
                    shafts.AddPanel(
                        at - side * r * 1.6f, at + side * r * 1.6f, top + side * r,
                        top - side * r, math.cross(side, lean), new float2(0, 0),
                        new float2(1, 0), new float2(1, 1), new float2(0, 1));
                }
            }

            Emit(root, "Rais de lumière", shafts, Slot(theme.DecorSecondary, 4),
                ShadowCastingMode.Off);
        }

        /// <summary>A child transform carrying one mesh and one shared material.</summary>
        private static Transform Piece(
            Transform parent, string name, Mesh mesh, Material material, Vector3 at = default,
            bool shadows = false)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(parent, false);
            host.transform.localPosition = at;
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = host.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Shadows default to off unless the caller asks for them.
            renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return host.transform;
        }
    }
}
