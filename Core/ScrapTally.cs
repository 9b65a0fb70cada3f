using System;
using System.Collections.Generic;

namespace ZaltaRel.Core
{
    // Counts scrap earned per racer across a heat.
    //
    // Per hit earned:
    //   damage landed       damage x 0.1
    //   each block          5   (awarded to the defender)
    //   each knock-out      15
    //   riposte upgrade     hitting back the racer who last hit you counts
    //                       DOUBLE (that hit's earnings, not the total).
    //   Scavenger upgrade   x 1.25 on the final total
    //
    // Attacker/victim per call, never "the player".
    public sealed class ScrapTally
    {
        /// <summary>
        /// Optional: with null, Riposte and Scavenger never apply.
        /// </summary>
        private readonly Func<ParticipantId, Loadout> _loadouts;
        private readonly Dictionary<ParticipantId, Entry> _entries = new Dictionary<ParticipantId, Entry>();

        // `loadouts` is optional so tests that don't care about Scavenger or
        // Riposte need not supply one; without it both upgrades read as off.
        public ScrapTally(Func<ParticipantId, Loadout> loadouts = null)
        {
            _loadouts = loadouts;
        }

        /// <summary>
        /// Floored, so fractional scrap never shows here; a racer never seen reads 0.
        /// </summary>
        public int Current(ParticipantId id) => _entries.TryGetValue(id, out var e) ? (int)Math.Floor(e.Scrap) : 0;

        // A hit's attacker or victim just gained at least 1 whole scrap, floored (42.9 -> 44.1
        // fires once with 2). Whole points only — fractional gains just accumulate.
        public event Action<ParticipantId, int> Gained;

        private Entry Of(ParticipantId id)
        {
            // The entry is created on first touch, so anyone who hits or is hit gets one.
            if (!_entries.TryGetValue(id, out var e)) _entries[id] = e = new Entry();
            return e;
        }

        // One victim struck by one attacker. `blocked` means the victim absorbed
        // the hit, which pays the blocker, never the one whose hit it was. A
        // knockOut adds to the attacker's pay. Hitting oneself counts for nothing.
        public void OnHit(ParticipantId attacker, ParticipantId victim, float damage, bool knockedOut, bool blocked)
        {
            // Self-hits return before any entry is created or LastAttacker is changed.
            if (attacker.Equals(victim)) return;

            if (blocked)
            {
                var v = Of(victim);
                v.Blocks++;
                // A block pays the victim 5 and leaves LastAttacker unchanged, so a blocked hit
                // never sets up a riposte.
                Add(victim, v, ScrapRules.Block);
                return;
            }

            var a = Of(attacker);
            float gain = damage * ScrapRules.PerDamage + (knockedOut ? ScrapRules.KnockOut : 0f);
            // Riposte doubles this hit's whole gain, knock-out bonus included: 40 damage with a
            // knock-out gives (4 + 15) x 2 = 38.
            if (_loadouts != null && _loadouts(attacker).Has(ModKind.Riposte) && a.LastAttacker.HasValue && a.LastAttacker.Value.Equals(victim)) gain *= Mods.RiposteScrap;

            a.Damage += damage;
            if (knockedOut) a.KnockOuts++;
            Add(attacker, a, gain);

            // Set after the gain, so a hit cannot count as a riposte for itself; only the victim
            // hitting back later does.
            Of(victim).LastAttacker = attacker;
        }

        // Adds `gain` and fires Gained only when the FLOORED total grew, with the
        // number of whole points gained. Callers of `Current` and `Gained` both see
        // only whole scrap.
        private void Add(ParticipantId id, Entry entry, float gain)
        {
            int before = (int)Math.Floor(entry.Scrap);
            entry.Scrap += gain;
            int gained = (int)Math.Floor(entry.Scrap) - before;
            if (gained > 0) Gained?.Invoke(id, gained);
        }

        // Payout when the heat ends. `rank` is finishing order.
        public ScrapSummary Summary(ParticipantId id, int rank, bool finished)
        {
            // e stays null for a racer never seen, and every field below then falls back to zero.
            _entries.TryGetValue(id, out var e);
            float fromCombat = e != null ? e.Scrap : 0f;
            int placement = ScrapRules.ForPlacement(rank, finished);
            float total = fromCombat + placement;

            // Scavenger multiplies the placement pay too: 20.6 combat + 10 placement = 30.6, x
            // 1.25 = 38.25, rounded to 38.
            if (_loadouts != null && _loadouts(id).Has(ModKind.Scavenger))
                total *= Mods.ScavengerFactor;

            // Total is rounded while FromCombat is floored, so Total need not equal FromCombat +
            // Placement.
            return new ScrapSummary
            {
                Total = (int)Math.Round(total),
                FromCombat = (int)Math.Floor(fromCombat),
                Placement = placement,
                Damage = e != null ? e.Damage : 0f,
                KnockOuts = e != null ? e.KnockOuts : 0,
                Blocks = e != null ? e.Blocks : 0,
            };
        }

        private sealed class Entry
        {
            public float Damage;
            public float Scrap;
            public int KnockOuts;
            public int Blocks;
            public ParticipantId? LastAttacker;
        }
    }
}
