/*
 * Drives the lobby the way a player would, with InputFeed key taps and TouchButton taps, and
 * advances the engine with EngineLoop.Frame. It then checks what the race scene, the entry dialog
 * and the local player list end up holding. Each test starts from LobbyWithAPlayer. That helper
 * resets the engine, registers the race scene factory and puts a one-lap setup into the shared
 * AppContext before the lobby object exists. AppContext.EnsureExists is the state the tests share
 * with the lobby and race scenes, so players are looked up there rather than on the lobby.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using ZaltaRel.App;
using ZaltaRel.Core;
using ZaltaRel.Race;
using ZaltaRel.UI;

namespace ZaltaRel.Tests
{
    public class LobbyTests
    {
        /// <summary>
        /// Advances count frames at a fixed step of one sixtieth of a second, so Frames(2) is about
        /// 33 ms of game time. Each key tap below is followed by such frames so the tap is seen and
        /// then acted on.
        /// </summary>
        static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Frame(1f / 60f);
        }

        // Le lobby, la première scène, sur les options d'un tour d'un court circuit ; les flèches
        // y prennent la place 1 au garage.
        static LobbyBootstrap LobbyWithAPlayer()
        {
            // The reset comes first so objects from an earlier test cannot leak in. The scene
            // registration and the race setup must follow it and precede the lobby.
            EngineLoop.Reset();
            SceneManager.Register(RaceBootstrap.Scene, () => new GameObject(RaceBootstrap.Scene).AddComponent<RaceBootstrap>());
            AppContext.EnsureExists().Race = new RaceSetup(new TrackSeed(7027u, new TrackParams(60, 120, 0)), new RaceRules { Laps = 1 });
            var lobby = new GameObject("Lobby").AddComponent<LobbyBootstrap>();
            // One frame lets the lobby build its view before the first key is tapped.
            Frames(1);
            InputFeed.Tap(Key.Enter);       // Course rapide : le garage
            Frames(2);
            InputFeed.Tap(Key.DownArrow);
            Frames(2);
            // Single checks that the arrow tap joined exactly one player.
            Assert.Single(AppContext.EnsureExists().LocalPlayers.Players);
            return lobby;
        }

        [Fact]
        public void AQuickRaceStartedFromTheLobbyReachesTheResultsWithEveryRacerRanked()
        {
            var lobby = LobbyWithAPlayer();
            // Single on the label throws if the start button is missing or appears twice.
            lobby.View.GetComponentsInChildren<TouchButton>(true).Single(b => b.Label.text == "DÉMARRER").Tap();
            RaceBootstrap race = null;
            // The loop is capped at 60 × 150 = 9000 frames, 150 s of game time, and stops once
            // results show. race stays null until the scene switch has spawned a RaceBootstrap,
            // and ??= keeps the first one found.
            for (int i = 0; i < 60 * 150 && race?.Results.IsShown != true; i++)
            {
                Frames(1);
                race ??= Object.FindObjectsByType<RaceBootstrap>(FindObjectsSortMode.None).SingleOrDefault();
            }

            Assert.True(race.Results.IsShown);
            // Une ligne par concurrent, le joueur compris, chacune à son rang : 1er, 2e, ... 8e.
            var ranks = race.Results.TableText.Split('\n').Select(line => Regex.Replace(line, "<[^>]*>", "").Split(' ')[0]);
            Assert.Equal(Enumerable.Range(1, 8).Select(UiFactory.Ordinal), ranks);
            // Eight bindings means the one human was joined by bots up to eight racers.
            Assert.Equal(8, race.World.Director.Bindings.Count);
        }

        [Fact]
        public void AfterARaceWithBotsANewPlayerJoinsTheGarage()
        {
            var lobby = LobbyWithAPlayer();
            // Leaving from the pause menu loads the lobby by name, so the lobby scene must be
            // registered here as well.
            SceneManager.Register("Lobby", () => new GameObject("Lobby").AddComponent<LobbyBootstrap>());
            lobby.View.GetComponentsInChildren<TouchButton>(true).Single(b => b.Label.text == "DÉMARRER").Tap();
            Frames(10);
            // La pause, « Retour au lobby », puis Course rapide : le garage ; la moitié gauche du clavier rejoint.
            foreach (var key in new[] { Key.Escape, Key.DownArrow, Key.DownArrow, Key.Enter, Key.Enter, Key.W })
            {
                InputFeed.Tap(key);
                Frames(2);
            }
            // Two players: the one kept from before the race, plus the one who joined with W.
            Assert.Equal(2, AppContext.EnsureExists().LocalPlayers.Players.Count);
        }

        [Fact]
        public void TheRespawnKeyTheHudNamesPutsThePlayerBackOnTheTrack()
        {
            var lobby = LobbyWithAPlayer();
            lobby.View.GetComponentsInChildren<TouchButton>(true).Single(b => b.Label.text == "DÉMARRER").Tap();
            RaceBootstrap race = null;
            // Waits at most 20 s of game time for the Racing phase, so the key tap below reaches a
            // racing car.
            for (int i = 0; i < 60 * 20 && race?.World.Director.Phase != RacePhase.Racing; i++)
            {
                Frames(1);
                race ??= Object.FindObjectsByType<RaceBootstrap>(FindObjectsSortMode.None).SingleOrDefault();
            }
            RespawnReason? reason = null;
            // The handler is attached only once racing has begun; reason keeps the last reason
            // reported.
            race.World.Director.Respawned += (binding, why) => reason = why;
            Frames(90);
            InputFeed.Tap(Key.Enter);       // la moitié droite du clavier : Entrée
            Frames(2);
            // Requested, rather than another reason, shows that the respawn came from the key.
            Assert.Equal(RespawnReason.Requested, reason);
        }

        [Fact]
        public void AnEmptyNameGivesTheSlotItsOwnNameBackAndABadTrackCodeIsRefused()
        {
            var lobby = LobbyWithAPlayer();
            var card = lobby.View.CardMenu(0);
            // The name field is opened through slot 0's card menu. The twelve backspaces then
            // empty it, and the regex checks that only the cursor is left.
            card.SetFocus(card.IndexOf("Nom"));
            card.Validate();
            for (int i = 0; i < 12; i++) { InputFeed.Tap(Key.Backspace); Frames(2); }
            Assert.Matches("Ton nom</size>\n<color=#42D9FF>[_ ]</color>", lobby.View.EntryText);
            InputFeed.Tap(Key.Enter);
            Frames(2);
            // Confirming an empty name gives slot 0 back its default name.
            Assert.Equal("Joueur 1", AppContext.EnsureExists().LocalPlayers.GetBySlot(0).Participant.DisplayName);

            var options = lobby.View.Options;
            options.SetFocus(options.IndexOf("Circuit"));
            options.Validate();
            InputFeed.Type("RD3-ABCD");
            InputFeed.Tap(Key.Enter);
            Frames(2);
            // A code that gives no track keeps the entry dialog open with the refusal text.
            Assert.True(lobby.View.EntryShown);
            Assert.Contains("ne donne aucun circuit", lobby.View.EntryText);
        }
    }
}
