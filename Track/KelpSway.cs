using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>
    /// A blade of kelp or a reed standing in a lake, each swaying a little out of step with the
    /// rest through its phase.
    /// </summary>
    public sealed class KelpSway : MonoBehaviour
    {
        public float Phase;

        private Quaternion _rest;

        private void Awake()
        {
            // The rest pose is taken once, so sway is added to the authored tilt instead of piling
            // up each frame.
            _rest = transform.localRotation;
        }

        private void Update()
        {
            // The two axes run at different rates, 0.5 and 0.37, so the sway never settles into a
            // repeating line; at most 3.5 and 3 degrees.
            transform.localRotation = _rest * Quaternion.Euler(
                Mathf.Sin(Time.time * 0.5f + Phase) * 3.5f,
                0f,
                Mathf.Cos(Time.time * 0.37f + Phase) * 3f);
        }
    }
}
