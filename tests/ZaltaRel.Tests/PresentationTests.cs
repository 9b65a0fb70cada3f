/*
 * Mounts a race's presentation (audio, split screen and weapon views) on a director from
 * RaceDirectorTests.Race, in the same way for each test through Present. It then runs the race and
 * checks what the presenters report. The split-screen views must tile the screen, the audio
 * counters must match race events, and the weapon views must follow the projectiles frame by
 * frame. The weapons presenter takes the split controller, so the split is built first.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using ZaltaRel.Core;
using ZaltaRel.Presentation;
using ZaltaRel.Race;
using ZaltaRel.Vehicles;

namespace ZaltaRel.Tests
{
    public class PresentationTests
    {
        // Le son, l'écran partagé et les armes d'une course, montés comme RaceWorld les monte.
        static (SplitScreenController split, RaceAudio audio, WeaponsPresenter weapons) Present(RaceDirector director)
        {
            var audio = new GameObject("Sons de la course").AddComponent<RaceAudio>();
            audio.Initialize(director, new SoundBank(SoundSettings.CreateDefault()), id => Resources.Load<CarDefinition>("Cars/" + id));
            var split = new GameObject("Écran partagé").AddComponent<SplitScreenController>();
            split.Initialize(director, ScriptableObject.CreateInstance<SplitScreenSettings>());
            var weapons = new GameObject("Armes").AddComponent<WeaponsPresenter>();
            weapons.Initialize(director, split, ScriptableObject.CreateInstance<WeaponVisuals>(), null);
            return (split, audio, weapons);
        }

        /// <summary>
        /// Two rects overlap only if they overlap on both axes. The 1e-4 margin makes rects that
        /// merely share an edge count as apart. For X ranges 0..0.5 and 0.5..1, the test 0.5 &lt;
        /// 0.5 - 1e-4 is false, so there is no overlap.
        /// </summary>
        static bool Overlap(ViewportRect a, ViewportRect b) =>
            a.X < b.X + b.Width - 1e-4f && b.X < a.X + a.Width - 1e-4f && a.Y < b.Y + b.Height - 1e-4f && b.Y < a.Y + a.Height - 1e-4f;

        [Theory, InlineData(1), InlineData(2), InlineData(3), InlineData(4)]
        public void EachLocalPlayerGetsAViewOfItsCarWithoutOverlapAndTheSpaceLeftIsTheSharedPanel(int locals)
        {
            // Zero laps and no items; Run's stop condition is always false, so the race runs the
            // full three seconds.
            var director = RaceDirectorTests.Race(0, false, out _, locals);
            var split = Present(director).split;
            RaceDirectorTests.Run(director, 3f, () => false);

            Assert.Equal(locals, split.Views.Count);
            var rects = split.Views.Select(v => v.Viewport).ToList();
            // Only three views leave a free space, which becomes the shared panel; one, two or
            // four views fill the screen on their own.
            Assert.Equal(locals == 3, split.TryGetSharedPanel(out var panel));
            if (locals == 3) rects.Add(panel);
            // Les vues (et le panneau) couvrent l'écran sans se chevaucher.
            Assert.Equal(1f, rects.Sum(r => r.Width * r.Height), 3);
            for (int i = 0; i < rects.Count; i++)
                for (int j = i + 1; j < rects.Count; j++)
                    Assert.False(Overlap(rects[i], rects[j]));

            foreach (var view in split.Views)
            {
                var r = view.Viewport;
                Assert.Equal(new Rect(r.X, r.Y, r.Width, r.Height), view.Camera.rect);
                // La caméra de poursuite montre la voiture de son joueur dans sa vue.
                var car = (Vector3)view.Binding.Vehicle.State.Position;
                var seen = view.Camera.WorldToScreenPoint(car);
                // z > 0 puts the car in front of the camera, and the pixel rect check puts it
                // inside this view's own part of the screen.
                Assert.True(seen.z > 0f && view.Camera.pixelRect.Contains(seen), $"{view.Participant} : {seen}");
            }
        }

        [Fact]
        public void TheSoundBankSynthesisesEveryClipAndNoneIsSilent()
        {
            var bank = new SoundBank(SoundSettings.CreateDefault());
            // Twenty-seven clips are expected. Each must return its data and peak above 0.05, and
            // every UI sound must be one of them.
            Assert.Equal(27, bank.All.Count);
            foreach (var clip in bank.All)
            {
                var samples = new float[clip.samples];
                Assert.True(clip.GetData(samples, 0), clip.name);
                Assert.True(samples.Max(System.Math.Abs) > 0.05f, clip.name);
            }
            Assert.All(System.Enum.GetValues<UiSound>(), s => Assert.Contains(bank.Ui(s), bank.All));
        }

        [Fact]
        public void RaceAudioPlaysTheCountdownTheGoAndTheFinishJingleOfItsPlayer()
        {
            var director = RaceDirectorTests.Race(1, false, out var layout, 1);
            var audio = Present(director).audio;
            // One lap, one local player; the time budget is the track length over six, in seconds,
            // and the run stops at Results.
            RaceDirectorTests.Run(director, layout.Length / 6f, () => director.Phase == RacePhase.Results);

            Assert.Equal(RacePhase.Results, director.Phase);
            Assert.Equal(1, audio.CountdownBeeps);  // un compte à rebours d'une seconde
            Assert.Equal(1, audio.GoBeeps);
            Assert.Equal(1, audio.FinishJingles);
            // The audio keeps one entry per car in the race.
            Assert.Equal(director.Bindings.Count, audio.Cars.Count);
        }

        [Fact]
        public void WeaponsPresenterShowsAViewWhereEachProjectileFlies()
        {
            var director = RaceDirectorTests.Race(2, true, out var layout);
            var weapons = Present(director).weapons.transform;
            var names = new[] { "Missile", "Roquette", "Mine", "Fumigène", "Bombe collante", "Éclair" };
            int seen = 0;
            for (int i = 0; i < RaceDirector.SecondsToTicks(layout.Length / 4f) && director.Phase != RacePhase.Results; i++)
            {
                EngineLoop.Frame(Time.fixedDeltaTime);
                // The views are the presenter's children named after a projectile kind. On every
                // frame their count must equal the number of flying projectiles, and each
                // projectile must have a view within 1 cm of it.
                var views = Enumerable.Range(0, weapons.childCount).Select(weapons.GetChild)
                    .Where(c => names.Contains(c.name)).ToList();
                var flying = director.Items.Projectiles;
                Assert.Equal(flying.Count, views.Count);
                foreach (var projectile in flying)
                    Assert.Contains(views, v => Vector3.Distance(v.position, projectile.Position) < 0.01f);
                seen += flying.Count;
            }
            // seen adds up projectile counts over all frames, so the test fails if no projectile
            // ever flew.
            Assert.True(seen > 0);
        }
    }
}
