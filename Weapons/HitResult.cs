namespace ZaltaRel.Weapons
{
    /// <summary>Issue d'une touche sur une voiture.</summary>
    public enum HitResult
    {
        /// <summary>
        /// Zero, so a default HitResult means the hit had no effect.
        /// </summary>
        Ignored = 0,
        Blocked = 1,
        Damaged = 2,
        /// <summary>
        /// Ordered by how severe the outcome is; code that compares them relies on this order.
        /// </summary>
        KnockedOut = 3,
        /// <summary>Same outcomes under the names the weapons and the recorder use.</summary>
        None = Ignored,
        Deflected = Blocked,
        /// <summary>The presentation's names: blown is damaged, shielded is blocked.</summary>
        Blown = Damaged,
        Shielded = Blocked,
    }
}
