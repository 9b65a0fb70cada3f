/*
 * Builds procedural savanna animals for the track scenery in two styles. Animated animals become a
 * small GameObject tree under the Wildlife component: Animal makes the root, Piece attaches each
 * mesh part, and AddFlap registers the parts that swing. Herd animals (Wildebeest, Flamingo) add
 * only geometry into a MeshBuilder the caller provides, and Combine can copy one mesh into many
 * poses as a single mesh. AnimalSpot picks ground points to one side of the track. Materials come
 * from fixed slot indices of theme.DecorSecondary, and random scale, phase and placement come from
 * the Rng passed in.
 */
using UnityEngine;
using UnityEngine.Splines;
using Unity.Mathematics;
using ZaltaRel.Core;

namespace ZaltaRel.Track
{
    public static partial class DecorBuilder
    {
        /// <summary>
        /// Picks a random distance along the layout and a random side. It then steps sideways from
        /// the centreline by clearance plus a random extra drawn between from and to. For example,
        /// clearance 6 with from 2 and to 5 puts the spot about 8 to 11 units from the centreline.
        /// </summary>
        static float3 AnimalSpot(TrackLayout layout, Rng rng, float clearance, float from, float to)
        {
            float distance = rng.Range(0f, layout.Length);
            float side = rng.Chance(0.5f) ? 1f : -1f;
            // Crossing world up with the track tangent gives a horizontal direction at right
            // angles to the track. normalizesafe gives a zero vector if the tangent is vertical,
            // and then every spot falls on the centreline.
            float3 across = math.normalizesafe(math.cross(new float3(0f, 1f, 0f),
                layout.TangentAt(distance)));
            float3 spot = layout.PositionAt(distance) + across * side
                          * (clearance + rng.Range(from, to));
            // Flattens the point onto the y = 0 plane, so the animal stands at ground level even
            // where the track is raised.
            spot.y = 0f;
            return spot;
        }

