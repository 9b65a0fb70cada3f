/*
 * Places the scenery beside the track. It builds trees into shared trunk and crown builders, tests
 * whether a spot clears both the road and anything already registered with Blocked, and picks
 * wildlife loops on the ground or in the air. It also adds sign lights from a shared budget and
 * picks straight, open stretches for signs. Every helper draws from the Rng it is given, so the
 * order of the calls decides what each one draws.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using static ZaltaRel.Track.Wildlife;

namespace ZaltaRel.Track
{
    public static partial class DecorBuilder
    {
        /// <summary>One tree: a tapered trunk, a side branch when it leans far, and a clustered crown.</summary>
        private static void AddTree(float3 position, float scale, float3 lean, Rng rng, float3 up,
            MeshBuilder trunks, MeshBuilder[] crowns)
        {
            // Height is eight units per unit of scale, so a scale of 1.5 gives a height of 12, and
            // the top is pushed a quarter of the lean sideways.
            float height = 8f * scale;
            float3 top = position + up * height + lean * 0.25f;

            // The trunk runs through three points with radii tapering from 0.7 to 0.5 to 0.35
            // times scale, and the midpoint takes a tenth of the lean, so a leaning tree bends
            // gradually.
            trunks.AddTube(
                new List<float3> { position, position + up * (height * 0.5f) + lean * 0.1f, top },
                new List<float> { 0.7f * scale, 0.5f * scale, 0.35f * scale },
                segments: 7, uvLength: 4f);

            // A branch that follows the lean.
            if (math.lengthsq(lean) > 1f)
            {
                // A branch is added only when the lean is longer than one unit. A lean of (1.2, 0,
                // 0) has a squared length of 1.44 and gets one. The branch starts 1.5 below the
                // top and ends 0.9 of the lean out and 0.8 up.
                trunks.AddTube(
                    new List<float3>
                    {
                        top - up * 1.5f,
                        top + lean * 0.9f + up * 0.8f
                    },
                    new List<float> { 0.3f * scale, 0.15f * scale },
                    segments: 6, uvLength: 2f);
            }

            // Three times in four the tree's crown goes to crowns[0], otherwise to crowns[2], and
            // every blob of one tree goes into that single builder.
            MeshBuilder crownBuilder = rng.Chance(0.75f)
                ? crowns[0]
                : crowns[2];
            float crown = 4f * scale;
            // The top moves a further three quarters of the lean, so the crown sits a full lean
            // away from the upright line and hangs over the bent trunk.
            top += lean * 0.75f;
            // The main crown is centred half a crown above the shifted top and flattened to three
            // quarters of its width in height.
            crownBuilder.AddSphere(
                top + up * (crown * 0.5f),
                new float3(crown, crown * 0.75f, crown),
                segments: 10, rings: 7);

            // Three smaller blobs sit at random angles, 0.7 of a crown out in the x–z plane
            // whatever up is, and between 0.5 below and 1.5 above along up.
            for (int i = 0; i < 3; i++)
            {
                float angle = rng.Range(0f, 6.3f);
                crownBuilder.AddSphere(
                    top + new float3(math.cos(angle), 0f, math.sin(angle)) * (crown * 0.7f)
                        + up * rng.Range(-0.5f, 1.5f),
                    new float3(crown * 0.6f, crown * 0.5f, crown * 0.6f),
                    segments: 8, rings: 6);
            }
        }

        /// <summary>True when a thing of the given radius stands clear of the road and of anything placed.</summary>
        private static bool IsClear(TrackLayout layout, float clearance, float3 p, float radius)
        {
            // With a clearance of 12 and a radius of 2, the point must be more than 14 from the
            // centerline and must also not be blocked.
            return layout.DistanceToCenterline(p) > clearance + radius && !Blocked(p, radius);
        }

        private static MeshBuilder RandomBanner(MeshBuilder[] banners, Rng rng)
        {
            return banners[rng.NextInt(banners.Length)];
        }

        /// <summary>A point given in local coordinates of a rotated frame at the origin.</summary>
        private static float3 LocalPoint(float3 origin, quaternion rotation, float lx, float ly, float lz)
        {
            // The local offset is rotated into the frame first and then added to the origin.
            return origin + math.mul(rotation, new float3(lx, ly, lz));
        }

        /// <summary>A ground loop beside the road whose whole path stays clear; none after 30 tries.</summary>
        private static Route? GroundRoute(TrackLayout layout, Rng rng, float3 up, float clearance,
            float size, float radiusFrom, float radiusTo, float speed, float near)
        {
            for (int attempt = 0; attempt < 30; attempt++)
            {
                float along = rng.Range(0f, layout.Length);
                float side = rng.Chance(0.5f) ? 1f : -1f;
                // The normal lies across the road, perpendicular to both up and the tangent, and
                // side picks the left or right of the road.
                float3 normal = math.normalizesafe(math.cross(up, layout.TangentAt(along)));
                // The centre sits clearance + near + radiusTo out, which keeps it past the road by
                // the largest radius allowed. The second radius is 0.6 of a fresh draw, which
                // makes the loop an ellipse.
                var route = new Route
                {
                    Center = layout.PositionAt(along) + normal * side * (clearance + near + radiusTo),
                    Radii = new float2(rng.Range(radiusFrom, radiusTo), rng.Range(radiusFrom, radiusTo) * 0.6f),
                    Yaw = rng.Range(0f, 6.3f),
                    Speed = speed,
                    Phase = rng.Range(0f, 6.3f),
                    Direction = rng.Chance(0.5f) ? 1f : -1f
                };
                // The centre is set to height zero whatever the road's height is there.
                route.Center.y = 0f;

                bool clear = true;
                // Twenty-four samples, π/12 apart, cover the whole loop, and the check stops at
                // the first sample that is too close or blocked.
                for (int k = 0; k < 24 && clear; k++)
                {
                    float3 p = route.At(k * Mathf.PI / 12f);
                    clear = layout.DistanceToCenterline(p) > clearance + size && !Blocked(p, size);
                }

                if (clear)
                {
                    return route;
                }
            }

            // After thirty rejected loops there is no route, so callers must handle null.
            return null;
        }

        /// <summary>A flight loop beyond the wall line, lifted above the walkways wherever it passes near the road.</summary>
        private static Route FlyingRoute(TrackLayout layout, Rng rng, float3 up, float wallLine,
            float height, float size, float radiusFrom, float radiusTo, float speed)
        {
            float along = rng.Range(0f, layout.Length);
            float side = rng.Chance(0.5f) ? 1f : -1f;
            float3 normal = math.normalizesafe(math.cross(up, layout.TangentAt(along)));
            // The centre lies between 6 and 50 units past the wall line on the chosen side. Unlike
            // the ground loop, both radii come from the full range.
            var route = new Route
            {
                Center = layout.PositionAt(along) + normal * side * rng.Range(wallLine + 6f, wallLine + 50f),
                Radii = new float2(rng.Range(radiusFrom, radiusTo), rng.Range(radiusFrom, radiusTo)),
                Yaw = rng.Range(0f, 6.3f),
                Height = height,
                Rise = rng.Range(0.5f, 3f),
                Speed = speed,
                Phase = rng.Range(0f, 6.3f),
                Direction = rng.Chance(0.5f) ? 1f : -1f
            };
            route.Center.y = 0f;

            // The loop's lowest point is taken as its height minus its rise.
            float lowest = height - route.Rise;
            for (int k = 0; k < 24; k++)
            {
                float3 p = route.At(k * Mathf.PI / 12f);
                // If any sample comes within wallLine + size + 3 of the centerline while the
                // lowest point is below TubeHeight + size + 2, the whole loop is lifted. With
                // TubeHeight 5, size 1, rise 2 and height 6, the lowest point is 4, which is below
                // 8, so the height becomes 10 to 16 and the lowest point 8 to 14.
                if (layout.DistanceToCenterline(p) < wallLine + size + 3f && lowest < TubeHeight + size + 2f)
                {
                    route.Height = TubeHeight + size + 2f + route.Rise + rng.Range(0f, 6f);
                    break;
                }
            }

            return route;
        }

        /// <summary>A point light for a sign, while the light budget lasts.</summary>
        private static void AddSignLight(Transform root, ref int signLights, float3 at, int sign)
        {
            // The budget is shared by reference across calls. Each light made uses one, and once
            // it reaches zero further signs get no light.
            if (signLights <= 0)
            {
                return;
            }

            signLights--;
            Light light = new GameObject("Enseigne (lumière)").AddComponent<Light>();
            light.transform.SetParent(root, false);
            light.transform.position = at;
            light.type = LightType.Point;
            light.range = 14f;
            light.intensity = 4f;
            // The modulo wraps sign indices past the end of the colour table back onto it.
            light.color = CitySignColors[sign % CitySignColors.Length];
            light.shadows = LightShadows.None;
        }

        /// <summary>The angle the road turns between the two ends of a span around a distance.</summary>
        private static float TurnAngle(TrackLayout layout, float d, float span)
        {
            // The dot product is clamped because rounding can push it just past ±1, where acos
            // would return NaN. The result is in radians, from 0 to π.
            return math.acos(math.clamp(math.dot(layout.TangentAt(d - span), layout.TangentAt(d + span)), -1f, 1f));
        }

        /// <summary>True off any structure, on a near-straight stretch, with no pocket on either side.</summary>
        private static bool SignSpotFree(TrackLayout layout, float d)
        {
            // A spot qualifies only if neither it nor the points 10 either side lie on a
            // structure, and the road turns less than 0.28 radians over the 50 units around it. A
            // positive PocketAt on either side rules it out.
            return !OnStructure(layout, d)
                && !OnStructure(layout, d - 10f)
                && !OnStructure(layout, d + 10f)
                && TurnAngle(layout, d, 25f) < 0.28f
                && layout.PocketAt(d, -1) <= 0f
                && layout.PocketAt(d, 1) <= 0f;
        }
    }
}
