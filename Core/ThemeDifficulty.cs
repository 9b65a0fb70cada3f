/*
 * Turns a theme index into the level offset that CampaignCurve.Level adds before clamping.
 */
namespace ZaltaRel.Core
{
    // Level offset per theme; unknown themes add nothing.
    public static class ThemeDifficulty
    {
        private static readonly float[] Offsets = new[]
        {
            -0.2f, 0.2f, 0.35f, 0.4f, -0.3f, 0.25f, -0.15f, -0.15f, 0f, 0f, -0.4f,
            -0.35f, 0.4f, -0.05f, 0.15f, -0.1f, -0.1f, 0f, 0.1f, -0.35f, 0.25f,
        };

        /// <summary>
        /// Indices below 0 or past the 21 entries give 0.
        /// </summary>
        public static float Offset(int theme)
        {
            if (theme < 0 || theme >= Offsets.Length) return 0f;
            return Offsets[theme];
        }
    }
}