        /// <summary>
        /// Makes one CombineInstance for each pose, all sharing the same source mesh. The result is
        /// a new mesh, so the source mesh is left as it was. An empty pose list gives an empty
        /// mesh.
        /// </summary>
        static Mesh Combine(Mesh mesh, System.Collections.Generic.List<Matrix4x4> poses)
        {
            CombineInstance[] blend = new CombineInstance[poses.Count];
            for (int i = 0; i < poses.Count; i++)
                blend[i] = new CombineInstance { mesh = mesh, transform = poses[i] };
            Mesh crowd = new Mesh { name = mesh.name + " (troupeau)" };
            // The two true arguments merge the sub-meshes into one and apply each pose matrix. The
            // combined mesh therefore has a single material slot.
            crowd.CombineMeshes(blend, true, true);
            return crowd;
        }
        /// <summary>
        /// Builds one leg as a tapering tube that hangs straight down from the hip. The midpoint is
        /// pushed 0.03 forward so the knee bends slightly. The leg is attached to the animal at
        /// hip, and a hoof is added only when a hoof material is given.
        /// </summary>
        static void Leg(Wildlife life, Transform animal, Material skin, Material hoof,
                        Vector3 hip, float length, float radius, float hertz, float phase)
        {
            var builder = new MeshBuilder();
            builder.AddTube(new System.Collections.Generic.List<float3>
            {
                float3.zero,
                new float3(0f, -length * 0.55f, 0.03f),
                new float3(0f, -length, 0f)
            }, new System.Collections.Generic.List<float> { radius, radius * 0.7f, radius * 0.6f }, 6);
            var leg = Piece(animal, "Patte", builder.ToMesh("Patte"), skin, hip);
            if (hoof != null)
            {
                var hooves = new MeshBuilder();
                // The hoof sits 0.02 below the tube tip, at -length. It is attached to the leg
                // rather than to the animal, so it swings with the leg.
                hooves.AddCylinder(new float3(0f, -length - 0.02f, 0f),
                    radius * 0.75f, radius * 0.9f, 6);
                Piece(leg, "Sabot", hooves.ToMesh("Sabot"), hoof, Vector3.zero, false);
            }
            // A zero swing rate leaves the leg still, so an animal with speed 0 stands with its
            // legs fixed.
            if (hertz > 0f) life.AddFlap(leg, Vector3.right, 20f, hertz, phase);
        }
        static void Legs(Wildlife life, Transform animal, Material skin, Material hoof,
                         float halfWidth, float front, float rear, float hipHeight,
                         float length, float radius, float speed, float stride)
        {
            // Turns ground speed into a swing rate per stride. Stride has a floor of 0.5, which
            // stops the division from blowing up. For example, speed 2.4 with stride 1.6 gives
            // 1.5.
            float hertz = speed / math.max(0.5f, stride);
            // side takes only the values -1 and 1, one for each flank. Left front and right rear
            // get phase 0, and the other two get 0.5, so the legs move in diagonal pairs.
            for (int side = -1; side <= 1; side += 2)
            {
                Leg(life, animal, skin, hoof, new Vector3(side * halfWidth, hipHeight, front),
                    length, radius, hertz, side < 0 ? 0f : 0.5f);
                Leg(life, animal, skin, hoof, new Vector3(side * halfWidth, hipHeight, rear),
                    length, radius, hertz, side < 0 ? 0.5f : 0f);
            }
        }
        /// <summary>
        /// Creates the root object under the Wildlife transform and gives it a uniform scale. Every
        /// part added later is placed in the unscaled local units used by the builders. Passing
        /// false to SetParent keeps the local values as they are.
        /// </summary>
        static Transform Animal(Wildlife life, string name, float scale)
        {
            Transform animal = new GameObject(name).transform;
            animal.SetParent(life.transform, false);
            animal.localScale = Vector3.one * scale;
            return animal;
        }
        /// <summary>
        /// Builds a giraffe from a body, four spotted-hoof legs and a neck that swings. Materials
        /// come from slots 0 and 1, and rng sets the phase of the neck sway.
        /// </summary>
        static Transform Giraffe(Wildlife life, TrackTheme theme, Rng rng, float speed, float scale)
        {
            var skin = Slot(theme.DecorSecondary, 0);
            var spots = Slot(theme.DecorSecondary, 1);
            var animal = Animal(life, "Girafe", scale);
            var torso = new MeshBuilder();
            torso.AddEllipsoid(new float3(0f, 2.7f, 0f), new float3(0.55f, 0.62f, 1.15f),
                quaternion.RotateX(-0.12f), 12, 8);
            torso.AddTube(new System.Collections.Generic.List<float3>   // queue
            {
                new float3(0f, 2.6f, -1.05f),
                new float3(0f, 1.6f, -1.3f)
            }, new System.Collections.Generic.List<float> { 0.06f, 0.04f }, 4);
            Piece(animal, "Corps", torso.ToMesh("Girafe"), skin);
            // Hip height equals leg length (2.45), so the leg tip reaches local y 0, where the
            // feet meet the ground. The elephant and rhino calls follow the same pairing.
            Legs(life, animal, skin, spots, 0.3f, 0.75f, -0.8f, 2.45f, 2.45f, 0.13f, speed, 1.6f);
            var neck = new MeshBuilder();
            neck.AddTube(new System.Collections.Generic.List<float3>
            {
                float3.zero,                       // soudé aux épaules
                new float3(0f, 1.2f, 0.45f),
                new float3(0f, 2.3f, 0.8f)
            }, new System.Collections.Generic.List<float> { 0.32f, 0.24f, 0.17f }, 8, 2f);
            neck.AddEllipsoid(new float3(0f, 2.45f, 1.05f), new float3(0.19f, 0.21f, 0.45f),
                quaternion.RotateX(0.35f), 10, 6);   // museau
            // The head builder uses coordinates in the neck's local space: horn stubs and their
            // tips, the ears and a mane along the neck. The head is attached to the neck so it
            // moves with it.
            var head = new MeshBuilder();
            for (int side = -1; side <= 1; side += 2)
            {
                head.AddCylinder(new float3(side * 0.09f, 2.6f, 0.85f), 0.04f, 0.3f, 5);
                head.AddSphere(new float3(side * 0.09f, 2.92f, 0.85f), new float3(0.06f), 5, 3);
                head.AddEllipsoid(new float3(side * 0.2f, 2.6f, 0.8f),   // oreille
                    new float3(0.14f, 0.05f, 0.07f), quaternion.identity, 6, 4);
            }
            head.AddEllipsoid(new float3(0f, 1.2f, 0.25f), new float3(0.05f, 1.1f, 0.12f),
                quaternion.RotateX(0.35f), 6, 5);    // crinière, le long du cou
            // The neck root is placed at the shoulders, and the neck tube starts at the neck's
            // origin. The neck therefore pivots where it joins the body.
            var lookAround = Piece(animal, "Cou", neck.ToMesh("Cou de girafe"), skin,
                new Vector3(0f, 2.95f, 0.9f));
            Piece(lookAround, "Ossicônes", head.ToMesh("Ossicônes"), spots, Vector3.zero, false);
            // The neck sway rate is 0.6 times the walking speed. Its phase is random, so giraffes
            // next to each other do not sway in step.
            life.AddFlap(lookAround, Vector3.right, 6f, speed * 0.6f, rng.Range(0f, 1f));
            return animal;
        }

