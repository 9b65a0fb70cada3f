using System;
using ZaltaRel.Core;
using ZaltaRel.Race;

namespace ZaltaRel.App
{
    /// <summary>
    /// La course, côté classements : au circuit de la semaine, l'écart au fantôme qu'on court ; à
    /// l'arrivée, le temps du premier joueur publié avec son fantôme, et sa place au classement.
    /// </summary>
    public sealed partial class RaceBootstrap
    {
        void RaceLeaderboard()
        {
            var ev = _context.CurrentEvent;
            if (!Leaderboards.IsWeekly(ev)) return;
            var director = _world.Director;
            if (_context.Ghost is { Tracks: [{ Poses.Count: > 0 } track, ..] } ghost)
                _world.Hud.ShowGhost(track.Name, GhostGap(ghost, director.Layout, _setup.Rules.Laps));
            director.PhaseChanged += phase =>
            {
                var me = FirstPlayer();
                if (phase != RacePhase.Results || me == null || director.FinishTime(me.Id) is not float time) return;
                OnlineAccount.Instance.SubmitTime(Leaderboards.BoardOf(ev), time, me.CarId, _replays.Replay.GhostOf(me.Id.Value)?.Serialize(),
                    (placement, error) => _results.ShowNote(ev.Title + " : " + (placement != null ? placement.Describe() : "temps non publié (" + error + ")")));
            };
        }

        /// <summary>
        /// L'écart au fantôme, en secondes, à une distance de course et une heure données (négatif
        /// devant lui) : sa course refaite par un suivi de progression sur le même circuit.
        /// </summary>
        static Func<float, float, float?> GhostGap(RaceReplay ghost, TrackLayout layout, int laps)
        {
            var track = ghost.Tracks[0];
            var id = new ParticipantId(track.Id);
            var progress = new RaceProgressTracker(layout, laps);
            var gaps = new RaceGaps();
            progress.Register(id, track.Poses[0].Position);
            for (int i = 0; i < track.Poses.Count; i++)
            {
                progress.Update(id, track.Poses[i].Position, i);
                gaps.Record(id, progress.Get(id).Progress, ghost.Start + i / RaceReplay.Rate);
            }
            return (distance, time) => gaps.TimeAt(id, distance) is float at ? time - at : null;
        }
    }
}
