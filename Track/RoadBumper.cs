using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>
    /// A road bumper that squashes flat when a vehicle comes close and springs back. Detection looks for
    /// the Vehicle and VehicleProxy layers in a sphere just above the bumper.
    /// </summary>
    public sealed class RoadBumper : MonoBehaviour
    {
        /// <summary>The part that squashes.</summary>
        public Transform Cap;

        private const float PopDuration = 0.25f;

        /// <summary>
        /// Starts far in the past so the cap is not mid-pop on the first frame.
        /// </summary>
        private float _hit = -10f;
        /// <summary>
        /// Static sentinel: the mask is looked up once and shared by every bumper; -1 means not
        /// resolved yet.
        /// </summary>
        private static int _vehicles = -1;

        private void Update()
        {
            if (_vehicles < 0)
            {
                _vehicles = LayerMask.GetMask("Vehicle", "VehicleProxy");
            }

            // The 0.3 s lockout outlasts the 0.25 s pop, so a vehicle parked in range re-triggers
            // a fresh pop every 0.3 s rather than freezing the cap squashed.
            if (Time.time - _hit > 0.3f && Physics.CheckSphere(transform.position + Vector3.up * 1.5f, 6f, _vehicles))
            {
                _hit = Time.time;
            }

            // t passes 1 after 0.25 s, and the pop then ends at zero.
            float t = (Time.time - _hit) / PopDuration;
            // A half sine gives 0 to 1 and back to 0, so at the peak the cap is 35% shorter and
            // 18% wider.
            float pop = t < 1f ? Mathf.Sin(t * Mathf.PI) : 0f;
            if (Cap != null)
            {
                // Null Cap is allowed: detection still runs, but nothing visible changes.
                Cap.localScale = new Vector3(1f + 0.18f * pop, 1f - 0.35f * pop, 1f + 0.18f * pop);
            }
        }
    }
}
