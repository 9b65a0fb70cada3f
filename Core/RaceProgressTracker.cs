using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;

namespace ZaltaRel.Core
{
    /// <summary>
    /// One tracked participant. This is a plain data object; the tracker
    /// moves it along and decides when it finishes.
    /// </summary>
    public sealed class ParticipantProgress
    {
        /// <summary>
        /// Raw projected position on the lap, in 0..Length, as opposed to Progress which keeps
        /// growing lap after lap.
        /// </summary>
        internal float Distance;
        internal int NextCheckpoint;
        internal bool CatchUpPending;
        /// <summary>
        /// Search hint for Project, updated by reference on each call; -1 means no hint yet.
        /// </summary>
        internal int SegmentHint = -1;

        internal ParticipantProgress(ParticipantId id)
        {
            Id = id;
        }

        public ParticipantId Id { get; }
        public bool Started { get; internal set; }
        public int CompletedLaps { get; internal set; }
        public bool Finished { get; internal set; }
        public int FinishTick { get; internal set; }
        /// <summary>
        /// Continuous progress in metres, comparable across every
        /// participant on the grid. Higher is further along.
        /// </summary>
        public float Progress { get; internal set; }
        public int Rank { get; internal set; }
    }

    /// <summary>
    /// Counts laps, ranks the grid, and decides when racers are done.
    ///
    /// Ranking uses continuous progress: finished riders first by finish
    /// tick, then everyone else by distance covered.
    /// </summary>
    public sealed class RaceProgressTracker
    {
        private readonly TrackLayout _layout;
        private readonly float _maxStep;
        private readonly Dictionary<ParticipantId, ParticipantProgress> _progress
            = new Dictionary<ParticipantId, ParticipantProgress>();
        private readonly List<ParticipantProgress> _standings
            = new List<ParticipantProgress>();

        public int Laps { get; }
        public IReadOnlyList<ParticipantProgress> Standings => _standings;
        /// <summary>
        /// Counted by a scan each call, so this costs time proportional to the grid size.
        /// </summary>
        public int FinishedCount => _standings.Count(p => p.Finished);

        public event Action<ParticipantId, int> LapCompleted;
        public event Action<ParticipantId> Finished;

        /// <summary>How far past its next checkpoint a rider may be for a
        /// pending catch-up to still credit that checkpoint.</summary>
        public const float CatchUpWindow = 30f;

        public RaceProgressTracker(TrackLayout layout, int laps)
        {
            _layout = layout ?? throw new ArgumentNullException(nameof(layout));
            Laps = laps;
            // A single update moving further than this along the track is taken as a teleport or
            // respawn and crosses no checkpoints.
            _maxStep = math.min(20f, layout.Length * 0.25f);
        }

        public ParticipantProgress Register(ParticipantId id, float3 position)
        {
            var progress = new ParticipantProgress(id);
            progress.Distance = _layout.Project(position, ref progress.SegmentHint);
            _progress[id] = progress;
            _standings.Add(progress);
            // Standings are only re-sorted here, on Unregister and on explicit Rank calls; Update
            // changes Progress without reordering.
            UpdateScore(progress);
            Rank();
            return progress;
        }

        public void Unregister(ParticipantId id)
        {
            if (_progress.TryGetValue(id, out var progress))
            {
                _progress.Remove(id);
                _standings.Remove(progress);
                Rank();
            }
        }

        public ParticipantProgress Get(ParticipantId id)
            => _progress.TryGetValue(id, out var p) ? p : null;

        /// <summary>
        /// Feed a position and the current fixed tick. Ticks rather than
        /// seconds so finish order stays deterministic.
        /// </summary>
        public void Update(ParticipantId id, float3 position, int tick)
        {
            if (!_progress.TryGetValue(id, out var p) || p.Finished)
            {
                return;
            }

            var from = p.Distance;
            var to = _layout.Project(position, ref p.SegmentHint);
            var step = _layout.Delta(from, to);
            // Distance follows the projection even when the step is rejected, so a jump still
            // moves the rider without crediting marks.
            p.Distance = to;

            if (math.abs(step) <= _maxStep)
            {
                if (step > 0f) CrossForward(p, from, step, tick);
                else if (step < 0f) CrossBackward(p, from, step);
            }

            // Catch-up only credits the single next checkpoint if the rider is within the window
            // past it, and the flag clears whether or not it applied.
            if (p.CatchUpPending && p.Started && !p.Finished)
            {
                // A rider allowed to catch up who is just past their next
                // checkpoint is credited with it, and with nothing further.
                var mark = _layout.Checkpoints[p.NextCheckpoint];
                var since = _layout.Wrap(p.Distance - mark);
                if (since > 0f && since <= CatchUpWindow)
                {
                    // Starting just before the mark makes IsBetween see it as crossed, since it
                    // needs ahead strictly above zero.
                    CrossForward(p, mark - 0.01f, since + 0.01f, tick);
                }
            }
            // Cleared every update, so AllowCatchUp only affects the very next Update for that
            // rider.
            p.CatchUpPending = false;

            UpdateScore(p);
        }

