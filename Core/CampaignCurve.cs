using System;
using System.Linq;

namespace ZaltaRel.Core
{
    /// <summary>
    /// A racer's level in a cup. <paramref name="cupIndex"/> picks the cup's band,
    /// <paramref name="number"/> of <paramref name="count"/> places the event within it,
    /// and <paramref name="theme"/> adds its offset; the result is clamped to -1..3.
    /// </summary>
    public static class CampaignCurve
    {
        // Low and high level per cup.
        private static readonly (float, float)[] Cups = new[]
        {
            (-0.8f, -0.1f), (-0.1f, 0.2f), (0.15f, 0.4f), (0.35f, 0.6f), (0.5f, 0.75f), (0.65f, 0.9f),
            (0.8f, 1.0f), (0.9f, 1.1f), (1.0f, 1.2f), (1.1f, 1.3f), (1.2f, 1.4f),
            (1.3f, 1.5f), (1.45f, 1.65f), (1.6f, 1.8f), (1.75f, 1.95f), (1.9f, 2.1f),
            (2.05f, 2.3f), (2.2f, 2.45f), (2.4f, 2.7f), (2.65f, 3f),
        };

        public static float Level(int cupIndex, int number, int count, int theme)
        {
            // Out-of-range cups clamp to the first or last band.
            var (lo, hi) = Cups[Math.Max(0, Math.Min(Cups.Length - 1, cupIndex))];
            // First event at lo, last at hi; a lone event sits at hi. Event 3 of 5 gives t = 0.5.
            float t = count <= 1 ? 1f : (float)(number - 1) / (count - 1);
            float level = lo + (hi - lo) * t + ThemeDifficulty.Offset(theme);
            // Clamped after the theme offset is added.
            return Math.Max(BotSkill.Min, Math.Min(BotSkill.Max, level));
        }

        public static int CupCount => Cups.Length;
    }
}
