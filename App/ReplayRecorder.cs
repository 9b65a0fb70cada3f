/*
 * Records a race into a replay object while watching the director and its items without acting on
 * them. Attach adds the component to the director's game object, gives every current and later
 * participant a track, and subscribes to finishes, hits, knockouts and projectile spawns and
 * removals. Events, blasts and shots are kept only while the race is running, from the Racing
 * phase until Results. FixedUpdate takes pose samples until it catches up with race time. Each
 * sample also extends the path of every shot in flight and checks the standings for overtakes. The
 * sample counter is shared: it is the pose index and the starting index of each new shot.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using ZaltaRel.Race;
using ZaltaRel.Weapons;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.App
{
    /// <summary>
    /// Enregistre la course entière en <see cref="RaceReplay"/> : la pose de chaque voiture à
    /// <see cref="RaceReplay.Rate"/> Hz depuis le départ, les tirs en vol, les explosions, et les
    /// moments que <see cref="ReplayHighlights"/> retient (touches, mises hors course, dépassements,
    /// arrivées). Il regarde sans agir, comme le relevé de la course.
    /// </summary>
    public sealed class ReplayRecorder : MonoBehaviour
    {
        RaceDirector _director;
        /// <summary>
        /// Each binding is paired with its track, so a sample reads the live vehicle and appends to
        /// the right track.
        /// </summary>
        readonly List<(ParticipantBinding Binding, ReplayTrack Track)> _tracks = new List<(ParticipantBinding, ReplayTrack)>();
        /// <summary>
        /// Projectiles in flight, keyed by id; removal drops them so their recorded path stops
        /// growing.
        /// </summary>
        readonly Dictionary<int, (Projectile Projectile, ReplayShot Shot)> _flying = new Dictionary<int, (Projectile, ReplayShot)>();
        /// <summary>
        /// Ranks at the previous sample, keyed by participant id value; used to detect overtakes.
        /// </summary>
        readonly Dictionary<int, int> _ranks = new Dictionary<int, int>();
        int _samples;

        /// <summary>L'enregistrement, tenu à jour pendant la course ; son horloge est celle de la course.</summary>
        public RaceReplay Replay { get; private set; }

        /// <summary>Du départ aux résultats.</summary>
        bool Recording => _director.Phase >= RacePhase.Racing && _director.Phase < RacePhase.Results;

        public static ReplayRecorder Attach(RaceDirector director, string title)
        {
            var recorder = director.gameObject.AddComponent<ReplayRecorder>();
            recorder._director = director;
            recorder.Replay = new RaceReplay { SeedCode = director.Setup.Seed.ToCode(), Title = title ?? "" };
            // Bindings present now get a track here, and the subscription on the next line gives
            // one to any binding added later.
            foreach (var binding in director.Bindings) recorder.Add(binding);
            director.BindingAdded += recorder.Add;
            // A finish is stamped with the director's finish time rather than the current race
            // time.
            director.Progress.Finished += id => recorder.Note(ReplayEventKind.Finish, id.Value, -1, director.FinishTime(id));
            var items = director.Items;
            if (items != null)
            {
                items.HitReported += hit => recorder.Note(hit.Result == HitResult.KnockedOut ? ReplayEventKind.KnockOut : ReplayEventKind.Hit,
                    hit.Attacker.Value, hit.Victim.Value);
                items.ProjectileSpawned += recorder.OnSpawned;
                // Les tailles des explosions sont celles du présentateur des armes.
                items.ProjectileRemoved += (projectile, exploded) =>
                {
                    recorder._flying.Remove(projectile.Id);
                    // Only exploding projectiles leave a blast: size 0.6 for rockets, 1 for every
                    // other type.
                    if (exploded) recorder.Blast(projectile.Position, projectile.Type == ItemType.Rockets ? 0.6f : 1f);
                };
                items.KnockedOut += id =>
                {
                    // A knockout leaves a larger blast of size 1.6, one metre above the car.
                    if (director.BindingOf(id) is { } binding) recorder.Blast(binding.Vehicle.State.Position + new float3(0f, 1f, 0f), 1.6f);
                };
            }
            return recorder;
        }

        void Add(ParticipantBinding binding)
        {
            var participant = binding.Participant;
            var track = new ReplayTrack
            {
                Id = participant.Id.Value, Name = participant.DisplayName, CarId = participant.CarId,
                Livery = participant.LiveryIndex, Human = participant.IsHuman,
            };
            Replay.Tracks.Add(track);
            _tracks.Add((binding, track));
        }

        void Note(ReplayEventKind kind, int actor, int target, float? time = null)
        {
            // Outside the racing window the note is dropped; with no time given it takes the
            // current race time.
            if (Recording) Replay.Events.Add(new ReplayEvent(time ?? _director.RaceTime, kind, actor, target));
        }

        void Blast(float3 position, float size)
        {
            if (Recording) Replay.Blasts.Add(new ReplayBlast(_director.RaceTime, position, size));
        }

        void OnSpawned(Projectile projectile)
        {
            if (!Recording) return;
            // StartIndex is the index of the next pose sample, so the shot's k-th position goes
            // with pose StartIndex + k.
            var shot = new ReplayShot { Id = projectile.Id, Type = (byte)projectile.Type, StartIndex = _samples };
            Replay.Shots.Add(shot);
            _flying[projectile.Id] = (projectile, shot);
        }

        void FixedUpdate()
        {
            if (!Recording) return;
            // Une pose par pas de 1/Rate s de course.
            while (_samples / RaceReplay.Rate <= _director.RaceTime)
            {
                foreach (var (binding, track) in _tracks)
                {
                    var state = binding.Vehicle.State;
                    track.Poses.Add(new ReplayPose
                    {
                        Position = state.Position, Rotation = state.Rotation, Speed = math.length(state.Velocity),
                        Steer = state.SteerAngle, Drifting = state.IsDrifting, Boosting = state.IsBoosting,
                    });
                }
                foreach (var (projectile, shot) in _flying.Values) shot.Positions.Add(projectile.Position);
                Overtakes();
                _samples++;
            }
        }

        /// <summary>Qui a pris la place de qui depuis la pose précédente.</summary>
        void Overtakes()
        {
            var now = new Dictionary<int, int>();
            foreach (var (binding, _) in _tracks)
                if (_director.Progress.Get(binding.Participant.Id) is { } progress) now[binding.Participant.Id.Value] = progress.Rank;
            foreach (var (a, rank) in now)
                foreach (var (b, other) in now)
                    if (_ranks.TryGetValue(a, out int was) && _ranks.TryGetValue(b, out int otherWas) && was > otherWas && rank < other)
                        Note(ReplayEventKind.Overtake, a, b);
            // The previous ranks are replaced wholesale, so a participant missing now is
            // forgotten.
            _ranks.Clear();
            foreach (var (id, rank) in now) _ranks[id] = rank;
        }
    }
}
