using System;

namespace ZaltaRel.Core
{
    public static partial class Leaderboards
    {
        /// <summary>Le début (UTC) de la semaine numéro <paramref name="week"/> : l'inverse de <see cref="WeekOf"/>.</summary>
        public static DateTime WeekStart(int week) => WeekZero.AddDays(7.0 * week);
    }
}
