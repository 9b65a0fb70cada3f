using System;
using System.Text;

namespace ZaltaRel.Core
{
    /// <summary>
    /// Identifiant de circuit, le « déterminisme complet » du produit : le même code donne
    /// EXACTEMENT le même circuit. Il tient en 16 caractères, avec un petit contrôle
    /// anti-faute de frappe — d'où le format "RD3-xxxx-xxxx-xxxx-c".
    /// </summary>
    public readonly struct TrackSeed : IEquatable<TrackSeed>
    {
        /// <summary>Version du format produite par <see cref="ToCode"/>.</summary>
        public const byte CurrentVersion = 3;

        /// <summary>Alphabet de Crockford : les chiffres et les lettres sans `I L O U`.</summary>
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        /// <summary>
        /// 12 symbols of 5 bits give 60 bits, so the top 4 must stay zero for the 56-bit payload.
        /// </summary>
        private const int PayloadChars = 12; // 56 bits utiles dans 12 symboles de 5 bits

        public readonly byte Version;
        public readonly uint Seed;
        public readonly TrackParams Params;

        public TrackSeed(uint seed, TrackParams parameters, byte version = CurrentVersion)
        {
            Version = version;
            Seed = seed;
            Params = parameters;
        }

        public static TrackSeed Random(Rng rng) => new TrackSeed(rng.NextUInt(), TrackParams.Default);
        public TrackSeed WithTheme(byte theme) => new TrackSeed(Seed, new TrackParams(Params.Length, Params.Twistiness, theme), Version);

        /// <summary>
        /// Produces "RD" + version + three groups of 4 symbols + 1 check symbol, which is 16
        /// characters once dashes are removed.
        /// </summary>
        public string ToCode()
        {
            // Bit layout: Seed in bits 24–55, Length 16–23, Twistiness 8–15, Theme 0–7. TryParse
            // relies on this exact layout.
            ulong payload = ((ulong)Seed << 24)
                          | ((ulong)Params.Length << 16)
                          | ((ulong)Params.Twistiness << 8)
                          | Params.Theme;
            int[] digits = new int[PayloadChars];
            // Fills from the end so digits[0] holds the most significant 5 bits, matching the
            // left-to-right decode.
            for (int i = PayloadChars - 1; i >= 0; i--)
            {
                digits[i] = (int)(payload & 0x1Fu);
                payload >>= 5;
            }

            var builder = new StringBuilder($"RD{Version}");
            for (int i = 0; i < PayloadChars; i++)
            {
                // A dash before symbols 0, 4 and 8 gives the xxxx groups. TryParse ignores dashes,
                // so grouping does not affect decoding.
                if (i % 4 == 0) builder.Append('-');
                builder.Append(Alphabet[digits[i]]);
            }

            builder.Append('-').Append(Alphabet[Checksum(digits)]);
            return builder.ToString();
        }

        public static bool TryParse(string code, out TrackSeed seed)
        {
            seed = default;
            // Null, empty or blank input yields false, and seed stays default.
            if (string.IsNullOrWhiteSpace(code)) return false;

            var stripped = new StringBuilder();
            // Upper-casing first lets lower-case codes parse. Dashes and whitespace are dropped,
            // so any grouping or spacing is accepted.
            foreach (char c in code.ToUpperInvariant())
            {
                if (c == '-' || char.IsWhiteSpace(c)) continue;
                stripped.Append(c);
            }
            string body = stripped.ToString();

            // 16 = "RD" (2) + version digit (1) + payload (12) + check symbol (1).
            if (body.Length != 16 || !body.StartsWith("RD") || !char.IsDigit(body[2])) return false;
            byte version = (byte)(body[2] - '0');
            // Only format versions 1 to 3 are accepted. The version is kept but does not change
            // the decoding.
            if (version < 1 || version > 3) return false;

            var digits = new int[PayloadChars];
            ulong payload = 0;
            for (int i = 0; i < PayloadChars; i++)
            {
                int v = DigitValue(body[3 + i]);
                if (v < 0) return false;
                digits[i] = v;
                payload = (payload << 5) | (uint)v;
            }

            if (DigitValue(body[15]) != Checksum(digits)) return false;

            // Rejette les bits de poids fort inutilisés : deux codes *distincts* ne doivent
            // jamais se décoder vers le *même* circuit (identifiant de course canonique).
            if (payload >> 56 != 0) return false;

            seed = new TrackSeed((uint)(payload >> 24),
                new TrackParams((byte)(payload >> 16), (byte)(payload >> 8), (byte)payload),
                version);
            return true;
        }

        /// <summary>
        /// Contrôle pondéré par la position du symbole, réduit à un seul symbole.
        /// </summary>
        private static int Checksum(int[] digits)
        {
            int sum = 0;
            for (int i = 0; i < digits.Length; i++) sum += (2 * i + 1) * digits[i];
            return sum % 32;
        }

        private static int DigitValue(char c)
        {
            // Read-alike letters are folded so a code copied by hand still parses. Any character
            // outside the alphabet returns -1 and rejects the code.
            switch (c)
            {
                case 'O': return 0; // synonyme de 0 (Crockford)
                case 'I': case 'L': return 1;
                case 'U': return -1; // exclue par Crockford, pas un synonyme de I/L
                default: return Alphabet.IndexOf(c);
            }
        }

        public bool Equals(TrackSeed other) => Version == other.Version && Seed == other.Seed && Params.Equals(other.Params);
        public override bool Equals(object obj) => obj is TrackSeed other && Equals(other);
        /// <summary>
        /// Version is left out of the hash. Equal values still hash equally, so the
        /// Equals/GetHashCode contract holds.
        /// </summary>
        public override int GetHashCode() => (int)Seed ^ Params.GetHashCode();
        public override string ToString() => ToCode();
    }
}
