using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Set-dressing: steel balls rolling round wobbly circuits. Purely visual, no collider, no Rigidbody.
    /// Each ball carries its own speed and circuit radius, speeds up and slows down as it goes round, and
    /// tumbles in its direction of travel.
    /// </summary>
    public sealed class RollingSteelBalls : MonoBehaviour
    {
        private sealed class Ball
        {
            public Transform View;
            public float3 Center;
            public float Radius, Size, Speed, Angle, Wobble;
        }

        private readonly List<Ball> _balls = new List<Ball>();

        /// <summary>
        /// The start angle also seeds the wobble phase, so balls started at different angles bulge
        /// at different points of their circuits.
        /// </summary>
        public void Add(Transform view, float3 center, float orbit, float size, float speed, float start)
        {
            _balls.Add(new Ball { View = view, Center = center, Radius = orbit, Size = size, Speed = speed, Angle = start, Wobble = start * 3f });
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            foreach (var b in _balls)
            {
                // Erratic drift: the rolling speed rises and falls three times per lap.
                float roll = b.Speed * (0.7f + 0.5f * Mathf.Abs(Mathf.Sin(b.Angle * 3f)));
                // Converts the rolling distance into an angle on the circuit. The radius is
                // floored at 1 so a tiny or zero orbit does not spin wildly or divide by zero.
                b.Angle += roll * dt / math.max(b.Radius, 1f);
                // The actual radius breathes ±18% twice per lap, which gives the lopsided circuit.
                float r = b.Radius * (1f + 0.18f * Mathf.Sin(b.Angle * 2f + b.Wobble));
                // Lifted by Size so a ball of that radius rests on the centre's height.
                var position = b.Center + new float3(math.cos(b.Angle), 0f, math.sin(b.Angle)) * r + new float3(0f, b.Size, 0f);

                // Tumble forward along the direction of travel.
                var travel = new float3(-math.sin(b.Angle), 0f, math.cos(b.Angle));
                // Up crossed with travel gives the horizontal axis the ball rolls about.
                var spin = math.cross(new float3(0f, 1f, 0f), travel);
                b.View.position = position;
                // Rolling without slipping: angle = distance / radius, with Size as the radius.
                // The delta is pre-multiplied, so it turns about a world axis and builds on the
                // previous frame's orientation.
                b.View.rotation = Quaternion.AngleAxis(math.degrees(roll * dt / b.Size), spin) * b.View.rotation;
            }
        }
    }
}
