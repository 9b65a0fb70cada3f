/*
 * Dresses a loop circuit as a castle setting, adding geometry to one MeshBuilder per material and
 * emitting every builder as a named mesh under root at the end. The road's edges get battlements
 * first. Then comes either the circuit's castle plan or an enclosure with rampart towers, then an
 * optional courtyard and free-standing fortress, siege engines, villages, tourney grounds,
 * windmills, trees, horizon hills, clouds, torches and road gatehouses. All random choices come
 * from the shared rng in this fixed order, so moving a step changes the values every later step
 * receives. Placement tests go through IsClear and Blocked, and the trebuchets add their
 * footprints to _blockers.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using ZaltaRel.Core;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Set dressing around a loop circuit.
    /// </summary>
    public static partial class DecorBuilder
    {
        // ------------------------------------------------------------- Castles

        static void Castle(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance, float wallOffset)
        {
            // Each builder only collects geometry; its material is fixed by its Emit call at the
            // end, so adding a shape to a different builder changes what it is drawn with.
            var stone = new MeshBuilder();      // wall walks + gate towers
            var crenel = new MeshBuilder();     // raised wall battlements
            var gate = new MeshBuilder();       // gatehouse
            var slate = new MeshBuilder(); var tile = new MeshBuilder();
            // The array sizes are tied to the material slots used when emitting: banners take
            // DecorAccents slots 2 to 4 and tents take 5 and 6, so changing a count shifts those
            // indices.
            var banners = Builders(3); var tents = Builders(2);
            var trim = new MeshBuilder(); var ropes = new MeshBuilder();
            var timber = new MeshBuilder(); var thatch = new MeshBuilder();
            var foliage = new MeshBuilder(); var logs = new MeshBuilder();
            var sand = new MeshBuilder();       // far hills
            var clouds = new MeshBuilder();
            var island = new MeshBuilder();
            var flames = new MeshBuilder();
            var paving = new MeshBuilder();
            var moat = new MeshBuilder();
            var banks = new MeshBuilder();

            var castle = layout.CastlePlan;
            // Both local helpers capture layout, clearance and rng, so every placement below
            // shares one clearance rule and one random stream.
            bool Clear(float3 p, float r) => IsClear(layout, clearance, p, r);
            MeshBuilder Banner() => RandomBanner(banners, rng);

            // Extent of the circuit: its middle, its outer half-size, and the line
            // the walls keep beside the road.
            float2 bMin = default, bMax = default;
            // Bounds fills the two corners by ref; their y component holds world z, which is why
            // centre builds its z from .y.
            layout.Bounds(ref bMin, ref bMax);
            float3 centre = new float3((bMin.x + bMax.x) * 0.5f, 0, (bMin.y + bMax.y) * 0.5f);
            // Half of the larger side of the bounds, e.g. a 300 by 200 circuit gives 150.
            float outer = math.cmax(bMax - bMin) * 0.5f;
            // Distance from the centreline to the wall line, e.g. a 12m road with a 1m offset
            // gives 7.
            float wallR = layout.Width * 0.5f + wallOffset;

            // Low battlements along both road edges, kept out of tunnels.
            for (float s = 0; s < layout.Length; s += 2.4f)
            {
                if (InTunnel(layout, s)) continue;
                float3 at = layout.PositionAt(s);
                float3 tan = layout.TangentAt(s);
                // Up crossed with the tangent gives the horizontal sideways direction. The yaw
                // turns each 1.2m-long battlement along the road, leaving 1.2m gaps at the 2.4m
                // spacing.
                float3 across = math.normalize(math.cross(new float3(0, 1, 0), tan));
                float yaw = math.degrees(math.atan2(tan.x, tan.z));
                for (int side = -1; side <= 1; side += 2)
                    crenel.AddBox(at + across * side * (wallR + 0.3f) + new float3(0, TrackWallHeight, 0),
                        new float3(0.5f, 0.6f, 1.2f), yaw, Unit);
            }

            // The bounds grown by 85m on every side; this rectangle frames the enclosure and sets
            // how far out the siege engines stand.
            float2 fortMin = bMin - new float2(85f, 85f), fortMax = bMax + new float2(85f, 85f);
            (float3, float3, float3)? castleSpot = null;
            // With a plan, the circuit castle returns a spot tuple whose first item is the siege
            // centre and whose other two are lookout heights; it can also return null.
            if (castle is { } plan)
                castleSpot = CastleOfCircuit(layout, plan, theme, rng, wallR,
                    stone, slate, trim, Banner, tents, thatch, timber, tile, foliage, moat, banks, flames);
            else
            {
                // Without a castle plan, an enclosure and rampart towers ring the circuit.
                Enclosure(stone, slate, trim, Banner, fortMin, fortMax);
                RampartTowers(layout, stone, slate, trim, Banner, wallR);
            }

            (float3, float3, float3)? innerSpot = null;
            if (layout.Castle is { } castleRun)
                innerSpot = CastleCourtyard(layout, castleRun, rng, wallR,
                    stone, slate, trim, Banner, tents, thatch, paving, flames);

            // A free-standing fortress only where no circuit castle stands; beside a
            // courtyard only when a lake wider than 40m is there to hold it.
            (float3 at, float r, float3 facing)? castleHere =
                castleSpot == null && (innerSpot == null || (_lake.HasValue && _lake.Value.Item2 > 40f))
                    ? CastleSpot(layout, rng, clearance) : null;
            // siegeR keeps 16 unless a free-standing fortress supplies its own radius.
            float3? siegeAt = null;
            float siegeR = 16f;
            float3[] heights = null;
            if (castleHere is { } c)
            {
                // Yaw is measured from +z toward +x, the same convention used for every box in
                // this method.
                float yaw = math.degrees(math.atan2(c.facing.x, c.facing.z));

                // When the lake is centred on the fortress, a round island lifts it
                // out of the water, with a causeway running out along its facing.
                if (_lake is { } lk && math.distance(lk.Item1, c.at.xz) < 1f)
                {
                    // The island reaches 1.85 times the fortress radius and is traced as a
                    // 40-point ring lifted 0.09m so it sits above the water plane.
                    float ringR = c.r * 1.85f;
                    var ring = new float3[40];
                    for (int i = 0; i < ring.Length; i++)
                    {
                        float a = 2 * Mathf.PI * i / ring.Length;
                        ring[i] = c.at + new float3(math.cos(a) * ringR, 0.09f, math.sin(a) * ringR);
                    }
                    island.AddFlat(c.at + new float3(0f, 0.09f, 0f), ring, 6f);

                    // The causeway reaches from the island's rim past the lake's shore.
                    float causeway = lk.Item2 + 3f - ringR;
                    trim.AddBox(c.at + c.facing * (ringR + causeway * 0.5f - 1f)
                        + new float3(0f, 0.1f, 0f),
                        new float3(4f, 0.4f, causeway + 2f), yaw, new float2(2f, 2f));
                }
                Fortress(stone, slate, trim, Banner, c.at, c.r, yaw);
                // The fortress's own right and forward axes, rotated by the same yaw as Fortress,
                // so the lookout points below land on its towers whichever way it faces.
                float3 faceU = math.mul(quaternion.RotateY(math.radians(yaw)), new float3(1, 0, 0));   // local right
                float3 faceV = math.mul(quaternion.RotateY(math.radians(yaw)), new float3(0, 0, 1));   // local forward
                // Lookout points passed to CastleSiege: 19m up and slightly behind the centre, and
                // 15m up at the corner one radius right and one radius back.
                heights = new[] {
                    c.at - faceV * 0.15f * c.r + new float3(0, 19, 0),   // the keep's top
                    c.at + (faceU - faceV) * c.r + new float3(0, 15, 0)  // a far corner tower
                };
                siegeAt = c.at;
                siegeR = c.r;
            }
            else if ((castleSpot ?? innerSpot) is { } found)
            {
                // A circuit castle takes precedence over the courtyard when both returned a spot.
                heights = new[] { found.Item2, found.Item3 };
                siegeAt = found.Item1;
            }
            if (siegeAt.HasValue)
            {
                float3 at = siegeAt.Value;
                var siege = new List<(float3 tower, float3 aim)>();
                // A random starting angle keeps the first candidate direction from always pointing
                // the same way.
                float spinR = rng.Range(0f, 2 * Mathf.PI);
                // Up to 16 directions 22.5 degrees apart are tried, stopping once four engines are
                // placed.
                for (int i = 0; i < 16 && siege.Count < 4; i++)
                {
                    float a = spinR + i * 2 * Mathf.PI / 16;
                    float3 dir = new float3(math.cos(a), 0, math.sin(a));
                    // Distance along dir to the edge of the fort rectangle: the nearer of the x
                    // and z edge crossings, with an axis the ray runs parallel to ignored. E.g.
                    // the centre at the origin, fortMax (200, 100) and dir (0.6, 0.8) give
                    // min(333, 125) = 125, so the gun stands 155m out.
                    float reach = math.min(dir.x != 0 ? math.abs((dir.x > 0 ? fortMax.x : fortMin.x) - at.x) / math.abs(dir.x) : float.MaxValue,
                        dir.z != 0 ? math.abs((dir.z > 0 ? fortMax.y : fortMin.y) - at.z) / math.abs(dir.z) : float.MaxValue);
                    float3 gun = at + dir * (reach + 30f);
                    if (!Clear(gun, 14f)) continue;
                    bool close = false;
                    // Engines must stand at least 60m apart.
                    foreach (var s in siege) close |= math.distance(s.tower.xz, gun.xz) < 60f;
                    if (close) continue;
                    // Each engine aims level at the castle.
                    float3 aim = math.normalizesafe(new float3(at.x - gun.x, 0, at.z - gun.z));
                    // The returned point is the crossbeam pivot, stored with the aim as the tower
                    // entry handed to CastleSiege.
                    siege.Add((Trebuchet(trim, gun, aim), aim));
                    // The footprint is recorded before the next candidate is tried, so any later
                    // check that reads _blockers sees this engine.
                    _blockers.Add((gun.xz, 14f));
                }
                if (siege.Count > 0)
                {
                    // Only created when at least one engine found room, so CastleSiege never
                    // receives an empty list.
                    CastleSiege.Create(root, at, siegeR, siege, heights,
                        Slot(theme.DecorSecondary, 0), theme.DecorPrimary, theme.Dust,
                        theme.WeatherMaterial, layout.Hash);
                }
            }

            // Hamlets: timber houses under thatch or tile, scattered across the park.
            for (int i = 0; i < 6f * theme.DecorDensity; i++)
            {
                float3 district = Anywhere(layout, rng, 85f);
                int blocks = rng.NextInt(4, 9);
                for (int k = 0; k < blocks; k++)
                {
                    float3 at = district + new float3(rng.Range(-26f, 26f), 0, rng.Range(-26f, 26f));
                    float w = rng.Range(5f, 7f), d = rng.Range(6.5f, 9.5f), wall = rng.Range(4.5f, 6.5f);
                    // The clear radius is half the roof footprint's diagonal, e.g. w 6 and d 8
                    // give a 7.4 by 9.2 roof and a radius of about 5.9.
                    if (!Clear(at, 0.5f * math.length(new float2(w + 1.4f, d + 1.2f)))) continue;
                    float yaw = rng.Range(0f, 360f);
                    timber.AddBox(at, new float3(w, wall, d), yaw, new float2(4, 4));
                    (rng.Chance(0.5f) ? thatch : tile).AddRoof(at + new float3(0, wall, 0), new float3(w + 1.4f, w * 0.65f, d + 1.2f), yaw, new float2(3, 3));
                    if (rng.Chance(0.6f))
                    {   // chimney on the roof
                        // The offset is rotated by the house's yaw so the chimney keeps the same
                        // place on the roof whichever way the house faces.
                        float3 chimney = at + math.mul(quaternion.RotateY(math.radians(yaw)), new float3(w * 0.22f, 0, d * 0.3f));
                        // Starting at eave height, the chimney stands 1.2m taller than the roof's
                        // rise, so it pokes above the ridge.
                        stone.AddBox(chimney + new float3(0, wall, 0), new float3(0.8f, w * 0.65f + 1.2f, 0.8f), yaw, Unit);
                    }
                }
                // Small thatched cones in the gaps between the houses.
                for (int t = 0; t < rng.NextInt(2, 6); t++)
                {
                    float3 at = district + new float3(rng.Range(-40f, 40f), 0, rng.Range(-40f, 40f));
                    if (!Clear(at, 2f)) continue;
                    // A hut 1.5m tall with a conical roof of radius 1.4 set directly on top of it.
                    thatch.AddCylinder(at, 1.3f, 1.5f, 10);
                    thatch.AddCone(at + new float3(0, 1.5f, 0), 1.4f, 1.3f, 10);
                }
            }

            // Tourney grounds: a tilt barrier on posts, ringed by tents flying pennants.
            for (int i = 0; i < 2; i++)
            {
                float3 yard = Anywhere(layout, rng, 68f);
                if (!Clear(yard, 30f)) continue;
                float yaw = rng.Range(0f, 180f);
                // Forward uses (sin, cos), matching the yaw passed to AddBox, so the posts line up
                // along the barrier.
                float3 fwd = new float3(math.sin(math.radians(yaw)), 0, math.cos(math.radians(yaw)));
                trim.AddBox(yard, new float3(0.3f, 1.3f, 34f), yaw, Unit);           // barrier
                // Five posts at 8m steps cover -16 to 16 along the 34m barrier.
                for (int post = -2; post <= 2; post++) trim.AddBox(yard + fwd * post * 8f,
                    new float3(0.25f, 1.6f, 0.25f), yaw, Unit);
                for (int s = 0; s < 8; s++)
                {
                    // Two arcs of four tents each: 0.2π to 0.8π and 1.2π to 1.8π past the yaw
                    // angle, 22m out, leaving 0.4π gaps between the arcs.
                    float ang = math.radians(yaw) + Mathf.PI * (s < 4 ? 0.2f + s * 0.2f : 1.2f + (s - 4) * 0.2f);
                    float3 at = yard + new float3(math.cos(ang), 0, math.sin(ang)) * 22f;
                    float h = rng.Range(2.8f, 3.8f);
                    var cloth = Banner();
                    // The body's colour is picked at random, while the roof and its pennant share
                    // one banner builder and so always match.
                    tents[rng.NextInt(tents.Length)].AddCylinder(at, h, 2.8f, 12);
                    cloth.AddCone(at + new float3(0, 2.8f, 0), h + 0.5f, h * 0.9f + 1.5f, 12);
                    // A pole through the roof's peak, flying a pennant.
                    float3 peak = at + new float3(0, 2.8f + h * 0.9f + 1.5f, 0);
                    trim.AddCylinder(peak - new float3(0, 0.3f, 0), 0.06f, 1.9f, 5);
                    // Shifted half its 1.1m width sideways so one edge touches the pole.
                    cloth.AddBox(peak + new float3(0.55f, 1.05f, 0), new float3(1.1f, 0.5f, 0.05f), 0f, Unit);
                }
            }

            // Windmills: a stone tower under a thatched cap, sails turned to the circuit's centre.
            for (int i = 0; i < 2; i++)
            {
                float3 at = Anywhere(layout, rng, Margin * 0.6f);
                if (!Clear(at, 10f)) continue;
                // Facing +z is the fallback if the mill stands exactly on the centre.
                float3 toward = math.normalizesafe(centre - at, new float3(0, 0, 1));
                float yaw = math.degrees(math.atan2(toward.x, toward.z));
                stone.AddCylinder(at, 3.2f, 11f, 12, new float2(5, 3));            // tower
                thatch.AddCone(at + new float3(0, 11, 0), 3.8f, 4f, 12);           // cap
                // Boxes grow upward from their position, so the vertical sail is dropped 7m and
                // the horizontal one 0.35m to centre both on the hub, 3.6m out from the tower.
                float3 hub = at + toward * 3.6f + new float3(0, 10, 0);
                trim.AddBox(hub - new float3(0, 7, 0), new float3(0.7f, 14, 0.25f), yaw, Unit);     // sail
                trim.AddBox(hub - new float3(0, 0.35f, 0), new float3(14, 0.7f, 0.25f), yaw, Unit); // sail
            }

            // Trees scattered across the park, thinning out away from the road.
            for (int i = 0; i < 520f * theme.DecorDensity; i++)
            {
                float3 p = Anywhere(layout, rng, 127.5f);
                float d = layout.DistanceToCenterline(p);
                // Trees never grow within 3m of the clearance line.
                if (d < clearance + 3f || Blocked(p, 3f)) continue;
                // The keep chance falls from 0.75 at the clearance line to 0.25 at 120m beyond it,
                // e.g. 60m beyond gives 0.5.
                if (rng.NextFloat() > math.lerp(0.75f, 0.25f, math.saturate((d - clearance) / 120f))) continue;
                // Keeps 2.2 fortress radii clear around a free-standing fortress.
                if (castleHere is { } keep && math.distance(p.xz, keep.at.xz) < keep.r * 2.2f) continue;

                float s = rng.Range(0.8f, 1.35f);                 // size variation

                logs.AddCylinder(p, 0.35f * s, 2.6f * s, 7);      // trunk
                float h = rng.Range(2.2f, 3.2f) * s;
                // The crown's centre sits above the 2.6 * s trunk, so the two overlap slightly.
                foliage.AddSphere(p + new float3(0, 2.4f * s + h * 0.8f, 0), new float3(h, h * 0.9f, h), 10, 7);
            }

            // Horizon: a ring of low hills far beyond the circuit, clouds above the park.
            float horizon = outer + 127.5f + 60f;
            for (int i = 0; i < 18; i++)
            {
                // Eighteen hills 20 degrees apart, each jittered by up to 0.1 rad.
                float a = 2 * Mathf.PI * i / 18 + rng.Range(-0.1f, 0.1f);
                float r = horizon + rng.Range(0f, 80f), big = rng.Range(70f, 130f);
                // Each hill is sunk 12% of its size so its base sits below the ground.
                sand.AddSphere(new float3(centre.x + Mathf.Cos(a) * r, -big * 0.12f, centre.z + Mathf.Sin(a) * r),
                    new float3(big, big * rng.Range(0.25f, 0.38f), big * rng.Range(0.7f, 1f)), 14, 8);
            }
            for (int i = 0; i < 14; i++)
            {
                float a = rng.Range(0f, 2 * Mathf.PI), r = rng.Range(60f, horizon);
                Puffs(clouds, rng, centre + new float3(Mathf.Cos(a) * r, rng.Range(75f, 110f), Mathf.Sin(a) * r), rng.Range(8f, 14f), rng.NextInt(3, 6), 0f);
            }

            // Torches along the road, alternating sides, kept off structures.
            for (float s = 16; s < layout.Length; s += 32)
            {
                if (OnStructure(layout, s)) continue;
                float3 p = layout.TangentAt(s), across = math.normalize(math.cross(new float3(0, 1, 0), p));
                // Set 2m outside the wall line.
                float3 at = layout.PositionAt(s) + across * ((int)(s / 32) % 2 == 0 ? 1 : -1) * (wallR + 2f);
                trim.AddCylinder(at, 0.12f, 2.4f, 6);                            // wooden pole
                trim.AddCylinder(at + new float3(0, 2.4f, 0), 0.34f, 0.35f, 8);  // bowl
                flames.AddSphere(at + new float3(0, 3.05f, 0), new float3(0.32f, 0.55f, 0.32f), 8, 6);
            }

            // Gatehouses and bunting over the road where it runs straight, only
            // when the circuit has no castle plan and away from the castle run.
            int boardCount = 0;
            // The first site is 120 to 200m in, then every 160 to 260m, stopping 60m before the
            // end.
            for (float s = rng.Range(120f, 200f); s < layout.Length - 60f; s += rng.Range(160f, 260f))
            {
                // Probing 8m either side keeps a gatehouse from standing at the edge of a
                // structure.
                if (OnStructure(layout, s) || OnStructure(layout, s - 8f) || OnStructure(layout, s + 8f)) continue;
                if (layout.Castle is { } run && run.Contains(s, 40f)) continue;
                if (castle != null) break;
                float3 p = layout.PositionAt(s), tan = layout.TangentAt(s);
                float3 across = math.normalize(math.cross(new float3(0, 1, 0), tan));
                float spacing = wallR + 4.6f;
                bool straight = true;
                // Twelve samples from -1.1 to 1.1 spacings across the road must each lie at least
                // |t| * spacing - 1.5 from the centreline. Any other part of the road passing
                // nearby fails the test, e.g. spacing 11.6 needs more than 11.26 at t = 1.1.
                for (float t = -1.1f; t <= 1.1f && straight; t += 0.2f)
                    straight &= layout.DistanceToCenterline(p + across * t * spacing) > math.abs(t) * spacing - 1.5f;
                if (!straight) continue;
                float yaw = math.degrees(math.atan2(tan.x, tan.z));
                // Alternates gatehouse and bunting, starting with a gatehouse.
                if (boardCount++ % 2 == 0)
                {
                    // A tower on each edge, flying a banner.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        float3 at = p + across * side * (wallR + 2.6f);
                        stone.AddBox(at, new float3(4.4f, 13f, 4.4f), yaw, new float2(4, 4));
                        // Towers are 13m tall, so the battlements sit on their tops.
                        Crenellate(stone, at + new float3(0, 13, 0), across, tan, 4.4f, 4.4f);
                        // Offset 2.25m, just past the tower's 2.2m half width, so the banner hangs
                        // on its outer face.
                        Banner().AddBox(at + across * side * 2.25f + new float3(0, 6f, 0),
                            new float3(0.1f, 5f, 2.2f), yaw, Unit);                     // banner
                    }
                    // Gate bridge between the towers, so they read as one gatehouse.
                    float gw = 2f * (wallR + 2.6f) + 4.4f;
                    // A 3.5m-tall bridge from 9m up ends at 12.5, where its battlements start.
                    gate.AddBox(p + new float3(0, 9f, 0), new float3(gw, 3.5f, 3.6f), yaw, new float2(4, 4));
                    Crenellate(gate, p + new float3(0, 12.5f, 0), across, tan, gw, 3.6f);
                }
                else
                {
                    // Two poles with a rope of pennants strung across the road.
                    for (int side = -1; side <= 1; side += 2)
                        trim.AddCylinder(p + across * side * (wallR + TrackWallHeight), 0.18f, 9f, 8);
                    // Worked case: w2 = 20 gives pennants from -8.8 up to 9.2, thirteen in all.
                    float w2 = 2f * (wallR + TrackWallHeight);
                    ropes.AddBox(p + new float3(0, 8.4f, 0), new float3(w2, 0.07f, 0.07f), yaw, Unit);
                    // Pennants start 1.2m inside the first pole and stop 0.6m before
                    // the other, 1.5m apart.
                    for (float d = -w2 * 0.5f + 1.2f; d < w2 * 0.5f - 0.6f; d += 1.5f)
                        Banner().AddBox(p + across * d + new float3(0, 7.4f, 0), new float3(0.7f, 1f, 0.04f), yaw, Unit);
                }
            }

            // Battlements use the track's wall material; thin, flat, far or glowing pieces skip
            // shadows.
            Emit(root, $"Créneaux", crenel, theme.Wall, ShadowCastingMode.Off);
            Emit(root, $"Pierre", stone, theme.DecorPrimary);
            Emit(root, "Porches", gate, theme.DecorPrimary);
            Emit(root, "Ardoise", slate, Slot(theme.DecorAccents, 0));
            Emit(root, "Tuiles", tile, Slot(theme.DecorAccents, 1));
            for (int i = 0; i < banners.Length; i++)
                Emit(root, $"Bannières {i + 1}", banners[i], Slot(theme.DecorAccents, 2 + i), ShadowCastingMode.Off);
            for (int i = 0; i < tents.Length; i++)
                Emit(root, $"Tentes {i + 1}", tents[i], Slot(theme.DecorAccents, 5 + i));
            Emit(root, $"Bois", trim, Slot(theme.DecorSecondary, 0));
            Emit(root, $"Cordes", ropes, Slot(theme.DecorSecondary, 0), ShadowCastingMode.Off);
            Emit(root, "Colombages", timber, Slot(theme.DecorSecondary, 1));
            Emit(root, "Chaume", thatch, Slot(theme.DecorSecondary, 2));
            Emit(root, "Feuillage", foliage, Slot(theme.DecorSecondary, 3));
            Emit(root, "Troncs", logs, Slot(theme.DecorSecondary, 4));
            Emit(root, $"Collines", sand, Slot(theme.DecorSecondary, 5), ShadowCastingMode.Off);
            Emit(root, "Nuages", clouds, Slot(theme.DecorSecondary, 6), ShadowCastingMode.Off);
            // A missing Bank material falls back to Ground, through Unity's object truth test.
            Emit(root, "Île du château", island, theme.Bank ? theme.Bank : theme.Ground, ShadowCastingMode.Off);
            Emit(root, "Flammes", flames, theme.DecorLight, ShadowCastingMode.Off);
            Emit(root, "Cour pavée", paving, theme.Road, ShadowCastingMode.Off);
            Emit(root, "Douves", moat, theme.LakeWater, ShadowCastingMode.Off);
            Emit(root, "Berges des douves", banks, theme.Bank ? theme.Bank : theme.Ground, ShadowCastingMode.Off);
        }

        // -------- Trebuchet -------------------------------------------------

        /// <summary>
        /// A trebuchet frame: twin uprights on base sills with fore and aft braces,
        /// cross footings and the crossbeam on top. Returns the point on top of the
        /// crossbeam, the arm's pivot.
        /// </summary>
        static float3 Trebuchet(MeshBuilder wood, float3 p, float3 facing)
        {
            float yaw = math.degrees(math.atan2(facing.x, facing.z));
            var rot = quaternion.RotateY(math.radians(yaw));
            // Maps frame coordinates to world: x across the engine, z along its facing, y up.
            float3 At(float x, float y, float z) => p + math.mul(rot, new float3(x, y, z));
            for (int s = -1; s <= 1; s += 2)
            {
                wood.AddBox(At(s * 2.2f, 0, 0), new float3(0.8f, 0.8f, 11f), yaw, Unit);        // base sill
                wood.AddBox(At(s * 2.2f, 0.8f, 0), new float3(0.9f, 8.6f, 0.9f), yaw, Unit);    // upright
                wood.AddBox(At(s * 2.2f, 0.8f, 2.6f), new float3(0.6f, 4f, 0.6f), yaw, Unit);   // brace +
                wood.AddBox(At(s * 2.2f, 0.8f, -2.6f), new float3(0.6f, 4f, 0.6f), yaw, Unit);  // brace −
            }
            for (int f = -1; f <= 1; f += 2)
                wood.AddBox(At(0, 0, f * 4.6f), new float3(5.2f, 0.8f, 0.8f), yaw, Unit);   // cross footing
            wood.AddBox(At(0, 9.1f, 0), new float3(5.2f, 0.5f, 0.5f), yaw, Unit);           // crossbeam
            return At(0, 9.35f, 0);
        }
    }
}
