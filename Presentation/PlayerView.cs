/*
 * Pairs one camera with one participant binding and a chase rig, all on the same GameObject.
 * Create builds the three together, and the split-screen layout later calls SetViewport to give
 * the view its screen rectangle and vertical field of view.
 */
using ZaltaRel.Core;
using ZaltaRel.Race;
using UnityEngine;

namespace ZaltaRel.Presentation
{
    /// <summary>
    /// What one player sees: a camera bound to a participant, with a chase rig. It has no control:
    /// the rig watches the vehicle it observes.
    /// </summary>
    public sealed class PlayerView : MonoBehaviour
    {
        private ChaseCameraRig _rig;

        public ParticipantBinding Binding { get; private set; }
        public Participant Participant => Binding.Participant;
        public Camera Camera { get; private set; }
        public ChaseCameraRig Rig => _rig;
        public ViewportRect Viewport { get; private set; }

        internal static PlayerView Create(ParticipantBinding binding, SplitScreenSettings settings, Transform parent)
        {
            Camera camera = CameraFactory.CreateBase($"View {binding.Participant.DisplayName}", parent, binding.Participant.LocalSlot, true);
            GameObject holder = camera.gameObject;

            var view = holder.AddComponent<PlayerView>();
            view.Binding = binding;
            view.Camera = camera;
            view.Camera.nearClipPlane = 0.3f;
            view.Camera.farClipPlane = 1200f;
            view.Camera.clearFlags = CameraClearFlags.Skybox;

            var rig = holder.AddComponent<ChaseCameraRig>();
            // The transform is null when the vehicle is not a Component. The state and look-back
            // lambdas are read again on each call, so the rig always sees current values.
            // Look-back counts as false when the provider returns no input.
            rig.Follow(
                (binding.Vehicle as Component)?.transform,
                settings,
                true,
                () => binding.Vehicle.State,
                () => binding.InputProvider.Invoke()?.Read().LookBack ?? false);
            view._rig = rig;
            return view;
        }

        internal void SetViewport(ViewportRect rect, float verticalFov)
        {
            Viewport = rect;
            Camera.rect = new Rect(rect.X, rect.Y, rect.Width, rect.Height);
            Camera.fieldOfView = verticalFov;
            // The rig keeps its own base field of view, so that value is updated together with the
            // camera's.
            if (_rig != null)
            {
                _rig.BaseFieldOfView = verticalFov;
            }
        }
    }
}
