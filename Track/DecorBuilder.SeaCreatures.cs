/*
 * Builds the track's sea-life decor: schools of fish, whales, manta rays, turtles, dolphin pods
 * and jellyfish, each created under the Wildlife object's transform. Creatures drives it; the
 * local Path helper picks a random elliptical route beside the track, and the Whale, Manta,
 * Turtle, Dolphin and Jellyfish builders each return a named transform whose mesh pieces take
 * materials from theme.DecorSecondary slots. Moving animals go to Wildlife through AddMover, limbs
 * and fish through AddFlap, and jellyfish through AddJelly. Every random value comes from the one
 * shared Rng, so reordering any draw changes the whole layout produced from the same Rng state.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using UnityEngine;
using Unity.Mathematics;
using float3 = Unity.Mathematics.float3;
using quaternion = Unity.Mathematics.quaternion;

namespace ZaltaRel.Track
{
    public static partial class DecorBuilder
    {
        /// <summary>
        /// Fills the air around the track with sea creatures: fish schools,
        /// whales circling over the middle of the course, manta rays, turtles,
        /// dolphin pods and jellyfish just beyond the wall-line.
        /// </summary>
        private static void Creatures(TrackLayout layout, TrackTheme theme, Rng rng, Wildlife life,
            float wallLine)
        {
            // World up, crossed with the track tangent to get a horizontal direction pointing
            // sideways off the track.
            var up = new float3(0f, 1f, 0f);
            // Each call draws its random values in a fixed order from the captured rng; size is
            // used only for the clearance test, and height is the altitude requested before any
            // lift.
            Wildlife.Route Path(float height, float size, float radiusFrom, float radiusTo, float speed)
            {
                float distance = rng.Range(0f, layout.Length);
                float side = rng.Chance(0.5f) ? 1f : -1f;
                // normalizesafe yields a zero vector when the cross product is too short to
                // normalise, in which case the route centre stays on the track point itself.
                float3 outward = math.normalizesafe(math.cross(up, layout.TangentAt(distance)));
                var route = new Wildlife.Route
                {
                    Center = layout.PositionAt(distance)
                        + outward * side * rng.Range(wallLine + 6f, wallLine + 50f),
                    Radii = new float2(rng.Range(radiusFrom, radiusTo), rng.Range(radiusFrom, radiusTo)),
                    Yaw = rng.Range(0f, 6.3f),
                    Height = height,
                    Rise = rng.Range(0.5f, 3f),
                    Speed = speed,
                    Phase = rng.Range(0f, 6.3f),
                    Direction = rng.Chance(0.5f) ? 1f : -1f
                };
                // The centre is flattened to y = 0 so that Height alone sets the route's altitude,
                // whatever height the track point had.
                route.Center = new float3(route.Center.x, 0f, route.Center.z);
                // A route that passes near the track while low enough to hit the
                // gallery is lifted above it.
                float lowest = height - route.Rise;
                // Samples 24 parameter values spaced π/12 apart, from 0 up to 23π/12, and stops at
                // the first one that trips the test.
                for (int i = 0; i < 24; i++)
                {
                    float3 sample = route.At(i * math.PI / 12f);
                    // The height half of the test uses lowest, which does not change across
                    // samples, so only the distance half varies; e.g. size 2 needs the route to
                    // reach within wallLine + 5 of the centreline and dip below TubeHeight + 4.
                    if (layout.DistanceToCenterline(sample) < wallLine + size + 3f
                        && lowest < TubeHeight + size + 2f)
                    {
                        // The new lowest point, Height − Rise, works out to TubeHeight + size + 2
                        // plus 0–6, so it sits at or above the threshold that triggered the lift.
                        // The extra rng draw happens only when a lift occurs, which shifts every
                        // later draw.
                        route.Height = TubeHeight + size + 2f + route.Rise + rng.Range(0f, 6f);
                        break;
                    }
                }
                return route;
            }

            // Bounds fills the track's minimum and maximum ground coordinates; the float2 y
            // component holds world z, as used for middle below.
            float2 boundsMin = default, boundsMax = default;
            layout.Bounds(ref boundsMin, ref boundsMax);
            var middle = new float3(
                (boundsMin.x + boundsMax.x) * 0.5f, 0f, (boundsMin.y + boundsMax.y) * 0.5f);
            // span is the larger side of the bounding box; whale routes use it to centre within
            // ±20% of the middle and size radii at 30–50% of it.
            float span = math.max(boundsMax.x - boundsMin.x, boundsMax.y - boundsMin.y);

            // Fish schools: body and fin material, fish size and fish count per kind.
            var schools = new (Material, Material, float size, int count)[]
            {
                (Slot(theme.DecorSecondary, 8), Slot(theme.DecorSecondary, 8), 0.45f, 26),
                (Slot(theme.DecorSecondary, 9), Slot(theme.DecorSecondary, 23), 0.5f, 22),
                (Slot(theme.DecorSecondary, 10), Slot(theme.DecorSecondary, 10), 0.4f, 14),
                (Slot(theme.DecorSecondary, 11), Slot(theme.DecorSecondary, 11), 0.3f, 60)
            };
            // 18 schools cycle through the 4 kinds, so kinds 0 and 1 are built five times each and
            // kinds 2 and 3 four times.
            for (int kind = 0; kind < 18; kind++)
            {
                (Material body, Material accent, float size, int count) = schools[kind % schools.Length];
                // A school whose body material comes back null is skipped before any rng draw, so
                // the remaining draws shift with it.
                if (body == null)
                {
                    continue;
                }

                MeshBuilder fish = new MeshBuilder(), tail = new MeshBuilder();
                // Spread grows with the square root of the count; for 26 fish of size 0.45 it is
                // about 5.10 × 0.45 × 1.6 ≈ 3.67, giving offsets up to ±3.67 across, ±1.84
                // vertically and ±5.14 along z.
                float spread = math.sqrt(count) * size * 1.6f;
                for (int i = 0; i < count; i++)
                {
                    float3 offset = new float3(
                        rng.Range(-1f, 1f) * spread, rng.Range(-0.5f, 0.5f) * spread,
                        rng.Range(-1f, 1f) * spread * 1.4f);
                    // Every fish is appended to the same two builders, so a school becomes one
                    // body mesh and one fin mesh; each fish is scaled 0.8–1.2 and yawed up to 12
                    // degrees either way.
                    Fish(fish, tail, offset, size * rng.Range(0.8f, 1.2f),
                        rng.Range(-12f, 12f));
                }

                // The mover drives the outer school transform and the flap drives the inner swim
                // transform, so each animation acts on its own transform.
                Transform school = new GameObject("Banc de poissons").transform;
                school.SetParent(life.transform, false);
                Transform swim = new GameObject("Poissons").transform;
                swim.SetParent(school, false);
                Piece(swim, "Corps", fish.ToMesh("Poissons"), body, Vector3.zero);
                Piece(swim, "Nageoires", tail.ToMesh("Nageoires"), accent, Vector3.zero);
                // spread is passed as the size for Path's clearance test, so larger schools must
                // keep farther from the gallery.
                life.AddMover(school, Path(rng.Range(3f, 22f), spread, 18f, 45f, rng.Range(3f, 6f)));
                life.AddFlap(swim, Vector3.up, 7f, rng.Range(0.4f, 0.8f), rng.Range(0f, 1f));
            }

            // Whales circle high over the middle of the course.
            for (int i = 0; i < 3; i++)
            {
                // Whale routes are built directly instead of through Path, so they get no
                // clearance lift; their 24.5–46 height keeps them over the course.
                Transform whale = DecorBuilder.Whale(life, theme, rng);
                var seaRun = new Wildlife.Route
                {
                    Center = middle
                        + new float3(rng.Range(-0.2f, 0.2f) * span, 0f, rng.Range(-0.2f, 0.2f) * span),
                    Radii = new float2(span * rng.Range(0.3f, 0.5f),
                        span * rng.Range(0.3f, 0.5f)),
                    Yaw = rng.Range(0f, 6.3f),
                    Height = rng.Range(24.5f, 46f),
                    Rise = rng.Range(2f, 5f),
                    Speed = rng.Range(4f, 6f),
                    Phase = rng.Range(0f, 6.3f),
                    Direction = rng.Chance(0.5f) ? 1f : -1f
                };
                life.AddMover(whale, seaRun);
            }

            // Mantas pass size 5 to Path, so their clearance margin is wider than the turtles'
            // size 2.
            for (int i = 0; i < 4; i++)
            {
                Transform manta = DecorBuilder.Manta(life, theme, rng);
                life.AddMover(manta, Path(rng.Range(8f, 26f), 5f, 25f, 60f,
                    rng.Range(3f, 5f)));
            }

            for (int i = 0; i < 6; i++)
            {
                Transform turtle = DecorBuilder.Turtle(life, theme, rng);
                life.AddMover(turtle, Path(rng.Range(4f, 18f), 2f, 15f, 40f, rng.Range(1.5f, 2.5f)));
            }

            // Dolphins travel in pods, flashing past the cars.
            for (int pod = 0; pod < 3; pod++)
            {
                // One route is shared by the whole pod, with Rise then fixed at 3 for every
                // dolphin in it.
                Wildlife.Route path = Path(rng.Range(8f, 22f), 4f, 30f, 70f, rng.Range(9f, 12f));
                path.Rise = 3f;
                for (int i = 0; i < 3; i++)
                {
                    // Dolphin i gets its phase advanced by 0.12·i and both radii widened by 2.5·i,
                    // so the third dolphin runs 0.24 ahead on an ellipse 5 units wider in each
                    // direction.
                    Wildlife.Route copy = path;
                    copy.Phase += i * 0.12f;
                    copy.Radii += i * 2.5f;
                    life.AddMover(DecorBuilder.Dolphin(life, theme, rng), copy);
                }
            }

            // Jellyfish drift just beyond the wall-line, wherever the spot is free.
            for (int i = 0; i < 26; i++)
            {
                // Jellyfish are placed once at a fixed spot, 4–16 units beyond the wall line and
                // 3–14 high, instead of following a route.
                float distance = rng.Range(0f, layout.Length);
                float side = rng.Chance(0.5f) ? 1f : -1f;
                float3 outward = math.normalizesafe(math.cross(up, layout.TangentAt(distance)));
                var spot = layout.PositionAt(distance) + outward * side * rng.Range(wallLine + 4f, wallLine + 16f);
                spot.y = rng.Range(3f, 14f);
                // A blocked spot is dropped, with no jellyfish and none of the rng draws its
                // builder would make.
                if (!DecorBuilder.Blocked(spot, 2f))
                {
                    Transform jellyfish = DecorBuilder.Jellyfish(life, theme, rng,
                        i % 2 == 0 ? 18 : 19);
                    jellyfish.position = spot;
                    life.AddJelly(jellyfish, rng.Range(0f, 1f));
                }
            }
        }

        /// <summary>
        /// Appends one fish at offset at: a body ellipsoid plus two flat triangles, a tail fin
        /// behind the body and a dorsal fin on top, all scaled by size and turned by yaw degrees.
        /// </summary>
        private static void Fish(MeshBuilder bodies, MeshBuilder fins, float3 at, float size, float yaw)
        {
            quaternion turn = quaternion.RotateY(math.radians(yaw));
            // Maps a local point, in units of size, to school space by scaling, rotating by the
            // yaw and offsetting by at.
            float3 P(float x, float y, float z) => at + math.mul(turn, new float3(x, y, z) * size);
            // Rotating a quarter turn about X swings the ellipsoid's long y radius onto z, so the
            // fish lies nose-to-tail along z, 2 × size long.
            bodies.AddEllipsoid(at, new float3(0.32f, 1f, 0.55f) * size,
                math.mul(turn, quaternion.RotateX(math.PI * 0.5f)), 8, 6);
            fins.AddTriangle(P(0f, 0f, -0.85f), P(0f, 0.45f, -1.45f), P(0f, -0.45f, -1.45f));
            fins.AddTriangle(P(0f, 0.45f, 0.2f), P(0f, 0.85f, -0.25f), P(0f, 0.45f, -0.55f));
        }

        /// <summary>
        /// Creates an empty named object under the Wildlife transform; passing false keeps its
        /// local transform at identity relative to that parent.
        /// </summary>
        private static Transform Creature(Wildlife life, string name)
        {
            Transform creature = new GameObject(name).transform;
            creature.SetParent(life.transform, false);
            return creature;
        }

        /// <summary>
        /// Whale: a long body over a separate belly, beating flippers and tail flukes.
        /// </summary>
        private static Transform Whale(Wildlife life, TrackTheme theme, Rng rng)
        {
            Material body = Slot(theme.DecorSecondary, 12);
            Material belly = Slot(theme.DecorSecondary, 13);
            // Every part below is parented to this transform, so scaling or moving the whale moves
            // all of them together.
            Transform whale = DecorBuilder.Creature(life, "Baleine");

            var flesh = new MeshBuilder();
            var path = new List<float3>();
            var radii = new List<float>();
            // Body profile, head to tail.
            float[] cross = { 0.6f, 2.4f, 3.2f, 3.5f, 3.4f, 3f, 2.4f, 1.7f, 1.1f };
            // Nine profile rings are spaced 2.6 apart from z = 13 down to 13 − 8 × 2.6 = −7.8, the
            // same z where the tail piece is attached.
            for (int i = 0; i < cross.Length; i++)
            {
                path.Add(new float3(0f, 0f, 13f - i * 2.6f));
                radii.Add(cross[i]);
            }
            flesh.AddTube(path, radii, 14, 6f);
            // Two small spheres near the front of the body, one on each side at x = ±1.9.
            flesh.AddSphere(new float3(1.9f, 0.6f, 9f), new float3(0.25f), 6, 4);
            flesh.AddSphere(new float3(-1.9f, 0.6f, 9f), new float3(0.25f), 6, 4);
            Transform bulk = DecorBuilder.Piece(whale, "Corps", flesh.ToMesh("Baleine"), body, Vector3.zero,
                shadows: true);
            // Only the body piece is flattened to 85% height; the belly, flippers and tail keep
            // their full shape.
            bulk.localScale = new Vector3(1f, 0.85f, 1f);

            var underside = new MeshBuilder();
            underside.AddEllipsoid(new float3(0f, -1.3f, 5f), new float3(2.4f, 1.5f, 8f),
                quaternion.identity, 12, 8);
            DecorBuilder.Piece(whale, "Ventre", underside.ToMesh("Ventre de baleine"), belly);

            // Runs twice, with side −1 for the left part and +1 for the right, mirroring positions
            // and rotations.
            for (int side = -1; side <= 1; side += 2)
            {
                var fin = new MeshBuilder();
                fin.AddEllipsoid(new float3(side * 3.6f, 0f, -0.8f), new float3(4f, 0.25f, 1.1f),
                    quaternion.RotateY(side * 0.35f), 10, 6);
                Transform wing = DecorBuilder.Piece(whale, side < 0 ? "Nageoire gauche" : "Nageoire droite",
                    fin.ToMesh("Nageoire de baleine"), body, new Vector3(side * 2.4f, -1.2f, 6f));
                // Each flipper draws its own phase, and the sign of the third argument flips with
                // side.
                life.AddFlap(wing, Vector3.forward, side * 9f, 0.12f, rng.Range(0f, 1f));
            }

            var tailFin = new MeshBuilder();
            // The tail stalk runs from its pivot back 5 units, narrowing from radius 1.1 to 0.5,
            // with the two fluke blades just past its end at z = −6.
            tailFin.AddTube(new List<float3> { float3.zero, new float3(0f, 0f, -5f) },
                new List<float> { 1.1f, 0.5f }, 10, 4f);
            for (int side = -1; side <= 1; side += 2)
            {
                tailFin.AddEllipsoid(new float3(side * 2.6f, 0f, -6f), new float3(3f, 0.25f, 1.3f),
                    quaternion.RotateY(-side * 0.45f), 10, 6);
            }

            Transform fluke = DecorBuilder.Piece(whale, "Queue", tailFin.ToMesh("Queue de baleine"), body,
                new Vector3(0f, 0f, -7.8f));
            // The tail is flapped about the right axis, while the flippers use the forward axis.
            life.AddFlap(fluke, Vector3.right, 12f, 0.18f, rng.Range(0f, 1f));
            return whale;
        }

        /// <summary>
        /// Manta ray: a broad body with a thin tail, the wings beating together.
        /// </summary>
        private static Transform Manta(Wildlife life, TrackTheme theme, Rng rng)
        {
            Material body = Slot(theme.DecorSecondary, 14);
            Transform manta = DecorBuilder.Creature(life, "Raie manta");
            var disc = new MeshBuilder();
            disc.AddEllipsoid(float3.zero, new float3(1.6f, 0.45f, 2.2f), quaternion.identity, 12, 6);
            disc.AddTube(new List<float3> { new float3(0f, 0f, -2f), new float3(0f, 0.1f, -6.5f) },
                new List<float> { 0.2f, 0.03f }, 5, 2f);
            // Cephalic lobes curling from the mouth.
            disc.AddEllipsoid(new float3(0.9f, -0.1f, 2.1f), new float3(0.2f, 0.12f, 0.6f), quaternion.identity, 6, 4);
            disc.AddEllipsoid(new float3(-0.9f, -0.1f, 2.1f), new float3(0.2f, 0.12f, 0.6f), quaternion.identity, 6, 4);
            DecorBuilder.Piece(manta, "Corps", disc.ToMesh("Raie"), body);

            // One phase is drawn and passed to both wings, which keeps them beating together.
            float phase = rng.Range(0f, 1f);
            for (int side = -1; side <= 1; side += 2)
            {
                var wing = new MeshBuilder();
                wing.AddEllipsoid(new float3(side * 2.6f, 0f, -0.4f), new float3(2.8f, 0.16f, 1.5f),
                    quaternion.RotateY(side * 0.3f), 10, 5);
                Transform flap = DecorBuilder.Piece(manta, side < 0 ? "Aile gauche" : "Aile droite",
                    wing.ToMesh("Aile de raie"), body, new Vector3(side * 1.2f, 0f, 0f));
                life.AddFlap(flap, Vector3.forward, side * 24f, 0.32f, phase);
            }

            // The random scale on the root resizes the whole ray, wings included.
            manta.localScale = Vector3.one * rng.Range(0.9f, 1.4f);
            return manta;
        }

        /// <summary>
        /// Sea turtle: a domed shell, the body and head in the skin trim, and two
        /// paddling flippers.
        /// </summary>
        private static Transform Turtle(Wildlife life, TrackTheme theme, Rng rng)
        {
            Material shell = Slot(theme.DecorSecondary, 15);
            Material skin = Slot(theme.DecorSecondary, 16);
            Transform turtle = DecorBuilder.Creature(life, "Tortue");

            // The shell is its own piece so it can take the shell material, while everything in
            // the next mesh uses the skin material.
            var armor = new MeshBuilder();
            armor.AddEllipsoid(float3.zero, new float3(1.1f, 0.42f, 1.4f), quaternion.identity, 12, 7);
            DecorBuilder.Piece(turtle, "Carapace", armor.ToMesh("Carapace"), shell);

            var head = new MeshBuilder();
            head.AddEllipsoid(new float3(0f, -0.1f, 0f), new float3(1f, 0.3f, 1.3f),
                quaternion.identity, 10, 5);
            head.AddSphere(new float3(0f, 0.05f, 1.75f), new float3(0.38f, 0.32f, 0.45f), 8, 6);
            // These two small ellipsoids at z = −1.25 are the rear flippers, baked into the skin
            // mesh and never animated.
            head.AddEllipsoid(new float3(0.55f, -0.1f, -1.25f), new float3(0.35f, 0.08f, 0.25f),
                quaternion.identity, 6, 4);
            head.AddEllipsoid(new float3(-0.55f, -0.1f, -1.25f), new float3(0.35f, 0.08f, 0.25f),
                quaternion.identity, 6, 4);
            DecorBuilder.Piece(turtle, "Peau", head.ToMesh("Tortue"), skin);

            float phase = rng.Range(0f, 1f);
            // Only the front flippers, attached at z = 0.7, are separate pieces that flap, sharing
            // one phase.
            for (int side = -1; side <= 1; side += 2)
            {
                var flipper = new MeshBuilder();
                flipper.AddEllipsoid(new float3(side * 0.9f, 0f, -0.2f), new float3(1f, 0.08f, 0.35f),
                    quaternion.RotateY(side * 0.5f), 8, 4);
                Transform paddle = DecorBuilder.Piece(turtle, "Nageoire", flipper.ToMesh("Nageoire de tortue"),
                    skin, new Vector3(side * 0.8f, -0.05f, 0.7f));
                life.AddFlap(paddle, Vector3.forward, side * 22f, 0.35f, phase);
            }

            turtle.localScale = Vector3.one * rng.Range(1f, 1.5f);
            return turtle;
        }

        /// <summary>
        /// Dolphin: slim body, high fin, tail flukes whipping.
        /// </summary>
        private static Transform Dolphin(Wildlife life, TrackTheme theme, Rng rng)
        {
            Material body = Slot(theme.DecorSecondary, 17);
            Transform dolphin = DecorBuilder.Creature(life, "Dauphin");
            var flesh = new MeshBuilder();
            // The body tube runs from nose at z = 2.2 to tail at z = −1.7, thickest at 0.55 around
            // z = 0.5, and the tail piece attaches at that −1.7 end.
            flesh.AddTube(new List<float3>
                {
                    new float3(0f, 0f, 2.2f), new float3(0f, 0f, 1.5f),
                    new float3(0f, 0.05f, 0.5f), new float3(0f, 0f, -0.8f),
                    new float3(0f, 0f, -1.7f)
                },
                new List<float> { 0.12f, 0.38f, 0.55f, 0.42f, 0.18f }, 10, 2f);
            flesh.AddTriangle(new float3(0f, 0.45f, 0.3f), new float3(0f, 1.05f, -0.35f),
                new float3(0f, 0.4f, -0.5f));
            flesh.AddEllipsoid(new float3(0.5f, -0.3f, 0.7f), new float3(0.45f, 0.06f, 0.2f),
                quaternion.RotateY(0.5f), 6, 4);
            flesh.AddEllipsoid(new float3(-0.5f, -0.3f, 0.7f), new float3(0.45f, 0.06f, 0.2f),
                quaternion.RotateY(-0.5f), 6, 4);
            DecorBuilder.Piece(dolphin, "Corps", flesh.ToMesh("Dauphin"), body);

            var fluke = new MeshBuilder();
            fluke.AddEllipsoid(new float3(0.45f, 0f, -0.25f), new float3(0.5f, 0.06f, 0.22f),
                quaternion.RotateY(-0.5f), 6, 4);
            fluke.AddEllipsoid(new float3(-0.45f, 0f, -0.25f), new float3(0.5f, 0.06f, 0.22f),
                quaternion.RotateY(0.5f), 6, 4);
            Transform tail = DecorBuilder.Piece(dolphin, "Queue", fluke.ToMesh("Queue de dauphin"), body,
                new Vector3(0f, 0f, -1.7f));
            // The dolphin's tail flaps with 1.1 as its fourth argument, against 0.12–0.35 for the
            // whale, manta and turtle limbs.
            life.AddFlap(tail, Vector3.right, 18f, 1.1f, rng.Range(0f, 1f));
            dolphin.localScale = Vector3.one * rng.Range(1.1f, 1.4f);
            return dolphin;
        }

        /// <summary>
        /// Jellyfish: a domed bell over drifting tentacles.
        /// </summary>
        private static Transform Jellyfish(Wildlife life, TrackTheme theme, Rng rng, int slot)
        {
            Material body = Slot(theme.DecorSecondary, slot);
            Transform jelly = DecorBuilder.Creature(life, "Méduse");
            var bell = new MeshBuilder();
            // One random size scales the bell, tentacle roots, tentacle lengths and tentacle
            // thickness alike.
            float size = rng.Range(0.6f, 1.3f);
            bell.AddEllipsoid(float3.zero, new float3(1.2f, 0.75f, 1.2f) * size, quaternion.identity, 12, 7);
            const int tentacles = 7;
            for (int i = 0; i < tentacles; i++)
            {
                // Tentacle roots are spread evenly at 2π/7 apart; the literal 7 matches the
                // tentacles constant.
                float angle = i * 2f * math.PI / 7f;
                var root = new float3(math.cos(angle) * 0.7f, -0.3f, math.sin(angle) * 0.7f) * size;
                var path = new List<float3>();
                var radii = new List<float>();
                for (int j = 0; j <= 6; j++)
                {
                    // Each tentacle falls 0.7 × size per step, so with size 1 its tip is 0.3 + 4.2
                    // = 4.5 below the bell centre. Adding i to the sine and cosine gives each
                    // tentacle its own sway, which keeps ±0.25 whatever the size.
                    path.Add(root + new float3(math.sin(j * 0.9f + i) * 0.25f, -j * 0.7f * size,
                        math.cos(j * 0.7f + i) * 0.25f));
                    radii.Add(0.05f * size);
                }

                // All tentacles join the bell's builder, so the jellyfish is one mesh and one
                // piece.
                bell.AddTube(path, radii, 4, 2f);
            }

            DecorBuilder.Piece(jelly, "Méduse", bell.ToMesh("Méduse"), body);
            return jelly;
        }
    }
}
