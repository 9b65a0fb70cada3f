using ZaltaRel.Core;
using ZaltaRel.Race;
using UnityEngine;

namespace ZaltaRel.App
{
    public sealed partial class AppContext
    {
        /// <summary>Le lobby s'ouvre sur l'atelier (le bouton des résultats y mène).</summary>
        public bool OpenWorkshop { get; set; }

        /// <summary>
        /// L'épreuve de campagne que la scène de course va lancer : son circuit, ses tours, sa
        /// grille, ses objets et le niveau de ses bots, selon la forme du joueur. La voiture
        /// imposée, la nemesis et le boss se lisent au départ dans <see cref="CurrentEvent"/>.
        /// </summary>
        public void ChooseEvent(CampaignEvent campaignEvent)
        {
            CurrentEvent = campaignEvent;
            var rules = new RaceRules { Laps = campaignEvent.Laps, FillWithBots = campaignEvent.HasBots, Items = campaignEvent.HasItems };
            if (campaignEvent.GridSize is int grid) rules.GridSize = grid;
            float level = Progress.BotLevelFor(campaignEvent);
            // Le niveau nommé le plus proche de celui de l'épreuve ; la campagne suit la forme, pas « Auto ».
            var named = (DifficultyLevel)Mathf.Clamp(Mathf.RoundToInt(level), 0, 3);
            Race = new RaceSetup(campaignEvent.Seed, rules)
            {
                Tuning = new RaceTuning(named, level, RaceTuning.Default.HumanCatchUp, campaignEvent.Power),
            };
        }
    }
}
