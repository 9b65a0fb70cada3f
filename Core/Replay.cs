/*
 * Records a race and plays it back: per-rider pose tracks sampled at a fixed rate, plus events,
 * missile shots and blasts, all timed on one clock that begins at Start. Playback turns a time
 * into a fractional sample index, (time - Start) * Rate, and blends the two samples around it;
 * shots also subtract their StartIndex. Serialize writes a versioned binary layout that
 * Deserialize reads back field by field in the same order, packing rotation, speed, steer and
 * flags into fewer bytes. Deserialize returns null on a version mismatch, an out-of-range count or
 * any read failure. ReplayHighlights scores the events against one player and greedily packs
 * non-overlapping clips into a time budget.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Mathematics;

namespace ZaltaRel.Core
{
    /// <summary>
    /// One thing that happened during a recorded race.
    /// </summary>
    public readonly struct ReplayEvent
    {
        public readonly float Time;
        public readonly ReplayEventKind Kind;
        /// <summary>Who did it.</summary>
        public readonly int Actor;
        /// <summary>Who it happened to, or -1 when there is nobody.</summary>
        public readonly int Target;

        /// <summary>
        /// Target defaults to -1, so events with no one on the receiving end can leave it out; Pick
        /// treats a negative Target as having no target.
        /// </summary>
        public ReplayEvent(float time, ReplayEventKind kind, int actor, int target = -1)
        {
            Time = time;
            Kind = kind;
            Actor = actor;
            Target = target;
        }
    }

    /// <summary>
    /// One rider's state at a single sample. Every field here is written
    /// out, so a recording replays what was captured.
    /// </summary>
    public struct ReplayPose
    {
        public float3 Position;
        public quaternion Rotation;
        public float Speed;
        public float Steer;
        public bool Drifting;
        public bool Boosting;

        /// <summary>
        /// Position, speed and steer blend linearly and rotation uses slerp. The two flags cannot
        /// be blended, so they take the nearer sample: k = 0.4 keeps a's flags and k = 0.5 takes
        /// b's.
        /// </summary>
        public static ReplayPose Lerp(ReplayPose a, ReplayPose b, float k)
        {
            return new ReplayPose
            {
                Position = math.lerp(a.Position, b.Position, k),
                Rotation = math.slerp(a.Rotation, b.Rotation, k),
                Speed = math.lerp(a.Speed, b.Speed, k),
                Steer = math.lerp(a.Steer, b.Steer, k),
                Drifting = k < 0.5f ? a.Drifting : b.Drifting,
                Boosting = k < 0.5f ? a.Boosting : b.Boosting,
            };
        }
    }

    /// <summary>
    /// A missile flight, recorded on the same clock as the racers.
    /// StartIndex lines it up with the rider samples around it.
    /// </summary>
    public sealed class ReplayShot
    {
        public int Id;
        public byte Type;
        /// <summary>
        /// The rider-sample index at which Positions[0] was taken. ShotAt subtracts it from the
        /// replay-wide index so the shot's own list can be indexed from zero.
        /// </summary>
        public int StartIndex;
        public readonly List<float3> Positions = new();
    }

    /// <summary>
    /// An explosion, recorded with its time, position and size.
    /// </summary>
    public readonly struct ReplayBlast
    {
        public readonly float Time;
        public readonly float Size;
        public readonly float3 Position;

        public ReplayBlast(float time, float3 position, float size)
        {
            Time = time;
            Position = position;
            Size = size;
        }
    }

    /// <summary>
    /// One racer's recorded path. Poses are sampled on a fixed clock, so a
    /// track is a flat array indexed by time — playback interpolates
    /// between neighbours and seeking is free.
    /// </summary>
    public sealed class ReplayTrack
    {
        public int Id;
        public string Name;
        public string CarId;
        public int Livery;
        public bool Human;
        public readonly List<ReplayPose> Poses = new();
    }

    /// <summary>
    /// Everything needed to watch a race back: who raced, how each of them
    /// moved, and what happened. Tracks are sampled at
    /// <see cref="Rate"/> Hz from <see cref="Start"/>.
    /// </summary>
    public sealed class RaceReplay
    {
        public float Start;
        public string SeedCode = "";
        public string Title = "";
        public readonly List<ReplayTrack> Tracks = new();
        public readonly List<ReplayEvent> Events = new();
        public readonly List<ReplayShot> Shots = new();
        public readonly List<ReplayBlast> Blasts = new();

        /// <summary>
        /// Samples per second. Sample n of any track lies at Start + n / 20 seconds; ShotAt, PoseAt
        /// and Duration all depend on this.
        /// </summary>
        public const float Rate = 20f;
        /// <summary>Written first; data in any other version is rejected.</summary>
        public const int FormatVersion = 3;

        /// <summary>Where a shot is at a given time, or null when that time
        /// falls outside its flight.</summary>
        public float3? ShotAt(ReplayShot shot, float time)
        {
            // Turns time into an index within the shot's own samples. Example: Start 10, time 12.5
            // and StartIndex 30 give 2.5 * 20 - 30 = 20, which is Positions[20].
            var frame = (time - Start) * Rate - shot.StartIndex;
            if (frame < 0f || shot.Positions.Count == 0
                || frame > shot.Positions.Count - 1)
            {
                return null;
            }
            var lower = (int)math.floor(frame);
            // A frame exactly equal to Count - 1 passes the range test above. Returning the last
            // point here keeps lower + 1 from reading past the end.
            if (lower >= shot.Positions.Count - 1)
            {
                return shot.Positions[^1];
            }
            return math.lerp(shot.Positions[lower], shot.Positions[lower + 1], frame - lower);
        }

        /// <summary>
        /// Uses the longest track, because tracks may hold different numbers of samples. For
        /// example, 201 poses give 200 intervals, which is 10 seconds. Math.Max keeps a replay
        /// whose tracks are all empty at 0 rather than -1 / Rate.
        /// </summary>
        public float Duration
            => Tracks.Count == 0 ? 0f : Math.Max(0, Tracks.Max(t => t.Poses.Count) - 1) / Rate;

        public float End => Start + Duration;

        public ReplayTrack Track(int id)
            => Tracks.FirstOrDefault(t => t.Id == id);

        /// <summary>A track's finishing position and time, counted from
        /// the Finish events in time order; null when it has no Finish
        /// event.</summary>
        public (int Position, float Time)? FinishOf(int trackId)
        {
            // The position counts from 1 over every Finish event up to and including this track's
            // first one. OrderBy is a stable sort, so Finish events with equal times keep their
            // list order.
            var at = 0;
            foreach (var e in Events.Where(e => e.Kind == ReplayEventKind.Finish)
                .OrderBy(e => e.Time))
            {
                at++;
                if (e.Actor == trackId)
                {
                    return (at, e.Time);
                }
            }
            return null;
        }

        /// <summary>
        /// This racer's path alone, as a one-rider replay, for use as a
        /// ghost. Null when there is no such track.
        /// </summary>
        public RaceReplay GhostOf(int trackId)
        {
            var track = Track(trackId);
            if (track == null)
            {
                return null;
            }
            // Start is copied so that PoseAt returns the same poses at the same times as in the
            // source replay. Events, shots and blasts are not copied, so FinishOf on a ghost
            // returns null.
            var ghost = new RaceReplay
            {
                SeedCode = SeedCode,
                Title = Title,
                Start = Start,
            };
            var copy = new ReplayTrack
            {
                Id = track.Id,
                Name = track.Name,
                CarId = track.CarId,
                Livery = track.Livery,
                Human = track.Human,
            };
            // ReplayPose is a struct, so AddRange copies the values. Changes to the ghost's list
            // do not affect the source track.
            copy.Poses.AddRange(track.Poses);
            ghost.Tracks.Add(copy);
            return ghost;
        }

        /// <summary>Interpolates a track's pose at an arbitrary time;
        /// clamps at the ends of the recording.</summary>
        public ReplayPose PoseAt(ReplayTrack track, float time)
        {
            var poses = track.Poses;
            if (poses.Count == 0)
            {
                return default;
            }
            // Example: Start 0 and time 1.23 give frame 24.6, which blends poses[24] and poses[25]
            // at 0.6. Times before Start return the first pose, and times at or past the last
            // sample return the final one.
            var frame = (time - Start) * Rate;
            if (frame <= 0f)
            {
                return poses[0];
            }
            var lower = (int)math.floor(frame);
            if (lower >= poses.Count - 1)
            {
                return poses[^1];
            }
            return ReplayPose.Lerp(poses[lower], poses[lower + 1], frame - lower);
        }

        public byte[] Serialize()
        {
            // The order of writes below defines the file format. Deserialize must read the fields
            // in the same order, and any change to the layout needs a new FormatVersion so older
            // data is rejected instead of misread.
            using var output = new MemoryStream();
            using var writer = new BinaryWriter(output);
            writer.Write(FormatVersion);
            writer.Write(SeedCode ?? "");
            writer.Write(Title ?? "");
            writer.Write(Start);
            writer.Write(Tracks.Count);
            foreach (var track in Tracks)
            {
                writer.Write(track.Id);
                writer.Write(track.Name ?? "");
                writer.Write(track.CarId ?? "");
                writer.Write(track.Livery);
                writer.Write(track.Human);
                writer.Write(track.Poses.Count);
                foreach (var pose in track.Poses)
                {
                    writer.Write(pose.Position.x);
                    writer.Write(pose.Position.y);
                    writer.Write(pose.Position.z);
                    // The quaternion components lie in [-1, 1] and are stored as shorts scaled by
                    // 32767, using 8 bytes instead of 16. The cast truncates, so the value read
                    // back is slightly off, and Deserialize normalises it.
                    var q = pose.Rotation.value;
                    writer.Write((short)(q.x * 32767f));
                    writer.Write((short)(q.y * 32767f));
                    writer.Write((short)(q.z * 32767f));
                    writer.Write((short)(q.w * 32767f));
                    // Speed is stored in hundredths. It is clamped to the ushort range, so
                    // negative speeds read back as 0 and speeds above 655.35 are capped. Steer is
                    // stored in signed hundredths.
                    writer.Write((ushort)math.clamp(pose.Speed * 100f, 0f, 65535f));
                    writer.Write((short)math.clamp(pose.Steer * 100f, -32767f, 32767f));
                    // Bit 0 holds Drifting and bit 1 holds Boosting. Deserialize tests the same
                    // two masks.
                    writer.Write((byte)((pose.Drifting ? 1 : 0) | (pose.Boosting ? 2 : 0)));
                }
            }
            writer.Write(Events.Count);
            foreach (var e in Events)
            {
                writer.Write(e.Time);
                writer.Write((byte)e.Kind);
                writer.Write(e.Actor);
                writer.Write(e.Target);
            }
            writer.Write(Shots.Count);
            foreach (var shot in Shots)
            {
                writer.Write(shot.Id);
                writer.Write(shot.Type);
                writer.Write(shot.StartIndex);
                writer.Write(shot.Positions.Count);
                foreach (var p in shot.Positions)
                {
                    writer.Write(p.x);
                    writer.Write(p.y);
                    writer.Write(p.z);
                }
            }
            writer.Write(Blasts.Count);
            foreach (var blast in Blasts)
            {
                writer.Write(blast.Time);
                writer.Write(blast.Position.x);
                writer.Write(blast.Position.y);
                writer.Write(blast.Position.z);
                writer.Write(blast.Size);
            }
            return output.ToArray();
        }

        public static RaceReplay Deserialize(byte[] data)
        {
            try
            {
                // Disposing the reader also disposes the MemoryStream beneath it.
                using var input = new BinaryReader(new MemoryStream(data));
                // The version is checked before anything else, so data in any other layout returns
                // null before a single field is interpreted.
                if (input.ReadInt32() != FormatVersion)
                {
                    return null;
                }
                var replay = new RaceReplay
                {
                    SeedCode = input.ReadString(),
                    Title = input.ReadString(),
                };
                replay.Start = input.ReadSingle();
                var trackCount = input.ReadInt32();
                // Each count is bounded before its loop runs: 64 tracks, 200,000 poses or shot
                // points, and 100,000 events, shots or blasts. A corrupt count therefore cannot
                // drive a huge allocation, and any value out of range rejects the whole replay.
                if (trackCount < 0 || trackCount > 64)
                {
                    return null;
                }
                for (var t = 0; t < trackCount; t++)
                {
                    var track = new ReplayTrack
                    {
                        Id = input.ReadInt32(),
                        Name = input.ReadString(),
                        CarId = input.ReadString(),
                        Livery = input.ReadInt32(),
                        Human = input.ReadBoolean(),
                    };
                    var count = input.ReadInt32();
                    if (count < 0 || count > 200_000)
                    {
                        return null;
                    }
                    for (var i = 0; i < count; i++)
                    {
                        var pos = new float3(input.ReadSingle(), input.ReadSingle(), input.ReadSingle());
                        var rot = new float4(
                            input.ReadInt16(), input.ReadInt16(),
                            input.ReadInt16(), input.ReadInt16()) / 32767f;
                        var speed = input.ReadUInt16() / 100f;
                        var steer = input.ReadInt16() / 100f;
                        var flags = input.ReadByte();
                        track.Poses.Add(new ReplayPose
                        {
                            Position = pos,
                            Rotation = math.normalizesafe(new quaternion(rot)),
                            Speed = speed,
                            Steer = steer,
                            Drifting = (flags & 1) != 0,
                            Boosting = (flags & 2) != 0,
                        });
                    }
                    replay.Tracks.Add(track);
                }
                var eventCount = input.ReadInt32();
                if (eventCount < 0 || eventCount > 100_000)
                {
                    return null;
                }
                for (var i = 0; i < eventCount; i++)
                {
                    replay.Events.Add(new ReplayEvent(
                        input.ReadSingle(),
                        (ReplayEventKind)input.ReadByte(),
                        input.ReadInt32(),
                        input.ReadInt32()));
                }
                var shotCount = input.ReadInt32();
                if (shotCount < 0 || shotCount > 100_000)
                {
                    return null;
                }
                for (var i = 0; i < shotCount; i++)
                {
                    var shot = new ReplayShot
                    {
                        Id = input.ReadInt32(),
                        Type = input.ReadByte(),
                        StartIndex = input.ReadInt32(),
                    };
                    var count = input.ReadInt32();
                    if (count < 0 || count > 200_000)
                    {
                        return null;
                    }
                    for (var p = 0; p < count; p++)
                    {
                        shot.Positions.Add(new float3(input.ReadSingle(), input.ReadSingle(), input.ReadSingle()));
                    }
                    replay.Shots.Add(shot);
                }
                var blastCount = input.ReadInt32();
                if (blastCount < 0 || blastCount > 100_000)
                {
                    return null;
                }
                for (var i = 0; i < blastCount; i++)
                {
                    replay.Blasts.Add(new ReplayBlast(
                        input.ReadSingle(),
                        new float3(input.ReadSingle(), input.ReadSingle(), input.ReadSingle()),
                        input.ReadSingle()));
                }
                return replay;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>One stretch of recording chosen for highlights.</summary>
    public readonly struct ReplaySegment
    {
        public readonly float Start;
        public readonly float End;
        public readonly int Focus;
        public readonly ReplayEventKind Kind;
        public readonly float Moment;

        public ReplaySegment(float start, float end, int focus, ReplayEventKind kind, float moment)
        {
            Start = start;
            End = end;
            Focus = focus;
            Kind = kind;
            Moment = moment;
        }

        public float Length => End - Start;
    }

    /// <summary>
    /// Condenses a whole race into the moments worth rewinding to, weighted
    /// by how much they involve the player, within a time budget.
    /// </summary>
    public static class ReplayHighlights
    {
        public const float DefaultSeconds = 20f;
        const float Before = 3f, After = 2f;

        /// <summary>
        /// Events in the final quarter of the duration count as late-race overtakes and weigh more.
        /// With Start 0 and Duration 80, that means events at 60 s or later.
        /// </summary>
        public static List<ReplaySegment> Pick(RaceReplay replay, int player, float maxSeconds = DefaultSeconds)
        {
            var scored = new List<(float Weight, ReplaySegment Segment)>();
            var chaosStarts = replay.Start + replay.Duration * 0.75f;

            foreach (var e in replay.Events)
            {
                var mine = e.Actor == player;
                var theirs = e.Target == player;
                // Any kind or role not listed weighs 0 and is dropped below, including another
                // rider's finish.
                float weight = e.Kind switch
                {
                    // The player taking someone out means more than being taken out.
                    ReplayEventKind.KnockOut when mine => 10f,
                    ReplayEventKind.KnockOut when theirs => 6f,
                    ReplayEventKind.KnockOut => 2f,
                    ReplayEventKind.Hit when mine => 4f,
                    ReplayEventKind.Hit when theirs => 2.5f,
                    ReplayEventKind.Hit => 0f,
                    ReplayEventKind.Overtake when mine => e.Time >= chaosStarts ? 7f : 4.5f,
                    ReplayEventKind.Overtake => 0f,
                    ReplayEventKind.Jump when mine => 3f,
                    ReplayEventKind.Jump => 0f,
                    ReplayEventKind.Drift when mine => 2f,
                    ReplayEventKind.Drift => 0f,
                    ReplayEventKind.Finish when mine => 100f,
                    _ => 0f,
                };
                if (weight <= 0f)
                {
                    continue;
                }

                // The camera follows the player when they are involved. Otherwise it follows the
                // event's target when there is one, and the actor when there is not.
                var focus = mine || theirs ? player : (e.Target >= 0 ? e.Target : e.Actor);
                // A finish gets a longer run-up and runs three seconds past
                // the line.
                var runUp = e.Kind == ReplayEventKind.Finish ? 4f : Before;
                // The clip start is clamped to Start, and other clips end no later than End. A
                // Finish clip may run up to 3 s past End. Example: an event at 5.0 with Start 4.0
                // gives 4.0 to 7.0. Clips shorter than 1 s, such as an event right at End, are
                // skipped.
                var from = Math.Max(replay.Start, e.Time - runUp);
                var to = e.Kind == ReplayEventKind.Finish
                    ? e.Time + 3f
                    : Math.Min(replay.End, e.Time + After);
                if (to - from < 1f)
                {
                    continue;
                }
                scored.Add((weight, new ReplaySegment(from, to, focus, e.Kind, e.Time)));
            }

            // Collisions and overtakes often come in bursts; two reels of the
            // same moment waste the time budget.
            var chosen = new List<ReplaySegment>();
            float total = 0f;
            // Greedy selection, highest weight first, with earlier clips winning ties. A Finish
            // weighs 100, so it is placed before any other event. Segments overlap only when they
            // share time, so clips that merely touch can both be kept.
            foreach (var candidate in scored.OrderByDescending(c => c.Weight).ThenBy(c => c.Segment.Start))
            {
                var overlaps = chosen.Any(c => candidate.Segment.Start < c.End && c.Start < candidate.Segment.End);
                if (overlaps)
                {
                    continue;
                }
                // A clip too long for the remaining budget is skipped, but shorter ones later in
                // the order can still fill the gap. A Finish ignores the budget, so the total can
                // exceed maxSeconds.
                if (total + candidate.Segment.Length > maxSeconds && candidate.Segment.Kind != ReplayEventKind.Finish)
                {
                    continue;
                }
                chosen.Add(candidate.Segment);
                total += candidate.Segment.Length;
            }

            // A race with nothing noteworthy in it still gets a reel.
            if (chosen.Count == 0 && replay.Duration > 0f)
            {
                // The fallback covers the last 8 seconds, or the whole recording if it is shorter.
                // It focuses on the player and is labelled as a Finish.
                chosen.Add(new ReplaySegment(
                    Math.Max(replay.Start, replay.End - 8f), replay.End,
                    player, ReplayEventKind.Finish, replay.End));
            }
            // Selection ran in weight order; the clips are returned sorted by start time so they
            // play chronologically.
            return chosen.OrderBy(c => c.Start).ToList();
        }
    }
}