        /// <summary>
        /// Builds an elephant with a body, four legs without hooves, ears that flap, tusks and a
        /// swinging trunk. Skin comes from slot 2 and ivory from slot 3.
        /// </summary>
        static Transform Elephant(Wildlife life, TrackTheme theme, Rng rng, float speed, float scale)
        {
            var skin = Slot(theme.DecorSecondary, 2);
            var ivory = Slot(theme.DecorSecondary, 3);
            var animal = Animal(life, "Éléphant", scale);
            var body = new MeshBuilder();
            body.AddEllipsoid(new float3(0f, 2.15f, 0f), new float3(1.2f, 1.2f, 1.85f),
                quaternion.identity, 14, 9);
            body.AddSphere(new float3(0f, 2.75f, 1.75f), new float3(0.85f, 0.9f, 0.8f), 12, 8);
            body.AddTube(new System.Collections.Generic.List<float3>   // queue
            {
                new float3(0f, 2.4f, -1.8f),
                new float3(0f, 1.4f, -2.05f)
            }, new System.Collections.Generic.List<float> { 0.07f, 0.04f }, 4);
            Piece(animal, "Corps", body.ToMesh("Éléphant"), skin);
            Legs(life, animal, skin, null, 0.62f, 1.0f, -1.05f, 1.6f, 1.6f, 0.4f, speed, 1.4f);
            // A single random phase is shared by both ears and the trunk, so an animal's ears move
            // together.
            float phase = rng.Range(0f, 1f);
            for (int side = -1; side <= 1; side += 2)     // deux oreilles drapeau
            {
                var flap = new MeshBuilder();
                flap.AddEllipsoid(new float3(side * 0.55f, -0.15f, -0.2f),
                    new float3(0.6f, 0.8f, 0.08f), quaternion.RotateY(side * 0.5f), 10, 6);
                var ear = Piece(animal, "Oreille", flap.ToMesh("Oreille d'éléphant"), skin,
                    new Vector3(side * 0.7f, 2.9f, 1.65f));
                // The angle is multiplied by side, so the two ears swing in mirrored directions
                // with the same rate and phase.
                life.AddFlap(ear, Vector3.up, side * 14f, 0.35f, phase);
                var tusk = new MeshBuilder();
                tusk.AddTube(new System.Collections.Generic.List<float3>
                {
                    float3.zero,
                    new float3(side * 0.05f, -0.35f, 0.4f),
                    new float3(side * 0.08f, -0.25f, 0.85f)
                }, new System.Collections.Generic.List<float> { 0.09f, 0.07f, 0.02f }, 6);
                // The tusks are attached to the animal's root and have no flap, so they stay fixed
                // while the trunk moves.
                Piece(animal, "Défense", tusk.ToMesh("Défense"), ivory,
                    new Vector3(side * 0.32f, 2.35f, 2.3f), false);
            }
            var trunk = new MeshBuilder();
            trunk.AddTube(new System.Collections.Generic.List<float3>
            {
                float3.zero,
                new float3(0f, -0.7f, 0.3f),
                new float3(0f, -1.5f, 0.35f),
                new float3(0f, -2.05f, 0.55f)
            }, new System.Collections.Generic.List<float> { 0.3f, 0.22f, 0.15f, 0.11f }, 8);
            var trunkPiece = Piece(animal, "Trompe", trunk.ToMesh("Trompe"), skin,
                new Vector3(0f, 2.55f, 2.4f));
            // The trunk uses the ears' phase plus 0.3, so it moves a little out of step with the
            // ears.
            life.AddFlap(trunkPiece, Vector3.right, 10f, 0.4f, phase + 0.3f);
            return animal;
        }

