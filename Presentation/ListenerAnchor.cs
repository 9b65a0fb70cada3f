using System;
using UnityEngine;

namespace ZaltaRel.Presentation
{
    /// <summary>
    /// 3D audio listener. One camera: it follows the camera; a split screen: the listener floats at the
    /// centroid of the views' vehicles; no view: it stays where it is.
    /// </summary>
    [RequireComponent(typeof(AudioListener))]
    public sealed class ListenerAnchor : MonoBehaviour
    {
        private SplitScreenController _split;

        public void Initialize(SplitScreenController split) => _split = split;

        private void LateUpdate()
        {
            // With no view the listener keeps its last pose.
            if (_split == null || _split.Views.Count == 0)
            {
                return;
            }

            if (_split.Views.Count == 1)
            {
                Transform camera = _split.Views[0].Camera.transform;
                transform.SetPositionAndRotation(camera.position, camera.rotation);
                return;
            }

            // The average of the observed vehicles' positions, with identity rotation, so panning
            // follows no single player.
            var centroid = Vector3.zero;
            foreach (PlayerView view in _split.Views)
            {
                // Every view is assumed to have a bound vehicle; a null one throws here.
                centroid += (Vector3)view.Binding.Vehicle.State.Position;
            }

            transform.SetPositionAndRotation(centroid / _split.Views.Count, Quaternion.identity);
        }
    }
}
