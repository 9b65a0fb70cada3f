/*
 * Attaches a RaceRecorder to a two-lap bot race with items, built by RaceDirectorTests.Race, runs
 * the race to the results and checks the JSON of the record. Completed is subscribed before the
 * run, so the record arrives as the race closes and stays null if it never does.
 */
using System.Linq;
using System.Text.Json;
using Xunit;
using ZaltaRel.Core;
using ZaltaRel.Metrics;

namespace ZaltaRel.Tests
{
    public class MetricsTests
    {
        [Fact]
        public void TheRecordOfARaceWithBotsHoldsEachRacersLapsRankAndFinishAndTheEvents()
        {
            var director = RaceDirectorTests.Race(2, true, out var layout);
            var recorder = RaceRecorder.Attach(director, new RaceRecorderInfo { Mode = "test" });
            RaceRecord closed = null;
            recorder.Completed += record => closed = record;
            // The time budget is the track length divided by four, in seconds of race time; the
            // run stops early once the phase is Results.
            RaceDirectorTests.Run(director, layout.Length / 4f, () => director.Phase == RacePhase.Results);

            Assert.NotNull(closed);
            var root = JsonDocument.Parse(closed.ToJson()).RootElement;
            Assert.Equal("arrivee", root.GetProperty("ending").GetString());
            var racers = root.GetProperty("racers").EnumerateArray().ToList();
            Assert.Equal(8, racers.Count);
            Assert.Equal(Enumerable.Range(1, 8), racers.Select(r => r.GetProperty("rank").GetInt32()).OrderBy(r => r));
            foreach (var racer in racers)
            {
                Assert.Equal("bot", racer.GetProperty("kind").GetString());
                Assert.True(racer.GetProperty("finished").GetBoolean());
                var laps = racer.GetProperty("lapTimes").EnumerateArray().Select(l => l.GetSingle()).ToList();
                Assert.Equal(2, laps.Count);
                // Every lap must last more than five seconds, so a zero or empty lap entry fails.
                Assert.All(laps, l => Assert.True(l > 5f));
                // Les tours mis bout à bout font le temps d'arrivée.
                Assert.Equal(racer.GetProperty("finishTime").GetSingle(), laps.Sum(), 1);
            }
            var events = root.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("code").GetString()).ToList();
            // Sixteen lap events are eight racers times two laps, and there are eight finish
            // events, one per racer; at least one item event must appear.
            Assert.Equal(16, events.Count(c => c == "tour"));
            Assert.Equal(8, events.Count(c => c == "arrivee"));
            Assert.Contains("objet", events);
        }
    }
}
