/*
 * Builds three pieces of decor: a giant octopus draped over the track, the whole volcano scene,
 * and the entry point that chooses a theme's decor. Build resets the shared static `_blockers`
 * list and `_lake` before any style builder runs. The builders read both: Volcano's Free test uses
 * Blocked, and its caldera uses `_lake`. Builders also append their own footprints to `_blockers`,
 * so later placements avoid them. Meshes are accumulated in MeshBuilders and emitted once per
 * material. The octopus instead gets a SkinnedMeshRenderer whose bones hang in chains under the
 * GiantOctopus component.
 */
using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Unity.Mathematics.math;
using float2 = Unity.Mathematics.float2;
using float3 = Unity.Mathematics.float3;

namespace ZaltaRel.Track
{
    public static partial class DecorBuilder
    {
        /// <summary>
        /// Places one octopus at the straightest covered stretch in the middle of the lap. It
        /// builds a static body with eyes, then eight arms. Each arm is a 13-point path sampled
        /// into 12 chained bones and a skinned 41-ring tube. The arms curl from the head over the
        /// wall line (wallLine + 0.3) and out past the verge. It adds nothing when the secondary
        /// material in slot 20 is missing or no index qualifies.
        /// </summary>
        static void Octopus(TrackLayout layout, TrackTheme theme, Rng rng,
            Transform root, float wallLine, bool[] covered)
        {
            var marble = Slot(theme.DecorSecondary, 20);
            if (marble == null) return;
            var count = covered.Length;

            // the straightest abscissa whose neighbours either side are all covered
            var best = float.MaxValue;
            var apex = -1f;
            // Only indices from 30% to 70% of the array are tried. Each index needs itself and six
            // neighbours on each side covered, wrapping round the lap. For 100 entries that is i =
            // 30..69, and i = 30 checks 24..36.
            for (var i = (int)(count * 0.3f); i < (int)(count * 0.7f); i++)
            {
                var inside = true;
                for (var k = -6; k <= 6 && inside; k++) inside = covered[((i + k) % count + count) % count];
                if (!inside) continue;
                // Each covered entry stands for 4 units of abscissa, so index 30 is tested at
                // abscissa 120.
                float at = i * 4f;
                // The turn is the angle between the tangents 20 units before and after, so a dead
                // straight spot scores 0. Up to 4 random degrees are added to break ties between
                // equally straight spots.
                var open = degrees(acos(clamp(dot(layout.TangentAt(at - 20f), layout.TangentAt(at + 20f)), -1f, 1f))) + rng.Range(0f, 4f);
                if (open < best) { best = open; apex = at; }
            }
            if (apex < 0f) return;

            var up = new float3(0, 1, 0);
            var p = layout.PositionAt(apex);
            var tn = layout.TangentAt(apex);
            // The tangent is flattened to the ground plane so the octopus and its arms stay level
            // on slopes. The binormal then points sideways across the road.
            var tangent = normalizesafe(new float3(tn.x, 0, tn.z));
            var binormal = normalizesafe(cross(up, tangent));
            var attach = wallLine + 0.3f;

            var octopus = new GameObject("Poulpe géant").AddComponent<GiantOctopus>();
            octopus.transform.SetParent(root, false);
            var head = p + up * 11.1f;
            // The head floats 11.1 above the track point and faces back along the track
            // (-tangent).
            octopus.transform.SetPositionAndRotation(head, Quaternion.LookRotation(-tangent, Vector3.up));
            octopus.Abscissa = apex;

            var renderers = new List<Renderer>();

            var bodyTransform = new GameObject("Corps").transform;
            bodyTransform.SetParent(octopus.transform, false);
            var body = new MeshBuilder();
            // The mantle is two ellipsoids: a large one tilted back by -0.6 radians about X, and a
            // rounder one lower down and forward.
            body.AddEllipsoid(new float3(0f, 6.2f, -2.4f), new float3(5.4f, 7.2f, 6.2f),
                quaternion.RotateX(-0.6f), 16, 10);
            body.AddEllipsoid(new float3(0f, 2.9f, 1.1f), new float3(5.6f, 4.3f, 5f),
                quaternion.identity, 16, 10);
            renderers.Add(Piece(bodyTransform, "Manteau", body.ToMesh("Poulpe"), marble, Vector3.zero).GetComponent<Renderer>());

            var whites = new MeshBuilder();
            var pupils = new MeshBuilder();
            foreach (var side in new[] { -1f, 1f })
            {
                // Both eyes sit forward on +Z at x = ±3.3. Each gets a flattened pupil 1.3 in
                // front of the white and a small highlight sphere offset up and to one side.
                var eye = new float3(side * 3.3f, 3.8f, 4.6f);
                whites.AddSphere(eye, new float3(1.5f), 12, 8);
                pupils.AddEllipsoid(eye + new float3(0f, 0f, 1.3f), new float3(0.95f, 0.38f, 0.35f),
                    quaternion.identity, 10, 6);
                pupils.AddSphere(eye + new float3(-0.35f, 0.45f, 1.45f), new float3(0.18f), 6, 4);
            }
            renderers.Add(Piece(bodyTransform, "Yeux", whites.ToMesh("Yeux du poulpe"),
                Slot(theme.DecorSecondary, 21), Vector3.zero, false).GetComponent<Renderer>());
            renderers.Add(Piece(bodyTransform, "Pupilles", pupils.ToMesh("Pupilles du poulpe"),
                Slot(theme.DecorSecondary, 22), Vector3.zero, false).GetComponent<Renderer>());
            octopus.Body = bodyTransform;

            // Arms: twelve bones each, tapering as they descend; the mesh is skinned to
            // the bones by distance along the limb.
            var armsRoot = new GameObject("Bras");
            armsRoot.transform.SetParent(octopus.transform, false);
            var bones = new List<Transform>();
            var poses = new List<Matrix4x4>();
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var weights = new List<BoneWeight>();
            var tris = new List<int>();
            // Taken once the octopus is positioned, so every arm vertex is expressed in octopus
            // space. That is also armsRoot's space, since armsRoot keeps an identity local
            // transform.
            var world2local = octopus.transform.worldToLocalMatrix;
            var armIndex = 0;
            foreach (var side in new[] { -1f, 1f })
            {
                foreach (var along in new[] { -9f, -3.2f, 3.2f, 9f })
                {
                    // The arm's root is spread along the track at -9, -3.2, 3.2 or 9 units, with
                    // ±0.8 of jitter. The same offset `dir` shifts every point of that arm.
                    var dir = tangent * (along + rng.Range(-0.8f, 0.8f));
                    var path = new List<float3>();
                    // The first path point starts close to the head, at 35% of the along offset
                    // and 2.2 to the side.
                    path.Add(head + dir * 0.35f + binormal * side * 2.2f - up * 0.2f);
                    for (var k = 1; k <= 8; k++)
                    {
                        // Curling back along the flank, down past the wall and towards the kerb
                        var t = PI * 0.5f - k / 8f * PI * 0.5f;
                        path.Add(TubePoint(p, binormal * side, attach, t, 0.9f) + dir);
                    }
                    // ...then over the verge and taking a turn, never wrapped around the kerb
                    var hook = TubePoint(p, binormal * side, attach, 0f, 0.9f) + dir;
                    // The last four points drop 1.6 below the hook point and step out 1.6 per step
                    // across the verge. They weave along the track by sin(k·1.1)·k·0.4, and the
                    // final point lifts 0.8 so the tip curls up.
                    var low = hook.y - 1.6f;
                    for (var k = 1; k <= 4; k++)
                    {
                        var s = k * 1.1f;
                        path.Add(new float3(hook.x, low, hook.z) + binormal * side * (k * 1.6f)
                            + tangent * (sin(s) * k * 0.4f) + up * (k == 4 ? 0.8f : 0.2f));
                    }

                    // all twelve bone positions are sampled along the path before any bone is placed
                    var first = bones.Count;
                    Transform parent = octopus.transform;
                    var bonePoints = new List<float3>();
                    // Thirteen points at equal arc-length fractions (0, 1/12, …, 1) give twelve
                    // bones. Each bone has a point to look at: point s+1.
                    for (var s = 0; s <= 12; s++) bonePoints.Add(Along(path, s / 12f));
                    for (var s = 0; s < 12; s++)
                    {
                        var bone = new GameObject($"Os {armIndex}-{s}").transform;
                        bone.SetParent(parent, false);
                        // Bones are parented in a chain, with each new bone under the previous
                        // one. Rotating a bone therefore carries the rest of the arm.
                        bone.SetPositionAndRotation(bonePoints[s],
                            Quaternion.LookRotation(bonePoints[s + 1] - bonePoints[s], Vector3.up));
                        bones.Add(bone);
                        // The bind pose maps armsRoot space, where the vertices live, into the
                        // bone's space at the moment it is placed. This must be recorded before
                        // any animation moves the bone.
                        poses.Add(bone.worldToLocalMatrix * armsRoot.transform.localToWorldMatrix);
                        // Passes the bone's 0–1 position along the arm (s/11, so bone 11 gets 1)
                        // and a value that grows by 0.8 per arm.
                        octopus.AddBone(bone, s / 11f, armIndex * 0.8f);
                        parent = bone;
                    }

                    // Skinned vertices: a tube whose radius follows the curve, ending in a
                    // point, each ring weighted between the two bones it hangs from.
                    var ring = verts.Count;
                    var tip = up;
                    // 41 rings of 9 vertices: the seam vertex is repeated so U can run from 0 to
                    // 1. That gives 369 vertices and 640 triangles per arm.
                    var rings = 40;
                    var segments = 8;
                    for (var r = 0; r <= rings; r++)
                    {
                        var fraction = r / (float)rings;
                        var center = Along(path, fraction);
                        // The local direction is a central difference over ±0.01 of the fraction,
                        // clamped to the path ends.
                        var dir2 = normalizesafe(Along(path, min(1f, fraction + 0.01f))
                            - Along(path, max(0f, fraction - 0.01f)));
                        // parallel transport down the limb keeps the rings from twisting
                        tip = normalizesafe(tip - dot(tip, dir2) * dir2);
                        // If the carried vector ever lines up with the direction, it is rebuilt
                        // from the binormal so the ring frame never collapses to zero.
                        if (lengthsq(tip) < 0.0001f) tip = normalizesafe(cross(dir2, binormal));
                        var normal = cross(dir2, tip);
                        // thinning to the tip
                        var radius = lerp(1.5f, 0.12f, pow(fraction, 0.8f));
                        var index = fraction * 12f;
                        var lower = min(11, (int)index);
                        // A ring is fully bound to its own bone in the first half of the bone's
                        // span and blends toward the next bone in the second half. At index 6.8,
                        // blend 0.3 gives 0.7 to bone 6 and 0.3 to bone 7. At the tip, index 12
                        // clamps lower and upper to bone 11.
                        var blend = saturate(index - lower - 0.5f);
                        var upper = min(11, lower + 1);
                        for (var a = 0; a <= segments; a++)
                        {
                            var angle = TAU * a / segments;
                            var radial = tip * cos(angle) + normal * sin(angle);
                            // Positions and normals are converted from world to octopus space. The
                            // mesh is authored in the same space as the bind poses.
                            verts.Add(world2local.MultiplyPoint3x4(center + radial * radius));
                            normals.Add(world2local.MultiplyVector(radial));
                            uvs.Add(new Vector2(a / 8f, fraction * 6f));
                            weights.Add(new BoneWeight
                            {
                                boneIndex0 = first + lower, weight0 = 1f - blend,
                                boneIndex1 = first + upper, weight1 = blend,
                            });
                        }
                    }
                    for (var r = 0; r < rings; r++)
                        for (var a = 0; a < segments; a++)
                        {
                            // Vertex i on ring r and the vertex j directly below on ring r+1 form
                            // a quad, split into two triangles. Row stride is segments + 1 because
                            // of the duplicated seam vertex.
                            var i = ring + r * (segments + 1) + a;
                            var j = i + segments + 1;
                            tris.AddRange(new[] { i, j, i + 1, i + 1, j, j + 1 });
                        }
                    armIndex++;
                }
            }

            // SkinnedMeshRenderer bounds do not follow the bones: a fixed bound wide
            // enough for the swaying arms keeps them from being culled.
            var swaying = new Mesh { name = "Bras du poulpe", vertices = verts.ToArray(),
                normals = normals.ToArray(), uv = uvs.ToArray(), triangles = tris.ToArray(),
                boneWeights = weights.ToArray(), bindposes = poses.ToArray() };
            // Bounds are computed from the rest pose here, but the renderer uses the fixed
            // localBounds set below.
            swaying.RecalculateBounds();
            var limbs = armsRoot.AddComponent<SkinnedMeshRenderer>();
            limbs.sharedMesh = swaying;
            limbs.bones = bones.ToArray();
            limbs.sharedMaterial = marble;
            // With the octopus as root bone, the 60×30×40 bound centred 4 below it follows the
            // octopus and is not recomputed offscreen.
            limbs.rootBone = octopus.transform;
            limbs.localBounds = new Bounds(new Vector3(0, -4, 0), new Vector3(60, 30, 40));
            limbs.updateWhenOffscreen = false;
            renderers.Add(limbs);
            octopus.Renderers = renderers.ToArray();
            // Besides the head position, Configure receives a point 18 beyond the wall line to the
            // side and 16 below the track.
            octopus.Configure(head, p + binormal * (attach + 18f) - up * 16f);

            // The octopus and the reach of its arms keep other decor away.
            var reach = attach + 10f;
            // The blocker is a circle on the ground plane around the track point, with radius
            // attach + 10, so the arms' spread is kept clear too.
            _blockers.Add((p.xz, reach));
        }

