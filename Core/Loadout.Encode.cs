using System.Globalization;

namespace ZaltaRel.Core
{
    public readonly partial struct Loadout
    {
        /// <summary>L'inverse de <see cref="Decode"/> : "levels.mods.extra.tune" en hexadécimal.</summary>
        public string Encode() => string.Format(CultureInfo.InvariantCulture, "{0:x}.{1:x}.{2:x}.{3:x}", _levels, _mods, _extra, _tune);
    }
}
