/*
 * Holds four read-only values set once by the constructor: an attempt count, a fallback flag, and
 * minimum radius and minimum gap figures.
 */
namespace ZaltaRel.Track
{
    public readonly struct GenerationReport
    {
        public readonly int Attempts;
        public readonly bool UsedFallback;
        public readonly float MinRadius;
        public readonly float MinGap;

        public GenerationReport(int attempts, bool usedFallback, float minRadius, float minGap)
        {
            Attempts = attempts;
            UsedFallback = usedFallback;
            MinRadius = minRadius;
            MinGap = minGap;
        }
    }
}
