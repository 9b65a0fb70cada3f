/*
 * Stores and restores campaign progress as line-based text, and updates it as events end. Record
 * and Miss change per-event results and miss counts and feed the form system in the other half of
 * the class. Record compares the open cups, unlock stars and completed cups before and after the
 * write to report newly reached unlocks. Serialize writes a header and then one keyword or result
 * line per entry. Parse reads the same format, upgrades older headers, and returns a blank
 * progress for empty or unknown input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZaltaRel.Core
{
    public sealed partial class CampaignProgress
    {
        /// <summary>
        /// Wipes stars, ranks, misses, boss outcomes and form but keeps each event's best time.
        /// Events reset to zero stars stay in _results, so IsBlank becomes true only when they had
        /// none.
        /// </summary>
        public void ResetProgress()
        {
            // The keys are copied first so the dictionary can be written inside the loop.
            foreach (var id in _results.Keys.ToList())
            {
                _results[id] = (0, _results[id].Time);
            }
            _ranks.Clear();
            _misses.Clear();
            _bossesBeaten.Clear();
            _finalesLost.Clear();
            KeptStars = 0;
            Form = 0f;
            BigWinStreak = 0;
            LearningUnlocked = false;
        }

        public void Miss(string eventId)
        {
            // The miss count goes up by one and is capped at 3, the same cap MissesOf and Parse
            // apply.
            _misses[eventId] = Math.Min(3, (_misses.TryGetValue(eventId, out var m) ? m : 0) + 1);
            // A negative step resets BigWinStreak. An id that Campaign.Find can't resolve gives no
            // cup, and UpdateForm then returns without changing anything.
            UpdateForm(Campaign.Find(eventId), FormLoss);
        }

        /// <summary>Records a result; never lowers a best. Returns unlocks reached.</summary>
        public List<string> Record(string eventId, int stars, float? time, int rank = 0)
        {
            // A lower rank is better, so a rank is stored only when it is positive and beats the
            // stored one, or when none is stored yet.
            if (rank > 0 && (!_ranks.TryGetValue(eventId, out var best) || rank < best))
            {
                _ranks[eventId] = rank;
            }
            // Three stars clears the misses. Any lower result counts as one more miss.
            if (stars >= 3)
            {
                _misses.Remove(eventId);
            }
            else
            {
                _misses[eventId] = Math.Min(3, (_misses.TryGetValue(eventId, out var m2) ? m2 : 0) + 1);
            }
            // These snapshots are taken before the result is written, so the comparisons after the
            // write can spot what this result changed.
            var openedBefore = Campaign.Cups.Where(IsOpen).Select(c => c.Key).ToList();
            int before = UnlockStars;
            var (prevStars, prevTime) = _results.TryGetValue(eventId, out var prev) ? prev : (0, 0f);
            var completeBefore = Campaign.Cups.Where(IsComplete).Select(c => c.Title).ToList();
            // A new time is kept only if it is positive and the old time is unset or slower. For
            // example, an old 40 with a new 42.5 keeps 40, and an old 0 with a new 42.5 stores
            // 42.5.
            float bestTime = time is > 0 && (prevTime <= 0 || time.Value < prevTime) ? time.Value : prevTime;
            _results[eventId] = (Math.Max(prevStars, stars), bestTime);

            int reached = UnlockStars;
            var newUnlocks = new List<string>();
            // With UnlockAll set, nothing is reported and _opened is not updated.
            if (UnlockAll)
            {
                return newUnlocks;
            }
            foreach (var c in Campaign.Cups)
            {
                if (IsOpen(c) && !openedBefore.Contains(c.Key))
                {
                    newUnlocks.Add(c.Title + " ouverte");
                }
            }
            // Every cup open now is written into _opened, so it stays open even if the podium rule
            // in IsOpen would later fail.
            foreach (var c in Campaign.Cups.Where(IsOpen))
            {
                _opened.Add(c.Key);
            }
            foreach (var u in Campaign.Unlocks)
            {
                // Star unlocks whose threshold was crossed by this result are reported. For
                // example, going from 10 to 13 stars reports the thresholds 11, 12 and 13, but not
                // 10.
                if (u.Cup == null && u.Stars > before && u.Stars <= reached)
                {
                    newUnlocks.Add(u.Label);
                }
            }
            // Unlocks tied to a cup are reported once, when that cup first becomes complete.
            foreach (var cup in Campaign.Cups.Where(c =>
                IsComplete(c) && !completeBefore.Contains(c.Title)))
            {
                foreach (var u in Campaign.Unlocks.Where(u => u.Cup == cup.Title))
                {
                    newUnlocks.Add(u.Label);
                }
            }
            return newUnlocks;
        }

        public (int needed, string label)? NextUnlock()
        {
            int stars = UnlockStars;
            // Among the star unlocks not yet reached, this picks the one with the smallest
            // remaining gap.
            var next = Campaign.Unlocks.Where(u => u.Cup == null && u.Stars > stars)
                .Select(u => (needed: u.Stars - stars, label: u.Label))
                .OrderBy(x => x.needed).FirstOrDefault();
            // When nothing matches, FirstOrDefault returns the default tuple with a null label,
            // and that is turned into null.
            return next.label == null ? null : ((int needed, string label)?)next;
        }

        public string Serialize()
        {
            var sb = new StringBuilder();
            // The header carries FormatVersion, which Parse checks before reading anything else.
            sb.Append("campagne ").Append(FormatVersion).Append('\n');
            // Entries are sorted by ordinal key so the same progress always serializes to the same
            // text. Zero miss counts are left out.
            foreach (var miss in _misses.Where(p => p.Value > 0).OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                sb.Append("rate ").Append(miss.Key).Append(' ').Append(Math.Min(miss.Value, 3)).Append('\n');
            }
            if (KeptStars > 0)
            {
                sb.Append("acquis ").Append(KeptStars.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            if (Form != 0f)
            {
                sb.Append("forme ").Append(Form.ToString("0.###", CultureInfo.InvariantCulture)).Append('\n');
            }
            if (BigWinStreak > 0)
            {
                sb.Append("serie ").Append(BigWinStreak.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            if (LearningUnlocked)
            {
                sb.Append("soleil debloque\n");
            }
            // The first cup is skipped because IsOpen treats it as always open. Cups open by the
            // podium rule are written even if they are not yet in _opened.
            foreach (var opened in Campaign.Cups.Where(c => c != Campaign.Cups[0] && (_opened.Contains(c.Key) || IsOpen(c))))
            {
                sb.Append("ouverte ").Append(opened.Key).Append('\n');
            }
            foreach (var key in _bossesBeaten.OrderBy(k => k, StringComparer.Ordinal))
            {
                sb.Append("boss ").Append(key).Append('\n');
            }
            foreach (var lost in _finalesLost.Where(p => p.Value > 0).OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                sb.Append("finale ").Append(lost.Key).Append(' ').Append(lost.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            // Result lines have no keyword. Each one is "id stars time", followed by the rank when
            // one is stored.
            foreach (var kv in _results.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                sb.Append(kv.Key).Append(' ').Append(kv.Value.Stars).Append(' ')
                  .Append(kv.Value.Time.ToString("0.###", CultureInfo.InvariantCulture));
                if (_ranks.TryGetValue(kv.Key, out var rank))
                {
                    sb.Append(' ').Append(rank.ToString(CultureInfo.InvariantCulture));
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static CampaignProgress Parse(string text)
        {
            var p = new CampaignProgress();
            if (string.IsNullOrEmpty(text)) return p;
            // Trim on each line also removes a trailing carriage return from CRLF text.
            var lines = text.Split('\n');
            // A version 1 file keeps no per-event data. Its stars are summed, with each line
            // clamped to 0..3, and turned into KeptStars.
            if (lines.Length > 0 && lines[0].Trim() == "campagne 1")
            {
                int legacyStars = 0;
                foreach (var line in lines.Skip(1))
                {
                    var fields = line.Trim().Split(' ');
                    if (fields.Length == 3 && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var stars))
                    {
                        legacyStars += Math.Max(0, Math.Min(3, stars));
                    }
                }
                // The total is capped at LegacyMaxStars and scaled to KeptScale. For example, 24
                // stars gives 24 × 105 / 48 = 52.5, and Math.Round uses banker's rounding, so the
                // result is 52.
                p.KeptStars = (int)Math.Round(Math.Min(legacyStars, LegacyMaxStars) * (double)KeptScale / LegacyMaxStars);
                return p;
            }
            string header = lines.Length > 0 ? lines[0].Trim() : "";
            bool migrate = header == "campagne 2";
            // Any other header gives a blank progress. Version 2 is read like the current format
            // and then migrated.
            if (header != $"campagne {FormatVersion}" && !migrate)
            {
                return p;
            }
            // Lines that match no pattern are ignored. When a key appears twice, the later line
            // wins.
            foreach (var line in lines.Skip(1))
            {
                var fields = line.Trim().Split(' ');
                if (fields.Length == 3 && fields[0] == "rate" &&
                    int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var misses))
                {
                    p._misses[fields[1]] = Math.Max(0, Math.Min(3, misses));
                    continue;
                }
                if (fields.Length == 2 && fields[0] == "acquis" &&
                    int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kept))
                {
                    p.KeptStars = Math.Max(0, kept);
                    continue;
                }
                if (fields.Length == 2 && fields[0] == "forme" &&
                    float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var form))
                {
                    p.Form = Math.Max(-1f, Math.Min(1.5f, form));
                    continue;
                }
                if (fields.Length == 2 && fields[0] == "serie" &&
                    int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var streak))
                {
                    p.BigWinStreak = Math.Max(0, streak);
                    continue;
                }
                if (fields.Length == 2 && fields[0] == "soleil" && fields[1] == "debloque")
                {
                    p.LearningUnlocked = true;
                    continue;
                }
                if (fields.Length == 2 && fields[0] == "boss")
                {
                    p._bossesBeaten.Add(fields[1]);
                    continue;
                }
                if (fields.Length == 3 && fields[0] == "finale" &&
                    int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var finaleLost))
                {
                    p._finalesLost[fields[1]] = Math.Max(0, Math.Min(10, finaleLost));
                    continue;
                }
                if (fields.Length == 2 && fields[0] == "ouverte")
                {
                    p._opened.Add(fields[1]);
                    continue;
                }
                // A result line is accepted only for an event id that Campaign.Find knows, so
                // results for unknown events are dropped. Stars are clamped to 0..3 and times to
                // at least 0.
                if ((fields.Length == 3 || fields.Length == 4) && Campaign.Find(fields[0]) != null &&
                    int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) &&
                    float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
                {
                    p._results[fields[0]] = (Math.Max(0, Math.Min(3, s)), Math.Max(0, t));
                    if (fields.Length == 4 && int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rank) && rank > 0)
                    {
                        // If the fourth field is missing, unparsable or not positive, control
                        // falls through to the assumed podium below. Time trials and duels are
                        // left unranked there.
                        p._ranks[fields[0]] = Math.Min(rank, 99);
                    }
                    else if (s > 0 && Campaign.Find(fields[0]).Kind != EventKind.TimeTrial && Campaign.Find(fields[0]).Kind != EventKind.Duel)
                    {
                        // No ranking recorded — assume the podium that bought the star.
                        p._ranks[fields[0]] = CampaignStars.RankFor(Math.Min(3, s));
                    }
                }
            }
            // Version 2 files carry no opened-cup lines. Cups are opened from the total parsed
            // stars using each cup's LegacyStarsToUnlock.
            if (migrate)
            {
                int total = p.TotalStars;
                foreach (var cup in Campaign.Cups.Where(c => total >= c.LegacyStarsToUnlock))
                {
                    p._opened.Add(cup.Key);
                }
            }
            return p;
        }
    }
}
