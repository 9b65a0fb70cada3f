using Unity.Mathematics;
using ZaltaRel.Core;

namespace ZaltaRel.Net
{
    /// <summary>
    /// Ce qui voyage d'une voiture : son état, daté sur l'horloge partagée (temps serveur).
    /// Des champs, pas des propriétés : la lecture réseau remplit <see cref="Time"/> en place.
    /// </summary>
    public struct CarSnapshot
    {
        public double Time;
        public float3 Position;
        public quaternion Rotation;
        public float3 Velocity;
        /// <summary>Degrés.</summary>
        public float SteerAngle;
        public bool IsDrifting;
        public bool IsBoosting;
        public bool IsGrounded;
        public int DriftLevel;

        public static CarSnapshot From(ref VehicleState state, double time) => new CarSnapshot
        {
            Time = time,
            Position = state.Position,
            Rotation = state.Rotation,
            Velocity = state.Velocity,
            SteerAngle = state.SteerAngle,
            IsDrifting = state.IsDrifting,
            IsBoosting = state.IsBoosting,
            IsGrounded = state.IsGrounded,
            DriftLevel = state.DriftLevel,
        };

        public VehicleState ToState() => new VehicleState
        {
            Position = Position,
            Rotation = Rotation,
            Velocity = Velocity,
            SteerAngle = SteerAngle,
            IsDrifting = IsDrifting,
            IsBoosting = IsBoosting,
            IsGrounded = IsGrounded,
            DriftLevel = DriftLevel,
        };
    }
}
