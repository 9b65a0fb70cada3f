using System;
using System.Collections.Generic;

namespace ZaltaRel.Core
{
    /// <summary>
    /// Every rider's race distance over time, for displaying gaps.
    ///
    /// The time at which each rider reached a distance is recorded every
    /// <see cref="Spacing"/> metres. The instant at which any distance was
    /// passed is read off the series by interpolation.
    ///
    /// Gaps compare the time two riders reached the same distance. They are
    /// negative when the other rider is ahead and positive when behind.
    /// </summary>
    public sealed class RaceGaps
    {
        /// <summary>
        /// Series entry n holds the time the rider reached n times this distance, so 12.5 m reads
        /// between entries 2 and 3.
        /// </summary>
        public const float Spacing = 5f; // metres

        private readonly Dictionary<ParticipantId, List<float>> _times = new Dictionary<ParticipantId, List<float>>();

        public void Record(ParticipantId id, float progress, float time)
        {
            // Negative samples are dropped rather than recorded, so a rider behind the line gets
            // no series entries yet.
            if (progress < 0f || time < 0f)
            {
                return;
            }

            if (!_times.TryGetValue(id, out var series))
            {
                _times[id] = series = new List<float>();
            }

            // Fill any marks skipped over since the last sample.
            int reached = (int)(progress / Spacing);
            // Each missing mark takes this sample's time, so a jump from 4 m to 17 m stamps marks
            // 1, 2 and 3 alike; marks already filled are never rewritten.
            while (series.Count <= reached)
            {
                series.Add(time);
            }
        }

        /// <summary>The instant this rider passed a given distance, or
        /// null if they have not been recorded that far.</summary>
        public float? TimeAt(ParticipantId id, float progress)
        {
            if (progress < 0f || !_times.TryGetValue(id, out var series))
            {
                return null;
            }

            float position = progress / Spacing;
            int lower = (int)position;
            // A distance beyond the last filled mark has no time to read, so this returns null
            // rather than extrapolating.
            if (lower >= series.Count)
            {
                return null;
            }

            if (lower + 1 >= series.Count)
            {
                return series[lower]; // at the leading edge, no better estimate
            }

            // Worked example: series [0, 1.2, 2.0] at 7.5 m gives position 1.5, so 1.2 + 0.8 * 0.5
            // = 1.6 s.
            float fraction = position - lower;
            return series[lower] + (series[lower + 1] - series[lower]) * fraction;
        }

        /// <summary>Gap in seconds — negative when the other rider is ahead
        /// of you, positive when behind. null when the needed distance has
        /// not been recorded.</summary>
        public float? Gap(
            ParticipantId self, float selfProgress,
            ParticipantId other, float otherProgress,
            float now)
        {
            // Equal progress takes this branch and compares the other rider's time at your
            // distance against now.
            if (otherProgress >= selfProgress)
            {
                // Ahead: when they reached your distance, against now.
                var reached = TimeAt(other, selfProgress);
                // Both gaps use only one rider's series, so the other rider needs no samples of
                // their own.
                return reached.HasValue ? reached.Value - now : null;
            }

            // Behind: how long ago you passed their distance.
            var weReached = TimeAt(self, otherProgress);
            return weReached.HasValue ? now - weReached.Value : null;
        }

        /// <summary>Estimated finish time: now plus the time the reference
        /// rider still needed from the same distance to their finish.</summary>
        public float? EstimatedFinish(
            ParticipantId reference, float referenceFinish,
            float progress, float now)
        {
            // The reference rider must have been recorded past this distance, or there is no
            // estimate.
            var referenceNow = TimeAt(reference, progress);
            return referenceNow.HasValue
                ? now + (referenceFinish - referenceNow.Value)
                : null;
        }

        /// <summary>
        /// Later Record calls for this id start a fresh series from the first mark.
        /// </summary>
        public void Forget(ParticipantId id)
        {
            _times.Remove(id);
        }
    }
}
