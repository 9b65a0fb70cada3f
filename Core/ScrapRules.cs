using System;
using System.Collections.Generic;

namespace ZaltaRel.Core
{
    /// <summary>
    /// Points de bataille — every race pays into the arsenal: a placement payout to
    /// the finishers, a bonus per knock-out, a smaller one per block and a share per
    /// damage unit. Plain C# — no Unity dependency — exercised by fast tests.
    /// </summary>
    public static class ScrapRules
    {
        // pay per damage unit dealt, per knock-out and per block
        public const float PerDamage = 0.10f;
        /// <summary>
        /// Each KO earns 15 scrap, and 100 damage units at 0.10 also earn 10.
        /// </summary>
        public const int KnockOut = 15;
        public const int Block = 5;

        // bonus for beating the nemesis
        public const int NemesisBeaten = 10;

        /// <summary>
        /// Eight entries for ranks 1 to 8; ForPlacement pays any rank past eighth the last value,
        /// 2.
        /// </summary>
        private static readonly int[] Placement = { 12, 8, 6, 4, 3, 2, 2, 2 };   // first .. eighth, and eighth's pay below that

        // a signed count for the HUD and the cards: "1 point de bataille" / "15 points de bataille"
        public static string Label(int points) =>
            Math.Abs(points) <= 1 ? $"{points} point de bataille" : $"{points} points de bataille";

        // what a placement pays: nothing without finishing, ranks past eighth pay as eighth
        public static int ForPlacement(int rank, bool finished) =>
            finished && rank >= 1 ? Placement[Math.Min(rank, Placement.Length) - 1] : 0;
    }

    /// <summary>
    /// What a race paid, broken down for the results screen.
    /// </summary>
    public struct ScrapSummary
    {
        public int Total, FromCombat, Placement;
        public float Damage;
        public int KnockOuts, Blocks;
        public int Nemesis;   // bonus for beating the nemesis
        public int Finale;    // bonus for the final

        public string Describe()
        {
            var parts = new List<string>();
            if (KnockOuts > 0) parts.Add($"{KnockOuts} KO");
            // Damage below 1 is left out of the breakdown although it may still count in Total.
            if (Damage >= 1f) parts.Add($"{Math.Round(Damage):0} dégâts");
            if (Blocks > 0) parts.Add(Blocks > 1 ? $"{Blocks} parades" : "1 parade");
            if (Placement > 0) parts.Add($"{Placement} pour la place");
            if (Nemesis > 0) parts.Add($"{Nemesis} pour le boss battu");
            if (Finale > 0) parts.Add($"{Finale} pour la finale");
            if (parts.Count == 0) return "+" + ScrapRules.Label(Total);
            return "+" + ScrapRules.Label(Total) + " : " + string.Join(", ", parts);
        }
    }
}
