/*
 * Holds a car's snapshot in plain mutable fields, with speed and heading worked out each time they
 * are read.
 */
using Unity.Mathematics;

namespace ZaltaRel.Core
{
    /// <summary>L'état d'une voiture à l'instant T.</summary>
    public struct VehicleState
    {
        public float3 Position;
        public quaternion Rotation;
        public float3 Velocity;
        public bool IsGrounded;
        public bool IsDrifting;
        public bool IsBoosting;
        public float BoostRemaining;
        public TrackSurface Surface;
        public float SteerAngle;
        public int DriftLevel;
        public bool IsUpsideDown;

        /// <summary>
        /// Treats velocity as metres per second and multiplies by 3.6, so a velocity of length 10
        /// reads as 36 km/h.
        /// </summary>
        public float SpeedKmh => math.length(Velocity) * 3.6f;
        public float3 Forward => math.mul(Rotation, math.forward());
    }
}
