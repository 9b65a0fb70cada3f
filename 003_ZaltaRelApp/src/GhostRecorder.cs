using System;
using ZaltaRel.Core;
using ZaltaRel.Race;
using UnityEngine;

namespace ZaltaRel.App
{
    /// <summary>
    /// Le fantôme d'un pilote : sa course échantillonnée à <see cref="RaceReplay.Rate"/> Hz depuis
    /// le départ, jusqu'à la ligne, pour la publier avec son temps ; et l'écart à un fantôme reçu,
    /// pour le HUD.
    /// </summary>
    public sealed class GhostRecorder : MonoBehaviour
    {
        RaceDirector _director;
        Participant _driver;
        ReplayTrack _track;

        /// <summary>Le fantôme enregistré (une seule piste, partie au départ).</summary>
        public RaceReplay Replay { get; private set; }

        public static GhostRecorder Attach(RaceDirector director, Participant driver, string title)
        {
            var recorder = director.gameObject.AddComponent<GhostRecorder>();
            recorder._director = director;
            recorder._driver = driver;
            recorder._track = new ReplayTrack
            {
                Id = driver.Id.Value, Name = driver.DisplayName, CarId = driver.CarId, Livery = driver.LiveryIndex, Human = true,
            };
            recorder.Replay = new RaceReplay { SeedCode = director.Setup.Seed.ToCode(), Title = title ?? "" };
            recorder.Replay.Tracks.Add(recorder._track);
            return recorder;
        }

        void FixedUpdate()
        {
            if (_director.Phase < RacePhase.Racing || _director.BindingOf(_driver.Id) is not { } binding) return;
            // Une pose par pas de 1/Rate s de course ; la dernière à l'arrivée.
            float end = _director.FinishTime(_driver.Id) ?? _director.RaceTime;
            while (_track.Poses.Count / RaceReplay.Rate <= end)
            {
                var state = binding.Vehicle.State;
                _track.Poses.Add(new ReplayPose
                {
                    Position = state.Position, Rotation = state.Rotation, Speed = state.SpeedKmh / 3.6f,
                    Steer = state.SteerAngle, Drifting = state.IsDrifting, Boosting = state.IsBoosting,
                });
            }
        }

        /// <summary>
        /// L'écart au fantôme, en secondes, à une distance de course et une heure données (négatif
        /// devant lui) : sa course refaite par un suivi de progression sur le même circuit.
        /// </summary>
        public static Func<float, float, float?> Delta(RaceReplay ghost, TrackLayout layout, int laps)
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
