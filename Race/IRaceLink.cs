using ZaltaRel.Core;
using Unity.Mathematics;

namespace ZaltaRel.Race
{
    /// <summary>
    /// Le raccord d'une course en réseau : qui simule quelle voiture, les commandes
    /// des voitures distantes, et les effets des armes envoyés à la machine qui
    /// simule leur victime.
    /// </summary>
    public interface IRaceLink
    {
        bool IsHost { get; }
        void Attach(RaceDirector director);
        bool SimulatesHere(Participant participant);
        /// <summary>Les commandes reçues pour une voiture distante ; null sur un client.</summary>
        IDriverInputSource RemoteInput(Participant participant);
        void SendEffect(Participant participant, RemoteEffect effect);
    }

    /// <summary>
    /// Ce que subit une voiture : les valeurs sont celles envoyées sur le réseau.
    /// </summary>
    public enum RemoteEffectKind : byte
    {
        Knockback = 0,
        Boost = 1,
        KnockOut = 2,
        Revive = 3,
    }

    /// <summary>Un effet d'arme sur une voiture simulée ailleurs.</summary>
    public readonly struct RemoteEffect
    {
        public readonly RemoteEffectKind Kind;
        public readonly float3 Impulse;
        public readonly float3 Spin;
        public readonly float Seconds;

        public RemoteEffect(RemoteEffectKind kind, float3 impulse, float3 spin, float seconds)
        {
            Kind = kind;
            Impulse = impulse;
            Spin = spin;
            Seconds = seconds;
        }
    }
}
