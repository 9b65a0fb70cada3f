using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>
    /// A bumper's idle heartbeat: once per period a quick squash-and-inflate, then back to its own scale.
    /// </summary>
    public sealed class BumperPulse : MonoBehaviour
    {
        /// <summary>Seconds between beats; a phase so neighbouring bumpers don't beat in unison.</summary>
        public float Period = 1.6f, Phase;

        private Vector3 _scale;

        private void Awake()
        {
            // Scaling multiplies this captured rest scale, so authored non-uniform scales are
            // kept.
            _scale = transform.localScale;
        }

        private void Update()
        {
            // Mathf.Repeat stays non-negative even for a negative phase, so beat is in [0, 1).
            float beat = Mathf.Repeat(Time.time + Phase, Period) / Period;
            const float pulse = 0.12f;
            // The squash takes the first 12% of the cycle, about 0.19 s of the default 1.6 s, and
            // the bumper sits still for the rest.
            float s = beat < pulse ? Mathf.Sin(beat / pulse * Mathf.PI) : 0f;
            transform.localScale = new Vector3(_scale.x * (1f + 0.12f * s), _scale.y * (1f - 0.25f * s), _scale.z * (1f + 0.12f * s));
        }
    }
}
