// Stand-in for UnityEngine.Random: one global xorshift128 generator, seeded from the clock at
// start (like Unity) or by InitState for repeatable runs.
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        static uint s_X, s_Y, s_Z, s_W;

        static Random() => InitState(Environment.TickCount);

        public static void InitState(int seed)
        {
            s_X = (uint)seed;
            s_Y = s_X * 1812433253u + 1u;
            s_Z = s_Y * 1812433253u + 1u;
            s_W = s_Z * 1812433253u + 1u;
        }

        static uint Next()
        {
            uint t = s_X ^ (s_X << 11);
            s_X = s_Y; s_Y = s_Z; s_Z = s_W;
            return s_W = s_W ^ (s_W >> 19) ^ t ^ (t >> 8);
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / (float)0x7FFFFF;

        /// <summary>A float in [min, max], both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int in [min, max) (or (max, min] when max is below min).</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            long span = Math.Abs((long)maxExclusive - minInclusive);
            long pick = Next() % span;
            return (int)(minInclusive < maxExclusive ? minInclusive + pick : minInclusive - pick);
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }
}
