/*
 * Builds the procedural scenery for a science-fiction track theme and sets up the underwater
 * theme, turning random placements into merged meshes parented under a root transform. SciFi calls
 * SkyBodies first and then runs a series of placement loops for domes, bridges, towers, distant
 * towers, spikes, rocks, arches and antennas. Each loop tries candidate points and rejects any too
 * close to the centreline or to earlier pieces. Each accepted piece appends its footprint to the
 * shared _blockers list, which later candidates are checked against through Blocked. A landing pad
 * follows, then the batched builders are emitted by material and flying ships are handed to a
 * Wildlife component. All steps draw from the same rng, so the call order decides which values
 * each piece receives.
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
        static void SciFi(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance)
        {
            // A candidate passes only when its centreline distance exceeds clearance plus the
            // given radius and Blocked returns false for that point and radius.
            bool Free(float3 o, float radius) => layout.DistanceToCenterline(o) > clearance + radius && !Blocked(o, radius);
            float3 Near(float from, float to) => AnimalSpot(layout, rng, clearance, from, to);

            // Shells hold structural geometry emitted with the primary decor material, while each
            // of the eight light builders is emitted with its own accent slot, so picking an index
            // here picks a material.
            var shells = new MeshBuilder();
            var lights = Builders(8);
            float3 up = new float3(0f, 1f, 0f);
            // This runs before any placement, so it takes the first rng draws; moving it would
            // change every later placement for the same rng state.
            SkyBodies(layout, theme, rng, root);
            var domes = new List<float3>();

            // The loop makes up to 80 attempts and stops once 7 domes exist. The first four
            // accepted domes are sought with Near, and the rest anywhere within 119. Rejected
            // attempts still consume rng draws.
            for (int i = 0; i < 80 && domes.Count < 7; i++)
            {
                float3 o = domes.Count < 4 ? Near(20f, 70f) : Anywhere(layout, rng, 119f);
                float radius = rng.Range(8f, 16f);
                if (!Free(o, radius + 2f)) continue;
                shells.AddCylinder(o, radius + 0.8f, 1.6f, 28);
                lights[1].AddCylinder(o + up * 1.6f, radius + 0.9f, 0.25f, 28);
                // The glass dome sits on the 1.6-high base and is squashed vertically to 65–95% of
                // its radius.
                lights[0].AddSphere(o + up * 1.6f, new float3(radius, radius * rng.Range(0.65f, 0.95f), radius), 24, 12);
                // The mast starts 0.6·radius above the base and has length radius·0.5 + 3, which
                // adds up to 1.6 + 1.1·radius + 3, the height given to the beacon sphere. For
                // radius 10, both come to 15.6.
                shells.AddCylinder(o + up * (1.6f + radius * 0.6f), 0.25f, radius * 0.5f + 3f, 6);
                lights[2].AddSphere(o + up * (1.6f + radius * 1.1f + 3f), new float3(0.5f), 6, 4);
                // The bridge loop reads only the x and z of this point and resets the height to
                // 2.2.
                domes.Add(o + up * radius);
                // The footprint is padded by 2, the same margin used in the Free check.
                _blockers.Add((o.xz, radius + 2f));
            }

            // Des ponts entre des coupoles qui se font face, à la manière des ponts lumineux
            for (int i = 1; i < domes.Count; i++)
            {
                // Bridges link domes in the order they were accepted, not by nearness. A pair is
                // skipped when its domes are more than 80 apart horizontally, or when the bridge
                // midpoint falls within clearance + 4 of the centreline.
                float3 a = domes[i - 1], b = domes[i];
                float3 a2 = new float3(a.x, 2.2f, a.z), b2 = new float3(b.x, 2.2f, b.z);
                if (math.distance(a2, b2) > 80f) continue;
                float3 mid = (a2 + b2) * 0.5f;
                if (layout.DistanceToCenterline(mid) < clearance + 4f) continue;
                // The midpoint is lifted 0.6 so the bridge bows upward. The light strip runs 1.45
                // above each point, just over the 1.4 tube radius, giving 2.05 = 0.6 + 1.45 at the
                // middle.
                shells.AddTube(new List<float3> { a2, mid + up * 0.6f, b2 }, new List<float> { 1.4f, 1.4f, 1.4f }, 10, 6f);
                lights[1].AddTube(new List<float3> { a2 + up * 1.45f, mid + up * 2.05f, b2 + up * 1.45f },
                    new List<float> { 0.12f, 0.12f, 0.12f }, 4, 6f);
            }

            // Tours et gratte-ciel
            for (int i = 0; i < 14; i++)
            {
                // There are fourteen single attempts with no retry: the first seven use Near and
                // the rest go anywhere within 136.
                float3 o = i < 7 ? Near(12f, 60f) : Anywhere(layout, rng, 136f);
                float height = rng.Range(30f, 80f), halfSize = rng.Range(2f, 4f);
                if (!Free(o, halfSize * 2f)) continue;
                // The shaft tapers from 1.6·halfSize at the foot, through halfSize at mid-height,
                // to 0.25·halfSize at the top.
                shells.AddTube(new List<float3> { o, o + up * (height * 0.5f), o + up * height },
                    new List<float> { halfSize * 1.6f, halfSize, halfSize * 0.25f }, 10, 12f);
                var light = rng.Chance(0.7f) ? lights[1] : lights[2];
                for (int k = 1; k <= 4; k++)
                {
                    // Rings sit at 32%, 49%, 66% and 83% of the height. Each ring radius is a
                    // straight lerp from foot radius to tip radius, plus 0.35. For halfSize 3 at
                    // 32%, that is 4.8 − 4.05·0.32 + 0.35 ≈ 3.85.
                    float t = height * (0.15f + k * 0.17f);
                    float taper = math.lerp(halfSize * 1.6f, halfSize * 0.25f, t / height) + 0.35f;
                    light.AddCylinder(o + up * t, taper, 0.5f, 12);
                }
                lights[2].AddSphere(o + up * (height + 0.6f), new float3(0.9f), 8, 5);
                for (int k = 0; k < 3; k++)
                {
                    // Three braces are spaced a third of a turn apart, each shifted by its own
                    // random offset of up to one radian. They run from 3·halfSize out on the
                    // ground up to 22% of the height, so their feet fall inside the 3.2·halfSize
                    // footprint recorded after them.
                    float a = k * math.PI * 2f / 3f + rng.Range(0f, 1f);
                    float3 brace = o + new float3(math.cos(a), 0f, math.sin(a)) * halfSize * 3f;
                    shells.AddTube(new List<float3> { brace, o + up * (height * 0.22f) }, new List<float> { 0.5f, 0.35f }, 6, 4f);
                }
                // The footprint scales the half-size by 3.2, not by the 2× used in the
                // Free check.
                _blockers.Add((o.xz, halfSize * 3.2f));
            }

            // Au loin, de grandes tours : des fûts bagués de lumière ou des blocs à étages
            for (int i = 0; i < 70; i++)
            {
                // Background towers must lie at least clearance + 110 from the centreline and pass
                // a 12-unit Blocked check. The footprint they record is their own size, 8 to 18.
                float3 o = Anywhere(layout, rng, 161.5f);
                if (layout.DistanceToCenterline(o) < clearance + 110f || Blocked(o, 12f)) continue;
                float size = rng.Range(8f, 18f), height = rng.Range(40f, 140f), yaw = rng.Range(0f, 90f);
                // 40% become ringed round shafts. The rest are boxes in builder 3, banded every
                // 6–10 units with strips in builder 1 or builder 7.
                if (rng.Chance(0.4f))
                {
                    shells.AddTube(new List<float3> { o, o + up * height }, new List<float> { size * 0.6f, size * 0.4f }, 12, 20f);
                    // Rings start at height 8, are spaced 8–14 apart and stop 4 short of the top.
                    // Their radius follows the shaft's linear taper, plus 0.2.
                    for (float y = 8f; y < height - 4f; y += rng.Range(8f, 14f))
                        lights[rng.Chance(0.75f) ? 1 : 2].AddCylinder(o + up * y, math.lerp(size * 0.6f, size * 0.4f, y / height) + 0.2f, 0.6f, 12);
                }
                else
                {
                    lights[3].AddBox(o, new float3(size, height, size * rng.Range(0.6f, 1f)), yaw, Unit, float2.zero);
                    for (float y = 6f; y < height - 2f; y += rng.Range(6f, 10f))
                        lights[rng.Chance(0.75f) ? 1 : 7].AddBox(o + up * y, new float3(size + 0.3f, 0.5f, size * 0.6f + 0.3f), yaw, Unit, float2.zero);
                }
                _blockers.Add((o.xz, size));
            }

            // Des gerbes de pointes, en partie au bord du tracé
            for (int i = 0; i < 60; i++)
            {
                // Of 60 attempts, the first 36 use Near with its smallest range, 1 to 40. A
                // cluster holds 3 + rng.NextInt(5) spikes.
                float3 o = i < 36 ? Near(1f, 40f) : Anywhere(layout, rng, 119f);
                if (!Free(o, 3f)) continue;
                var spikes = rng.Chance(0.55f) ? lights[4] : lights[5];
                int count = 3 + rng.NextInt(5);
                for (int k = 0; k < count; k++)
                {
                    // Each spike leans by up to 0.45 horizontally per unit of height before
                    // normalising. Its foot is scattered ±1.2 around the centre and sunk 0.2. The
                    // first spike is 1.6× longer than the others, and every tube narrows to a 0.02
                    // tip.
                    float3 lean = math.normalize(new float3(rng.Range(-0.45f, 0.45f), 1f, rng.Range(-0.45f, 0.45f)));
                    float length = rng.Range(1.5f, 5f) * (k == 0 ? 1.6f : 1f);
                    float3 foot = o + new float3(rng.Range(-1.2f, 1.2f), -0.2f, rng.Range(-1.2f, 1.2f));
                    spikes.AddTube(new List<float3> { foot, foot + lean * length * 0.85f, foot + lean * length },
                        new List<float> { length * 0.18f, length * 0.14f, 0.02f }, 5, 2f);
                }
                _blockers.Add((o.xz, 3f));
            }

            // Des rochers aplatis
            for (int i = 0; i < 40; i++)
            {
                // Rocks are 1.3× wider along x than along z and 40–90% of size tall, with a last
                // argument drawn from 0 to 360. Builder 6 is one of the few light builders emitted
                // with shadows.
                float3 o = i < 20 ? Near(4f, 60f) : Anywhere(layout, rng, 136f);
                float size = rng.Range(2f, 7f);
                if (!Free(o, size)) continue;
                lights[6].AddSphere(o, new float3(size * 1.3f, size * rng.Range(0.4f, 0.9f), size), 9, 6, rng.Range(0f, 360f));
                _blockers.Add((o.xz, size));
            }

            // Des arches posées à l'écart du tracé
            for (int i = 0; i < 4; i++)
            {
                // There are only four attempts. An arch needs clearance + stretch + 20 from the
                // centreline, so long arches land well away from the track.
                float3 o = Anywhere(layout, rng, 136f);
                float stretch = rng.Range(18f, 34f);
                if (layout.DistanceToCenterline(o) < clearance + stretch + 20f || Blocked(o, stretch)) continue;
                float3 dir = math.normalizesafe(new float3(rng.Range(-1f, 1f), 0f, rng.Range(-1f, 1f)));
                const int segments = 12;
                var path = new List<float3>();
                var sizes = new List<float>();
                for (int k = 0; k <= segments; k++)
                {
                    // Thirteen points run along dir from −stretch/2 to +stretch/2. Their height
                    // follows a half sine that peaks at 0.7·stretch − 2 mid-span, while both ends
                    // sit 2 below o. Thickness eases from 4.5 at the feet to 2.2 at the crown. For
                    // stretch 20, the crown sits at 12.
                    float t = k / (float)segments;
                    path.Add(o + dir * ((t - 0.5f) * stretch)
                        + up * (math.sin(t * math.PI) * stretch * 0.7f - 2f));
                    sizes.Add(math.lerp(4.5f, 2.2f, math.sin(t * math.PI)));
                }
                lights[6].AddTube(path, sizes, 8, 8f);
                // A footprint of 0.6·stretch covers both feet, which lie 0.5·stretch from o.
                _blockers.Add((o.xz, stretch * 0.6f));
            }

            // Des antennes au sol : un pied, une parabole inclinée, un feu
            for (int i = 0; i < 6; i++)
            {
                // Antennas are sought only with Near. The 6-high pole carries, at height 7, a dish
                // pitched between −0.6 and −0.3 radians and turned to any yaw, with a lamp 2.2
                // above the dish centre.
                float3 o = Near(15f, 70f);
                if (!Free(o, 6f)) continue;
                shells.AddCylinder(o, 1.2f, 6f, 8);
                float3 bump = o + up * 7f;
                shells.AddEllipsoid(bump, new float3(5f, 1.2f, 5f),
                    quaternion.Euler(rng.Range(-0.6f, -0.3f), rng.Range(0f, 6.3f), 0f), 16, 6);
                lights[7].AddSphere(bump + up * 2.2f, new float3(0.4f), 6, 4);
                _blockers.Add((o.xz, 6f));
            }

            // This runs after every loop above, so its rng draws come after theirs.
            LandingPad(layout, theme, rng, root, clearance);

            // Only the shells, builder 3 (box towers) and builder 6 (rocks and arches) cast
            // shadows. Builder i takes accent slot i and is named with i + 1.
            Emit(root, "Coques", shells, theme.DecorPrimary, ShadowCastingMode.On);
            for (int i = 0; i < lights.Length; i++)
                Emit(root, "Science-fiction " + (i + 1), lights[i], Slot(theme.DecorAccents, i),
                    i is 3 or 6 ? ShadowCastingMode.On : ShadowCastingMode.Off);

            // Ships go under their own Wildlife child of root. Accent slot 1 colours the saucer
            // lights and slot 7 the shuttle engines.
            var life = new GameObject("Vaisseaux").AddComponent<Wildlife>();
            life.transform.SetParent(root, false);
            Starships(layout, theme, rng, life, Slot(theme.DecorAccents, 1), Slot(theme.DecorAccents, 7));
        }

        /// <summary>
        /// Les grands corps du ciel de l'espace : une géante gazeuse, son anneau incliné
        /// et deux lunes.
        /// </summary>
        static void SkyBodies(TrackLayout layout, TrackTheme theme, Rng rng, Transform root)
        {
            // center is the middle of the layout bounds and extent is half the larger side, so the
            // distances below scale with track size.
            layout.Bounds(out float2 min, out float2 max);
            float3 center = new float3((min.x + max.x) * 0.5f, 0f, (min.y + max.y) * 0.5f);
            float extent = math.max(max.x - min.x, max.y - min.y) * 0.5f;
            float angle = rng.Range(0f, 6.3f);
            float3 dir = new float3(math.cos(angle), 0f, math.sin(angle));

            var planet = new MeshBuilder();
            var ring = new MeshBuilder();
            var moons = new MeshBuilder();
            // The planet sits extent + 380 out, capped at 900, and 210 high. Extent 300 gives 680,
            // while extent 600 would give 980 and is clamped to 900.
            float reach = math.min(extent + 380f, 900f);
            float3 body = center + dir * reach + new float3(0f, 210f, 0f);
            planet.AddEllipsoid(body, new float3(100f), quaternion.Euler(0.35f, angle, 0.2f), 40, 24);
            // Un anneau incliné, à la manière de Saturne.
            quaternion tilt = quaternion.Euler(0.42f, angle + 0.4f, 0.18f);
            // The ring is a flat band from 1.35× to 2.1× the planet's radius of 100, so 135 to
            // 210, rotated by tilt. It stores 65 points for 64 segments so the last segment ends
            // at angle 2π, back in point 0's direction.
            var inner = new List<float3>();
            var outer = new List<float3>();
            const int ringSegments = 64;
            for (int k = 0; k <= ringSegments; k++)
            {
                float around = k * math.PI * 2f / ringSegments;
                var a = new float3(math.cos(around), 0f, math.sin(around));
                inner.Add(body + math.mul(tilt, a * 100f * 1.35f));
                outer.Add(body + math.mul(tilt, a * 100f * 2.1f));
            }
            for (int k = 0; k < ringSegments; k++)
            {
                // Each segment is a quad split into two triangles that share the
                // inner[k]–outer[k+1] diagonal.
                ring.AddTriangle(inner[k], outer[k], outer[k + 1], true);
                ring.AddTriangle(inner[k], outer[k + 1], inner[k + 1], true);
            }
            for (int k = 0; k < 2; k++)
            {
                // The moons sit 0.9 radians ahead of and 1.1 radians behind the planet's bearing,
                // at extent + 340 capped at 850. The first moon is larger and higher (28, 260)
                // than the second (16, 150).
                float a = angle + (k == 0 ? 0.9f : -1.1f);
                float3 d = new float3(math.cos(a), 0f, math.sin(a));
                moons.AddSphere(center + d * math.min(extent + 340f, 850f) + new float3(0f, k == 0 ? 260f : 150f, 0f),
                    new float3(k == 0 ? 28f : 16f), 20, 12);
            }
            Emit(root, "Géante gazeuse", planet, Slot(theme.DecorSecondary, 0), ShadowCastingMode.Off);
            Emit(root, "Anneau", ring, Slot(theme.DecorSecondary, 1), ShadowCastingMode.Off);
            Emit(root, "Lunes", moons, Slot(theme.DecorSecondary, 2), ShadowCastingMode.Off);
        }

        // Une aire d'atterrissage, ses balises et un vaisseau posé dessus
        static void LandingPad(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance)
        {
            // If NearestFreeSpot yields no position, nothing is built and no footprint is added.
            // Otherwise, the 20 passed as its radius is the footprint recorded at the end.
            if (NearestFreeSpot(layout, rng, clearance + 10f, 20f) is not float3 pad) return;
            float3 up = new float3(0f, 1f, 0f);
            var platform = new MeshBuilder();
            var markings = new MeshBuilder();
            var ship = new MeshBuilder();
            // A six-sided plate of radius 18 and height 0.8 forms the base. Twelve beacons stand
            // on its top at radius 16.5.
            platform.AddCylinder(pad, 18f, 0.8f, 6);
            for (int k = 0; k < 12; k++)
            {
                float a = k * math.PI * 2f / 12f;
                markings.AddCylinder(pad + new float3(math.cos(a), 0f, math.sin(a)) * 16.5f + up * 0.8f, 0.35f, 0.35f, 6);
            }
            // The 6-radius marking disc reaches up to 0.85, where the 5.6-radius platform disc
            // begins, leaving a 0.4-wide marking ring around it.
            markings.AddCylinder(pad + up * 0.81f, 6f, 0.04f, 24);
            platform.AddCylinder(pad + up * 0.85f, 5.6f, 0.06f, 24);
            // Le vaisseau, sur trois pieds, au centre de la plateforme.
            float3 foot = pad + up * 4.5f;
            // The hull centre is 4.5 above the pad. Three legs run from radius 6 on the plate top
            // to 3 out under the hull, and a 9.1-radius beacon ring hugs the hull's 9 radius.
            ship.AddEllipsoid(foot, new float3(9f, 1.8f, 9f), quaternion.identity, 28, 10);
            ship.AddEllipsoid(foot + up * 1.2f, new float3(4f, 1.6f, 4f), quaternion.identity, 20, 8);
            for (int k = 0; k < 3; k++)
            {
                float a = k * math.PI * 2f / 3f;
                float3 at = pad + new float3(math.cos(a), 0f, math.sin(a)) * 6f + up * 0.8f;
                ship.AddTube(new List<float3> { at, foot - up * 0.5f + new float3(math.cos(a), 0f, math.sin(a)) * 3f },
                    new List<float> { 0.35f, 0.3f }, 6, 2f);
            }
            markings.AddCylinder(foot - up * 0.15f, 9.1f, 0.3f, 28);
            Emit(root, "Aire d'atterrissage", platform, Slot(theme.DecorAccents, 3), ShadowCastingMode.On);
            Emit(root, "Balises", markings, Slot(theme.DecorAccents, 7), ShadowCastingMode.Off);
            Emit(root, "Vaisseau posé", ship, Slot(theme.DecorSecondary, 3), ShadowCastingMode.On);
            _blockers.Add((pad.xz, 20f));
        }

        /// <summary>Des soucoupes et des navettes qui tournent haut dans le ciel.</summary>
        static void Starships(TrackLayout layout, TrackTheme theme, Rng rng, Wildlife life,
            Material glow, Material engine)
        {
            layout.Bounds(out float2 min, out float2 max);
            float3 center = new float3((min.x + max.x) * 0.5f, 0f, (min.y + max.y) * 0.5f);
            float extent = math.max(max.x - min.x, max.y - min.y) * 0.5f;
            // Flying hulls share secondary slot 3 with the landed ship.
            var hull = Slot(theme.DecorSecondary, 3);
            for (int i = 0; i < 9; i++)
            {
                // Of nine ships, i = 0, 3 and 6 are saucers and the other six are shuttles. Each
                // is built around the local origin of its own transform.
                bool saucer = i % 3 == 0;
                var part = new GameObject(saucer ? "Soucoupe" : "Navette").transform;
                part.SetParent(life.transform, false);
                // La coque et les feux ont deux matériaux : deux sous-objets.
                var shell = new MeshBuilder();
                var flame = new MeshBuilder();
                if (saucer)
                {
                    shell.AddEllipsoid(float3.zero, new float3(6f, 1.2f, 6f), quaternion.identity, 24, 8);
                    shell.AddEllipsoid(new float3(0f, 0.9f, 0f), new float3(2.4f, 1.2f, 2.4f), quaternion.identity, 16, 6);
                    flame.AddCylinder(new float3(0f, -0.2f, 0f), 6.1f, 0.3f, 24);
                }
                else
                {
                    float size = rng.Range(6f, 12f);
                    shell.AddEllipsoid(float3.zero, new float3(size * 0.16f, size * 0.12f, size * 0.5f), quaternion.identity, 12, 8);
                    // Sides −1 and +1 mirror the two wings across the body, each turned by ±0.5
                    // radians.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        shell.AddBlock(new float3(side * size * 0.22f, 0f, -size * 0.15f),
                            new float3(size * 0.35f, 0.15f, size * 0.25f), quaternion.RotateY(side * 0.5f));
                    }
                    // The engine glow sits at z = −size/2, the rear end of the body ellipsoid.
                    flame.AddSphere(new float3(0f, 0f, -size * 0.5f), new float3(size * 0.09f, size * 0.09f, size * 0.05f), 8, 5);
                }
                Piece(part, "Coque", shell.ToMesh("Vaisseau"), hull, Vector3.zero, false);
                Piece(part, "Feux", flame.ToMesh("Feux du vaisseau"), saucer ? glow : engine, Vector3.zero, false);
                // Each route takes a reach between 0.4·extent and extent + 120 and a second radius
                // 50–100% of it. Its centre is jittered up to 60 from the layout centre, and
                // Direction gets a random sign. Saucers are given speeds of 10–18, shuttles 25–45.
                float reach = rng.Range(extent * 0.4f, extent + 120f);
                life.AddMover(part, new Wildlife.Route
                {
                    Center = center + new float3(rng.Range(-60f, 60f), 0f, rng.Range(-60f, 60f)),
                    Radii = new float2(reach, reach * rng.Range(0.5f, 1f)),
                    Yaw = rng.Range(0f, 6.3f), Height = rng.Range(28f, 90f),
                    Rise = rng.Range(2f, 10f),
                    Speed = saucer ? rng.Range(10f, 18f) : rng.Range(25f, 45f),
                    Phase = rng.Range(0f, 6.3f), Direction = rng.Chance(0.5f) ? 1f : -1f
                });
            }
        }

        static void Underwater(TrackLayout layout, TrackTheme theme, Rng rng, Transform root,
            float clearance, float wallOffset)
        {
            // halfWidth is half the track width widened by wallOffset, and is shared by the tube
            // and the creature placement.
            float halfWidth = layout.Width * 0.5f + wallOffset;
            // Tube's returned flags are handed on to Octopus. Every later helper draws from the
            // same rng, so their order fixes each one's values.
            bool[] covered = Tube(layout, theme, root, halfWidth);
            Seabed(layout, theme, rng, root, clearance);
            SurfaceAndShafts(layout, theme, rng, root, clearance);

            // Creatures go under a Wildlife object, while Octopus is parented to root directly.
            var life = new GameObject("Vie marine").AddComponent<Wildlife>();
            life.transform.SetParent(root, false);
            Creatures(layout, theme, rng, life, halfWidth);
            Octopus(layout, theme, rng, root, halfWidth, covered);
        }

        /// <summary>Un point de la section du tube, à l'angle donné, élargie de grow.</summary>
        static float3 TubePoint(float3 center, float3 right, float halfWidth, float angle, float grow = 0f)
        {
            // Points trace an ellipse centred TrackWallHeight above center, with horizontal
            // half-axis halfWidth + grow along right and vertical half-axis 9.3 + grow. Angle 0
            // gives the point halfWidth to the right at wall height, and π/2 gives the crown 9.3
            // above it. grow widens both axes by the same amount.
            float lift = 9.3f;
            return center + right * ((halfWidth + grow) * math.cos(angle))
                + new float3(0f, TrackWallHeight + (lift + grow) * math.sin(angle), 0f);
        }
    }
}
