namespace ZaltaRel.Core
{
    /// <summary>
    /// The modifier catalogue: a handful of character tweaks, bought whole in the
    /// workshop and switched on within the arsenal's slots. Plain C# — no Unity
    /// dependency — so the pricing, descriptions and flags are exercised by fast tests.
    /// </summary>
    public static class Mods
    {
        /// <summary>Incoming hits take this fraction of the damage.</summary>
        public const float ArmorFactor = 0.85f;
        /// <summary>Damage multiplier against the last car that hit you.</summary>
        public const float RiposteDamage = 1.2f;
        /// <summary>Scrap multiplier against the last car that hit you.</summary>
        public const float RiposteScrap = 2f;
        /// <summary>How much farther item boxes are picked up.</summary>
        public const float BoxMagnetReach = 1.6f;
        /// <summary>Seconds between two deflected missiles.</summary>
        public const float DodgeCooldown = 30f;
        /// <summary>Scrap multiplier for the scavenger.</summary>
        public const float ScavengerFactor = 1.25f;
        /// <summary>Boost multiplier on coming back from a knock-out.</summary>
        public const float ReboundBoost = 1.5f;

        /// <summary>
        /// Unknown values give an empty label instead of throwing.
        /// </summary>
        public static string Label(ModKind mod) => mod switch
        {
            ModKind.Armor => "Blindage",
            ModKind.Riposte => "Riposte",
            ModKind.BoxMagnet => "Aimant à boîtes",
            ModKind.Dodge => "Esquive",
            ModKind.Scavenger => "Glaneur",
            ModKind.Rebound => "Relance",
            _ => "",
        };

        public static string Describe(ModKind mod) => mod switch
        {
            ModKind.Armor => "−15 % de dégâts reçus",
            ModKind.Riposte => "+20 % de dégâts et points de bataille doublés contre la dernière voiture qui t'a touché",
            ModKind.BoxMagnet => "ramasse les boîtes à objets de plus loin",
            ModKind.Dodge => "un missile dévié toutes les 30 secondes",
            ModKind.Scavenger => "+25 % de points de bataille",
            ModKind.Rebound => "un coup de turbo en revenant d'un KO",
            _ => "",
        };

        /// <summary>
        /// Unknown values cost 0, so Arsenal.Buy would take them for free; only the values in All
        /// are offered.
        /// </summary>
        public static int Price(ModKind mod) => mod switch
        {
            ModKind.Armor => 120,
            ModKind.Riposte => 90,
            ModKind.BoxMagnet => 70,
            ModKind.Dodge => 140,
            ModKind.Scavenger => 100,
            ModKind.Rebound => 60,
            _ => 0,
        };

        /// <summary>
        /// Order here sets the order of Equipped in Loadout, the save file and the affordable
        /// count.
        /// </summary>
        public static readonly ModKind[] All =
        {
            ModKind.Armor, ModKind.Riposte, ModKind.BoxMagnet,
            ModKind.Dodge, ModKind.Scavenger, ModKind.Rebound,
        };
    }
}