        /// <summary>Position a 0-1 fraction along a piecewise-linear path, by arc length.</summary>
        static float3 Along(List<float3> path, float t)
        {
            // The path needs at least one point; a single point is always returned as is. The
            // total arc length is computed on every call, so each sample costs two passes over the
            // path.
            float total = 0;
            for (var k = 1; k < path.Count; k++) total += distance(path[k - 1], path[k]);
            var target = saturate(t) * total;
            for (var k = 1; k < path.Count; k++)
            {
                var d = distance(path[k - 1], path[k]);
                // target holds the distance still to cover. The last segment takes any remainder,
                // so t = 1 lands exactly on the end. For segments 3 and 1 long with t = 0.5,
                // target is 2, which gives 2/3 of the way along the first segment. max(d, 1e-4)
                // avoids dividing by a zero-length segment.
                if (target <= d || k == path.Count - 1)
                    return lerp(path[k - 1], path[k], saturate(target / max(d, 1e-4f)));
                target -= d;
            }
            return path[path.Count - 1];
        }

        /// <summary>
        /// Fills the volcano theme with ringing mountains, a caldera, ash and steam, lava fields,
        /// basalt, obsidian, boulders, arches over the road and glowing verge vents. Each feature
        /// loop scatters its shapes into one of nine MeshBuilders, and all nine are emitted with
        /// their materials at the end.
        /// </summary>
        static void Volcano(TrackLayout layout, TrackTheme theme, Rng rng, Transform root,
            float clearance, float wallOffset)
        {
            // A spot is free when its footprint clears the road by the clearance and no registered
            // blocker overlaps it.
            bool Free(float3 spot, float radius) =>
                layout.DistanceToCenterline(spot) > clearance + radius && !Blocked(spot, radius);

            var up = new float3(0, 1, 0);
            layout.Bounds(out var boundsMin, out var boundsMax);
            // The bounds come back as 2D points, so their y is used as world z. size is half the
            // larger extent.
            var centre = new float3((boundsMin.x + boundsMax.x) * 0.5f, 0, (boundsMin.y + boundsMax.y) * 0.5f);
            var size = cmax(boundsMax - boundsMin) * 0.5f;
            var metal = Slot(theme.DecorSecondary, 0);
            var lava = Slot(theme.DecorAccents, 0);
            var rock = theme.DecorPrimary;
            var sulfur = Slot(theme.DecorAccents, 3);
            var halfTrack = layout.Width * 0.5f + wallOffset;

            var rocks = new MeshBuilder();
            var arches = new MeshBuilder();
            var pool = new MeshBuilder();
            var needles = new MeshBuilder();
            var steam = new MeshBuilder();
            var ash = new MeshBuilder();
            var burnt = new MeshBuilder();
            var basalt = new MeshBuilder();
            var magma = new MeshBuilder();

            // Mountains ringing the track, kept back from the road.
            var ringR = size + 127.5f;
            for (var i = 0; i < 40; i++)
            {
                var angle = TAU * i / 40f + rng.Range(-0.05f, 0.05f);
                var radius = rng.Range(55f, 85f);
                var at = centre + new float3(cos(angle), 0, sin(angle)) *
                    (ringR + rng.Range(0f, 40f) + radius * 0.6f);
                var overlap = layout.DistanceToCenterline(at) - clearance;
                // A mountain whose base would come within 30 of the clearance line is dropped.
                // Otherwise its radius is cut down to the gap, so for an overlap of 40, a radius
                // of 70 becomes 40.
                if (overlap < 30f) continue;
                radius = min(radius, overlap);
                // The cone is sunk 5 below the ground and is 1.6 to 2.6 times as tall as it is
                // wide.
                rocks.AddCone(at - up * 5f, radius, radius * rng.Range(1.6f, 2.6f), 12);
            }

            // The caldera: on the inner lake when it is large enough, else on the nearest free spot.
            float3? lakeCenter = null;
            var lakeRx = 30f;
            // An inner lake is only used when its radius is above 30. lakeRx is 45% of that
            // radius, capped at 40: a radius of 60 gives 27, and 100 gives 40. Otherwise the
            // crater takes a free spot of radius 34, registers it as a blocker, and keeps lakeRx
            // at 30.
            var lake = _lake.HasValue && _lake.Value.Item2 > 30f;
            if (lake)
            {
                var v = _lake.Value;
                lakeCenter = new float3(v.Item1.x, 0, v.Item1.y);
                lakeRx = min(v.Item2 * 0.45f, 40f);
            }
            else if (NearestFreeSpot(layout, rng, clearance, 34f) is { } claimed)
            {
                lakeCenter = claimed;
                _blockers.Add((claimed.xz, 34f));
            }
            if (lakeCenter.HasValue)
            {
                var crater = lakeCenter.Value;
                // The crater cone is 1.5 × lakeRx tall, plus 2. The lava surface is a flattened
                // sphere at 88% of that height. A second 5-sided cone, slightly wider, lines the
                // slope with lava.
                var bank = lakeRx * 1.5f;
                rocks.AddCone(crater - up * 2f, lakeRx, bank + 2f, 16);
                pool.AddSphere(crater + up * (bank * 0.88f),
                    new float3(lakeRx * 0.17f, lakeRx * 0.09f, lakeRx * 0.17f), 12, 6);
                pool.AddCone(crater - up * 2f, lakeRx * 1.04f, bank + 2f, 5);
                // Four lava blobs are stacked above the rim, 6 apart, each 15% smaller than the
                // one before.
                for (var k = 0; k < 4; k++)
                    pool.AddSphere(crater + up * (bank + 3f + k * 6f),
                        new float3(3.5f, 3.5f, 3.5f) * (1f - k * 0.15f), 10, 7);
                var gust = new float3(rng.Range(-1f, 1f), 0, rng.Range(-1f, 1f));
                // The ash plume rises in 8 steps of 16, widening by 4 per step. A single random
                // gust leans the whole column, pushing step k sideways by 6·k.
                for (var k = 0; k < 8; k++)
                    Puffs(ash, rng, crater + up * (bank + 30f + k * 16f) + gust * k * 6f,
                        10f + k * 4f, 3, 0.5f);
                LavaFountain(root, theme, crater + up * bank, lakeRx);
            }

            // Ash rises as puffs built from a handful of overlapping spheres.
            for (var i = 0; i < 16; i++)
            {
                var angle = rng.Range(0f, TAU);
                var radius = rng.Range(40f, ringR);
                Puffs(ash, rng, centre + new float3(cos(angle) * radius,
                    rng.Range(95f, 150f), sin(angle) * radius), rng.Range(10f, 18f),
                    rng.NextInt(3, 6), 0f);
            }

            // Lava fields: molten pools ringed with burnt rock.
            for (var i = 0; i < 14f * theme.DecorDensity; i++)
            {
                var at = Anywhere(layout, rng, 85f);
                var radius = rng.Range(4f, 11f);
                if (!Free(at, radius + 2.5f)) continue;
                var centre_ = at;
                var count = 20;
                var edge = new float3[count];
                var flow = new float3[count];
                var halo = new float3[count];
                var bulge = rng.Range(0f, 6.3f);
                for (var k = 0; k < count; k++)
                {
                    var angle = TAU * k / count;
                    var across = new float3(cos(angle), 0, sin(angle));
                    // The rim wobbles by ±15% in three lobes, with a random phase. The molten
                    // edge, the inner edge of the burnt ring and its outer halo 2.5 further out
                    // are layered at heights 0.06, 0.045 and 0.03.
                    var local = radius * (0.85f + 0.15f * sin(3f * angle + bulge));
                    edge[k] = centre_ + across * local + up * 0.06f;
                    flow[k] = centre_ + across * local + up * 0.045f;
                    halo[k] = centre_ + across * (local + 2.5f) + up * 0.03f;
                }
                pool.AddFlat(centre_ + up * 0.06f, edge, 6f);
                burnt.AddRingStrip(flow, halo, 4f);
            }

            // Basalt columns: hexagonal pillars packed in a honeycomb, tallest at the centre.
            for (var i = 0; i < 22f * theme.DecorDensity; i++)
            {
                var at = Anywhere(layout, rng, Margin * 0.6f);
                var radius = rng.Range(5f, 10f);
                if (!Free(at, radius + 2f)) continue;
                var spread = rng.Range(4f, 16f);
                for (var u = -5; u <= 5; u++)
                    for (var v = -6; v <= 6; v++)
                    {
                        // Odd rows shift half a cell. A row step of 1.82 is about 2.1·√3/2, which
                        // packs the 2.1-wide cells as a honeycomb. Only cells within the chosen
                        // radius are kept.
                        var place = new float3((u + v * 0.5f) * 2.1f, 0, v * 1.82f);
                        var distance = length(place.xz);
                        if (distance > radius) continue;
                        // Column height falls from the full random spread at the centre to 30% of
                        // it at the edge, never below 0.6.
                        basalt.AddCylinder(at + place, 1.2f,
                            max(0.6f, spread * (1f - distance / radius * 0.7f) * rng.Range(0.7f, 1.1f)), 6);
                    }
            }

            // Obsidian: clusters of needles.
            for (var i = 0; i < 26f * theme.DecorDensity; i++)
            {
                var at = Anywhere(layout, rng, Margin * 0.6f);
                if (!Free(at, 6f)) continue;
                var count = rng.NextInt(2, 6);
                // Needle cones have a base radius of 0.8–2.2 and a height 3–5 times that. They sit
                // 0.3 below ground, scattered within 3.5 of the spot.
                for (var k = count; k > 0; k--)
                {
                    var height = rng.Range(0.8f, 2.2f);
                    needles.AddCone(at + new float3(rng.Range(-3.5f, 3.5f),
                        -0.3f, rng.Range(-3.5f, 3.5f)), height, height * rng.Range(3f, 5f), 7);
                }
            }

            // Scattered boulders of lava rock.
            for (var i = 0; i < 90f * theme.DecorDensity; i++)
            {
                var at = Anywhere(layout, rng, 119f);
                var radius = rng.Range(1.5f, 5f);
                if (!Free(at, radius)) continue;
                // Boulders are flattened ellipsoids lifted by a fifth of their radius so they rest
                // on the ground.
                rocks.AddSphere(at + up * (radius * 0.2f),
                    new float3(radius, radius * 0.6f, radius * 0.9f), 9, 6, rng.Range(0f, 180f));
            }

            // Steaming vents: low stumps of burnt rock under a column of steam.
            for (var i = 0; i < 12f * theme.DecorDensity; i++)
            {
                var at = Anywhere(layout, rng, 85f);
                if (!Free(at, 8f)) continue;
                burnt.AddCylinder(at, 2.2f, 0.5f, 10);
                // Five steam puffs climb 5 apart above each stump, growing by 1.2 in radius per
                // step.
                for (var k = 0; k < 5; k++)
                    Puffs(steam, rng, at + up * (1f + k * 5f), 2.2f + k * 1.2f, 2, 0f);
            }

            // Rock arches over the road, only off structures and where the ground under
            // the span stays clear of the road.
            for (var along = rng.Range(110f, 180f);
                along < layout.Length - 60f; along += rng.Range(240f, 360f))
            {
                // The road must be off any structure at the arch and 10 either side, so both feet
                // stand on open ground.
                if (OnStructure(layout, along) || OnStructure(layout, along - 10f) || OnStructure(layout, along + 10f)) continue;
                var centre_ = layout.PositionAt(along);
                var bank = normalize(cross(up, layout.TangentAt(along)));
                var span = halfTrack + 0.6f + 4.5f;
                var fits = true;
                // Samples the ground line across the road from -1.2 to 1.2 span in 0.2 steps. Each
                // sample must lie no closer to the road than its own offset from this centre, less
                // 1.5. A nearby stretch of road, such as the other leg of a hairpin, fails the
                // test and the arch is skipped.
                for (var across = -1.2f; across <= 1.2f && fits; across += 0.2f)
                    fits = layout.DistanceToCenterline(centre_ + bank * across * span)
                        > abs(across) * span - 1.2f - 0.3f;
                if (!fits) continue;
                arches.AddArch(centre_, bank, span, 17f,
                    4.5f, 7f, 20);
                for (var side = -1; side <= 1; side += 2)
                    rocks.AddSphere(centre_ + bank * side * (span + 1f) + up, new float3(4f, 3f, 5f), 9, 6);
            }

            // Glowing vents along the verge, alternating sides.
            for (var along = 18f; along < layout.Length; along += 36f)
            {
                if (OnStructure(layout, along)) continue;
                var bank = normalize(cross(up, layout.TangentAt(along)));
                // Vents alternate sides every 36: 18 goes on +bank (18/36 truncates to 0), and 54
                // goes on -bank.
                var side = (int)(along / 36f) % 2 == 0 ? 1f : -1f;
                var at = layout.PositionAt(along) + bank * side * (halfTrack + 2.4f);
                rocks.AddCylinder(at, 1.1f, 0.5f, 8);
                magma.AddSphere(at + up * 0.5f, new float3(0.75f, 0.45f, 0.75f), 10, 6);
            }

            // Solid rock, arches, obsidian and basalt cast shadows. Lava, ash, burnt rock, steam
            // and magma do not.
            Emit(root, "Roche", rocks, rock, ShadowCastingMode.On);
            Emit(root, "Arches de roche", arches, rock, ShadowCastingMode.On);
            Emit(root, "Lave", pool, lava, ShadowCastingMode.Off);
            Emit(root, "Obsidienne", needles, Slot(theme.DecorAccents, 1), ShadowCastingMode.On);
            Emit(root, "Orgues basaltiques", basalt, Slot(theme.DecorAccents, 2), ShadowCastingMode.On);
            Emit(root, "Nuages de cendre", ash, sulfur, ShadowCastingMode.Off);
            Emit(root, "Roche brûlée", burnt, metal, ShadowCastingMode.Off);
            Emit(root, "Vapeur", steam, Slot(theme.DecorSecondary, 1), ShadowCastingMode.Off);
            Emit(root, "Magma", magma, theme.DecorLight, ShadowCastingMode.Off);
        }

