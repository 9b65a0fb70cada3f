using ZaltaRel.Core;

namespace ZaltaRel.Players
{
    /// <summary>
    /// Un joueur assis devant cet écran : sa place, son participant dans le registre, son mode de
    /// commande (voir <see cref="ZaltaRel.Input.ControlSchemes"/>) et ce qu'il conduit.
    /// </summary>
    public sealed class LocalPlayer
    {
        internal LocalPlayer(int slot, Participant participant, string scheme, IDriverInputSource input)
        {
            Slot = slot;
            Participant = participant;
            Scheme = scheme;
            Input = input;
        }

        /// <summary>Sa place sur ce poste, la même que <c>Participant.LocalSlot</c>.</summary>
        public int Slot { get; }
        public Participant Participant { get; }
        public string Scheme { get; }
        /// <summary>Lu par la voiture à chaque pas.</summary>
        public IDriverInputSource Input { get; }
        /// <summary>Sa manette est débranchée : il garde sa place jusqu'à ce qu'on en rebranche une.</summary>
        public bool DeviceLost { get; internal set; }
    }
}
