namespace ZaltaRel.Race
{
    /// <summary>Pourquoi une voiture a été remise sur la piste.</summary>
    public enum RespawnReason
    {
        /// <summary>Demandée par le joueur.</summary>
        Requested,
        FlippedOver,
        OutOfBounds,
        BlockedOnTrack,
        /// <summary>Relevée après un KO.</summary>
        KnockedOut,
        /// <summary>Un point de passage manqué (raccourci) : ramenée avant lui.</summary>
        Teleported,
        /// <summary>Tombée de la piste.</summary>
        ThrownOut,
        /// <summary>Placement pour l'affichage seulement : rien à signaler au réseau.</summary>
        Presentation,
    }
}
