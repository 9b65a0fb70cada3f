/*
 * Models campaign events, cups and unlock rewards. The CampaignCup constructor links each event
 * back to its cup and numbers it from 1. An event's Cup, Number and finale label therefore mean
 * something only after it is passed to a cup, and its Power falls back to 1 until then. An event's
 * kind decides whether bots, items and a fixed grid size apply.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZaltaRel.Core
{
    public sealed class CampaignEvent
    {
        public string Id { get; }
        public string Title { get; }
        /// <summary>
        /// Set by the owning cup's constructor; null until then.
        /// </summary>
        public CampaignCup Cup { get; internal set; }
        public int Number { get; internal set; }
        public TrackSeed Seed { get; }
        public int Laps { get; }
        public float BotLevel { get; internal set; }
        public EventKind Kind { get; }
        public string Car { get; }

        public CampaignEvent(string id, string title, TrackSeed seed, int laps, float botLevel = 0f, EventKind kind = EventKind.Race, string car = null)
        { Id = id; Title = title; Seed = seed; Laps = laps; BotLevel = botLevel; Kind = kind; Car = car; }

        // The cup's power; 1 when the event belongs to no cup.
        public float Power => Cup?.Power ?? 1f;

        public bool HasBots => Kind != EventKind.TimeTrial;
        public bool HasItems => Kind != EventKind.TimeTrial && Kind != EventKind.NoWeapons;
        /// <summary>
        /// Only duels fix the grid, at two racers; other kinds give null.
        /// </summary>
        public int? GridSize => Kind == EventKind.Duel ? 2 : (int?)null;
        /// <summary>
        /// Race and any kind not listed get "Finale" only when the event is its cup's last; a duel
        /// or time trial that ends a cup keeps its own label.
        /// </summary>
        public string KindLabel => Kind switch
        {
            EventKind.TimeTrial => "Contre-la-montre",
            EventKind.Duel => "Duel",
            EventKind.ImposedCar => "Essai",
            EventKind.NoWeapons => "Sans armes",
            _ => Bosses.IsFinale(this) ? "Finale" : "",
        };
    }

    public sealed class CampaignCup
    {
        public string Title { get; }
        public string Key { get; }
        public float Power { get; }
        public string PowerName { get; }
        public int LegacyStarsToUnlock { get; }
        public IReadOnlyList<CampaignEvent> Events { get; }
        public VehicleClass? Class { get; }
        // The vehicle classes of the cup's themes, the cup's own class first.
        public IEnumerable<VehicleClass> Classes => Events.Select(e => VehicleClasses.OfTheme(e.Seed.Params.Theme)).Distinct().OrderBy(c => c != Class ? 1 : 0);
        /// <summary>
        /// The small epsilon stops a product that floating point leaves a hair above a whole
        /// number, such as 3.0000001, from rounding up to 4.
        /// </summary>
        public int PodiumsToOpenNext => (int)System.Math.Ceiling(Events.Count * CampaignProgress.OpeningShare - 1e-6);

        public CampaignCup(string title, float power, string powerName, int legacyStarsToUnlock, params CampaignEvent[] events)
        {
            Title = title;
            Power = power;
            PowerName = powerName;
            LegacyStarsToUnlock = legacyStarsToUnlock;
            // Class stays null when CupPlans has no entry for the title.
            if (CupPlans.TryGet(title, out var vehicleClass))
                Class = vehicleClass;
            Events = events;
            // The key is the leading letters of the first event's id.
            Key = events.Length == 0 ? title : new string(events[0].Id.TakeWhile(char.IsLetter).ToArray());
            // An event passed to a second cup ends up pointing at that cup, with that cup's
            // numbering.
            for (int i = 0; i < events.Length; i++)
            {
                events[i].Cup = this;
                events[i].Number = i + 1;
            }
        }
    }

    public readonly struct CampaignUnlock
    {
        public readonly int Stars;
        public readonly string Kind;
        public readonly string Value;
        public readonly string Label;
        public readonly string Cup;

        public CampaignUnlock(int stars, string kind, string value, string label)
        { Stars = stars; Kind = kind; Value = value; Label = label; Cup = null; }

        /// <summary>
        /// Cup-gated unlock: Stars is set to int.MaxValue and Cup records the cup.
        /// </summary>
        public CampaignUnlock(string cup, string kind, string value, string label)
        { Stars = int.MaxValue; Kind = kind; Value = value; Label = label; Cup = cup; }
    }
}
