/*
 * Holds the state of one object in flight. Its id, type and owner are fixed at construction. Its
 * motion, age, lifetime, attachment and target can be written only from inside the assembly.
 */
using ZaltaRel.Core;
using Unity.Mathematics;

namespace ZaltaRel.Weapons
{
    /// <summary>Un objet en l'air : missile, roquette, mine, éclair.</summary>
    public sealed class Projectile
    {
        public int Id { get; }
        public ItemType Type { get; }
        public ParticipantId Owner { get; }
        public float3 Position { get; internal set; }
        public float3 Velocity { get; internal set; }
        public float Age { get; internal set; }
        public float Lifetime { get; internal set; }
        public bool Attached { get; internal set; }
        public ParticipantId? Target { get; internal set; }
        internal float TransferCooldown;
        internal int Hint = -1;

        /// <summary>
        /// Only assembly code can create one. Age starts at zero, Attached at false, Target at null
        /// and Hint at -1 until that code sets them.
        /// </summary>
        internal Projectile(int id, ItemType type, ParticipantId owner, float3 position, float3 velocity, float lifetime)
        {
            Id = id;
            Type = type;
            Owner = owner;
            Position = position;
            Velocity = velocity;
            Lifetime = lifetime;
        }
    }
}
