/*
 * Holds one player's campaign state and answers queries derived from it. Per-event best stars,
 * times, ranks and miss counts, the opened cups and boss finale outcomes are kept in private
 * collections. Cup access, trophies, unlocks, cars, liveries and power classes are all computed
 * from those collections, from UnlockStars and from the UnlockAll override. A separate Form value
 * moves with race results through FormStep and UpdateForm. FormFor clamps it per cup, and
 * BotLevelFor then combines it with the event's bot level and the miss count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaltaRel.Core
{
    public sealed partial class CampaignProgress
    {
        public const int FormatVersion = 3;
        public const float OpeningShare = 0.6f;
        private const int LegacyMaxStars = 48;
        private const int KeptScale = 105;
        /// <summary>
        /// EasingStep is subtracted per miss in BotLevelFor and per lost finale in BossBonus.
        /// </summary>
        public const float EasingStep = 0.15f;
        public const float FormBigWin = 0.2f;
        public const float FormWin = 0.1f;
        public const float FormLoss = -0.15f;
        public const float BigLead = 3f;
        /// <summary>
        /// Cups at an index below LearningCups are learning cups, and cups from MasteryFromCup
        /// onward get a narrower form range.
        /// </summary>
        public const int LearningCups = 2;
        public const int MasteryFromCup = 8;
        /// <summary>
        /// UnlockStreak is how many big wins in a row set LearningUnlocked.
        /// </summary>
        public const int UnlockStreak = 3;
        public const float UnlockedLearningMax = 0.8f;

        public bool BossBeaten(CampaignCup cup) =>
            cup != null && _bossesBeaten.Contains(cup.Key);

        public int FinalesLost(CampaignCup cup) =>
            cup != null && _finalesLost.TryGetValue(cup.Key, out var lost) ? lost : 0;

        public float BossBonus(CampaignEvent campaignEvent)
        {
            // Learning cups start from EasingStep and other cups from Bosses.FinaleBonus, and each
            // lost finale takes one EasingStep away, down to 0. For example, a learning cup with
            // one lost finale gives 0.15 − 0.15 = 0.
            float raw = (Bosses.CupIndex(campaignEvent?.Cup) < LearningCups ? EasingStep : Bosses.FinaleBonus) - EasingStep * FinalesLost(campaignEvent?.Cup);
            return Math.Max(0f, raw);
        }

        /// <summary>
        /// Returns null for events whose cup has a negative index. A non-finale boss is always
        /// allowed to win. A finale lets the boss win only in learning cups, and uses stronger
        /// engine and wheel levels outside them.
        /// </summary>
        public BossPlan? BossFor(CampaignEvent campaignEvent)
        {
            var cup = campaignEvent?.Cup;
            int index = Bosses.CupIndex(cup);
            if (index < 0)
            {
                return null;
            }
            bool learning = index < LearningCups;
            bool finale = Bosses.IsFinale(campaignEvent);
            return new BossPlan(
                livery: Bosses.LiveryOf(index),
                carId: Bosses.CarIdOf(cup),
                finale: finale,
                levelBonus: finale ? BossBonus(campaignEvent) : 0f,
                letsWin: !finale || learning,
                engine: finale ? (learning ? 1 : 3) : (learning ? 0 : 1),
                wheels: finale ? (learning ? 0 : 3) : (learning ? 0 : 1),
                patient: finale && learning && FinalesLost(cup) > 0);
        }

        public void RecordFinale(CampaignEvent campaignEvent, bool beaten)
        {
            var cup = campaignEvent?.Cup;
            if (cup == null || !Bosses.IsFinale(campaignEvent)) return;
            // Lost finales are capped at 10, the same cap Parse applies.
            if (beaten) _bossesBeaten.Add(cup.Key);
            else _finalesLost[cup.Key] = Math.Min(10, FinalesLost(cup) + 1);
        }

        public int RankOf(string eventId) => _ranks.TryGetValue(eventId, out var r) ? r : 0;

        public int? AverageRank(CampaignCup cup)
        {
            // Time trials, duels and unranked events are left out. For example, ranks 2 and 3
            // average 2.5, which rounds away from zero to 3.
            var ranked = cup.Events.Where(e => e.Kind != EventKind.TimeTrial && e.Kind != EventKind.Duel)
                .Select(e => RankOf(e.Id)).Where(r => r > 0).ToList();
            return ranked.Count == 0 ? (int?)null : (int)Math.Round(ranked.Average(), MidpointRounding.AwayFromZero);
        }

        public int KeptStars { get; private set; }

        /// <summary>
        /// Star-based unlocks use the larger of the earned stars and the stars carried over from a
        /// version 1 file.
        /// </summary>
        public int UnlockStars => Math.Max(TotalStars, KeptStars);

        public bool UnlockAll { get; set; }

        public int TotalStars => _results.Values.Sum(r => r.Stars);

        public bool IsBlank => _results.Count == 0 && KeptStars == 0;

        public int StarsOf(string eventId) => _results.TryGetValue(eventId, out var r) ? r.Stars : 0;

        /// <summary>
        /// A stored time of 0 means no time has been set.
        /// </summary>
        public float? BestTime(string eventId) =>
            _results.TryGetValue(eventId, out var r) && r.Time > 0 ? r.Time : (float?)null;

        public int StarsIn(CampaignCup cup) => cup.Events.Sum(e => StarsOf(e.Id));

        public int PodiumsIn(CampaignCup cup) => cup.Events.Count(e => StarsOf(e.Id) > 0);

        public bool IsOpen(CampaignCup cup)
        {
            // When not forced open, the first cup is always open and each later cup needs at least
            // PodiumsToOpenNext podiums in the cup before it. A cup not in Campaign.Cups is
            // closed.
            if (UnlockAll || _opened.Contains(cup.Key))
            {
                return true;
            }
            var cups = Campaign.Cups;
            for (int i = 0; i < cups.Count; i++)
            {
                if (cups[i] == cup)
                {
                    return i == 0 || !(PodiumsIn(cups[i - 1]) < cups[i - 1].PodiumsToOpenNext);
                }
            }
            return false;
        }

        /// <summary>
        /// Rounds down. For example, 37 stars out of 120 is 30.8, which gives 30.
        /// </summary>
        public int Percent => Campaign.MaxStars == 0 ? 0 : (int)Math.Floor(100.0 * TotalStars / Campaign.MaxStars);

        public CampaignEvent NextEvent()
        {
            var events = Campaign.Cups.Where(IsOpen).SelectMany(c => c.Events).ToList();
            // Prefers the first event with no star in the open cups. If there is none, it takes
            // the first event below three stars, and returns null when every event has three.
            return events.FirstOrDefault(e => StarsOf(e.Id) == 0) ?? events.FirstOrDefault(e => StarsOf(e.Id) < 3);
        }

        public (CampaignCup locked, CampaignCup remainingIn, int podiums)? NextCupGoal()
        {
            for (int i = 1; i < Campaign.Cups.Count; i++)
            {
                if (!IsOpen(Campaign.Cups[i]))
                {
                    // Reports the first locked cup, the cup before it and how many more podiums
                    // that cup needs.
                    return (Campaign.Cups[i], Campaign.Cups[i - 1], Math.Max(0, Campaign.Cups[i - 1].PodiumsToOpenNext - PodiumsIn(Campaign.Cups[i - 1])));
                }
            }
            return null;
        }

        public bool HasTheme(int theme) =>
            UnlockAll || Campaign.Cups.Any(cup => IsOpen(cup) && cup.Events.Any(e => e.Seed.Params.Theme == theme));

        public int SurpriseTheme(uint seed, int themeCount)
        {
            var played = Enumerable.Range(0, themeCount).Where(HasTheme).ToList();
            var rng = Rng.For(seed, "theme");
            // Picks among the themes used by open cups, or among all themeCount themes when there
            // are none.
            return played.Count == 0 ? rng.NextInt(themeCount) : played[rng.NextInt(played.Count)];
        }

        public bool HasCar(string carId)
        {
            if (Bosses.IsBossCar(carId))
            {
                // A boss car is available only once the boss of its cup has been beaten.
                return UnlockAll || BossBeaten(Bosses.CupOfCar(carId));
            }
            // Other cars are available if they are starting cars, are not named in any "voiture"
            // unlock, or are named in an unlock that has been reached.
            return UnlockAll
                || Campaign.StartingCars.Contains(carId)
                || !Campaign.Unlocks.Any(u => u.Kind == "voiture" && u.Value == carId)
                || Campaign.Unlocks.Any(u => u.Kind == "voiture" && u.Value == carId && Reached(u));
        }

        public CupTrophy TrophyOf(CampaignCup cup)
        {
            if (!IsComplete(cup))
            {
                return CupTrophy.None;
            }
            int earned = cup.Events.Sum(e => StarsOf(e.Id));
            int max = cup.Events.Count * 3;
            if (earned >= max)
            {
                return CupTrophy.Gold;
            }
            // Silver needs at least two thirds of the stars. For example, with 4 events the
            // maximum is 12, so 8 stars gives silver and 7 gives bronze.
            return earned * 3 >= max * 2 ? CupTrophy.Silver : CupTrophy.Bronze;
        }

        public bool IsComplete(CampaignCup cup) => cup.Events.All(e => StarsOf(e.Id) > 0);

        public int MissesOf(string eventId) =>
            _misses.TryGetValue(eventId, out var m) ? Math.Min(m, 3) : 0;

        public float BotLevelFor(CampaignEvent campaignEvent) =>
            Math.Max(BotSkill.Min, Math.Min(BotSkill.Max, campaignEvent.BotLevel + FormFor(campaignEvent) - EasingStep * MissesOf(campaignEvent.Id)));

        /// <summary>
        /// The stored value can lie outside the current event's range. Readers go through FormFor,
        /// which clamps it.
        /// </summary>
        public float Form { get; private set; }

        /// <summary>
        /// Events without a cup get (0, 0). The widest range, −1 to 1.5, is also the one Parse
        /// clamps stored form to.
        /// </summary>
        public static (float min, float max) FormRange(CampaignEvent campaignEvent)
        {
            int index = CupIndex(campaignEvent);
            if (index < 0)
            {
                return (0f, 0f);
            }
            if (index < LearningCups)
            {
                return (-1f, 0.3f);
            }
            if (index >= MasteryFromCup)
            {
                return (-0.5f, 0.5f);
            }
            return (-1f, 1.5f);
        }

        /// <summary>
        /// Returns −1 when the cup is null or is not in Campaign.Cups.
        /// </summary>
        private static int CupIndex(CampaignEvent campaignEvent) =>
            campaignEvent?.Cup == null ? -1 : Campaign.Cups.ToList().IndexOf(campaignEvent.Cup);

        public int BigWinStreak { get; private set; }

        public bool LearningUnlocked { get; private set; }

        public (float min, float max) FormRangeFor(CampaignEvent campaignEvent)
        {
            var range = FormRange(campaignEvent);
            // Once LearningUnlocked is set, the second learning cup's upper bound is raised to
            // UnlockedLearningMax.
            if (LearningUnlocked && CupIndex(campaignEvent) == 1)
            {
                range.max = UnlockedLearningMax;
            }
            return range;
        }

        public float FormFor(CampaignEvent campaignEvent)
        {
            var (min, max) = FormRangeFor(campaignEvent);
            return Math.Max(min, Math.Min(max, Form));
        }

        public static float FormStep(int rank, int gridSize, float? lead, bool lapped)
        {
            if (rank == 1)
            {
                // A winner gets FormBigWin when it lapped the field or led by more than BigLead. A
                // null lead fails the comparison and gives FormWin.
                return lapped || lead > BigLead ? FormBigWin : FormWin;
            }
            // Second or third place keeps form steady only when the grid has more than two cars.
            // Every other result counts as a loss.
            return rank > 1 && rank <= 3 && gridSize > 2 ? 0f : FormLoss;
        }

        public void UpdateForm(CampaignEvent campaignEvent, float step)
        {
            if (campaignEvent?.Cup == null) return;
            // A big win extends the streak, a smaller gain leaves it as it is, and a zero or
            // negative step resets it.
            BigWinStreak = step >= FormBigWin ? BigWinStreak + 1 : step > 0f ? BigWinStreak : 0;
            if (BigWinStreak >= UnlockStreak)
            {
                LearningUnlocked = true;
            }
            // In learning cups ordinary wins don't raise form, although they still count for the
            // streak above.
            if (step > 0f && step < FormBigWin && CupIndex(campaignEvent) < LearningCups)
            {
                step = 0f;
            }
            if (step == 0f) return;
            var (min, max) = FormRangeFor(campaignEvent);
            float target = Math.Max(min, Math.Min(max, FormFor(campaignEvent) + step));
            // Positive steps can only raise the stored form and negative steps can only lower it.
            // For example, a stored 1.2 with a loss in a learning cup gives FormFor 0.3, a target
            // of 0.15, and a new form of 0.15. A big win there leaves 1.2 unchanged.
            Form = step > 0f ? Math.Max(Form, target) : Math.Min(Form, target);
        }

        public bool Reached(CampaignUnlock unlock)
        {
            if (UnlockAll)
            {
                return true;
            }
            if (unlock.Cup == null)
            {
                return UnlockStars >= unlock.Stars;
            }
            // A cup unlock is reached once any cup with the matching title is complete.
            return Campaign.Cups.Any(c => c.Title == unlock.Cup && IsComplete(c));
        }

        /// <summary>
        /// Boss liveries are never returned as available here. Indices at or beyond
        /// Liveries.All.Length count as available.
        /// </summary>
        public bool HasLivery(int index) =>
            !Bosses.IsBossLivery(index) && (UnlockAll || index < Campaign.StartingLiveries
                || Campaign.Unlocks.Any(u => u.Kind == "peinture" && u.Value == index.ToString(CultureInfo.InvariantCulture) && UnlockStars >= u.Stars)
                || index >= Liveries.All.Length);

        public IEnumerable<float> PowerClasses()
        {
            // The base class 1 is always yielded first, followed by each "puissance" unlock whose
            // star threshold has been reached.
            yield return 1f;
            foreach (var u in Campaign.Unlocks)
            {
                if (u.Kind == "puissance" && (UnlockAll || UnlockStars >= u.Stars))
                {
                    yield return float.Parse(u.Value, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Keys of cups marked open. These stay open regardless of the podium rule.
        /// </summary>
        private readonly HashSet<string> _opened = new HashSet<string>();
        private readonly HashSet<string> _bossesBeaten = new HashSet<string>();
        private readonly Dictionary<string, int> _finalesLost = new Dictionary<string, int>();
        /// <summary>
        /// Keyed by event id, holding the best stars and best time. A time of 0 means no time.
        /// </summary>
        private readonly Dictionary<string, (int Stars, float Time)> _results = new Dictionary<string, (int Stars, float Time)>();
        private readonly Dictionary<string, int> _ranks = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _misses = new Dictionary<string, int>();
    }
}
