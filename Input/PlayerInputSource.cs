using ZaltaRel.Core;

namespace ZaltaRel.Input
{
    /// <summary>
    /// Les commandes d'un joueur local sur un appareil : ce qu'il conduit, plus les deux gestes
    /// de la place — appuyer pour la prendre, maintenir Annuler pour la quitter.
    /// </summary>
    public abstract class PlayerInputSource : IDriverInputSource
    {
        public abstract string Scheme { get; }

        /// <summary>Une touche ou un bouton de ces commandes (hors Annuler) vient d'être enfoncé.</summary>
        public abstract bool Pressed { get; }

        /// <summary>Annuler est tenu.</summary>
        public abstract bool CancelHeld { get; }

        /// <summary>La touche que le HUD indique pour être remis sur la piste vient d'être enfoncée.</summary>
        public abstract bool RespawnPressed { get; }

        public abstract DriverInputFrame Read();
    }
}
