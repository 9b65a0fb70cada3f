/*
 * Builds races and checks RaceDirector's rules end to end: bot grids finishing in order, catch-up
 * braking, the touch driving aid, and respawns after a knockout or after leaving the track. Race
 * assembles the world piece by piece and is shared with MetricsTests and PresentationTests, while
 * World builds it through RaceWorld.Build from the AppContext. Run advances fixed-step frames for
 * a number of seconds of race time or until a condition holds, and each test reads the outcome
 * afterwards. Every race uses the same track seed.
 */
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using ZaltaRel.AI;
using ZaltaRel.App;
using ZaltaRel.Core;
using ZaltaRel.Players;
using ZaltaRel.Race;
using ZaltaRel.Track;
using ZaltaRel.UI;
using ZaltaRel.Vehicles;
using ZaltaRel.Weapons;

namespace ZaltaRel.Tests
{
    public class RaceDirectorTests
    {
        // Une course de bots sur un circuit construit, comme RaceWorld la monte : la grille se
        // remplit de bots, le départ est lancé. Les joueurs locaux demandés (places 0, 1, ...)
        // sont conduits chacun par un pilote de bot, une fois leur voiture posée.
        internal static RaceDirector Race(int laps, bool items, out TrackLayout layout, int locals = 0)
        {
            EngineLoop.Reset();
            var seed = new TrackSeed(7027u, new TrackParams(60, 120, 0));
            layout = new GameObject("Piste").AddComponent<TrackBuilder>().Build(8, null, seed);
            var rules = new RaceRules { Laps = laps, CountdownSeconds = 1f, FinishTimeoutSeconds = 600f, Items = items };
            var registry = new ParticipantRegistry();
            var players = new GameObject("Joueurs").AddComponent<LocalPlayerManager>();
            players.Initialize(registry, null, _ => "citadine");
            var pilots = Enumerable.Range(0, locals).Select(_ => new Pilot()).ToList();
            // Pilots join before the director exists, so StartRace places their cars on the grid.
            foreach (var pilot in pilots) players.Join(pilot, "Test");
            var director = new GameObject("Race Director").AddComponent<RaceDirector>();
            director.Initialize(new RaceSetup(seed, rules), layout, registry, players,
                new LocalVehicleFactory(VehicleTests.CarPrefab(), null), id => Resources.Load<CarDefinition>("Cars/" + id),
                ScriptableObject.CreateInstance<WeaponSettings>());
            director.StartRace();
            var track = layout;
            foreach (var binding in director.Bindings.Where(b => b.IsLocal))
                pilots[binding.Participant.LocalSlot].Driver = new BotDriver(track, () => binding.Vehicle.State, 0f, 0.9f, 165f);
            return director;
        }

        sealed class Pilot : IDriverInputSource
        {
            public BotDriver Driver;
            /// <summary>
            /// Until Driver is set, a Pilot reads as idle, so its car stays still during setup.
            /// </summary>
            public DriverInputFrame Read() => Driver?.Read() ?? DriverInputFrame.Idle;
        }

        internal static void Run(RaceDirector director, float seconds, System.Func<bool> until)
        {
            // until is checked before each frame, and the loop stops at the tick count for seconds
            // or as soon as until returns true.
            for (int i = 0; i < RaceDirector.SecondsToTicks(seconds) && !until(); i++)
                EngineLoop.Frame(Time.fixedDeltaTime);
        }

