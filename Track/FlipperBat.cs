using System;
using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>
    /// A decorative pinball flipper bat: rests, snaps up to its raised angle once per cycle, holds briefly
    /// and falls back. It turns about its own vertical axis from the rotation it started with, and is timed
    /// off the injected clock when one is set, otherwise off Time.time.
    /// </summary>
    public sealed class FlipperBat : MonoBehaviour, IRaceClocked
    {
        /// <summary>Resting angle, raised angle, seconds per cycle, offset within it.</summary>
        public float Rest, Raised, Period = 3f, Phase;

        /// <summary>Seconds to snap up, to hold raised, and to fall back.</summary>
        public const float Rise = 0.08f, Hold = 0.25f, Fall = 0.3f;

        /// <summary>
        /// When set, this drives the bat, so every bat reading the same clock stays in step with
        /// the race rather than with wall time.
        /// </summary>
        public Func<float> Clock { get; set; }

        private Quaternion _base;

        private void Awake()
        {
            // Captured once, so Rest and Raised are angles about Y relative to the placed
            // rotation, not absolute headings.
            _base = transform.localRotation;
        }

        /// <summary>How raised the bat is, 0 at rest to 1 fully up, repeating over the period.</summary>
        public static float Lift(float time, float period, float phase)
        {
            // A zero or negative period leaves the bat at rest instead of dividing by zero.
            if (period <= 0f)
            {
                return 0f;
            }

            // The C# remainder keeps the sign of its left side, so a negative time plus phase
            // lands in (-period, 0) and is shifted up below.
            float t = (time + phase) % period;
            if (t < 0f)
            {
                t += period;
            }

            // Rise + Hold + Fall is 0.63 s, and the rest of the period is idle. With Period 3 and
            // t = 0.04 the lift is 0.5. A period shorter than 0.63 s cuts the fall short.
            if (t < Rise)
            {
                return t / Rise;
            }

            if (t < Rise + Hold)
            {
                return 1f;
            }

            if (t < Rise + Hold + Fall)
            {
                return 1f - (t - Rise - Hold) / Fall;
            }

            return 0f;
        }

        private void Update()
        {
            // Falls back to Time.time when no clock is set or the clock delegate is null.
            float t = Clock?.Invoke() ?? Time.time;
            transform.localRotation = _base * Quaternion.Euler(0f, Mathf.Lerp(Rest, Raised, Lift(t, Period, Phase)), 0f);
        }
    }
}
