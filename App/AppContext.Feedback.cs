using System;
using System.IO;
using UnityEngine;

namespace ZaltaRel.App
{
    public sealed partial class AppContext
    {
        const string EmailPref = "rd.email";

        /// <summary>L'e-mail laissé dans le dernier message, « gardé sur cet appareil ».</summary>
        public static string FeedbackEmail => PlayerPrefs.GetString(EmailPref, "");

        /// <summary>
        /// Un message du formulaire « Bug / demande ». Le jeu ne nomme aucun serveur où l'envoyer :
        /// chaque message est gardé entier dans un fichier de <c>messages/</c> sous
        /// <see cref="Application.persistentDataPath"/>, dont on rend le chemin.
        /// </summary>
        public static string KeepFeedback(string text, string email, string key)
        {
            PlayerPrefs.SetString(EmailPref, email ?? "");
            PlayerPrefs.Save();
            var folder = Path.Combine(Application.persistentDataPath, "messages");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
            File.WriteAllText(path, $"E-mail : {email}\nClé : {key}\nVersion : {Application.version}\n\n{text}\n");
            Debug.Log("Message gardé : " + path);
            return path;
        }
    }
}