        /// <summary>
        /// Builds a rhino. It picks its own random scale from 0.95 to 1.1 and uses one skin
        /// material from slot 8. The horns and side bumps are cones built into the body mesh, so
        /// they do not move on their own.
        /// </summary>
        static Transform Rhino(Wildlife life, TrackTheme theme, Rng rng, float speed)
        {
            var skin = Slot(theme.DecorSecondary, 8);
            var animal = Animal(life, "Rhinocéros", rng.Range(0.95f, 1.1f));
            var body = new MeshBuilder();
            body.AddEllipsoid(new float3(0f, 1.2f, 0f), new float3(0.75f, 0.75f, 1.55f),
                quaternion.identity, 12, 8);
            body.AddEllipsoid(new float3(0f, 1.05f, 1.65f), new float3(0.42f, 0.45f, 0.75f),
                quaternion.RotateX(0.35f), 10, 7);          // museau un peu relevé
            // corne principale, effilée vers l'avant, une plus petite derrière, puis deux bosses sur les côtés
            body.AddCone(new float3(0f, 1.15f, 2.2f), 0.16f, 0.65f, 8);
            // side takes the values -1 and 1, which gives two small matching cones on either side
            // of the head, behind the horns.
            body.AddCone(new float3(0f, 1.3f, 1.9f), 0.11f, 0.35f, 6);
            for (int side = -1; side <= 1; side += 2)
                body.AddCone(new float3(side * 0.25f, 1.45f, 1.35f), 0.08f, 0.2f, 5);
            Piece(animal, "Corps", body.ToMesh("Rhinocéros"), skin);
            Legs(life, animal, skin, null, 0.42f, 0.85f, -0.9f, 0.8f, 0.8f, 0.24f, speed, 1.0f);
            return animal;
        }

