using Unity.Mathematics;

namespace ZaltaRel.Core
{
    // Rubber-band pacing for bots, read from the gap to the leader measured
    // along the track.
    public static class BotEscort
    {
        public const float FullUpTo = 0.5f;
        public const float GoneFrom = 1f;
        public const float Near = 15f;
        public const float Chase = 80f;
        public const float EaseOff = 0.85f;
        public const float JustAheadPace = 0.9f;
        public const float AheadPace = 0.75f;
        public const float FarAheadPace = 0.55f;
        public const float FinalShare = 0.12f;
        public const float FinalGap = 30f;
        public const float TopSpeedBonus = 0.2f;
        public const float ChaseFullUpTo = 1.5f;
        public const float ChaseGoneFrom = 2.25f;
        public const float SecondTierOffset = 45f;
        public const float ShoulderDrop = 0.12f;
        public const float ShoulderRecover = 0.004f;
        public const float NoCap = 2f;
        public const float ChaseAheadEase = 0.12f;
        public const float BackMarkerShare = 0.3f;

        // Full strength up to level 0.5, gone from level 1.
        public static float Strength(float level)
        {
            // (1 - level) / 0.5: level 0.75 gives 0.5, anything at or below 0.5 clamps to 1.
            return Clamp01((GoneFrom - level) / FullUpTo);
        }

        // Full strength up to ChaseFullUpTo, gone from ChaseGoneFrom.
        public static float ChaseStrength(float level)
        {
            // Over a span of 0.75: level 1.875 gives 0.5.
            return Clamp01((ChaseGoneFrom - level) / (ChaseGoneFrom - ChaseFullUpTo));
        }

        // Speed multiple for a bot trailing by `gap`, rising from 1 past Near up to MaxScale.
        public static float Boost(float gap, float nominalPace)
        {
            // Full boost from gap Near + Chase = 95. Pace 0.8, gap 55: max 1.25, so 1 + 0.25 x 0.5
            // = 1.125.
            return 1f + (MaxScale(nominalPace) - 1f) * Clamp01((gap - Near) / Chase);
        }

        private static float MaxScale(float nominalPace)
        {
            // Held to 1..1.45, so pace 0.5 gives 1.45 rather than 2; paces of 0.05 or less use 1.3
            // instead of dividing.
            return nominalPace > 0.05f ? math.min(1.45f, math.max(1f, 1f / nominalPace)) : 1.3f;
        }

        // Rubber-band scale for a bot with `gap` seconds to the leader. Bots ahead
        // (negative gap) slow down; bots behind ease off near, speed up far back,
        // and in the final share of the race never exceed EaseOff within FinalGap.
        public static float PaceScale(float gap, float remaining, float raceLength, float nominalPace)
        {
            float max = MaxScale(nominalPace);
            if (gap < 0f) return Ahead(gap);
            // Within Near of the leader the scale is EaseOff, so close chasers are slowed slightly
            // rather than pushed.
            float scale = EaseOff + (max - EaseOff) * Clamp01((gap - Near) / Chase);
            if (IsFinal(remaining, raceLength) && gap < FinalGap && gap >= 0f)
                scale = math.min(scale, EaseOff);
            return scale;
        }

        public static bool IsFinal(float remaining, float raceLength)
        {
            // A race length of zero or less is never in its final share.
            return raceLength > 0 && remaining < raceLength * FinalShare;
        }

        // Never paces anyone up: only a bot ahead is slowed.
        public static float Other(float gap)
        {
            return gap < 0f ? Ahead(gap) : 1f;
        }

        // Pace for a bot ahead by -gap seconds: JustAheadPace within FinalGap,
        // then fading from AheadPace to FarAheadPace over the next 150 s.
        public static float Ahead(float gap)
        {
            float defendAhead = -gap;
            if (defendAhead <= 0f) return 1f;
            if (defendAhead < FinalGap) return JustAheadPace;
            // At 105 s ahead t = 0.5, giving 0.65; pace steps from 0.9 to 0.75 at FinalGap.
            float t = Clamp01((defendAhead - FinalGap) / 150f);
            return AheadPace + (FarAheadPace - AheadPace) * t;
        }

        public static float Straight(float gap)
        {
            return 1f + TopSpeed(gap);
        }

        public static float TopSpeed(float gap)
        {
            float chase = Clamp01((gap - Near) / Chase);
            return TopSpeedBonus * chase;
        }

        // Off the shoulder the cap recovers slowly up to 2; on it, a cap above 1
        // drops toward the pace scale.
        public static float Cap(float cap, float paceScale, bool onShoulder, float seconds)
        {
            // At 0.004 a second, recovering from 1 to 2 takes 250 s.
            if (!onShoulder) return math.min(NoCap, cap + ShoulderRecover * seconds);
            if (paceScale <= 1f) return cap;
            // Never drops below 1.
            return math.max(1f, math.min(cap, paceScale) - ShoulderDrop * seconds);
        }

        public static float ChaseAhead(float ahead)
        {
            return 1f - ChaseAheadEase * Clamp01((ahead - Near) / Chase);
        }

        public static float PatientAhead(float ahead)
        {
            return 1f - 0.65f * Clamp01((ahead - 10f) / 90f);
        }

        public static float BackMarkerBoost(float gap, float nominalPace)
        {
            // Same as MaxScale but without the 1.45 ceiling.
            float max = nominalPace > 0.05f ? math.max(1f, 1f / nominalPace) : 1.3f;
            return 1f + (max - 1f) * Clamp01((gap - Near) / Chase);
        }

        private static float Clamp01(float x)
        {
            if (x < 0f) return 0f;
            if (x > 1f) return 1f;
            return x;
        }
    }
}
