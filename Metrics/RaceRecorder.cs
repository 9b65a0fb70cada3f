/*
 * Builds a RaceRecord for one race by listening to the director's events and reading vehicle
 * state, without changing either. Attach adds the component and calls Begin, which fills the
 * race-wide fields, samples the track centreline, tracks every binding and subscribes to the
 * events; OnDestroy removes those subscriptions. Events and samples are kept only while Recording
 * is true, from the first Racing phase until Finish. FixedUpdate adds up per-racer timers and
 * appends a trace sample every SampleEveryTicks ticks, while Update gathers rendered frame times.
 * Finish closes every racer still present and computes the fps figures; ProvisionalJson fills the
 * same fields for a snapshot and then restores Ending and Duration.
 */
using System;
using System.Collections.Generic;
using ZaltaRel.AI;
using ZaltaRel.Core;
using ZaltaRel.Race;
using ZaltaRel.Weapons;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Metrics
{
    /// <summary>
    /// What we know of the race before it even starts: identifier, mode, and
    /// the settings that act upon it.
    /// </summary>
    public sealed class RaceRecorderInfo
    {
        public string GameVersion;
        public string Platform;
        public bool Automated;
        public string Mode;
        public string Theme;
        /// <summary>Identifier of the event played.</summary>
        public string Event;
        /// <summary>Kind of the event played.</summary>
        public string EventKind;
        /// <summary>Level of the event, as it was chosen.</summary>
        public float? EventLevel;
        /// <summary>
        /// Nullable, and copied unchanged into the record by Begin, so a null here stays null
        /// there.
        /// </summary>
        public float? Form;
        public float? Easing;

        /// <summary>How the race names each participant's input.</summary>
        public Func<Participant, string> InputOf;
    }

    /// <summary>
    /// Observes a race while it is played, and writes the record of it.
    ///
    /// The recorder watches without ever acting: it only subscribes to the
    /// race's events and reads the state of the cars, and alters no state.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class RaceRecorder : MonoBehaviour
    {
        /// <summary>Interval, in ticks, between two samples of the trace.</summary>
        public const int SampleEveryTicks = 12;

        /// <summary>
        /// Per-participant working state kept beside its RacerRecord. It holds what the record does
        /// not store directly: the tick at which the current lap began, the running speed sum
        /// behind the average, the last position used to spot jumps, and the projection hint.
        /// </summary>
        private sealed class Tracked
        {
            public ParticipantBinding Binding;
            public RacerRecord Record;
            /// <summary>
            /// Tick at which the current lap began. OnPhase sets it to the start tick, and OnLap
            /// moves it forward at each lap counted.
            /// </summary>
            public int LastLapTick;
            public float SpeedSum;
            public int SpeedSamples;
            /// <summary>
            /// Only meaningful while HasLastPosition is true. OnRespawned clears that flag so a
            /// respawn is not also reported as a jump.
            /// </summary>
            public float3 LastPosition;
            public bool HasLastPosition;
            /// <summary>
            /// Passed by ref to Layout.Project in Sample so each projection can start near the last
            /// one. The value -1 means no previous position.
            /// </summary>
            public int ProjectHint = -1;
        }

        private RaceDirector _director;
        private RaceRecord _record;
        /// <summary>
        /// Keyed by participant id, so a second binding for an id already tracked is ignored by
        /// Track.
        /// </summary>
        private readonly Dictionary<ParticipantId, Tracked> _tracked = new Dictionary<ParticipantId, Tracked>();
        /// <summary>
        /// Unscaled frame durations in seconds, one for each rendered frame while driving is
        /// allowed.
        /// </summary>
        private readonly List<float> _frameTimes = new List<float>(8192);
        private bool _started;
        private Func<Participant, string> _inputOf;
        /// <summary>
        /// A jump larger than this many metres between two fixed ticks of a car simulated elsewhere
        /// counts as a respawn.
        /// </summary>
        private const float TeleportDistance = 15f;
        /// <summary>
        /// Target spacing in metres between centreline points. Begin replaces the record's value
        /// with the exact spacing actually used.
        /// </summary>
        private const float TrackStep = 5f;

        /// <summary>The record, kept up to date while the race runs.</summary>
        public RaceRecord Record => _record;

        /// <summary>True once the first go has been given.</summary>
        public bool HasStarted => _started;

        /// <summary>True once <see cref="Finish"/> has been called.</summary>
        public bool IsFinished { get; private set; }

        /// <summary>Raised when the record of a started race is closed.</summary>
        public event Action<RaceRecord> Completed;

        /// <summary>
        /// Attaches a recorder to the race director's GameObject, through which
        /// it observes the race. The component detaches itself when that
        /// GameObject is destroyed.
        /// </summary>
        public static RaceRecorder Attach(RaceDirector director, RaceRecorderInfo info)
        {
            // AddComponent runs before Begin, but Recording stays false until the Racing phase, so
            // FixedUpdate and Update do nothing in between.
            var recorder = director.gameObject.AddComponent<RaceRecorder>();
            recorder.Begin(director, info);
            return recorder;
        }

        private void Begin(RaceDirector director, RaceRecorderInfo info)
        {
            _director = director;
            TrackLayout layout = director.Layout;
            RaceRules rules = director.Rules;

            // Race-wide fields are copied once here. They are not read again later, except for
            // Duration, Ending and the fps figures.
            _record = new RaceRecord
            {
                Id = Guid.NewGuid().ToString(),
                GameVersion = info.GameVersion,
                Platform = info.Platform,
                Automated = info.Automated,
                Mode = info.Mode,
                Event = info.Event,
                EventKind = info.EventKind,
                EventLevel = info.EventLevel,
                Form = info.Form,
                Easing = info.Easing,
                SeedCode = director.Setup.Seed.ToCode(),
                Theme = info.Theme,
                Laps = rules.Laps,
                Items = director.Items != null,
                GridSize = rules.GridSize,
                TrackLength = layout.Length,
                RoadWidth = layout.Width,
                ShoulderWidth = layout.ShoulderWidth,
                TrackStep = TrackStep,
                ScreenHeight = Screen.height,
                Level = DifficultyLevels.Label(director.Setup.Tuning.Level),
                BotLevel = director.Setup.Tuning.BotLevel,
                Power = director.Setup.Tuning.Power,
                HumanCatchUp = director.Setup.Tuning.HumanCatchUp
            };

            // Number of centreline points, at least 3. For example, a 1000 m track gives 200
            // points.
            int count = Mathf.Max(3, Mathf.RoundToInt(layout.Length / TrackStep));
            for (int i = 0; i < count; i++)
            {
                // Because i stops at count - 1, the last point lies one step before the start, so
                // the closed loop is not written twice.
                Unity.Mathematics.float3 p = layout.PositionAt(layout.Length * i / count);
                // Stored in x, z, y order, each in tenths of a metre via Scale.
                _record.Track.Add((Scale(p.x), Scale(p.z), Scale(p.y)));
            }
            // For example, a 1003 m track gives 1003 / 5 = 200.6, which rounds to 201 points, so
            // the step becomes about 4.990 m.
            _record.TrackStep = layout.Length / count;  // the exact spacing, not the rounded one

            _inputOf = info.InputOf;

            // The drivers already bound, and those who join later.
            foreach (ParticipantBinding binding in director.Bindings) Track(binding);
            // A binding that is both already present and raised again later is skipped by Track,
            // so it is not recorded twice.
            director.BindingAdded += Track;
            director.BindingRemoved += OnRemoved;

            director.PhaseChanged += OnPhase;
            director.Respawned += OnRespawned;
            director.Progress.LapCompleted += OnLap;
            director.Progress.Finished += OnFinished;
            // Item events are subscribed only when an item system exists at this moment. OnDestroy
            // checks it again before unsubscribing.
            if (director.Items != null)
            {
                director.Items.ItemGranted += OnItemGranted;
                director.Items.ItemUsed += OnItemUsed;
                director.Items.HitReported += OnHit;
            }
        }

        private void OnDestroy()
        {
            // Guards the case where Begin never ran, leaving nothing to unsubscribe.
            if (_director == null) return;
            _director.BindingAdded -= Track;
            _director.BindingRemoved -= OnRemoved;
            _director.PhaseChanged -= OnPhase;
            _director.Respawned -= OnRespawned;
            if (_director.Progress != null)
            {
                _director.Progress.LapCompleted -= OnLap;
                _director.Progress.Finished -= OnFinished;
            }
            if (_director.Items != null)
            {
                _director.Items.ItemGranted -= OnItemGranted;
                _director.Items.ItemUsed -= OnItemUsed;
                _director.Items.HitReported -= OnHit;
            }
        }

        /// <summary>
        /// Index and GridSlot both take the number of racers tracked so far, so they follow the
        /// order in which bindings are tracked.
        /// </summary>
        private void Track(ParticipantBinding binding)
        {
            ParticipantId id = binding.Participant.Id;
            if (_tracked.ContainsKey(id)) return;

            Participant participant = binding.Participant;
            var racer = new RacerRecord
            {
                Index = _record.Racers.Count,
                Kind = participant.Kind == ParticipantKind.Bot ? "bot"
                     : participant.Kind == ParticipantKind.Distant ? "distant" : "humain",
                Input = _inputOf?.Invoke(participant)
                     ?? (participant.Kind == ParticipantKind.Bot ? "bot" : "reseau"),
                Car = participant.CarId,
                GridSlot = _record.Racers.Count
            };
            // Bot-only fields; they stay at their defaults for every other participant.
            if (binding.Bot != null)
            {
                racer.BotPace = binding.Bot.Pace;
                racer.BotLane = binding.Bot.LaneOffset;
                racer.BotDrifts = binding.Bot.Drifts;
                racer.BotTrait = _director.CharacterOf(id)?.Trait.ToString();
                racer.Nemesis = _director.IsNemesis(id);
            }
            _record.Racers.Add(racer);
            _tracked[id] = new Tracked { Binding = binding, Record = racer };
        }

        /// <summary>
        /// Closes the racer at the moment it leaves, freezing its final figures. Finish and
        /// ProvisionalJson skip racers marked Left, so these figures are not overwritten.
        /// </summary>
        private void OnRemoved(ParticipantBinding binding)
        {
            if (IsFinished || !_tracked.TryGetValue(binding.Participant.Id, out Tracked t)) return;
            t.Record.Left = true;
            CloseRacer(t);
            Event("parti", t);
        }

        /// <summary>
        /// The first Racing phase starts recording and resets each lap clock to the start tick, so
        /// the first lap is timed from the start. The Finished phase closes the record.
        /// </summary>
        private void OnPhase(RacePhase phase)
        {
            if (phase == RacePhase.Racing && !_started)
            {
                _started = true;
                foreach (Tracked t in _tracked.Values) t.LastLapTick = _director.Flow.StartTick;
            }
            else if (phase == RacePhase.Finished)
            {
                Finish("arrivee");
            }
        }

        // --- Events -------------------------------------------------------------

        private int Now => Mathf.RoundToInt(_director.TicksToSeconds(_director.Tick - _director.Flow.StartTick) * 10f);

        /// <summary>
        /// Converts metres to tenths of a metre; for example, 1.26 m becomes 13.
        /// </summary>
        private static int Scale(float meters) => Mathf.RoundToInt(meters * 10f);

        private bool Recording => _started && !IsFinished;

        /// <summary>
        /// Time is taken from Now, in tenths of a second since the start tick. Values are stored as
        /// given.
        /// </summary>
        private void Event(string code, Tracked t, params object[] values)
        {
            if (!Recording) return;
            _record.Events.Add(new RaceEvent(Now, code, t.Record.Index, values));
        }

        private Tracked Get(ParticipantId id) => _tracked.TryGetValue(id, out Tracked t) ? t : null;

        /// <summary>
        /// Returns 0 when the participant has no progress entry.
        /// </summary>
        private int RankOf(Tracked t) => _director.Progress.Get(t.Binding.Participant.Id)?.Rank ?? 0;

        /// <summary>
        /// Clearing HasLastPosition stops the jump test in FixedUpdate from counting this respawn a
        /// second time as a distant one.
        /// </summary>
        private void OnRespawned(ParticipantBinding binding, RespawnReason reason)
        {
            if (!Recording || Get(binding.Participant.Id) is not Tracked t) return;
            t.Record.Respawns++;
            t.HasLastPosition = false;

            Event("reapparition", t, ReasonCode(reason), TrackDistance(binding.Vehicle.State.Position));
        }

        /// <summary>
        /// Uses a fresh hint on each call, unlike Sample, which keeps a hint for each racer. Result
        /// is metres along the centreline, rounded.
        /// </summary>
        private int TrackDistance(float3 position)
        {
            int hint = -1;
            return Mathf.RoundToInt(_director.Layout.Project(position, ref hint));
        }

        /// <summary>
        /// Any reason not listed here maps to "demandee".
        /// </summary>
        private static string ReasonCode(RespawnReason reason)
        {
            switch (reason)
            {
                case RespawnReason.FlippedOver: return "renversee";
                case RespawnReason.OutOfBounds: return "hors-piste";
                case RespawnReason.BlockedOnTrack: return "coincee";
                case RespawnReason.KnockedOut: return "ko";
                case RespawnReason.Teleported: return "raccourci";
                case RespawnReason.ThrownOut: return "chute";
                default: return "demandee";
            }
        }

        /// <summary>
        /// laps is the number of laps completed. With two times already stored, a second report of
        /// lap 2 is dropped, while lap 3 adds a time. If the count jumps by two, only one time is
        /// added.
        /// </summary>
        private void OnLap(ParticipantId id, int laps)
        {
            if (!Recording || Get(id) is not Tracked t) return;
            // A lap already counted is not counted twice.
            if (laps <= t.Record.LapTimes.Count) return;

            // Seconds elapsed since the previous lap ended, or since the start for the first lap.
            float lap = _director.TicksToSeconds(_director.Tick - t.LastLapTick);
            t.LastLapTick = _director.Tick;
            t.Record.LapTimes.Add(lap);
            Event("tour", t, laps, lap);
        }

        /// <summary>
        /// Forces a sample on the arrival tick, because FixedUpdate stops sampling racers once they
        /// have finished.
        /// </summary>
        private void OnFinished(ParticipantId id)
        {
            if (!Recording || Get(id) is not Tracked t) return;
            Sample(t, force: true);    // the very tick of the arrival is needed
            // Finishing position is the finished count at this moment, and the time is 0 when the
            // director has none.
            Event("arrivee", t, _director.Progress.FinishedCount, _director.FinishTime(id) ?? 0f);
        }

        private void OnItemGranted(ParticipantId id, ItemType item)
        {
            if (!Recording || Get(id) is not Tracked t) return;
            t.Record.ItemsGot++;
            Event("objet", t, item.ToString(), RankOf(t));
        }

        private void OnItemUsed(ParticipantId id, ItemType item)
        {
            if (!Recording || Get(id) is not Tracked t) return;
            t.Record.ItemsUsed++;
            Event("usage", t, item.ToString(), RankOf(t));
        }

        /// <summary>
        /// A deflected hit counts only as a block. Any other result counts as a hit taken, with its
        /// damage. The attacker is credited only when tracked and not the victim. An untracked
        /// attacker is written as index -1.
        /// </summary>
        private void OnHit(Weapons.HitReport hit)
        {
            if (!Recording || Get(hit.Victim) is not Tracked victim) return;
            Tracked attacker = Get(hit.Attacker);
            bool self = hit.Attacker == hit.Victim;

            if (hit.Result == Weapons.HitResult.Deflected)
            {
                victim.Record.Blocks++;
            }
            else
            {
                victim.Record.HitsTaken++;
                victim.Record.DamageTaken += hit.Damage;
                if (attacker != null && !self)
                {
                    attacker.Record.HitsDealt++;
                    attacker.Record.DamageDealt += hit.Damage;
                }
            }

            // A knockout is not a deflection, so it has already been counted as a hit taken above.
            bool ko = hit.Result == Weapons.HitResult.KnockedOut;
            if (ko)
            {
                victim.Record.KnockOuts++;
                if (attacker != null && !self) attacker.Record.KnockOutsDealt++;
            }

            string code = hit.Result == Weapons.HitResult.Deflected ? "parade" : ko ? "ko" : "degats";
            Event("touche", victim, attacker != null ? attacker.Record.Index : -1, hit.Item.ToString(), code, hit.Damage);
        }

        // --- Samples ------------------------------------------------------------

        private void FixedUpdate()
        {
            // Nothing is counted before the start or after Finish, nor while the flow forbids
            // driving.
            if (!Recording) return;
            // Nothing is sampled while driving is not allowed.
            if (_director.Flow == null || !_director.Flow.AllowsDriving) return;

            float dt = Time.fixedDeltaTime;
            // True every 12 ticks, counted from the start tick: at relative ticks 0, 12, 24 and so
            // on.
            bool sample = ((_director.Tick - _director.Flow.StartTick) % SampleEveryTicks) == 0;

            foreach (Tracked t in _tracked.Values)
            {
                // Racers who left or finished keep their figures as they were at that moment.
                if (t.Record.Left) continue;
                ParticipantProgress progress = _director.Progress.Get(t.Binding.Participant.Id);
                if (progress == null || progress.Finished) continue;

                // Each timer grows by one fixed step for every tick the condition holds, so the
                // timers are in seconds of simulated time.
                VehicleState state = t.Binding.Vehicle.State;
                float speed = state.SpeedKmh;
                t.Record.TopSpeed = Mathf.Max(t.Record.TopSpeed, speed);
                if (state.Surface == TrackSurface.Shoulder) t.Record.ShoulderSeconds += dt;
                else if (state.Surface == TrackSurface.OutOfBounds) t.Record.OutOfBoundsSeconds += dt;
                if (state.IsDrifting) t.Record.DriftSeconds += dt;
                if (state.IsBoosting) t.Record.BoostSeconds += dt;
                if (!state.IsGrounded) t.Record.AirSeconds += dt;
                if (t.Binding.IsWrongWay) t.Record.WrongWaySeconds += dt;
                t.SpeedSum += speed;
                t.SpeedSamples++;

                // The cars simulated elsewhere change place between two
                // snapshots: that is not a distance driven.
                if (!t.Binding.SimulatedHere && t.HasLastPosition
                    && math.distance(t.LastPosition, state.Position) > TeleportDistance)
                {
                    t.Record.Respawns++;
                    Event("reapparition", t, "distante", TrackDistance(t.LastPosition));
                }
                t.LastPosition = state.Position;
                t.HasLastPosition = true;

                if (sample) Sample(t);
            }
        }

        /// <summary>
        /// Projects the car onto the centreline, then measures its horizontal offset along a right
        /// vector, the cross product of up and the tangent. For a tangent along +z this is +x. If
        /// the tangent is vertical, normalizesafe gives zero and the lateral offset becomes 0.
        /// </summary>
        private void Sample(Tracked t, bool force = false)
        {
            if (!Recording) return;
            TrackLayout layout = _director.Layout;
            VehicleState state = t.Binding.Vehicle.State;

            float distance = layout.Project(state.Position, ref t.ProjectHint);
            Unity.Mathematics.float3 onCentre = layout.PositionAt(distance);
            Unity.Mathematics.float3 tangent = layout.TangentAt(distance);
            Unity.Mathematics.float3 right = math.normalizesafe(
                math.cross(new Unity.Mathematics.float3(0f, 1f, 0f), tangent), default);
            // Multiplying by (1, 0, 1) drops the height difference before projecting onto the
            // right vector.
            float lateral = math.dot((state.Position - onCentre) * new Unity.Mathematics.float3(1f, 0f, 1f), right);

            // Null when the race has no item system; the combat flags are then left unset.
            CombatState combat = _director.Items?.Get(t.Binding.Participant.Id);
            int flags = 0;
            if (state.Surface == TrackSurface.Shoulder) flags |= TraceFlags.Shoulder;
            if (state.Surface == TrackSurface.OutOfBounds) flags |= TraceFlags.OutOfBounds;
            if (state.IsDrifting) flags |= TraceFlags.Drifting;
            if (state.IsBoosting) flags |= TraceFlags.Boosting;
            if (!state.IsGrounded) flags |= TraceFlags.Airborne;
            if (combat != null && combat.IsKnockedOut) flags |= TraceFlags.KnockedOut;
            if (combat != null && combat.HasShield) flags |= TraceFlags.Shield;
            if (t.Binding.IsWrongWay) flags |= TraceFlags.WrongWay;

            var sample = new TraceSample
            {
                Time = Now,
                X = Scale(state.Position.x),
                Z = Scale(state.Position.z),
                Y = Scale(state.Position.y),
                Speed = Mathf.RoundToInt(state.SpeedKmh),
                Distance = Mathf.RoundToInt(distance),
                Lateral = Scale(lateral),
                Rank = RankOf(t),
                Flags = flags
            };

            // The arrival sample of an instant already sampled adds nothing.
            List<TraceSample> trace = t.Record.Trace;
            // Only a forced sample is checked. If the regular sample already holds the same tenth
            // of a second, the forced one is dropped.
            if (force && trace.Count > 0 && trace[trace.Count - 1].Time == sample.Time) return;
            trace.Add(sample);
        }

        /// <remarks>
        /// Every rendered frame, not every fixed tick: the frame rate is
        /// measured on what is rendered.
        /// </remarks>
        private void Update()
        {
            // Frames while the game is paused (time scale zero or below) are not measured.
            if (!Recording || Time.timeScale <= 0f) return;
            if (_director.Flow == null || !_director.Flow.AllowsDriving) return;
            _frameTimes.Add(Time.unscaledDeltaTime);
        }

        // --- Closing ------------------------------------------------------------

        private void CloseRacer(Tracked t)
        {
            // May run more than once for the same racer, first from ProvisionalJson and later from
            // Finish; each run overwrites the previous values.
            ParticipantId id = t.Binding.Participant.Id;
            ParticipantProgress progress = _director.Progress.Get(id);
            RacerRecord racer = t.Record;

            if (progress != null)
            {
                racer.Rank = progress.Rank;
                racer.Finished = progress.Finished;
                racer.FinishTime = _director.FinishTime(id) ?? 0f;
                // Total race distance, counting at least one lap. With a 1000 m track, 3 laps and
                // 1500 m of progress, completion is 0.5.
                float total = _director.Layout.Length * Mathf.Max(1, _director.Rules.Laps);
                racer.Completion = progress.Finished ? 1f : Mathf.Clamp01(progress.Progress / total);
                if (_director.Scrap != null)
                    racer.Scrap = _director.Scrap.Summary(id, progress.Rank, progress.Finished).Total;
            }
            racer.Arms = t.Binding.Participant.Loadout.Encode();
            racer.AverageSpeed = t.SpeedSamples > 0 ? t.SpeedSum / t.SpeedSamples : 0f;
        }

        /// <summary>
        /// Closes the record, and raises <see cref="Completed"/> if a race was
        /// under way.
        /// </summary>
        public RaceRecord Finish(string ending)
        {
            // Calling Finish again only returns the record already closed.
            if (IsFinished) return _record;

            // If the race never started, Duration and the racers are left as they are and
            // Completed is not raised. The record is still marked finished with its ending and fps
            // figures.
            if (_started)
            {
                _record.Duration = _director.TicksToSeconds(_director.Tick - _director.Flow.StartTick);
                foreach (Tracked t in _tracked.Values) if (!t.Record.Left) CloseRacer(t);
            }
            _record.Ending = ending;
            ComputeFps(_frameTimes, out _record.FpsMedian, out _record.FpsWorst5);
            IsFinished = true;

            if (_started) Completed?.Invoke(_record);
            return _record;
        }

        /// <summary>
        /// The record as JSON, as it would be saved if the race ended now,
        /// without ending it. Null if no race is under way.
        /// </summary>
        public string ProvisionalJson(string ending)
        {
            if (!_started || IsFinished) return null;

            // Same fields Finish fills, for this moment.
            float previous = _record.Duration;
            // Duration and Ending are restored after serialising, but the racer fields and fps
            // figures written here stay until Finish writes them again.
            _record.Duration = _director.TicksToSeconds(_director.Tick - _director.Flow.StartTick);
            _record.Ending = ending;
            foreach (Tracked t in _tracked.Values) if (!t.Record.Left) CloseRacer(t);
            ComputeFps(_frameTimes, out _record.FpsMedian, out _record.FpsWorst5);

            string json = _record.ToJson();
            _record.Ending = null;
            _record.Duration = previous;
            return json;
        }

        /// <summary>
        /// The fps statistics of a run: the median frame rate, and the frame
        /// rate of the slowest 5% of the frames.
        /// </summary>
        internal static void ComputeFps(List<float> frameTimes, out float median, out float worst5)
        {
            // Both figures stay 0 when no frame was measured.
            median = worst5 = 0f;
            if (frameTimes.Count == 0) return;

            var sorted = new List<float>(frameTimes);
            sorted.Sort();
            // Sorted durations go from fastest to slowest frame. With 20 frames, index 10 is used,
            // which is the upper of the two middle values.
            float typical = sorted[sorted.Count / 2];
            // With 100 frames, index 95 is the duration above which lie the slowest 5%. The clamp
            // keeps the index valid, for example 0 when there is a single frame.
            float slow = sorted[Mathf.Clamp(Mathf.FloorToInt(sorted.Count * 0.95f), 0, sorted.Count - 1)];
            median = typical > 0f ? 1f / typical : 0f;
            // Durations turn into rates; for example, 0.016 s gives 62.5 fps.
            worst5 = slow > 0f ? 1f / slow : 0f;
        }
    }

    /// <summary>Bits of the flags of a trace sample.</summary>
    public static class TraceFlags
    {
        /// <summary>
        /// Distinct powers of two, combined with | into TraceSample.Flags.
        /// </summary>
        public const int Shoulder = 1;
        public const int OutOfBounds = 2;
        public const int Drifting = 4;
        public const int Boosting = 8;
        public const int Airborne = 16;
        public const int KnockedOut = 32;
        public const int WrongWay = 64;
        public const int Shield = 128;
    }

    /// <summary>One sample of a racer's trace.</summary>
    public struct TraceSample
    {
        /// <summary>
        /// Tenths of a second since the start tick, as given by Now.
        /// </summary>
        public int Time;
        /// <summary>
        /// X, Z and Y are positions in tenths of a metre.
        /// </summary>
        public int X;
        public int Z;
        public int Y;
        /// <summary>
        /// km/h, rounded.
        /// </summary>
        public int Speed;
        /// <summary>
        /// Metres along the centreline, rounded.
        /// </summary>
        public int Distance;
        /// <summary>
        /// Horizontal offset from the centreline in tenths of a metre, measured along the right
        /// vector used in Sample.
        /// </summary>
        public int Lateral;
        /// <summary>
        /// 0 when the racer has no progress entry.
        /// </summary>
        public int Rank;
        public int Flags;
    }
}
