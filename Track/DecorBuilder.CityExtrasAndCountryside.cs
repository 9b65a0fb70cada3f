/*
 * Builds decoration geometry around a course and hangs it under a root transform. Most geometry is
 * added to MeshBuilder instances grouped by material, and each builder becomes one child object
 * only after every piece has been added, through Emit or a similar block at the end of CityStuds.
 * A lamp-pool material and its texture are cached in static fields shared across calls. The ground
 * tiling is written into a per-renderer property block rather than into the shared material. The
 * many small helpers take a context struct by ref, through which a calling method hands over its
 * layout, random generator, target builders and side or bound settings.
 */
using System;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Builds a theme's decoration around a course. Meshes are merged per material so the whole
    /// set batches onto a handful of draw calls, and emissive pieces are pulsed by NeonAnimator.
    /// </summary>
    public static partial class DecorBuilder
    {
        /// <summary>
        /// Sets the ground's base-map tiling so that one texture tile spans CityPeriod
        /// world units, anchored at the given origin.
        /// </summary>
        private static void AlignCityGround(Transform root, float originX, float originZ)
        {
            // The ground is looked up as a child named "Ground" of root's parent; if root has no
            // parent or there is no such child, the method changes nothing.
            Transform ground = root.parent != null ? root.parent.Find("Ground") : null;
            // Without a renderer, a material or a main texture, the tiling would have no visible
            // effect, so the method exits.
            if (ground == null || !ground.TryGetComponent(out Renderer renderer)
                || renderer.sharedMaterial == null || renderer.sharedMaterial.mainTexture == null)
            {
                return;
            }
            if (!ground.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null)
            {
                return;
            }

            Mesh mesh = filter.sharedMesh;
            Vector3[] verts = mesh.vertices;
            Vector2[] uvs = mesh.uv;
            // A mesh with no uvs returns an empty array, which fails the length match. At least
            // two vertices are needed to span a diagonal.
            if (uvs.Length != verts.Length || verts.Length < 2)
            {
                return;
            }
            // Span the quad's own diagonal rather than assuming which corner is which.
            // Position and uv move in lockstep along it, so an axis's world-to-uv
            // mapping is a single slope and intercept.
            static float along(Vector3 v) => v.x + v.z;
            // After the scan, low and high index the vertices with the smallest and largest x+z.
            // Because the comparisons are strict, ties keep the earliest index.
            int low = 0, high = 0;
            for (int i = 1; i < verts.Length; i++)
            {
                if (along(verts[i]) < along(verts[low]))
                {
                    low = i;
                }
                if (along(verts[i]) > along(verts[high]))
                {
                    high = i;
                }
            }
            // For example, a quad running from local (-5,-5) with uv (0,0) to (5,5) with uv (1,1)
            // gives su = 1/10 = 0.1 and ou = 0 - 0.1*(-5) = 0.5, so u = 0.1*x + 0.5.
            float su = (uvs[high].x - uvs[low].x) / (verts[high].x - verts[low].x);
            float sv = (uvs[high].y - uvs[low].y) / (verts[high].z - verts[low].z);
            float ou = uvs[low].x - su * verts[low].x;
            float ov = uvs[low].y - sv * verts[low].z;
            // If the uv does not change along an axis, the slope is near zero, and the tiling
            // below divides by it.
            if (Mathf.Abs(su) < 1e-6f || Mathf.Abs(sv) < 1e-6f)
            {
                return;
            }

            // One tiling unit covers CityPeriod world units; non-uniform scale
            // just scales one axis's range.
            float scaleX = ground.localScale.x;
            float scaleZ = ground.localScale.z;
            // Reading the existing block first keeps any other properties already set on this
            // renderer. The block overrides the shared material for this renderer only.
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            // World x equals position.x + scaleX*(u - ou)/su, and the tile coordinate is (worldX -
            // originX)/CityPeriod. Rewriting that as u*tiling + offset gives these terms. With su
            // = 0.1 and scale 1, the tiling is 10/CityPeriod. Only position and localScale enter,
            // so any rotation of the ground is not taken into account.
            block.SetVector("_BaseMap_ST", new Vector4(
                scaleX / (su * CityPeriod),
                scaleZ / (sv * CityPeriod),
                (ground.position.x - originX - ou * scaleX / su) / CityPeriod,
                (ground.position.z - originZ - ov * scaleZ / sv) / CityPeriod));
            renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Material for the lamp pools: a copy of the given additive material using a
        /// generated radial falloff texture. Cached, and rebuilt when the template changes.
        /// </summary>
        private static Material LampPoolMaterial(Material additive)
        {
            // The cache only hits for the very same template reference. A different template
            // builds a new material but reuses the existing texture.
            if (_lampPool != null && _lampPoolTemplate == additive)
            {
                return _lampPool;
            }
            _lampPoolTemplate = additive;
            if (_lampPoolTexture == null)
            {
                // The texture is made once and kept for later rebuilds. DontUnloadUnusedAsset
                // stops Unity's unused-asset sweep from unloading it.
                var texture = new Texture2D(64, 64, TextureFormat.RGBA32, mipChain: false)
                {
                    name = "Flaque de lampadaire",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.DontUnloadUnusedAsset,
                };
                _lampPoolTexture = texture;
                var pixels = new Color[64 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // d is the distance from the texel centre to the texture centre, scaled so
                        // the middle of each edge gives 1. Texel (32,32) gives d ≈ 0.022 and alpha
                        // ≈ 0.978² ≈ 0.956. Corner texels have d ≈ 1.38, which clamps to alpha 0.
                        // Squaring makes the falloff softer toward the rim.
                        float d = math.length(new float2((x + 0.5f) / 64f - 0.5f, (y + 0.5f) / 64f - 0.5f)) * 2f;
                        float a = math.saturate(1f - d);
                        pixels[y * 64 + x] = new Color(1f, 1f, 1f, a * a);
                    }
                }
                _lampPoolTexture.SetPixels(pixels);
                // Apply uploads the pixel data to the GPU; SetPixels alone only changes the CPU
                // copy.
                _lampPoolTexture.Apply();
            }
            // Multiplying the Color by 0.95 scales its alpha too, so the tint ends as (0.95, 0.76,
            // 0.5225, 0.95).
            _lampPool = new Material(additive) { name = "Flaques de lampadaires" };
            const float lampPoolBoost = 0.95f;
            _lampPool.SetTexture("_BaseMap", _lampPoolTexture);
            _lampPool.SetColor("_BaseColor", new Color(1f, 0.8f, 0.55f, 1f) * lampPoolBoost);
            return _lampPool;
        }

        /// <summary>
        /// Shared constants: Unit is the uv scale of 1 passed to box builders, and Up is the world
        /// vertical used for cross products.
        /// </summary>
        private static readonly float2 Unit = new float2(1f, 1f);
        private static readonly float3 Up = new float3(0f, 1f, 0f);
        private static readonly float2 FacadeUv = new float2(24f, 25.6f);
        private static readonly float2 RoofUv = new float2(0.004f, 0.004f);

        /// <summary>
        /// The repeats weight the palette: pink and orange each appear three times, cyan and purple
        /// twice each.
        /// </summary>
        private static readonly Color[] CitySignColors =
        {
            new Color(1f, 0.15f, 0.55f),
            new Color(1f, 0.5f, 0.1f),
            new Color(0.1f, 0.85f, 1f),
            new Color(0.6f, 0.2f, 1f),
            new Color(1f, 0.15f, 0.55f),
            new Color(0.1f, 0.85f, 1f),
            new Color(1f, 0.15f, 0.55f),
            new Color(1f, 0.5f, 0.1f),
            new Color(0.6f, 0.2f, 1f),
            new Color(1f, 0.5f, 0.1f),
        };

        /// <summary>
        /// Indices 0 and 1 of DecorAccents are both used below, so at least two accent materials
        /// are required. Open tracks get no studs.
        /// </summary>
        private static void CityStuds(TrackLayout layout, TrackTheme theme, Transform root, float wallOffset)
        {
            if (theme.DecorAccents.Length < 2 || theme.OpenTrack)
            {
                return;
            }
            // Studs every 6 m along both walls; alternate stations go to separate
            // meshes so neighbours can pulse out of phase.
            var kinds = new MeshBuilder[4];
            // Builder index = (left ? 0 : 2) + station parity: 0 is left-even, 1 is left-odd, 2 is
            // right-even, 3 is right-odd.
            for (int k = 0; k < kinds.Length; k++)
            {
                kinds[k] = new MeshBuilder();
            }
            // station advances in the loop header, so it also counts stations skipped by continue.
            // Parity therefore follows distance: station = (distance - 3)/6.
            int station = 0;
            // With Length 100, the stations run 3, 9, …, 93, which is 16 of them. The next one,
            // 99, is not below 97.
            for (float distance = 3f; distance < layout.Length - 3f; distance += 6f, station++)
            {
                if (OnStructure(layout, distance))
                {
                    continue;
                }
                float3 position = layout.PositionAt(distance);
                // For a tangent along +z, cross(Up, tangent) = (1,0,0), so side +1 lies on +x and
                // the yaw is atan2(1,0) = 90°.
                float3 lateral = math.normalize(math.cross(Up, layout.TangentAt(distance)));
                float yaw = math.degrees(math.atan2(lateral.x, lateral.z));
                for (int side = -1; side <= 1; side += 2)
                {
                    // The stud sits at half the width plus the wall offset plus the local pocket,
                    // then 0.35 back toward the course. It is lifted 0.02 so it does not sit flush
                    // in the ground.
                    float offset = layout.Width * 0.5f + wallOffset + layout.PocketAt(distance, side) - 0.35f;
                    kinds[(side < 0 ? 0 : 2) + (station & 1)].AddBox(
                        position + lateral * side * offset + new float3(0f, 0.02f, 0f),
                        new float3(0.3f, 0.16f, 0.3f), yaw, Unit, float2.zero);
                }
            }

            for (int k = 0; k < kinds.Length; k++)
            {
                if (kinds[k].IsEmpty)
                {
                    continue;
                }
                // k 0 and 1 hold side -1 and use accent 1; k 2 and 3 hold side +1 and use accent
                // 0.
                var studs = new GameObject(k < 2 ? "Plots gauche" : "Plots droite");
                studs.transform.SetParent(root, false);
                studs.AddComponent<MeshFilter>().sharedMesh = kinds[k].ToMesh(studs.name);
                var studsRenderer = studs.AddComponent<MeshRenderer>();
                studsRenderer.sharedMaterial = theme.DecorAccents[k < 2 ? 1 : 0];
                // Studs cast no shadows. The pulse call gets phase 0 for the even-station meshes
                // (k 0 and 2) and π for the odd ones.
                studsRenderer.shadowCastingMode = ShadowCastingMode.Off;
                // Alternate stations pulse half a period apart.
                NeonAnimator.Pulse(studs, 1.2f, (k & 1) == 0 ? 0f : Mathf.PI);
            }
        }
        /// <summary>
        /// Countryside scenery around the course in theme colours: round-topped and
        /// conical trees kept clear of the course, a ring of distant hills and clouds overhead.
        /// </summary>
        private static void Countryside(TrackLayout layout, TrackTheme theme, Rng rng, Transform root, float clearance)
        {
            // There is one foliage builder per accent material and one hill builder per secondary
            // material, each with at least one. With an empty array, that single builder gets a
            // null material and Emit skips it.
            var trunks = new MeshBuilder();
            var foliage = new MeshBuilder[Mathf.Max(1, theme.DecorAccents.Length)];
            for (int i = 0; i < foliage.Length; i++)
            {
                foliage[i] = new MeshBuilder();
            }
            var mountains = new MeshBuilder[Mathf.Max(1, theme.DecorSecondary.Length)];
            for (int i = 0; i < mountains.Length; i++)
            {
                mountains[i] = new MeshBuilder();
            }

            // Bounds fills min and max in the xz plane, with float2.y standing for z. Bounds from
            // (0,0) to (200,100) give center (100,50) and range (227.5,177.5).
            float2 min = default, max = default;
            layout.Bounds(ref min, ref max);
            float2 center = (min + max) * 0.5f;
            float2 range = (max - min) * 0.5f + 127.5f;

            // Trees scattered around the course, thinning out with distance from it.
            int lowland = (int)(900f * theme.DecorDensity);
            for (int i = 0; i < lowland; i++)
            {
                var spot = new float3(
                    center.x + rng.Range(-range.x, range.x), 0f,
                    center.y + rng.Range(-range.y, range.y));
                float spotLine = layout.DistanceToCenterline(spot);
                // Spots inside the clearance are dropped. Beyond it, the keep chance falls from
                // 0.90 at the clearance to 0.25 at 120 m past it; 60 m past gives t = 0.5 and a
                // keep chance of 0.575. Thanks to short-circuiting, NextFloat is only drawn for
                // spots outside the clearance. Reordering these tests changes which random draws
                // happen, and so changes the whole scatter for a given generator state.
                if (spotLine < clearance
                    || rng.NextFloat() > math.lerp(0.90f, 0.25f, math.saturate((spotLine - clearance) / 120f))
                    || Blocked(spot, 3f))
                {
                    continue;
                }
                // The canopy builder is drawn before the tree type, which keeps the order of
                // random draws fixed.
                MeshBuilder canopy = foliage[rng.NextInt(foliage.Length)];
                float scale = rng.Range(0.8f, 1.4f);
                // Round-topped trees make up 60%. At scale 1 with radius 2.5, the canopy centre is
                // at 2.4 + 2.0 = 4.4 m. Forty percent of them get a second, smaller lobe shifted
                // 0.6·radius along +x.
                if (rng.Chance(0.6f))
                {
                    trunks.AddCylinder(spot, 0.35f * scale, 2.6f * scale, 7);
                    float radius = rng.Range(2.2f, 3.2f) * scale;
                    canopy.AddSphere(
                        spot + new float3(0f, 2.4f * scale + radius * 0.8f, 0f),
                        new float3(radius, radius * 0.9f, radius), 10, 7);
                    if (rng.Chance(0.4f))
                    {
                        canopy.AddSphere(
                            spot + new float3(radius * 0.6f, 2.2f * scale + radius * 0.5f, 0f),
                            new float3(radius * 0.6f, radius * 0.55f, radius * 0.6f), 10, 7);
                    }
                }
                else
                {
                    // Conical trees get a short, thick trunk and three stacked cones. At scale 1,
                    // the cone bases are at 1.3, 3.0 and 4.7 m, with radii 2.6, 1.9 and 1.2 and
                    // height 3.2.
                    trunks.AddCylinder(spot, 0.5f * scale, 1.6f * scale, 6);
                    for (int layer = 0; layer < 3; layer++)
                    {
                        canopy.AddCone(
                            spot + new float3(0f, (1.3f + layer * 1.7f) * scale, 0f),
                            (2.6f - layer * 0.7f) * scale, 3.2f * scale, 9);
                    }
                }
            }
            // The hills sit 60–140 m beyond the larger half range. There are 18 ridges 20° apart,
            // each jittered by up to ±0.1 rad. Each is sunk by 12% of its radius and flattened to
            // 0.28–0.42 of it.
            float mountainRing = Mathf.Max(range.x, range.y) + 60f;
            for (int ridge = 0; ridge < 18; ridge++)
            {
                float bearing = Mathf.PI * 2f * ridge / 18f + rng.Range(-0.1f, 0.1f);
                float distance = mountainRing + rng.Range(0f, 80f);
                float radius = rng.Range(70f, 130f);
                mountains[rng.NextInt(mountains.Length)].AddSphere(
                    new float3(center.x + math.cos(bearing) * distance, -radius * 0.12f,
                        center.y + math.sin(bearing) * distance),
                    new float3(radius, radius * rng.Range(0.28f, 0.42f), radius * rng.Range(0.7f, 1f)), 14, 8);
            }

            // Clouds drifting high over the countryside.
            var puffs = new MeshBuilder();
            // There are seven clouds, each a row of lobes. The x offset lobe·r·0.9 − lobes·r·0.45
            // roughly centres the row: four lobes of radius 10 sit at −18, −9, 0 and 9.
            const int puffCount = 7;
            for (int i = 0; i < puffCount; i++)
            {
                float bearing = rng.Range(0f, Mathf.PI * 2f);
                float distance = rng.Range(120f, mountainRing);
                float3 at = new float3(center.x + math.cos(bearing) * distance, rng.Range(70f, 110f), center.y + math.sin(bearing) * distance);
                int lobes = rng.NextInt(3, 6);
                for (int lobe = 0; lobe < lobes; lobe++)
                {
                    float radius = rng.Range(8f, 15f);
                    puffs.AddSphere(
                        at + new float3((lobe * radius * 0.9f) - (lobes * radius * 0.45f), rng.Range(-2f, 3f), rng.Range(-4f, 4f)),
                        new float3(radius, radius * 0.6f, radius * 0.8f), 10, 7);
                }
            }

            // Builders whose index has no matching material get null, and Emit skips them. Trees
            // cast shadows, while hills and clouds do not.
            Emit(root, "Troncs", trunks, theme.DecorPrimary, ShadowCastingMode.On);
            for (int i = 0; i < foliage.Length; i++)
            {
                Emit(root, $"Feuillage {i + 1}", foliage[i], i < theme.DecorAccents.Length ? theme.DecorAccents[i] : null, ShadowCastingMode.On);
            }
            for (int i = 0; i < mountains.Length; i++)
            {
                Emit(root, $"Collines {i + 1}", mountains[i], i < theme.DecorSecondary.Length ? theme.DecorSecondary[i] : null, ShadowCastingMode.Off);
            }
            Emit(root, "Nuages", puffs, theme.DecorLight, ShadowCastingMode.Off);
        }

        /// <summary>
        /// Nothing is created, and the result is null, when the builder is empty or the material is
        /// null. Otherwise one child holds the merged mesh, and the mesh is named after it.
        /// </summary>
        private static GameObject Emit(Transform root, string name, MeshBuilder builder, Material material, ShadowCastingMode shadows = ShadowCastingMode.On)
        {
            if (builder.IsEmpty || material == null)
            {
                return null;
            }

            var host = new GameObject(name);
            host.transform.SetParent(root, false);
            host.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh(name);
            var renderer = host.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = shadows;
            return host;
        }
        /// <summary>
        /// Gives the signed distance past the quay line, positive beyond it. Side 0 measures along
        /// +z, 1 along −z, 2 along +x and any other value along −x. With side 1, quay 10 and p.z 4,
        /// the result is 6.
        /// </summary>
        private static float PastQuay(float3 p, ref QuayContext ctx)
        {
            return ctx.side switch { 0 => p.z - ctx.quay, 1 => ctx.quay - p.z, 2 => p.x - ctx.quay, _ => ctx.quay - p.x };
        }

        /// <summary>
        /// Maps u and v in 0..1 onto the band between the quay line and the bound on the chosen
        /// side, at height 0.03. With side 0, lo (0,0), hi (100,50) and quay 30, the point
        /// (0.5,0.5) gives (50, 0.03, 40).
        /// </summary>
        private static float3 QuayBandAt(float u, float v, ref QuayContext ctx)
        {
            return ctx.side switch
            {
                0 => new float3(math.lerp(ctx.lo.x, ctx.hi.x, u), 0.03f, math.lerp(ctx.quay, ctx.hi.y, v)),
                1 => new float3(math.lerp(ctx.lo.x, ctx.hi.x, u), 0.03f, math.lerp(ctx.lo.y, ctx.quay, v)),
                2 => new float3(math.lerp(ctx.quay, ctx.hi.x, u), 0.03f, math.lerp(ctx.lo.y, ctx.hi.y, v)),
                _ => new float3(math.lerp(ctx.lo.x, ctx.quay, u), 0.03f, math.lerp(ctx.lo.y, ctx.hi.y, v)),
            };
        }

        /// <summary>
        /// Gives the unit horizontal perpendicular to the course. With world up, a +z tangent gives
        /// +x.
        /// </summary>
        private static float3 OutwardAt(float distance, ref CitySignContext ctx)
        {
            return math.normalize(math.cross(ctx.up, ctx.layout.TangentAt(distance)));
        }

        /// <summary>
        /// Returns the yaw in degrees of the course direction, measured from +z toward +x: a +x
        /// tangent gives 90.
        /// </summary>
        private static float HeadingAt(float distance, ref CitySignContext ctx)
        {
            float3 forward = ctx.layout.TangentAt(distance);
            return math.degrees(math.atan2(forward.x, forward.z));
        }

        /// <summary>
        /// Returns the yaw of the outward perpendicular rather than of the travel direction.
        /// </summary>
        private static float HeadingOf(float distance, ref CitySignContext ctx)
        {
            float3 outward = OutwardAt(distance, ref ctx);
            return math.degrees(math.atan2(outward.x, outward.z));
        }

        /// <summary>
        /// The clamp keeps rounding from pushing acos outside −1..1. For unit tangents, the result
        /// is the turn in radians between span before and span after: 0 on a straight, about 1.57
        /// on a quarter turn.
        /// </summary>
        private static float TurnOver(float distance, float span, ref CitySignContext ctx)
        {
            return math.acos(math.clamp(math.dot(ctx.layout.TangentAt(distance - span), ctx.layout.TangentAt(distance + span)), -1f, 1f));
        }

        /// <summary>
        /// The first test rejects spots where some other stretch of course is closer than this
        /// station's own offset allows. With lateral 8 and radius 0.4, the centreline distance must
        /// exceed 7.1. The spot must also lie beyond wallLine + radius and pass the Blocked check.
        /// </summary>
        private static bool Clear(float distance, float lateral, float radius, ref CitySignContext ctx)
        {
            var spot = ctx.layout.PositionAt(distance) + OutwardAt(distance, ref ctx) * lateral;
            float c = ctx.layout.DistanceToCenterline(spot);
            return c > math.abs(lateral) - radius - 0.5f && c > ctx.wallLine + radius && !Blocked(spot, radius);
        }

        /// <summary>
        /// Each run is an inclusive interval of course distance, so both endpoints count as
        /// reserved.
        /// </summary>
        private static bool Reserved(float distance, ref CitySignContext ctx)
        {
            foreach (var (runFrom, runTo) in ctx.runs)
            {
                if (distance >= runFrom && distance <= runTo)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A quiet spot has no structure at the distance itself or 10 m either side, and turns less
        /// than 0.28 rad over ±25 m. It lies more than 60 m from distance 48, which excludes
        /// −12..108, and has room on both sides just past the wall.
        /// </summary>
        private static bool Quiet(float distance, ref CitySignContext ctx)
        {
            return !OnStructure(ctx.layout, distance)
                && !OnStructure(ctx.layout, distance - 10f) && !OnStructure(ctx.layout, distance + 10f)
                && TurnOver(distance, 25f, ref ctx) < 0.28f
                && math.abs(distance - 48f) > 60f
                && Clear(distance, ctx.wallLine + TrackWallHeight, 0.4f, ref ctx)
                && Clear(distance, -(ctx.wallLine + TrackWallHeight), 0.4f, ref ctx);
        }

        internal static float3 Height(float y)
        {
            return new float3(0f, y, 0f);
        }

        /// <summary>
        /// A fresh seed of −1 is passed for each projection. The point is reserved when the nearest
        /// course point rises above 60% of the plan height and lies horizontally within Inset + 2
        /// of it; with Height 20, that means above 12.
        /// </summary>
        private static bool Reserved(float3 p, ref CastleContext ctx)
        {
            int seed = -1;
            float nearest = ctx.layout.Project(p, ref seed);
            var near = ctx.layout.PositionAt(nearest);
            return near.y > ctx.plan.Height * 0.6f && math.distance(near.xz, p.xz) < ctx.plan.Inset + 2f;
        }

        /// <summary>
        /// Splits the wall into 6 m pieces, with a shorter last one: length 20 gives 0–6, 6–12,
        /// 12–18 and 18–20. Each box is 0.3 longer than its piece so neighbours overlap. Pieces
        /// whose middle lies within gap + 3 of the gate, measured along the wall, are skipped to
        /// leave the opening.
        /// </summary>
        private static void CastleInnerWall(float2 from, float2 to, float2? gateAt, ref CastleContext ctx)
        {
            float length = math.distance(from, to);
            var along = math.normalize(to - from);
            var outward = new float2(-along.y, along.x);
            for (float d = 0f; d < length - 0.01f; d += 6f)
            {
                float end = math.min(d + 6f, length);
                var mid = from + along * ((d + end) * 0.5f);
                if (gateAt.HasValue && math.abs(math.dot(mid - gateAt.Value, along)) < ctx.gap + 3f)
                {
                    continue;
                }
                var heading = math.normalize(ctx.plan.Direction(along));
                var lead = math.normalize(ctx.plan.Direction(outward));
                var at = ctx.plan.World(mid);
                ctx.stone.AddBox(at, new float3(end - d + 0.3f, 12f, 3f), math.degrees(math.atan2(lead.x, lead.z)), ctx.stoneUv, float2.zero);
                Crenellate(ctx.stone, at + Height(12f), heading, lead, end - d + 0.3f, 3f);
            }
        }

        /// <summary>
        /// Towers stand at ±(gap + 2.5) across the gate. With gap 4, they stand at ±6.5, and the
        /// span width 2·6.5 + 5 = 18 reaches their outer faces at ±9. Each call to banner()
        /// supplies the builder for one tower's banner. The bars run from −gap + 1 in 1.2 m steps:
        /// for gap 4, that is −3, −1.8, −0.6, 0.6, 1.8 and 3.0. The bridge deck is Moat + 3 long
        /// and reaches outward across the moat, with rails at ±(gap − 1.2).
        /// </summary>
        private static void CastleGatehouse(float2 at, float2 outward, ref CastleContext ctx)
        {
            var lead = new float2(-outward.y, outward.x);
            var heading = math.normalize(ctx.plan.Direction(outward));
            var across = math.normalize(ctx.plan.Direction(lead));
            float yaw = math.degrees(math.atan2(heading.x, heading.z));
            for (int side = -1; side <= 1; side += 2)
            {
                float offset = ctx.gap + 2.5f;
                var spot = ctx.plan.World(at + lead * side * offset);
                ctx.stone.AddBox(spot, new float3(5f, 17f, 6f), yaw, ctx.stoneUv, float2.zero);
                Crenellate(ctx.stone, spot + Height(17f), across, heading, 5f, 6f);
                ctx.banner().AddBox(spot + heading * 3.1f + Height(9f), new float3(2.4f, 5f, 0.1f), yaw, Unit, float2.zero);
            }
            float width = 2f * (ctx.gap + 2.5f) + 5f;
            var span = ctx.plan.World(at) + Height(9f);
            ctx.stone.AddBox(span, new float3(width, 3.4f, 6f), yaw, ctx.stoneUv, float2.zero);
            Crenellate(ctx.stone, span + Height(3.4f), across, heading, width, 6f);
            // Portcullis bars are spaced 1.2m apart across the opening.
            for (float d = -ctx.gap + 1f; d < ctx.gap; d += 1.2f)
            {
                ctx.wood.AddBox(span + across * d - Height(0.9f), new float3(0.22f, 1.2f, 0.22f), yaw, Unit, float2.zero);
            }
            float length = ctx.plan.Moat + 3f;
            var deck = ctx.plan.World(at + outward * (length * 0.5f + 0.5f)) + Height(0.12f);
            ctx.wood.AddBox(deck, new float3((2f * ctx.gap) - 2f, 0.3f, length), yaw, new float2(1f, 6f), float2.zero);
            for (int side = -1; side <= 1; side += 2)
            {
                ctx.wood.AddBox(deck + across * side * (ctx.gap - 1.2f), new float3(0.3f, 1.1f, length), yaw, Unit, float2.zero);
            }
        }

        /// <summary>
        /// Works in 4 m steps and leaves a gap of gap + 1 at the gate, narrower than the wall's gap
        /// + 3 so the bridge can meet the water edge. The water fills from 2 m out to Moat at
        /// height 0.05, and a 2 m bank strip runs beyond it at height 0.04. Corners are given in
        /// loop order so each panel forms a quad.
        /// </summary>
        private static void CastleMoatRun(float2 from, float2 to, float2 outward, float2? gateAt, ref CastleContext ctx)
        {
            float length = math.distance(from, to);
            var along = math.normalize(to - from);
            const float bank = 2f;
            float moat = ctx.plan.Moat;
            float3 sheet = Height(0.05f);
            for (float d = 0f; d < length - 0.01f; d += 4f)
            {
                float end = math.min(d + 4f, length);
                var water0 = from + along * d;
                var water1 = from + along * end;
                if (gateAt.HasValue && math.abs(math.dot(((water0 + water1) * 0.5f) - gateAt.Value, along)) < ctx.gap + 1f)
                {
                    continue;
                }
                var a = ctx.plan.World(water0 + outward * bank) + sheet;
                var b = ctx.plan.World(water1 + outward * bank) + sheet;
                var innerEnd = ctx.plan.World(water1 + outward * moat) + sheet;
                var innerStart = ctx.plan.World(water0 + outward * moat) + sheet;
                ctx.water.AddPanel(a, b, innerEnd, innerStart, new float3(0f, 1f, 0f), new float2(1f, 1f));
                var waterwardA = ctx.plan.World(water0 + outward * moat) + Height(0.04f);
                var waterwardB = ctx.plan.World(water1 + outward * moat) + Height(0.04f);
                var backB = ctx.plan.World(water1 + outward * (moat + 2f)) + Height(0.04f);
                var backA = ctx.plan.World(water0 + outward * (moat + 2f)) + Height(0.04f);
                ctx.banks.AddPanel(waterwardA, waterwardB, backB, backA, new float3(0f, 1f, 0f), new float2(1f, 1f));
            }
        }

        /// <summary>
        /// Works like PastQuay but against ctx.shore.
        /// </summary>
        private static float ShoreLine(float3 p, ref ShoreContext ctx)
        {
            // This is the signed distance past the shore line, using the same side convention as
            // PastQuay.
            return ctx.side switch { 0 => p.z - ctx.shore, 1 => ctx.shore - p.z, 2 => p.x - ctx.shore, _ => ctx.shore - p.x };
        }

        /// <summary>
        /// Maps u and v onto the area from the shore line to the course bounds widened by far on
        /// the chosen side, at ground height.
        /// </summary>
        private static float3 ShorePoint(float u, float v, ref ShoreContext ctx)
        {
            return ctx.side switch
            {
                0 => new float3(math.lerp(ctx.min.x - ctx.far, ctx.max.x + ctx.far, u), 0f, math.lerp(ctx.shore, ctx.max.y + ctx.far, v)),
                1 => new float3(math.lerp(ctx.min.x - ctx.far, ctx.max.x + ctx.far, u), 0f, math.lerp(ctx.min.y - ctx.far, ctx.shore, v)),
                2 => new float3(math.lerp(ctx.shore, ctx.max.x + ctx.far, u), 0f, math.lerp(ctx.min.y - ctx.far, ctx.max.y + ctx.far, v)),
                _ => new float3(math.lerp(ctx.min.x - ctx.far, ctx.shore, u), 0f, math.lerp(ctx.min.y - ctx.far, ctx.max.y + ctx.far, v)),
            };
        }

        /// <summary>
        /// The trunk curves toward a random lean direction. Its offset grows as arc² · 2.2,
        /// reaching about 1.53·scale on the sixth segment, while the radius tapers toward 0.28.
        /// Segments are 1.4 long but only 1.3 apart, so they overlap. at ends on top of the last
        /// segment, 7.8·scale up. There the fronds spread evenly, each jittered by ±12°, as
        /// flattened spheres turned by their bearing.
        /// </summary>
        private static void Palm(float3 p, float scale, ref ShoreContext ctx)
        {
            float lean = ctx.rng.Range(0f, 360f);
            var outward = new float3(math.sin(math.radians(lean)), 0f, math.cos(math.radians(lean)));
            var at = p;
            for (int segment = 0; segment < 6; segment++)
            {
                float arc = segment / 6f;
                var base0 = p + outward * (arc * arc * 2.2f * scale) + new float3(0f, segment * 1.3f * scale, 0f);
                ctx.trunks.AddCylinder(base0, math.lerp(0.42f, 0.28f, arc) * scale, 1.4f * scale, 7);
                at = base0 + new float3(0f, 1.3f * scale, 0f);
            }
            int fronds = ctx.rng.NextInt(6, 9);
            for (int i = 0; i < fronds; i++)
            {
                float bearing = 360f * i / fronds + ctx.rng.Range(-12f, 12f);
                var heading = new float3(math.sin(math.radians(bearing)), 0f, math.cos(math.radians(bearing)));
                ctx.fronds.AddSphere(at + heading * 1.9f * scale - new float3(0f, 0.5f * scale, 0f), new float3(0.7f, 0.18f, 2.4f) * scale, 8, 5, bearing);
            }
        }
        /// <summary>
        /// Picks a colour builder uniformly from ctx.colors.
        /// </summary>
        private static MeshBuilder Pick(ref ToyContext ctx)
        {
            return ctx.colors[ctx.rng.NextInt(ctx.colors.Length)];
        }

        /// <summary>
        /// The three Room overloads share a body: the spot must clear clearance + radius from the
        /// centreline and pass the Blocked check.
        /// </summary>
        private static bool Room(float3 p, float radius, ref ToyContext ctx)
        {
            return ctx.layout.DistanceToCenterline(p) > ctx.clearance + radius && !Blocked(p, radius);
        }

        private static bool Room(float3 p, float radius, ref KitchenContext ctx)
        {
            return ctx.layout.DistanceToCenterline(p) > ctx.clearance + radius && !Blocked(p, radius);
        }

        private static bool Room(float3 p, float radius, ref ToolsContext ctx)
        {
            return ctx.layout.DistanceToCenterline(p) > ctx.clearance + radius && !Blocked(p, radius);
        }

        /// <summary>
        /// Forwards to AnimalSpot with the layout, generator and clearance held in the context.
        /// </summary>
        private static float3 Spot(float from, float to, ref ToolsContext ctx)
        {
            return AnimalSpot(ctx.layout, ctx.rng, ctx.clearance, from, to);
        }

        /// <summary>
        /// Writes into accents[1], so ctx.accents needs at least two builders. At scale 1, the
        /// trunk is 6.3 tall, and the four cones sit at 3.5, 5.88, 8.26 and 10.64, with radii 3.4,
        /// 2.7, 2.0 and 1.3.
        /// </summary>
        private static void Nail(float3 p, float scale, ref ToolsContext ctx)
        {
            float height = 14f * scale;
            ctx.bark.AddCylinder(p, 0.45f * scale, height * 0.45f, 7);
            for (int layer = 0; layer < 4; layer++)
            {
                ctx.accents[1].AddCone(p + ctx.up * (height * (0.25f + layer * 0.17f)), (3.4f - layer * 0.7f) * scale, 4.2f * scale, 8);
            }
        }

        // What the helpers above read from the method that calls them, passed by ref.
        private struct QuayContext { public int side; public float quay; public float2 lo, hi; }
        /// <summary>
        /// runs holds the inclusive distance intervals that Reserved scans, and wallLine is the
        /// lateral offset that Clear must stay beyond.
        /// </summary>
        private struct CitySignContext { public TrackLayout layout; public float3 up; public float wallLine; public System.Collections.Generic.List<(float From, float To)> runs; }
        /// <summary>
        /// banner is a callback invoked once per gatehouse tower, so the caller controls which
        /// builder receives each banner.
        /// </summary>
        private struct CastleContext { public TrackLayout layout; public CastlePlan plan; public float gap; public float2 stoneUv; public MeshBuilder stone, wood, water, banks; public Func<MeshBuilder> banner; }
        private struct ShoreContext { public int side; public float shore, far; public float2 min, max; public Rng rng; public MeshBuilder trunks, fronds; }
        private struct ToyContext { public TrackLayout layout; public float clearance; public Rng rng; public MeshBuilder[] colors; }
        private struct KitchenContext { public TrackLayout layout; public float clearance; }
        private struct ToolsContext { public TrackLayout layout; public float clearance; public Rng rng; public float3 up; public MeshBuilder bark; public MeshBuilder[] accents; }
    }
}
