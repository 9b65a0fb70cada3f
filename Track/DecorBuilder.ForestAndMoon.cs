/*
 * Scatters forest and moon scenery around a track. Each candidate spot is tested against its
 * distance from the layout's centerline plus the clearance, and against the recorded blockers.
 * Accepted shapes are appended to a few MeshBuilder buckets, and each bucket is emitted once at
 * the end as a child of root with its own material slot. Order matters: items that record a
 * footprint in _blockers do so before later items are tested. Forest also attaches a Wildlife
 * component and gives its deer and rabbits looping routes, while Moon and its probes share Flag,
 * which writes into buckets 5 and 7.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Track
{
    /// <summary>
    /// The scenery outside the road. Forêt is a wood with a cabin, deer and rabbits. Lune is a
    /// crater field under the Earth, with a lander, a base and small probes.
    /// </summary>
    public static partial class DecorBuilder
    {
        /// <summary>
        /// Forest buckets by index: 0 and 2 are crowns; 1 is pine cones and hills; 3 is ferns; 4 is
        /// log growth, stones and chimney; 5 is toadstool caps; 6 is stems and spots; 7 to 9 are
        /// the cabin's log stack, walls and roof. Trunks and logs share the separate bark builder.
        /// </summary>
        private static void Forest(TrackLayout layout, TrackTheme theme, Rng rng, Transform root,
                                   float clearance)
        {
            var bark = new MeshBuilder();
            var colors = Builders(10);
            float3 up = new float3(0f, 1f, 0f);

            // A spot is free only if its whole radius clears the road band and Blocked reports
            // nothing within that radius. For example, a clearance of 6 and a radius of 2 need a
            // centerline distance above 8.
            bool Free(float3 p, float radius) =>
                layout.DistanceToCenterline(p) > clearance + radius && !Blocked(p, radius);

            // A spot around the road, between the two distances from it.
            float3 Near(float from, float to) => AnimalSpot(layout, rng, clearance, from, to);

            void Pine(float3 p, float scale)
            {
                // At scale 1 the trunk gets sizes 0.45 and 6.3. The four cones sit at heights 3.5,
                // 5.88, 8.26 and 10.64, and their first size shrinks 3.4, 2.7, 2.0, 1.3, so each
                // tier is smaller and higher and overlaps the one below.
                float hc = 14f * scale;
                bark.AddCylinder(p, 0.45f * scale, hc * 0.45f, 7);
                for (var i = 0; i < 4; i++)
                    colors[1].AddCone(p + up * (hc * (0.25f + i * 0.17f)), (3.4f - i * 0.7f) * scale, 4.2f * scale, 8);
            }
            void Broadleaf(float3 p, float scale, float3 lean)
            {
                // hz is the trunk top, pushed a quarter of the lean sideways, while the middle
                // control point takes a tenth, so the trunk bends gradually towards the lean as it
                // tapers 0.7, 0.5, 0.35 times scale.
                float hv = 8f * scale;
                float3 hz = p + up * hv + lean * 0.25f;
                // Only a lean longer than 1 grows the branch. Roadside leans of 2.5 to 4.5 always
                // do. Filler leans, with x and z each within ±0.8, pass only near their corners;
                // for example, (0.8, 0.7) gives lengthsq 1.13.
                bark.AddTube(new List<float3> { p, p + up * (hv * 0.5f) + lean * 0.1f, hz },
                             new List<float> { 0.7f * scale, 0.5f * scale, 0.35f * scale }, 7, 4f);
                // A strong lean grows a branch out towards it.
                if (math.lengthsq(lean) > 1f)
                    bark.AddTube(new List<float3> { hz - up * 1.5f, hz + lean * 0.9f + up * 0.8f },
                                 new List<float> { 0.3f * scale, 0.15f * scale }, 6, 2f);
                // Three crowns in four take bucket 0 and the rest take bucket 2, giving two
                // foliage tints.
                var cr = rng.Chance(0.75f) ? colors[0] : colors[2];
                float cu = 4f * scale;
                // The crown moves another 0.75 of the lean past the trunk top, so its centre sits
                // a full lean away from the base; for roadside trees this puts it over the road.
                hz += lean * 0.75f;
                // The main crown is flattened to three quarters of its height and raised half its
                // size, so it rests on the trunk top.
                cr.AddSphere(hz + up * (cu * 0.5f), new float3(cu, cu * 0.75f, cu), 10, 7);
                for (var i = 0; i < 3; i++)
                {
                    // dy is a random angle of nearly a full turn. Each of the three smaller puffs
                    // sits 0.7 crown sizes out in that direction, between 0.5 lower and 1.5
                    // higher.
                    float dy = rng.Range(0f, 6.3f);
                    cr.AddSphere(hz + new float3(math.cos(dy), 0f, math.sin(dy)) * cu * 0.7f +
                                     up * rng.Range(-0.5f, 1.5f),
                                 new float3(cu * 0.6f, cu * 0.5f, cu * 0.6f), 8, 6);
                }
            }

            // Bounds fills a and b as opposite corners in the ground plane. center is their
            // midpoint at height 0 and reach is half the larger side; for example, corners
            // (-100,-40) and (300,160) give center (100, 0, 60) and reach 200.
            float2 a = default, b = default;
            layout.Bounds(ref a, ref b);
            float3 center = new float3((a.x + b.x) * 0.5f, 0f, (a.y + b.y) * 0.5f);
            float reach = math.max(b.x - a.x, b.y - a.y) * 0.5f;

            // Along the road where it runs on the ground: a broadleaf on either side, leaning
            // over the road.
            for (float along = 0f; along < layout.Length; along += rng.Range(10f, 18f))
            {
                // The walk steps 10 to 18 along the road. Stretches on structures, or where the
                // road is higher than 0.5, get no roadside trees.
                if (OnStructure(layout, along)) continue;
                float3 at = layout.PositionAt(along);
                if (at.y > 0.5f) continue;
                // across is the horizontal unit normal to the road; normalizesafe yields zero
                // rather than NaN for a vertical tangent.
                float3 across = math.normalizesafe(math.cross(up, layout.TangentAt(along)));
                for (var side = -1; side <= 1; side += 2)
                {
                    if (rng.Chance(0.25f)) continue;      // a gap in the wood, so the road breathes
                    // Sides -1 and +1 put one tree on each side of the road, 1.5 to 4 beyond the
                    // clearance, dropped to ground height.
                    float3 p = at + across * side * (clearance + rng.Range(1.5f, 4f));
                    p.y = 0f;
                    // This re-check catches bends where the offset spot comes close to another
                    // stretch of road, and spots an earlier item already holds.
                    if (layout.DistanceToCenterline(p) < clearance + 1f || Blocked(p, 1.5f)) continue;
                    // The lean is the offset reversed, so it points from the tree back across the
                    // road and crowns from both sides reach over it.
                    Broadleaf(p, rng.Range(1.1f, 1.4f), -across * side * rng.Range(2.5f, 4.5f));
                }
            }

            // Filler around the circuit: pines and broadleaves, each one blocking its spot.
            for (var i = 0; i < 700f * theme.DecorDensity; i++)
            {
                // The loop bound is 700 times the density, so a density of 0.5 gives 350 attempts.
                // Spots failing Free are skipped without retry, so fewer trees appear.
                float3 p = Near(3f, 45f);
                if (!Free(p, 2f)) continue;
                float s = rng.Range(0.85f, 1.35f);
                if (rng.Chance(0.5f)) Pine(p, s);
                else Broadleaf(p, s, new float3(rng.Range(-0.8f, 0.8f), 0f, rng.Range(-0.8f, 0.8f)));
                // Each filler tree reserves radius 1.2, which is smaller than the 2 it was tested
                // with.
                _blockers.Add((p.xz, 1.2f));
            }

            // The deep woods: thinner the further they are from the road.
            int deep = (int)(1500f * theme.DecorDensity);
            // Deep-woods trees are drawn uniformly over a square reaching 136 beyond reach on each
            // side of center, and they register no blocker.
            for (var i = 0; i < deep; i++)
            {
                var p = new float3(center.x + rng.Range(-reach - 136f, reach + 136f), 0f,
                                   center.z + rng.Range(-reach - 136f, reach + 136f));
                float gap = layout.DistanceToCenterline(p);
                if (gap < clearance + 2f) continue;
                // The keep chance falls linearly from 0.95 at the clearance edge to 0.35 at 150
                // beyond it, and stays there. For example, 75 beyond gives 0.65, so a draw above
                // 0.65 drops the tree.
                if (rng.NextFloat() > math.lerp(0.95f, 0.35f, math.saturate((gap - clearance) / 150f))) continue;
                if (Blocked(p, 2.5f)) continue;
                float s = rng.Range(0.85f, 1.35f);
                if (rng.Chance(0.5f)) Pine(p, s);
                else Broadleaf(p, s, new float3(rng.Range(-0.8f, 0.8f), 0f, rng.Range(-0.8f, 0.8f)));
            }

            // Ferns: five to eight fronds fanned out around a point.
            for (var i = 0; i < 160; i++)
            {
                float3 p = Near(0.5f, 25f);
                if (!Free(p, 1f)) continue;
                // 5 plus NextInt(4) gives the five to eight fronds.
                int caps = 5 + rng.NextInt(4);
                for (var c2 = 0; c2 < caps; c2++)
                {
                    // Fronds are spaced evenly around a full turn with ±0.2 radian of jitter; for
                    // example, six fronds step by about 1.05 radians.
                    float dy = c2 * 2f * math.PI / caps + rng.Range(-0.2f, 0.2f);
                    float3 dir = new float3(math.cos(dy), 0f, math.sin(dy));
                    float h = rng.Range(0.9f, 1.6f);
                    // Each frond is one triangle. Its base is 0.44 wide across its direction and
                    // sits 0.05 above the ground, and its tip lies 0.9 to 1.6 out and 0.5 to 0.9
                    // up. Ferns add no blockers.
                    float3 tip = p + dir * h + up * rng.Range(0.5f, 0.9f);
                    float3 side = math.cross(up, dir) * 0.22f;
                    colors[3].AddTriangle(p + up * 0.05f + side, p + up * 0.05f - side, tip, true);
                }
            }

            // Toadstools: a stem, a flat cap, spots on top.
            for (var i = 0; i < 14; i++)
            {
                // The first nine toadstools go near the road; the other five come from Anywhere
                // with 0.6 of Margin.
                float3 p = i < 9 ? Near(3f, 30f) : Anywhere(layout, rng, Margin * 0.6f);
                // Scale runs from 1.2 to 3. The test radius is 2.5 s and the blocker left behind
                // is 2 s, so s 2 tests 5 and reserves 4.
                float s = rng.Range(1.2f, 3f);
                if (!Free(p, 2.5f * s)) continue;

                // The stem
                colors[6].AddTube(new List<float3> { p, p + up * (1.6f * s) },
                                  new List<float> { 0.45f * s, 0.35f * s }, 10, 2f);
                // eye is the cap centre, just above the stem top at 1.6 s. The cap has a
                // horizontal radius of 1.6 s and a half-height of 0.8 s.
                float3 eye = p + up * (1.7f * s);
                colors[5].AddEllipsoid(eye, new float3(1.6f * s, 0.8f * s, 1.6f * s),
                                       quaternion.identity, 16, 8);
                for (var k = 0; k < 9; k++)
                {
                    float yaw = rng.Range(0f, 6.3f);
                    // Each spot sits on the curve of the cap.
                    float spread = rng.Range(0.3f, 1.2f) * s;
                    // drop is the height of the cap's upper surface at horizontal distance spread,
                    // from the ellipse equation. For example, s 2 and spread 1.6 give a ratio of
                    // 0.5 and a drop of 1.6 times sqrt(0.75), about 1.39. Because spread is at
                    // most 1.2 s, the ratio stays at or below 0.75.
                    float drop = 0.8f * s * math.sqrt(math.max(0f, 1f - spread / (1.6f * s) * (spread / (1.6f * s))));
                    colors[6].AddSphere(eye + new float3(math.cos(yaw) * spread, drop, math.sin(yaw) * spread),
                                        new float3(0.18f * s, 0.06f * s, 0.18f * s), 6, 3);
                }

                _blockers.Add((p.xz, 2f * s));
            }

            // Fallen logs, each with a flat growth along the top.
            for (var i = 0; i < 26; i++)
            {
                // Logs need 7 free, which covers the longest log's half length of 6.
                float3 p = Near(3f, 50f);
                if (!Free(p, 7f)) continue;
                // The direction is random in the ground plane; normalizesafe gives zero for an
                // all-zero draw.
                float3 dir = math.normalizesafe(new float3(rng.Range(-1f, 1f), 0f, rng.Range(-1f, 1f)));
                float len = rng.Range(6f, 12f);
                float r = rng.Range(0.4f, 0.75f);
                // The axis is raised by r so the log rests on the ground, and the log tapers to
                // 0.85 r at the far end.
                bark.AddTube(new List<float3> { p - dir * len * 0.5f + up * r, p + dir * len * 0.5f + up * r },
                             new List<float> { r, r * 0.85f }, 8, 3f);
                // The growth is a flat ellipsoid a little above the log. It spans 0.3 of the log's
                // length each way and is turned by LookRotationSafe to follow dir.
                colors[4].AddEllipsoid(p + up * (r * 1.7f),
                                       new float3(len * 0.3f, 0.12f, r * 0.8f), quaternion.LookRotationSafe(dir, up), 8, 4);
                // The blocker radius is half the log length, so a 10-long log reserves 5 around
                // its middle.
                _blockers.Add((p.xz, len * 0.5f));
            }

            // Stones: most of them near the road, the rest anywhere.
            for (var i = 0; i < 50; i++)
            {
                // Thirty stones go near the road and twenty come from Anywhere; none registers a
                // blocker.
                float3 p = i < 30 ? Near(1f, 45f) : Anywhere(layout, rng, 119f);
                float s = rng.Range(0.6f, 2.4f);
                // Stones are squashed ellipsoids, 1.3 s long and 0.6 to 0.9 s high, turned
                // randomly about the vertical.
                if (Free(p, s))
                    colors[4].AddEllipsoid(p, new float3(s * 1.3f, s * rng.Range(0.6f, 0.9f), s),
                                           quaternion.RotateY(rng.Range(0f, 6.3f)), 8, 5);
            }

            // The cabin reuses the forest buckets and is placed after all the blockers above are
            // recorded.
            WoodcutterCabin(layout, rng, clearance, colors);

            // Hills all round, beyond the woods.
            for (var i = 0; i < 18; i++)
            {
                // Eighteen hills are spaced 20 degrees apart around center with ±0.1 radian of
                // jitter, 20 to 90 beyond reach plus Margin. Each is sunk by 0.15 of its size, so
                // only a dome shows.
                float angle = math.PI * 2f * i / 18f + rng.Range(-0.1f, 0.1f);
                float distance = reach + Margin + rng.Range(20f, 90f);
                float size = rng.Range(80f, 150f);
                colors[1].AddEllipsoid(center + new float3(math.cos(angle) * distance,
                                                           -size * 0.15f,
                                                           math.sin(angle) * distance),
                                       new float3(size, size * rng.Range(0.35f, 0.5f), size * rng.Range(0.7f, 1f)),
                                       quaternion.RotateY(angle), 14, 8);
            }

            // Bark uses the primary decor material. Bucket i uses accent slot i and is named Forêt
            // 1 to 10, and only bucket 3, the ferns, skips shadows.
            Emit(root, "Écorces", bark, theme.DecorPrimary, ShadowCastingMode.On);
            for (var i = 0; i < colors.Length; i++)
                Emit(root, $"Forêt {i + 1}", colors[i], Slot(theme.DecorAccents, i),
                     i == 3 ? ShadowCastingMode.Off : ShadowCastingMode.On);

            // SetParent with false keeps the new object's identity local transform, so Animaux
            // sits at root's origin.
            var wildlife = new GameObject("Animaux").AddComponent<Wildlife>();
            wildlife.transform.SetParent(root, false);
            ForestAnimals(layout, theme, rng, wildlife, clearance);
        }

        // ================================================================================ cabin

        private static void WoodcutterCabin(TrackLayout layout, Rng rng, float clearance, MeshBuilder[] m)
        {
            // When NearestFreeSpot gives no spot the method returns and no cabin is built.
            if (NearestFreeSpot(layout, rng, clearance + 8f, 10f) is not float3 origin) return;
            float3 up = new float3(0f, 1f, 0f);
            // along comes from Towards. yaw is its heading in degrees about the vertical, measured
            // from +z towards +x; for example, along (1,0,0) gives 90.
            float3 along = Towards(layout, origin);
            float yaw = math.degrees(math.atan2(along.x, along.z));
            // AddBox receives yaw in degrees, so the chimney below converts it with radians before
            // rotating its corner offset (2.4, 0, -1.2). This keeps the chimney at the same corner
            // however the cabin turns.
            m[8].AddBox(origin, new float3(7f, FloorHeight, 5.5f), yaw, new float2(2f, 2f), float2.zero);

            // The roof, on top of the walls.
            m[9].AddRoof(origin + up * FloorHeight, new float3(8f, 2.6f, 6.5f), yaw, new float2(2f, 2f));

            // The chimney, off to one corner.
            m[4].AddBox(origin + math.mul(quaternion.RotateY(math.radians(yaw)), new float3(2.4f, 0f, -1.2f)),
                        new float3(0.9f, 6.8f, 0.9f), yaw, new float2(1f, 1f), float2.zero);

            // The log stack, off to one side.
            float3 across = math.cross(up, along);
            // The stack centre is 5 along and 3 across from the cabin origin. Rows 0 to 2 hold 4,
            // 3 and 2 logs at heights 0.25, 0.67 and 1.09. The offset (i − (3 − row)·0.5)·0.5
            // centres each row: row 0 gives −0.75, −0.25, 0.25, 0.75 and row 2 gives ±0.25, so
            // each upper log rests in a gap below it.
            float3 end = origin + along * 5f + across * 3f;
            for (var row = 0; row < 3; row++)
                for (var i = 0; i < 4 - row; i++)
                    m[7].AddTube(new List<float3>
                    {
                        end + across * ((i - (3 - row) * 0.5f) * 0.5f) + up * (0.25f + row * 0.42f) - along * 0.9f,
                        end + across * ((i - (3 - row) * 0.5f) * 0.5f) + up * (0.25f + row * 0.42f) + along * 0.9f
                    }, new List<float> { 0.22f, 0.22f }, 7, 1f);

            // The 9 reserved around the origin covers the walls, the chimney and the log stack,
            // whose far end lies about 6.7 out.
            _blockers.Add((origin.xz, 9f));
        }

        // ================================================================================ animals

        private static void ForestAnimals(TrackLayout layout, TrackTheme theme, Rng rng, Wildlife life,
                                          float clearance)
        {
            // Deer: four herds of two or three, each walking its own loop; the first one has antlers.
            var (body, light, pale) = Herd.DeerMeshes();
            // Each herd gets its own route; the three deer meshes from DeerMeshes are shared by
            // every deer.
            for (var group = 0; group < 4; group++)
            {
                float3 at = AnimalSpot(layout, rng, clearance, 20f, 60f);
                var route = new Wildlife.Route
                {
                    Center = at, Radii = new float2(rng.Range(12f, 25f), rng.Range(6f, 14f)),
                    Yaw = rng.Range(0f, 6.3f), Height = 0f, Rise = 0f, Speed = 1.3f,
                    Phase = rng.Range(0f, 6.3f), Direction = rng.Chance(0.5f) ? 1 : -1
                };
                bool clear = true;
                // The route is sampled at 24 parameters π/12 apart. A herd whose loop comes within
                // clearance plus 3 of the road at any sample is dropped with no retry, so fewer
                // than four herds can appear.
                for (var i = 0; i < 24 && clear; i++)
                    clear = layout.DistanceToCenterline(route.At(i * math.PI / 12f)) > clearance + 3f;
                if (!clear) continue;

                // The bound is evaluated again on every pass, with a new NextInt draw each time.
                // Deer 0 and 1 always pass, and a third appears only when the draw on that pass
                // lifts the bound to 3.
                for (var deer = 0; deer < 2 + rng.NextInt(2); deer++)
                {
                    var t = new GameObject("Cerf").transform;
                    t.SetParent(life.transform, false);
                    // The lead deer has scale 1.1 and is the only one given antlers; the followers
                    // have scales of 0.8 to 0.95.
                    t.localScale = Vector3.one * (deer == 0 ? 1.1f : rng.Range(0.8f, 0.95f));
                    Piece(t, "Robe", body, Slot(theme.DecorSecondary, 0), Vector3.zero, true);
                    Piece(t, "Clair", light, Slot(theme.DecorSecondary, 1), Vector3.zero);
                    if (deer == 0)
                        Piece(t, "Bois", pale, Slot(theme.DecorSecondary, 2), Vector3.zero);
                    var pace = route;
                    pace.Phase += deer * 0.18f;   // walking side by side, not in lockstep
                    life.AddMover(t, pace);
                }
            }

            // Rabbits near the road: small quick loops, hopping as they go.
            for (var i = 0; i < 8; i++)
            {
                float3 at = AnimalSpot(layout, rng, clearance, 4f, 30f);
                var route = new Wildlife.Route
                {
                    Center = at, Radii = new float2(rng.Range(2f, 5f), rng.Range(2f, 5f)),
                    Yaw = rng.Range(0f, 6.3f), Height = 0.25f, Rise = 0.25f, Speed = 3f,
                    Phase = rng.Range(0f, 6.3f), Direction = rng.Chance(0.5f) ? 1 : -1
                };
                // The route is built before this check, so its random draws are used even for a
                // dropped rabbit. Rabbits whose loop centre lies within clearance plus 7 are
                // dropped.
                if (layout.DistanceToCenterline(at) < clearance + 7f) continue;

                // Each rabbit gets its own mesh built around its local origin: a body, a head
                // forward at z 0.25, two ears tilted ±0.15 radian, and a tail behind.
                var fur = new MeshBuilder();
                fur.AddEllipsoid(float3.zero, new float3(0.18f, 0.18f, 0.28f), quaternion.identity, 8, 5);
                fur.AddSphere(new float3(0f, 0.15f, 0.25f), new float3(0.12f), 8, 5);
                for (var side = -1; side <= 1; side += 2)
                    fur.AddEllipsoid(new float3(side * 0.05f, 0.38f, 0.22f),
                                     new float3(0.035f, 0.14f, 0.05f), quaternion.RotateZ(side * 0.15f), 6, 4);
                fur.AddSphere(new float3(0f, 0.05f, -0.3f), new float3(0.07f), 6, 4);   // tail
                var rabbit = new GameObject("Lapin").transform;
                rabbit.SetParent(life.transform, false);
                Piece(rabbit, "Lapin", fur.ToMesh("Lapin"), Slot(theme.DecorSecondary, 3), Vector3.zero);
                // A Height and Rise of 0.25 with a speed of 3 contrast with the deer's flat route
                // at speed 1.3.
                life.AddMover(rabbit, route);
            }
        }

        // ================================================================================ Lune

        private static void Moon(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance)
        {
            bool Free(float3 p, float radius) =>
                layout.DistanceToCenterline(p) > clearance + radius && !Blocked(p, radius);
            float3 Near(float from, float to) => AnimalSpot(layout, rng, clearance, from, to);

            // dust takes the crater rims and ridges. The crater buckets are: 0 bowls and lander
            // cone, 1 boulders and probe legs, 2 ascent module and avionics boxes, 3 descent
            // stage, 4 solar cells, 5 lander and probe frames and flag poles, 7 flag cloths.
            var dust = new MeshBuilder();
            var craters = Builders(8);
            float3 up = new float3(0f, 1f, 0f);

            float2 a = default, b = default;
            layout.Bounds(ref a, ref b);
            float3 center = new float3((a.x + b.x) * 0.5f, 0f, (a.y + b.y) * 0.5f);
            float reach = math.max(b.x - a.x, b.y - a.y) * 0.5f;

            // The Earth: huge, high over the horizon.
            float ya = rng.Range(0f, 6.3f);
            // The Earth sits at a random bearing, 320 up. Its horizontal distance is reach plus
            // 420, capped at 900: reach 300 gives 720, while reach 600 would give 1020 and is
            // capped.
            float3 earth = center + new float3(math.cos(ya), 0f, math.sin(ya)) *
                           math.min(reach + 420f, 900f) + up * 320f;
            var earthMesh = new MeshBuilder();
            // Equal radii of 70 make a sphere, so the Euler turn only changes how its 40 by 24
            // facets lie. It is its own object, outside the buckets, with no shadows.
            earthMesh.AddEllipsoid(earth, new float3(70f), quaternion.Euler(0.4f, ya, 0.3f), 40, 24);
            Emit(root, "La Terre", earthMesh, Slot(theme.DecorSecondary, 0), ShadowCastingMode.Off);

            // Craters: a raised rim all round, a dark bowl inside.
            for (var i = 0; i < 90; i++)
            {
                // Forty small craters (radius 3 to 12) go near the road and fifty larger ones (8
                // to 45) come from Anywhere.
                float3 p = i < 40 ? Near(4f, 70f) : Anywhere(layout, rng, 153f);
                float r = i < 40 ? rng.Range(3f, 12f) : rng.Range(8f, 45f);
                // Beyond the road clearance, the whole crater must be free of earlier blockers,
                // checked at the rim radius scaled by 1.2.
                if (!Free(p, r * 1.2f)) continue;
                // The ring has 25 points, because z 24 comes back to the starting angle. Each
                // point gets its own rim thickness of 0.12 to 0.18 r, so the rim is uneven; r 10
                // gives rims 1.2 to 1.8 thick.
                var ring = new List<float3>();
                var faint = new List<float>();
                for (var z = 0; z <= 24; z++)   // a closed tube: the end joins the start
                {
                    float angle = z * 2f * math.PI / 24f;
                    ring.Add(p + new float3(math.cos(angle), 0f, math.sin(angle)) * r);
                    faint.Add(r * rng.Range(0.12f, 0.18f));
                }
                dust.AddTube(ring, faint, 6, r);
                // The bowl is a 24-sided polygon at 0.95 r, lifted 0.05 so it shows above the
                // ground, and filled from the centre by AddFlat.
                var bowl = new float3[24];
                for (var k = 0; k < bowl.Length; k++)
                {
                    float angle = k * 2f * math.PI / bowl.Length;
                    bowl[k] = p + new float3(math.cos(angle), 0f, math.sin(angle)) * r * 0.95f + up * 0.05f;
                }
                craters[0].AddFlat(p + up * 0.05f, bowl, 10f);
                // The blocker at 1.15 r is slightly smaller than the 1.2 r test; for example, r 10
                // tests 12 and reserves 11.5.
                _blockers.Add((p.xz, r * 1.15f));
            }

            // Boulders: most of them near the road, the rest anywhere.
            for (var i = 0; i < 80; i++)
            {
                // Forty-five boulders go near the road and thirty-five come from Anywhere. They
                // are tilted up to 0.3 radian and register no blocker.
                float3 p = i < 45 ? Near(2f, 60f) : Anywhere(layout, rng, 136f);
                float r = rng.Range(0.6f, 3.5f);
                if (Free(p, r))
                    craters[1].AddEllipsoid(p, new float3(r * 1.3f, r * rng.Range(0.5f, 0.9f), r),
                                            quaternion.Euler(0f, rng.Range(0f, 6.3f),
                                                             rng.Range(-0.3f, 0.3f)), 8, 5);
            }

            // Ridges all round, beyond the craters.
            for (var i = 0; i < 14; i++)
            {
                // Fourteen ridges about 0.45 radian apart, with ±0.15 of jitter, sit at reach plus
                // 0.95 to 1.3 Margin, each sunk by 0.3 of its size.
                float angle = i * 2f * math.PI / 14f + rng.Range(-0.15f, 0.15f);
                float3 p = center + new float3(math.cos(angle), 0f, math.sin(angle)) * (reach + Margin * rng.Range(0.95f, 1.3f));
                float size = rng.Range(60f, 130f);
                dust.AddEllipsoid(p - up * size * 0.3f,
                                  new float3(size, size * rng.Range(0.35f, 0.6f), size * rng.Range(0.7f, 1f)),
                                  quaternion.RotateY(angle), 16, 8);
            }

            // The base is placed after every crater has recorded its blocker, and before the
            // lander and probes look for space.
            MoonBase(layout, theme, rng, root, clearance, craters);

            // The lander: descent stage, ascent module, legs, antenna, and a flag beside it.
            if (NearestFreeSpot(layout, rng, clearance + 8f, 10f) is float3 lander)
            {
                // Parts stack by height: the cone at 0.3, the descent stage at 1.6, the ascent
                // module at 4.2 and the antenna from 5.4 to 7.5.
                craters[3].AddCylinder(lander + up * 1.6f, 2.4f, 1.8f, 8);                 // descent stage
                craters[2].AddBlock(lander + up * 4.2f, new float3(3.2f, 2.4f, 3f),
                                    quaternion.RotateY(rng.Range(0f, 6.3f)));            // ascent module
                craters[0].AddCone(lander + up * 0.3f, 1f, 1.3f, 10);
                for (var leg = 0; leg < 4; leg++)
                {
                    // Legs stand at 45, 135, 225 and 315 degrees. Each foot is 4 out on the
                    // ground, and each strut rises to a point 2 out at height 2.4.
                    float dy = leg * math.PI / 2f + math.PI / 4;
                    float3 foot = lander + new float3(math.cos(dy), 0f, math.sin(dy)) * 4f;
                    craters[5].AddTube(new List<float3> { foot + up * 0.2f, lander + up * 2.4f + new float3(math.cos(dy), 0, math.sin(dy)) * 2f },
                                       new List<float> { 0.12f, 0.1f }, 5, 2f);
                    craters[5].AddCylinder(foot, 0.6f, 0.15f, 8);        // the foot pad
                }
                craters[5].AddTube(new List<float3> { lander + up * 5.4f, lander + up * 7.5f },
                                   new List<float> { 0.05f, 0.03f }, 4, 1f);         // the antenna
                // The flag offset (6, 0, 2) is in world axes and is not turned with the ascent
                // module. The blocker of 8 reaches past the flag, whose cloth ends about 7.6 out.
                Flag(craters, lander + new float3(6f, 0f, 2f), up);
                _blockers.Add((lander.xz, 8f));
            }

            // Small probes: a deck, a solar cell, an avionics box, four legs and a flag.
            for (var i = 0; i < 3; i++)
            {
                float3 p = Near(6f, 30f);
                if (!Free(p, 4f)) continue;
                // Every probe part goes through this rotation with math.mul, so the solar cell
                // stays 1 behind, the box 0.6 ahead, and the legs at ±1.05 by ±1.1 on the deck's
                // own axes.
                var yaw = quaternion.RotateY(rng.Range(0f, 6.3f));
                craters[5].AddBlock(p + up * 0.9f, new float3(1.9f, 0.25f, 3f), yaw);   // the deck
                craters[4].AddBlock(p + up * 1.6f + math.mul(yaw, new float3(0f, 0f, -1f)),
                                    new float3(1.6f, 0.08f, 1f), yaw);                  // the solar cell
                craters[2].AddBlock(p + up * 1.4f + math.mul(yaw, new float3(0f, 0f, 0.6f)),
                                    new float3(0.6f, 0.6f, 0.5f), yaw);                 // the avionics box
                for (int side = -1; side <= 1; side += 2)
                    for (int end = -1; end <= 1; end += 2)
                        craters[1].AddEllipsoid(p + up * 0.45f +
                                                    math.mul(yaw, new float3(side * 1.05f, 0f, end * 1.1f)),
                                                new float3(0.15f, 0.45f, 0.45f), yaw, 10, 5);  // landing legs
                // The flag foot is 3 along the probe's local x, but the flag itself still faces
                // world x.
                Flag(craters, p + math.mul(yaw, new float3(3f, 0f, 0f)), up);
                _blockers.Add((p.xz, 4f));
            }

            // Regolith uses the primary material, and bucket i is emitted as Lune 1 to 8 with
            // accent slot i. Buckets 0 and 6 cast no shadows.
            Emit(root, "Régolithe", dust, theme.DecorPrimary, ShadowCastingMode.On);
            for (var i = 0; i < craters.Length; i++)
                Emit(root, $"Lune {i + 1}", craters[i], Slot(theme.DecorAccents, i),
                     i == 0 || i == 6 ? ShadowCastingMode.Off : ShadowCastingMode.On);
        }

        /// <summary>
        /// The pole is 2.6 high in bucket 5, and the crossbar at 2.55 runs 1.3 along world +x. The
        /// cloth in bucket 7 is centred 0.65 out at 2.15, so its 0.8 height hangs from 2.55 down to
        /// 1.75. The array needs at least eight buckets.
        /// </summary>
        private static void Flag(MeshBuilder[] m, float3 foot, float3 up)
        {
            m[5].AddCylinder(foot, 0.04f, 2.6f, 5);                                     // the pole
            m[5].AddTube(new List<float3> { foot + up * 2.55f, foot + up * 2.55f + new float3(1.3f, 0f, 0f) },
                         new List<float> { 0.025f, 0.025f }, 4, 1f);                    // the crossbar
            m[7].AddBlock(foot + up * 2.15f + new float3(0.65f, 0f, 0f), new float3(1.3f, 0.8f, 0.03f),
                          quaternion.identity);
        }
    }
}
