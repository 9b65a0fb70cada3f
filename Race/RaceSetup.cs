using System;
using ZaltaRel.Core;

namespace ZaltaRel.Race
{
    /// <summary>
    /// Ce qu'il faut pour lancer une course : le circuit (sa graine), les règles et le
    /// réglage du champ.
    /// </summary>
    public sealed class RaceSetup
    {
        public RaceSetup(TrackSeed seed, RaceRules rules)
        {
            Seed = seed;
            Rules = rules;
        }

        public TrackSeed Seed { get; }
        public RaceRules Rules { get; }
        /// <summary>Niveau du champ et coup de pouce : ceux du menu, par défaut Normal.</summary>
        public RaceTuning Tuning { get; set; } = RaceTuning.Default;
    }

    /// <summary>
    /// Les règles d'une course. Zéro tour : roulage libre, personne n'arrive.
    /// </summary>
    [Serializable]
    public sealed class RaceRules
    {
        public int Laps = 3;
        public float CountdownSeconds = 3f;
        /// <summary>Après la première arrivée, le temps laissé aux autres.</summary>
        public float FinishTimeoutSeconds = 30f;
        public int GridSize = 8;
        /// <summary>Des bots complètent la grille jusqu'à <see cref="GridSize"/>.</summary>
        public bool FillWithBots = true;
        /// <summary>Boîtes à objets et armes.</summary>
        public bool Items = true;
    }
}
