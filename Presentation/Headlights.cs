/*
 * Builds headlight visuals under a car's body. On desktop this is a warm spot light; on mobile, or
 * when ForceGroundPool is set, it is a flat additive quad on the road that carries a beam texture
 * drawn in code. Attach chooses the path and places the result from the body bounds and from a
 * ground height, which is the lowest wheel centre minus the wheel radius. The quad mesh, the
 * texture and the material are built lazily once and kept in static fields, so every car shares
 * them. The material is rebuilt only when a different additive template is passed in.
 */
using ZaltaRel.Core;
using ZaltaRel.Vehicles;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Presentation
{
    /// <summary>
    /// Headlights of every car. On desktop the beams are real URP lights. On mobile (or on demand),
    /// they become ground pools: one additive quad per car, projected by a texture already
    /// faded along the car's axis — the road shows a warm glow without a real light.
    /// </summary>
    public static class Headlights
    {
        /// <summary>Forces the ground pools on desktop too.</summary>
        public static bool ForceGroundPool;

        /// <summary>
        /// These are the pool quad's dimensions in the body's local metres: 2.8 m wide at the car's
        /// nose, flaring to 13 m wide at 32 m ahead.
        /// </summary>
        private const float PoolLength = 32f;
        private const float PoolNearWidth = 2.8f;
        private const float PoolFarWidth = 13f;

        /// <summary>
        /// The spot light uses this colour directly, and the pool material uses it scaled by 0.85.
        /// </summary>
        private static readonly Color Warm = new Color(1f, 0.93f, 0.78f);

        /// <summary>
        /// Lazy caches shared by every car; _poolTemplate records which additive material
        /// _poolMaterial was cloned from.
        /// </summary>
        private static Texture2D _poolTexture;
        private static Mesh _poolMesh;
        private static Material _poolMaterial;
        private static Material _poolTemplate;

        /// <summary>
        /// 32 m fading out ahead, held up by two soft lobes (the two beams) that widen with
        /// distance, the edges fading out sideways. White throughout: the warmth comes from the
        /// material color.
        /// </summary>
        internal static Texture2D PoolTexture()
        {
            if (_poolTexture != null)
            {
                return _poolTexture;
            }

            const int width = 64;
            const int height = 128;
            // Rows run along V from near to far, and columns run across U. No mipmaps are built.
            // Clamp stops the faded borders from wrapping onto the opposite edge.
            // DontUnloadUnusedAsset keeps the texture alive through Resources.UnloadUnusedAssets.
            _poolTexture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "Phares au sol",
                hideFlags = HideFlags.DontUnloadUnusedAsset,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color[width * height];
            for (var row = 0; row < height; row++)
            {
                var far = (row + 0.5f) / height;
                // Fades in over the first 6% of the length, then falls off as (1 - far)^1.2. For
                // example, row 63 gives far ≈ 0.496, a ramp of 1 and a falloff of about 0.504^1.2
                // ≈ 0.44.
                var longitudinal = Mathf.SmoothStep(0f, 1f, far / 0.06f) * Mathf.Pow(1f - far, 1.2f);
                // The lobe width grows from 0.09 to 0.30 of the texture width, so the two beams
                // widen and merge with distance.
                var spread = Mathf.Lerp(0.09f, 0.30f, far);
                for (var column = 0; column < width; column++)
                {
                    var across = (column + 0.5f) / width;
                    // There is one Gaussian lobe per beam. Taking the Max instead of the sum keeps
                    // the overlap in the middle from doubling in brightness.
                    var lobes = Mathf.Max(Lobe(across, 0.32f, spread), Lobe(across, 0.68f, spread));
                    // Drives alpha to zero at both side edges, fading over the outer 18% of the
                    // width on each side.
                    var edge = Mathf.SmoothStep(0f, 1f, Mathf.Min(across, 1f - across) / 0.18f);
                    // A 1.15 gain lifts the peak, and the clamp keeps alpha within 0..1.
                    var alpha = Mathf.Clamp01(longitudinal * lobes * edge * 1.15f);
                    pixels[row * width + column] = new Color(1f, 1f, 1f, alpha);
                }
            }

            _poolTexture.SetPixels(pixels);
            // Uploads the texture without mipmaps and frees the CPU copy of the pixels. The
            // texture is no longer readable after this, so it cannot be rewritten.
            _poolTexture.Apply(false, true);
            return _poolTexture;
        }

        private static float Lobe(float u, float center, float spread)
        {
            // This is a Gaussian: 1 at the centre, and about 0.37 one spread away from it.
            var d = (u - center) / spread;
            return Mathf.Exp(-d * d);
        }

        public static void Attach(CarVisual visual, Material additive)
        {
            if (visual == null)
            {
                return;
            }

            Transform body = visual.Body;
            Bounds bounds = visual.BodyBounds;
            // Both branches use this height, so it is computed before the platform check.
            float ground = GroundHeight(visual, bounds);

            // Ground pools both on mobile (runtime default) and when forced.
            if (!Application.isMobilePlatform && !ForceGroundPool)
            {
                // The light sits 0.1 m ahead of the body's front bound, at 40% of the body height
                // above the ground, and is pitched 8° down. It casts no shadows.
                Light head = new GameObject("Phares").AddComponent<Light>();
                head.transform.SetParent(body, false);
                head.transform.localPosition = new Vector3(0f, ground + bounds.size.y * 0.4f, bounds.max.z + 0.1f);
                head.transform.localRotation = Quaternion.Euler(8f, 0f, 0f);
                head.type = LightType.Spot;
                head.range = 45f;
                head.spotAngle = 70f;
                head.innerSpotAngle = 35f;
                head.intensity = 20f;
                head.color = Warm;
                head.shadows = LightShadows.None;
                return;
            }

            // With no additive material, the pool path adds nothing, so the car gets no headlights
            // at all.
            if (additive == null)
            {
                return;
            }

            var pool = new GameObject("Phares au sol");
            pool.transform.SetParent(body, false);
            // Raised 0.1 m above the computed ground and placed 0.3 m ahead of the front bound.
            // The quad's near edge starts at this local origin.
            pool.transform.localPosition = new Vector3(0f, ground + 0.1f, bounds.max.z + 0.3f);
            pool.AddComponent<MeshFilter>().sharedMesh = PoolMesh();
            var renderer = pool.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = PoolMaterial(additive);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private static float GroundHeight(CarVisual visual, Bounds bounds)
        {
            // With no wheels, the bottom of the body bounds stands in for the ground.
            if (visual.WheelCenters.Count == 0)
            {
                return bounds.min.y;
            }

            var axle = float.MaxValue;
            foreach (Vector3 wheel in visual.WheelCenters)
            {
                axle = Mathf.Min(axle, wheel.y);
            }

            // For example, wheel centres at y 0.35 and 0.40 with a 0.35 radius give a ground
            // height of 0.
            return axle - visual.WheelRadius;
        }

        private static Material PoolMaterial(Material additive)
        {
            // The cached material is reused only for the same template. Passing another template
            // replaces the shared material for cars attached afterwards, while earlier cars keep
            // the material they already hold.
            if (_poolMaterial != null && _poolTemplate == additive)
            {
                return _poolMaterial;
            }

            _poolTemplate = additive;
            _poolMaterial = new Material(additive) { name = "Phares au sol" };
            // These are URP Lit/Unlit property names. Base colour alpha is 1, so the texture's
            // alpha alone shapes the pool.
            _poolMaterial.SetTexture("_BaseMap", PoolTexture());
            _poolMaterial.SetColor("_BaseColor", new Color(Warm.r * 0.85f, Warm.g * 0.85f, Warm.b * 0.85f, 1f));
            return _poolMaterial;
        }

        /// <summary>The pool quad: from the two outer corners of the car (the headlights) to the far edge.</summary>
        private static Mesh PoolMesh()
        {
            if (_poolMesh != null)
            {
                return _poolMesh;
            }

            _poolMesh = new Mesh { name = "Phares au sol" };
            // Vertices lie flat at y = 0 in body space, with +Z pointing ahead of the car.
            _poolMesh.vertices = new[]
            {
                new Vector3(-PoolNearWidth * 0.5f, 0f, 0f),
                new Vector3(PoolNearWidth * 0.5f, 0f, 0f),
                new Vector3(-PoolFarWidth * 0.5f, 0f, PoolLength),
                new Vector3(PoolFarWidth * 0.5f, 0f, PoolLength),
            };
            _poolMesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(0f, 1f), new Vector2(1f, 1f),
            };
            _poolMesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Both triangles wind clockwise when seen from above, which Unity treats as the front
            // face, so the quad shows from above under back-face culling.
            _poolMesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            _poolMesh.RecalculateNormals();
            _poolMesh.RecalculateBounds();
            return _poolMesh;
        }
    }
}
