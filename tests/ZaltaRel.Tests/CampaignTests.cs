using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZaltaRel.App;
using ZaltaRel.Core;
using ZaltaRel.UI;

namespace ZaltaRel.Tests
{
    // La campagne et l'atelier tels que les scènes les joignent, gardés dans les PlayerPrefs d'un
    // dossier neuf, puis relus par un nouveau lancement.
    public class CampaignTests : System.IDisposable
    {
        readonly string _dataPath = Application.persistentDataPath;

        public CampaignTests()
        {
            Application.persistentDataPath = Folder();
            EngineLoop.Reset();
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            Application.persistentDataPath = _dataPath;
        }

        static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zaltarel-campagne", System.Guid.NewGuid().ToString("N"))).FullName;

        static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.Frame(1f / 60f);
        }

        // Quitter et relancer : plus rien en mémoire, les PlayerPrefs relus du fichier (ils se
        // relisent quand leur dossier change : on en prend une copie).
        static AppContext Restart()
        {
            PlayerPrefs.Save();
            EngineLoop.Reset();
            var folder = Folder();
            File.Copy(Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"), Path.Combine(folder, "PlayerPrefs.json"));
            Application.persistentDataPath = folder;
            return AppContext.EnsureExists();
        }

        [Fact]
        public void WinningAnEventRecordsItsStarsAndUnlocksAndTheySurviveARestart()
        {
            var context = AppContext.EnsureExists();
            context.LocalPlayers.Join(new ScriptedInputSource(), "Test");
            context.ChooseEvent(Campaign.Find("d1"));
            var race = new GameObject(RaceBootstrap.Scene).AddComponent<RaceBootstrap>();
            Frames(2);
            // Le joueur passe la ligne le premier, les bots derrière lui.
            var director = race.World.Director;
            var me = context.LocalPlayers.Players[0].Participant.Id;
            director.ApplyResults(director.Bindings.Select(b => (b.Participant.Id, true, b.Participant.Id.Equals(me) ? 3000 : 3600, 1000f)).ToList());
            Frames(200);
            float? time = director.FinishTime(me);

            Assert.True(race.Results.IsShown);
            Assert.Equal(3, race.Results.StarsRevealed);
            Assert.True(race.Results.UnlocksShown);
            Assert.Equal("Néon tranquille", race.Results.NextText);

            var progress = Restart().Progress;
            Assert.Equal(3, progress.StarsOf("d1"));
            Assert.Equal(time, progress.BestTime("d1"));
            Assert.True(progress.HasLivery(5));                    // « Peinture Vert pomme », à 2 étoiles
            Assert.Equal("d2", progress.NextEvent().Id);
            Assert.False(progress.IsOpen(Campaign.Cups[1]));
        }

        [Fact]
        public void AWorkshopPurchaseSpendsScrapIsRefusedWhenScrapIsShortAndSurvivesARestart()
        {
            AppContext.EnsureExists().Arsenal.Earn(40);
            var lobby = new GameObject("Lobby").AddComponent<LobbyBootstrap>();
            Frames(1);
            lobby.View.Home.SetFocus(lobby.View.Home.IndexOf("Atelier"));
            lobby.View.Home.Validate();
            var workshop = lobby.View.Workshop;
            var arsenal = AppContext.EnsureExists().Arsenal;

            workshop.Validate();                                     // le moteur : 50
            Assert.Equal((40, 0), (arsenal.Scrap, arsenal.PartLevel(PartKind.Engine)));
            lobby.View.GetComponentsInChildren<TouchButton>(true).Single(b => b.Label.text == "Arme").Tap();
            Frames(1);
            workshop.Validate();                                     // le missile, niveau 1 : 30
            workshop.Validate();                                     // le niveau 2 : 70, refusé
            Assert.Equal((10, 1), (arsenal.Scrap, arsenal.Level(ItemType.Missile)));

            var saved = Restart().Arsenal;
            Assert.Equal((10, 1), (saved.Scrap, saved.Level(ItemType.Missile)));
        }
    }
}
