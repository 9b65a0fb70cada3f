/*
 * Exercises LocalPlayerManager joins and leaves with simulated devices. A key or pad press takes
 * the next free slot only while AcceptJoins is true, and holding the pad's east button fills a
 * leave progress until the player leaves. A pad that is unplugged keeps its player until another
 * pad appears. Devices added with InputSystem.AddDevice are removed at the end of each test.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using ZaltaRel.Core;
using ZaltaRel.Input;
using ZaltaRel.Players;

namespace ZaltaRel.Tests
{
    public class PlayersTests
    {
        [Fact]
        public void KeyboardAndGamepadPressesJoinAndHoldingCancelLeaves()
        {
            EngineLoop.Reset();
            var registry = new ParticipantRegistry();
            var players = new GameObject("Joueurs").AddComponent<LocalPlayerManager>();
            players.Initialize(registry, slot => "Joueur " + slot, _ => "citadine");
            players.AcceptJoins = true;
            var left = new List<LocalPlayer>();
            players.PlayerLeft += left.Add;

            InputFeed.Tap(Key.UpArrow);
            EngineLoop.Frame(0.02f);
            InputFeed.Tap(InputFeed.Pad(0).buttonSouth);
            EngineLoop.Frame(0.02f);
            EngineLoop.Frame(0.02f);
            // The up arrow joined on the right half of the keyboard and took slot 0; the pad took
            // slot 1.
            Assert.Equal(ControlSchemes.KeyboardRight, players.GetBySlot(0).Scheme);
            Assert.Equal(ControlSchemes.Gamepad, players.GetBySlot(1).Scheme);
            Assert.Equal(2, players.Players.Count);
            // Every join also adds a local human to the registry.
            Assert.Equal(2, registry.LocalHumans.Count());

            var pad = players.GetBySlot(1);
            InputFeed.Press(InputFeed.Pad(0).buttonEast);
            for (int i = 0; i < 40; i++) EngineLoop.Frame(0.02f);
            // Forty frames of 0.02 s is 0.8 s of holding. A progress between 0.4 and 0.7 means
            // leaving needs more than that, and another 0.8 s, 1.6 s in all, completes it.
            Assert.InRange(players.LeaveProgress(pad), 0.4f, 0.7f);
            for (int i = 0; i < 40; i++) EngineLoop.Frame(0.02f);
            Assert.Equal(new[] { pad }, left);
            // Slot 1 is freed, and the registry drops that participant as well.
            Assert.Null(players.GetBySlot(1));
            Assert.Single(registry.LocalHumans);
            InputFeed.Release(InputFeed.Pad(0).buttonEast);
        }

        [Fact]
        public void UnpluggedPadKeepsItsSlotUntilAPadComesBackAndClosedJoinsTakeNobody()
        {
            EngineLoop.Reset();
            var players = new GameObject("Joueurs").AddComponent<LocalPlayerManager>();
            players.Initialize(new ParticipantRegistry(), null, null);
            var pad = InputSystem.AddDevice<Gamepad>();
            InputFeed.Tap(pad.startButton);
            EngineLoop.Frame(0.02f);
            // Joins are closed at first, so this start press takes nobody.
            Assert.Empty(players.Players);

            players.AcceptJoins = true;
            InputFeed.Tap(pad.startButton);
            EngineLoop.Frame(0.02f);
            var player = Assert.Single(players.Players);
            InputSystem.RemoveDevice(pad);
            Assert.True(player.DeviceLost);
            // While its device is lost, the player's input reads as idle.
            Assert.Equal(DriverInputFrame.Idle.Throttle, player.Input.Read().Throttle);

            var other = InputSystem.AddDevice<Gamepad>();
            // Adding another pad clears DeviceLost at once, and that pad's trigger drives the same
            // player without a second join.
            Assert.False(player.DeviceLost);
            InputFeed.Press(other.rightTrigger);
            EngineLoop.Frame(0.02f);
            Assert.Equal(1f, player.Input.Read().Throttle);
            Assert.Single(players.Players);
            InputFeed.Release(other.rightTrigger);
            EngineLoop.Frame(0.02f);
            InputSystem.RemoveDevice(other);
        }
    }
}
