using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaRel.Core
{
    [Serializable]
    public sealed class PublishedRelease
    {
        public string version;
        public string date;
        public string[] notes = new string[0];
    }

    [Serializable]
    public sealed class PublishedPlatform
    {
        public string version;
        public string date;
        public string url;
        public PublishedRelease[] historique = new PublishedRelease[0];
    }

    [Serializable]
    public sealed class PublishedVersions
    {
        public PublishedPlatform android;
        public PublishedPlatform windows;
        public PublishedPlatform linux;
    }

    /// <summary>
    /// Release notes: parsed from markdown, filtered per platform, and kept
    /// as a per-platform history of published releases.
    ///
    /// A tagged line carries wording for one platform:
    ///
    ///     - [android] La liste des pistes se recharge d'elle-même.
    ///     - [windows] Même opération, bouton manuel.
    ///
    /// An untagged line means every platform.
    /// </summary>
    public static class ReleaseNotes
    {
        /// <summary>How many releases each platform's history keeps.</summary>
        public const int Kept = 30;

        /// <summary>
        /// Every note in the file, in order. Everything after the first
        /// <c>## …</c> heading; anything before it is not part of any release.
        /// </summary>
        public static List<string> Parse(string markdown)
        {
            var notes = new List<string>();
            var inRelease = false;
            foreach (var raw in (markdown ?? "").Split('\n'))
            {
                var line = raw.Trim();
                // Headings start notes; bullets before the first heading are ignored, and later
                // headings do not separate releases.
                if (line.StartsWith("## "))
                {
                    inRelease = true;
                }
                else if (inRelease && line.StartsWith("- ") && line.Length > 2)
                {
                    notes.Add(line.Substring(2).Trim());
                }
            }
            return notes;
        }

        /// <summary>The notes that apply to one platform, with any tag removed.</summary>
        public static List<string> For(IEnumerable<string> notes, string platform)
        {
            var mine = new List<string>();
            foreach (var note in notes)
            {
                // Only a leading bracket counts as a tag; a note with "[" but no "]" is kept for
                // every platform, brackets included.
                var close = note.StartsWith("[") ? note.IndexOf(']') : -1;
                if (close < 0)
                {
                    mine.Add(note);
                }
                else if (string.Equals(note.Substring(1, close - 1).Trim(), platform,
                    StringComparison.OrdinalIgnoreCase))
                {
                    mine.Add(note.Substring(close + 1).Trim());
                }
            }
            return mine;
        }

        /// <summary>
        /// What one platform becomes after releasing <paramref name="version"/>.
        /// Another publish of the same version adds its new notes to that
        /// version's entry instead of replacing it.
        /// </summary>
        public static PublishedPlatform Publish(
            PublishedPlatform previous, string version, string date, string url, IEnumerable<string> notes)
        {
            var history = (previous == null || previous.historique == null
                ? new PublishedRelease[0]
                : previous.historique).Where(r => r != null).ToList();

            // A real release drops the local builds before it.
            if (!GameVersion.IsLocal(version))
            {
                history.RemoveAll(r => GameVersion.IsLocal(r.version));
            }

            // Notes already in any kept release are left out, so publishing the same notes again
            // adds nothing.
            var seen = new HashSet<string>(history.SelectMany(r => r.notes ?? new string[0]));
            // Distinct also removes duplicates within this publish.
            var added = notes.Where(n => !seen.Contains(n)).Distinct().ToArray();

            var last = history.LastOrDefault();
            // Only the newest entry is merged with; an older entry with the same version gets a
            // new entry.
            if (last != null && last.version == version)
            {
                last.notes = (last.notes ?? new string[0]).Concat(added).ToArray();
                last.date = date;
            }
            else
            {
                history.Add(new PublishedRelease { version = version, date = date, notes = added });
            }

            if (history.Count > Kept)
            {
                // Oldest entries are dropped first, keeping the newest Kept.
                history.RemoveRange(0, history.Count - Kept);
            }

            return new PublishedPlatform { version = version, date = date, url = url, historique = history.ToArray() };
        }

        /// <summary>
        /// The entries with notes published after the running build's
        /// version, newest first. Every entry when that version is not in
        /// the history.
        /// </summary>
        public static List<PublishedRelease> NewerThan(PublishedPlatform platform, string mine)
        {
            var history = (platform == null || platform.historique == null
                ? new PublishedRelease[0]
                : platform.historique).Where(r => r != null).ToList();
            // When mine is not found, FindIndex gives -1 so Skip(0) returns every entry.
            var at = history.FindIndex(r => r.version == mine);
            // Entries with no notes are dropped, and the reverse gives newest first since history
            // is kept oldest first.
            return history.Skip(at + 1).Where(r => r.notes != null && r.notes.Length > 0).Reverse().ToList();
        }
    }
}