        /// <summary>A particle system spraying lava from the top of the crater.</summary>
        static void LavaFountain(Transform root, TrackTheme theme, float3 top, float scale)
        {
            // Without the weather material there is no fountain at all.
            if (theme.WeatherMaterial == null) return;
            var gameObject = new GameObject("Fontaine de lave");
            gameObject.transform.SetParent(root, false);
            gameObject.transform.position = top;
            // Pitched -90° about X so the cone's emission axis, local +Z, points straight up.
            gameObject.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            var system = gameObject.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared so it only runs once every module below is
            // set. Play at the end restarts it.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var phone = Application.isMobilePlatform;

            var main = system.main;
            main.loop = true;
            // World simulation space leaves emitted particles in place if the transform moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            // Launch speed scales with the crater radius: lakeRx 30 gives 21 to 36.
            main.startSpeed = new ParticleSystem.MinMaxCurve(scale * 0.7f, scale * 1.2f);
            main.gravityModifier = 1f;
            main.startSize = new ParticleSystem.MinMaxCurve(2f, 5f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.55f, 0.1f) * 2.5f, new Color(1f, 0.85f, 0.35f) * 2.5f);
            // The caps bound what the rate could fill. At 60 per second with lives up to 4
            // seconds, up to 240 particles could be alive against a cap of 220. On mobile, 25 × 4
            // = 100 against 80.
            main.maxParticles = phone ? 80 : 220;

