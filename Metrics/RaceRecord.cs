/*
 * Holds one race's record as plain mutable fields and lists, then turns it into compact JSON in a
 * single pass. ToJson writes the race's own settings, then the track points, then hands each racer
 * to RacerRecord.Write and each event to RaceEvent.Write, all on one shared JsonWriter. The
 * nesting is therefore only right if each Write opens and closes exactly its own object. Floats
 * are written with a fixed precision chosen per field, while track points, trace samples and event
 * times go out as integers.
 */
using System.Collections.Generic;

namespace ZaltaRel.Metrics
{
    /// <summary>
    /// The record of one race, as <see cref="RaceRecorder"/> fills it: the race's settings, the
    /// track outline, one <see cref="RacerRecord"/> per racer and the events in order.
    /// </summary>
    public sealed class RaceRecord
    {
        public string Id;
        public string GameVersion;
        public string Platform;
        public bool Automated;
        public string Mode;
        public string Event;
        public string EventKind;
        public float? EventLevel;
        public float? Form;
        public float? Easing;
        public string SeedCode;
        public string Theme;
        public int Laps;
        public bool Items;
        public int GridSize;
        public float TrackLength;
        public float RoadWidth;
        public float ShoulderWidth;
        public float TrackStep;
        public int ScreenHeight;
        public string Level;
        public float BotLevel;
        public float Power;
        public bool HumanCatchUp;
        /// <summary>Seconds from the first go to the close of the record.</summary>
        public float Duration;
        public string Ending;
        public float FpsMedian;
        public float FpsWorst5;
        /// <summary>The centre line, in tenths of a metre: horizontal x, z, then height y.</summary>
        public readonly List<(int x, int z, int y)> Track = new List<(int x, int z, int y)>();
        public readonly List<RacerRecord> Racers = new List<RacerRecord>();
        /// <summary>
        /// Written in list order; the events' own times are never used to sort them.
        /// </summary>
        public readonly List<RaceEvent> Events = new List<RaceEvent>();

        /// <summary>The whole record as compact JSON.</summary>
        public string ToJson()
        {
            // A single writer serves the whole record, and nested records write into it rather
            // than returning strings, so the order of calls here is the key order of the JSON.
            var w = new JsonWriter();
            w.BeginObject();
            w.Field("id", Id);
            w.Field("gameVersion", GameVersion);
            w.Field("platform", Platform);
            w.Field("automated", Automated);
            w.Field("mode", Mode);
            w.Field("event", Event);
            w.Field("eventKind", EventKind);
            // These three nullable settings always emit their key: through Optional, a missing
            // value is written as a null string instead of being dropped, so readers see the same
            // set of keys in every record.
            Optional(w, "eventLevel", EventLevel);
            Optional(w, "form", Form);
            Optional(w, "easing", Easing);
            w.Field("seed", SeedCode);
            w.Field("theme", Theme);
            w.Field("laps", Laps);
            w.Field("items", Items);
            w.Field("gridSize", GridSize);
            // The trailing argument varies per field (1, 2, 3 here), setting how finely each float
            // is kept; the integer and bool fields take none.
            w.Field("trackLength", TrackLength, 1);
            w.Field("roadWidth", RoadWidth, 2);
            w.Field("shoulderWidth", ShoulderWidth, 2);
            w.Field("trackStep", TrackStep, 3);
            w.Field("screenHeight", ScreenHeight);
            w.Field("level", Level);
            w.Field("botLevel", BotLevel, 3);
            w.Field("power", Power, 3);
            w.Field("humanCatchUp", HumanCatchUp);
            w.Field("duration", Duration, 2);
            w.Field("ending", Ending);
            w.Field("fpsMedian", FpsMedian, 1);
            w.Field("fpsWorst5", FpsWorst5, 1);

            // After Key comes the array itself; each track point becomes a three-integer array in
            // x, z, y order, following the tuple's documented order rather than the usual x, y, z.
            w.Key("track");
            w.BeginArray();
            foreach (var p in Track) w.Ints(p.x, p.z, p.y);
            w.EndArray();

            w.Key("racers");
            w.BeginArray();
            // Each racer and event writes one complete object and must leave the writer at the
            // depth it found it, or the EndArray and EndObject that follow would close the wrong
            // level.
            foreach (RacerRecord racer in Racers) racer.Write(w);
            w.EndArray();

            w.Key("events");
            w.BeginArray();
            foreach (RaceEvent e in Events) e.Write(w);
            w.EndArray();
            w.EndObject();
            return w.ToString();
        }

        /// <summary>
        /// The key is written before the null check, so it is present whether or not the value is;
        /// a present value keeps three decimals.
        /// </summary>
        private static void Optional(JsonWriter w, string key, float? value)
        {
            w.Key(key);
            if (value.HasValue) w.Value(value.Value, 3);
            else w.Value((string)null);
        }
    }

