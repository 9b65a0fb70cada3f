/*
 * Holds a circuit's three one-byte settings as an immutable value with field-by-field equality;
 * Default puts length and twistiness mid-range with theme 0.
 */
using System;

namespace ZaltaRel.Core
{
    /// <summary>Les réglages d'un circuit, chacun sur un octet (voir <see cref="TrackSeed.ToCode"/>).</summary>
    public readonly struct TrackParams : IEquatable<TrackParams>
    {
        public readonly byte Length, Twistiness, Theme;

        public TrackParams(byte length, byte twistiness, byte theme)
        {
            Length = length; Twistiness = twistiness; Theme = theme;
        }

        public static TrackParams Default => new TrackParams(128, 128, 0);

        public bool Equals(TrackParams other) => Length == other.Length && Twistiness == other.Twistiness && Theme == other.Theme;
        public override bool Equals(object obj) => obj is TrackParams other && Equals(other);
        /// <summary>
        /// Each byte gets its own bit range, so (1, 2, 3) hashes to 0x010203 and unequal params
        /// never share a hash.
        /// </summary>
        public override int GetHashCode() => (Length << 16) | (Twistiness << 8) | Theme;
    }
}
