using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using ZaltaRel.App;

namespace ZaltaRel.Tests
{
    public class AppTests
    {
        [Fact]
        public void PlaygroundFromItsBootstrapAcceptsAJoinAndTheJoinedCarMoves()
        {
            EngineLoop.Reset();
            var playground = new GameObject("Playground").AddComponent<PlaygroundBootstrap>();
            EngineLoop.Frame(1f / 60f);
            Assert.Empty(playground.World.Director.Bindings);

            // W, la moitié gauche du clavier : le joueur prend sa place et accélère.
            InputFeed.Press(Key.W);
            EngineLoop.Frame(1f / 60f);
            var car = Assert.Single(playground.World.Director.Bindings).Vehicle;
            float3 start = car.State.Position;
            for (int i = 0; i < 180; i++) EngineLoop.Frame(1f / 60f);
            InputFeed.Release(Key.W);
            Assert.True(math.distance(start, car.State.Position) > 5f);
        }
    }
}
