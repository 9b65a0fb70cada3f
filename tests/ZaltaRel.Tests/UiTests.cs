/*
 * Drives the HUD, the icon painters, the pause menu and the touch controls through the engine
 * loop, and reads what UiProbe reports as drawn. The HUD test builds a race with two local players
 * in the order its comment gives, then follows it through the countdown, the race and the first
 * player's finish, reading each player's texts by element name. The other tests check how much
 * each icon covers, label replacement in the touch pause menu, and the touch brake switching the
 * input between braking and full throttle.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using ZaltaRel.Core;
using ZaltaRel.Input;
using ZaltaRel.Players;
using ZaltaRel.Presentation;
using ZaltaRel.Race;
using ZaltaRel.UI;

namespace ZaltaRel.Tests
{
    public class UiTests
    {
        // Le texte affiché (balises ôtées) d'un élément du HUD d'un joueur ; vide s'il n'est pas à l'écran.
        static string Shown(PlayerHud hud, string name) => UiProbe.Drawn().Select(e => e.graphic).OfType<TMP_Text>()
            .Where(t => t.name == name && t.transform.IsChildOf(hud.transform)).Select(t => t.GetParsedText()).FirstOrDefault() ?? "";

        [Fact]
        public void TheHudShowsEachLocalPlayersRankLapAndSpeedTheCountdownAndTheFinish()
        {
            // Montés comme RaceWorld les monte : le directeur, l'écran partagé, puis le HUD.
            var director = RaceDirectorTests.Race(1, false, out var layout, locals: 2);
            var split = new GameObject("Écran partagé").AddComponent<SplitScreenController>();
            split.Initialize(director, ScriptableObject.CreateInstance<SplitScreenSettings>());
            var root = new GameObject("HUD").AddComponent<HudRoot>();
            root.Initialize(director, split, Object.FindObjectsByType<LocalPlayerManager>(FindObjectsSortMode.None).Single());
            // One frame lets the HUD draw before anything is read.
            EngineLoop.Frame(Time.fixedDeltaTime);
            Assert.Equal(2, root.Huds.Count);
            // Before the start, both players' countdown reads "1".
            Assert.All(root.Huds, hud => Assert.Equal("1", Shown(hud, "Départ")));

            RaceDirectorTests.Run(director, 2f, () => director.Phase == RacePhase.Racing);
            EngineLoop.Frame(Time.fixedDeltaTime);
            Assert.All(root.Huds, hud => Assert.Equal("Partez !", Shown(hud, "Départ")));

            // The stop condition never holds, so this runs for the full four seconds of racing.
            RaceDirectorTests.Run(director, 4f, () => false);
            foreach (var hud in root.Huds)
            {
                var rank = director.Progress.Get(hud.View.Participant.Id).Rank;
                // The field is expected to hold eight cars, whatever the player's rank.
                Assert.Equal(UiFactory.Ordinal(rank) + " / 8", Shown(hud, "Rang"));
                Assert.Equal("Tour 1/1", Shown(hud, "Tour"));
                // The speed must be a whole number with no leading zero, and 0 km/h is rejected,
                // so the car must be moving.
                Assert.Matches(@"^[1-9]\d* km/h$", Shown(hud, "Vitesse"));
                // Once the race is under way, the countdown element shows nothing.
                Assert.Equal("", Shown(hud, "Départ"));
            }

            var first = root.Huds[0].View.Participant;
            // The time allowed, layout length divided by 8 seconds, is an average of 8 m/s over
            // the single lap.
            RaceDirectorTests.Run(director, layout.Length / 8f, () => director.Progress.Get(first.Id).Finished);
            EngineLoop.Frame(Time.fixedDeltaTime);
            var place = UiFactory.Ordinal(director.Progress.Get(first.Id).Rank);
            // StartsWith is used because the message may go on after the finishing time.
            Assert.StartsWith("Arrivé " + place + " ! " + UiFactory.FormatTime(director.FinishTime(first.Id).Value), Shown(root.Huds[0], "Message"));
        }

        [Fact]
        public void EveryUiIconAndEveryItemIconIsPainted()
        {
            foreach (var icon in System.Enum.GetValues<UiIcon>().Where(i => i != UiIcon.None))
                Assert.True(UiIcons.Paint(icon).Count(p => p.a > 0.5f) > 1000, icon.ToString());
            // Distinct keeps one entry per value if several enum names share a value.
            foreach (var item in System.Enum.GetValues<ItemType>().Distinct().Where(i => i != ItemType.None))
                Assert.True(ItemIcons.Paint(item).Count(p => p.a > 0.5f) > 500, item.ToString());
        }

        [Fact]
        public void OnTouchPauseMenuSetLabelReplacesTheShownLabel()
        {
            EngineLoop.Reset();
            var menu = PauseMenu.Create(new GameObject("Course").transform, touch: true);
            menu.Open("", ("Son : oui", () => { }), ("Quitter", () => { }));
            menu.SetLabel(0, "Son : non");
            // This reads the raw text property, not the parsed text with its tags removed.
            var shown = UiProbe.Drawn().Select(e => e.graphic).OfType<TMP_Text>().Select(t => t.text).ToList();
            Assert.Contains("Son : non", shown);
            Assert.DoesNotContain("Son : oui", shown);
        }

        [Fact]
        public void TheTouchBrakeHeldBrakesTheTouchPlayerAndLetGoTheCarDrivesOn()
        {
            EngineLoop.Reset();
            // Pointer events below are sent through this EventSystem.
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var input = new TouchInputSource();
            var controls = TouchDriveControls.Create(null, input);
            var brake = UiProbe.ScreenRect((RectTransform)controls.GetComponentsInChildren<TouchButton>().Single(b => b.name == "Bouton Frein").transform).center;
            // The button is pressed at its on-screen centre with pointer id 1, and one frame lets
            // the input pick up the press.
            EventSystem.SendPointer(brake, true, 1);
            EngineLoop.Frame(0.02f);
            Assert.Equal((0f, 1f), (input.Read().Throttle, input.Read().Brake));
            EventSystem.SendPointer(brake, false, 1);
            EngineLoop.Frame(0.02f);
            // Once released, the car drives on at full throttle with nothing held.
            Assert.Equal((1f, 0f), (input.Read().Throttle, input.Read().Brake));
        }
    }
}
