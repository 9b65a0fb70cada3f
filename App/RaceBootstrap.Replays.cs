using System.Linq;
using ZaltaRel.Core;
using ZaltaRel.Presentation;
using ZaltaRel.Race;
using ZaltaRel.UI;
using UnityEngine;

namespace ZaltaRel.App
{
    /// <summary>
    /// La course, côté vidéos : elle s'enregistre de la grille à l'arrivée ; « Revoir ma course »
    /// la repasse derrière les résultats ; « Mes vidéos » remonte son circuit et sa grille pour en
    /// passer les meilleurs moments.
    /// </summary>
    public sealed partial class RaceBootstrap
    {
        ReplayRecorder _replays;
        ReplayViewer _viewer;

        WeaponsPresenter Weapons => GetComponentInChildren<WeaponsPresenter>();

        static Transform CarOf(ParticipantBinding binding) => (binding?.Vehicle as Component)?.transform;

        /// <summary>À l'arrivée, l'enregistrement devient la dernière vidéo de ce poste.</summary>
        void RecordReplay()
        {
            _replays = ReplayRecorder.Attach(_world.Director, _setup.Seed.ToCode());
            _world.Director.PhaseChanged += phase =>
            {
                if (phase != RacePhase.Results) return;
                _context.LastReplay = _replays.Replay;
                _context.LastReplaySetup = _setup;
            };
        }

        /// <summary>« Revoir ma course » : la course entière, les résultats sans fond par-dessus.</summary>
        void WatchReplay()
        {
            var replay = _replays.Replay;
            if (_viewer != null || replay.Duration <= 0f) return;
            var cars = replay.Tracks.Select(t => CarOf(_world.Director.BindingOf(new ParticipantId(t.Id)))).ToList();
            var me = replay.Tracks.FirstOrDefault(t => t.Human)?.Id ?? -1;
            _results.SetBackdropAlpha(0f);
            _world.Hud.gameObject.SetActive(false);
            _viewer = ReplayViewer.Play(transform, replay, new[] { new ReplaySegment(replay.Start, replay.End, me, ReplayEventKind.Finish, replay.End) },
                cars, Weapons);
            Debug.Log($"Revoir ma course : {replay.Tracks.Count} voitures, {UiFactory.FormatTime(replay.Duration)}");
            _viewer.Finished += () =>
            {
                _results.SetBackdropAlpha(0.95f);
                _world.Hud.gameObject.SetActive(true);
                _results.ShowVideoStatus("Revoir ma course : fin");
                Debug.Log("Revoir ma course : fin");
            };
        }

        void ShowReplayStatus()
        {
            if (_viewer != null)
                _results.ShowVideoStatus($"Revoir ma course : {UiFactory.FormatTime(_viewer.Clock)} / {UiFactory.FormatTime(_replays.Replay.Duration)}");
        }

        /// <summary>
        /// « Mes vidéos » : le circuit et la grille de la dernière course, qui ne part pas ; ses
        /// meilleurs moments passent, la première vue sur le pilote de chacun, puis retour au lobby.
        /// </summary>
        void WatchReel()
        {
            var reel = _context.Reel;
            var replay = _context.LastReplay;
            _context.Reel = null;
            enabled = false;
            _world = RaceWorld.Build(_context, _context.LastReplaySetup, transform);
            _world.Director.StartRace();
            _world.Director.enabled = false;
            _world.Hud.gameObject.SetActive(false);
            if (_world.TouchControls != null) _world.TouchControls.gameObject.SetActive(false);
            // Même circuit, mêmes joueurs : la même grille, dans l'ordre des pistes.
            var bindings = _world.Director.Bindings;
            var cars = replay.Tracks.Select((t, i) => i < bindings.Count ? CarOf(bindings[i]) : null).ToList();
            _viewer = ReplayViewer.Play(transform, replay, reel, cars, Weapons);
            _viewer.SegmentStarted += segment =>
            {
                Debug.Log($"Mes vidéos : {segment.Kind} à {UiFactory.FormatTime(segment.Moment)}, {replay.Track(segment.Focus)?.Name}");
                int index = replay.Tracks.FindIndex(t => t.Id == segment.Focus);
                var views = _world.SplitScreen.Views;
                if (views.Count > 0 && index >= 0 && cars[index] != null) views[0].Rig.Follow(cars[index], _context.Config.SplitScreen, true);
            };
            _viewer.Finished += () => AppContext.Load("Lobby");
        }
    }
}