        /// <summary>
        /// Builds an ostrich. The plumage body uses slot 11, and the neck, beak, tail and legs use
        /// the skin material from slot 12. It has two legs and no hooves.
        /// </summary>
        static Transform Ostrich(Wildlife life, TrackTheme theme, Rng rng, float speed)
        {
            var plumage = Slot(theme.DecorSecondary, 11);
            var skin = Slot(theme.DecorSecondary, 12);
            var animal = Animal(life, "Autruche", rng.Range(0.95f, 1.1f));
            var body = new MeshBuilder();
            body.AddEllipsoid(new float3(0f, 1.45f, 0f), new float3(0.42f, 0.4f, 0.6f),
                quaternion.identity, 10, 7);
            Piece(animal, "Plumage", body.ToMesh("Autruche"), plumage);

            var neck = new MeshBuilder();
            neck.AddTube(new System.Collections.Generic.List<float3>
            {
                new float3(0f, 1.6f, 0.4f),
                new float3(0f, 2.1f, 0.5f),
                new float3(0f, 2.5f, 0.6f)
            }, new System.Collections.Generic.List<float> { 0.09f, 0.06f, 0.05f }, 6);
            neck.AddEllipsoid(new float3(0f, 2.55f, 0.72f), new float3(0.08f, 0.08f, 0.16f),
                quaternion.identity, 6, 4);             // bec
            // The tail is part of the neck builder, so it shares the neck's skin material and
            // stays fixed with it.
            neck.AddSphere(new float3(0f, 1.5f, -0.6f), new float3(0.3f, 0.25f, 0.2f), 8, 5);  // queue
            Piece(animal, "Cou", neck.ToMesh("Cou d'autruche"), skin, Vector3.zero, false);
            // Unlike Legs, this takes speed / 2.2 as the swing rate itself, with no floor on it.
            float hertz = speed / 2.2f;                // de grandes enjambées
            for (int side = -1; side <= 1; side += 2)
            {
                var leg = new MeshBuilder();
                leg.AddTube(new System.Collections.Generic.List<float3>
                {
                    float3.zero,
                    new float3(0f, -0.6f, 0.15f),
                    new float3(0f, -1.15f, 0f)
                }, new System.Collections.Generic.List<float> { 0.07f, 0.05f, 0.04f }, 5);
                // The leg tube is 1.15 long and hangs from a hip at 1.2, so the foot ends 0.05
                // above local ground level.
                var hip = Piece(animal, "Patte", leg.ToMesh("Patte d'autruche"), skin,
                    new Vector3(side * 0.15f, 1.2f, 0f), false);
                // The two legs take phases 0 and 0.5, so they step one after the other. The 32
                // passed here is larger than the 20 that Leg uses.
                life.AddFlap(hip, Vector3.right, 32f, hertz, side < 0 ? 0f : 0.5f);
            }
            return animal;
        }

