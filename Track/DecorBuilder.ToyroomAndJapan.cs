/*
 * Builds the decorative scenery for two themes around a track: a giant toy bedroom and a Japanese
 * landscape. Each method fills one MeshBuilder per material, picks spots through Anywhere and
 * rejects those too near the track centerline or reported by Blocked, then hands every builder to
 * Emit as a named child of root with a theme material and shadow mode. Every placement draws from
 * rng in sequence, so adding, removing or reordering a draw changes every item placed after it.
 * Both methods read layout.Bounds first: Toyroom to size the room around the track, Japan to push
 * the horizon beyond it.
 */
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Meshes décoratives par thème.
    /// </summary>
    public static partial class DecorBuilder
    {
        // ------------------------------------------------------------- chambre

        private static void Toyroom(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance)
        {
            // Chaque jouet prend une teinte au hasard parmi les accents du thème.
            MeshBuilder toys = new MeshBuilder();
            // One builder per accent colour; Toy picks one at random, so each toy part lands in
            // that accent's mesh and is emitted at the end with the matching accent slot.
            MeshBuilder[] accents = Builders(theme.DecorAccents.Length);
            MeshBuilder Toy() => accents[rng.NextInt(accents.Length)];
            // A spot is usable only when it lies farther than clearance plus the item's radius
            // from the centerline and Blocked does not report it; with clearance 10 the bed
            // (radius 45) needs more than 55 units.
            bool Free(float3 place, float radius)
                => layout.DistanceToCenterline(place) > clearance + radius && !Blocked(place, radius);

            // Each builder becomes one emitted mesh with a single material, so parts are grouped
            // by colour rather than by object.
            MeshBuilder walls = new MeshBuilder();
            MeshBuilder wood = new MeshBuilder();
            MeshBuilder white = new MeshBuilder();
            MeshBuilder dark = new MeshBuilder();
            MeshBuilder windows = new MeshBuilder();
            float2 min = default, max = default;
            layout.Bounds(ref min, ref max);
            var mid = new float3((min.x + max.x) * 0.5f, 0f, (min.y + max.y) * 0.5f);
            // Half-extent of the track bounds plus 136; bounds of 400 by 300 give span (336, 286),
            // so every wall stands 136 units beyond the track bounds.
            var span = (max - min) * 0.5f + 136f;

            // Quatre panneaux sans socle autour du circuit.
            walls.AddBox(mid + new float3(0, 0, span.y), new float3(span.x * 2f, 95f, 4f), 0, new float2(20, 20));
            // The walls on the z sides run 2·span.x long, and those on the x sides run 2·span.y,
            // so the four panels close the rectangle.
            walls.AddBox(mid - new float3(0, 0, span.y), new float3(span.x * 2f, 95f, 4f), 0, new float2(20, 20));
            walls.AddBox(mid + new float3(span.x, 0, 0), new float3(4f, 95f, span.y * 2f), 0, new float2(20, 20));
            walls.AddBox(mid - new float3(span.x, 0, 0), new float3(4f, 95f, span.y * 2f), 0, new float2(20, 20));
            // Frise en bois le long de deux des murs.
            wood.AddBox(mid + new float3(0, 0, span.y - 2.5f), new float3(span.x * 2f, 4f, 1.5f), 0, new float2(8, 8));
            // Each frise sits 2.5 units inside its wall, toward the room, so it is not hidden
            // inside the 4-unit-thick panel.
            wood.AddBox(mid - new float3(0, 0, span.y - 2.5f), new float3(span.x * 2f, 4f, 1.5f), 0, new float2(8, 8));

            // Fenêtre lumineuse sur la paroi du fond, décalée au hasard.
            windows.AddBox(
                mid + new float3(rng.Range(-0.3f, 0.3f) * span.x, 30f, span.y - 2.2f),
                new float3(70f, 45f, 0.6f), 0, Unit);

            // Lit: cadre, matelas et oreiller.
            float3 bed = mid + new float3(-span.x * 0.55f, 0f, -span.y + 50f);
            if (Free(bed, 45f))
            {
                // The bed is anchored 55% of span.x to one side and 50 units in from the near
                // wall; if Free fails, all three parts are skipped together.
                wood.AddBox(bed, new float3(70f, 14f, 95f), 0, new float2(8, 8));
                white.AddBox(bed + new float3(0, 14f, 0), new float3(66f, 8f, 90f), 0, new float2(8, 8));
                white.AddSphere(bed + new float3(0, 26f, -35f), new float3(26f, 6f, 12f), 12, 6);
            }

            // Piles de briques à tenons multicolores.
            for (int i = 0; i < 60f * theme.DecorDensity; i++)
            {
                // Loop bounds compare an int with a float, so a fractional count rounds up:
                // density 0.51 gives 30.6, hence 31 attempts. Rejected spots are not retried, so
                // fewer stacks appear.
                float3 s = Anywhere(layout, rng, Margin * 0.6f);
                float size = rng.Range(6f, 12f);
                if (!Free(s, size)) continue;
                float yaw = rng.Range(0f, 90f);
                int count = rng.NextInt(1, 5);
                for (int j = 0; j < count; j++)
                {
                    MeshBuilder color = Toy();
                    // Each brick rises by size·0.6, its own height, so bricks stack flush, with up
                    // to one unit of sideways jitter.
                    float3 at = s + new float3(rng.Range(-1f, 1f), j * size * 0.6f, rng.Range(-1f, 1f));
                    color.AddBox(at, new float3(size, size * 0.6f, size * 2f), yaw, 4);
                    // Tenons sur la brique du sommet.
                    if (j == count - 1)
                    {
                        // Studs follow the brick's yaw: u in {-1, 1} and v in {-3, -1, 1, 3},
                        // spaced size·0.25, give a 2 by 4 grid of eight studs within the brick's
                        // size by 2·size top.
                        var rot = quaternion.RotateY(math.radians(yaw));
                        for (int u = -1; u <= 1; u += 2)
                            for (int v = -3; v <= 3; v += 2)
                                color.AddCylinder(at + new float3(0, size * 0.6f, 0)
                                    + math.mul(rot, new float3(u, 0, v) * (size * 0.25f)),
                                    size * 0.16f, size * 0.12f, 10);
                    }
                }
            }

            for (int i = 0; i < 24f * theme.DecorDensity; i++)
            {
                float3 s = Anywhere(layout, rng, Margin * 0.6f);
                float length = rng.Range(30f, 50f);
                if (!Free(s, length * 0.5f)) continue;
                float yaw = rng.Range(0f, 360f);
                // Heading vector for yaw measured from +z, used to place the stop and the car
                // beyond the plank's far end.
                float3 along = new float3(math.sin(math.radians(yaw)), 0, math.cos(math.radians(yaw)));
                // Planche, butée en bois et petite voiture au bout.
                Toy().AddBox(s, new float3(3.2f, 3.2f, length), yaw, 4);
                // The stop sits 2 units past the plank end and the car 4.6 units past it, raised
                // 0.8, so the car rests just beyond the stop.
                wood.AddBox(s + along * (length * 0.5f + 2f), new float3(2.4f, 2.4f, 4f), yaw, 4);
                dark.AddBox(s + along * (length * 0.5f + 4.6f) + new float3(0, 0.8f, 0),
                    new float3(1, 1, 1.4f), yaw, Unit);
            }

            // Mini-ville.
            for (int i = 0; i < 4; i++)
            {
                // Always exactly four town attempts, independent of DecorDensity, each needing a
                // 14-unit free radius.
                float3 s = Anywhere(layout, rng, 85f);
                if (!Free(s, 14f)) continue;
                wood.AddCylinder(s, 9f, 18f, 16);
                for (int j = 0; j < 7; j++)
                {
                    // Seven towers scattered within 5 units of the base centre, each capped by a
                    // roof cone set at the tower's own height h.
                    float3 at = s + new float3(rng.Range(-5f, 5f), 0, rng.Range(-5f, 5f));
                    float h = rng.Range(28f, 40f);
                    Toy().AddCylinder(at, 1.6f, h, 6);
                    // Cône pour le toit.
                    wood.AddCone(at + new float3(0, h, 0), 1.6f, 3.5f, 6);
                }
            }

            // Escaliers de blocs et ballons.
            for (int i = 0; i < 30f * theme.DecorDensity; i++)
            {
                float3 s = Anywhere(layout, rng, Margin * 0.6f);
                // Half the attempts try a staircase and half a balloon; a staircase that fails
                // Free skips the whole attempt.
                if (rng.Chance(0.5f))
                {
                    if (!Free(s, 18f)) continue;
                    int steps = rng.NextInt(2, 7);
                    float climb = 0;
                    for (int j = 0; j < steps; j++)
                    {
                        float height = rng.Range(2.5f, 5f);
                        float yaw = rng.Range(-15f, 15f);
                        Toy().AddBox(s + new float3(0, climb, 0), new float3(22f, height, 30f), yaw, 4);
                        // The white box is smaller and offset by 0.8 in x and 0.4 up, so it shows
                        // as a two-tone inset on each step. climb accumulates the step heights to
                        // stack them.
                        white.AddBox(s + new float3(0.8f, climb + 0.4f, 0),
                            new float3(20.5f, height - 0.8f, 28.4f), yaw, 4);
                        climb += height;
                    }
                }
                else
                {
                    // Ballon.
                    float radius = rng.Range(5f, 11f);
                    if (Free(s, radius)) Toy().AddSphere(s + new float3(0, radius, 0),
                        new float3(radius, radius, radius), 14, 9);
                }
            }

            // Ours en peluche tournés vers le centre de la chambre.
            for (int i = 0; i < 2; i++)
            {
                // Only two bear attempts, each needing a 22-unit free radius.
                float3 s = Anywhere(layout, rng, 76.5f);
                if (!Free(s, 22f)) continue;
                float size = rng.Range(1f, 1.4f);
                // Unit direction from the bear toward the room's middle, falling back to +z when
                // the two coincide; side is that direction turned a quarter turn in the ground
                // plane.
                float3 out2 = math.normalizesafe(mid - s, new float3(0, 0, 1));
                float3 side = new float3(out2.z, 0, -out2.x);
                // Corps et tête.
                toys.AddSphere(s + new float3(0, 10f * size, 0),
                    new float3(10f, 11f, 9f) * size, 14, 9);
                // All head features are offsets from hub along out2 and ±side, scaled by size, so
                // the face points at the room's middle and ears, feet, arms and eyes come in
                // mirrored pairs.
                float3 hub = s + new float3(0, 26f * size, 0);
                toys.AddSphere(hub, new float3(7f, 7f, 7f) * size, 14, 9);
                // Oreilles.
                toys.AddSphere(hub + side * 5.5f * size + new float3(0, 5f * size, 0),
                    new float3(2.5f, 2.5f, 1.4f) * size, 10, 6);
                toys.AddSphere(hub - side * 5.5f * size + new float3(0, 5f * size, 0),
                    new float3(2.5f, 2.5f, 1.4f) * size, 10, 6);
                // Pieds.
                toys.AddSphere(s + out2 * 7f * size + side * 5f * size
                    + new float3(0, 3f * size, 0), new float3(3.2f, 3.2f, 5f) * size, 10, 6);
                toys.AddSphere(s + out2 * 7f * size - side * 5f * size
                    + new float3(0, 3f * size, 0), new float3(3.2f, 3.2f, 5f) * size, 10, 6);
                // Bras.
                toys.AddSphere(s + side * 10f * size + new float3(0, 14f * size, 0),
                    new float3(3f, 6f, 3f) * size, 10, 6);
                toys.AddSphere(s - side * 10f * size + new float3(0, 14f * size, 0),
                    new float3(3f, 6f, 3f) * size, 10, 6);
                // Museau, truffe et yeux.
                white.AddSphere(hub + out2 * 6f * size - new float3(0, 1.5f * size, 0),
                    new float3(2.6f, 2f, 2f) * size, 10, 6);
                dark.AddSphere(hub + out2 * 7.9f * size - new float3(0, 0.8f * size, 0),
                    new float3(0.8f, 0.6f, 0.6f) * size, 8, 5);
                dark.AddSphere(hub + out2 * 6.2f * size + side * 2.4f * size
                    + new float3(0, 1.6f * size, 0), new float3(0.7f, 0.9f, 0.6f) * size, 8, 5);
                dark.AddSphere(hub + out2 * 6.2f * size - side * 2.4f * size
                    + new float3(0, 1.6f * size, 0), new float3(0.7f, 0.9f, 0.6f) * size, 8, 5);
            }

            // Slot indices 0 to 3 of DecorSecondary give walls, wood, white and dark their
            // materials; the bears use DecorPrimary and each accent builder uses its own accent
            // slot.
            Emit(root, "Murs de la chambre", walls, Slot(theme.DecorSecondary, 0), ShadowCastingMode.Off);
            Emit(root, "Fenêtre", windows, theme.DecorLight, ShadowCastingMode.Off);
            Emit(root, "Bois", wood, Slot(theme.DecorSecondary, 1), ShadowCastingMode.On);
            Emit(root, "Blanc", white, Slot(theme.DecorSecondary, 2), ShadowCastingMode.On);
            Emit(root, "Noir", dark, Slot(theme.DecorSecondary, 3), ShadowCastingMode.Off);
            Emit(root, "Peluches", toys, theme.DecorPrimary, ShadowCastingMode.On);
            for (int i = 0; i < accents.Length; i++)
                Emit(root, $"Jouets {i + 1}", accents[i], Slot(theme.DecorAccents, i), ShadowCastingMode.On);
        }

        // --------------------------------------------------------------- japon

        private static void Japan(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance, float wallOffset)
        {
            var trunks = new MeshBuilder();
            // Une teinte de feuillage par accent du thème, sauf le dernier,
            // réservé aux pins et aux collines.
            var leaves = Builders(math.max(1, theme.DecorAccents.Length - 1));
            var green = new MeshBuilder();
            var red = new MeshBuilder();
            var roof = new MeshBuilder();
            var stone = new MeshBuilder();
            var snow = new MeshBuilder();
            var lanterns = new MeshBuilder();
            float2 min = default, max = default;
            layout.Bounds(ref min, ref max);
            var center = new float3((min.x + max.x) * 0.5f, 0, (min.y + max.y) * 0.5f);
            // Half the larger side of the bounds; bounds of 600 by 400 give reach 300.
            float reach = math.cmax(max - min) * 0.5f;

            // Mont Fuji enneigé à l'horizon, entouré de collines.
            float fujiYaw = rng.Range(0f, math.PI * 2f);
            // The mountain sits in a random direction at reach + Margin + 420 from the bounds
            // centre, with its snow cap cone lifted 190 units.
            float3 fuji = center + new float3(math.cos(fujiYaw), 0, math.sin(fujiYaw)) * (reach + Margin + 420f);
            stone.AddCone(fuji, 520f, 300f, 14);
            snow.AddCone(fuji + new float3(0, 190, 0), 200f, 110f, 14);
            for (int i = 0; i < 12; i++)
            {
                // Twelve hills spaced π/11 apart starting a quarter turn past Fuji's angle span
                // exactly half a circle, from +90° to +270°, centred on the side opposite the
                // mountain.
                float ang = fujiYaw + math.PI * 0.5f + i * math.PI / 11f;
                float3 ridge = center + new float3(math.cos(ang), 0, math.sin(ang))
                    * (reach + Margin + rng.Range(30f, 100f));
                float height = rng.Range(60f, 120f);
                // Each hill is sunk by 15% of its height so its flattened sphere reads as a mound.
                green.AddSphere(ridge - new float3(0, height * 0.15f, 0),
                    new float3(height, height * 0.4f, height * 0.8f), 12, 7);
            }

            for (int i = 0; i < 700f * theme.DecorDensity; i++)
            {
                float3 s = Anywhere(layout, rng, 119f);
                float distance = layout.DistanceToCenterline(s);
                // Plus dense près du tracé, clairsemé au loin.
                if (distance < clearance || Blocked(s, 3f)) continue;
                // Keep probability falls linearly from 0.85 at the clearance edge to 0.25 at 120
                // units beyond it: at clearance + 60 it is 0.55, and it stays 0.25 farther out.
                if (rng.NextFloat() > math.lerp(0.85f, 0.25f, math.saturate((distance - clearance) / 120f))) continue;
                float scale = rng.Range(0.8f, 1.3f);
                // Cerisier ou pin.
                if (rng.Chance(0.65f))
                {
                    trunks.AddCylinder(s, 0.35f * scale, 2.8f * scale, 7);
                    // Une seule couleur de feuillage par arbre.
                    MeshBuilder canopy = leaves[rng.NextInt(leaves.Length)];
                    // The bound rng.NextInt(3, 6) is drawn again on every loop check, so the blob
                    // count is not a single draw and each check consumes rng.
                    for (int j = 0; j < rng.NextInt(3, 6); j++)
                    {
                        float3 where = s + new float3(rng.Range(-1.8f, 1.8f) * scale,
                            (3.4f + rng.Range(0f, 1.8f)) * scale,
                            rng.Range(-1.8f, 1.8f) * scale);
                        canopy.AddSphere(where, new float3(2.2f, 1.6f, 2.2f) * scale * rng.Range(0.8f, 1.2f), 9, 6);
                    }
                }
                else
                {
                    // Pin: tronc fin et trois étages de ramure plate.
                    trunks.AddCylinder(s, 0.3f * scale, 4.2f * scale, 6);
                    for (int j = 0; j < 3; j++)
                    {
                        float yaw = rng.Range(0f, 360f);
                        float3 lean = new float3(math.sin(math.radians(yaw)), 0, math.cos(math.radians(yaw)));
                        // Each tier is 1.1·scale higher, narrower, and shifted j·0.6·scale along
                        // its own random heading, so the bottom tier stays centred on the trunk.
                        green.AddSphere(s + lean * j * 0.6f * scale + new float3(0, (2.2f + j * 1.1f) * scale, 0),
                            new float3(2.6f - j * 0.5f, 0.6f, 2f - j * 0.3f) * scale, 9, 5, yaw);
                    }
                }
            }

            // Pagodes à étages, à l'écart du tracé.
            for (int i = 0; i < 8f * theme.DecorDensity; i++)
            {
                float3 s = Anywhere(layout, rng, 93.5f);
                // Pagodas need 16 units more than clearance from the centerline and a 14-unit
                // radius not reported by Blocked.
                if (layout.DistanceToCenterline(s) < clearance + 16f || Blocked(s, 14f)) continue;
                float yaw = rng.Range(0f, 90f);
                int floors = rng.NextInt(3, 6);
                float width = rng.Range(9f, 12f);
                float climb = 0f;
                for (int j = 0; j < floors; j++)
                {
                    // Each floor is 13% of the base width narrower; floor j = 3 of width 10 is 6.1
                    // wide. climb grows by 4.3, the 3.6 wall plus the 0.7 eave.
                    float w = width * (1f - j * 0.13f);
                    red.AddBox(s + new float3(0, climb, 0), new float3(w, 3.6f, w), yaw, 2);
                    // Avant-toit.
                    roof.AddBox(s + new float3(0, climb + 3.6f, 0), new float3(w + 4f, 0.7f, w + 4f), yaw, 4);
                    climb += 4.3f;
                }
                // The cap cone and the spire sit on the final climb, above the last eave.
                roof.AddCone(s + new float3(0, climb, 0), width * 0.25f, 2f, 8);
                // Flèche.
                stone.AddCylinder(s + new float3(0, climb + 1.5f, 0), 0.2f, 5f, 6);
            }

            // Portails torii enjambant la piste, à intervalles irréguliers.
            for (float d = 70f; d < layout.Length - 40f; d += rng.Range(120f, 200f))
            {
                if (OnStructure(layout, d)) continue;
                float3 t = layout.TangentAt(d);
                // Horizontal direction across the track, from up crossed with the tangent; yaw
                // aligns each beam box's local z with the tangent so its x size spans the track.
                float3 side = math.normalize(math.cross(new float3(0, 1, 0), t));
                float3 base_ = layout.PositionAt(d);
                // With width 20 and wallOffset 2, edge is 12, pillars stand 12 + TrackWallHeight
                // from the centre, and the lower beam is 27.4 long.
                float edge = layout.Width * 0.5f + wallOffset;
                float yaw = math.degrees(math.atan2(t.x, t.z));

                // Piliers sur leurs socles.
                for (int s2 = -1; s2 <= 1; s2 += 2)
                {
                    red.AddCylinder(base_ + side * (s2 * (edge + TrackWallHeight)), 0.55f, 10.5f, 10);
                    roof.AddCylinder(base_ + side * (s2 * (edge + TrackWallHeight)), 0.7f, 0.9f, 10);
                }
                red.AddBox(base_ + new float3(0, 8.6f, 0), new float3(2 * edge + 3.4f, 0.6f, 0.6f), yaw, Unit);
                red.AddBox(base_ + new float3(0, 10.5f, 0), new float3(2 * edge + 5.5f, 0.7f, 0.9f), yaw, Unit);
                roof.AddBox(base_ + new float3(0, 11.2f, 0), new float3(2 * edge + 6.2f, 0.4f, 1.1f), yaw, Unit);
            }

            // Lanternes de pierre, alternées d'un bord à l'autre.
            for (float d = 30f; d < layout.Length; d += 45f)
            {
                if (OnStructure(layout, d)) continue;
                float3 t = layout.TangentAt(d);
                float3 side = math.normalize(math.cross(new float3(0, 1, 0), t));
                // The side flips every 45 units: d = 30 gives 0.67 (one side), 75 gives 1.67 (the
                // other), 120 gives 0.67 again. Lanterns sit 2.5 units beyond the wall offset.
                float3 p = layout.PositionAt(d) + side * ((d / 45f) % 2f < 1f ? 1f : -1f)
                    * (layout.Width * 0.5f + wallOffset + 2.5f);
                stone.AddBox(p, new float3(1.2f, 0.4f, 1.2f), 0, Unit);
                stone.AddCylinder(p + new float3(0, 0.4f, 0), 0.25f, 1.2f, 6);
                lanterns.AddBox(p + new float3(0, 1.6f, 0), new float3(0.8f, 0.7f, 0.8f), 0, Unit);
                // The top cap is turned 45° against the square base and light box.
                stone.AddBox(p + new float3(0, 2.3f, 0), new float3(1.5f, 0.35f, 1.5f), 45, Unit);
            }

            // Foliage builders take accent slots 0 upward while green takes the last accent slot,
            // matching the split made when leaves was created.
            Emit(root, "Troncs", trunks, theme.DecorPrimary, ShadowCastingMode.On);
            for (int i = 0; i < leaves.Length; i++)
                Emit(root, $"Cerisiers {i + 1}", leaves[i], Slot(theme.DecorAccents, i), ShadowCastingMode.On);
            Emit(root, "Pins et collines", green, Slot(theme.DecorAccents, theme.DecorAccents.Length - 1), ShadowCastingMode.On);
            Emit(root, "Rouge", red, Slot(theme.DecorSecondary, 0), ShadowCastingMode.On);
            Emit(root, "Tuiles", roof, Slot(theme.DecorSecondary, 1), ShadowCastingMode.On);
            Emit(root, "Pierre", stone, Slot(theme.DecorSecondary, 2), ShadowCastingMode.Off);
            Emit(root, "Neige", snow, Slot(theme.DecorSecondary, 3), ShadowCastingMode.Off);
            Emit(root, "Lanternes", lanterns, theme.DecorLight, ShadowCastingMode.Off);
        }
    }
}