        // Une course montée par RaceWorld, sans objets, pour un joueur qui ne touche à rien : au
        // doigt (l'écran tactile lui donne sa place), sinon au clavier.
        static RaceDirector World(bool catchUp, bool touch)
        {
            EngineLoop.Reset();
            var context = AppContext.EnsureExists();
            // InputFeed.Touch is read only for its side effect, so that EnsureTouchPlayer finds a
            // touch screen.
            if (touch) _ = InputFeed.Touch;
            context.EnsureTouchPlayer();
            // L'écran tactile s'en va aussitôt : les tests suivants n'en ont pas.
            if (touch) InputSystem.RemoveDevice(Touchscreen.current);
            else context.LocalPlayers.Join(new ScriptedInputSource(), "Test");
            var setup = new RaceSetup(new TrackSeed(7027u, new TrackParams(60, 120, 0)), new RaceRules { CountdownSeconds = 1f, Items = false })
                { Tuning = new RaceTuning(DifficultyLevel.Normal, 1f, catchUp) };
            var director = RaceWorld.Build(context, setup, new GameObject("Course").transform).Director;
            director.StartRace();
            return director;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WithTheCatchUpABotWellAheadOfAPlayerStandingStillIsSlowedAndWithoutItIsNot(bool catchUp)
        {
            var director = World(catchUp, touch: false);
            // The run is capped at 25 s and stops once race time passes 20 s.
            Run(director, 25f, () => director.RaceTime > 20f);
            var leader = director.BindingOf(director.Progress.Standings[0].Id);

            Assert.NotNull(leader.Bot);
            // With catch-up, the leading bot's pace is 1 minus the catch-up brake at skill 1;
            // without it, the pace stays at 1.
            Assert.Equal(catchUp ? 1f - BotSkill.For(1f).CatchUpBrake : 1f, leader.PaceScale, 3);
        }

        [Theory]
        [InlineData(1)]     // oui
        [InlineData(2)]     // non
        public void WithTheDrivingAidATouchPlayerWhoDoesNotSteerIsKeptOnTheRoadThroughTheBends(int mode)
        {
            // The aid mode is set only around World and reset to 0 before the run.
            DrivingAid.Mode = mode;
            var director = World(catchUp: true, touch: true);
            DrivingAid.Mode = 0;
            var player = director.Bindings.Single(b => b.IsLocal);
            bool putBack = false;
            director.Respawned += (binding, reason) => putBack |= binding == player;
            Run(director, 25f, () => false);

            // Sans l'aide, la voiture file tout droit dans le mur du premier virage, et y reste.
            Assert.Equal(mode == 2, putBack);
            // Mode 1 must carry the car past 500 in progress with no respawn; mode 2 must respawn
            // it and leave it at 500 or below.
            Assert.Equal(mode == 1, director.Progress.Get(player.Participant.Id).Progress > 500f);
        }

        [Fact]
        public void AFullGridOfBotsReachesTheResultsAllFinishedInOrderOfTheirTimes()
        {
            var director = Race(1, true, out var layout);
            // The time budget is the track length over eight, in seconds, and the run stops at
            // Results.
            Run(director, layout.Length / 8f, () => director.Phase == RacePhase.Results);

            Assert.Equal(RacePhase.Results, director.Phase);
            Assert.Equal(8, director.Bindings.Count);
            Assert.All(director.Bindings, b => Assert.NotNull(b.Bot));
            var times = director.Progress.Standings.Select(p => director.FinishTime(p.Id)).ToList();
            Assert.All(times, t => Assert.NotNull(t));
            // The standings order must match the finish times in ascending order.
            Assert.Equal(times.OrderBy(t => t), times);
        }

        [Fact]
        public void ACarKnockedOutByAWeaponIsRevivedOnTheRoad()
        {
            var director = Race(0, true, out var layout);
            Run(director, 4f, () => director.RaceTime > 2f);
            var victim = director.Bindings[3];
            var id = victim.Participant.Id;
            bool knockedOut = false, revived = false;
            director.Items.KnockedOut += k => knockedOut |= k == id;
            director.Respawned += (b, reason) => revived |= b == victim && reason == RespawnReason.KnockedOut;

            // Un missile qui la rattrape, sur une voiture qui n'a plus qu'un point de vie.
            var combat = director.Items.Get(id);
            // Leaves the car exactly one health point, so one missile hit knocks it out.
            combat.TakeDamage(combat.Health - 1f);
            var state = victim.Vehicle.State;
            // The missile starts one unit behind the victim and 0.6 up, moving 20 faster than the
            // victim along its forward direction, aimed at the victim's id.
            director.Items.ApplyProjectileSpawned(999, ItemType.Missile, director.Bindings[0].Participant.Id,
                state.Position - state.Forward + new float3(0f, 0.6f, 0f), state.Velocity + state.Forward * 20f, 6f, id);
            // Allows up to one second for the knockout, then up to five for the revival.
            Run(director, 1f, () => knockedOut);
            Assert.True(knockedOut);
            Assert.True(combat.IsKnockedOut);

            Run(director, 5f, () => revived);
            Assert.True(revived);
            Assert.False(combat.IsKnockedOut);
            // Back on the road means within half the track width of the centerline.
            Assert.True(layout.DistanceToCenterline(victim.Vehicle.State.Position) < layout.Width * 0.5f);
        }

        [Fact]
        public void ACarOffTheTrackIsPutBackOnIt()
        {
            var director = Race(0, false, out var layout);
            Run(director, 4f, () => director.RaceTime > 2f);
            var victim = director.Bindings[2];
            RespawnReason? reason = null;
            director.Respawned += (b, why) => { if (b == victim) reason ??= why; };

            // Posée loin de la piste, derrière le mur.
            int hint = -1;
            var position = victim.Vehicle.State.Position;
            // Project gives the distance along the track nearest to the car, which is used to find
            // the local tangent.
            float d = layout.Project(position, ref hint);
            // Crossing up with the tangent gives the horizontal sideways direction; 40 sideways
            // and 1 up puts the car beyond the wall.
            var side = math.normalize(math.cross(new float3(0f, 1f, 0f), layout.TangentAt(d)));
            victim.Vehicle.Teleport(layout.PositionAt(d) + side * 40f + new float3(0f, 1f, 0f), victim.Vehicle.State.Rotation);
            // Waits the out-of-bounds delay plus two seconds; ??= in the handler keeps only the
            // first reason reported.
            Run(director, director.OutOfBoundsDelay + 2f, () => reason != null);

            Assert.Equal(RespawnReason.OutOfBounds, reason);
            Assert.True(layout.DistanceToCenterline(victim.Vehicle.State.Position) < layout.Width * 0.5f);
        }
    }
}
