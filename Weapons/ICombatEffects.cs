using ZaltaRel.Core;
using Unity.Mathematics;

namespace ZaltaRel.Weapons
{
    /// <summary>Ce que les armes demandent au conducteur : encaisser un choc, donner un coup de boost, assommer, relever.</summary>
    public interface ICombatEffects
    {
        /// <summary>Le choc : en impulsion (kg·m/s), en rotation initiale (rad/s).</summary>
        void Knockback(ParticipantId id, float3 impulse, float3 spin);

        /// <summary>Coup de boost : <paramref name="seconds"/> de poussée en plus.</summary>
        void Boost(ParticipantId id, float seconds);

        /// <summary>
        /// Takes the car out of the race for a while; Revive puts it back.
        /// </summary>
        void KnockOut(ParticipantId id);

        void Revive(ParticipantId id);
    }
}
