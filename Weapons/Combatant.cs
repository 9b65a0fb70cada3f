using ZaltaRel.Core;
using Unity.Mathematics;

namespace ZaltaRel.Weapons
{
    /// <summary>Vue d'une voiture pour les armes : ce qu'il lui faut, sans savoir comment elle conduit ni où sont les autres.</summary>
    public readonly struct Combatant
    {
        /// <summary>
        /// Read-only snapshot of one car for one step; weapons see no other car through it.
        /// </summary>
        public readonly ParticipantId Id;
        public readonly float3 Position;
        public readonly float3 Forward;
        public readonly float3 Velocity;
        /// <summary>
        /// Race position as given by the caller; this struct does not check its range.
        /// </summary>
        public readonly int Rank;
        /// <summary>
        /// Fire request for this step only, so it must be rebuilt every step.
        /// </summary>
        public readonly bool Fire;
        public readonly bool LookBack;

        /// <param name="fire">Tir demandé ce pas.</param>
        /// <param name="lookBack">Le pilote regarde derrière.</param>
        public Combatant(ParticipantId id, float3 position, float3 forward, float3 velocity, int rank, bool fire, bool lookBack)
        {
            Id = id;
            Position = position;
            Forward = forward;
            Velocity = velocity;
            Rank = rank;
            Fire = fire;
            LookBack = lookBack;
        }
    }
}
