using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using ZaltaRel.App;

namespace ZaltaRel.Tests
{
    public class AppTests
    {
        [Fact]
        public void PlaygroundFromItsBootstrapAcceptsAJoinAndTheJoinedCarDrivesAlongTheTrack()
        {
            EngineLoop.Reset();
            var playground = new GameObject("Playground").AddComponent<PlaygroundBootstrap>();
            EngineLoop.Frame(1f / 60f);
            Assert.Empty(playground.World.Director.Bindings);

            // W, la moitié gauche du clavier : le joueur prend sa place et accélère.
            InputFeed.Press(Key.W);
            EngineLoop.Frame(1f / 60f);
            var joined = Assert.Single(playground.World.Director.Bindings);
            for (int i = 0; i < 180; i++) EngineLoop.Frame(1f / 60f);
            InputFeed.Release(Key.W);
            // En 3 s sur la route, la voiture a fait plus de 20 m du tour (environ 37 m), sans tomber.
            Assert.InRange(playground.World.Director.Progress.Get(joined.Participant.Id).Progress, 20f, 60f);
            Assert.True(joined.Vehicle.State.Position.y > -10f);
        }
    }
}