        /// <summary>
        /// Builds a lion or lioness. It takes no speed and makes no legs. The only moving parts are
        /// a slow head turn and a tail swish. A male also gets a mane, attached to the head.
        /// </summary>
        static Transform Lion(Wildlife life, TrackTheme theme, Rng rng, bool male)
        {
            var fur = Slot(theme.DecorSecondary, 6);
            var mane = Slot(theme.DecorSecondary, 7);
            var animal = Animal(life, male ? "Lion" : "Lionne", rng.Range(1.0f, 1.15f));
            var body = new MeshBuilder();
            body.AddEllipsoid(new float3(0f, 0.5f, 0f), new float3(0.5f, 0.42f, 1.0f),
                quaternion.identity, 12, 7);                 // allongé
            // For each side it adds a front bulge and a wider rear bulge on the haunch, both part
            // of the single body mesh.
            for (int side = -1; side <= 1; side += 2)        // épaules poilues
            {
                body.AddEllipsoid(new float3(side * 0.28f, 0.15f, 1.0f),
                    new float3(0.13f, 0.12f, 0.45f), quaternion.identity, 6, 4);
                body.AddEllipsoid(new float3(side * 0.38f, 0.25f, -0.6f), new float3(0.18f, 0.22f, 0.45f),
                    quaternion.identity, 6, 4);              // croupe marquée
            }
            Piece(animal, "Corps", body.ToMesh("Lion"), fur);
            var head = new MeshBuilder();
            head.AddSphere(new float3(0f, 0f, 0.1f), new float3(0.3f, 0.3f, 0.34f), 10, 7);
            head.AddEllipsoid(new float3(0f, -0.08f, 0.38f), new float3(0.16f, 0.13f, 0.16f),
                quaternion.identity, 8, 5);                  // museau
            for (int side = -1; side <= 1; side += 2)        // oreilles
            {
                head.AddSphere(new float3(side * 0.2f, 0.25f, 0f), new float3(0.08f, 0.09f, 0.05f),
                    6, 4);
            }
            // Every head part is built around the head's own origin, and the head is then placed
            // at the front of the body. The mane, attached below, follows the head's turn.
            var lookAround = Piece(animal, "Tête", head.ToMesh("Tête de lion"), fur,
                new Vector3(0f, 0.9f, 0.95f));
            if (male)                                        // crinière, qui entoure la tête
            {
                var maneMesh = new MeshBuilder();
                maneMesh.AddSphere(new float3(0f, -0.02f, -0.05f), new float3(0.55f, 0.55f, 0.4f),
                    12, 8);
                Piece(lookAround, "Crinière", maneMesh.ToMesh("Crinière"), mane, Vector3.zero, false);
            }
            // A rate of 0.06 with a random phase makes the head look around very slowly, at a
            // different moment for each lion.
            life.AddFlap(lookAround, Vector3.up, 25f, 0.06f, rng.Range(0f, 1f));
            var tail = new MeshBuilder();                    // se redresse vers le bout
            tail.AddTube(new System.Collections.Generic.List<float3>
            {
                float3.zero,
                new float3(0.3f, -0.25f, -0.5f),
                new float3(0.55f, -0.38f, -0.95f)
            }, new System.Collections.Generic.List<float> { 0.06f, 0.05f, 0.04f }, 5);
            tail.AddSphere(new float3(0.55f, -0.38f, -1f), new float3(0.09f), 6, 4);   // touffe
            // The tail tube starts at the tail's own origin, placed at the back of the body. Its
            // points curve out along +x, so the tail hangs to one side.
            var tailPiece = Piece(animal, "Queue", tail.ToMesh("Queue de lion"), fur,
                new Vector3(0f, 0.5f, -0.95f), false);
            life.AddFlap(tailPiece, Vector3.up, 20f, 0.3f, rng.Range(0f, 1f));
            return animal;
        }
        /// <summary>
        /// Builds a hippo without legs, using a hide material from slot 9 and an inner material
        /// from slot 10. The whole body rocks slowly, and the ears and nostril, attached to the
        /// body, move with it.
        /// </summary>
        static Transform Hippo(Wildlife life, TrackTheme theme, Rng rng)
        {
            var hide = Slot(theme.DecorSecondary, 9);
            var inside = Slot(theme.DecorSecondary, 10);
            var animal = Animal(life, "Hippopotame", rng.Range(0.9f, 1.15f));
            var body = new MeshBuilder();
            // The body's centre is at y -0.2, so part of it lies below local ground level.
            body.AddEllipsoid(new float3(0f, -0.2f, 0f), new float3(0.9f, 0.55f, 1.5f),
                quaternion.identity, 12, 7);
            body.AddEllipsoid(new float3(0f, 0f, 1.45f), new float3(0.55f, 0.38f, 0.65f),
                quaternion.identity, 10, 6);                 // tête large, poussée en avant
            for (int side = -1; side <= 1; side += 2)        // yeux
                body.AddSphere(new float3(side * 0.25f, 0.35f, 1.25f), new float3(0.1f), 6, 4);
            var bodyPiece = Piece(animal, "Corps", body.ToMesh("Hippopotame"), hide);
            var oreilles = new MeshBuilder();                // petites oreilles rondes
            for (int side = -1; side <= 1; side += 2)
                oreilles.AddSphere(new float3(side * 0.3f, 0.38f, 1.05f),
                    new float3(0.08f, 0.1f, 0.05f), 6, 4);
            // The nostril sits in the ears builder, so it uses the inner material and not the
            // hide.
            oreilles.AddEllipsoid(new float3(0f, 0.05f, 2.02f), new float3(0.32f, 0.12f, 0.1f),
                quaternion.identity, 8, 4);                  // narine
            Piece(bodyPiece, "Oreilles", oreilles.ToMesh("Oreilles d'hippopotame"), inside,
                Vector3.zero, false);
            // The flap is on the body piece itself, so every part attached to it rocks together: a
            // 3 at a rate of 0.15.
            life.AddFlap(bodyPiece, Vector3.right, 3f, 0.15f, rng.Range(0f, 1f));
            return animal;
        }