        public void AllowCatchUp(ParticipantId id)
        {
            if (_progress.TryGetValue(id, out var progress))
            {
                progress.CatchUpPending = true;
            }
        }

        /// <summary>
        /// True when a started rider is further past their next checkpoint
        /// than the catch-up window allows, but less than half a lap. The
        /// distance to resume from, a little before that checkpoint, is
        /// given in <paramref name="resume"/>.
        /// </summary>
        public bool Missed(ParticipantId id, out float resume)
        {
            resume = 0f;
            if (!_progress.TryGetValue(id, out var participant)
                || !participant.Started || participant.Finished)
            {
                return false;
            }
            var mark = _layout.Checkpoints[participant.NextCheckpoint];
            var behind = _layout.Wrap(participant.Distance - mark);
            // Beyond half a lap the rider counts as behind the mark rather than past it, so this
            // reports nothing.
            if (behind <= CatchUpWindow || behind >= _layout.Length * 0.5f)
            {
                return false;
            }
            // Resume point is six metres before the mark, wrapped so a mark near zero lands near
            // the end of the lap.
            resume = _layout.Wrap(mark - 6f);
            return true;
        }

        /// <summary>
        /// Re-hydrate a participant's standing from an authoritative
        /// result.
        /// </summary>
        public void ApplyResult(ParticipantId id, bool finished, int finishTick, float progress)
        {
            if (!_progress.TryGetValue(id, out var p))
            {
                return;
            }
            p.Finished = finished;
            // Progress is kept as is for finished riders since Compare orders them by FinishTick
            // alone.
            p.FinishTick = finished ? finishTick : 0;
            if (!finished)
            {
                p.Progress = progress;
            }
        }

        public void Rank()
        {
            _standings.Sort(Compare);
            for (var i = 0; i < _standings.Count; i++)
            {
                _standings[i].Rank = i + 1;
            }
        }

        private void CrossForward(ParticipantProgress p, float from, float step, int tick)
        {
            var marks = _layout.Checkpoints;
            // Loops so one long step can cross several checkpoints; stops at the finish so no
            // marks count past it.
            while (!p.Finished && IsBetween(marks[p.NextCheckpoint], from, step))
            {
                if (p.NextCheckpoint == 0)
                {
                    // The first crossing of checkpoint 0 only starts the rider; laps count from
                    // the second.
                    if (p.Started)
                    {
                        p.CompletedLaps++;
                        LapCompleted?.Invoke(p.Id, p.CompletedLaps);
                        // Laps of zero or less never finishes anyone.
                        if (Laps > 0 && p.CompletedLaps >= Laps)
                        {
                            p.Finished = true;
                            p.FinishTick = tick;
                            Finished?.Invoke(p.Id);
                        }
                    }
                    p.Started = true;
                }
                p.NextCheckpoint = (p.NextCheckpoint + 1) % marks.Count;
            }
        }

        private void CrossBackward(ParticipantProgress p, float from, float step)
        {
            var marks = _layout.Checkpoints;
            var crossed = (p.NextCheckpoint - 1 + marks.Count) % marks.Count;
            // Only the checkpoint just crossed can be undone, one per update, and only once the
            // rider has started.
            if (!p.Started || !IsBetween(marks[crossed], from + step, -step))
            {
                return;
            }
            p.NextCheckpoint = crossed;
            if (crossed == 0)
            {
                // Going back over the line with no completed laps returns the rider to the grid
                // state.
                if (p.CompletedLaps > 0)
                {
                    p.CompletedLaps--;
                }
                else
                {
                    p.Started = false;
                }
            }
        }

        private bool IsBetween(float mark, float from, float step)
        {
            var ahead = _layout.Wrap(mark - from);
            // Zero excluded so a rider sitting exactly on a mark has not crossed it.
            return ahead > 0f && ahead <= step;
        }

        private void UpdateScore(ParticipantProgress p)
        {
            if (!p.Started)
            {
                // Not yet over the line; negative so the grid orders them
                // by how close they are to it.
                p.Progress = -_layout.Wrap(-p.Distance);
                return;
            }

            var marks = _layout.Checkpoints;
            var previousMark = (p.NextCheckpoint - 1 + marks.Count) % marks.Count;
            var start = marks[previousMark];
            // The last segment runs to Length, since checkpoint 0 sits at the lap start.
            var nextMark = p.NextCheckpoint == 0
                ? _layout.Length
                : marks[p.NextCheckpoint];
            var limit = nextMark - start;
            // Capped at the next mark so a rider cannot gain score past a checkpoint they have not
            // been credited with.
            var traveled = math.min(_layout.Delta(start, p.Distance), limit);
            p.Progress = p.CompletedLaps * _layout.Length + start + traveled;
        }

        /// <summary>
        /// Finished riders always rank ahead of unfinished ones, earliest FinishTick first; the
        /// rest by descending Progress.
        /// </summary>
        private static int Compare(ParticipantProgress a, ParticipantProgress b)
        {
            if (a.Finished != b.Finished)
            {
                return a.Finished ? -1 : 1;
            }
            if (a.Finished)
            {
                return a.FinishTick.CompareTo(b.FinishTick);
            }
            return b.Progress.CompareTo(a.Progress);
        }
    }
}