            var emission = system.emission;
            emission.rateOverTime = phone ? 25f : 60f;

            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 18f;
            shape.radius = scale * 0.1f;

            // Start colours sit above 1 so the fountain blooms; over its life each particle
            // cools from white to orange and fades out.
            var color = system.colorOverLifetime;
            color.enabled = true;
            var fade = new Gradient();
            fade.colorKeys = new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(new Color(1f, 0.35f, 0.1f), 1f),
            };
            fade.alphaKeys = new[]
            {
                new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f),
            };
            color.color = fade;

            var renderer = gameObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = theme.WeatherMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            system.Play();
        }

        /// <summary>
        /// Builds the decor of the theme's style under a new root beneath the given parent.
        /// </summary>
        public static void Build(TrackLayout layout, TrackTheme theme, Rng rng,
            Transform parent, float wallOffset)
        {
            // Every call creates a fresh root under the parent, so repeated builds add another
            // root alongside the existing ones.
            var root = new GameObject("Décor").transform;
            root.SetParent(parent, false);
            var halfTrack = layout.Width * 0.5f + wallOffset;
            var clearance = halfTrack + 6f;
            // The static blocker list is replaced here. Courtyard and castle-plan blockers are
            // added before any decor is placed.
            _blockers = Blockers(layout, layout.Width * 0.5f + wallOffset);
            CourtyardBlockers(layout);
            CastlePlanBlockers(layout);
            // Cleared so a lake from an earlier build does not carry over. Volcano reads this
            // value to decide where the caldera goes.
            _lake = null;
            // An inner lake is only considered when the layout has no castle plan.
            if (theme.InnerLake && !layout.CastlePlan.HasValue)
                InnerLake(layout, theme, root, layout.Width * 0.5f + wallOffset);
            if (theme.Meadows)
                Meadows(layout, theme, Rng.For(layout.Hash, "pres"), root, clearance);
            // Exactly one style builder runs after the shared setup. A style not listed here adds
            // nothing beyond the lake and meadows.
            switch (theme.Decor)
            {
                case DecorStyle.NeonCity: City(layout, theme, rng, root, clearance, wallOffset); break;
                case DecorStyle.Countryside: Countryside(layout, theme, rng, root, clearance); break;
                case DecorStyle.Desert: Desert(layout, theme, rng, root, clearance, wallOffset); break;
                case DecorStyle.Snow: Snow(layout, theme, rng, root, clearance, wallOffset); break;
                case DecorStyle.Docks: Docks(layout, theme, rng, root, clearance, wallOffset); break;
                case DecorStyle.Beach: Beach(layout, theme, rng, root, clearance); break;
                case DecorStyle.Toyroom: Toyroom(layout, theme, rng, root, clearance); break;
                case DecorStyle.Japan: Japan(layout, theme, rng, root, clearance, wallOffset); break;
                case DecorStyle.Highway: Highway(layout, theme, rng, root, clearance, wallOffset); break;
                case DecorStyle.Clouds: Clouds(layout, theme, rng, root, clearance, wallOffset); break;
                case DecorStyle.Castle: Castle(layout, theme, rng, root, clearance, wallOffset); break;
                case DecorStyle.Computer: Computer(layout, theme, rng, root, clearance, wallOffset); break;
                case DecorStyle.Volcano: Volcano(layout, theme, rng, root, clearance, wallOffset); break;
                case DecorStyle.Pinball: Pinball(layout, theme, rng, root, clearance, wallOffset); break;
                case DecorStyle.Underwater: Underwater(layout, theme, rng, root, clearance, wallOffset); break;
                case DecorStyle.Savanna: Savanna(layout, theme, rng, root, clearance); break;
                case DecorStyle.Icefield: Icefield(layout, theme, rng, root, clearance); break;
                case DecorStyle.SciFi: SciFi(layout, theme, rng, root, clearance); break;
                case DecorStyle.Space: Space(layout, theme, rng, root, clearance); break;
                case DecorStyle.Moon: Moon(layout, theme, rng, root, clearance); break;
                case DecorStyle.Forest: Forest(layout, theme, rng, root, clearance); break;
            }
        }
    }
}