    /// <summary>One racer's part in a <see cref="RaceRecord"/>.</summary>
    public sealed class RacerRecord
    {
        /// <summary>Position in <see cref="RaceRecord.Racers"/>; events name racers by it.</summary>
        public int Index;
        /// <summary>"bot", "distant" or "humain".</summary>
        public string Kind;
        public string Input;
        public string Car;
        public int GridSlot;
        public float BotPace;
        public float BotLane;
        public bool BotDrifts;
        public string BotTrait;
        public bool Nemesis;
        public bool Left;
        public int Respawns;
        /// <summary>Seconds per counted lap, the first timed from the go.</summary>
        public readonly List<float> LapTimes = new List<float>();
        public int ItemsGot;
        public int ItemsUsed;
        public int Blocks;
        public int HitsTaken;
        public int HitsDealt;
        public int KnockOuts;
        public int KnockOutsDealt;
        public float DamageTaken;
        public float DamageDealt;
        public float TopSpeed;
        public float ShoulderSeconds;
        public float OutOfBoundsSeconds;
        public float DriftSeconds;
        public float BoostSeconds;
        public float AirSeconds;
        public float WrongWaySeconds;
        public readonly List<TraceSample> Trace = new List<TraceSample>();
        public int Rank;
        public bool Finished;
        public float FinishTime;
        public float Completion;
        public int Scrap;
        public string Arms;
        public float AverageSpeed;

        /// <summary>
        /// Writes one racer as an object: identity and bot settings, then the result (rank, finish,
        /// completion), lap times as a nested array, counters and timers, then the trace. The key
        /// order follows these calls, not the order the fields are declared in.
        /// </summary>
        internal void Write(JsonWriter w)
        {
            w.BeginObject();
            w.Field("index", Index);
            w.Field("kind", Kind);
            w.Field("input", Input);
            w.Field("car", Car);
            w.Field("gridSlot", GridSlot);
            w.Field("botPace", BotPace, 3);
            w.Field("botLane", BotLane, 2);
            w.Field("botDrifts", BotDrifts);
            w.Field("botTrait", BotTrait);
            w.Field("nemesis", Nemesis);
            w.Field("left", Left);
            w.Field("rank", Rank);
            w.Field("finished", Finished);
            w.Field("finishTime", FinishTime, 3);
            w.Field("completion", Completion, 3);
            w.Key("lapTimes");
            w.BeginArray();
            // Each lap keeps three decimals, that is to the millisecond.
            foreach (float lap in LapTimes) w.Value(lap, 3);
            w.EndArray();
            w.Field("respawns", Respawns);
            w.Field("itemsGot", ItemsGot);
            w.Field("itemsUsed", ItemsUsed);
            w.Field("blocks", Blocks);
            w.Field("hitsTaken", HitsTaken);
            w.Field("hitsDealt", HitsDealt);
            w.Field("knockOuts", KnockOuts);
            w.Field("knockOutsDealt", KnockOutsDealt);
            w.Field("damageTaken", DamageTaken, 1);
            w.Field("damageDealt", DamageDealt, 1);
            w.Field("topSpeed", TopSpeed, 1);
            w.Field("averageSpeed", AverageSpeed, 1);
            w.Field("shoulderSeconds", ShoulderSeconds, 2);
            w.Field("outOfBoundsSeconds", OutOfBoundsSeconds, 2);
            w.Field("driftSeconds", DriftSeconds, 2);
            w.Field("boostSeconds", BoostSeconds, 2);
            w.Field("airSeconds", AirSeconds, 2);
            w.Field("wrongWaySeconds", WrongWaySeconds, 2);
            w.Field("scrap", Scrap);
            w.Field("arms", Arms);
            // Each sample is one array: time, x, z, y, speed, distance, lateral, rank, flags.
            w.Key("trace");
            w.BeginArray();
            // This call sets the column order of every trace row for anyone reading the JSON, so a
            // new sample field has to be appended here and in the comment above, never inserted.
            foreach (TraceSample s in Trace) w.Ints(s.Time, s.X, s.Z, s.Y, s.Speed, s.Distance, s.Lateral, s.Rank, s.Flags);
            w.EndArray();
            w.EndObject();
        }
    }

    /// <summary>Something that happened to one racer, at a time in tenths of a second since the go.</summary>
    public sealed class RaceEvent
    {
        public readonly int Time;
        /// <summary>"parti", "reapparition", "tour", "arrivee", "objet", "usage" or "touche".</summary>
        public readonly string Code;
        public readonly int Racer;
        public readonly object[] Values;

        /// <summary>
        /// The time arrives already in tenths of a second; nothing is converted here, and the
        /// values array is kept as the same reference.
        /// </summary>
        public RaceEvent(int timeTenths, string code, int racerIndex, object[] values)
        {
            Time = timeTenths;
            Code = code;
            Racer = racerIndex;
            Values = values;
        }

        internal void Write(JsonWriter w)
        {
            w.BeginObject();
            w.Field("t", Time);
            w.Field("code", Code);
            w.Field("racer", Racer);
            w.Key("values");
            w.BeginArray();
            // A null Values array writes as an empty array. Ints, floats (three decimals) and
            // bools keep their JSON types; anything else, such as a double or an enum, is written
            // as its ToString text, and a null element goes through as a null string.
            foreach (object value in Values ?? new object[0])
            {
                switch (value)
                {
                    case int i: w.Value(i); break;
                    case float f: w.Value(f, 3); break;
                    case bool b: w.Value(b); break;
                    default: w.Value(value?.ToString()); break;
                }
            }
            w.EndArray();
            w.EndObject();
        }
    }
}
