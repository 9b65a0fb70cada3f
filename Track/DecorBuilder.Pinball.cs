/*
 * Builds a pinball-machine decor around a track: a walled cabinet around the layout bounds, a
 * backglass, two animated flippers with slingshots, a plunger, bumper clusters with orbiting steel
 * balls, target rows, wire ramps, rubber posts and floor inserts. Static geometry is collected
 * into MeshBuilder batches grouped by material and emitted together at the end, apart from the
 * backglass, which is emitted as soon as it is built. Moving parts such as flippers, bumper caps
 * and balls get their own GameObjects under root, each with an animation component. Random
 * placements draw candidate spots, accept them with the local Free test, and record each accepted
 * footprint in _blockers as an xz centre plus a radius.
 */
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Track
{
    public static partial class DecorBuilder
    {
        // Décor « flipper » : caisse, fronton, batteurs, bumpers, billes d'acier, cibles et rampes.
        private static void Pinball(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance, float wallOffset)
        {
            // Accepts a spot only if its horizontal footprint clears the track by clearance plus
            // radius and Blocked also rejects nothing there; it captures layout and clearance from
            // the enclosing call.
            bool Free(float3 position, float radius)
            {
                return layout.DistanceToCenterline(position) > clearance + radius && !Blocked(position, radius);
            }

            var cabinet = new MeshBuilder();
            var chrome = new MeshBuilder();
            // Arrays of builders let alternating or randomly chosen pieces take different material
            // slots: two for bumper skirts, two for targets and four for floor inserts.
            MeshBuilder[] skirts = Builders(2);
            MeshBuilder[] targets = Builders(2);
            var rubber = new MeshBuilder();
            var launchers = new MeshBuilder();
            MeshBuilder[] inserts = Builders(4);
            var hole = new MeshBuilder();
            var bulbs = new MeshBuilder();

            float2 min = default, max = default;
            layout.Bounds(ref min, ref max);
            var center = new float3((min.x + max.x) * 0.5f, 0f, (min.y + max.y) * 0.5f);
            var up = new float3(0f, 1f, 0f);
            var unit = new float2(1f, 1f);

            // Parois de la caisse autour de toute la piste.
            float left = min.x - 95f;
            float right = max.x + 95f;
            // The near side gets 60.2 more margin than the other sides to leave room for the drain
            // and flippers; with min.y = 0, near is -155.2.
            float near = min.y - 60f - 95.200005f;
            float far = max.y + 95f;
            var corners = new[]
            {
                new float2(left, near), new float2(right, near), new float2(right, far), new float2(left, far)
            };

            for (int side = 0; side < 4; side++)
            {
                float2 from = corners[side];
                float2 to = corners[(side + 1) % 4];
                // The extra 8 lengthens each wall by 4 at both ends, matching the 8-thick walls so
                // neighbouring walls overlap at the corners instead of leaving a gap.
                float length = math.distance(from, to) + 8f;
                float3 along = new float3(to.x - from.x, 0f, to.y - from.y) / math.distance(from, to);
                // The normal is the wall direction turned a quarter turn in the ground plane. For
                // the first side, along is (1,0,0), the normal is (0,0,1) and yaw = atan2(0,1) = 0
                // degrees.
                var normal = new float3(-along.z, 0f, along.x);
                float yaw = math.degrees(math.atan2(normal.x, normal.z));
                var middle = new float3((from.x + to.x) * 0.5f, 0f, (from.y + to.y) * 0.5f);
                cabinet.AddBox(middle, new float3(length, 45f, 8f), yaw, new float2(90f, 45f), float2.zero, null);
                // A thin chrome strip, slightly deeper than the wall, caps each wall at the wall's
                // 45 height.
                chrome.AddBox(middle + up * 45f, new float3(length, 1.6f, 9.5f), yaw, unit, float2.zero, null);
                _blockers.Add((new float2(middle.x, middle.z), 6f));
            }

            // Fronton au fond de la caisse.
            float glassWidth = (right - left) * 0.8f;
            float glassHeight = glassWidth * 0.5f;
            // The backbox sits 14 beyond the far wall. Subtracting up * 45 * 0.6 on the next line
            // brings its box centre back to ground height.
            var backbox = new float3(center.x, 27.000002f, far + 8f + 6f);
            cabinet.AddBox(backbox - up * 45f * 0.6f, new float3(glassWidth + 12f, 27.000002f + glassHeight + 12f, 10f), 0f, unit, float2.zero, null);
            float halfWidth = glassWidth * 0.5f;
            // The glass plane sits 5.2 toward the track from the backbox centre, 0.2 more than
            // half the box's 10 depth. Its normal (0,0,-1) faces the track, and u grows with x
            // across the four corners.
            float glassZ = backbox.z - 5.2f;
            float glassBottom = 33f;
            var glass = new MeshBuilder();
            glass.AddPanel(
                new float3(center.x + halfWidth, glassBottom, glassZ),
                new float3(center.x - halfWidth, glassBottom, glassZ),
                new float3(center.x - halfWidth, glassBottom + glassHeight, glassZ),
                new float3(center.x + halfWidth, glassBottom + glassHeight, glassZ),
                new float3(0f, 0f, -1f),
                new float2(1f, 0f), new float2(0f, 0f), new float2(0f, 1f), new float2(1f, 1f));
            Emit(root, "Fronton", glass, Slot(theme.DecorSecondary, 0), ShadowCastingMode.Off);

            // Trou d'évacuation entre les batteurs.
            var drain = new float3(center.x, 0f, near + 71.4f);
            // The drain is a 37.4 by 20.4 ellipse with 24 outline points, lifted 0.03 so it sits
            // just above the ground.
            hole.AddFlat(drain + up * 0.03f, Ellipse(drain + up * 0.03f, 37.4f, 20.400002f, 24), 6f);

            // hand is -1 for the left flipper and +1 for the right one; it mirrors every x offset
            // and angle below.
            for (int hand = -1; hand <= 1; hand += 2)
            {
                // Each pivot is 85 to the side of the drain centre and 23.8 beyond it toward the
                // far wall.
                float3 pivot = drain + new float3(hand * 50f * 1.7f, 0f, 23.800001f);
                Transform flipper = new GameObject(hand < 0 ? "Batteur gauche" : "Batteur droit").transform;
                flipper.SetParent(root, false);
                flipper.position = pivot;

                // The bat is built in the flipper's local space around the origin, so its meshes
                // follow the flipper transform placed at the pivot.
                var body = new MeshBuilder();
                var band = new MeshBuilder();
                for (int step = 0; step < 6; step++)
                {
                    float f = step / 6f;
                    float depth = math.lerp(9f, 4.5f, f) * 1.7f;
                    // Segments run from the pivot toward the centre, tapering. For the left bat
                    // (hand -1), step 0 is at offset 5.61 with depth 15.3, and step 5 is at 62.28
                    // with depth 8.925.
                    float offset = -hand * (f * 40f + 3.3f) * 1.7f;
                    body.AddBox(new float3(offset, 0f, 0f), new float3(11.900001f, 8.5f, depth), 0f, unit, float2.zero, null);
                    // The rubber band is slightly wider and deeper than the body and raised 2.04,
                    // so it shows as a rim around the bat.
                    band.AddBox(new float3(offset, 2.0400002f, 0f), new float3(12.24f, 4.0800004f, depth + 0.6f), 0f, unit, float2.zero, null);
                }
                body.AddCylinder(float3.zero, 8.5f, 9.18f, 16, null);
                RoadObjectBuilder.Part(flipper, "Corps", body.ToMesh("Batteur"), Slot(theme.DecorSecondary, 1));
                RoadObjectBuilder.Part(flipper, "Caoutchouc", band.ToMesh("Caoutchouc du batteur"), Slot(theme.DecorSecondary, 2));

                var bat = flipper.gameObject.AddComponent<FlipperBat>();
                // Rest and Raised are mirrored between the two bats: the left bat rests at -25 and
                // raises to 25, and the right bat does the opposite.
                bat.Rest = hand * 25f;
                bat.Raised = -hand * 25f;
                bat.Period = rng.Range(2.6f, 4.2f);
                bat.Phase = rng.Range(0f, 3f);
                // A 76.5 radius covers the farthest segment, whose centre is 62.28 out and whose
                // half width is 5.95, with margin to spare.
                _blockers.Add((pivot.xz, 76.5f));

                // Lance-billes au-dessus de chaque batteur.
                float3 slingFoot = pivot + new float3(hand * 14f * 1.7f, 0f, 13.6f);
                float3 sling = slingFoot + new float3(hand * 7f * 1.7f, 0f, 18.7f);
                if (Free(sling, 27.2f))
                {
                    // The triangle has legs of hand * 23.8 along x and 37.4 along z, is 6.8 high,
                    // and its right angle is at the far outer corner.
                    Prism(launchers, slingFoot, new[]
                    {
                        new float2(0f, 0f), new float2(hand * 14f * 1.7f, 0f), new float2(hand * 14f * 1.7f, 37.4f)
                    }, 6.8f);
                    rubber.AddBox(sling, new float3(2.0400002f, 7.4800005f, 44.2f), hand * -32f, unit, float2.zero, null);
                    _blockers.Add((sling.xz, 27.2f));
                }
            }

            // Lanceur à ressort dans le coin.
            var plunger = new float3(right - 22f, 0f, near + 20f);
            for (int coil = 0; coil < 10; coil++)
            {
                // Ten chrome rings spaced 2.6 apart along z form the spring, spanning z offsets 0
                // to 23.4.
                chrome.AddCylinder(plunger + new float3(0f, 2.5f, coil * 2.6f), 2.6f, 0.5f, 14, null);
            }
            chrome.AddBox(plunger + new float3(0f, 2.5f, 20f), new float3(1.6f, 1.6f, 34f), 0f, unit, float2.zero, null);
            rubber.AddSphere(plunger + new float3(0f, 3.3f, -3f), new float3(4f, 4f, 4f), 14, 9, 0f);
            _blockers.Add((plunger.xz, 25f));

            // Groupes de trois bumpers, chacun avec une bille d'acier qui tourne autour.
            var balls = new GameObject("Boules d'acier").AddComponent<RollingSteelBalls>();
            balls.transform.SetParent(root, false);
            var ballBuilder = new MeshBuilder();
            // One unit sphere mesh is shared by every ball. Each ball gets its size from its
            // transform's localScale.
            ballBuilder.AddSphere(float3.zero, new float3(1f, 1f, 1f), 20, 14, 0f);
            Mesh ballMesh = ballBuilder.ToMesh("Boule d'acier");

            int clusters = 0;
            // Up to 400 tries, stopping at 4 clusters, so fewer than 4 appear if free spots are
            // scarce.
            for (int attempt = 0; attempt < 400 && clusters < 4; attempt++)
            {
                float3 spot = Anywhere(layout, rng, 40f);
                if (Free(spot, 51f))
                {
                    clusters++;
                    for (int j = 0; j < 3; j++)
                    {
                        // The three bumpers sit 120 degrees apart, each jittered by up to 0.4
                        // radians, on a circle of radius 16.5 around the spot.
                        float angle = j * 2f * Mathf.PI / 3f + rng.Range(0f, 0.4f);
                        float3 bumper = spot + new float3(math.cos(angle), 0f, math.sin(angle)) * 11f * 1.5f;
                        rubber.AddCylinder(bumper, 8.4f, 1.8000001f, 18, null);
                        // Skirts alternate by j % 2, so the first and third bumpers share builder
                        // 0 and the second uses builder 1.
                        skirts[j % 2].AddCylinder(bumper + up * 1.2f * 1.5f, 9.299999f, 1.05f, 18, null);
                        chrome.AddCylinder(bumper + up * 1.9f * 1.5f, 1.5f, 4.8f, 10, null);

                        // Each cap is its own object so that a BumperPulse, with its own random
                        // period and phase, can act on it alone.
                        Transform cap = new GameObject("Bumper").transform;
                        cap.SetParent(root, false);
                        cap.position = bumper + up * 4.2f * 1.5f;
                        var capBuilder = new MeshBuilder();
                        capBuilder.AddCylinder(float3.zero, 7.5f, 2.1f, 18, null);
                        RoadObjectBuilder.Part(cap, "Chapeau", capBuilder.ToMesh("Chapeau de bumper"), Slot(theme.DecorAccents, 1));
                        var pulse = cap.gameObject.AddComponent<BumperPulse>();
                        pulse.Period = rng.Range(1.1f, 2.2f);
                        pulse.Phase = rng.Range(0f, 2f);

                        bulbs.AddSphere(bumper + up * 6f * 1.5f, new float3(0.9f, 0.9f, 0.9f) * 1.5f, 10, 6, 0f);
                    }

                    // The orbit radius ranges from 28.5 to 36. The blocker radius is orbit + size
                    // + 4; for example, orbit 30 and size 5 give 39, which stays under the 51
                    // cleared by Free.
                    float orbit = rng.Range(19f, 24f) * 1.5f;
                    float size = rng.Range(4.5f, 6f);
                    Transform ball = new GameObject("Boule").transform;
                    ball.SetParent(balls.transform, false);
                    ball.localScale = Vector3.one * size;
                    RoadObjectBuilder.Part(ball, "Acier", ballMesh, Slot(theme.DecorAccents, 0));
                    balls.Add(ball, spot, orbit, size, rng.Range(14f, 22f), rng.Range(0f, 6.3f));
                    _blockers.Add((spot.xz, orbit + size + 4f));
                }
            }

            // Rangée de cibles tournée vers la piste.
            for (int attempt = 0; attempt < 200; attempt++)
            {
                float3 spot = Anywhere(layout, rng, 30f);
                if (Free(spot, 14f))
                {
                    float3 facing = Towards(layout, spot);
                    // across is horizontal and perpendicular to facing, so the five targets line
                    // up side by side facing the same way.
                    float3 across = math.cross(up, facing);
                    float yaw = math.degrees(math.atan2(facing.x, facing.z));
                    for (int k = -2; k <= 2; k++)
                    {
                        float3 target = spot + across * k * 3.6f;
                        // Five targets spaced 3.6 span 14.4. (k + 2) % 2 puts k = -2, 0 and 2 in
                        // builder 0, and k = -1 and 1 in builder 1; each gets a chrome base 0.8
                        // behind it.
                        targets[(k + 2) % 2].AddBox(target, new float3(3f, 5f, 0.8f), yaw, unit, float2.zero, null);
                        chrome.AddBox(target - facing * 0.8f, new float3(3.2f, 1f, 1.6f), yaw, unit, float2.zero, null);
                    }
                    _blockers.Add((spot.xz, 12f));
                    if (rng.Chance(0.4f))
                    {
                        break;
                    }
                }
            }

            // Rampes en fil : un demi-cercle de deux rails sur poteaux.
            for (int ramp = 0; ramp < 2; ramp++)
            {
                // Each of the two ramps gets up to 120 tries, and the loop stops at its first
                // success.
                for (int attempt = 0; attempt < 120; attempt++)
                {
                    float3 hub = Anywhere(layout, rng, 50f);
                    if (Free(hub, 30f))
                    {
                        float radius = rng.Range(18f, 26f);
                        float start = rng.Range(0f, 6.3f);
                        for (int s = 0; s <= 16; s++)
                        {
                            // Seventeen points in steps of pi/16 cover exactly half a circle
                            // starting at a random angle.
                            float angle = start + s * Mathf.PI / 16f;
                            float3 point = hub + new float3(math.cos(angle), 0f, math.sin(angle)) * radius;
                            var tangent = new float3(-math.sin(angle), 0f, math.cos(angle));
                            float yaw = math.degrees(math.atan2(tangent.x, tangent.z));
                            // Each rail piece is the arc length of one step plus 0.3 of overlap.
                            // For a radius of 20, this is 3.93 + 0.3, or about 4.23.
                            float piece = radius * Mathf.PI / 16f + 0.3f;
                            for (int rail = -1; rail <= 1; rail += 2)
                            {
                                var outward = new float3(math.cos(angle), 0f, math.sin(angle));
                                // The two rails sit 1.6 inside and 1.6 outside the arc, at height
                                // 10.
                                chrome.AddBox(point + outward * rail * 1.6f + up * 10f, new float3(0.35f, 0.35f, piece), yaw, unit, float2.zero, null);
                            }
                            // Posts stand at s = 0, 4, 8, 12 and 16, giving five posts of height
                            // 10 that hold up the rails.
                            if (s % 4 == 0)
                            {
                                chrome.AddCylinder(point, 0.3f, 10f, 8, null);
                            }
                        }
                        _blockers.Add((hub.xz, radius + 4f));
                        break;
                    }
                }
            }

            // Petits poteaux à caoutchouc.
            for (int attempt = 0; attempt < 70; attempt++)
            {
                float3 spot = Anywhere(layout, rng, 30f);
                if (Free(spot, 3f))
                {
                    chrome.AddCylinder(spot, 0.5f, 3f, 10, null);
                    rubber.AddCylinder(spot + up * 1f, 1.3f, 0.9f, 14, null);
                }
            }

            // Inserts lumineux au sol, près de la piste.
            for (int attempt = 0; attempt < 140; attempt++)
            {
                float3 spot = Anywhere(layout, rng, 20f);
                float distance = layout.DistanceToCenterline(spot);
                // Inserts are kept to a band from 2 to 40 beyond the clearance, so they stay close
                // to the track without touching it.
                if (distance < clearance + 2f || distance > clearance + 40f || Blocked(spot, 3f))
                {
                    continue;
                }

                float size = rng.Range(1.6f, 3.2f);
                MeshBuilder insert = inserts[rng.NextInt(inserts.Length)];
                float3 floor = spot + up * 0.04f;
                if (rng.Chance(0.4f))
                {
                    float3 facing = Towards(layout, spot);
                    float3 across = math.cross(up, facing);
                    // The quad's corners are the left side, a tip 1.8 * size ahead, the right side
                    // and a notch 0.6 * size ahead, making a chevron that points along facing.
                    insert.AddPanel(floor - across * size, floor + facing * size * 1.8f, floor + across * size, floor + facing * size * 0.6f, up, unit);
                }
                else
                {
                    insert.AddFlat(floor, Ellipse(floor, size, size, 16), 4f);
                }
            }

            // Material slot indices keep the batches apart: accents 0 for chrome and balls, 1 for
            // caps, 2-3 for skirts, 4-5 for targets, 6 for rubber, 7 for launchers and 8-11 for
            // inserts. Secondary slots 0-3 go to the glass, bat body, bat rubber and hole.
            Emit(root, "Caisse", cabinet, theme.DecorPrimary, ShadowCastingMode.On);
            Emit(root, "Chrome", chrome, Slot(theme.DecorAccents, 0), ShadowCastingMode.On);
            for (int j = 0; j < skirts.Length; j++)
            {
                Emit(root, string.Format("Jupes de bumper {0}", j + 1), skirts[j], Slot(theme.DecorAccents, 2 + j), ShadowCastingMode.Off);
            }
            for (int j = 0; j < targets.Length; j++)
            {
                Emit(root, string.Format("Cibles {0}", j + 1), targets[j], Slot(theme.DecorAccents, 4 + j), ShadowCastingMode.On);
            }
            Emit(root, "Caoutchouc", rubber, Slot(theme.DecorAccents, 6), ShadowCastingMode.On);
            Emit(root, "Lance-billes", launchers, Slot(theme.DecorAccents, 7), ShadowCastingMode.On);
            for (int j = 0; j < inserts.Length; j++)
            {
                Emit(root, string.Format("Inserts {0}", j + 1), inserts[j], Slot(theme.DecorAccents, 8 + j), ShadowCastingMode.Off);
            }
            Emit(root, "Trou", hole, Slot(theme.DecorSecondary, 3), ShadowCastingMode.Off);
            Emit(root, "Ampoules", bulbs, theme.DecorLight, ShadowCastingMode.Off);
        }

        // Prisme droit : dessus plat et une paroi par arête du contour.
        private static void Prism(MeshBuilder builder, float3 foot, float2[] outline, float height)
        {
            // The top face is a flat fan from the centroid of the raised outline, and each outline
            // edge gets one vertical side panel.
            var rise = new float3(0f, height, 0f);
            var top = new float3[outline.Length];
            float3 middle = float3.zero;
            for (int i = 0; i < outline.Length; i++)
            {
                top[i] = foot + new float3(outline[i].x, height, outline[i].y);
                middle += top[i] / outline.Length;
            }
            builder.AddFlat(middle, top, 6f);

            for (int i = 0; i < outline.Length; i++)
            {
                float3 from = foot + new float3(outline[i].x, 0f, outline[i].y);
                float3 to = foot + new float3(outline[(i + 1) % outline.Length].x, 0f, outline[(i + 1) % outline.Length].y);
                float3 edge = (from + to) * 0.5f;
                // The side normal points horizontally from the centroid to the edge midpoint,
                // which makes it outward for convex outlines. For the right slingshot, the first
                // edge midpoint is (11.9, 0) and the centroid is (15.87, 12.47), so the normal
                // points mostly toward -z.
                float3 normal = math.normalizesafe(new float3(edge.x - middle.x, 0f, edge.z - middle.z), default(float3));
                builder.AddPanel(from, to, to + rise, from + rise, normal, new float2(1f, 1f));
            }
        }

        /// <summary>
        /// Returns points evenly spaced around an ellipse in the ground plane, starting on +x and
        /// turning toward +z, without repeating the first point; for example, 24 points give 15
        /// degree steps.
        /// </summary>
        private static float3[] Ellipse(float3 center, float rx, float rz, int points)
        {
            var result = new float3[points];
            for (int i = 0; i < points; i++)
            {
                float angle = 2f * Mathf.PI * i / points;
                result[i] = center + new float3(math.cos(angle) * rx, 0f, math.sin(angle) * rz);
            }
            return result;
        }
    }
}
