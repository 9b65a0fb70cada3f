/*
 * Turns the planner's themed RoadObjects into scene objects under root. Build returns at once when
 * the theme has no special materials. Otherwise it sorts objects by kind. Data lanes and marbles
 * are gathered into shared mesh builders, and falling balls and steel balls are collected into
 * lists. Dominoes, bumpers and flippers are built straight away as their own GameObjects, each
 * only if enough materials exist. After the loop the merged lane mesh gets a UvScroll, and the
 * four marble colour meshes, the impact field and the steel balls are created.
 */
using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>
    /// The play fields’ set pieces: their meshes, colliders and the components
    /// that move the moving ones. Their ranges, sizes and lateral position come
    /// from RoadObjectPlanner.
    /// </summary>
    public static class RoadSpecials
    {
        /// <summary>
        /// This radius is used for pinball steel balls. The planner also reads it for clearance
        /// when placing balls in both the Balls and Pinball themes.
        /// </summary>
        public const float SteelBallRadius = 2f;

        /// <summary>
        /// Builds the meshes, colliders and moving parts for the set pieces
        /// among the road objects.
        /// </summary>
        public static void Build(TrackLayout layout, List<RoadObject> objects, TrackTheme theme,
                                 Transform root, int trackLayer, int wallLayer, Rng rng)
        {
            // Without special materials nothing is built, including bumpers and flippers.
            var materials = theme.SpecialMaterials;
            if (materials == null || materials.Length == 0) return;

            // Every data lane goes into this single builder and becomes one mesh.
            var lanes    = new MeshBuilder();
            // There are four marble builders, one per colour. Each is paired by index with
            // materials 0 to 3 when emitted.
            var colors   = new[] { new MeshBuilder(), new MeshBuilder(), new MeshBuilder(), new MeshBuilder() };
            var crashes   = new List<RoadObject>();
            var steelBalls = new List<RoadObject>();
            // The pinball theme builds steel balls at SteelBallRadius; all other themes use 1.1.
            bool pinball = theme.RoadSpecial == RoadSpecial.Pinball;

            foreach (var obj in objects)
            {
                switch (obj.Kind)
                {
                    case RoadObjectKind.DataLane:
                        RoadObjectBuilder.Flat(layout, lanes, obj, 0.05f, 4f);
                        break;

                    case RoadObjectKind.Ball:
                        // Falling balls are not built one by one; they are handed to ImpactField
                        // together after the loop.
                        crashes.Add(obj);
                        break;

                    case RoadObjectKind.SteelBall:
                        steelBalls.Add(obj);
                        break;

                    case RoadObjectKind.Marbles:
                        Marbles(layout, colors, obj, rng);
                        break;

                    case RoadObjectKind.Dominoes:
                        // Dominoes need six materials: index 4 for the body and 5 for the spots.
                        if (materials.Length >= 6) Dominoes(layout, obj, materials[4], materials[5], root);
                        break;

                    // The two arcade specials need their own materials, so guard the array's length.
                    case RoadObjectKind.Bumper:
                        // Bumper reads materials 0 to 4, one for each of its five parts.
                        if (materials.Length >= 5) Bumper(layout, obj, materials, root, wallLayer);
                        break;

                    case RoadObjectKind.Flippers:
                        // Flippers use material 3 for the blade and 4 for the rubber band.
                        if (materials.Length >= 5) Flippers(layout, obj, materials[3], materials[4], root);
                        break;
                }
            }

            // Dataflow and currents.
            if (!lanes.IsEmpty)
            {
                // Only the GameObject's name depends on the theme; the mesh keeps the same name
                // for both.
                var go = new GameObject(theme.RoadSpecial == RoadSpecial.Currents ? "Courants" : "Couloirs de données")
                {
                    layer = trackLayer
                };
                go.transform.SetParent(root, false);
                go.AddComponent<MeshFilter>().sharedMesh = lanes.ToMesh("Couloirs de données");
                var renderer = go.AddComponent<MeshRenderer>();
                // Lanes use material 0 without shadows. The UvScroll speed of 1.8 replaces that
                // component's default of 1.5.
                renderer.sharedMaterial = materials[0];
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                go.AddComponent<UvScroll>().Speed = 1.8f;
            }

            // Marble meshes are emitted only when at least four materials exist, even though
            // Marbles has already filled the builders.
            if (materials.Length >= 4)
            {
                for (int i = 0; i < colors.Length; i++)
                    RoadObjectBuilder.Emit(root, $"Billes {i + 1}", colors[i], materials[i], false,
                        trackLayer, UnityEngine.Rendering.ShadowCastingMode.Off);
            }

            // The impact field needs three materials. Only the Bombs theme sets the flag and
            // passes the weather material; other themes pass null.
            if (crashes.Count > 0 && materials.Length >= 3)
                ImpactField.Create(root, layout, crashes,
                    theme.RoadSpecial == RoadSpecial.Bombs,
                    materials, theme.Dust,
                    theme.RoadSpecial == RoadSpecial.Bombs ? theme.WeatherMaterial : null);

            // Steel balls use material 0, which the early return at the top guarantees exists.
            if (steelBalls.Count > 0)
                BeachBalls.Create(root, layout, steelBalls, materials[0], wallLayer,
                                  pinball ? SteelBallRadius : 1.1f);
        }

        static void Bumper(TrackLayout layout, RoadObject o, Material[] materials, Transform root, int wallLayer)
        {
            // The bumper is centred on its planned footprint at road height.
            float3 centre = RoadObjectBuilder.At(layout, o.Middle, o.Center, 0f);
            var go = new GameObject("Bumper") { layer = wallLayer };
            go.transform.SetParent(root, false);
            go.transform.position = centre;

            // The planner cleared the road for a bumper of this radius.
            const float radius = RoadObjectPlanner.BumperRadius;

            // Chunky base.
            var foot = new MeshBuilder();
            // The base has a radius of 3.9, wider than the body at 3.6 × 0.8 = 2.88. The skirt at
            // height 1.5 reaches 4.1.
            foot.AddCylinder(float3.zero, radius + 0.3f, 0.8f, 18);
            RoadObjectBuilder.Part(go.transform, "Socle", foot.ToMesh("Socle de bumper"), materials[4]);

            var body = new MeshBuilder();
            body.AddCylinder(new float3(0f, 0.8f, 0f), radius * 0.8f, 2.2f, 18);
            RoadObjectBuilder.Part(go.transform, "Corps", body.ToMesh("Corps de bumper"), materials[3]);

            var skirt = new MeshBuilder();
            skirt.AddCylinder(new float3(0f, 1.5f, 0f), radius + 0.5f, 0.35f, 18);
            RoadObjectBuilder.Part(go.transform, "Jupe", skirt.ToMesh("Jupe de bumper"), materials[2]);

            // The cap sits on its own pivot.
            var pivot = new GameObject("Chapeau").transform;
            pivot.SetParent(go.transform, false);
            // The cap and its trim are children of this pivot, 3 units up. When RoadBumper moves
            // Cap, both go with it while the base and body stay still.
            pivot.localPosition = new Vector3(0f, 3f, 0f);

            var cap = new MeshBuilder();
            cap.AddCylinder(float3.zero, radius, 1f, 18);
            RoadObjectBuilder.Part(pivot, "Chapeau", cap.ToMesh("Chapeau de bumper"), materials[1]);

            var trim = new MeshBuilder();
            trim.AddCylinder(new float3(0f, -0.15f, 0f), radius + 0.15f, 0.3f, 18);
            RoadObjectBuilder.Part(pivot, "Bord", trim.ToMesh("Bord du chapeau"), materials[0]);

            // Collision: a capsule over the whole bumper.
            var col = go.AddComponent<CapsuleCollider>();
            // The capsule matches the planner's clearance radius. Height 8 centred at 2 makes it
            // span from −2 to 6 vertically.
            col.radius = radius;
            col.height = 8f;
            col.center = new Vector3(0f, 2f, 0f);

            go.AddComponent<RoadBumper>().Cap = pivot;
        }

        static void Flippers(TrackLayout layout, RoadObject o, Material body, Material band, Transform root)
        {
            float roadHalf = layout.Width * 0.5f;
            // One tangent, taken at the pair's start, sets the heading for both bats.
            float3 fwd     = layout.TangentAt(o.Start);

            // Bat left and right, sweeping in opposite directions.
            for (int side = -1; side <= 1; side += 2)
            {
                // The pivots sit 0.4 inside each road edge and 0.05 above the surface.
                float3 pivot = RoadObjectBuilder.At(layout, o.Start, side * (roadHalf - 0.4f), 0.05f);

                // Local +Z runs out towards the free end, facing down the road.
                var rig = new GameObject(side < 0 ? "Batteur gauche" : "Batteur droit").transform;
                rig.SetParent(root, false);
                rig.SetPositionAndRotation(pivot, Quaternion.LookRotation(fwd, Vector3.up));

                // The reach equals the planner's FlipperLength of 8, so the blade fills the span
                // it reserved.
                const float reach = 8f;
                var hardware = new MeshBuilder();
                var rubber   = new MeshBuilder();

                // The blade tapers away from the pivot, which sits at its base.
                for (int s = 0; s < 5; s++)
                {
                    // The five segments are centred at 0.8, 2.4, 4.0, 5.6 and 7.2. Each is 1.65
                    // long, so neighbours overlap by 0.05. Width narrows from 1.52 at the pivot
                    // end to 0.88 at the tip.
                    float span   = (s + 0.5f) / 5f;
                    float width  = math.lerp(1.6f, 0.8f, span);
                    float length = reach / 5f + 0.05f;
                    hardware.AddBox(new float3(0f, 0f, span * reach), new float3(width, 1f, length),
                        0f, new float2(1f, 1f), float2.zero);
                    // The rubber band is 0.25 wider than the blade and 0.5 tall, so it shows
                    // around the blade's edges.
                    rubber.AddBox(new float3(0f, 0.25f, span * reach), new float3(width + 0.25f, 0.5f, length),
                        0f, new float2(1f, 1f), float2.zero);
                }

                hardware.AddCylinder(float3.zero, 1f, 1.1f, 14);
                RoadObjectBuilder.Part(rig, "Corps", hardware.ToMesh("Batteur"), body);
                RoadObjectBuilder.Part(rig, "Caoutchouc", rubber.ToMesh("Caoutchouc du batteur"), band);

                var bat = rig.gameObject.AddComponent<FlipperBat>();
                // The angles mirror by side: the left bat (−1) rests at 8 and rises to 38, and the
                // right bat uses −8 and −38.
                bat.Rest     = -side * 8f;
                bat.Raised   = -side * 38f;
                // Period and Phase are the trailing values the planner drew for this Flippers
                // object.
                bat.Period   = o.Period;
                bat.Phase    = o.Phase;
            }
        }

        static void Marbles(TrackLayout layout, MeshBuilder[] colors, RoadObject o, Rng rng)
        {
            // The number of marbles scales with the patch's area.
            int count = (int)((o.End - o.Start) * (o.To - o.From) * 1.1f);

            // Candidates scale with area: a 10 × 4 patch gives 44 tries. About π/4 of them, here
            // roughly 35, survive the oval test below.
            for (int i = 0; i < count; i++)
            {
                float  s = rng.Range(o.Start, o.End);
                float  d = rng.Range(o.From, o.To);

                // Keep to an oval inside the patch.
                float ds = (s - o.Middle) / ((o.End - o.Start) * 0.5f);
                float dd = (d - o.Center) / ((o.To - o.From) * 0.5f);
                // Both offsets are scaled to −1..1, so points outside the inscribed ellipse, such
                // as the patch's corners, are dropped.
                if (ds * ds + dd * dd > 1f) continue;

                // The sphere's centre is set at r × 0.85 above the road, so each marble sits
                // slightly sunk into it.
                float r = rng.Range(0.25f, 0.4f);
                // Each marble picks one of the four colour builders at random.
                colors[rng.NextInt(colors.Length)]
                    .AddSphere(RoadObjectBuilder.At(layout, s, d, r * 0.85f), new float3(r), 10, 6);
            }
        }

        static void Dominoes(TrackLayout layout, RoadObject o, Material body, Material pips, Transform root)
        {
            // The row starts at the edge nearest the rail and runs diagonally across the patch.
            bool inside = o.To > 0f && math.abs(o.To) > math.abs(o.From);
            // The head is always on the edge the planner laid the row against. For a row on the
            // positive side, To is the edge, and for one on the negative side, From is. The tail
            // is at the opposite lateral bound at End, so the row runs diagonally.
            float3 head = RoadObjectBuilder.At(layout, o.Start, inside ? o.To : o.From, 0f);
            float3 tail = RoadObjectBuilder.At(layout, o.End,   inside ? o.From : o.To, 0f);
            float3 dir  = math.normalizesafe(tail - head);

            // The loop below includes both ends, so it makes count + 1 dominoes. An 11-unit row
            // gives count 10 and 11 dominoes, and short rows get at least 5.
            int   count = math.max(4, (int)(math.distance(head, tail) / 1.1f));
            // The two meshes are built once per row and shared by all of its dominoes.
            var (block, pip) = DominoMeshes();

            var set = new GameObject("Dominos");
            set.transform.SetParent(root, false);

            for (int i = 0; i <= count; i++)
            {
                var go = new GameObject("Domino");
                go.transform.SetParent(set.transform, false);
                // Dominoes are spread evenly from head to tail and lifted 0.02 off the road.
                go.transform.position = math.lerp(head, tail, (float)i / count) + RoadObjectBuilder.Up * 0.02f;
                // Each domino faces along the row with its 0.3-thick side forward, so a falling
                // one strikes the next.
                go.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);

                RoadObjectBuilder.Part(go.transform, "Corps", block, body);
                RoadObjectBuilder.Part(go.transform, "Points", pip, pips);

                var col = go.AddComponent<BoxCollider>();
                // The collider has the same 1 × 1.8 × 0.3 size as the block mesh.
                col.size   = new Vector3(1f, 1.8f, 0.3f);
                col.center = new Vector3(0f, 0.9f, 0f);

                // Each domino is a 12-mass rigidbody with a PropHome, so cars can knock it over.
                var rb = go.AddComponent<Rigidbody>();
                rb.mass         = 12f;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                go.AddComponent<PropHome>();
            }
        }

        /// <summary>
        /// The wooden domino and its printed spots, built once and shared by every
        /// block in the run.
        /// </summary>
        static (Mesh block, Mesh spots) DominoMeshes()
        {
            var plain = new float2(1f, 1f);

            var block = new MeshBuilder();
            block.AddBox(float3.zero, new float3(1f, 1.8f, 0.3f), 0f, plain, float2.zero);

            var pip = new MeshBuilder();
            // A thin bar at 0.88 crosses the face, and every spot box is 0.32 deep against the
            // block's 0.3. The bar and spots therefore stick out of both faces.
            pip.AddBox(new float3(0f, 0.88f, 0f), new float3(0.8f, 0.05f, 0.32f), 0f, plain, float2.zero);
            // Three spots lie above the bar and two below it.
            foreach (var (x, y) in new[] { (-0.28f, 1.55f), (0f, 1.3f), (0.28f, 1.05f),
                                           (-0.25f, 0.55f), (0.25f, 0.3f) })
                pip.AddBox(new float3(x, y - 0.07f, 0f), new float3(0.14f, 0.14f, 0.32f), 0f, plain, float2.zero);

            return (block.ToMesh("Domino"), pip.ToMesh("Domino (points)"));
        }
    }
}
