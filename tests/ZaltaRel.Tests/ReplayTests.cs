/*
 * Records a race and checks that replaying one moment puts each car back where it was. A
 * ReplayRecorder is attached to a test race and the race runs past 6 s, where every car's position
 * is saved. The race then runs on to 10 s, and ReplayViewer plays a one-second segment starting at
 * the saved time. One engine frame later, every car must be within a metre of its saved position.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using ZaltaRel.App;
using ZaltaRel.Core;

namespace ZaltaRel.Tests
{
    public class ReplayTests
    {
        [Fact]
        public void ARecordedRacePlaysBackTheCarsWhereTheyWere()
        {
            var director = RaceDirectorTests.Race(1, true, out _, locals: 1);
            var recorder = ReplayRecorder.Attach(director, "essai");
            var cars = director.Bindings.Select(b => ((Component)b.Vehicle).transform).ToList();
            RaceDirectorTests.Run(director, 20f, () => director.RaceTime >= 6f);
            float at = director.RaceTime;
            var seen = cars.Select(c => c.position).ToList();
            RaceDirectorTests.Run(director, 20f, () => director.RaceTime >= 10f);
            // Each car must have moved more than 10 m since the snapshot, so the later sub-metre
            // check can only pass if playback really moved the cars back.
            Assert.All(cars.Select((c, i) => Vector3.Distance(c.position, seen[i])), moved => Assert.True(moved > 10f));

            // La relecture d'un instant repose chaque voiture où elle était alors.
            var replay = recorder.Replay;
            // The recording must hold one track per car.
            Assert.Equal(cars.Count, replay.Tracks.Count);
            ReplayViewer.Play(null, replay, new[] { new ReplaySegment(at, at + 1f, replay.Tracks[0].Id, ReplayEventKind.Finish, at) }, cars, null);
            EngineLoop.Frame(Time.fixedDeltaTime);
            Assert.All(cars.Select((c, i) => Vector3.Distance(c.position, seen[i])), gap => Assert.True(gap < 1f, $"écart {gap} m"));
        }
    }
}
