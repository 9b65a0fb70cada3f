/*
 * Makes a backward-looking camera that renders into its own RenderTexture, which a HUD can show
 * through Texture. Each LateUpdate places the camera 1.9 m above and 0.4 m ahead of the target and
 * enables it only on even frames, so it renders every other frame. On destroy, it detaches the
 * texture from the camera, then releases and destroys it.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace ZaltaRel.Presentation
{
    /// <summary>
    /// Not a real rear-view mirror: the question is "what is that car right behind me", answered
    /// at a glance. Camera looking backward above the car, rendered every other frame into a
    /// small texture.
    /// </summary>
    public sealed class RearMirror : MonoBehaviour
    {
        public RenderTexture Texture { get; private set; }

        private Camera _camera;
        private Transform _target;
        private int _frame;

        public static RearMirror Create(Transform parent, Transform target, int width = 384, int height = 176)
        {
            Camera camera = CameraFactory.CreateBase("Rétroviseur", parent, depth: -50f);
            camera.GetUniversalAdditionalCameraData().renderShadows = false;
            camera.clearFlags = CameraClearFlags.Skybox;
            camera.fieldOfView = 46f;
            // The camera sits 1.9 m above the target, so a 3.4 m near plane clips the target car's
            // own body out of the image.
            camera.nearClipPlane = 3.4f;
            camera.farClipPlane = 450f;

            var mirror = camera.gameObject.AddComponent<RearMirror>();
            mirror._camera = camera;
            mirror._target = target;
            // The mirror texture has a 16-bit depth buffer.
            mirror.Texture = new RenderTexture(width, height, 16) { name = "Rétroviseur" };
            camera.targetTexture = mirror.Texture;
            // Placing the camera right away means the first render is not taken from the parent's
            // origin.
            mirror.Place();
            return mirror;
        }

        private void LateUpdate()
        {
            if (_target == null)
            {
                return;
            }

            Place();
            // Frame 1 is off, frame 2 is on, and so on. While the camera is disabled, the texture
            // keeps the last image it received.
            _camera.enabled = ++_frame % 2 == 0;
        }

        private void Place()
        {
            if (_target == null)
            {
                return;
            }

            // The forward direction is flattened onto the ground plane. If the car points almost
            // straight up or down, the result is near zero, so world forward is used instead.
            Vector3 forward = Vector3.ProjectOnPlane(_target.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.forward;
            }

            // Looks along -forward tilted down by 0.12, which is about 6.8° below the horizon.
            transform.SetPositionAndRotation(
                _target.position + Vector3.up * 1.9f + forward * 0.4f,
                Quaternion.LookRotation(-forward + Vector3.down * 0.12f, Vector3.up));
        }

        private void OnDestroy()
        {
            if (Texture == null)
            {
                return;
            }

            // The texture is detached from the camera before it is released.
            if (_camera != null)
            {
                _camera.targetTexture = null;
            }

            Texture.Release();
            Object.Destroy(Texture);
        }
    }
}
