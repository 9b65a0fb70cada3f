using System.Linq;
using ZaltaRel.Core;
using ZaltaRel.Race;
using ZaltaRel.UI;
using UnityEngine;

namespace ZaltaRel.App
{
    /// <summary>
    /// La course, côté campagne : à l'arrivée d'une épreuve, ses étoiles, son record, ce qu'elle
    /// débloque et le boss, gardés dans la campagne ; puis l'épreuve suivante ou le retour à la
    /// coupe.
    /// </summary>
    public sealed partial class RaceBootstrap
    {
        const string CampaignHelp = "Valider : épreuve suivante · Annuler : retour à la campagne";

        // L'écart avec la nemesis quand elle passe la ligne, en mètres, pour le duel.
        float? _nemesisGap;

        /// <summary>L'écart avec la nemesis se prend à son arrivée.</summary>
        void WatchNemesis()
        {
            var director = _world.Director;
            director.Progress.Finished += id =>
            {
                var me = FirstPlayer();
                var nemesis = me != null ? director.NemesisOf(me.Id) : null;
                if (nemesis == null || nemesis.Id != id) return;
                _nemesisGap = director.Progress.Get(id).Progress - director.Progress.Get(me.Id).Progress;
            };
        }

        Participant FirstPlayer() => _context.LocalPlayers.Players.OrderBy(p => p.Slot).FirstOrDefault()?.Participant;

        /// <summary>
        /// Les étoiles de l'épreuve courue, gardées avec son temps et sa place : ce qu'elles
        /// débloquent, la forme du joueur, la finale contre le boss, et la prime de la nemesis et
        /// de la finale ajoutée à la ferraille.
        /// </summary>
        RaceReward RecordEvent(Participant me, ParticipantProgress mine, ref ScrapSummary? scrap)
        {
            var director = _world.Director;
            var ev = _context.CurrentEvent;
            var campaign = _context.Progress;
            float? time = mine.Finished ? director.FinishTime(me.Id) : null;
            var nemesis = director.NemesisOf(me.Id);
            var rival = nemesis != null ? director.Progress.Get(nemesis.Id) : null;
            bool beaten = rival != null && mine.Finished && (!rival.Finished || mine.Rank < rival.Rank);
            float par = ev.Kind == EventKind.TimeTrial ? CampaignStars.ParTime(director.Layout, ev.Laps, ev.Power) : 0f;
            int stars = CampaignStars.For(ev, _setup.Tuning.BotLevel, mine.Rank, mine.Finished, time, par,
                mine.Finished && !beaten ? _nemesisGap : null, director.Boss != null ? rival?.Rank ?? 0 : 0);

            int total = campaign.TotalStars;
            float? best = campaign.BestTime(ev.Id);
            var unlocks = campaign.Record(ev.Id, stars, time, mine.Rank);
            if (director.Boss != null) campaign.RecordFinale(ev, beaten);
            // L'avance sur le deuxième, en secondes, fait la grande victoire.
            var second = director.Progress.Standings.FirstOrDefault(p => p.Rank == 2);
            float? lead = time != null && second != null ? (director.FinishTime(second.Id) ?? director.RaceTime) - time : null;
            campaign.UpdateForm(ev, CampaignProgress.FormStep(mine.Rank, director.Bindings.Count, lead, false));

            if (scrap is { } summary)
            {
                summary.Nemesis = beaten ? ScrapRules.NemesisBeaten : 0;
                summary.Finale = beaten && Bosses.IsFinale(ev) ? Bosses.FinaleScrap : 0;
                summary.Total += summary.Nemesis + summary.Finale;
                scrap = summary;
            }

            string bossLine = null;
            if (director.Boss is { Finale: true } && nemesis != null)
            {
                var (_, wins, loses) = Bosses.LinesOf(director.CharacterOf(nemesis.Id));
                bossLine = $"{nemesis.DisplayName} : « {(beaten ? loses : wins)} »" + (beaten ? "\nBoss battu !" : "");
            }
            var next = Campaign.Next(ev);
            _results.ShowNext(next == null ? "Campagne terminée" : campaign.IsOpen(next.Cup) ? next.Title : LobbyScreen.ShortCupTitle(next.Cup.Title) + " fermée",
                next != null && campaign.IsOpen(next.Cup));
            return new RaceReward
            {
                Stars = stars,
                Time = time,
                Record = time != null && best != null && time < best,
                Rank = mine.Rank,
                NextStarRank = stars < 3 && ev.Kind != EventKind.TimeTrial && ev.Kind != EventKind.Duel ? CampaignStars.RankFor(stars + 1) : null,
                Objective = stars < 3 && ev.Kind == EventKind.TimeTrial ? TimeObjective(ev, stars, par) : null,
                Solo = !ev.HasBots,
                Gained = campaign.TotalStars - total,
                Total = campaign.TotalStars,
                BossLine = bossLine,
                Unlocks = unlocks,
            };
        }

        /// <summary>Au contre-la-montre, le chrono de l'étoile suivante.</summary>
        string TimeObjective(CampaignEvent ev, int stars, float par)
        {
            var (platinum, gold, silver) = CampaignStars.TimeTargets(_setup.Tuning.BotLevel, par);
            return UiFactory.Stars(stars + 1) + " sous " + UiFactory.FormatTime(stars == 0 ? silver : stars == 1 ? gold : platinum);
        }

        /// <summary>L'épreuve suivante, si sa coupe est ouverte.</summary>
        void NextEvent()
        {
            var next = Campaign.Next(_context.CurrentEvent);
            if (next == null || !_context.Progress.IsOpen(next.Cup)) return;
            _context.ChooseEvent(next);
            Leave(Scene);
        }

        /// <summary>Valider aux résultats : l'épreuve suivante si sa coupe est ouverte, sinon la même.</summary>
        void ContinueCampaign()
        {
            var next = Campaign.Next(_context.CurrentEvent);
            if (next != null && _context.Progress.IsOpen(next.Cup)) NextEvent();
            else RetryEvent();
        }

        /// <summary>La même épreuve, au niveau que donne la forme du moment.</summary>
        void RetryEvent()
        {
            _context.ChooseEvent(_context.CurrentEvent);
            Leave(Scene);
        }
    }
}
