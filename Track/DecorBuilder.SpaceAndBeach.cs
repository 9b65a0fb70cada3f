/*
 * Builds the static decor for two theme families, space and beach, inside the partial DecorBuilder
 * class. Each method fills several MeshBuilder instances grouped by material, draws every
 * position, size and rotation from the shared Rng, then hands each builder to Emit with a colour
 * from the theme. Candidate spots are dropped without retry when they come too close to the track
 * centerline or fail Blocked, so loop counts are attempts, not guaranteed objects. Space adds its
 * planet and satellites to _blockers before its lamp loop runs, and Beach passes shore state to
 * ShorePoint, ShoreLine and Palm through one ShoreContext by ref.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Unity.Mathematics.math;
using float2 = Unity.Mathematics.float2;

namespace ZaltaRel.Track
{
    /// <summary>Décors "dérivés du thème" par famille d'univers.</summary>
    public static partial class DecorBuilder
    {
        // ---------- Espace : soucoupes, lunes, nébuleuses ----------
        /// <summary>Astres, astéroïdes, planète à anneau, satellites et feux le long du circuit.</summary>
        static void Space(
            TrackLayout layout,
            TrackTheme theme,
            Rng rng,
            Transform root,
            float clearance
        )
        {
            // Hulls, the ring, spokes and lamp bodies go into one builder and are emitted with
            // DecorPrimary with shadows on.
            var solid = new MeshBuilder();
            // Seven builders indexed 0 to 6, each emitted later with the accent at the same index
            // through Slot.
            var moon = Builders(7);
            var up = new float3(0, 1, 0);
            layout.Bounds(out float2 min, out float2 max);
            // Centre of the track's bounds on the ground plane, e.g. x from -100 to 300 and z from
            // 0 to 200 give (100, 0, 100).
            var mid = new float3((min.x + max.x) * 0.5f, 0, (min.y + max.y) * 0.5f);
            // Half the larger extent, so the bounds above give 200; the planet is placed this far
            // plus 220 from the centre.
            float span = math.max(max.x - min.x, max.y - min.y) * 0.5f;
            // Starts at 0, so a track lying wholly below ground still gives a height range that
            // starts at ground level.
            float heightMax = 0;
            foreach (float3 p in layout.Points)
                heightMax = math.max(heightMax, p.y);

            // Corps célestes
            SkyBodies(layout, theme, rng, root);

            // Nébuleuse lointaine
            var neb = mid + new float3(rng.Range(-200f, 200f), -720f, rng.Range(-200f, 200f));
            // A 520 radius sphere centred 720 below the track, so its top sits about 200 below
            // ground, under the whole circuit.
            moon[6].AddSphere(neb, new float3(520f), 48, 28);

            // Amas d'astéroïdes
            for (int i = 0; i < 160; i++)
            {
                // The first 70 of 160 rocks are small ones near the track; the other 90 are larger
                // and placed anywhere.
                bool near = i < 70;
                float3 rockCenter = near
                    ? AnimalSpot(layout, rng, clearance, 8, 90)
                    : Anywhere(layout, rng, 204f); // Place hors de la route

                // Near rocks get radius 1.5 to 7 and far ones 5 to 28, so the clearance test below
                // must also use the radius.
                float radius = near ? rng.Range(1.5f, 7f) : rng.Range(5f, 28f);
                // Heights span 60 below ground to 60 above the highest track point, whatever
                // height the placement call returned.
                rockCenter.y = rng.Range(-60f, heightMax + 60f);

                // The gap needed grows with the rock, e.g. clearance 10 and radius 20 keep the
                // centre at least 34 from the centerline.
                if (layout.DistanceToCenterline(rockCenter) < clearance + radius + 4
                    || Blocked(rockCenter, radius)
                    )
                {
                    continue;
                }

                // About 70% of rocks go to accent 0 and the rest to accent 1, which gives two rock
                // colours.
                var rockTarget = rng.Chance(0.7f) ? moon[0] : moon[1];
                rockTarget.AddEllipsoid(
                    rockCenter,
                    new float3(
                        radius,
                        radius * rng.Range(0.6f, 0.95f),
                        radius * rng.Range(0.7f, 1.1f)
                    ),
                    quaternion.Euler(rng.Range(0f, 6.3f), rng.Range(0f, 6.3f), rng.Range(0f, 6.3f)),
                    9,
                    6
                );
                // Two lumps per rock, each offset up to 0.6 radius on each axis and sized 0.3 to
                // 0.55 radius, break up the ellipsoid outline.
                for (int j = 0; j < 2; j++)
                    rockTarget.AddSphere(rockCenter + new float3(rng.Range(-1f, 1f), rng.Range(-1f, 1f), rng.Range(-1f, 1f)) * radius * 0.6f, new float3(radius * rng.Range(0.3f, 0.55f)), 7, 5);
            }

            // Anneau de Saturne
            float planetAngle = rng.Range(0f, 6.3f);
            // The planet sits outside the bounds in a random direction, 220 past the half-span and
            // 70 above the highest track point.
            var planetCenter = mid + new float3(cos(planetAngle), 0, sin(planetAngle)) * (span + 220)
                + up * (heightMax + 70);

            // Pitch between 0.3 and 0.7 radians tilts the ring plane; the random yaw sets the
            // direction of that tilt.
            var planetOrientation = quaternion.Euler(rng.Range(0.3f, 0.7f), rng.Range(0f, 6.3f), 0);

            // Centerline and per-point widths of the ring tube, filled in step.
            var ring = new List<float3>();
            var ringWidth = new List<float>();
            // i runs to 48 inclusive, giving 49 points where the last equals the first, so the
            // tube closes on itself.
            for (int i = 0; i <= 48; i++)
            {
                float a = i * 2 * PI / 48;
                ring.Add(planetCenter + mul(planetOrientation, new float3(cos(a), 0, sin(a)) * 70));
                ringWidth.Add(6);
            }
            // The planet's tilted up axis is passed as the tube's reference direction, keeping it
            // in step with the ring plane.
            solid.AddTube(ring, ringWidth, 10, 20, mul(planetOrientation, up));
            // Every other segment gets a star at its midpoint, 24 in all, raised 3.2 along the
            // ring's normal.
            for (int i = 0; i < 48; i += 2) // Étoiles qui brillent dans l'ombre de l'anneau
                moon[2]
                    .AddSphere(
                        lerp(ring[i], ring[i + 1], 0.5f) + mul(planetOrientation, up) * 3.2f,
                        new float3(1.2f),
                        6,
                        4
                    );

            // Planete
            solid.AddEllipsoid(
                planetCenter,
                new float3(14, 10, 14),
                planetOrientation,
                20,
                12
            );

            // Rayons reliant la planète à l'anneau
            for (int i = 0; i < 4; i++)
            {
                // Four spokes at 0, 90, 180 and 270 degrees, each running from the planet centre
                // to the ring radius of 70.
                float orbitAngle = i * PI / 2;
                solid.AddTube(
                    new List<float3>
                        { 
                            planetCenter, 
                            planetCenter + mul(planetOrientation, 
                            new float3(cos(orbitAngle), 0, sin(orbitAngle)) * 70) 
                        },  
                    new List<float> { 2, 2 }, 8, 10
                );
            }

            // Axe polaire avec balise au sommet
            var eqNormal = mul(planetOrientation, up);
            // The pole runs 40 each way along the ring normal, through the planet and past its 10
            // to 14 radii.
            var outer = new List<float3> {
                planetCenter - eqNormal * 40, 
                planetCenter + eqNormal * 40 
            };
            var outerW = new List<float> { 2.5f, 2.5f };
            moon[5].AddTube(outer, outerW, 8, 10);
            // The beacon sits at 41, just beyond the pole's end at 40.
            moon[3].AddSphere(planetCenter + eqNormal * 41, new float3(2.5f), 8, 5);
            // Radius 80 covers the ring's 70 radius; adding it here lets the satellite and lamp
            // loops below see it.
            _blockers.Add((planetCenter.xz, 80));

            // Satellites dispersés
            for (int i = 0; i < 10; i++)
            {
                // Satellites use a wider band than near rocks, 25 to 110 in place of 8 to 90.
                float3 shipPos = AnimalSpot(layout, rng, clearance, 25, 110);
                shipPos.y = rng.Range(5f, heightMax + 40);

                // Satellites use a fixed 14 margin and a Blocked radius of 12, since all of them
                // share one size.
                if (layout.DistanceToCenterline(shipPos) < clearance + 14
                    || Blocked(shipPos, 12)
                    )
                    continue;

                // Only the yaw is free; pitch and roll stay within 0.4 radians so the craft look
                // mostly level.
                float flyYaw = rng.Range(0f, 6.3f);
                var flyRot = quaternion.Euler(
                    rng.Range(-0.4f, 0.4f), 
                    flyYaw, 
                    rng.Range(-0.4f, 0.4f)
                );

                // The body is a block with half extents or sizes as given, turned by the same
                // rotation as every part below.
                solid.AddBlock(shipPos, new float3(2.5f, 2.5f, 3.5f), flyRot);
                // s takes -1 then 1, building the left and right wing in turn.
                for (int s = -1; s <= 1; s += 2)
                {
                    // Lateral offset in the satellite's frame: the strut sits at 0.35 of it
                    // (2.275) and the panel at its full 6.5.
                    float3 wingOffset = mul(flyRot, new float3(s * 6.5f, 0, 0));
                    // Ailes
                    moon[5]
                        .AddBlock(
                            shipPos + wingOffset * 0.35f,
                            new float3(2.6f, 0.2f, 0.2f),
                            flyRot
                        );
                    // Panneaux
                    moon[4].AddBlock(shipPos + wingOffset, new float3(8, 0.12f, 3), flyRot);
                }
                // The antenna tapers from 0.12 to 0.05 along 3.5 units of the craft's local up.
                solid.AddTube(new List<float3>
                    { 
                        shipPos, 
                        shipPos + mul(flyRot, new float3(0, 3.5f, 0)) 
                    },
                new List<float> 
                    { 0.12f, 0.05f }, 
                    4, 
                    2
                );
                // The tip light at 3.6 sits just past the antenna's 3.5 end.
                moon[3]
                    .AddSphere(
                        shipPos + mul(flyRot, new float3(0, 3.6f, 0)),
                        new float3(0.35f),
                        6,
                        4
                    );
                // Recorded with radius 10 after the check at 12, so later placements can sit
                // slightly closer.
                _blockers.Add((shipPos.xz, 10));
            }

            // Feux autour du circuit
            for (float d = 0; d < layout.Length; d += 60)
            {
                // Lamps start at distance 0 and repeat every 60 along the track, e.g. a 250 length
                // gives lamps at 0, 60, 120, 180 and 240.
                float3 point = layout.PositionAt(d);
                // Horizontal side direction; normalizesafe returns zero for a vertical tangent,
                // which would put both lamps on the centerline.
                var sideX = normalizesafe(cross(up, layout.TangentAt(d)));
                for (int s = -1; s <= 1; s += 2)
                {
                    // Each lamp stands 6 past the clearance on its side and 3 above the track
                    // point.
                    float3 lampPos = point + sideX * s * (clearance + 6) + up * 3;
                    if (Blocked(lampPos, 1))
                        continue;
                    // Lamps that pass Blocked are not added to _blockers.
                    solid
                        .AddEllipsoid(
                            lampPos,
                            new float3(0.6f, 1.2f, 0.6f),
                            quaternion.identity,
                            8,
                            5
                        );
                    (s < 0 ? moon[2] : moon[3])
                        .AddSphere(lampPos + up * 1.4f, new float3(0.45f), 6, 4);
                }
            }

            // Émission des meshes
            Emit(root, "Coques", solid, theme.DecorPrimary, ShadowCastingMode.On);
            // Shadows are cast only by builders 0, 1 and 5 (rocks, wing struts and the pole);
            // glowing and flat parts skip them.
            for (int m = 0; m < moon.Length; m++)
                Emit(
                    root,
                    $"Espace {m + 1}",
                    moon[m],
                    Slot(theme.DecorAccents, m),
                    m <= 1 || m == 5 ? ShadowCastingMode.On : ShadowCastingMode.Off
                );

            // Moving ships hang off their own child object; SetParent with false keeps its local
            // transform at the default.
            var wildlife = new GameObject("Vaisseaux").AddComponent<Wildlife>();
            wildlife.transform.SetParent(root, false);
            // Accents 2 and 3 are the same colours as the left and right lamps and the star and
            // beacon lights.
            Starships(layout, theme, rng, wildlife, Slot(theme.DecorAccents, 2), Slot(theme.DecorAccents, 3)); 
        }

        static void Beach(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance)
        {
            var trunks = new MeshBuilder();
            var fronds = new MeshBuilder(); // palmes et feuilles
            // One builder per accent after the first, since accent 0 colours the fronds and
            // parasol i is emitted with accent i + 1.
            var parasols = Builders(theme.DecorAccents.Length - 1);
            var straw = new MeshBuilder();
            var wood = new MeshBuilder();
            var islands = new MeshBuilder();
            var buoys = new MeshBuilder();
            var water = new MeshBuilder();
            layout.Bounds(out float2 min, out float2 max);

            // Côté de la mer et ligne du rivage
            int side = rng.NextInt(4);
            // The shore line sits 45 past the bounds on one random side; sides 0 and 1 use the z
            // bound (float2.y), 2 and 3 the x bound.
            float shore = side switch
            {
                0 => max.y + 45,
                1 => min.y - 45,
                2 => max.x + 45,
                _ => min.x - 45
            };
            // Used by the shore helpers through ctx.
            float far = 330;
            // Palm writes into trunks and fronds from ctx, so the palm meshes of every loop below
            // end up in these two builders.
            var ctx = new ShoreContext { side = side, shore = shore, far = far, min = min, max = max, rng = rng, trunks = trunks, fronds = fronds };

            // Plan d'eau
            float3 corner0 = ShorePoint(0f, 0f, ref ctx);
            // Parameters 0,0 and 1,1 give the two corners the water box spans.
            float3 corner1 = ShorePoint(1f, 1f, ref ctx);
            // The water box is centered between the two opposite corners returned by ShorePoint, and
            // its top sits at 0.025 (-0.2 + 0.45/2), just above ground level.
            water.AddBox(new float3((corner0.x + corner1.x) * 0.5f, -0.2f, (corner0.z + corner1.z) * 0.5f), new float3(corner1.x - corner0.x, 0.45f, corner1.z - corner0.z), 0, new float2(30, 30), float2.zero);

            // Direction vers le large
            var outward = side switch
            {
                0 => new float3(0, 0, 1),
                1 => new float3(0, 0, -1),
                2 => new float3(1, 0, 0),
                _ => new float3(-1, 0, 0)
            };

            // Palmiers
            for (int i = 0; i < 420 * theme.DecorDensity; i++)
            {
                // DistanceToCenterline is computed once here and reused by both the clearance test
                // and the thinning chance.
                float3 spot = Anywhere(layout, rng, 119);
                float d = layout.DistanceToCenterline(spot);
                // The chance of keeping a palm falls from 0.85 at the clearance edge toward
                // 0.3 once 130 past it, since saturate clamps the ratio to 0–1.
                if (d < clearance
                    || ShoreLine(spot, ref ctx) > -4 // On ne plante pas dans le sable
                    || Blocked(spot, 3)
                    || rng.NextFloat() > lerp(0.85f, 0.3f, saturate((d - clearance) / 130f))
                    )
                {
                    continue;
                }
                // Palm sizes vary by a factor of 0.85 to 1.35.
                Palm(spot, rng.Range(0.85f, 1.35f), ref ctx);
            }

            // Décor côtier : paillotes ou parasols
            for (int i = 0; i < 60 * theme.DecorDensity; i++)
            {
                // Trace, e.g. ShoreLine -50 passes both tests and is kept, while -120 fails the
                // second one in 70% of draws.
                float3 decor = Anywhere(layout, rng, 102);
                // ShoreLine is called again on the second test; together the tests keep spots
                // below -6, and 70% of those deeper than -90 are dropped.
                if (ShoreLine(decor, ref ctx) > -6
                    || (ShoreLine(decor, ref ctx) < -90 && rng.Chance(0.7f))
                    )
                    continue;

                // The same size is used as the clearance margin and as the Blocked radius.
                float decorSize = rng.Range(5f, 8f);
                if (layout.DistanceToCenterline(decor) < clearance + decorSize
                    || Blocked(decor, decorSize)
                    )
                {
                    continue;
                }
                // Yaw here is drawn from 0 to 360, while Space draws angles up to 6.3 for
                // quaternion.Euler.
                float yaw = rng.Range(0f, 360f);
                if (rng.Chance(0.35f)) // Paillote
                {
                    // The hut's depth is scaled by 1.2, and the roof overhangs the
                    // walls by 0.8 on every side.
                    wood.AddBox(decor, new float3(decorSize, 3, decorSize * 1.2f), yaw, new float2(2, 2), float2.zero);
                    // The roof starts at height 3, the top of the 3-high walls.
                    straw.AddRoof(decor + new float3(0, 3, 0), new float3(decorSize + 1.6f, 2.4f, decorSize * 1.2f + 1.6f), yaw, new float2(3, 3));
                    continue;
                }

                // Sinon un groupe de parasols au lieu d'une paillote
                for (int p = 0; p < rng.NextInt(2, 5); p++)
                {
                    // Umbrellas scatter up to 6 on each ground axis around the spot and skip only
                    // the track test, not Blocked.
                    float3 umbrella = decor + new float3(rng.Range(-6f, 6f), 0, rng.Range(-6f, 6f));
                    if (layout.DistanceToCenterline(umbrella) < clearance + 2) continue;
                    
                    // Le manche en bois
                    wood.AddCylinder(umbrella, 0.08f, 2.4f, 5);
                    
                    // On en prend un au hasard parmi les couleurs pour décorer
                    parasols[rng.NextInt(parasols.Length)].AddCone(umbrella + new float3(0, 2.1f, 0), 1.9f, 0.7f, 10);
                }
            }

            // Collines lointaines avec palmiers
            for (int p = 0; p < 7; p++)
            {
                // Parameters in 0.1 to 0.9 and 0.25 to 0.85 keep the hills away from the edges of
                // the water range.
                float3 island = ShorePoint(rng.Range(0.1f, 0.9f), rng.Range(0.25f, 0.85f), ref ctx);
                float r = rng.Range(18f, 45f);
                // The ellipsoid is sunk by 0.55 r with a vertical radius of 0.7 r, so its top is
                // 0.15 r above the point, e.g. 3 for r = 20.
                islands.AddSphere(island + new float3(0, -r * 0.55f, 0), new float3(r, r * 0.7f, r * rng.Range(0.7f, 1.2f)), 14, 8);
                // Palms stand at 0.1 r, just below that top, within 0.4 r horizontally.
                for (int t = 0; t < rng.NextInt(1, 4); t++)
                    Palm(island + new float3(rng.Range(-r, r) * 0.4f, r * 0.1f, rng.Range(-r, r) * 0.4f), rng.Range(1f, 1.5f), ref ctx);
            }

            // Bouées au large
            {
                (float lo, float hi) = side < 2 ? (min.x, max.x) : (min.y, max.y);
                // Buoys run 40 past each end of the shore every 22, e.g. x from -100 to 300 gives
                // u = -140, -118 up to 322, 22 buoys.
                for (float u = lo - 40; u < hi + 40; u += 22)
                {
                    // Placed on the shore line and pushed 25 to 40 further out to sea.
                    float3 buoy = (side < 2 ? new float3(u, 0, shore) : new float3(shore, 0, u))
                        + outward * rng.Range(25f, 40f);
                    buoys.AddSphere(buoy, new float3(0.8f, 0.8f, 0.8f), 8, 6);
                }
            }

            // Rochers et petits îlots
            for (int i = 0; i < 25; i++)
            {
                // 25 attempts; rocks share the islands builder and its colour.
                float3 rock = Anywhere(layout, rng, 85);
                float rockSize = rng.Range(1f, 3f);
                if (layout.DistanceToCenterline(rock) < clearance + rockSize || Blocked(rock, rockSize))
                    continue;
                islands.AddSphere(rock, new float3(rockSize, rockSize * 0.6f, rockSize), 7, 5);
            }

            // Mesh en batch
            Emit(root, "Mer", water, theme.Water, ShadowCastingMode.Off);
            Emit(root, "Troncs", trunks, theme.DecorPrimary);
            Emit(root, "Palmes", fronds, Slot(theme.DecorAccents, 0));
            for (int i = 0; i < parasols.Length; i++)
                Emit(root, $"Parasols {i + 1}", parasols[i], Slot(theme.DecorAccents, i + 1));
            Emit(root, "Paille", straw, Slot(theme.DecorSecondary, 0));
            Emit(root, "Bois", wood, Slot(theme.DecorSecondary, 1));
            Emit(root, "Îlots et rochers", islands, Slot(theme.DecorSecondary, 2), ShadowCastingMode.Off);
            Emit(root, "Bouées", buoys, theme.DecorLight, ShadowCastingMode.Off);
        }
    }
}
