using System;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Track
{
    public static partial class DecorBuilder
    {
        // A castle built around the circuit: an outer curtain wall with corner blocks
        // and towers, a gatehouse on the south side, inner walls with their own gates,
        // towers and moat, a keep with a hall and a well, a village scattered between
        // the two rings, and torches at the inner corners.
        private static (float3 anchor, float3 top, float3 centrepiece) CastleOfCircuit(
            TrackLayout layout, CastlePlan plan, TrackTheme theme, Rng rng, float wall,
            MeshBuilder stone, MeshBuilder slate, MeshBuilder wood, Func<MeshBuilder> banner,
            MeshBuilder[] tents, MeshBuilder thatch, MeshBuilder timber, MeshBuilder tiles,
            MeshBuilder foliage, MeshBuilder water, MeshBuilder banks, MeshBuilder flames)
        {
            var stoneUv = new float2(4f, 4f);
            // The inner ring's gates open wall + 1.5m either side of their middle.
            var ctx = new CastleContext { layout = layout, plan = plan, gap = wall + 1.5f, stoneUv = stoneUv,
                stone = stone, wood = wood, water = water, banks = banks, banner = banner };
            bool OnTrack(float3 p) => Reserved(p, ref ctx);
            float3 Raise(float y) => Height(y);
            void InnerWall(float2 from, float2 to, float2? gateAt) => CastleInnerWall(from, to, gateAt, ref ctx);
            void Gatehouse(float2 at, float2 outward) => CastleGatehouse(at, outward, ref ctx);
            void MoatRun(float2 from, float2 to, float2 outward, float2? gateAt) => CastleMoatRun(from, to, outward, gateAt, ref ctx);
            // Outer walls stand 1.3m above the plan height; the corner blocks over the track use
            // the plan height itself.
            var height = plan.Height + 1.3f;
            var forward = plan.Direction(new float2(0f, 1f));
            var angle = math.degrees(math.atan2(forward.x, forward.z));

            // The outer curtain, in 6m bays, left open wherever the track runs through it.
            foreach (var (from, to) in Sides(plan))
            {
                var length = math.distance(from, to);
                var along = math.normalize(to - from);
                var inward = new float2(-along.y, along.x);
                // The 0.01m slack stops a sliver bay when rounding leaves the length just over a
                // multiple of 6m.
                for (var s = 0f; s < length - 0.01f; s += 6f)
                {
                    // The last bay is cut short at the side's end, so a 20m side gives bays of 6,
                    // 6, 6 and 2m.
                    var s1 = math.min(s + 6f, length);
                    var mid = from + along * ((s + s1) * 0.5f);
                    // The wall is centred 3m inward so its 6m thickness runs from the side line
                    // inward.
                    var centre = plan.World(mid + inward * 3f);
                    // The bay is skipped when the point the plan's inset in from the wall is on
                    // the track, which leaves openings where the circuit passes through the
                    // curtain.
                    if (OnTrack(plan.World(mid + inward * plan.Inset))) continue;
                    var tangent = math.normalize(plan.Direction(along));
                    var side = math.normalize(plan.Direction(inward));
                    // Each bay is 0.4m longer than its step so that neighbouring boxes overlap and
                    // leave no seam at the joins or at turned corners.
                    var span = s1 - s + 0.4f;
                    stone.AddBox(centre, new float3(span, height, 6f), math.degrees(math.atan2(side.x, side.z)), stoneUv);
                    Crenellate(stone, centre + Raise(height), tangent, side, span, 6f);
                }
            }

            // A solid block and a tower at each outer corner; a wider, lower block where
            // the track cuts across the corner.
            for (var corner = 0; corner < 4; corner++)
            {
                var x = corner == 0 || corner == 3 ? plan.OuterX : -plan.OuterX;
                var at = new float2(x, corner < 2 ? plan.OuterZ : -plan.OuterZ);
                var inward = -math.sign(at);
                // Probe three quarters of the way in from the corner along the diagonal; a hit
                // there means the track cuts the corner, so a larger block is used in place of the
                // plain one.
                var crossed = OnTrack(plan.World(at + inward * (plan.Inset + 30f) * 0.75f));
                // A crossed corner grows to twice the inset plus 20m so the block reaches past the
                // track; e.g. inset 10 gives a 40m block against the usual 16m.
                var size = crossed ? 2f * plan.Inset + 20f : 16f;
                var centre = plan.World(at + inward * size * 0.5f);
                // A crossed block stays 0.05m under the plan height, while a plain block rises to
                // the full wall height of plan height plus 1.3m.
                stone.AddBox(centre, new float3(size, crossed ? plan.Height - 0.05f : height, size), angle, stoneUv);
                Tower(stone, slate, wood, banner(), plan.World(at + inward * 6f), 10f, plan.Height + 10f);
            }

            // The gatehouse on the south side: two bannered towers and a wooden door.
            var southGate = new float2(0f, -plan.OuterZ);
            var east = math.normalize(plan.Direction(new float2(1f, 0f)));
            var north = math.normalize(plan.Direction(new float2(0f, 1f)));
            for (var sign = -1; sign <= 1; sign += 2)
            {
                var post = plan.World(southGate + new float2(sign * 9f, 4f));
                stone.AddBox(post, new float3(7f, plan.Height + 8f, 9f), angle, stoneUv);
                Crenellate(stone, post + Raise(plan.Height + 8f), east, north, 7f, 9f);
                banner().AddBox(post - north * 4.6f + Raise(plan.Height + 1f), new float3(3f, 6f, 0.12f), angle, Unit);
            }
            wood.AddBox(plan.World(southGate + new float2(0f, -0.4f)), new float3(11f, 7f, 0.4f), angle, new float2(2f, 2f));

            // The inner ring: walls, corner towers, gates and moat.
            var innerX = plan.InnerX;
            var innerZ = plan.InnerZ;
            InnerWall(new float2(-innerX, -innerZ), new float2(innerX, -innerZ), plan.SouthGate);
            InnerWall(new float2(innerX, -innerZ), new float2(innerX, innerZ), null);
            InnerWall(new float2(innerX, innerZ), new float2(-innerX, innerZ), null);
            InnerWall(new float2(-innerX, innerZ), new float2(-innerX, -innerZ), plan.WestGate);
            for (var corner = 0; corner < 4; corner++)
            {
                var x = corner == 0 || corner == 3 ? innerX : -innerX;
                Tower(stone, slate, wood, banner(), plan.World(new float2(x, corner < 2 ? innerZ : -innerZ)), 6.5f, 20f);
            }
            Gatehouse(plan.WestGate, new float2(-1f, 0f));
            Gatehouse(plan.SouthGate, new float2(0f, -1f));
            MoatRun(new float2(-innerX - plan.Moat, -innerZ), new float2(innerX + plan.Moat, -innerZ), new float2(0f, -1f), plan.SouthGate);
            MoatRun(new float2(innerX, -innerZ), new float2(innerX, innerZ), new float2(1f, 0f), null);
            MoatRun(new float2(innerX + plan.Moat, innerZ), new float2(-innerX - plan.Moat, innerZ), new float2(0f, 1f), null);
            MoatRun(new float2(-innerX, innerZ), new float2(-innerX, -innerZ), new float2(-1f, 0f), plan.WestGate);

            // The keep, with its tower and banners, and a roofed hall beside it if there is room.
            var keepMin = plan.KeepMin;
            var keepMax = plan.KeepMax;
            // The keep is at most 28m square and never wider than the keep area is deep.
            var keepSize = math.min(28f, keepMax.y - keepMin.y);
            // The keep sits against the west edge of the keep area with a 2m margin and is centred
            // north to south.
            var keepAt = new float2(keepMin.x + keepSize * 0.5f + 2f, (keepMin.y + keepMax.y) * 0.5f);
            var keep = plan.World(keepAt);
            stone.AddBox(keep, new float3(keepSize, 26f, keepSize), angle, stoneUv);
            Crenellate(stone, keep + Raise(26f), east, north, keepSize, keepSize);
            // The centrepiece tower stands on the keep's north-east corner, and its top is what
            // the method returns.
            var centrepiece = plan.World(keepAt + new float2(keepSize * 0.5f, keepSize * 0.5f));
            Tower(stone, slate, wood, banner(), centrepiece, 4f, 36f);
            for (var sign = -1; sign <= 1; sign += 2)
                banner().AddBox(plan.World(keepAt + new float2(sign * keepSize * 0.25f, -keepSize * 0.5f - 0.1f)) + Raise(16f),
                    new float3(3f, 8f, 0.15f), angle, Unit);

            var hallStart = keepAt.x + keepSize * 0.5f;
            // Whatever is left of the keep area east of the keep, less a 2m margin, becomes the
            // hall, which is built only when that is over 10m.
            var hallLength = keepMax.x - hallStart - 2f;
            if (hallLength > 10f)
            {
                // The hall keeps 5m clear on each side of the keep area, so the well in the
                // corner stays outside it, and is no more than 18m wide.
                var hallWidth = math.min(18f, keepMax.y - keepMin.y - 10f);
                var hall = plan.World(new float2(hallStart + hallLength * 0.5f, keepAt.y));
                // The hall is turned 90 degrees so that its length runs east to west.
                stone.AddBox(hall, new float3(hallWidth, 11f, hallLength), angle + 90f, stoneUv);
                slate.AddRoof(hall + Raise(11f), new float3(hallWidth + 1.2f, 5f, hallLength + 1f), angle + 90f, new float2(3f, 3f));
            }

            // A well in the keep's corner.
            var well = plan.World(new float2(keepMax.x - 4f, keepMin.y + 3f));
            stone.AddCylinder(well, 1.5f, 1f, 14, new float2(3f, 1f));
            thatch.AddCone(well + Raise(2.8f), 2f, 1.3f, 12);
            for (var sign = -1; sign <= 1; sign += 2)
                wood.AddBox(well + east * sign * 1.3f, new float3(0.2f, 2.8f, 0.2f), angle, Unit);

            // A village between the two rings: houses, stalls, round tents and huts,
            // kept clear of the track and of each other.
            var placed = 0;
            // At most 45 buildings are placed, and attempts stop at 600, so a crowded plan places
            // fewer rather than looping forever.
            for (var attempt = 0; attempt < 600 && placed < 45; attempt++)
            {
                // Spots are drawn inside the outer ring with a margin of twice the inset plus 6m
                // from the walls.
                var spot = new float2(
                    rng.Range(-plan.OuterX + 2f * plan.Inset + 6f, plan.OuterX - 2f * plan.Inset - 6f),
                    rng.Range(-plan.OuterZ + 2f * plan.Inset + 6f, plan.OuterZ - 2f * plan.Inset - 6f));
                if (plan.InInnerCastle(spot, 6f)) continue;
                var pos = plan.World(spot);
                // A kind of 0 is a house, 1 a stall, 2 a round tent and 3 a hut, with each drawn
                // with equal chance.
                var kind = rng.NextInt(4);
                // Houses take a 6m footprint radius and everything else takes 3.5m; this radius is
                // used both for the clearance test and for the blocker that is recorded.
                var radius = kind == 0 ? 6f : 3.5f;
                // A building is kept clear of half the track width plus the wall, plus its own
                // radius, plus 2m.
                if (layout.DistanceToCenterline(pos) < layout.Width * 0.5f + wall + radius + 2f || Blocked(pos, radius)) continue;
                var turn = angle + 90f * rng.NextInt(4);
                switch (kind)
                {
                    case 0:
                    {
                        var width = rng.Range(5f, 7f);
                        var length = rng.Range(6.5f, 9f);
                        var eaves = rng.Range(4.5f, 6f);
                        timber.AddBox(pos, new float3(width, eaves, length), turn, new float2(4f, 4f));
                        (rng.Chance(0.5f) ? thatch : tiles).AddRoof(pos + Raise(eaves),
                            new float3(width + 1.4f, width * 0.65f, length + 1.2f), turn, new float2(3f, 3f));
                        break;
                    }
                    case 1:
                    {
                        for (var across = -1; across <= 1; across += 2)
                        for (var ahead = -1; ahead <= 1; ahead += 2)
                            wood.AddBox(pos + east * across * 1.7f + north * ahead * 2.2f, new float3(0.2f, 2.6f, 0.2f), turn, Unit);
                        tents[rng.NextInt(tents.Length)].AddRoof(pos + Raise(2.6f), new float3(4f, 1.1f, 5f), turn, new float2(2f, 2f));
                        wood.AddBox(pos, new float3(1.2f, 1f, 4.4f), turn, Unit);
                        break;
                    }
                    case 2:
                    {
                        var tentRadius = rng.Range(2.6f, 3.4f);
                        var roof = banner();
                        tents[rng.NextInt(tents.Length)].AddCylinder(pos, tentRadius, 2.6f, 12, default);
                        roof.AddCone(pos + Raise(2.6f), tentRadius + 0.4f, tentRadius * 0.9f + 1.4f, 12);
                        break;
                    }
                    default:
                        thatch.AddCylinder(pos, 1.3f, 1.5f, 10, default);
                        thatch.AddCone(pos + Raise(1.5f), 1.4f, 1.3f, 10);
                        break;
                }
                // Recording each building as a blocker keeps later buildings from overlapping it.
                _blockers.Add((pos.xz, radius));
                placed++;
            }

            // Torches just outside the inner corners.
            for (var corner = 0; corner < 4; corner++)
            {
                var x = corner == 0 || corner == 3 ? innerX - 8f : -innerX + 8f;
                var at = plan.World(new float2(x, corner < 2 ? innerZ + 2.5f : -innerZ - 2.5f));
                wood.AddCylinder(at + Raise(4f), 0.12f, 1.2f, 6, default);
                flames.AddSphere(at + Raise(5.45f), new float3(0.3f, 0.5f, 0.3f), 8, 6, 0f);
            }

            // The whole castle is off limits to any later scatter.
            for (var x = -plan.OuterX + 20f; x <= plan.OuterX - 20f; x += 30f)
                for (var z = -plan.OuterZ + 20f; z <= plan.OuterZ - 20f; z += 30f)
                    _blockers.Add((plan.World(x, z).xz, 22f));

            return (keep, keep + Raise(27f), centrepiece + Raise(36f));
        }

        // Keeps later scatter out of the castle corridor: a disc every 8m along it on
        // each side, covering that side's half of the corridor with some margin.
        private static void CourtyardBlockers(TrackLayout layout)
        {
            var run = layout.Castle;
            if (!run.HasValue) return;
            for (var d = run.Value.WallEnd; d <= run.Value.Exit; d += 8f)
            {
                var centre = layout.PositionAt(d);
                var side = SideOf(layout, d);
                for (var sign = -1; sign <= 1; sign += 2)
                {
                    // The corridor can be wider on one side than the other, so each side uses its
                    // own half-width.
                    var half = run.Value.HalfOn(sign);
                    // Each disc is centred at a quarter of the corridor's width and reaches 6m
                    // past that side's half.
                    _blockers.Add(((centre + side * sign * half * 0.5f).xz, half * 0.5f + 6f));
                }
            }
        }

        private static float3 SideOf(TrackLayout layout, float d) =>
            math.normalizesafe(math.cross(Up, layout.TangentAt(d)));

        private static float3 Floor(TrackLayout layout, float d, float lateral)
        {
            var p = layout.PositionAt(d);
            // The height is flattened to zero, so everything placed with this sits on the ground
            // plane whatever the track's elevation.
            return new float3(p.x, 0f, p.z) + SideOf(layout, d) * lateral;
        }

        // A castle laid along the corridor rather than around it: walls either side
        // from the outer wall to the exit, paving between them, a keep with a
        // centrepiece tower, a market, a well, and torches along the walls.
        private static (float3 anchor, float3 top, float3 centrepiece) CastleCourtyard(
            TrackLayout layout, CastleRun run, Rng rng, float wall,
            MeshBuilder stone, MeshBuilder slate, MeshBuilder wood, Func<MeshBuilder> banner,
            MeshBuilder[] tents, MeshBuilder thatch, MeshBuilder paving, MeshBuilder flames)
        {
            var height = run.Height + 1.5f;
            var uv = new float2(4f, 4f);

            // Corridor walls, both sides, from the outer wall's face to the exit.
            for (var sign = -1; sign <= 1; sign += 2)
            {
                var halfOn = run.HalfOn(sign);
                // The slack is the same as for the outer curtain and stops a near-zero final
                // segment.
                for (var d = run.WallEnd; d < run.Exit - 0.01f; d += 6f)
                {
                    var d1 = math.min(d + 6f, run.Exit);
                    var from = Floor(layout, d, sign * halfOn);
                    var to = Floor(layout, d1, sign * halfOn);
                    var tangent = math.normalizesafe(to - from);
                    var side = math.cross(Up, tangent);
                    // A 0.5m overlap closes the gaps between segments on curves.
                    var span = math.distance(from, to) + 0.5f;
                    var mid = (from + to) * 0.5f;
                    stone.AddBox(mid, new float3(span, height, 2.6f),
                        math.degrees(math.atan2(side.x, side.z)), uv);
                    Crenellate(stone, mid + Up * height, tangent, side, span, 2.6f);
                }

                // A banner every 18m on each wall.
                for (var d = run.WallEnd + 12f; d < run.Exit - 8f; d += 18f)
                {
                    var side = SideOf(layout, d);
                    // Banners hang 1.4m inside the wall line so they sit on the wall's inner face.
                    var across = Floor(layout, d, sign * (halfOn - 1.3f - 0.1f));
                    var across_angle = math.degrees(math.atan2(side.x, side.z));
                    banner().AddBox(across + Up * (height - 6.5f), new float3(2.4f, 5.5f, 0.12f), across_angle, Unit);
                }

                // Bookended with towers, one at each end of each full wall, so the corridor
                // reads as a gate between two keeps rather than as walls that stop.
                Tower(stone, slate, wood, banner(), Floor(layout, run.WallEnd, sign * halfOn), 4.2f, height + 5f);
                Tower(stone, slate, wood, banner(), Floor(layout, run.Exit, sign * halfOn), 4.2f, height + 5f);
            }

            // The end walls - at each end of the corridor, across its width: a high
            // lintel over the first, and a lower lintel with posts and a crossbar
            // under it over the second, the exit gate.
            EndWall(layout, run, run.WallEnd, wall, height, 2.6f, run.Height + 6.5f, stone, wood, banner, false);
            EndWall(layout, run, run.Exit, wall, height, 2.6f, 7.5f, stone, wood, banner, true);

            // Paving is laid in 3m strips from just outside the track wall to 1.3m short of each
            // corridor wall.
            for (var d = run.WallEnd; d < run.Exit - 0.01f; d += 3f)
            {
                var d1 = math.min(d + 3f, run.Exit);
                for (var sign = -1; sign <= 1; sign += 2)
                {
                    var inner = sign * (wall + 0.4f);
                    var outer = sign * (run.HalfOn(sign) - 1.3f);
                    // The paving is lifted 0.03m to stop it fighting with the ground in the depth
                    // buffer.
                    var lift = new float3(0, 0.03f, 0);
                    paving.AddPanel(
                        Floor(layout, d, inner) + lift, Floor(layout, d, outer) + lift,
                        Floor(layout, d1, outer) + lift, Floor(layout, d1, inner) + lift,
                        Up, new float2(4f, 4f));
                }
            }

            // The keep, on its own side of the track between the track wall and the
            // corridor wall, with its centrepiece tower on the far corner.
            var keepSide = run.KeepSide;
            // The keep is centred 4m past the midpoint between the outer wall and the start of the
            // courtyard.
            var keepD = (run.WallEnd + run.CourtyardStart) * 0.5f + 4f;
            var keepNear = wall + 3f;
            var keepFar = run.KeepHalf - 2.6f - 2f;
            // The keep is at least 8m wide even when the space between the track wall and the
            // corridor wall is narrower.
            var keepWide = math.max(8f, keepFar - keepNear);
            // The keep's length is the approach length less 16m, held between 16m and 30m.
            var keepLong = math.clamp(run.CourtyardStart - run.WallEnd - 16f, 16f, 30f);
            var keepAnchor = Floor(layout, keepD, keepSide * (keepNear + keepWide * 0.5f));
            var along = layout.TangentAt(keepD);
            along = math.normalizesafe(new float3(along.x, 0, along.z));
            var side_ = SideOf(layout, keepD);
            var angle = math.degrees(math.atan2(along.x, along.z));
            stone.AddBox(keepAnchor, new float3(keepWide, 20f, keepLong), angle, uv);
            Crenellate(stone, keepAnchor + Up * 20f, side_, along, keepWide, keepLong);
            var centrepiece = keepAnchor + side_ * keepSide * (keepWide * 0.5f) + along * (keepLong * 0.5f);
            Tower(stone, slate, wood, banner(), centrepiece, 3.4f, 28f);

            // A door on the keep's face towards the track, with a banner either side,
            // then a row of market stalls along the opposite side of the corridor.
            var centrepieceSide = keepAnchor - side_ * keepSide * (keepWide * 0.5f + 0.1f);
            wood.AddBox(centrepieceSide, new float3(0.2f, 4.5f, 3.4f), angle, new float2(2f, 2f));
            for (var sign = -1; sign <= 1; sign += 2)
                banner().AddBox(centrepieceSide + along * sign * (keepLong * 0.3f) + Up * 11f,
                    new float3(0.15f, 7f, 2.6f), angle, Unit);

            var stallSide = -keepSide;
            // Stalls stand 5m beyond the track wall, plus up to 2m of random set-back, on the side
            // away from the keep.
            var stallD = stallSide * (wall + 5f);
            var stallIndex = 0;
            for (var d = run.CourtyardStart + 10f; d < run.Exit - 12f; d += 14f)
            {
                var at = Floor(layout, d, stallD + stallSide * rng.Range(0f, 2f));
                var tangent = layout.TangentAt(d);
                var turn = math.degrees(math.atan2(tangent.x, tangent.z));
                var beside = SideOf(layout, d);
                for (var a = -1; a <= 1; a += 2)
                for (var b = -1; b <= 1; b += 2)
                    wood.AddBox(at + beside * a * 1.7f + math.normalizesafe(tangent) * b * 2.2f, new float3(0.2f, 2.6f, 0.2f), turn, Unit);
                wood.AddBox(at - beside * stallSide * 1.2f, new float3(1.2f, 1f, 4.4f), turn, Unit);
                // Tent colours cycle in order so that stalls next to each other differ.
                tents[stallIndex++ % tents.Length].AddRoof(at + Up * 2.6f, new float3(4f, 1.1f, 5f), turn + 90, new float2(2f, 2f));

                // Two stools in front of each stall.
                for (var tab = 0; tab < 2; tab++)
                    wood.AddCylinder(at + beside * stallSide * 2.6f + math.normalizesafe(tangent) * (tab * 1.4f - 0.7f), 0.45f, 1f, 10, default);
            }

            // A well on the keep's side, halfway between the courtyard's start and the exit.
            var wellD = (run.CourtyardStart + run.Exit) * 0.5f;
            var well = Floor(layout, wellD, keepSide * (wall + 7f));
            stone.AddCylinder(well, 1.5f, 1f, 14, new float2(3f, 1f));
            for (var side = -1; side <= 1; side += 2)
                wood.AddBox(well + side_ * side * 1.3f, new float3(0.2f, 2.8f, 0.2f), angle, Unit);
            thatch.AddCone(well + Up * 2.8f, 2f, 1.3f, 12);

            // A few thatched stacks scattered on the keep's side of the courtyard.
            for (var i = 0; i < 4; i++)
            {
                // Stacks are drawn between 10m out from the track wall and 6m inside the keep
                // side's half-width, and they are not recorded as blockers.
                var at = Floor(layout, rng.Range(run.CourtyardStart, run.Exit - 6f), keepSide * rng.Range(wall + 10f, run.KeepHalf - 6f));
                thatch.AddCylinder(at, 0.8f, 1.1f, 10, default);
            }

            // Torch posts along both corridor walls.
            for (var d = run.WallEnd + 6f; d < run.Exit; d += 16f)
                for (var sign = -1; sign <= 1; sign += 2)
                {
                    var at = Floor(layout, d, sign * (run.HalfOn(sign) - 1.3f - 0.8f));
                    wood.AddCylinder(at + Up * 3.2f, 0.12f, 1.2f, 6);
                    flames.AddSphere(at + Up * (3.2f + 1.2f + 0.25f), new float3(0.3f, 0.5f, 0.3f), segments: 8, rings: 6);
                }

            return (keepAnchor, keepAnchor + Up * 21f, centrepiece + Up * 28f);
        }

        private static void EndWall(
            TrackLayout layout, CastleRun run, float d, float wall, float height, float thickness, float lintel,
            MeshBuilder stone, MeshBuilder wood, Func<MeshBuilder> banner, bool gate)
        {
            var side = SideOf(layout, d);
            var forward = math.normalizesafe(math.cross(side, Up));
            var angle = math.degrees(math.atan2(forward.x, forward.z));
            var centre = layout.PositionAt(d);

            // Columns either side of the lintel, and wall from beside each column out
            // to the corridor's edge.
            for (var sign = -1; sign <= 1; sign += 2)
            {
                var jambLift = lintel + 5f;
                var columnCentre = Floor(layout, d, sign * (wall + 2.6f));
                stone.AddBox(columnCentre, new float3(4.4f, jambLift, 4.4f), angle, new float2(4f, 4f));
                Crenellate(stone, columnCentre + Up * jambLift, side, forward, 4.4f, 4.4f);
                banner().AddBox(columnCentre - forward * 2.25f + Up * (jambLift - 6f), new float3(2.2f, 4.5f, 0.1f), angle, Unit);
                var jamb = wall + 4.8f;
                var far = run.HalfOn(sign);
                // Side walls shorter than 1m are skipped, since the columns already fill that
                // space.
                if (far - jamb < 1f) continue;
                var jambCentre = Floor(layout, d, sign * (jamb + far) * 0.5f);
                stone.AddBox(jambCentre, new float3(far - jamb, height, thickness), angle, new float2(4f, 4f));
                Crenellate(stone, jambCentre + Up * height, side, forward, far - jamb, thickness);
            }

            // The lintel spans from the outer face of one column to the other: two column offsets
            // plus one column width.
            var lintelWidth = 2f * (wall + 2.6f) + 4.4f;
            var lintelAt = new float3(centre.x, 0, centre.z) + Up * lintel;
            stone.AddBox(lintelAt, new float3(lintelWidth, 3.2f, 3.8f), angle, new float2(4f, 4f));
            Crenellate(stone, lintelAt + Up * 3.2f, side, forward, lintelWidth, 3.8f);

            if (!gate) return;

            // Gate posts stand every 1.1m across the track width, hanging 0.9m below the lintel.
            for (var across = -wall + 0.6f; across < wall; across += 1.1f)
                wood.AddBox(lintelAt + side * across - Up * 0.9f, new float3(0.22f, 1.2f, 0.22f), angle, Unit);
            wood.AddBox(lintelAt - Up * 0.4f, new float3(2f * wall, 0.25f, 0.25f), angle, Unit);
        }
    }
}
