using System.Collections.Generic;
using ZaltaRel.Core;
using ZaltaRel.Race;

namespace ZaltaRel.App
{
    public sealed partial class AppContext
    {
        /// <summary>La dernière course courue sur ce poste, enregistrée ; nulle avant la première.</summary>
        public RaceReplay LastReplay { get; set; }

        /// <summary>Le circuit et la grille de <see cref="LastReplay"/>, pour la remonter à la relecture.</summary>
        public RaceSetup LastReplaySetup { get; set; }

        /// <summary>
        /// Les extraits de <see cref="LastReplay"/> que « Mes vidéos » demande : la scène de course
        /// les passe au lieu de courir ; nul sinon.
        /// </summary>
        public List<ReplaySegment> Reel { get; set; }
    }
}