        /// <summary>
        /// Adds one still wildebeest into the caller's builder, creating no GameObjects. Many of
        /// them can share one mesh, and the animal always faces +z.
        /// </summary>
        static void Wildebeest(MeshBuilder builder, float3 at, float scale)
        {
            // P scales each offset and moves it to at, so a wildebeest at scale 0.5 is half size
            // around its placement point.
            float3 P(float x, float y, float z) => at + new float3(x, y, z) * scale;
            // tronc, garrot haut, museau plongeant
            builder.AddEllipsoid(P(0f, 1.15f, 0f), new float3(0.38f, 0.45f, 0.95f) * scale,
                quaternion.identity, 8, 6);
            builder.AddEllipsoid(P(0f, 1.4f, 0.55f), new float3(0.33f, 0.4f, 0.4f) * scale,
                quaternion.identity, 8, 5);               // garrot
            builder.AddEllipsoid(P(0f, 1.1f, 1.05f), new float3(0.17f, 0.2f, 0.4f) * scale,
                quaternion.RotateX(0.9f), 8, 5);          // museau qui plonge
            // cornes, courbes et pointus vers l'avant
            for (int side = -1; side <= 1; side += 2)
            {
                builder.AddTube(new System.Collections.Generic.List<float3>
                {
                    P(side * 0.1f, 1.38f, 0.95f),
                    P(side * 0.35f, 1.45f, 1.00f),
                    P(side * 0.3f, 1.65f, 0.9f)
                }, new System.Collections.Generic.List<float>
                    { 0.04f * scale, 0.03f * scale, 0.01f }, 4);
                // Inside each side, leg takes -1 and 1, which gives front and rear legs at z ±0.6.
                // That makes four legs in total, running from 0.9 down to ground level.
                for (int leg = -1; leg <= 1; leg += 2)
                {
                    builder.AddTube(new System.Collections.Generic.List<float3>
                    {
                        P(side * 0.2f, 0.9f, leg * 0.6f),
                        P(side * 0.2f, 0f, leg * 0.62f)
                    }, new System.Collections.Generic.List<float>
                    { 0.07f * scale, 0.05f * scale }, 4);
                }
            }
        }

        /// <summary>
        /// Adds one still flamingo into the caller's builder, turned by yaw degrees about the
        /// vertical axis through at. Its size is fixed.
        /// </summary>
        static void Flamingo(MeshBuilder builder, float3 at, float yaw)
        {
            var turn = quaternion.RotateY(math.radians(yaw));
            // P rotates each offset by the yaw before adding at. The body ellipsoid also receives
            // the same turn, so every part faces the same way.
            float3 P(float x, float y, float z) => at + math.mul(turn, new float3(x, y, z));
            builder.AddEllipsoid(P(0f, 1.05f, 0f), new float3(0.2f, 0.18f, 0.36f),
                turn, 8, 5);                              // corps trapu
            builder.AddTube(new System.Collections.Generic.List<float3>
            {
                P(0f, 1.15f, 0.28f),                      // cou recourbé vers l'avant
                P(0f, 1.45f, 0.15f),
                P(0f, 1.6f, 0.32f),
                P(0f, 1.62f, 0.45f)                       // tête au bec baissé
            }, new System.Collections.Generic.List<float>
            { 0.05f, 0.04f, 0.04f, 0.035f }, 4);
            // Only one leg is built, set just under the body. The foot is pushed 0.02 forward.
            builder.AddTube(new System.Collections.Generic.List<float3>
            {
                P(0f, 0.9f, 0f),                          // une seule patte
                P(0f, 0f, 0.02f)
            }, new System.Collections.Generic.List<float> { 0.025f, 0.02f }, 4);
        }
    }
}
