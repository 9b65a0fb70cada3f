using ZaltaRel.Core;
using UnityEngine;

namespace ZaltaRel.UI
{
    /// <summary>
    /// Minimal, framework-free view of one cup card: its text, star and event progress, trophy,
    /// the locked / complete state and the image.
    /// </summary>
    public sealed class CupView
    {
        /// <summary>
        /// Display-only fields, filled by whoever builds the card; nothing here checks them against
        /// each other.
        /// </summary>
        public string Title;
        public string PowerName;
        public string Status;
        public int Stars;
        public int MaxStars;
        /// <summary>
        /// Meant to be read against Events, as in 3 of 5.
        /// </summary>
        public int EventsDone;
        public int Events;
        public bool Locked;
        public bool Complete;
        public CupTrophy Trophy;

        /// <summary>True → the tile is not shown.</summary>
        public bool Hidden;
        public Texture Image;
    }
}
