/*
 * Builds the meshes, colliders and props for a track's road objects and groups them all under one
 * new root. Build sorts each object by kind. Flat kinds add geometry to shared MeshBuilders, which
 * Emit turns into one renderer each at the end. Obstacles spawn separate physical props at once.
 * Creatures and unhandled kinds are collected and passed on to Herd and RoadSpecials. Positions
 * come from At, which offsets a point on the layout sideways along Right and upward along Up. One
 * Rng seeded from the layout is shared by the obstacles and then the specials, so the order of
 * those calls decides which draws each one gets.
 */
using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Turns the track's road objects into geometry: boost pads and puddles are flat panels, ramps are
    /// stepped wedges with a collider, islands are raised strips with box colliders and end posts, obstacles
    /// are clusters of loose physical props, creatures are handed to a herd, and anything else goes to the
    /// specials. Everything is placed from the track layout under one root below the given parent.
    /// </summary>
    public static class RoadObjectBuilder
    {
        public static Transform Build(TrackLayout layout, IReadOnlyList<RoadObject> objects, TrackTheme theme, Transform parent, int trackLayer, int wallLayer)
        {
            var root = new GameObject("Aménagements").transform;
            root.SetParent(parent, false);
            // The root is created even when nothing gets built, so callers always receive a
            // transform to parent or destroy.
            if (theme == null || objects.Count == 0)
            {
                return root;
            }

            var boosts = new MeshBuilder();
            var puddles = new MeshBuilder();
            var ramps = new MeshBuilder();
            var islandSides = new MeshBuilder();
            var islandTops = new MeshBuilder();
            var dressings = new MeshBuilder();

            var wanderers = new List<(RoadObject obj, int index)>();
            var specials = new List<RoadObject>();
            // Seeded from the layout's hash xored with a fixed constant. Obstacles draw from it as
            // the loop reaches them, and the specials draw after the loop, from the same sequence.
            var rng = new Rng(layout.Hash ^ 0x0B_57_AC_1Eu);
            for (int i = 0; i < objects.Count; i++)
            {
                var o = objects[i];
                switch (o.Kind)
                {
                    case RoadObjectKind.SpeedPad:
                        Flat(layout, boosts, o, 0.05f, 3f);
                        break;
                    case RoadObjectKind.Ramp:
                        Ramp(layout, ramps, o);
                        break;
                    case RoadObjectKind.Puddle:
                        Puddle(layout, puddles, o);
                        break;
                    case RoadObjectKind.Island:
                        Island(layout, islandSides, islandTops, o, root, wallLayer);
                        // Two posts sit on the centre line, 2 m inside each end, where Island
                        // narrows its taper. They gather in one builder for the whole track.
                        foreach (float end in new[] { o.Start + 2f, o.End - 2f })
                        {
                            dressings.AddCylinder(At(layout, end, 0f, 0.3f), 0.22f, 1.1f, 10);
                        }

                        break;
                    case RoadObjectKind.Obstacles:
                        Obstacles(layout, o, theme, root, rng);
                        break;
                    case RoadObjectKind.Creature:
                        // The index keeps each creature's position in the original list for the
                        // herd.
                        wanderers.Add((o, i));
                        break;
                    default:
                        specials.Add(o);
                        break;
                }
            }

            if (specials.Count > 0)
            {
                // Built before the Emit calls below, so any children that RoadSpecials creates
                // come before the batched meshes under the root.
                RoadSpecials.Build(layout, specials, theme, root, trackLayer, wallLayer, rng);
            }

            // Each Emit silently skips a builder left empty, so kinds absent from the track leave
            // no empty GameObjects. Only the ramps get a MeshCollider; islands get their collision
            // from the boxes Island creates.
            Emit(root, "Plaques d'accélération", boosts, theme.BoostPadMaterial, false, trackLayer, ShadowCastingMode.Off);
            Emit(root, "Flaques", puddles, theme.PuddleMaterial, false, trackLayer, ShadowCastingMode.Off);
            Emit(root, "Tremplins", ramps, theme.RampMaterial, true, trackLayer, ShadowCastingMode.On);
            Emit(root, "Îlots : bordures", islandSides, theme.Wall, false, wallLayer, ShadowCastingMode.On);
            // Posts use the decor light material, else the first obstacle material when the array
            // has one, else the wall material.
            var postPaint = theme.DecorLight != null ? theme.DecorLight : (theme.ObstacleMaterials is { Length: > 0 } m ? m[0] : theme.Wall);
            Emit(root, "Îlots : bornes", dressings, postPaint, false, wallLayer, ShadowCastingMode.Off);
            Emit(root, "Îlots : dessus", islandTops, theme.Shoulder != null ? theme.Shoulder : theme.Ground, false, wallLayer, ShadowCastingMode.Off);
            if (wanderers.Count > 0 && theme.Cows)
            {
                // Creatures are dropped without geometry when the theme has Cows turned off.
                Herd.Create(root, layout, wanderers, theme.CowMaterials, wallLayer, theme.CowStyle);
            }

            return root;
        }

        internal static readonly float3 Up = new float3(0f, 1f, 0f);

        /// <summary>
        /// With the tangent along +Z, cross((0,1,0), (0,0,1)) = (1,0,0), so a positive lateral
        /// offset goes to the right of travel. normalizesafe returns zero for a vertical or zero
        /// tangent instead of NaN.
        /// </summary>
        internal static float3 Right(TrackLayout layout, float d)
        {
            return math.normalizesafe(math.cross(Up, layout.TangentAt(d)));
        }

        internal static float3 At(TrackLayout layout, float d, float lateral, float lift)
        {
            // Point d metres along the layout, moved lateral metres along Right and lift metres
            // straight up in world Y, not along the road's own normal.
            return layout.PositionAt(d) + Right(layout, d) * lateral + Up * lift;
        }

        // Panels follow the track, chopped into 1 m chunks; V runs with the travel.
        internal static void Flat(TrackLayout layout, MeshBuilder builder, RoadObject o, float lift, float vLength)
        {
            // The loop stops 0.01 m short of End so no sliver chunk is made, and the last chunk is
            // clamped to End. For Start 10 and End 12.5 the chunks are 10–11, 11–12 and 12–12.5.
            // Dividing distance by vLength makes the texture repeat every vLength metres: a speed
            // pad with vLength 3 has its first chunk at v 0 to 0.333.
            for (float d = o.Start; d < o.End - 0.01f; d += 1f)
            {
                float next = math.min(d + 1f, o.End);
                float v = (d - o.Start) / vLength;
                float vNext = (next - o.Start) / vLength;
                builder.AddPanel(
                    At(layout, d, o.From, lift), At(layout, d, o.To, lift), At(layout, next, o.To, lift), At(layout, next, o.From, lift),
                    Up, new float2(0f, v), new float2(1f, v), new float2(1f, vNext), new float2(0f, vNext));
            }
        }

        private static void Puddle(TrackLayout layout, MeshBuilder builder, RoadObject o)
        {
            const int segments = 18;
            var rim = new float3[segments];
            float halfRun = (o.End - o.Start) * 0.5f;
            float halfSpan = (o.To - o.From) * 0.5f;
            for (int s = 0; s < segments; s++)
            {
                // The rim is an ellipse in track space: halfRun along travel and halfSpan across
                // it, around o.Middle and o.Center.
                float a = 2f * math.PI * s / segments;
                // Three lobes scale the radius between 0.76 and 1.0. Adding o.Start to the phase
                // gives puddles at different distances different outlines.
                float wobble = 0.88f + 0.12f * math.sin(3f * a + o.Start);
                rim[s] = At(layout, o.Middle + math.cos(a) * halfRun * wobble, o.Center + math.sin(a) * halfSpan * wobble, 0.045f);
            }

            builder.AddFlat(At(layout, o.Middle, o.Center, 0.045f), rim, 3f);
        }

        // A wedge rising to 0.9 m over its first 7 m in six steps, then a flat crest to the end,
        // closed by side walls and a back face.
        private static void Ramp(TrackLayout layout, MeshBuilder builder, RoadObject o)
        {
            const int scoops = 6;
            const float V = 0.9f;
            for (int i = 0; i < scoops; i++)
            {
                // Each step spans 7/6 ≈ 1.17 m and climbs 0.15 m. For example, step 2 runs from
                // Start + 2.33 at 0.3 m to Start + 3.5 at 0.45 m.
                float a = o.Start + 7f * i / scoops;
                float b = o.Start + 7f * (i + 1) / scoops;
                float va = V * i / scoops;
                float vb = V * (i + 1) / scoops;
                builder.AddPanel(
                    At(layout, a, o.From, va), At(layout, a, o.To, va), At(layout, b, o.To, vb), At(layout, b, o.From, vb),
                    Up, new float2(1.5f, 1f));
                for (int side = 0; side < 2; side++)
                {
                    float lateral = side == 0 ? o.From : o.To;
                    // The wall at o.From faces left (−Right) and the wall at o.To faces right,
                    // each running from the road up to the slope's edge.
                    float3 normal = Right(layout, a) * (side == 0 ? -1f : 1f);
                    builder.AddPanel(
                        At(layout, a, lateral, 0f), At(layout, b, lateral, 0f), At(layout, b, lateral, vb), At(layout, a, lateral, va),
                        normal, new float2(1f, 0.3f));
                }
            }

            float crestA = o.Start + 7f, crestB = o.End;
            builder.AddPanel(
                At(layout, crestA, o.From, V), At(layout, crestA, o.To, V), At(layout, crestB, o.To, V), At(layout, crestB, o.From, V),
                Up, new float2(1.5f, 0.3f));
            // The back face stands at End, from the road to 0.9 m, with its normal along the
            // forward tangent.
            builder.AddPanel(
                At(layout, crestB, o.From, 0f), At(layout, crestB, o.To, 0f), At(layout, crestB, o.To, V), At(layout, crestB, o.From, V),
                layout.TangentAt(crestB), new float2(1.5f, 0.3f));
            for (int side = 0; side < 2; side++)
            {
                float lateral = side == 0 ? o.From : o.To;
                float3 normal = Right(layout, crestA) * (side == 0 ? -1f : 1f);
                builder.AddPanel(
                    At(layout, crestA, lateral, 0f), At(layout, crestB, lateral, 0f), At(layout, crestB, lateral, V), At(layout, crestA, lateral, V),
                    normal, new float2(0.3f, 0.3f));
            }
        }

        // A raised island on the centre line that tapers in over its first and last 4 m; the collider is a
        // row of boxes along it.
        private static void Island(TrackLayout layout, MeshBuilder sides, MeshBuilder tops, RoadObject o, Transform root, int wallLayer)
        {
            const float half = 1.5f;
            // The half-width grows linearly from 0 at either end to the full 1.5 m once 4 m
            // inside; at Start + 1 it is 1.5 × 0.25 = 0.375 m.
            float Width(float r) =>
                half * math.saturate(math.min(r - o.Start, o.End - r) / 4f);
            for (float d = o.Start; d < o.End - 0.01f; d += 1f)
            {
                float next = math.min(d + 1f, o.End);
                // The 0.05 m floor keeps the end quads from collapsing to zero width.
                float w = math.max(Width(d), 0.05f);
                float wNext = math.max(Width(next), 0.05f);
                tops.AddPanel(
                    At(layout, d, -w, 0.35f), At(layout, d, w, 0.35f), At(layout, next, wNext, 0.35f), At(layout, next, -wNext, 0.35f),
                    Up, new float2(1f, 1f));
                // side is −1 then +1, giving the left and right walls, 0.35 m tall, with normals
                // pointing outward.
                for (int side = -1; side <= 1; side += 2)
                {
                    sides.AddPanel(
                        At(layout, d, side * w, 0f), At(layout, next, side * wNext, 0f), At(layout, next, side * wNext, 0.35f), At(layout, d, side * w, 0.35f),
                        Right(layout, d) * side, new float2(1f, 1f));
                }
            }

            var holder = new GameObject("Îlot (collisions)") { layer = wallLayer };
            holder.transform.SetParent(root, false);
            // Boxes cover Start + 1 to End − 1 in 4 m runs. For an island from 0 to 10 the runs
            // are 1–5 and 5–9, both centred where the width is 1.125 m, so each box is 2.25 m
            // wide.
            for (float d = o.Start + 1f; d < o.End - 1f; d += 4f)
            {
                float next = math.min(d + 4f, o.End - 1f);
                float at = (d + next) * 0.5f;
                var block = new GameObject("Bloc") { layer = wallLayer };
                block.transform.SetParent(holder.transform, false);
                // Lifted 0.6 m with a height of 1.2 m, so each box spans the road surface up to
                // 1.2 m.
                block.transform.position = (Vector3)At(layout, at, 0f, 0.6f);
                block.transform.rotation = Quaternion.LookRotation(layout.TangentAt(at), Vector3.up);
                // Width has a floor of 0.3 m, so even the tapered ends are at least 0.6 m wide.
                // The extra 0.2 m of length makes neighbouring boxes overlap by 0.2 m.
                block.AddComponent<BoxCollider>().size = new Vector3(2f * math.max(Width(at), 0.3f), 1.2f, next - d + 0.2f);
            }
        }

        // Each obstacle object gets a cluster of loose physical props in the theme's style: two plus one per
        // three metres of length, scattered over its area at random headings, each with a box collider and a
        // Rigidbody.
        private static void Obstacles(TrackLayout layout, RoadObject o, TrackTheme theme, Transform root, Rng rng)
        {
            var style = theme.ObstacleStyle;
            var materials = theme.ObstacleMaterials;
            // Expects ObstacleMaterials to hold at least one entry; a missing or null second entry
            // falls back to the body material.
            var body = materials[0];
            var detail = materials.Length > 1 && materials[1] != null ? materials[1] : body;
            // Called for each obstacle object, so every cluster builds its own pair of meshes,
            // shared by all of its props.
            var (bodyMesh, detailMesh, bounds, mass) = PropMeshes(style);
            // A 10 m obstacle gets 2 + floor(10 / 3) = 5 props.
            int count = 2 + (int)((o.End - o.Start) / 3f);
            for (int i = 0; i < count; i++)
            {
                float d = rng.Range(o.Start, o.End);
                // The range is inset by half the prop's collider width so that, at the drawn
                // heading, the prop's centre stays that far inside From..To.
                float lateral = rng.Range(o.From + bounds.x * 0.5f, o.To - bounds.x * 0.5f);
                var prop = new GameObject("Obstacle");
                prop.transform.SetParent(root, false);
                // Lift the pivot a hair above the road: sitting exactly on the static collider's plane reads to PhysX as overlap.
                prop.transform.position = (Vector3)At(layout, d, lateral, 0.02f);
                prop.transform.rotation = Quaternion.Euler(0f, rng.Range(0f, 360f), 0f);
                Part(prop.transform, "Corps", bodyMesh, body);
                if (detailMesh != null)
                {
                    Part(prop.transform, "Détail", detailMesh, detail);
                }

                var box = prop.AddComponent<BoxCollider>();
                box.size = bounds;
                // The prop's pivot is at its base, so the box is raised by half its height to sit
                // on the road.
                box.center = new Vector3(0f, bounds.y * 0.5f, 0f);
                var rigidbody = prop.AddComponent<Rigidbody>();
                rigidbody.mass = mass;
                rigidbody.linearDamping = 0.3f;
                rigidbody.angularDamping = 0.5f;
                rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                prop.AddComponent<PropHome>();
            }
        }

        // One shadow-casting renderer child of a prop.
        internal static void Part(Transform parent, string name, Mesh mesh, Material material)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            // sharedMesh makes every prop in a cluster reference the same mesh.
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.On;
        }

        // Compound props: a body mesh, a detail mesh or null when the style has none, the collider size and the mass.
        private static (Mesh body, Mesh detail, Vector3 bounds, float mass) PropMeshes(ObstacleStyle style)
        {
            var body = new MeshBuilder();
            var detail = new MeshBuilder();
            Vector3 bounds;
            float mass;
            var unit = new float2(1f, 1f);
            switch (style)
            {
                case ObstacleStyle.Cones:
                    body.AddBox(float3.zero, new float3(0.7f, 0.06f, 0.7f), 0f, unit, float2.zero);
                    body.AddCone(new float3(0f, 0.06f, 0f), 0.33f, 0.9f, 12);
                    detail.AddCylinder(new float3(0f, 0.38f, 0f), 0.215f, 0.14f, 12);
                    bounds = new Vector3(0.7f, 0.95f, 0.7f);
                    mass = 6f;
                    break;
                case ObstacleStyle.HayBales:
                    body.AddCylinder(float3.zero, 0.8f, 1.1f, 14);
                    detail.AddCylinder(new float3(0f, 0.28f, 0f), 0.82f, 0.08f, 14);
                    detail.AddCylinder(new float3(0f, 0.78f, 0f), 0.82f, 0.08f, 14);
                    bounds = new Vector3(1.6f, 1.1f, 1.6f);
                    mass = 60f;
                    break;
                case ObstacleStyle.Barrels:
                    body.AddCylinder(float3.zero, 0.45f, 1f, 14);
                    detail.AddCylinder(new float3(0f, 0.14f, 0f), 0.47f, 0.07f, 14);
                    detail.AddCylinder(new float3(0f, 0.8f, 0f), 0.47f, 0.07f, 14);
                    detail.AddCylinder(new float3(0f, 1f, 0f), 0.42f, 0.03f, 14);
                    bounds = new Vector3(0.9f, 1f, 0.9f);
                    mass = 40f;
                    break;
                case ObstacleStyle.Crates:
                    body.AddBox(float3.zero, new float3(1f, 1f, 1f), 0f, unit, float2.zero);
                    detail.AddBox(new float3(0f, 0.05f, 0f), new float3(1.04f, 0.12f, 1.04f), 0f, unit, float2.zero);
                    detail.AddBox(new float3(0f, 0.83f, 0f), new float3(1.04f, 0.12f, 1.04f), 0f, unit, float2.zero);
                    bounds = new Vector3(1f, 1f, 1f);
                    mass = 35f;
                    break;
                case ObstacleStyle.Snowmen:
                    body.AddSphere(new float3(0f, 0.45f, 0f), new float3(0.5f, 0.45f, 0.5f), 12, 8);
                    body.AddSphere(new float3(0f, 1.15f, 0f), new float3(0.38f, 0.36f, 0.38f), 12, 8);
                    body.AddSphere(new float3(0f, 1.66f, 0f), new float3(0.27f, 0.27f, 0.27f), 12, 8);
                    detail.AddSphere(new float3(0f, 1.66f, 0.27f), new float3(0.06f, 0.06f, 0.16f), 8, 5);
                    bounds = new Vector3(1f, 1.9f, 1f);
                    mass = 30f;
                    break;
                case ObstacleStyle.ToyBlocks:
                    body.AddBox(float3.zero, new float3(1.2f, 0.8f, 1.2f), 0f, unit, float2.zero);
                    for (int x = -1; x <= 1; x += 2)
                    {
                        for (int z = -1; z <= 1; z += 2)
                        {
                            detail.AddCylinder(new float3(x * 0.3f, 0.8f, z * 0.3f), 0.17f, 0.15f, 10);
                        }
                    }

                    bounds = new Vector3(1.2f, 0.95f, 1.2f);
                    mass = 20f;
                    break;
                // The only style that adds no detail, so it returns a null detail mesh and its
                // props get a single Corps part.
                case ObstacleStyle.CloudPuffs:
                    body.AddSphere(new float3(0f, 0.5f, 0f), new float3(0.7f, 0.5f, 0.6f), 10, 7);
                    body.AddSphere(new float3(0.5f, 0.4f, 0f), new float3(0.45f, 0.4f, 0.45f), 10, 7);
                    body.AddSphere(new float3(-0.5f, 0.4f, 0.1f), new float3(0.45f, 0.38f, 0.42f), 10, 7);
                    bounds = new Vector3(1.8f, 1f, 1.2f);
                    mass = 8f;
                    break;
                case ObstacleStyle.Chips:
                    body.AddBox(new float3(0f, 0.1f, 0f), new float3(1.4f, 0.4f, 1f), 0f, unit, float2.zero);
                    for (int z = -1; z <= 1; z += 2)
                    {
                        // The 0.56 limit absorbs float drift from repeatedly adding 0.22, so each
                        // row gets six ribs, from −0.55 to 0.55, and there are 12 in all.
                        for (float x = -0.55f; x <= 0.56f; x += 0.22f)
                        {
                            detail.AddBox(new float3(x, 0f, z * 0.55f), new float3(0.08f, 0.25f, 0.12f), 0f, unit, float2.zero);
                        }
                    }

                    bounds = new Vector3(1.4f, 0.5f, 1.2f);
                    mass = 25f;
                    break;
                case ObstacleStyle.LavaRocks:
                    body.AddSphere(new float3(0f, 0.45f, 0f), new float3(0.8f, 0.55f, 0.7f), 10, 7);
                    detail.AddSphere(new float3(0.25f, 0.55f, 0.2f), new float3(0.35f, 0.4f, 0.35f), 8, 5);
                    bounds = new Vector3(1.5f, 1f, 1.3f);
                    mass = 80f;
                    break;
                case ObstacleStyle.Posts:
                    body.AddCylinder(float3.zero, 0.22f, 1.3f, 10);
                    body.AddSphere(new float3(0f, 1.3f, 0f), new float3(0.3f, 0.2f, 0.3f), 10, 6);
                    detail.AddCylinder(new float3(0f, 0.45f, 0f), 0.55f, 0.4f, 14);
                    bounds = new Vector3(1.1f, 1.4f, 1.1f);
                    mass = 12f;
                    break;
                // Any style without its own case gets this small three-part prop.
                default:
                    body.AddCylinder(new float3(0f, 0.15f, 0f), 0.35f, 0.6f, 12);
                    detail.AddCylinder(float3.zero, 0.25f, 0.15f, 10);
                    detail.AddCylinder(new float3(0f, 0.75f, 0f), 0.3f, 0.08f, 10);
                    bounds = new Vector3(0.7f, 0.85f, 0.7f);
                    mass = 5f;
                    break;
            }

            return (body.ToMesh($"Obstacle {style}"), detail.IsEmpty ? null : detail.ToMesh($"Obstacle {style} (détail)"), bounds, mass);
        }

        internal static void Emit(Transform root, string name, MeshBuilder builder, Material material, bool collider, int layer, ShadowCastingMode shadows)
        {
            // A null material drops that whole group, with no renderer and no collider.
            if (builder.IsEmpty || material == null)
            {
                return;
            }

            var host = new GameObject(name) { layer = layer };
            host.transform.SetParent(root, false);
            var mesh = builder.ToMesh(name);
            host.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = host.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = shadows;
            if (collider)
            {
                // The collider reuses the render mesh, so ramp collision matches its visible steps
                // exactly.
                host.AddComponent<MeshCollider>().sharedMesh = mesh;
            }
        }
    }
}
