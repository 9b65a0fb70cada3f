using System;
using Unity.Mathematics;

namespace ZaltaRel.Core
{
    /// <summary>
    /// The car parts catalogue: engine and wheels, four tiers each (0-3), bought with
    /// scrap. The engine raises top speed and acceleration, the wheels raise grip and
    /// ease the drag off the road.
    /// </summary>
    public static class Parts
    {
        /// <summary>
        /// Loadout stores each part level in two bits, so this cannot go above 3.
        /// </summary>
        public const int MaxLevel = 3;

        // price to reach the given level
        public static int Cost(int level) => level switch
        {
            1 => 50,
            2 => 100,
            3 => 160,
            _ => 0,
        };

        public static string Label(PartKind part) => part == PartKind.Engine ? "Moteur" : "Roues";

        // the word for what changes from tier to tier
        public static string OptionLabel(PartKind part) => part == PartKind.Engine ? "Cylindrée" : "Pneus";

        // V6 → V8 → V12 → V12 au nitrox, and the tyres likewise
        public static string TierName(PartKind part, int level)
        {
            // The level is clamped, so out-of-range levels name the first or last tier instead of
            // throwing.
            return (part == PartKind.Engine ? EngineTiers : WheelsTiers)[Math.Clamp(level, 0, MaxLevel)];
        }

        public static float EngineFactor(int level) => 1f + 0.02f * level;
        public static float GripFactor(int level) => 1f + 0.02f * level;
        /// <summary>
        /// Level 3 makes the off-road drag 0.76 of its base value.
        /// </summary>
        public static float OffRoadRelief(int level) => 1f - 0.08f * level;

        public static string Describe(PartKind part, int level)
        {
            if (level <= 0) return part == PartKind.Engine ? "Moteur d'origine" : "Roues d'origine";
            return part == PartKind.Engine
                ? $"Vitesse de pointe et accélération +{2 * level} %"
                : $"Adhérence +{2 * level} %, terre {8 * level} % moins freinante";
        }

        public static readonly PartKind[] All = { PartKind.Engine, PartKind.Wheels };

        private static readonly string[] EngineTiers = { "Moteur V6", "Moteur V8", "Moteur V12", "Moteur V12 au nitrox" };
        private static readonly string[] WheelsTiers = { "Pneus d'origine", "Pneus sport", "Pneus à crampons", "Pneus de compétition" };
    }
}
