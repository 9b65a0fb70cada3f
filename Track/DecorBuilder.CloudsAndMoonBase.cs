/*
 * Builds procedural decor meshes around a track: an optional moon base beside the track, and a
 * full decor layer of clouds, floating islands, balloons, kiosks, arches, a large rainbow and
 * street lamps. Clouds collects all of its geometry into per-material MeshBuilders and emits each
 * builder once, at the end. Puffs and Kiosk only append shapes to builders they are given.
 * Placement draws every random value from one Rng, so the order of those draws shapes the layout.
 * MoonBase records its own footprint in _blockers.
 */
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Built decor around the track: clouds, floating islands with kiosks, hot-air balloons,
    /// arches and lamps along the road, a rainbow on the horizon and a moon base.
    /// </summary>
    public static partial class DecorBuilder
    {
        /// <summary>One moon base beside the track: three domes with rings, an arch and a corridor
        /// beam, a grid of posts and panels on the approach and a sky beam with a star on top.</summary>
        static void MoonBase(TrackLayout layout, TrackTheme theme, Rng rng, Transform root,
                             float clearance, MeshBuilder[] accents)
        {
            // outer is the same builder as accents[2], so the linking tubes and the corridor share
            // one mesh with the domes.
            var outer = accents[2];
            float3? spot = NearestFreeSpot(layout, rng, clearance + 20f, 32f);
            // When NearestFreeSpot finds nothing, the base is skipped entirely and no blocker is
            // recorded.
            if (spot == null) return;
            float3 c = spot.Value;
            float3 up = new float3(0f, 1f, 0f);
            float3 axis = Towards(layout, c);
            float3 side = math.cross(up, axis);
            // k = -1, 0, 1 places three domes 16 units apart along side. The centre dome has
            // radius 8 and the flanking ones radius 6, each flattened to 0.8 of its radius in
            // height.
            for (int k = -1; k <= 1; k++) // domes, each with a ring at its foot
            {
                float3 q = c + side * (k * 16f);
                float r = k == 0 ? 8f : 6f;
                accents[2].AddSphere(q, new float3(r, r * 0.8f, r), 20, 10);
                // The ring radius is r + 0.2, so it sits just outside the dome's foot.
                accents[6].AddCylinder(q, r + 0.2f, 0.4f, 20);
            }
            // row -1 spans side offsets -12 to -4, and row 0 spans 4 to 12. The dome edges lie at
            // ±8 (centre) and ±10 (flanks), so each tube reaches into both domes it links.
            for (int row = -1; row <= 0; row++) // tubes linking the domes
                outer.AddTube(new System.Collections.Generic.List<float3>
                {
                    c + side * (row * 16 + 4) + up * 2, c + side * (row * 16 + 12) + up * 2
                }, new System.Collections.Generic.List<float> { 2f, 2f }, 12, 4);
            outer.AddTube(new System.Collections.Generic.List<float3> { c + up * 2, c + axis * 14 + up * 2 },
                          new System.Collections.Generic.List<float> { 1.8f, 1.8f }, 12, 4); // corridor beam
            for (int d = 0; d < 3; d++) // grid of posts and panels along the approach
            for (int s = -3; s <= 3; s++)
            {
                // Three rows sit 18, 24 and 30 units back along -axis, with seven columns 5 apart
                // (-15 to 15), giving 21 posts and panels.
                float3 g = c - axis * (18 + d * 6) + side * (s * 5f);
                accents[5].AddCylinder(g, 0.15f, 1.6f, 5);
                // The panel's up vector is tilted toward axis by 0.6, so each panel leans instead
                // of lying flat.
                accents[4].AddBlock(g + up * 1.8f, new float3(4.2f, 0.1f, 2.6f),
                                    quaternion.LookRotationSafe(axis, math.normalize(up + axis * 0.6f)));
            }
            // sky beam: a reed out of the ground with a star on top
            float3 bp = c + side * 26;
            // The reed tapers from 0.5 to 0.2 over 18 units, and the star sphere sits just above
            // its tip.
            accents[5].AddTube(new System.Collections.Generic.List<float3> { bp, bp + up * 18 },
                               new System.Collections.Generic.List<float> { 0.5f, 0.2f }, 6, 4);
            accents[6].AddSphere(bp + up * 18.4f, new float3(0.6f), 6, 4);
            // slab on the sky beam
            accents[2].AddEllipsoid(bp + up * 12 + side * 1.5f, new float3(3f, 0.8f, 3f), quaternion.Euler(-0.5f, 0, 0.6f), 14, 5);
            // The blocker is a circle of radius 36 on the xz plane around the centre dome, wide
            // enough to enclose the domes and the sky beam 26 units to the side.
            _blockers.Add((c.xz, 36f));
        }

        /// <summary>Cloud layer around the track: puffs that grow with distance, a ring of stacked
        /// peaks, high clouds, floating islands, balloons, kiosks, arches over the road, a big
        /// rainbow and street lamps; one mesh per material.</summary>
        static void Clouds(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance, float wallOffset)
        {
            // A spot is free only if it clears the track centreline by clearance plus the object's
            // radius and also passes Blocked.
            bool Free(float3 p, float radius)
                => layout.DistanceToCenterline(p) > clearance + radius && !Blocked(p, radius);
            var cloudBuilder = new MeshBuilder(); // one bank for the whole decor layer
            // Builders gets one fewer than the accent count; the last accent slot is used for the
            // kiosk roofs at emit time.
            var accents = Builders(theme.DecorAccents.Length - 1);
            var roofs = new MeshBuilder();
            var marble = new MeshBuilder();
            var goldBuilder = new MeshBuilder();
            var rockBuilder = new MeshBuilder();
            var islandGrass = new MeshBuilder();
            var gondolas = new MeshBuilder();
            var rainbows = new MeshBuilder();
            var rainbowsBig = new MeshBuilder();
            var bulbs = new MeshBuilder();
            float2 lo = default, hi = default;
            layout.Bounds(ref lo, ref hi);
            // middle is the centre of the layout's bounding box at y = 0, and bounds is half its
            // larger side. For lo (0,0) and hi (400,200), middle is (200,0,100) and bounds is 200.
            float3 middle = new float3((lo.x + hi.x) * 0.5f, 0f, (lo.y + hi.y) * 0.5f);
            float bounds = math.cmax(hi - lo) * 0.5f;
            float halfWidth = layout.Width * 0.5f + wallOffset;
            // The attempt count scales with DecorDensity (520 at density 1). fade runs from 0 at
            // the clearance edge to 1 at 150 beyond it, which lowers the keep chance from 0.9 to
            // 0.45 and raises the base size from 3.5 to 15.
            for (int i = 0; i < 520f * theme.DecorDensity; i++)
            {
                float3 spot = Anywhere(layout, rng, 136f);
                float fade = math.saturate((layout.DistanceToCenterline(spot) - clearance) / 150f);
                if (rng.NextFloat() > math.lerp(0.9f, 0.45f, fade)) continue;
                float size = math.lerp(3.5f, 15f, fade) * rng.Range(0.7f, 1.3f);
                int count = rng.NextInt(2, 5);
                // The check uses the whole cloud's reach, not just its centre, so no puff of the
                // group overlaps the track or a blocker.
                if (!Free(spot, PuffsReach(size, count))) continue;
                Puffs(cloudBuilder, rng, spot, size, count, 0.35f);
            }
            for (int i = 0; i < 16; i++) // one ring of stacked peaks just beyond the track
            {
                // Sixteen slots are spaced evenly around the bounds with ±0.15 rad of jitter. The
                // radius is bounds plus 55–100% of Margin.
                float a = 2 * math.PI * i / 16f + rng.Range(-0.15f, 0.15f);
                float3 spot = middle + new float3(math.cos(a), 0f, math.sin(a))
                                        * (bounds + Margin * rng.Range(0.55f, 1f));
                float size = rng.Range(14f, 24f);
                if (!Free(spot, PuffsReach(size, 3))) continue;
                int levels = rng.NextInt(3, 6);
                // The 3 to 5 levels stack 0.85 × size apart, each 15% smaller than the base, so a
                // peak tapers upward.
                for (int level = 0; level < levels; level++)
                    Puffs(cloudBuilder, rng, spot + new float3(rng.Range(-4f, 4f), level * size * 0.85f, rng.Range(-4f, 4f)),
                          size * (1f - level * 0.15f), 3, 0.2f);
            }
            // High clouds sit 70–120 units up and skip the Free check.
            for (int i = 0; i < 18; i++) // high clouds
            {
                float a = rng.Range(0f, 2f * math.PI);
                float distance = rng.Range(40f, bounds + Margin);
                Puffs(cloudBuilder, rng, middle + new float3(math.cos(a) * distance, rng.Range(70f, 120f), math.sin(a) * distance),
                      rng.Range(7f, 13f), rng.NextInt(3, 6), 0f);
            }
            for (int i = 0; i < 14f * theme.DecorDensity; i++) // floating islands: grass on rock cones, with a kiosk or a few trees
            {
                float3 spot = Anywhere(layout, rng, 119f);
                float size = rng.Range(7f, 16f);
                if (!Free(spot, size + 3f)) continue;
                // The island floats 2.5 × size plus 6–30 above ground. The rock cones are given
                // negative heights, so they hang downward beneath the grass disc.
                float3 island = spot + new float3(0f, size * 2.5f + rng.Range(6f, 30f), 0f);
                islandGrass.AddSphere(island, new float3(size * 1.05f, size * 0.22f, size), 14, 6);
                rockBuilder.AddCone(island, size, -size * 1.8f, 10);
                rockBuilder.AddCone(island + new float3(size * 0.35f, 0f, -size * 0.25f), size * 0.55f, -size * 2.4f, 8);
                // Kiosk scale is size / 11, capped at 1, so only islands of size 11 or more get a
                // full-size kiosk.
                if (rng.Chance(0.35f)) Kiosk(marble, goldBuilder, roofs, island + new float3(0f, size * 0.12f, 0f),
                                             math.min(1f, size / 11f));
                else for (int p = 0; p < rng.NextInt(1, 4); p++) // trees: trunk and round crown
                    {
                        float3 tree = island + new float3(rng.Range(-0.45f, 0.45f) * size, size * 0.15f, rng.Range(-0.45f, 0.45f) * size);
                        rockBuilder.AddCylinder(tree, 0.35f, 2.4f, 6);
                        islandGrass.AddSphere(tree + new float3(0f, 3.6f, 0f), new float3(2.2f, 2f, 2.2f), 9, 6);
                    }
            }
            for (int i = 0; i < 10; i++) // hot-air balloons: envelope and cone in an accent color
            {
                float s = rng.Range(0.9f, 1.3f);
                // Balloons are placed with no Free check, so exactly ten are always built.
                float3 spot = Anywhere(layout, rng, 85f) + new float3(0f, rng.Range(36f, 85f), 0f);
                var accent = accents[rng.NextInt(accents.Length)];
                accent.AddSphere(spot, new float3(5.5f, 6.2f, 5.5f) * s, 14, 9);
                accent.AddCone(spot - new float3(0f, 3.5f * s, 0f), 4.4f * s, -4.6f * s, 14);
                // the gondola under the envelope
                float3 gondola = spot - new float3(0f, 11f * s, 0f);
                float heading = rng.Range(0f, 90f);
                // heading is in degrees here, matching the math.radians conversion used for the
                // rope offsets below.
                gondolas.AddBox(gondola, new float3(2f, 1.5f, 2f) * s, heading, Unit, default);
                quaternion carOrientation = quaternion.RotateY(math.radians(heading));
                for (int k = 0; k < 4; k++) // four ropes at the corners
                {
                    // k selects the corners in the order (-,-), (-,+), (+,-), (+,+). Each offset
                    // is rotated by the car's heading so the ropes stay on its corners.
                    float3 off = math.mul(carOrientation, new float3(k < 2 ? -0.85f : 0.85f, 0f, k % 2 == 0 ? -0.85f : 0.85f)) * s;
                    gondolas.AddBox(gondola + off + new float3(0f, 1.5f * s, 0f), new float3(0.06f, 1.6f * s, 0.06f), heading, Unit, default);
                }
            }
            for (int i = 0; i < 8f * theme.DecorDensity; i++) // kiosks on small clouds
            {
                float3 spot = Anywhere(layout, rng, 76.5f);
                float s = rng.Range(0.8f, 1.15f);
                // The radius 7s + 3 covers the 6.5s kiosk plinth plus a margin.
                if (!Free(spot, 7f * s + 3f)) continue;
                Puffs(cloudBuilder, rng, spot, 4f * s, 3, 0.6f);
                Kiosk(marble, goldBuilder, roofs, spot, s);
            }
            // pitch is the arch half-span: the road half-width plus wall offset, widened so the
            // feet stand off the road.
            float pitch = halfWidth + 0.9f + 2.8f;
            // The first arch falls 90–160 units along, then one every 230–340 units, stopping 60
            // short of the end. Spots on or within 10 units of a structure are skipped.
            for (float d = rng.Range(90f, 160f); d < layout.Length - 60f; d += rng.Range(230f, 340f)) // arches across the road
            {
                if (OnStructure(layout, d) || OnStructure(layout, d - 10f) || OnStructure(layout, d + 10f)) continue;
                float3 c = layout.PositionAt(d), tangent = layout.TangentAt(d);
                float3 side = math.normalize(math.cross(new float3(0f, 1f, 0f), tangent));
                bool fits = true;
                // Samples u from -1.2 to 1.2 in 0.2 steps. Each sample must be farther from the
                // centreline than its own offset minus 1.5, so the arch is rejected where another
                // part of the track passes under its span. For example, at u = 1 the point must be
                // more than pitch − 1.5 away.
                for (float u = -1.2f; u <= 1.2f && fits; u += 0.2f)
                    fits = layout.DistanceToCenterline(c + side * u * pitch) > math.abs(u) * pitch - 1.5f;
                if (!fits) continue;
                rainbows.AddArch(c, side, pitch, 15f, 2.8f, 1.4f, 28);
                // sign takes only -1 and 1, putting a small cloud 1.5 beyond each foot.
                for (int sign = -1; sign <= 1; sign += 2)
                    Puffs(cloudBuilder, rng, c + side * sign * (pitch + 1.5f), 1.6f, 2, 0.4f);
            }
            float heading2 = rng.Range(0f, 2f * math.PI);
            float3 xsDir = new float3(math.cos(heading2), 0f, math.sin(heading2));
            // The big rainbow stands 140 beyond bounds + Margin in a random direction. Its side
            // vector (-z, x) is perpendicular to that direction, so the arch spans across the line
            // of sight from the middle.
            rainbowsBig.AddArch(middle + xsDir * (bounds + Margin + 140f), new float3(-xsDir.z, 0f, xsDir.x), 380f, 260f, 48f, 6f, 64);
            for (float d = 20f; d < layout.Length; d += 38f) // street lamps along the road, alternating sides
            {
                if (OnStructure(layout, d)) continue;
                float3 tangent = layout.TangentAt(d);
                float3 side = math.normalize(math.cross(new float3(0f, 1f, 0f), tangent));
                // The side is chosen by the parity of d / 38: d = 20 gives 0 (the +side), d = 58
                // gives 1 (the −side), and so on alternately.
                float3 lamp = layout.PositionAt(d) + side * (((int)(d / 38f) % 2) == 0 ? 1f : -1f) * (halfWidth + 2.2f);
                marble.AddCylinder(lamp, 0.32f, 3.2f, 8);
                goldBuilder.AddCylinder(lamp + new float3(0f, 3.2f, 0f), 0.5f, 0.25f, 8);
                bulbs.AddSphere(lamp + new float3(0f, 3.2f + 0.75f, 0f), new float3(0.6f), 10, 7);
            }
            // Each builder becomes one emitted object. Only some of them request shadow casting.
            Emit(root, "Nuages", cloudBuilder, theme.DecorPrimary);
            for (int a = 0; a < accents.Length; a++)
                Emit(root, $"Montgolfières {a + 1}", accents[a], Slot(theme.DecorAccents, a), ShadowCastingMode.On);
            Emit(root, "Toits des kiosques", roofs, Slot(theme.DecorAccents, theme.DecorAccents.Length - 1), ShadowCastingMode.On);
            Emit(root, "Marbre", marble, Slot(theme.DecorSecondary, 0), ShadowCastingMode.On);
            Emit(root, "Or", goldBuilder, Slot(theme.DecorSecondary, 1));
            Emit(root, "Roche des îles", rockBuilder, Slot(theme.DecorSecondary, 2));
            Emit(root, "Herbe des îles", islandGrass, Slot(theme.DecorSecondary, 3), ShadowCastingMode.On);
            Emit(root, "Nacelles", gondolas, Slot(theme.DecorSecondary, 4));
            Emit(root, "Arcs-en-ciel", rainbows, Slot(theme.DecorSecondary, 5));
            Emit(root, "Grand arc-en-ciel", rainbowsBig, Slot(theme.DecorSecondary, 5));
            Emit(root, "Globes", bulbs, theme.DecorLight);
        }

        /// <summary>
        /// (count − 1) × 0.425 × size is half the spacing span used by Puffs. 1.65 × size covers
        /// the largest puff radius (1.2 × size) plus the 0.3 × size jitter. For size 10 and count
        /// 3, the reach is 25 against a furthest extent of 23.5.
        /// </summary>
        static float PuffsReach(float size, int count) => size * ((count - 1) * 0.425f + 1.65f);

        /// <summary>
        /// Lines up count flattened spheres along a random horizontal axis centred on p, 0.85 ×
        /// size apart, with the middle one (i == count / 2) 20% larger. sink sets how far they
        /// drop: 0 rests each puff's bottom on p, 0.5 centres it on p, and 0.6 pushes it below.
        /// </summary>
        static void Puffs(MeshBuilder builder, Rng rng, float3 p, float size, int count, float sink)
        {
            float heading = rng.Range(0f, 2f * math.PI);
            float3 axis = new float3(math.cos(heading), 0f, math.sin(heading));
            for (int i = 0; i < count; i++)
            {
                float radius = size * rng.Range(0.7f, 1f) * (i == count / 2 ? 1.2f : 1f);
                float3 at = axis * ((i - (count - 1) * 0.5f) * size * 0.85f) + new float3(rng.Range(-0.3f, 0.3f), 0f, rng.Range(-0.3f, 0.3f)) * size;
                builder.AddSphere(p + at + new float3(0, radius * 0.7f * (1f - 2 * sink), 0), new float3(radius, radius * 0.7f, radius * 0.9f), 10, 6);
            }
        }

        /// <summary>Kiosk: a marble plinth ringed by columns with gold capitals, a marble roof slab,
        /// a cone roof and a gold ball on top.</summary>
        static void Kiosk(MeshBuilder marble, MeshBuilder gold, MeshBuilder roofs, float3 p, float s)
        {
            // Heights chain on each other: plinth 0 to 0.8, eight columns at radius 5.2 up to 6.9,
            // capitals to 7.25, roof slab to 7.95, cone to 11.35, then the ball centred at 11.6,
            // all scaled by s.
            marble.AddCylinder(p, 6.5f * s, 0.8f * s, 16);
            for (int k = 0; k < 8; k++)
            {
                float a = 2f * math.PI * k / 8f;
                float3 along = p + new float3(math.cos(a), 0, math.sin(a)) * 5.2f * s + new float3(0, 0.8f * s, 0);
                marble.AddCylinder(along, 0.45f * s, 6.1f * s, 8);
                gold.AddCylinder(along + new float3(0, 6.1f * s, 0), 0.65f * s, 0.35f * s, 8);
            }
            marble.AddCylinder(p + new float3(0, 7.25f * s, 0), 6.6f * s, 0.7f * s, 16); // roof
            roofs.AddCone(p + new float3(0, 7.95f * s, 0), 6.4f * s, 3.4f * s, 16);
            gold.AddSphere(p + new float3(0, 11.6f * s, 0), new float3(0.7f, 0.7f, 0.7f) * s, 8, 6);
        }
    }
}
