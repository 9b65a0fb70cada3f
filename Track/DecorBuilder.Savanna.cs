using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Themed garnish around the circuit.
    ///
    /// Everything is merged per family and material slot so a lap is a handful
    /// of draw calls, and none of it is collidable: it is all outside the track.
    /// </summary>
    public static partial class DecorBuilder
    {
        #region Savanna

        static void Savanna(TrackLayout layout, TrackTheme theme, Rng rng, Transform root,
            float clearance)
        {
            var trunks = new MeshBuilder();
            var canopyMesh = Builders(8);
            var up = new float3(0f, 1f, 0f);

            bool Free(float3 p, float radius)
            {
                // A spot is free when it clears the track edge by its own radius and overlaps no
                // registered blocker.
                return layout.DistanceToCenterline(p) > clearance + radius
                    && !Blocked(p, radius);
            }

            float3 Near(float from, float to)
            {
                float q = rng.Range(0f, layout.Length);
                float side = rng.Chance(0.5f) ? 1f : -1f;
                float3 right = math.normalizesafe(math.cross(up,
                    layout.TangentAt(q)), default);

                // The offset is measured sideways from the centreline, starting at the clearance.
                // A negative `from` (as the grass uses) can land inside the clearance band.
                float3 p = layout.PositionAt(q) + right * side * (clearance + rng.Range(from, to));
                // Flattened to ground level whatever the track's height at q.
                p.y = 0f;
                return p;
            }

            // Kopjes: among the first things planted, for the lions below. Built
            // wherever there is room for one, the first three near the track.
            var kopjes = new List<float3>();
            // The attempt cap bounds the work when there is little room. There can be fewer than
            // six kopjes, or none, and the lions below cope with any count.
            for (int attempt = 0; attempt < 80 && kopjes.Count < 6; attempt++)
            {
                // The first three come from Near so they end up close to the track. Those are the
                // ones the lions are placed on.
                float3 p = kopjes.Count < 3 ? Near(10f, 45f)
                    : Anywhere(layout, rng, Margin * 0.6f);

                if (!Free(p, 14f)) continue;

                // A clump of stacked domes with a capstone on top: the rock a
                // lion lies on.
                for (int d = 0; d < 7; d++)
                {
                    float3 off = new float3(rng.Range(-1f, 1f), 0f, rng.Range(-1f, 1f)) * 7f;
                    float r = rng.Range(2.5f, 5.5f);
                    // The dome's centre sits only 0.35 r above the ground, so its lower part is
                    // buried. For r = 4 the centre is at 1.4 and the vertical radius is 3.2,
                    // leaving 1.8 below ground and a rounded boulder above.
                    canopyMesh[4].AddSphere(p + off + up * r * 0.35f,
                        new float3(r * 1.2f, r * 0.8f, r), 10, 7, rng.Range(0f, 360f));
                }

                canopyMesh[4].AddSphere(p + up * 5f, new float3(4f, 3f, 3.5f),
                    10, 7, rng.Range(0f, 360f));

                kopjes.Add(p);
                // Each kopje is registered as a blocker before anything else is planted. That
                // keeps every later tree, shrub, herd and route off the rock, so this loop has to
                // stay ahead of the others.
                _blockers.Add((p.xz, 14f));
            }

            // Flat-topped trees.
            for (int i = 0; i < 90; i++)
            {
                float3 p = i < 40 ? Near(2f, 50f)
                    : Anywhere(layout, rng, 136f);
                if (!Free(p, 3f)) continue;

                float height = rng.Range(5f, 8f);

                // Trunk leaning slightly, and a flat crown for a cap.
                var pts = new List<float3>
                {
                    p,
                    p + new float3(rng.Range(-0.6f, 0.6f), height * 0.55f,
                        rng.Range(-0.6f, 0.6f)),
                };

                trunks.AddTube(pts, new List<float> { 0.32f, 0.22f }, 6, 2f);

                // A few thin branches at the top, which is what makes it flat.
                for (int b = 0; b < 3; b++)
                {
                    // Steps of 2.1 rad (about 120°) spread the three branches round the trunk,
                    // with up to 0.8 rad of jitter.
                    float a = b * 2.1f + rng.Range(0f, 0.8f);
                    // The rise of height × 0.45 on top of the trunk's 0.55 brings each branch tip
                    // to the full height. With height 6 the trunk ends at 3.3 and the tips reach
                    // 6, where the crown sits.
                    float3 end = pts[1] + new float3(
                        math.cos(a) * 2.2f, height * 0.45f, math.sin(a) * 2.2f);

                    trunks.AddTube(new List<float3> { pts[1], end },
                        new List<float> { 0.18f, 0.1f }, 5, 2f);
                }

                float3 top = p + up * height;
                float r0 = rng.Range(4.5f, 6.5f);

                canopyMesh[0].AddSphere(top, new float3(r0, 0.9f, r0 * rng.Range(0.8f, 1f)),
                    12, 5, rng.Range(0f, 360f));

                canopyMesh[0].AddSphere(top + new float3(rng.Range(-1.5f, 1.5f),
                    0.5f, rng.Range(-1.5f, 1.5f)),
                    new float3(r0 * 0.6f, 0.6f, r0 * 0.55f), 10, 4);

                _blockers.Add((p.xz, 2.5f));
            }

            // Thick trunks with a ring of short branches, a tuft at each tip.
            for (int i = 0; i < 9; i++)
            {
                float3 p = i < 4 ? Near(8f, 40f) : Anywhere(layout, rng,
                    Margin * 0.6f);
                if (!Free(p, 6f)) continue;

                float r = rng.Range(1.6f, 2.6f);
                float h = rng.Range(7f, 10f);

                canopyMesh[5].AddTube(new List<float3>
                {
                    p - up * 0.5f, p + up * h * 0.5f, p + up * h,
                }, new List<float> { r * 1.15f, r, r * 0.75f }, 12, 3);

                for (int s = 0; s < 6; s++)
                {
                    // Steps of 1.05 rad (about 60°) spread the six branches right round the trunk.
                    float a = s * 1.05f + rng.Range(0f, 0.4f);
                    float3 tip = p + up * (h + rng.Range(1f, 2.5f))
                        + new float3(math.cos(a), 0f, math.sin(a)) * rng.Range(2f, 3.5f);

                    canopyMesh[5].AddTube(new List<float3> { p + up * (h - 0.3f), tip },
                        new List<float> { 0.4f, 0.15f }, 5, 2f);

                    canopyMesh[6].AddSphere(tip, new float3(1.1f, 0.7f, 1.1f), 8, 5);
                }

                // The blocker radius grows with the trunk, leaving about 3 units round it for the
                // branches.
                _blockers.Add((p.xz, r + 3f));
            }

            // Tufts of scrub, some of them doubled.
            for (int i = 0; i < 150; i++)
            {
                float3 p = i < 90 ? Near(0f, 40f) : Anywhere(layout, rng,
                    136f);
                if (!Free(p, 1f)) continue;

                float s = rng.Range(0.8f, 1.8f);
                canopyMesh[1].AddSphere(p + up * s * 0.45f, new float3(s, s * 0.7f,
                    s * 0.9f), 9, 6, rng.Range(0f, 360f));

                if (rng.Chance(0.5f))
                    canopyMesh[1].AddSphere(p + new float3(s * 0.8f, s * 0.3f, 0f),
                        new float3(s * 0.6f, s * 0.5f, s * 0.6f), 8, 5);
            }

            // Fallen logs lying in the grass.
            for (int c = 0; c < 12; c++)
            {
                // Logs add no blocker, so later grass and animals may overlap them.
                float3 p = Near(2f, 30f);
                if (!Free(p, 3f)) continue;

                float angle = rng.Range(0f, 6.3f);
                float3 dir = new float3(math.cos(angle), 0f, math.sin(angle));

                canopyMesh[7].AddTube(new List<float3> { p + up * 0.3f - dir * 2.5f,
                    p + up * 0.35f + dir * 2.5f }, new List<float> { 0.3f, 0.22f },
                    6, 2f);
            }

            // Clumps of grass blades.
            for (int i = 0; i < 70; i++)
            {
                float3 p = Near(-3f, 45f);
                // Grass is allowed up to 4 units inside the clearance, closer to the track than
                // anything else. It registers no blocker, so later items may overlap it.
                if (layout.DistanceToCenterline(p) < clearance - 4f || Blocked(p, 2f)) continue;

                for (int r = 0; r < 30; r++)
                {
                    float3 c = p + new float3(rng.Range(-3f, 3f), 0f, rng.Range(-3f, 3f));
                    float3 jit = new float3(rng.Range(-0.3f, 0.3f), 0f, rng.Range(-0.3f, 0.3f));
                    float h = rng.Range(0.5f, 1.3f);

                    canopyMesh[2].AddTriangle(c - new float3(math.cos(r * 1.7f),
                        0, math.sin(r * 1.7f)) * 0.06f, c + new float3(math.cos(r * 1.7f),
                        0, math.sin(r * 1.7f)) * 0.06f, c + up * h + jit, true);
                }
            }

            // Small tapering shrubs, each with a couple of lower shoots.
            for (int i = 0; i < 26; i++)
            {
                float3 p = i < 14 ? Near(1f, 30f) : Anywhere(layout, rng,
                    Margin * 0.6f);
                if (!Free(p, 2f)) continue;

                float height = rng.Range(2f, 4.5f);

                canopyMesh[3].AddTube(new List<float3> { p - up * 0.2f,
                    p + up * height * 0.5f, p + up * height },
                    new List<float> { 1.1f, 0.7f, 0.12f }, 8, 2f);

                for (int w = 0; w < 2; w++)
                {
                    float3 base_ = p + new float3(rng.Range(-1f, 1f), 0f, rng.Range(-1f, 1f));

                    canopyMesh[3].AddTube(new List<float3> { base_,
                        base_ + up * height * 0.55f },
                        new List<float> { 0.5f, 0.08f }, 6, 2f);
                }

                _blockers.Add((p.xz, 2f));
            }

            Emit(root, "Écorces", trunks, theme.DecorPrimary, ShadowCastingMode.On);

            // Emits one object per slot, so each family costs one draw call whatever its count.
            for (int c = 0; c < canopyMesh.Length; c++)
            {
                Emit(root, $"Savane {c + 1}", canopyMesh[c], Slot(theme.DecorAccents, c),
                    c == 2 ? ShadowCastingMode.Off : ShadowCastingMode.On);
            }

            // A camp, a few jeeps and the animals, with a lion on the kopjes.
            // None of it is collidable or anything to race over.
            var life = new GameObject("Animaux").AddComponent<Wildlife>();
            life.transform.SetParent(root, false);

            Camp(layout, theme, rng, root, clearance);
            SafariJeeps(layout, theme, rng, root, clearance);

            // Animals runs after Camp and SafariJeeps, so every route and zebra group it places
            // avoids their blockers as well as the vegetation.
            Animals(layout, theme, rng, life, root, clearance, kopjes);
        }

        #region Animals

        /// <summary>The savanna's animals: herds walked round routes off the track,
        /// zebras standing in groups, lions on the kopjes, hippos and flamingos
        /// when there is a lake, and birds circling overhead.</summary>
        static void Animals(TrackLayout layout, TrackTheme theme, Rng rng, Wildlife life,
            Transform root, float clearance, List<float3> kopjes)
        {
            var up = new float3(0f, 1f, 0f);

            // A route beside the track and off it: its centre somewhere along
            // the line, out past the verge, tried again until the whole loop is
            // clear of the track and of everything already planted.
            Wildlife.Route? Walk(float size, float radiusFrom, float radiusTo,
                float speed, float near)
            {
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    float q = rng.Range(0f, layout.Length);
                    float side = rng.Chance(0.5f) ? 1f : -1f;
                    float3 right = math.normalizesafe(math.cross(up,
                        layout.TangentAt(q)), default);

                    // The centre is pushed out by clearance + near + radiusTo, the largest radius
                    // that can be drawn, so the loop usually starts clear of the track. The test
                    // below still decides.
                    var route = new Wildlife.Route
                    {
                        Center = layout.PositionAt(q)
                            + right * side * (clearance + near + radiusTo),
                        Radii = new float2(rng.Range(radiusFrom, radiusTo),
                            rng.Range(radiusFrom, radiusTo) * 0.6f),
                        Yaw = rng.Range(0f, 6.3f),
                        Speed = speed,
                        Phase = rng.Range(0f, 6.3f),
                        Direction = rng.Chance(0.5f) ? 1f : -1f,
                    };
                    route.Center.y = 0f;

                    bool free = true;
                    // Tests 24 points, π/12 (15°) apart, around the whole loop. Every point must
                    // clear the track by the animal's size and miss every blocker.
                    for (int i = 0; i < 24 && free; i++)
                    {
                        float3 p = route.At(i * math.PI / 12);
                        free = layout.DistanceToCenterline(p) > clearance + size
                            && !Blocked(p, size);
                    }

                    if (free) return route;
                }

                // After 30 failed attempts the result is null, and every caller skips that herd.
                return null;
            }

            // Giraffes: up to three groups of two or three, the third one a
            // calf, all on one route.
            for (int herd = 0; herd < 3; herd++)
            {
                var route = Walk(4f, 20f, 45f, 1.4f, 6f);
                if (route == null) continue;

                for (int n = 0; n < 2 + rng.NextInt(2); n++)
                {
                    // The third animal (n == 2) is scaled to 0.6, which makes it the calf. The
                    // same pattern at 0.55 marks the elephant calf.
                    var neck = Giraffe(life, theme, rng, 1.4f, n == 2 ? 0.6f
                        : rng.Range(0.9f, 1.05f));

                    // Each one a little behind the last, on a wider loop.
                    var at = route.Value;
                    at.Phase += n * 0.12f;
                    // Widens both radii by 3 per animal. The second giraffe walks a loop 3 larger
                    // on each axis than the first.
                    at.Radii += n * 3f;
                    life.AddMover(neck, at);
                }
            }

            // Elephants in herds of four, one of them a calf.
            for (int herd = 0; herd < 2; herd++)
            {
                var route = Walk(5f, 25f, 50f, 1.2f, 8f);
                if (route == null) continue;

                for (int n = 0; n < 4; n++)
                {
                    var elephant = Elephant(life, theme, rng, 1.2f, n == 2
                        ? 0.55f : rng.Range(0.9f, 1.1f));

                    var at = route.Value;
                    at.Phase += n * 0.14f;
                    life.AddMover(elephant, at);
                }
            }

            // Rhinos, each on its own.
            for (int herd = 0; herd < 2; herd++)
            {
                var route = Walk(3f, 15f, 35f, 1f, 6f);
                if (route == null) continue;

                life.AddMover(Rhino(life, theme, rng, 1f), route.Value);
            }

            // Ostriches, fast and alone.
            for (int one = 0; one < 4; one++)
            {
                var route = Walk(2f, 20f, 50f, 5f, 4f);
                if (route == null) continue;

                life.AddMover(Ostrich(life, theme, rng, 5f), route.Value);
            }

            // Zebras standing in groups, some of them grazing: each group one
            // mesh per material slot, so it costs a few draw calls however many
            // animals are in it.
            var (zebraBody, muzzle, stripes) = Herd.ZebraMeshes();

            for (int herd = 0; herd < 5; herd++)
            {
                // The first three groups are kept near the track, and the rest may go anywhere.
                // Each group still needs 8 units of room.
                float3 spot = herd < 3 ? AnimalSpot(layout, rng, clearance, 3f, 35f)
                    : Anywhere(layout, rng, Margin * 0.6f);
                if (layout.DistanceToCenterline(spot) < clearance + 8f || Blocked(spot, 8f))
                    continue;

                var all = new List<Matrix4x4>();
                for (int z = 0; z < 6 + rng.NextInt(6); z++)
                {
                    float3 p = spot + new float3(rng.Range(-8f, 8f), 0f, rng.Range(-8f, 8f));
                    bool grazing = rng.Chance(0.6f);

                    // The 12° pitch tips a grazing zebra's head toward the ground.
                    all.Add(Matrix4x4.TRS(p, Quaternion.Euler(grazing ? 12f : 0f,
                        rng.Range(0f, 360f), 0f), Vector3.one * rng.Range(0.9f, 1.1f)));
                }

                var group = new GameObject("Zèbres").transform;
                group.SetParent(root, false);

                Piece(group, "Robes", Combine(zebraBody, all),
                    Slot(theme.DecorSecondary, 4), Vector3.zero);

                Piece(group, "Museaux", Combine(muzzle, all),
                    Slot(theme.DecorSecondary, 5), Vector3.zero, shadows: false);

                Piece(group, "Crinières", Combine(stripes, all),
                    Slot(theme.DecorSecondary, 1), Vector3.zero, shadows: false);

                // The blocker of 10 covers the group's scatter of ±8 on each axis around its
                // centre.
                _blockers.Add((spot.xz, 10f));
            }

            // Gnus in a long column, one mesh for all of them, walked round a
            // wide route well off the track and rocking as they go.
            var gnuRoute = Walk(10f, 70f, 120f, 2.2f, 40f);
            if (gnuRoute != null)
            {
                var file = new MeshBuilder();
                for (int i = 0; i < 28; i++)
                {
                    // The column runs back along −z at 3.2 spacing, about 86 units for 28 animals.
                    // It is built in the column's local space, so moving the column moves them
                    // all.
                    float3 p = new float3(rng.Range(-4f, 4f), 0f, -i * 3.2f
                        + rng.Range(-0.8f, 0.8f));

                    Wildebeest(file, p, rng.Range(0.9f, 1.1f));
                }

                var column = new GameObject("Gnous").transform;
                column.SetParent(life.transform, false);

                var shoulders = Piece(column, "Colonne", file.ToMesh("Gnous"),
                    Slot(theme.DecorSecondary, 21), Vector3.zero);

                life.AddMover(column, gnuRoute.Value);
                // A single flap on the merged mesh rocks the whole column together.
                life.AddFlap(shoulders, Vector3.forward, 1.5f, 1.1f, 0f);
            }

            // A lion lying on each of the first three kopjes, alternating
            // between lion and lioness.
            for (int pride = 0; pride < kopjes.Count && pride < 3; pride++)
            {
                var cat = Lion(life, theme, rng, pride % 2 == 0);
                // A height of 7.6 puts the cat on the capstone. That cap is centred 5 above the
                // kopje with a vertical radius of 3, so its top is at about 8.
                cat.position = kopjes[pride] + new float3(rng.Range(-2f, 2f), 7.6f,
                    rng.Range(-2f, 2f));
                cat.rotation = Quaternion.Euler(0f, rng.Range(0f, 360f), 0f);
            }

            // Hippos and flamingos are made only when a lake was recorded, as a centre and a
            // radius.
            if (_lake is (float2 lakeCentre, float lakeRadius))
            {
                // Hippos wallowing in the lake.
                for (int n = 0; n < 4; n++)
                {
                    float a = rng.Range(0f, 6.3f);
                    // Between 0.2 and 0.6 of the radius keeps the hippos well inside the water.
                    float3 p = new float3(lakeCentre.x, 0f, lakeCentre.y)
                        + new float3(math.cos(a), 0f, math.sin(a)) * lakeRadius * rng.Range(0.2f, 0.6f);

                    var beast = Hippo(life, theme, rng);
                    beast.position = p;
                    beast.rotation = Quaternion.Euler(0f, rng.Range(0f, 360f), 0f);
                }

                // A flock of flamingos along one stretch of the shore, all one mesh.
                var all = new MeshBuilder();
                float start = rng.Range(0f, 6.3f);
                for (int n = 0; n < 16; n++)
                {
                    // All angles stay within ±0.5 rad of one start, so the flock lines up along
                    // one stretch of shore. Between 0.82 and 0.98 of the radius puts the birds at
                    // the water's edge.
                    float a = start + rng.Range(-0.5f, 0.5f);
                    float3 p = new float3(lakeCentre.x, 0f, lakeCentre.y)
                        + new float3(math.cos(a), 0f, math.sin(a))
                        * (lakeRadius * rng.Range(0.82f, 0.98f));

                    Flamingo(all, p, rng.Range(0f, 360f));
                }

                Emit(root, "Flamants", all, Slot(theme.DecorSecondary, 13),
                    ShadowCastingMode.On);
            }

            // Seven birds circling high over the circuit, flapping as they go.
            float2 low = default, high = default;
            for (int bird = 0; bird < 7; bird++)
            {
                var glider = new GameObject("Oiseau").transform;
                glider.SetParent(life.transform, false);

                // A swept-back arrow for the wings, a body along its middle.
                for (int i = -1; i <= 1; i += 2)
                {
                    var wing = new MeshBuilder();
                    wing.AddTriangle(new float3(0f, 0f, 0.3f), new float3(i * 1.6f, 0.1f, -0.2f),
                        new float3(0f, 0f, -0.5f), true);

                    var flap = Piece(glider, "Aile", wing.ToMesh("Aile"),
                        Slot(theme.DecorSecondary, 14), Vector3.zero, shadows: false);

                    // The sign of i mirrors the two wings. A phase of bird × 0.13 keeps the seven
                    // birds from flapping in step.
                    life.AddFlap(flap, Vector3.forward, i * 14f, 0.5f, bird * 0.13f);
                }

                var body = new MeshBuilder();
                body.AddEllipsoid(float3.zero, new float3(0.18f, 0.15f, 0.55f),
                    quaternion.identity, 8, 5);

                Piece(glider, "Corps", body.ToMesh("Oiseau"),
                    Slot(theme.DecorSecondary, 14), Vector3.zero, shadows: false);

                // The circling centre is the middle of the layout's bounding box. Each bird is
                // offset from it by up to ±80.
                layout.Bounds(ref low, ref high);
                var centre = new float3((low.x + high.x) * 0.5f, 0f, (low.y + high.y) * 0.5f);

                life.AddMover(glider, new Wildlife.Route
                {
                    Center = centre + new float3(rng.Range(-80f, 80f), 0f, rng.Range(-80f, 80f)),
                    Radii = new float2(rng.Range(25f, 45f), rng.Range(25f, 45f)),
                    Height = rng.Range(35f, 55f),
                    Rise = 2f,
                    Speed = rng.Range(7f, 10f),
                    Phase = rng.Range(0f, 6.3f),
                    Direction = rng.Chance(0.5f) ? 1f : -1f,
                });
            }
        }

        #endregion

        /// <summary>A ring of huts and a lookout off the track. Plain cylinder
        /// and cone shapes, one mesh per material slot like the rest of the
        /// scene around them.</summary>
        static void Camp(TrackLayout layout, TrackTheme theme, Rng rng, Transform root,
            float clearance)
        {
            var spot = NearestFreeSpot(layout, rng, clearance + 14f, 22f);
            // With no free spot, no camp is built and no blocker is added.
            if (!(spot is float3 p)) return;

            var walls = new MeshBuilder();
            var thatch = new MeshBuilder();
            var frame = new MeshBuilder();
            var up = new float3(0f, 1f, 0f);

            // Five huts in a ring, each under a thatched cone.
            for (int hut = 0; hut < 5; hut++)
            {
                // Spaces the huts 72° apart with up to 0.3 rad of jitter. The ring radius is 13.
                float a = hut * math.PI * 2 / 5 + rng.Range(0f, 0.3f);
                float3 at = p + new float3(math.cos(a), 0f, math.sin(a)) * 13f;
                float r = rng.Range(2.6f, 3.4f);

                walls.AddCylinder(at, r, 2.4f, 14);
                thatch.AddCone(at + up * 2.2f, r + 0.7f, 3.2f, 14);
            }

            // The lookout: four legs, a platform, a rail along one side and a
            // thatched roof on top.
            var look = p;
            // The legs stand at ±1.6, inside the 4.2-wide platform, and rise 6.5 to meet the roof
            // base.
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                    frame.AddCylinder(look + new float3(sx * 1.6f, 0f, sz * 1.6f),
                        0.18f, 6.5f, 6);

            frame.AddBox(look + up * 5f, new float3(4.2f, 0.3f, 4.2f), 0f,
                new float2(1f, 1f), float2.zero);

            frame.AddBox(look + up * 5.3f + new float3(0f, 0f, 2f),
                new float3(4.2f, 1f, 0.12f), 0f, new float2(1f, 1f), float2.zero);

            thatch.AddCone(look + up * 6.5f, 3f, 2.4f, 10);

            Emit(root, "Cases", walls, Slot(theme.DecorSecondary, 20),
                ShadowCastingMode.On);
            Emit(root, "Chaume", thatch, Slot(theme.DecorSecondary, 19),
                ShadowCastingMode.On);
            Emit(root, "Mirador", frame, theme.DecorPrimary, ShadowCastingMode.On);

            // A radius of 20 covers the ring of 13 plus a thatch of at most 4.1.
            _blockers.Add((p.xz, 20f));
        }

        /// <summary>Jeeps parked by the verge, roughly along the track: a box
        /// body, a roof, four wheels, and two or three figures standing in the
        /// back, each with one arm raised.</summary>
        static void SafariJeeps(TrackLayout layout, TrackTheme theme, Rng rng, Transform root,
            float clearance)
        {
            var body = new MeshBuilder();
            var dark = new MeshBuilder();
            var cloth = new MeshBuilder();
            var skin = new MeshBuilder();
            var up = new float3(0f, 1f, 0f);

            // Only a placed jeep counts toward the four. Rejected tries use up the 60 attempts, so
            // fewer jeeps, or none, can appear.
            for (int count = 0, attempt = 0; attempt < 60 && count < 4; attempt++)
            {
                float q = rng.Range(0f, layout.Length);
                float side = rng.Chance(0.5f) ? 1f : -1f;
                float3 dir = layout.TangentAt(q);
                float3 right = math.normalizesafe(math.cross(up, dir), default);

                float3 p = layout.PositionAt(q) + right * side
                    * (clearance + rng.Range(3f, 8f));
                p.y = 0f;

                if (layout.DistanceToCenterline(p) < clearance + 1f || Blocked(p, 4f)) continue;

                // atan2(x, z) of the tangent gives the heading along the track, and each jeep is
                // turned up to ±20° off it.
                float yaw = math.degrees(math.atan2(dir.x, dir.z))
                    + rng.Range(-20f, 20f);
                quaternion q0 = quaternion.RotateY(math.radians(yaw));

                // Maps a point in the jeep's own frame (x across, z along) to the world, using the
                // same yaw as the boxes.
                float3 At(float x, float y, float z) => p + math.mul(q0,
                    new float3(x, y, z));

                body.AddBox(At(0f, 0.55f, 0f), new float3(1.9f, 0.9f, 4.2f), yaw,
                    new float2(1f, 1f), float2.zero);
                body.AddBox(At(0f, 1.45f, 0.9f), new float3(1.85f, 0.08f, 0.12f), yaw,
                    new float2(1f, 1f), float2.zero);
                body.AddBox(At(0f, 2.5f, -0.6f), new float3(1.9f, 0.08f, 2.8f), yaw,
                    new float2(1f, 1f), float2.zero);

                // Wheels and roll bars.
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        dark.AddEllipsoid(At(sx * 0.95f, 0.42f, sz * 1.35f),
                            new float3(0.18f, 0.42f, 0.42f), q0, 10, 6);

                        // A corner post rises from each corner of the rear deck up to the roof.
                        body.AddCylinder(At(sx * 0.9f, 1.4f, -0.6f + sz * 1.3f), 0.05f, 1.1f, 4);
                    }

                // A dark bench in the back.
                dark.AddBox(At(0f, 1f, -0.4f), new float3(1.7f, 0.5f, 2.6f), yaw,
                    new float2(1f, 1f), float2.zero);

                for (int w = 0; w < 2 + rng.NextInt(2); w++)
                {
                    float3 hip = At(rng.Range(-0.5f, 0.5f), 1.1f, -1.4f + w * 0.9f);

                    cloth.AddBox(hip, new float3(0.45f, 0.75f, 0.3f), yaw,
                        new float2(1f, 1f), float2.zero);
                    skin.AddSphere(hip + up * 1f, new float3(0.17f), 8, 5);

                    // The raised arm.
                    dark.AddBox(hip + up * 0.85f + math.mul(q0,
                        new float3(side * 0.3f, 0f, 0f)), new float3(0.2f, 0.14f, 0.12f), yaw,
                        new float2(1f, 1f), float2.zero);
                }

                _blockers.Add((p.xz, 4f));
                count++;
            }

            Emit(root, "Jeeps", body, Slot(theme.DecorSecondary, 15),
                ShadowCastingMode.On);
            Emit(root, "Jeeps (sombre)", dark, Slot(theme.DecorSecondary, 16),
                ShadowCastingMode.On);
            Emit(root, "Passagers", cloth, Slot(theme.DecorSecondary, 17),
                ShadowCastingMode.On);
            // The faces are small, so they cast no shadow.
            Emit(root, "Visages", skin, Slot(theme.DecorSecondary, 18),
                ShadowCastingMode.Off);
        }

        #endregion
    }
}
