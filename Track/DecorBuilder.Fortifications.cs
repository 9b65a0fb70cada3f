namespace ZaltaRel.Track
{
    using System;
    using ZaltaRel.Core;
    using Unity.Mathematics;

    public static partial class DecorBuilder
    {
        /// <summary>A walled rectangle: crenellated stone sides with towers spaced along each one.</summary>
        private static void Enclosure(MeshBuilder stone, MeshBuilder slate, MeshBuilder wood,
                                      Func<MeshBuilder> banner, float2 min, float2 max)
        {
            // Corners run counter-clockwise when viewed from above with +z up the page, so
            // rotating each side vector by +90 degrees yields a direction that points into the
            // rectangle.
            var corners = new[] { new float2(min.x, min.y), new float2(max.x, min.y),
                                  new float2(max.x, max.y), new float2(min.x, max.y) };
            for (int i = 0; i < 4; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % 4];
                float length = math.distance(a, b);
                // Dividing by the side length gives a unit vector, so a zero-width or zero-depth
                // rectangle makes length zero and produces NaN directions.
                float3 side = new float3(b.x - a.x, 0, b.y - a.y) / length;
                float3 inward = new float3(-side.z, 0, side.x);
                float yaw = math.degrees(math.atan2(inward.x, inward.z));
                float3 mid = new float3((a.x + b.x) * 0.5f, 0, (a.y + b.y) * 0.5f);
                stone.AddBox(mid, new float3(length, 12, 3), yaw, new float2(4, 4));
                Crenellate(stone, mid + new float3(0, 12, 0), side, inward, length, 3);
                // This gives about one tower per 80m of wall, and never fewer than one. A 200m
                // side gets round(2.5) = 2 towers, because math.round rounds halves to even.
                int towers = math.max(1, (int)math.round(length / 80f));
                // Towers sit at fractions t/towers of the side, starting at corner a, so no tower
                // lands on b. The next side's t = 0 covers that corner instead.
                for (int t = 0; t < towers; t++)
                    Tower(stone, slate, wood, banner(),
                          new float3(a.x, 0, a.y) + side * (length * t / towers), 5, 18);
            }
        }

        /// <summary>Towers flanking the ramparts where the road crosses the 5m height line.</summary>
        private static void RampartTowers(TrackLayout layout, MeshBuilder stone, MeshBuilder slate,
                                          MeshBuilder wood, Func<MeshBuilder> banner, float wall)
        {
            var p = layout.Points;
            int n = p.Count;
            float3 up = new float3(0, 1, 0);
            for (int i = 0; i < n; i++)
            {
                // This detects a crossing between the previous point and this one, in either
                // direction. The index wraps, so the crossing between the last point and the first
                // is also found.
                if ((p[i].y > 5) != (p[(i - 1 + n) % n].y > 5))
                {
                    var at = p[i];
                    if (layout.Castle is { } run)
                    {
                        int hint = -1;
                        float leg = layout.Project(at, ref hint);
                        // Crossings inside the castle run, padded by 4m at each end, get no
                        // towers, so they do not collide with the castle's own walls and gate.
                        if (leg > run.WallEnd - 4f && leg < run.Exit + 4f) continue;
                    }
                    // The tangent is a central difference across the two neighbouring points.
                    // normalizesafe returns zero when both neighbours coincide, and then both
                    // towers land on the centerline.
                    float3 tangent = math.normalizesafe(p[(i + 1) % n] - p[(i - 1 + n) % n]);
                    float3 perp = math.normalizesafe(math.cross(up, tangent));
                    for (int side = -1; side <= 1; side += 2)
                    {
                        float3 c = new float3(at.x, 0, at.z) + perp * side * (wall + 4f);
                        // This skips a tower whose spot is nearer than the wall distance to some
                        // other stretch of road. 3.8 rather than 4 leaves a small margin for the
                        // tower's own offset.
                        if (layout.DistanceToCenterline(c) < wall + 3.8f) continue;    // opposite wall
                        Tower(stone, slate, wood, banner(), c, 3.4f, at.y + 7f);
                    }
                }
            }
        }

        private static bool InTunnel(TrackLayout layout, float d)
        {
            foreach (var f in layout.Features)
                if (f.Kind == TrackFeatureKind.Tunnel && f.Contains(d, layout.Length)) return true;
            return false;
        }

        /// <summary>
        /// Where the keep goes: on the lake when it is big enough, otherwise in the nearest
        /// clear patch far enough from the ribbon. Also returns the plateau size and the
        /// direction the gate should face.
        /// </summary>
        private static (float3 position, float plateau, float3 faceTo)? CastleSpot(
            TrackLayout layout, Rng rng, float clearance)
        {
            // Item2 is the lake radius. Only lakes wider than 40m hold the castle, and the plateau
            // is clamped to 12 to 26m whatever 0.3 times the radius gives.
            if (_lake is { } water && water.Item2 > 40f)
            {
                var (lake, radius) = water;
                var p = new float3(lake.x, 0, lake.y);
                // Here the plateau is derived from the radius, for example a 60m radius gives 60 *
                // 0.3, clamped into the range [12, 26].
                return (p, math.clamp(radius * 0.3f, 12, 26), Towards(layout, p));
            }
            if (NearestFreeSpot(layout, rng, clearance, 38) is { } spot)
                return (spot, 20, Towards(layout, spot));
            return null;
        }

        private static float3? NearestFreeSpot(TrackLayout layout, Rng rng, float clearance, float radius)
        {
            float3? best = null;
            float near = float.MaxValue;
            // There are 240 random samples, and the one closest to the road that still keeps
            // clearance + radius + 6 of gap and is not blocked wins. The result is null when every
            // sample fails, so callers must handle having no castle.
            for (int i = 0; i < 240; i++)
            {
                var s = Anywhere(layout, rng, Margin * 0.6f);
                float distance = layout.DistanceToCenterline(s);
                if (distance < near && distance >= clearance + radius + 6 && !Blocked(s, radius))
                {
                    best = s;
                    near = distance;
                }
            }
            return best;
        }

        /// <summary>Horizontal direction to the ribbon, so the gate faces the road.</summary>
        private static float3 Towards(TrackLayout layout, float3 p)
        {
            int hint = -1;
            var toward = layout.PositionAt(layout.Project(p, ref hint));
            // The fallback +z direction is used when p lies on the centerline itself, where the
            // horizontal offset is zero.
            return math.normalizesafe(new float3(toward.x - p.x, 0, toward.z - p.z), new float3(0, 0, 1));
        }

        /// <summary>A square fortress: stone walls, corner towers with slate caps, a gatehouse
        /// over the south, a keep and banners.</summary>
        private static void Fortress(MeshBuilder stone, MeshBuilder slate, MeshBuilder wood,
                                     Func<MeshBuilder> banner, float3 c, float half, float yaw)
        {
            var rot = quaternion.RotateY(math.radians(yaw));
            float3 right = math.mul(rot, new float3(1, 0, 0));
            float3 forward = math.mul(rot, new float3(0, 0, 1));
            float3 At(float lx, float lz) => c + right * lx + forward * lz;
            var wall = new float2(4, 4);

            // Four whole curtain walls with crenellated tops.
            stone.AddBox(At(0, half), new float3(2 * half, 9, 2.2f), yaw, wall);
            stone.AddBox(At(0, -half), new float3(2 * half, 9, 2.2f), yaw, wall);
            stone.AddBox(At(half, 0), new float3(2.2f, 9, 2 * half), yaw, wall);
            stone.AddBox(At(-half, 0), new float3(2.2f, 9, 2 * half), yaw, wall);
            var crown = new float3(0, 9, 0);
            Crenellate(stone, At(0, half) + crown, right, forward, 2 * half, 2.2f);
            Crenellate(stone, At(0, -half) + crown, right, forward, 2 * half, 2.2f);
            Crenellate(stone, At(half, 0) + crown, right, forward, 2.2f, 2 * half);
            Crenellate(stone, At(-half, 0) + crown, right, forward, 2.2f, 2 * half);

            // Corner tower radius grows with the fortress, for example half = 20 gives 0.16 * 20 +
            // 1.6 = 4.8.
            float r = 0.16f * half + 1.6f;
            const float top = 15;
            for (int i = 0; i < 4; i++)
                Tower(stone, slate, wood, banner(), At(i < 2 ? -half : half, i % 2 == 0 ? -half : half), r, top);

            // Gatehouse: two flanking towers across the south wall plus a wooden gate.
            for (int t = -1; t <= 1; t += 2)
            {
                // At local +z = half the gatehouse faces forward, so the fortress yaw decides
                // which way the gate opens.
                var at = At(t * 3.3f, half + 0.6f);
                stone.AddBox(at, new float3(3, 12, 3.4f), yaw, wall);
                Crenellate(stone, at + new float3(0, 12, 0), right, forward, 3, 3.4f);
            }
            // The gate sits 1.1 out, just past the gatehouse blocks at 0.6, so it shows in front
            // of the wall.
            wood.AddBox(At(0, half + 1.1f), new float3(3.6f, 5, 0.2f), yaw, new float2(2, 2));

            // Keep: a taller square block set back, with a roofed turret.
            float kx = 0.9f * half, kz = 0.8f * half, khigh = 18.9f;
            var keep = At(0, -0.15f * half);
            stone.AddBox(keep, new float3(kx, khigh, kz), yaw, wall);
            Crenellate(stone, keep + new float3(0, khigh, 0), right, forward, kx, kz);
            Tower(stone, slate, wood, banner(), At(0.45f * half, -0.55f * half),
                  0.12f * half + 1.6f, 27f);

            // Two banners hung on the keep's front face.
            for (int k = -1; k <= 1; k += 2)
                banner().AddBox(At(k * 0.2f * half, -0.15f * half + kz * 0.5f + 0.1f) + new float3(0, khigh - 8, 0),
                                new float3(2.4f, 6, 0.15f), yaw, Unit);
        }

        /// <summary>A round flanking tower with a slate cap, a flagpole and a flag.</summary>
        private static void Tower(MeshBuilder stone, MeshBuilder slate, MeshBuilder wood,
                                  MeshBuilder flag, float3 foot, float radius, float height)
        {
            float circumference = 2f * math.PI * radius;
            stone.AddCylinder(foot, radius, height, 14, new float2(circumference / 4f, height / 4f));
            stone.AddCylinder(foot + new float3(0, height - 1.4f, 0), radius + 0.5f, 1.4f, 14,
                              new float2((circumference + 3) / 4f, 0.35f));      // corbel ring
            slate.AddCone(foot + new float3(0, height, 0), radius + 0.9f, radius * 2.2f + 1f, 14);
            var tip = foot + new float3(0, height + radius * 2.2f + 1f, 0);
            wood.AddCylinder(tip - new float3(0, 0.4f, 0), 0.08f, 3.2f, 5);
            flag.AddBox(tip + new float3(0.9f, 1.8f, 0), new float3(1.8f, 1, 0.06f), 0, Unit);
        }

        /// <summary>Rows of merlons along the edges of a wall top.</summary>
        private static void Crenellate(MeshBuilder builder, float3 top, float3 x, float3 z,
                                       float sizeX, float sizeZ)
        {
            float yaw = math.degrees(math.atan2(z.x, z.z));

            void Edge(float3 from, float3 dir, float length, float3 inward, bool alongX)
            {
                // Merlons are 0.8 wide with 0.8 gaps, giving a 1.6 pitch. A 10m edge gets (10.8 /
                // 1.6) = 6 merlons spanning 9.6, centred with 0.2 spare at each end.
                int count = math.max(1, (int)((length + 0.8f) / 1.6f));
                float span = count * 0.8f + (count - 1) * 0.8f;
                for (int i = 0; i < count; i++)
                {
                    // The extra 0.4 moves from a merlon's leading edge to its centre. The inward
                    // 0.25 keeps the 0.5-deep merlon on top of the wall.
                    var p = from + dir * ((length - span) * 0.5f + i * 1.6f + 0.4f) + inward * 0.25f;
                    builder.AddBox(p, alongX ? new float3(0.8f, 0.9f, 0.5f) : new float3(0.5f, 0.9f, 0.8f),
                                   yaw, Unit);
                }
            }

            float hx = sizeX * 0.5f, hz = sizeZ * 0.5f;
            // Edges get merlons only when they are at least 0.6 of the other side's length, so a
            // thin wall such as 2.2 by 40 gets merlons on its long edges only.
            if (sizeX >= sizeZ * 0.6f) { Edge(top - x * hx + z * hz, x, sizeX, -z, true); Edge(top - x * hx - z * hz, x, sizeX, z, true); }
            if (sizeZ >= sizeX * 0.6f) { Edge(top - x * hx - z * hz, z, sizeZ, x, false); Edge(top + x * hx - z * hz, z, sizeZ, -x, false); }
        }

        /// <summary>Mark every cell the castle plan covers with walls, a moat or grounds so
        /// nothing else is placed there. Coarse on purpose: cells of 16m, each blocking 12m.</summary>
        private static void CastlePlanBlockers(TrackLayout layout)
        {
            if (layout.CastlePlan is not { } plan) return;
            const float cell = 16;
            // The grid spans inner size plus moat in 16m steps with 12m blocker radii, so
            // neighbouring discs overlap and leave no gaps. The last row may stop up to 16m short
            // of the far edge.
            for (float x = -plan.InnerX - plan.Moat; x <= plan.InnerX + plan.Moat; x += cell)
                for (float z = -plan.InnerZ - plan.Moat; z <= plan.InnerZ + plan.Moat; z += cell)
                    _blockers.Add((plan.World(x, z).xz, 12f));

            // Extra along the outer face so walls, gates and towers are covered.
            foreach (var (a, b) in Sides(plan))
            {
                float length = math.distance(a, b);
                // A zero-length side would divide by zero in s / length. Stepping every 10m with
                // 10m radii keeps the outer face continuously covered.
                for (float s = 0; s <= length; s += 10f)
                    _blockers.Add((plan.World(math.lerp(a, b, s / length)).xz, 10f));
            }
        }

        private static (float2, float2)[] Sides(CastlePlan plan)
        {
            float x = plan.OuterX, z = plan.OuterZ;
            return new[] { (new float2(-x, -z), new float2(x, -z)), (new float2(x, -z), new float2(x, z)),
                           (new float2(x, z), new float2(-x, z)),  (new float2(-x, z), new float2(-x, -z)) };
        }
    }
}
