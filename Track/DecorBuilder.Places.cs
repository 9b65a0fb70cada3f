/*
 * Builds the polar scenery around a track: frozen lakes, ice arches and prisms, trails of ice
 * blocks, snow mounds and capped spires, then a research station, a trapped icebreaker, igloos and
 * animated wildlife. Each placement draws from the shared rng and tests its spot against the track
 * centreline plus clearance and against Blocked. Most placements then add their footprint to
 * _blockers, so pieces placed earlier claim ground that later ones must avoid. Icefield runs first
 * and collects the lakes into leads, which Icebreaker and PolarAnimals later reuse for the ship's
 * berth and the orca loops. Static geometry is batched into a few MeshBuilders and emitted as few
 * meshes, while animals get their own transforms driven by one Wildlife component.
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
        // -------------------------------------------------------------
        // Monde polaire : banquise vivante, brise-glace coincé dedans,
        // station de manchots, igloos, colonie, phoque, orque, ours.
        // -------------------------------------------------------------

        private static void Icefield(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance)
        {
            // b collects only the block trails and is emitted with the primary decor colour; the
            // six builders from Builders are emitted by index with accent slots at the end.
            var b = new MeshBuilder();
            var take = Builders(6);
            // These names alias entries of take by index; index 2, shelves, is the one later
            // emitted without shadows.
            var glass = take[0]; var arches = take[1]; var shelves = take[2];
            var lands = take[3]; var bergs = take[4]; var fog = take[5];
            float3 up = new float3(0f, 1f, 0f);
            // A spot is usable when a circle of the given radius around it stays beyond clearance
            // from the centreline and Blocked reports no overlap.
            bool Free(float3 by, float radius)
            {
                return layout.DistanceToCenterline(by) > clearance + radius && !Blocked(by, radius);
            }
            // Near draws a spot through AnimalSpot with this layout, rng and clearance, between
            // the two given distances.
            float3 Near(float from, float to) => AnimalSpot(layout, rng, clearance, from, to);

            // ---- Lacs gelés : plaque plate bordée d'un anneau de blocs ----
            var leads = new List<(float3 at, float reach)>();
            // Up to 60 tries to place at most 5 lakes; a rejected try has already consumed its
            // position, size and flat draws.
            for (int finds = 0; finds < 60 && leads.Count < 5; finds++)
            {
                // The first two lakes are sought close to the track, the rest anywhere within
                // Margin * 0.6.
                float3 at = leads.Count < 2 ? Near(25f, 60f) : Anywhere(layout, rng, Margin * 0.6f);
                float size = rng.Range(14f, 30f);
                float flat = rng.Range(1.2f, 2f);
                // A lake needs its whole stretched radius, rim blocks included, plus clearance free
                // of the centreline and no blocker overlap, otherwise the try is wasted.
                if (!Free(at, size * flat * 1.1f + 1.7f)) continue;
                float3[] ring = new float3[20];
                float twist = rng.Range(0f, 6.3f);
                for (int k = 0; k < ring.Length; k++)
                {
                    // Twenty evenly spaced angles, 18 degrees apart, trace the lake outline.
                    float angle = k * 2f * PI / ring.Length;
                    // The wobble term 0.3 * sin * 0.5 spans ±0.15, so reach runs from 0.6 to 1.1
                    // times size; stretched by flat on x, that gives the 1.1 in the free-space
                    // test, and rim blocks pushed 0.8 outward with half their 1.8 depth add the
                    // 1.7. Example: size 20, flat 1.5 needs 20 * 1.5 * 1.1 + 1.7 = 34.7 clear.
                    float reach = size * (0.75f + 0.3f * sin(angle * 3f + twist) * 0.5f + rng.Range(0f, 0.2f));
                    float3 rim = new float3(cos(angle) * reach * flat, 0f, sin(angle) * reach);
                    // The outline is rotated about y by the same twist that phases the three-lobed
                    // wobble, and lifted 0.04 so the plate sits just above the ground.
                    ring[k] = at + mul(quaternion.RotateY(twist), rim) + up * 0.04f;
                }
                shelves.AddFlat(at + up * 0.04f, ring, 20f);
                for (int k = 0; k < ring.Length; k++)
                {
                    // The modulo closes the loop: for k = 19 the last edge joins back to ring[0].
                    var next = ring[(k + 1) % ring.Length];
                    // Horizontal unit vector from the lake centre toward this edge's midpoint,
                    // used to push the rim block outward; normalizesafe avoids a zero-length
                    // division.
                    float3 out_ = normalizesafe(new float3((ring[k] + next).x * 0.5f - at.x, 0f, (ring[k] + next).z * 0.5f - at.z));
                    float3 mid = (ring[k] + next) * 0.5f + out_ * 0.8f;
                    // Each block is the edge's chord plus 0.6 long, so neighbouring blocks overlap
                    // and the rim shows no gaps.
                    lands.AddBlock(mid + up * 0.1f, new float3(math.distance(ring[k], next) + 0.6f, 0.45f, 1.8f),
                        quaternion.LookRotationSafe(cross(up, out_), up));
                }
                // leads keeps the centre and the stretched radius size * flat, the same radius
                // reserved in _blockers; Icebreaker and the orca loops read these entries later.
                leads.Add((at, size * flat));
                _blockers.Add((at.xz, size * flat));
            }

            // ---- Arches et blocs de glace ----
            for (int a = 0; a < 26; a++)
            {
                float3 at = Anywhere(layout, rng, 153f);
                float bigness = rng.Range(10f, 26f);
                // Arches and prisms must sit 40 plus their own size beyond clearance; for bigness
                // 20 that is clearance + 60 from the centreline.
                if (layout.DistanceToCenterline(at) < clearance + 40f + bigness || Blocked(at, bigness)) continue;
                // A coin flip picks arch or prism, each about half the time.
                if (rng.Chance(0.5f))
                {
                    // Arche de glace.
                    float height = bigness * rng.Range(1.2f, 2.2f);
                    // Four control points rise from 2 below the spot to full height, the middle
                    // two nudged sideways by up to 2 and 3 units so the column leans and bends.
                    var leg = new List<float3>
                    {
                        at - up * 2f,
                        at + up * (height * 0.4f) + new float3(rng.Range(-2f, 2f), 0f, rng.Range(-2f, 2f)),
                        at + up * (height * 0.75f) + new float3(rng.Range(-3f, 3f), 0f, rng.Range(-3f, 3f)),
                        at + up * height,
                    };
                    // Radii pair one for one with the four points and taper from bigness to 0.5;
                    // with bigness 10 and a height factor of 2 the arch is 20 tall and 10 wide at
                    // the foot.
                    arches.AddTube(leg, new List<float> { bigness, bigness * 0.75f, bigness * 0.4f, 0.5f },
                        segments: 6, uvLength: 8f, up: new float3(rng.Range(-1f, 1f), 0f, 1f));
                }
                else
                {
                    // Bloc de glace en prisme.
                    var points = new float2[7];
                    for (int k = 0; k < points.Length; k++)
                    {
                        // Seven corners about 51 degrees apart, each jittered by up to 0.2 rad, at
                        // 1 to 1.6 times bigness, give an irregular outline.
                        float angle = k * 2f * PI / points.Length + rng.Range(-0.2f, 0.2f);
                        points[k] = new float2(cos(angle), sin(angle)) * bigness * rng.Range(1f, 1.6f);
                    }
                    // The prism starts 1 unit below the spot and rises 0.6 to 0.9 times bigness.
                    Prism(arches, at - up * 1f, points, height: bigness * rng.Range(0.6f, 0.9f));
                }
                // Both shapes reserve bigness * 1.4 around the spot, whichever branch ran.
                _blockers.Add((at.xz, bigness * 1.4f));
            }

            // ---- Traînées de blocs de glace alignés ----
            for (int sh = 0; sh < 22; sh++)
            {
                // 22 tries; each trail starts 2 to 40 out via Near and needs 6 units free.
                float3 start = Near(2f, 40f);
                if (!Free(start, 6f)) continue;
                float3 dir = normalizesafe(new float3(rng.Range(-1f, 1f), 0f, rng.Range(-1f, 1f)));
                // Twelve blocks step 1.4 apart along dir, from offset -8.4 to +7, so the trail
                // straddles start; each is jittered up to 0.8 on x and z.
                for (int k = 0; k < 12; k++)
                {
                    float3 seg = start + dir * ((k - 6) * 1.4f) + new float3(rng.Range(-0.8f, 0.8f), 0f, rng.Range(-0.8f, 0.8f));
                    float small = rng.Range(0.8f, 2.2f);
                    // Random proportions, any yaw and up to 0.6 rad tilt on x and z (radians, as
                    // Unity.Mathematics uses), raised by 0.3 of the block's size.
                    b.AddBlock(seg + up * (small * 0.3f), new float3(small * rng.Range(1f, 1.8f), small * rng.Range(0.4f, 0.9f), small),
                        quaternion.Euler(rng.Range(-0.6f, 0.6f), rng.Range(0f, 6.3f), rng.Range(-0.6f, 0.6f)));
                }
                // A 9 unit footprint at start covers the ±8.4 span of the trail.
                _blockers.Add((start.xz, 9f));
            }

            // ---- Congères aplaties semées sur la banquise ----
            for (int flower = 0; flower < 70; flower++)
            {
                // The first 40 mounds are sought near the track, the last 30 anywhere; mounds
                // register no blocker, so later pieces may overlap them.
                float3 at = flower < 40 ? Near(0f, 50f) : Anywhere(layout, rng, 136f);
                float big = rng.Range(2f, 6f);
                if (!Free(at, big)) continue;
                // A flattened ellipsoid, 1.6 by 0.45 by 1 times big, randomly yawed in degrees.
                fog.AddSphere(at, new float3(big * 1.6f, big * 0.45f, big), segments: 10, rings: 6, yaw: rng.Range(0f, 360f));
            }

            // ---- Grandes flèches de glace coiffées d'une boule ----
            for (int ribbon = 0; ribbon < 6; ribbon++)
            {
                float3 at = Anywhere(layout, rng, 153f);
                // Spires sit farthest out, beyond clearance + 70 with a 20 unit blocked test, from
                // only six tries.
                if (layout.DistanceToCenterline(at) < clearance + 70f || Blocked(at, 20f)) continue;
                float long_ = rng.Range(18f, 40f);
                // Three points from 2 below ground to height long_, radii 16, 9 and 1, so the
                // spire narrows to a point.
                bergs.AddTube(new List<float3> { at - up * 2f, at + up * (long_ * 0.5f), at + up * long_ },
                    new List<float> { 16f, 9f, 1f }, segments: 5, uvLength: 10f, up: new float3(1f, 0f, 0.3f));
                // The capping ball sits at 82 percent of the height, where the tube is already
                // thin.
                glass.AddSphere(at + up * (long_ * 0.82f), new float3(3f, 2f, 3f), segments: 6, rings: 4, yaw: 0f);
                _blockers.Add((at.xz, 18f));
            }

            Emit(root, "Glace", b, theme.DecorPrimary, ShadowCastingMode.On);
            for (int k = 0; k < take.Length; k++)
            {
                // Builders are named Banquise 1 to 6 and take accent slot k; only builder 2, the
                // flat lake plates, casts no shadow.
                Emit(root, $"Banquise {k + 1}", take[k], Slot(theme.DecorAccents, k),
                    k == 2 ? ShadowCastingMode.Off : ShadowCastingMode.On);
            }

            // These run after the field so they see its blockers; the station claims ground before
            // the ship, and the ship reads the lakes in leads.
            PolarStation(layout, theme, rng, root, clearance);
            Icebreaker(layout, theme, rng, root, clearance, leads);
            Igloos(layout, theme, rng, root, clearance);

            // One Wildlife component under root drives every animated animal; PolarAnimals parents
            // movers and flaps to it.
            var life = new GameObject("Animaux").AddComponent<Wildlife>();
            life.transform.SetParent(root, false);
            PolarAnimals(layout, theme, rng, life, root, clearance, leads);
        }

        /// <summary>La station : trois baraques sur pilotis, un dôme, un grand mât, des plots et une rangée de lampes.</summary>
        private static void PolarStation(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance)
        {
            // If NearestFreeSpot finds nothing, no station is built and no blocker is added.
            if (NearestFreeSpot(layout, rng, clearance + 16f, 26f) is not float3 field) return;
            var fabric = new MeshBuilder();   // murs et panneaux des lampes
            var roofs = new MeshBuilder();    // toits et dôme
            var metal = new MeshBuilder();    // pilotis, mâts, plots
            float3 up = new float3(0f, 1f, 0f);
            // facing comes from Towards for this spot; yaw turns it into degrees about y with 0
            // along +z, and across is the horizontal perpendicular the row is laid along.
            float3 facing = Towards(layout, field);
            float yaw = degrees(atan2(facing.x, facing.z));
            float3 across = cross(up, facing);

            // Trois baraques côte à côte, chacune sur quatre pilotis, toit plat.
            for (int row = -1; row <= 1; row++)
            {
                // Huts sit at -11, 0 and +11 along across.
                float3 base_ = field + across * (row * 11f);
                // Four pilings per hut at ±3.5 across and ±2.5 along facing, each 3 tall.
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int peg = -1; peg <= 1; peg += 2)
                    {
                        metal.AddCylinder(base_ + across * (side * 3.5f) + facing * (peg * 2.5f), 0.25f, 3f, segments: 6);
                    }
                }
                // Walls raised 3 and a roof slab 4 above them, 0.4 larger on x and z so it
                // overhangs; both turned by yaw.
                fabric.AddBox(base_ + up * 3f, new float3(9f, 4f, 6f), yaw, new float2(4f, 4f));
                roofs.AddBox(base_ + up * 7f, new float3(9.4f, 0.4f, 6.4f), yaw, new float2(4f, 4f));
            }

            // Dôme posé sur son socle au bout de la rangée.
            roofs.AddSphere(field + across * 22f + up * 6f, new float3(4.5f), segments: 14, rings: 9, yaw: 0f);
            // The dome's pedestal at +22 across, under the dome centred 6 up with radius 4.5.
            metal.AddCylinder(field + across * 22f, 1f, 3.5f, segments: 10);
            // Grand mât de l'autre côté.
            metal.AddCylinder(field - across * 20f, 0.3f, 22f, segments: 6);
            // Plots alignés en retrait.
            for (int plank = 0; plank < 3; plank++)
            {
                // Bollards at 8, 12 and 16 along -across, on the mast side, and 9 behind the row.
                metal.AddCylinder(field - across * (8f + plank * 4f) - facing * 9f, 1.6f, 3.2f, segments: 12);
            }
            // Rangée de lampes.
            for (int lamp = 0; lamp < 5; lamp++)
            {
                // lamp * 3 - 6 gives -6, -3, 0, 3 and 6 along across, 8 in front of the huts.
                float3 at = field + facing * 8f + across * (lamp * 3f - 6f);
                metal.AddCylinder(at, 0.06f, 3f, segments: 4);
                // Each panel hangs 2.4 up, 0.45 to the side of its pole, turned 90 degrees from
                // the huts.
                fabric.AddBox(at + up * 2.4f + across * 0.45f, new float3(0.9f, 0.55f, 0.04f), yaw + 90f, new float2(1f, 1f));
            }

            // The three station meshes use DecorSecondary slots 8, 9 and 10.
            Emit(root, "Station", fabric, Slot(theme.DecorSecondary, 8), ShadowCastingMode.On);
            Emit(root, "Station (toits)", roofs, Slot(theme.DecorSecondary, 9), ShadowCastingMode.On);
            Emit(root, "Station (métal)", metal, Slot(theme.DecorSecondary, 10), ShadowCastingMode.On);
            // 28 covers the farthest piece, the dome reaching 22 + 4.5 = 26.5 along across.
            _blockers.Add((field.xz, 28f));
        }

        /// <summary>Le brise-glace emprisonné : coque en pointe d'étrave, superstructure, cheminée, mâts.</summary>
        private static void Icebreaker(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance,
            List<(float3 at, float reach)> leads)
        {
            float3 up = new float3(0f, 1f, 0f);
            // Au bord d'un lac assez loin de la piste ; sinon posé sur la banquise.
            float3? berth = null;
            // The first lake whose centre lies more than clearance + reach + 30 from the
            // centreline wins; the berth is 0.4 reach along world +x from that centre.
            foreach (var (at, reach) in leads)
            {
                if (layout.DistanceToCenterline(at) > clearance + reach + 30f)
                {
                    berth = at + new float3(reach * 0.4f, 0f, 0f);
                    break;
                }
            }
            // The free-spot fallback runs only when no lake qualifies; if it also fails, no ship
            // is built.
            if (berth is null && NearestFreeSpot(layout, rng, clearance + 40f, 30f) is float3 pick) berth = pick;
            if (berth is not float3 mooring) return;

            var hull = new GameObject("Brise-glace").transform;
            hull.SetParent(root, false);
            // The ship sinks 1.5 below the mooring with a random heading and up to 4 degrees of
            // roll about z.
            hull.SetPositionAndRotation(mooring - up * 1.5f, Quaternion.Euler(0f, rng.Range(0f, 360f), rng.Range(-4f, 4f)));

            // Coque en pointe d'étrave.
            var body = new MeshBuilder();
            // Hull outline in local x,z: a 12 wide stern at z -26, widest at ±7 at z 8, closing to
            // the bow point at z 28, extruded 8 high, so 54 long.
            Prism(body, float3.zero, new[] { new float2(-6f, -26f), new float2(6f, -26f), new float2(7f, 8f),
                new float2(4f, 20f), new float2(0f, 28f), new float2(-4f, 20f), new float2(-7f, 8f) }, height: 8f);
            // Every piece is parented to hull, so the coordinates below are local and follow its
            // heading and roll.
            Piece(hull.transform, "Coque", body.ToMesh("Coque"), Slot(theme.DecorSecondary, 11));

            // Superstructure et timonerie.
            var deck = new MeshBuilder();
            // The superstructure starts at the hull's top, height 8, with the wheelhouse above it
            // at 15, both aft of centre.
            deck.AddBox(new float3(0f, 8f, -8f), new float3(11f, 7f, 14f), 0f, new float2(3f, 3f));
            deck.AddBox(new float3(0f, 15f, -5f), new float3(9f, 3.5f, 7f), 0f, new float2(3f, 3f));
            Piece(hull.transform, "Superstructure", deck.ToMesh("Superstructure"), Slot(theme.DecorSecondary, 12));

            // Cheminée, mât et sa plateforme.
            var stack = new MeshBuilder();
            stack.AddCylinder(new float3(0f, 15f, -14f), 1.8f, 7f);
            Piece(hull.transform, "Cheminée", stack.ToMesh("Cheminée"), Slot(theme.DecorSecondary, 13));
            var mast = new MeshBuilder();
            mast.AddCylinder(new float3(0f, 18.5f, -3f), 0.25f, 8f, segments: 6);
            // The platform shares the funnel's x,z at z -14, radius 1.85 against the funnel's 1.8,
            // set at height 22.
            mast.AddCylinder(new float3(0f, 22f, -14f), 1.85f, 0.8f);
            Piece(hull.transform, "Mât", mast.ToMesh("Mât"), Slot(theme.DecorSecondary, 14), shadows: false);

            // 32 exceeds the roughly 28 units from the pivot to the bow.
            _blockers.Add((mooring.xz, 32f));
        }

        private static void Igloos(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance)
        {
            var domes = new MeshBuilder();
            int placed = 0;
            // Up to 4 igloos from 40 tries, 4 to 30 out via AnimalSpot, needing 4 beyond clearance
            // and 5 unblocked.
            for (int seek = 0; seek < 40 && placed < 4; seek++)
            {
                float3 at = AnimalSpot(layout, rng, clearance, 4f, 30f);
                if (layout.DistanceToCenterline(at) < clearance + 4f || Blocked(at, 5f)) continue;
                float big = rng.Range(2.4f, 3.2f);
                domes.AddSphere(at, new float3(big, big * 0.95f, big), segments: 14, rings: 8, yaw: 0f);
                float3 face = Towards(layout, at);
                // The entrance tunnel sits big + 0.4 out along the Towards direction so it juts
                // from the dome wall, its long 1.4 axis yawed the same way.
                domes.AddSphere(at + face * (big + 0.4f), new float3(0.9f, 0.9f, 1.4f), segments: 10, rings: 6,
                    yaw: degrees(atan2(face.x, face.z)));
                _blockers.Add((at.xz, big + 3f));
                placed++;
            }
            // All igloos share one mesh in DecorSecondary slot 16.
            Emit(root, "Igloos", domes, Slot(theme.DecorSecondary, 16), ShadowCastingMode.On);
        }

        private static void PolarAnimals(TrackLayout layout, TrackTheme theme, Rng rng, Wildlife life, Transform root,
            float clearance, List<(float3 at, float reach)> leads)
        {
            float3 up = new float3(0f, 1f, 0f);
            // The three penguin meshes are built once at scale 1 and shared by every walker and,
            // through Combine, by every colony.
            var (penguinBody, penguinBeak, penguinDark) = Herd.PenguinMeshes(1f);

            // Trajet en boucle loin de la piste, vérifié sur tout son tour.
            Wildlife.Route? Walk(float size, float radiusFrom, float radiusTo, float speed, float near)
            {
                // Up to 30 candidate loops; if none passes, null is returned and callers skip that
                // animal.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    // The outer radius and 10 more are added to near for the centre distance, so
                    // wider loops are drawn farther out.
                    float3 center = AnimalSpot(layout, rng, clearance, near + radiusTo, near + radiusTo + 10f);
                    var route = new Wildlife.Route
                    {
                        Center = center,
                        Radii = new float2(rng.Range(radiusFrom, radiusTo), rng.Range(radiusFrom, radiusTo) * 0.6f),
                        Yaw = rng.Range(0f, 6.3f),
                        Speed = speed,
                        Phase = rng.Range(0f, 6.3f),
                        Direction = rng.Chance(0.5f) ? 1f : -1f,
                    };
                    bool clear = true;
                    // At is sampled at 24 values spaced π/12 apart, 0 through 23π/12; the first
                    // sample too close to the centreline or blocked rejects the loop.
                    for (int step = 0; step < 24 && clear; step++)
                    {
                        float3 point = route.At(step * PI / 12f);
                        clear = layout.DistanceToCenterline(point) > clearance + size && !Blocked(point, size);
                    }
                    // Accepted loops register no blocker.
                    if (clear) return route;
                }
                return null;
            }

            // Un manchot animé : le pivot enfant porte le dandinement.
            Transform Penguin(string name, float scale)
            {
                // AddMover drives this outer transform; the child Dandine, created first so
                // GetChild(0) returns it, holds all three meshes and receives the flap.
                var bird = new GameObject(name).transform;
                bird.SetParent(life.transform, false);
                bird.localScale = Vector3.one * scale;
                var waddle = new GameObject("Dandine").transform;
                waddle.SetParent(bird, false);
                Piece(waddle, "Livrée", penguinBody, Slot(theme.DecorSecondary, 0));
                Piece(waddle, "Bec", penguinBeak, Slot(theme.DecorSecondary, 1), shadows: false);
                Piece(waddle, "Nageoires", penguinDark, Slot(theme.DecorSecondary, 2), shadows: false);
                return bird;
            }

            var chicks = new MeshBuilder();

            // Colonie : des poignées de manchots figées, serrées les unes contre les autres, avec
            // çà et là un poussin assis à leurs pieds — purement décoratif, personne ne bouge.
            for (int blob = 0; blob < 7; blob++)
            {
                // Seven colonies, the first five sought near the track.
                float3 at = blob < 5 ? AnimalSpot(layout, rng, clearance, 3f, 30f) : Anywhere(layout, rng, Margin * 0.6f);
                if (layout.DistanceToCenterline(at) < clearance + 6f || Blocked(at, 8f)) continue;
                var backs = new List<Matrix4x4>();
                // Each colony has 25 plus NextInt(35) adults.
                int count = 25 + rng.NextInt(35);
                for (int k = 0; k < count; k++)
                {
                    float angle = rng.Range(0f, 6.3f);
                    // The square root of a uniform draw spreads birds evenly over the radius 9
                    // disc instead of crowding the middle; z is squashed by 0.7 for an oval
                    // huddle.
                    float spread = sqrt(rng.NextFloat()) * 9f;
                    float3 spot = at + new float3(cos(angle) * spread, 0f, sin(angle) * spread * 0.7f);
                    // Slight pitch, any heading and a scale of 0.9 to 1.15.
                    var pose = Matrix4x4.TRS(spot, Quaternion.Euler(rng.Range(-5f, 5f), rng.Range(0f, 360f), 0f),
                        Vector3.one * rng.Range(0.9f, 1.15f));
                    backs.Add(pose);
                    // About 18 percent of adults get a chick within 0.6: body sphere at 0.32
                    // height, head at 0.68.
                    if (rng.Chance(0.18f))
                    {
                        float3 chick = spot + new float3(rng.Range(-0.6f, 0.6f), 0f, rng.Range(-0.6f, 0.6f));
                        chicks.AddSphere(chick + up * 0.32f, new float3(0.22f, 0.3f, 0.22f), segments: 8, rings: 6, yaw: 0f);
                        chicks.AddSphere(chick + up * 0.68f, new float3(0.14f), segments: 8, rings: 5, yaw: 0f);
                    }
                }
                var colony = new GameObject("Colonie de manchots").transform;
                colony.SetParent(root, false);
                // Each colony is three pieces built by combining a shared mesh with the pose list,
                // so dozens of birds cost three meshes.
                Piece(colony.transform, "Livrées", Combine(penguinBody, backs), Slot(theme.DecorSecondary, 0));
                Piece(colony.transform, "Becs", Combine(penguinBeak, backs), Slot(theme.DecorSecondary, 1), shadows: false);
                Piece(colony.transform, "Nageoires", Combine(penguinDark, backs), Slot(theme.DecorSecondary, 2), shadows: false);
                // 11 reserves a little beyond the spread of 9.
                _blockers.Add((at.xz, 11f));
            }
            // Chicks from every colony go into one mesh, emitted after the loop.
            Emit(root, "Poussins", chicks, Slot(theme.DecorSecondary, 3), ShadowCastingMode.On);

            // Parade : des files de manchots qui tournent en boucle en se dandinant.
            for (int route = 0; route < 5; route++)
            {
                // Parade loops: size 2, radii 12 to 30, speed 0.9, near 2.
                var walk = Walk(2f, 12f, 30f, 0.9f, near: 2f);
                if (walk is null) continue;
                for (int walker = 0; walker < 6; walker++)
                {
                    var part = Penguin("Manchot", rng.Range(0.95f, 1.1f));
                    // Route is a value type, as the Nullable Value shows, so own is a copy and
                    // shifting its phase leaves walk untouched for the next walker.
                    var own = walk.Value;
                    own.Phase += walker * 0.07f;    // ils ne marchent pas au même pas
                    life.AddMover(part, own);
                    // The flap swings the child pivot 9 degrees about forward at 1.6 Hz, each
                    // walker 0.31 later in phase.
                    life.AddFlap(part.GetChild(0), Vector3.forward, degrees: 9f, hertz: 1.6f, phase: walker * 0.31f);
                }
            }
            // Glissades sur le ventre : des manchots couchés qui filent vite sur leur boucle.
            for (int slide = 0; slide < 6; slide++)
            {
                // Sliding loops are larger, radii 15 to 35, and run at 4.5 against the walkers'
                // 0.9.
                var speedway = Walk(2f, 15f, 35f, 4.5f, near: 3f);
                if (speedway is null) continue;
                var belly = Penguin("Manchot qui glisse", 1f);
                var flop = belly.GetChild(0);
                // Corps couché vers l'avant.
                flop.localRotation = Quaternion.Euler(80f, 0f, 0f);
                // The pivot, rotated 80 degrees, is raised 0.3 and moved 0.5 forward; its flap
                // then sways it about up at 0.8 Hz.
                flop.localPosition = new Vector3(0f, 0.3f, 0.5f);
                life.AddMover(belly, speedway.Value);
                life.AddFlap(flop, Vector3.up, degrees: 6f, hertz: 0.8f, phase: rng.Range(0f, 1f));
            }

            // Phoques couchés sur la glace, la tête se dresse de temps en temps.
            for (int seal = 0; seal < 10; seal++)
            {
                // Up to ten seals, the first six sought near the track.
                float3 at = seal < 6 ? AnimalSpot(layout, rng, clearance, 2f, 30f) : Anywhere(layout, rng, Margin * 0.6f);
                if (layout.DistanceToCenterline(at) < clearance + 3f || Blocked(at, 3f)) continue;
                var part = new GameObject("Phoque").transform;
                part.SetParent(life.transform, false);
                part.SetPositionAndRotation(at, Quaternion.Euler(0f, rng.Range(0f, 360f), 0f));
                var body = new MeshBuilder();
                body.AddEllipsoid(new float3(0f, 0.32f, 0f), new float3(0.45f, 0.35f, 1.1f), quaternion.identity, 12, 7);
                // A flattened tail ellipsoid sits behind the body at z -1.2.
                body.AddEllipsoid(new float3(0f, 0.15f, -1.2f), new float3(0.35f, 0.08f, 0.3f), quaternion.identity, 8, 4);
                Piece(part.transform, "Corps", body.ToMesh("Phoque"), Slot(theme.DecorSecondary, 4));
                var head = new MeshBuilder();
                head.AddSphere(new float3(0f, 0.15f, 0.35f), new float3(0.28f, 0.26f, 0.32f), 10, 7, 0f);
                head.AddSphere(new float3(0.1f, 0.25f, 0.6f), new float3(0.05f), 5, 3, 0f);
                head.AddSphere(new float3(-0.1f, 0.25f, 0.6f), new float3(0.05f), 5, 3, 0f);
                // The head is a separate piece pivoting at (0, 0.4, 0.85), so its flap of -14
                // degrees about right at 0.15 Hz moves only the head.
                var skull = Piece(part.transform, "Tête", head.ToMesh("Tête de phoque"), Slot(theme.DecorSecondary, 4),
                    new Vector3(0f, 0.4f, 0.85f));
                life.AddFlap(skull, Vector3.right, degrees: -14f, hertz: 0.15f, phase: rng.Range(0f, 1f));
                _blockers.Add((at.xz, 3f));
            }

            // Orques : nagent en rond dans les grands lacs, dos noir et taches blanches.
            foreach (var (at, reach) in leads)
            {
                // Only lakes with a stretched radius of at least 18 get orcas, two each.
                if (reach < 18f) continue;
                for (int whale = 0; whale < 2; whale++)
                {
                    var shape = new GameObject("Orque").transform;
                    shape.SetParent(life.transform, false);
                    var body = new MeshBuilder();
                    body.AddEllipsoid(float3.zero, new float3(0.9f, 0.9f, 3.2f), quaternion.identity, 12, 7);
                    // The dorsal fin is a single two-sided triangle standing on the body's top.
                    body.AddTriangle(new float3(0f, 0.7f, 0.2f), new float3(0f, 2.6f, -0.6f), new float3(0f, 0.7f, -1f), twoSided: true);
                    Piece(shape.transform, "Corps", body.ToMesh("Orque"), Slot(theme.DecorSecondary, 5), shadows: false);
                    var spots = new MeshBuilder();
                    spots.AddEllipsoid(new float3(0.55f, 0.35f, 1.6f), new float3(0.38f, 0.22f, 0.5f), quaternion.identity, 8, 5);
                    spots.AddEllipsoid(new float3(-0.55f, 0.35f, 1.6f), new float3(0.38f, 0.22f, 0.5f), quaternion.identity, 8, 5);
                    Piece(shape.transform, "Taches", spots.ToMesh("Taches d'orque"), Slot(theme.DecorSecondary, 6), shadows: false);
                    // Radii of 0.45 and 0.3 reach keep the loop inside the lake; phases 3.1 apart,
                    // close to π, put the pair on opposite sides.
                    life.AddMover(shape.transform, new Wildlife.Route
                    {
                        Center = at, Radii = new float2(reach * 0.45f, reach * 0.3f),
                        Height = -0.6f, Rise = 0.9f, Speed = 5f, Phase = whale * 3.1f, Direction = 1f,
                    });
                }
            }

            // Grand tour de l'ours polaire, loin de la piste.
            var bear = Walk(4f, 30f, 60f, 1.1f, near: 45f);
            // Bear loop: size 4, radii 30 to 60 and near 45, so it runs far from the track; if all
            // 30 tries fail there is no bear.
            if (bear is not null)
            {
                var walk = new GameObject("Ours polaire").transform;
                walk.SetParent(life.transform, false);
                // coat is shared by the body and the legs.
                var coat = Slot(theme.DecorSecondary, 7);
                var fur = new MeshBuilder();
                fur.AddEllipsoid(new float3(0f, 1.25f, 0f), new float3(0.75f, 0.75f, 1.35f), quaternion.identity, 12, 8);
                fur.AddEllipsoid(new float3(0f, 1.25f, 1.45f), new float3(0.38f, 0.38f, 0.55f),
                    quaternion.RotateX(0.25f), 10, 7);
                fur.AddSphere(new float3(0.22f, 1.55f, 1.25f), new float3(0.1f), 6, 4, 0f);
                fur.AddSphere(new float3(-0.22f, 1.55f, 1.25f), new float3(0.1f), 6, 4, 0f);
                Piece(walk.transform, "Corps", fur.ToMesh("Ours"), coat);
                var snout = new MeshBuilder();
                snout.AddSphere(new float3(0f, 1.2f, 2f), new float3(0.08f), 6, 4, 0f);
                // The nose uses slot 14, the same slot as the icebreaker's mast.
                Piece(walk.transform, "Truffe", snout.ToMesh("Truffe"), Slot(theme.DecorSecondary, 14), shadows: false);
                // Legs gets life, the coat material and a speed of 1.1, equal to the route speed
                // given to Walk.
                Legs(life, walk.transform, coat, null, halfWidth: 0.42f, front: 0.8f, rear: -0.8f,
                    hipHeight: 0.85f, length: 0.85f, radius: 0.2f, speed: 1.1f, stride: 1f);
                life.AddMover(walk.transform, bear.Value);
            }
        }
    }
}
