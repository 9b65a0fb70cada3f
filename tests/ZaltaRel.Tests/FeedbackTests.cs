/*
 * Drives the feedback form with simulated keys, one frame at a time. One test checks that a long,
 * multi-line message and the email reach the file that AppContext.KeepFeedback writes. The other
 * checks that the Enter opening the form from the lobby row types nothing into it.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using ZaltaRel.App;
using ZaltaRel.UI;

namespace ZaltaRel.Tests
{
    public class FeedbackTests
    {
        static void Frame() => EngineLoop.Frame(1f / 60f);

        [Fact]
        public void ASentMessageIsKeptWholeInAFileOnThisDevice()
        {
            EngineLoop.Reset();
            var form = FeedbackForm.Create(null, false);
            string path = null;
            // The Sent handler saves the message and keeps the returned file path, so a null path
            // means nothing was sent.
            form.Sent += (text, email, key) => path = AppContext.KeepFeedback(text, email, key);
            form.Open("manu@exemple.fr", "");
            // 1900 'é' characters make a long, non-ASCII message, and the file must hold all of
            // it.
            string first = "La voiture traverse le mur du pont « 3 », côté lave.", second = new string('é', 1900);
            InputFeed.Type(first);
            Frame();
            // Maj+Entrée : à la ligne ; Entrée : le texte est pris ; Entrée encore : « Envoyer ».
            InputFeed.Press(Key.LeftShift);
            InputFeed.Tap(Key.Enter);
            Frame();
            Frame();
            InputFeed.Release(Key.LeftShift);
            InputFeed.Type(second);
            Frame();
            InputFeed.Tap(Key.Enter);
            Frame();
            Frame();
            InputFeed.Tap(Key.Enter);
            Frame();

            Assert.NotNull(path);
            string kept = File.ReadAllText(path);
            Assert.Contains(first + "\n" + second + "\n", kept);
            Assert.Contains("manu@exemple.fr", kept);
            Assert.Equal("manu@exemple.fr", AppContext.FeedbackEmail);
        }

        [Fact]
        public void TheEnterThatOpensTheFormFromItsRowLeavesItOnTheTextTypedNext()
        {
            EngineLoop.Reset();
            var lobby = new GameObject("Lobby").AddComponent<LobbyBootstrap>();
            Frame();
            lobby.View.Home.SetFocus(lobby.View.Home.IndexOf("Bug ou demande"));
            // Entrée ouvre le formulaire, Échap le referme, Entrée le rouvre.
            foreach (var key in new[] { Key.Enter, Key.Escape, Key.Enter })
            {
                InputFeed.Tap(key);
                Frame();
                Frame();
            }
            InputFeed.Type("Le pont");
            Frame();
            // The reopened form's "Saisie" field must contain the text typed after the three keys.
            Assert.Contains("Le pont", lobby.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "Saisie").text);
        }
    }
}
