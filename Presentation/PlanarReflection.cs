using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using ZaltaRel.Track;

namespace ZaltaRel.Presentation
{
    /// <summary>
    /// Planar reflection of the water: one reflected camera per water renderer, rendered every other
    /// frame into a small RT that the reflective material samples. The camera mirrors the view with
    /// an oblique clip plane and inverted culling. Off on mobile, off on split screen, and off when
    /// the water is farther than 60 m from the camera.
    /// </summary>
    public sealed class PlanarReflection : MonoBehaviour
    {
        private static readonly int ReflectionTex = Shader.PropertyToID("_ReflectionTex");

        private const float NearDistance = 60f;
        private const int Width = 512;
        private const int Height = 288;

        private Renderer _renderer;
        private Material _original;
        private Material _reflective;
        private RenderTexture _texture;
        private Camera _camera;
        private SplitScreenController _split;
        private bool _active;
        private int _frame;

        public static void Attach(Transform root, TrackTheme theme, SplitScreenController split)
        {
            // A null split also disables it, since the view is read from it every frame.
            if (Application.isMobilePlatform || theme == null || theme.WaterReflective == null || split == null)
            {
                return;
            }

            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>())
            {
                // Only renderers named exactly like this receive a reflection.
                if (renderer.name != "Lac" && renderer.name != "Rivière")
                {
                    continue;
                }

                var reflection = renderer.gameObject.AddComponent<PlanarReflection>();
                reflection._renderer = renderer;
                reflection._original = renderer.sharedMaterial;
                reflection._reflective = theme.WaterReflective;
                reflection._split = split;
            }
        }

        private void OnDestroy()
        {
            if (_texture != null)
            {
                _texture.Release();
            }
        }

        private void LateUpdate()
        {
            // The reflection only makes sense for one view; on split screen, plain water.
            Camera view = _split != null && _split.Views.Count == 1 ? _split.Views[0].Camera : null;
            // Distance is measured to the water bounds, so a large lake stays active while the
            // camera is anywhere within 60 m of its box.
            var visible = view != null && _renderer.bounds.SqrDistance(view.transform.position) < NearDistance * NearDistance;
            SetActive(visible);
            // Renders on even frames only; the texture keeps the previous image in between.
            if (!visible || (_frame++ & 1) == 1)
            {
                return;
            }

            Render(view);
        }

        private void SetActive(bool active)
        {
            // Material swaps happen only on a change, so the original is put back exactly once.
            if (active == _active)
            {
                return;
            }

            _active = active;
            _renderer.sharedMaterial = active ? _reflective : _original;
        }

        private void Render(Camera view)
        {
            if (_texture == null)
            {
                // The texture is created lazily on the first visible frame and bound once to this
                // renderer through a property block, so each water keeps its own reflection.
                _texture = new RenderTexture(Width, Height, 24, RenderTextureFormat.DefaultHDR) { name = "Reflet planaire" };
                var block = new MaterialPropertyBlock();
                _renderer.GetPropertyBlock(block);
                block.SetTexture(ReflectionTex, _texture);
                _renderer.SetPropertyBlock(block);
            }

            if (_camera == null)
            {
                _camera = CameraFactory.CreateBase("Reflet", transform, depth: -200f);
                // Disabled so that it renders only when requested below, never on its own.
                _camera.enabled = false;
                _camera.clearFlags = CameraClearFlags.Skybox;
                _camera.useOcclusionCulling = false;
                UniversalAdditionalCameraData data = _camera.GetUniversalAdditionalCameraData();
                data.requiresColorOption = CameraOverrideOption.Off;
                data.requiresDepthOption = CameraOverrideOption.Off;
                data.renderShadows = false;
            }

            // The mirror plane is the top of the water bounds, taken as horizontal.
            float height = _renderer.bounds.max.y;
            Vector3 normal = Vector3.up;
            // Plane y = height, written as (0, 1, 0, -height).
            var plane = new Vector4(normal.x, normal.y, normal.z, -height);

            // Mirror the viewpoint and keep the camera's own view parameters
            // (it may render into a viewport, so aspect comes from the camera, not from Screen).
            Matrix4x4 reflection = ReflectionMatrix(plane);
            _camera.fieldOfView = view.fieldOfView;
            _camera.aspect = view.aspect;
            _camera.nearClipPlane = view.nearClipPlane;
            _camera.farClipPlane = view.farClipPlane;
            _camera.cullingMask = view.cullingMask;
            _camera.transform.position = reflection.MultiplyPoint(view.transform.position);
            _camera.transform.rotation = view.transform.rotation;
            // The view matrix is composed with the reflection so the mirrored image matches the
            // main view pixel for pixel.
            _camera.worldToCameraMatrix = view.worldToCameraMatrix * reflection;

            // Oblique near plane: everything under the water plane is clipped out of the reflection.
            Vector4 camPlane = CameraSpacePlane(_camera.worldToCameraMatrix, new Vector3(0f, height, 0f), normal);
            _camera.projectionMatrix = view.CalculateObliqueMatrix(camPlane);

            _camera.targetTexture = _texture;
            // The reflection flips winding; without inverted culling, front faces would be culled.
            // Reset right after rendering.
            GL.invertCulling = true;
            var request = new UniversalRenderPipeline.SingleCameraRequest { destination = _texture };
            if (RenderPipeline.SupportsRenderRequest(_camera, request))
            {
                RenderPipeline.SubmitRenderRequest(_camera, request);
            }
            else
            {
                _camera.Render();
            }

            GL.invertCulling = false;
        }

        private static Vector4 CameraSpacePlane(Matrix4x4 worldToCamera, Vector3 point, Vector3 normal)
        {
            Vector3 cpos = worldToCamera.MultiplyPoint(point);
            Vector3 cnormal = worldToCamera.MultiplyVector(normal).normalized;
            // The plane in camera space, (n, -dot(p, n)), is the form that CalculateObliqueMatrix
            // expects.
            return new Vector4(cnormal.x, cnormal.y, cnormal.z, -Vector3.Dot(cpos, cnormal));
        }

        /// <summary>Mirror through the plane nx*x+ny*y+nz*z+d=0.</summary>
        private static Matrix4x4 ReflectionMatrix(Vector4 plane)
        {
            var m = Matrix4x4.identity;
            m.m00 = 1f - 2f * plane[0] * plane[0];
            m.m01 = -2f * plane[0] * plane[1];
            m.m02 = -2f * plane[0] * plane[2];
            m.m03 = -2f * plane[3] * plane[0];
            m.m10 = -2f * plane[1] * plane[0];
            m.m11 = 1f - 2f * plane[1] * plane[1];
            m.m12 = -2f * plane[1] * plane[2];
            m.m13 = -2f * plane[3] * plane[1];
            m.m20 = -2f * plane[2] * plane[0];
            m.m21 = -2f * plane[2] * plane[1];
            m.m22 = 1f - 2f * plane[2] * plane[2];
            m.m23 = -2f * plane[3] * plane[2];
            return m;
        }
    }
}
