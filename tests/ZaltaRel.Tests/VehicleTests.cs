/*
 * Builds a theme-0 track and spawns one bot car from the game prefab at the first grid slot,
 * facing along the track. It steps the engine loop at the fixed time step and feeds the car's
 * position to a one-lap progress tracker after every frame. The bot must finish within the step
 * budget, and the wall-clock time must stay below the race time simulated.
 */
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using ZaltaRel.AI;
using ZaltaRel.Core;
using ZaltaRel.Race;
using ZaltaRel.Track;
using ZaltaRel.Vehicles;

namespace ZaltaRel.Tests
{
    public class VehicleTests
    {
        // Le préfabriqué de voiture du jeu, tel que sa configuration le construit.
        internal static GameObject CarPrefab() => Resources.Load<ZaltaRel.App.GameConfig>("GameConfig").CarPrefab;

        [Fact]
        public void ABotDrivesALapOfABuiltTrackFasterThanRealTime()
        {
            EngineLoop.Reset();
            var seed = new TrackSeed(7027u, new TrackParams(60, 120, 0));
            var track = new GameObject("Piste").AddComponent<TrackBuilder>();
            var layout = track.Build(8, Resources.Load<TrackTheme>("Themes/0"), seed);
            var bot = new ParticipantRegistry().AddBot("Momo Mécano", "equilibree");
            var car = Resources.Load<CarDefinition>("Cars/" + bot.CarId);
            int hint = -1;
            var vehicle = new LocalVehicleFactory(CarPrefab(), null).Spawn(bot, car, layout.Grid[0],
                quaternion.LookRotationSafe(layout.TangentAt(layout.Project(layout.Grid[0], ref hint)), new float3(0f, 1f, 0f)));
            vehicle.BindInput(new BotDriver(layout, () => vehicle.State, 0f, 0.95f, car.MaxSpeedKmh, drifts: true));
            var progress = new RaceProgressTracker(layout, 1);
            progress.Register(bot.Id, vehicle.State.Position);

            // Un tour en moins de pas qu'il n'en faudrait à 60 km/h de moyenne.
            int limit = (int)(layout.Length / (60f / 3.6f) / Time.fixedDeltaTime);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            int tick = 0;
            for (; tick < limit && !progress.Get(bot.Id).Finished; tick++)
            {
                EngineLoop.Frame(Time.fixedDeltaTime);
                progress.Update(bot.Id, vehicle.State.Position, tick);
            }

            Assert.True(progress.Get(bot.Id).Finished, $"{progress.Get(bot.Id).Progress:0} m sur {layout.Length:0} en {tick} pas");
            // The real elapsed seconds must be fewer than the simulated seconds, tick ×
            // fixedDeltaTime.
            Assert.True(clock.Elapsed.TotalSeconds < tick * Time.fixedDeltaTime, $"{clock.Elapsed.TotalSeconds:0.0} s pour {tick * Time.fixedDeltaTime:0} s de course");
        }
    }
}
