using System;
using Unity.Mathematics;

namespace ZaltaRel.Core
{
    /// <summary>
    /// The weapon upgrade catalogue: four levels per weapon, bought with the scrap
    /// earned racing. Plain C# — no Unity dependency — so pricing and what an upgrade
    /// changes are exercised by fast tests.
    /// </summary>
    public static class WeaponUpgrades
    {
        public const int MaxLevel = 3;

        /// <summary>Ajouter une seconde case d'objet.</summary>
        public const int SecondSlotPrice = 250;

        /// <summary>Additional weapons, bought with the scrap earned on the raceway.</summary>
        public static int ExtraPrice(ItemType item) => item switch
        {
            ItemType.Smoke => 120,
            ItemType.StickyBomb => 180,
            ItemType.Magnet => 140,
            _ => 0,
        };

        public static string DescribeExtra(ItemType item) => item switch
        {
            ItemType.Smoke => "un nuage posé derrière toi, qui ralentit qui le traverse pendant 7 s",
            ItemType.StickyBomb => "file vers la voiture devant, s'y colle et saute au bout de 3 s ; elle passe à qui la touche",
            ItemType.Magnet => "4 s d'aspiration : un turbo tant qu'une voiture roule devant toi",
            _ => "",
        };

        // price to reach the given level
        public static int Cost(int level) => level switch
        {
            1 => 30,
            2 => 70,
            3 => 120,
            _ => 0,
        };

        /// <summary>
        /// Rockets stop rising after level 2: 3, 4, 5, 5 for levels 0 to 3.
        /// </summary>
        public static int Ammo(ItemType item, int level) => item switch
        {
            ItemType.Rockets => 3 + Math.Min(level, 2),
            // two mines at a time from level 2
            ItemType.Mine => level >= 2 ? 2 : 1,
            _ => ItemNames.Ammo(item),
        };

        /// <summary>
        /// Missile at level 3 deals 1.3 times base damage.
        /// </summary>
        public static float Damage(ItemType item, int level) => item switch
        {
            ItemType.Missile => 1f + 0.10f * level,
            ItemType.Rockets => level >= 3 ? 1.15f : 1f,
            ItemType.Mine => level >= 3 ? 1.2f : 1f,
            ItemType.Shockwave => 1f + 0.10f * level,
            ItemType.LeaderBolt => 1f + 0.10f * level,
            // the others keep their base damage
            _ => 1f,
        };

        public static float Reach(ItemType item, int level) => item switch
        {
            ItemType.Missile => 1f + 0.15f * level,
            ItemType.Mine => level >= 1 ? 1.25f : 1f,
            ItemType.Shockwave => 1f + 0.12f * level,
            _ => 1f,
        };

        /// <summary>
        /// The shield keeps 1.25 at level 2; its extra benefit at that level is a second charge
        /// from ShieldCharges.
        /// </summary>
        public static float Duration(ItemType item, int level) => item switch
        {
            // the shield holds longer from level 1, longer still at level 3
            ItemType.Shield => level >= 3 ? 1.5f : level >= 1 ? 1.25f : 1f,
            ItemType.Nitro => 1f + 0.15f * level,
            _ => 1f,
        };

        // the reinforced shield shrugs off two crashes instead of one
        public static int ShieldCharges(int level) => level >= 2 ? 2 : 1;

        /// <summary>
        /// Added on top of the base 40 % heal shown in Describe: level 3 restores 70 %.
        /// </summary>
        public static float RepairBonus(int level) => 0.10f * level;

        // a short description of what the current level does, for the workshop
        public static string Describe(ItemType item, int level) => level <= 0 ? "d'origine" : item switch
        {
            ItemType.Missile => $"vire {15 * level} % plus sec, {10 * level} % de dégâts en plus",
            ItemType.Rockets => level < 3 ? $"{3 + level} roquettes" : $"5 roquettes, 15 % de dégâts en plus",
            ItemType.Mine => level < 3
                ? (level < 2 ? "mine plus large (+25 %)" : "deux mines plus larges")
                : "deux mines plus larges, 20 % de dégâts en plus",
            ItemType.Shockwave => $"rayon +{12 * level} %, dégâts +{10 * level} %",
            ItemType.Shield => level < 3
                ? (level < 2 ? "dure 25 % de plus" : "encaisse deux coups, dure 25 % de plus")
                : "encaisse deux coups, dure 50 % de plus",
            ItemType.Nitro => $"turbo {15 * level} % plus long",
            ItemType.LeaderBolt => $"dégâts +{10 * level} %",
            ItemType.Repair => $"rend {40 + 10 * level} % de la vie",
            _ => "",
        };

        /// <summary>
        /// Item value n is stored in Loadout bits 2(n-1) and 2(n-1)+1, so this list must stay
        /// within values 1 to 8.
        /// </summary>
        public static readonly ItemType[] Weapons =
            { ItemType.Missile, ItemType.Rockets, ItemType.Mine, ItemType.Shockwave, ItemType.Shield, ItemType.Nitro, ItemType.LeaderBolt, ItemType.Repair };

        // weapons bought once and never upgraded: smoke, sticky bomb, magnet
        public static readonly ItemType[] Extras = { ItemType.Smoke, ItemType.StickyBomb, ItemType.Magnet };
    }
}
