namespace ZaltaRel.Core
{
    /// <summary>
    /// Générateur pseudo-aléatoire déterministe (SplitMix64) : la même graine donne la même suite
    /// sur toutes les machines. <see cref="For"/> sépare les flux par étiquette : même graine et
    /// même étiquette, même flux ; une autre étiquette, un flux indépendant.
    /// </summary>
    public sealed class Rng
    {
        private ulong _state;

        public Rng(ulong seed) { _state = seed; }

        public static Rng For(ulong seed, string label)
        {
            // FNV-1a sur les caractères de l'étiquette, brassé avec la graine.
            ulong hash = 14695981039346656037UL;
            foreach (char c in label ?? "") { hash ^= c; hash *= 1099511628211UL; }
            return new Rng(Mix(seed ^ Mix(hash)));
        }

        private static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        private ulong Next() => Mix(_state += 0x9E3779B97F4A7C15UL);

        public uint NextUInt() => (uint)(Next() >> 32);

        /// <summary>Dans [0, max) ; 0 quand max ≤ 0.</summary>
        public int NextInt(int max) => max <= 0 ? 0 : (int)(((ulong)NextUInt() * (ulong)max) >> 32);

        /// <summary>Dans [min, max) ; min quand max ≤ min.</summary>
        public int NextInt(int min, int max) => min + NextInt(max - min);

        /// <summary>Dans [0, 1).</summary>
        public float NextFloat() => (Next() >> 40) * (1f / (1 << 24));

        public float Range(float min, float max) => min + (max - min) * NextFloat();

        public bool Chance(float p) => NextFloat() < p;
    }
}
