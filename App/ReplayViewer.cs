using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using ZaltaRel.Presentation;
using ZaltaRel.Vehicles;
using UnityEngine;

namespace ZaltaRel.App
{
    /// <summary>
    /// Relit un <see cref="RaceReplay"/> sur les voitures de la scène, extrait après extrait :
    /// chaque voiture, sortie de la physique, suit sa piste enregistrée, roues et volant compris
    /// (<see cref="CarVisual.ReplayMotion"/>) ; tirs, explosions et touches repassent par les aides
    /// de relecture du présentateur des armes.
    /// </summary>
    public sealed class ReplayViewer : MonoBehaviour
    {
        RaceReplay _replay;
        IReadOnlyList<ReplaySegment> _segments;
        IReadOnlyList<Transform> _cars;
        WeaponsPresenter _weapons;
        readonly Dictionary<ReplayShot, Transform> _shots = new Dictionary<ReplayShot, Transform>();
        int _segment = -1;

        /// <summary>L'heure relue, sur l'horloge de l'enregistrement.</summary>
        public float Clock { get; private set; }

        /// <summary>Levé au début de chaque extrait.</summary>
        public event Action<ReplaySegment> SegmentStarted;

        /// <summary>Levé après le dernier extrait ; la relecture se retire alors.</summary>
        public event Action Finished;

        /// <summary>
        /// <paramref name="cars"/> : la voiture de chaque piste de l'enregistrement, dans l'ordre des
        /// pistes (nulle pour une piste sans voiture) ; <paramref name="weapons"/> peut manquer.
        /// </summary>
        public static ReplayViewer Play(Transform parent, RaceReplay replay, IReadOnlyList<ReplaySegment> segments,
            IReadOnlyList<Transform> cars, WeaponsPresenter weapons)
        {
            var viewer = new GameObject("Relecture").AddComponent<ReplayViewer>();
            viewer.transform.SetParent(parent, false);
            viewer._replay = replay;
            viewer._segments = segments;
            viewer._cars = cars;
            viewer._weapons = weapons;
            foreach (var car in cars)
            {
                // Une voiture cinématique ne roule plus d'elle-même : c'est la relecture qui la pose.
                var body = car != null ? car.GetComponent<Rigidbody>() : null;
                if (body != null) body.isKinematic = true;
            }
            weapons?.ClearLive();
            return viewer;
        }

        void Update()
        {
            if (_segment < 0 || Clock >= _segments[_segment].End)
            {
                Clear();
                if (++_segment >= _segments.Count)
                {
                    Finished?.Invoke();
                    Destroy(gameObject);
                    return;
                }
                Clock = _segments[_segment].Start;
                SegmentStarted?.Invoke(_segments[_segment]);
                Show(Clock, Clock);
                return;
            }
            float from = Clock;
            Clock = Mathf.Min(Clock + Time.deltaTime, _segments[_segment].End);
            Show(from, Clock);
        }

        /// <summary>L'instant <paramref name="to"/>, et ce qui est arrivé depuis <paramref name="from"/>.</summary>
        void Show(float from, float to)
        {
            for (int i = 0; i < _cars.Count && i < _replay.Tracks.Count; i++)
            {
                if (_cars[i] == null) continue;
                var pose = _replay.PoseAt(_replay.Tracks[i], to);
                _cars[i].SetPositionAndRotation(pose.Position, pose.Rotation);
                _cars[i].GetComponent<CarVisual>()?.ReplayMotion(pose.Speed, pose.Steer);
            }
            if (_weapons == null) return;
            foreach (var shot in _replay.Shots)
            {
                var at = _replay.ShotAt(shot, to);
                _shots.TryGetValue(shot, out var view);
                if (at == null)
                {
                    if (view != null) Destroy(view.gameObject);
                    _shots.Remove(shot);
                    continue;
                }
                if (view == null) _shots[shot] = view = _weapons.ReplayProjectile((ItemType)shot.Type, at.Value);
                view.position = at.Value;
            }
            foreach (var blast in _replay.Blasts)
                if (blast.Time > from && blast.Time <= to) _weapons.ReplayExplosion(blast.Position, blast.Size);
            foreach (var e in _replay.Events)
            {
                if (e.Kind != ReplayEventKind.Hit || e.Time <= from || e.Time > to) continue;
                var victim = _replay.Track(e.Target);
                if (victim != null) _weapons.ReplaySparks((Vector3)_replay.PoseAt(victim, e.Time).Position + Vector3.up);
            }
        }

        void Clear()
        {
            foreach (var view in _shots.Values)
                if (view != null) Destroy(view.gameObject);
            _shots.Clear();
        }
    }
}
