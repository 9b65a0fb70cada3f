/*
 * Fills the ground around a track with procedural scenery for three themes: desert, snow and
 * docks. Each theme method makes its own MeshBuilder sets and draws every random choice from the
 * one Rng passed in, in program order, so reordering loops changes which values each placement
 * gets. Most candidates are rejected when their footprint would come within the clearance of the
 * centreline or when Blocked reports them. Once placement is done, each builder goes to Emit with
 * a theme material. Snow and Docks also share TrackLamps, which adds lamp geometry to the caller's
 * builders and may create real Light objects under root.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Unity.Mathematics.math;

namespace ZaltaRel.Track
{
    public static partial class DecorBuilder
    {
        /// <summary>
        /// Returns null when the array is null or shorter than index + 1, so a theme with fewer
        /// materials than slots passes null on to Emit rather than failing here.
        /// </summary>
        static Material Slot(Material[] materials, int index)
            => materials != null && index < materials.Length ? materials[index] : null;

        /// <summary>
        /// Always returns at least one builder, so callers can index it with
        /// rng.NextInt(result.Length) even when the theme has no spare accent materials.
        /// </summary>
        static MeshBuilder[] Builders(int count)
        {
            var result = new MeshBuilder[max(1, count)];
            for (var i = 0; i < result.Length; i++) result[i] = new MeshBuilder();
            return result;
        }

        // A random place inside the area that surrounds the track
        static float3 Anywhere(TrackLayout layout, Rng rng, float margin)
        {
            float2 min = default, max = default;
            // Bounds fills min and max by ref; their x and y components are used as world x and z.
            layout.Bounds(ref min, ref max);
            // The point sits at ground height, inside the bounds grown by margin on every side.
            // For example, bounds x 0..100 with margin 102 give x in -102..202.
            return new float3(rng.Range(min.x - margin, max.x + margin), 0, rng.Range(min.y - margin, max.y + margin));
        }

        // Lamps alongside the road, alternating sides, skipping the structures
        static void TrackLamps(TrackLayout layout, TrackTheme theme, Transform root, float wallOffset,
            MeshBuilder posts, MeshBuilder lamps, float height = 7, float spacing = 30)
        {
            // Counts placed lamps, not stations, so skipped structure stations do not break the
            // left/right alternation.
            var index = 0;
            // Because this is false whenever RealLightEvery is zero or negative, the modulo and
            // division by RealLightEvery below are never reached with a zero divisor.
            var creates = !Application.isMobilePlatform && theme.RealLightEvery > 0;
            // The first lamp is half a spacing in. With the default 30, lamps fall at 15, 45, 75
            // and so on, up to the track length.
            for (var u = spacing * 0.5f; u < layout.Length; u += spacing)
            {
                if (OnStructure(layout, u)) continue;
                var side = index % 2 == 0 ? 1f : -1f;
                var tangent = layout.TangentAt(u);
                // Up crossed with the tangent gives a horizontal vector at right angles to the
                // road. For tangent (0,0,1) it is (1,0,0).
                var outward = normalize(cross(new float3(0, 1, 0), tangent));
                // Distance from the centreline is half the road width plus wallOffset, the pocket
                // on that side and TrackWallHeight. With width 12, wallOffset 1 and no pocket,
                // that is 6 + 1 + 0 + 1.2 = 8.2.
                var foot = layout.PositionAt(u) + outward * side * (layout.Width * 0.5f + wallOffset + layout.PocketAt(u, (int)side) + TrackWallHeight);
                var yaw = degrees(atan2(outward.x, outward.z));
                posts.AddBox(foot, new float3(0.24f, height, 0.24f), yaw, Unit);
                // The arm leans back over the road from the top of the post; its centre is 0.8
                // inward and its 1.8 length reaches to the tip computed next.
                posts.AddBox(foot - outward * side * 0.8f + new float3(0, height - 0.2f, 0), new float3(0.14f, 0.14f, 1.8f), yaw, Unit);
                var tip = foot - outward * side * 1.6f + new float3(0, height - 0.2f, 0);
                lamps.AddBox(tip - new float3(0, 0.12f, 0), new float3(0.9f, 0.14f, 0.5f), yaw, Unit);

                // Only every RealLightEvery-th placed lamp gets a real light. With 3, that is
                // lamps 0, 3, 6 and so on.
                if (creates && index % theme.RealLightEvery == 0)
                {
                    var real = new GameObject("Lampadaire").AddComponent<Light>();
                    real.transform.SetParent(root, false);
                    real.transform.position = tip - new float3(0, 0.6f, 0);
                    real.type = LightType.Point;
                    // Reach grows with post height: the default 7 gives 19.6.
                    real.range = height * 2.8f;
                    real.intensity = 5;
                    // Colours cycle per real light rather than per lamp. With RealLightEvery 3,
                    // lamps 0, 3 and 6 take colours 0, 1 and 2, wrapping at the array length.
                    real.color = theme.LightColors[index / theme.RealLightEvery % theme.LightColors.Length];
                    real.shadows = LightShadows.None;
                }
                index++;
            }
        }

        internal static List<(float, float)> LastOppositeRuns;
        public const float TubeHeight = 10.5f;
        public const float SeaSurface = 62f;
        public const float Clearance = 6f;
        public const float Margin = 170f;
        const float BayWidth = 3f;
        const float FloorHeight = 3.2f;
        const float Bays = 8, Floors = 8;
        const float TrackWallHeight = 1.2f, CaseCeiling = 78f;
        /// <summary>
        /// Being static on a static class, these fields keep their values between calls.
        /// </summary>
        static List<(float2, float)> _blockers;
        static List<IReadOnlyList<float3>> _rivers;
        static (float2 center, float radius)? _lake;
        public const float LakeChance = 0.3f, AlwaysLakeRoom = 130f;
        public const int CitySignsVertical = 5;
        public const int CitySignsHorizontal = 5;
        public const int CitySignsGantry = 2;
        public const int CitySignLights = 24;
        public const int CityStorefront = 13;
        public const float CityPeriod = 64f;
        public const int CitySkyline = 14;
        public const int CityBeacon = 15;
        public const int CityTrafficWhite = 16;
        public const int CityTrafficRed = 17;
        public const int CityBeam = 18;
        const float CityFar = 128f;
        static Material _lampPool;
        static Material _lampPoolTemplate;
        static Texture2D _lampPoolTexture;

        static void Desert(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance, float wallOffset)
        {
            var rocks = new MeshBuilder();
            var cactus = new MeshBuilder();
            // Accent slot 0 is kept for cactus, so signs get one builder per remaining accent.
            // With a single accent, Builders still gives one sign builder, whose Slot lookup at
            // index 1 then returns null.
            var signs = Builders(theme.DecorAccents.Length - 1);
            var posts = new MeshBuilder();

            float2 min = default, max = default;
            layout.Bounds(ref min, ref max);
            var center = new float3((min.x + max.x) * 0.5f, 0, (min.y + max.y) * 0.5f);
            // Half the larger extent of the bounds: a 400 by 200 area gives 200.
            var radius = 0.5f * cmax(max - min);

            // Mesas (flat plateaus) in ring-shaped layers
            for (var i = 0; i < 20; i++)
            {
                // Twenty evenly spaced angles, 18 degrees apart, each jittered by up to 0.12
                // radians.
                var a = TAU * i / 20f + rng.Range(-0.12f, 0.12f);
                var r = radius + rng.Range(60f, Margin);
                var c = center + new float3(cos(a), 0, sin(a)) * r;
                var radii = rng.Range(22f, 60); var height = rng.Range(18f, 50);
                // The mesa's full radius counts against the clearance, so a wide plateau must sit
                // farther from the road.
                if (layout.DistanceToCenterline(c) < clearance + radii || Blocked(c, radii)) continue;
                rocks.AddCylinder(c, radii, height, rng.NextInt(6, 9));
                // Half of the mesas get a narrower, shorter cap sitting on their top, nudged
                // sideways by up to 4.
                if (rng.Chance(0.5f))
                    rocks.AddCylinder(c + new float3(rng.Range(-4, 4f), height, rng.Range(-4, 4f)), radii * 0.6f, height * 0.35f, 7);
            }

            // Buttes and boulders scattered around the track
            for (var i = 0; i < 90 * theme.DecorDensity; i++)
            {
                var c = Anywhere(layout, rng, Margin * 0.6f);
                var narrow = rng.Chance(0.12f);
                // The narrow range 8..16 always exceeds 6 and the other range never does, so the
                // radius test below picks cylinders for exactly the narrow case.
                var radii = narrow ? rng.Range(8f, 16) : rng.Range(0.8f, 2.6f);
                if (layout.DistanceToCenterline(c) < clearance + radii || Blocked(c, radii)) continue;
                if (radii > 6) rocks.AddCylinder(c, radii, rng.Range(8f, 22f), 7);
                else rocks.AddSphere(c + new float3(0, radii * 0.3f, 0), new float3(radii, radii * 0.6f, radii * rng.Range(0.7f, 1.1f)), 7, 5);
            }

            // Cactus with a few arms, thinning out away from the road
            for (var i = 0; i < 260 * theme.DecorDensity; i++)
            {
                var c = Anywhere(layout, rng, Margin * 0.7f);
                var distance = layout.DistanceToCenterline(c);
                if (distance < clearance || Blocked(c, 2)) continue;
                // Keep chance falls linearly from 0.9 at the clearance edge to 0.3 at 150 beyond
                // it. At 75 beyond, a cactus is skipped when the draw exceeds 0.6.
                if (rng.NextFloat() > lerp(0.9f, 0.3f, saturate((distance - clearance) / 150))) continue;
                var size = rng.Range(0.8f, 1.4f);
                var trunk = rng.Range(3f, 5.5f) * size;
                cactus.AddCylinder(c, 0.42f * size, trunk, 8);
                var arms = rng.NextInt(3);
                for (var j = 0; j < arms; j++)
                {
                    // Each arm has its own random yaw, so the flipped sign for later arms only
                    // mirrors that random direction.
                    var side = j == 0 ? 1f : -1f;
                    var yaw = rng.Range(0f, 360f);
                    var direction = new float3(sin(radians(yaw)), 0, Mathf.Cos(radians(yaw))) * side;
                    var height = trunk * rng.Range(0.4f, 0.6f);
                    // An elbow block 0.55 out from the trunk, with the upright arm cylinder
                    // standing 0.9 out at the same height.
                    cactus.AddBox(c + direction * 0.55f * size + new float3(0, height, 0), new float3(0.6f, 0.55f, 0.6f) * size, yaw, Unit);
                    cactus.AddCylinder(c + direction * 0.9f * size + new float3(0, height, 0), 0.3f * size, rng.Range(1.2f, 2.2f) * size, 7);
                }
            }

            // Posts with a short arm, all on one side of the road
            var gantryDirection = rng.Chance(0.5f) ? 1f : -1f;
            // Posts start 16 along the track and repeat every 34, skipping stations on structures.
            for (var u = 16f; u < layout.Length; u += 34)
            {
                if (OnStructure(layout, u)) continue;
                var tangent = layout.TangentAt(u);
                var outward = normalize(cross(new float3(0, 1, 0), tangent));
                var at = layout.PositionAt(u) + outward * gantryDirection * (layout.Width * 0.5f + wallOffset + 4);
                // Unlike TrackLamps, yaw follows the tangent here, so the post box is aligned with
                // the road direction.
                var yaw = degrees(atan2(tangent.x, tangent.z));
                posts.AddBox(at, new float3(0.28f, 8, 0.28f), yaw, Unit);
                posts.AddBox(at + new float3(0, 7.2f, 0), new float3(2.4f, 0.16f, 0.16f), yaw + 90, Unit);
            }

            // Roadside signs on posts, each on a random side
            for (var i = 0; i < 6; i++)
            {
                // One sign per sixth of the track, placed 20 to 80 percent into its sixth. For
                // length 600, i = 2 and draw 0.5 give u = 250.
                var u = layout.Length * (i + rng.Range(0.2f, 0.8f)) / 6;
                if (OnStructure(layout, u)) continue;
                var direction = rng.Chance(0.5f) ? 1f : -1f;
                var tangent = layout.TangentAt(u);
                var outward = normalize(cross(new float3(0, 1, 0), tangent));
                var at = layout.PositionAt(u) + outward * direction * (layout.Width * 0.5f + wallOffset + 9);
                // A sign can be dropped after its side and position are chosen; a missing sign
                // does not change how many rng draws the later signs use.
                if (Blocked(at, 4)) continue;
                var yaw = degrees(atan2(tangent.x, tangent.z));
                posts.AddBox(at, new float3(0.45f, 8, 0.45f), yaw, Unit);
                // Panel and strip both go to one randomly chosen builder, so each sign uses a
                // single accent material.
                var advertising = signs[rng.NextInt(signs.Length)];
                advertising.AddBox(at + new float3(0, 7.5f, 0), new float3(0.35f, 2.4f, 5.5f), yaw + 90, Unit);
                advertising.AddBox(at + outward * direction * 0.3f + new float3(0, 6.6f, 0), new float3(0.25f, 0.5f, 3), yaw + 90, Unit);
            }

            Emit(root, "Roches", rocks, theme.DecorPrimary);
            Emit(root, "Cactus", cactus, Slot(theme.DecorAccents, 0));
            // Builder i uses accent slot i + 1, matching the reserved cactus slot above.
            for (var i = 0; i < signs.Length; i++) Emit(root, $"Enseignes {i + 1}", signs[i], Slot(theme.DecorAccents, i + 1), ShadowCastingMode.Off);
            Emit(root, "Poteaux", posts, Slot(theme.DecorSecondary, 0));
        }

        static void Snow(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance, float wallOffset)
        {
            var chalets = new MeshBuilder();
            // Unlike Desert, no accent slot is reserved here, so there is one tree builder per
            // accent.
            var trees = Builders(theme.DecorAccents.Length);
            var snow = new MeshBuilder();
            var rocks = new MeshBuilder();
            var metal = new MeshBuilder();
            var lightsPane = new MeshBuilder();
            float2 min = default, max = default;
            layout.Bounds(ref min, ref max);
            var center = new float3((min.x + max.x) * 0.5f, 0, (min.y + max.y) * 0.5f);
            var radius = 0.5f * cmax(max - min);

            // A ring of snowy peaks around the track
            for (var i = 0; i < 16; i++)
            {
                var a = TAU * i / 16 + rng.Range(-0.1f, 0.1f);
                // Peaks sit beyond radius + Margin + 40..140, outside the Anywhere scatter band,
                // so they skip the clearance and Blocked checks. A radius of 200 puts them 410 to
                // 510 from the centre.
                var c = center + new float3(cos(a), 0, sin(a)) * (radius + Margin + rng.Range(40f, 140));
                var r = rng.Range(90f, 170); var h = rng.Range(90f, 190);
                rocks.AddCone(c, r, h);
                // The cap starts at 55 percent of the height and is 47 percent as tall, so its tip
                // stands at 1.02 times the peak height, just above the rock cone.
                snow.AddCone(c + new float3(0, h * 0.55f, 0), r * 0.47f, h * 0.47f);
            }

            // Snowy fir trees around the track, thinning out away from the road
            for (var i = 0; i < 950 * theme.DecorDensity; i++)
            {
                var c = Anywhere(layout, rng, Margin * 0.75f);
                var distance = layout.DistanceToCenterline(c);
                if (distance < clearance || Blocked(c, 3)) continue;
                // The same falloff as the desert cactus, but over 120 instead of 150.
                if (rng.NextFloat() > lerp(0.9f, 0.3f, saturate((distance - clearance) / 120))) continue;
                var size = rng.Range(0.8f, 1.5f);
                var dark = trees[rng.NextInt(trees.Length)];
                // Trunks go into the rocks builder, so they share the Roche material.
                rocks.AddCylinder(c, 0.3f * size, 1.4f * size, 6);
                for (var j = 0; j < 3; j++)
                {
                    // Three tiers at 1.2, 2.9 and 4.6 times size, narrowing from 2.7 to 2.0 to
                    // 1.3. Each tier gets a snow cone 1.6 above its base.
                    var y = (1.2f + j * 1.7f) * size;
                    var r = (2.7f - j * 0.7f) * size;
                    dark.AddCone(c + new float3(0, y, 0), r, 3.2f * size);
                    snow.AddCone(c + new float3(0, y + 1.6f * size, 0), r * 0.55f, 1.7f * size);
                }
            }

            // Chalets with lit windows
            for (var i = 0; i < 70 * theme.DecorDensity; i++)
            {
                var c = Anywhere(layout, rng, Margin * 0.6f);
                var width = rng.Range(7f, 11f);
                var side = rng.Range(8f, 13f);
                // Half the footprint diagonal is used as a bounding radius. A 9 by 10 chalet gives
                // about 6.73, plus 4 extra clearance.
                if (layout.DistanceToCenterline(c) - 0.5f * length(new float2(width, side)) < clearance + 4 || Blocked(c, 0.5f * length(new float2(width, side)))) continue;
                var yaw = rng.Range(0f, 360f);
                var storeys = rng.Range(4f, 6.5f);
                chalets.AddBox(c, new float3(width, storeys, side), yaw, new float2(2, 2));
                snow.AddRoof(c + new float3(0, storeys, 0), new float3(width + 1.2f, width * 0.45f, side + 1.2f), yaw, new float2(4, 4));
                var rotation = quaternion.RotateY(radians(yaw));
                for (var floor = 0; floor < 3; floor++)
                {
                    // The three windows are spread along the side depth at -0.28, 0 and +0.28 of
                    // it, all at the same height.
                    var along = (floor - 1) * side * 0.28f;
                    for (var s = -1; s <= 1; s += 2)
                        lightsPane.AddBox(c + mul(rotation, new float3(s * (width * 0.5f + 0.05f), storeys * 0.45f, along)),
                            new float3(0.15f, 1.3f, 1.2f), yaw, Unit);
                }
            }

            // Lines of pylons, like ski lifts
            for (var i = 0; i < 2; i++)
            {
                var at = Anywhere(layout, rng, Margin * 0.3f);
                // A line whose start is too near the road is dropped whole; later pylons are
                // checked one by one.
                if (layout.DistanceToCenterline(at) < clearance + 10) continue;
                // Lines run straight away from the bounds centre. The fallback direction covers a
                // start exactly at the centre.
                var outward = normalizesafe(at - center, new float3(1, 0, 0));
                var yaw = degrees(atan2(outward.x, outward.z));
                for (var j = 0; j < 8; j++)
                {
                    var c = at + outward * (j * 45f);
                    if (layout.DistanceToCenterline(c) < clearance + 4 || Blocked(c, 3)) continue;
                    // Each pylon is 2 taller than the one before, from 12 up to 26, with its
                    // crossbar 0.4 below that height.
                    metal.AddBox(c, new float3(0.7f, 12 + j * 2f, 0.7f), yaw, Unit);
                    metal.AddBox(c + new float3(0, 11.6f + j * 2f, 0), new float3(5, 0.4f, 0.5f), yaw + 90, Unit);
                }
            }

            // Default 7-high lamps every 30, with posts in the metal builder and lamp heads
            // sharing the window material.
            TrackLamps(layout, theme, root, wallOffset, metal, lightsPane);

            Emit(root, "Chalets", chalets, theme.DecorPrimary);
            for (var i = 0; i < trees.Length; i++) Emit(root, $"Sapins {i + 1}", trees[i], Slot(theme.DecorAccents, i));
            Emit(root, "Neige", snow, Slot(theme.DecorSecondary, 0));
            Emit(root, "Roche", rocks, Slot(theme.DecorSecondary, 1), ShadowCastingMode.Off);
            Emit(root, "Métal", metal, Slot(theme.DecorSecondary, 2), ShadowCastingMode.Off);
            Emit(root, "Fenêtres et lampes", lightsPane, theme.DecorLight, ShadowCastingMode.Off);
        }

        static void Docks(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance, float wallOffset)
        {
            var warehouses = new MeshBuilder();
            var stacks = Builders(theme.DecorAccents.Length);
            var cranes = new MeshBuilder();
            var jetty = new MeshBuilder();
            var lamps = new MeshBuilder();
            var posts = new MeshBuilder();
            var beacons = new MeshBuilder();

            float2 min = default, max = default;
            layout.Bounds(ref min, ref max);
            // Selects which side of the bounds gets the quay: 0 and 1 lie 55 past max and min in
            // z, 2 and 3 the same in x.
            var side = rng.NextInt(4);
            var quay = side == 0 ? max.y + 55
                : side == 1 ? min.y - 55
                : side == 2 ? max.x + 55
                : min.x - 55;
            // The area is grown by 290 on every side to make lo and hi for the QuayContext handed
            // to the quay helpers.
            var inland = 290f;
            var lo = new float2(min.x - inland, min.y - inland);
            var hi = new float2(max.x + inland, max.y + inland);
            var ground = new QuayContext { side = side, quay = quay, lo = lo, hi = hi };

            // Water over the whole coastal band
            var basin = new MeshBuilder();
            // Opposite corners of the water beyond the quay, out to the band's edge.
            var a = coast(0, 0); var b = coast(1, 1);
            // Centred between the two corners at slightly below ground, with its size taken from
            // their differences.
            basin.AddBox(new float3((a.x + b.x) * 0.5f, -0.2f, (a.z + b.z) * 0.5f), new float3(b.x - a.x, 0.45f, b.z - a.z), 0, new float2(20, 20));
            var water = theme.Water;

            // Gantry cranes along the quay
            var along = side < 2 ? new float3(1, 0, 0) : new float3(0, 0, 1);
            // Despite its name, this vector points from the bounds across the quay line away from
            // the track. For side 0, the quay is at max.y + 55 and the vector is +z.
            var ashore = side == 0 ? new float3(0, 0, 1) : side == 1 ? new float3(0, 0, -1) : side == 2 ? new float3(1, 0, 0) : new float3(-1, 0, 0);
            var range = side < 2 ? float2(min.x, max.x) : float2(min.y, max.y);
            var cranesCount = rng.NextInt(3, 6);
            for (var i = 0; i < cranesCount; i++)
            {
                // Cranes are spread evenly along the track's extent with up to 15 of jitter. Four
                // cranes over 0..400 centre on 50, 150, 250 and 350.
                var position = lerp(range.x, range.y, (i + 0.5f) / cranesCount) + rng.Range(-15f, 15f);
                // The crane base is pulled 6 back from the quay line toward the track.
                var at = (side < 2 ? new float3(position, 0, quay) : new float3(quay, 0, position)) - ashore * 6;
                var height = rng.Range(32f, 44f);
                var yaw = degrees(atan2(ashore.x, ashore.z));
                for (var j = -1; j <= 1; j += 2)
                    for (var s = -1; s <= 1; s += 2)
                        cranes.AddBox(at + along * j * 8 + ashore * s * 7, new float3(1.3f, height, 1.3f), yaw, Unit);
                cranes.AddBox(at + new float3(0, height, 0), new float3(18, 2.5f, 16), yaw, Unit);
                // The 78-long boom is centred 26 across, so it runs from 13 behind the base to 65
                // beyond it.
                cranes.AddBox(at + ashore * 26 + new float3(0, height + 2.5f, 0), new float3(3, 2.4f, 78), yaw, Unit);
                cranes.AddBox(at + new float3(0, height + 2.5f, 0), new float3(4, 14, 4), yaw, Unit);
                // The top beacon sits just above the 14-high tower, which starts at height + 2.5.
                // The second beacon sits near the boom's far end.
                beacons.AddBox(at + new float3(0, height + 16.6f, 0), new float3(0.8f, 0.8f, 0.8f), yaw, Unit);
                beacons.AddBox(at + ashore * 64 + new float3(0, height + 5, 0), new float3(0.8f, 0.8f, 0.8f), yaw, Unit);
            }

            // Runs along the full band width at the middle of the quay line, pulled 1.5 back
            // toward the track.
            jetty.AddBox(coast(0.5f, 0) - ashore * 1.5f + new float3(0, -0.5f, 0),
                side < 2 ? new float3(b.x - a.x, 1.3f, 3) : new float3(3, 1.3f, b.z - a.z), 0, new float2(6, 6));

            // Warehouses and container stacks inland, clear of the quay
            for (var i = 0; i < 70f * theme.DecorDensity; i++)
            {
                var c = Anywhere(layout, rng, Margin * 0.7f);
                // Only points at least 25 on the track side of the quay line pass.
                if (coastal(c) > -25) continue;
                if (rng.Chance(0.3f))
                {
                    var width = rng.Range(40f, 70); var depth = rng.Range(16f, 26f); var h = rng.Range(9f, 14f);
                    if (layout.DistanceToCenterline(c) - 0.5f * length(new float2(width, depth)) < clearance + 4 || Blocked(c, 0.5f * length(new float2(width, depth)))) continue;
                    var yaw = rng.Chance(0.5f) ? 0f : 90f;
                    // Yaw is either 0 or 90, so warehouses stay square to the axes.
                    warehouses.AddBox(c, new float3(depth, h, width), yaw, new float2(6, 6));
                    // Roofs go into the jetty builder and therefore share the quay material.
                    jetty.AddRoof(c + new float3(0, h, 0), new float3(depth + 0.6f, 2.5f, width + 0.6f), yaw, new float2(8, 8));
                }
                else
                {
                    var yaw = rng.Chance(0.5f) ? 0f : 90f;
                    var rows = rng.NextInt(2, 6);
                    var rotation = quaternion.RotateY(radians(yaw));
                    // Rough bounding radius for the block. For example, 4 rows give length(13,
                    // 10.4), about 16.6.
                    var radius = length(new float2(13f, rows * 2.6f));
                    if (layout.DistanceToCenterline(c) - radius < clearance + 2 || Blocked(c, radius)) continue;
                    for (var j = 0; j < rows; j++)
                        for (int count = rng.NextInt(1, 5), o = 0; o < count; o++)
                            stacks[rng.NextInt(stacks.Length)].AddBox(c + mul(rotation, new float3(j * 2.7f, o * 2.6f, rng.Range(-0.4f, 0.4f))),
                                new float3(2.45f, 2.6f, 12.2f), yaw, new float2(2.5f, 2.6f));
                }
            }

            // Taller lamps, 10 high and spaced 28 apart.
            TrackLamps(layout, theme, root, wallOffset, posts, lamps, 10, 28);
            Emit(root, "Bassin", basin, water, ShadowCastingMode.Off);
            Emit(root, "Entrepôts", warehouses, theme.DecorPrimary);
            for (var i = 0; i < stacks.Length; i++) Emit(root, $"Conteneurs {i + 1}", stacks[i], Slot(theme.DecorAccents, i));
            Emit(root, "Grues", cranes, Slot(theme.DecorSecondary, 0));
            Emit(root, "Quai et toits", jetty, Slot(theme.DecorSecondary, 1));
            Emit(root, "Poteaux", posts, Slot(theme.DecorSecondary, 2), ShadowCastingMode.Off);
            Emit(root, "Lampes", lamps, theme.DecorLight, ShadowCastingMode.Off);
            Emit(root, "Feux d'obstacle", beacons, Slot(theme.DecorSecondary, 3), ShadowCastingMode.Off);

            // Signed distance past the quay line; negative means inland, the more so the deeper.
            float coastal(float3 v) => PastQuay(v, ref ground);

            // t runs along the quay and s across the water, from the quay out to the band's edge.
            float3 coast(float t, float s) => QuayBandAt(t, s, ref ground);
        }
    }
}
