using UnityEngine;

namespace ZaltaRel.App
{
    /// <summary>
    /// Les liens d'invitation : l'adresse du site annoncée par le serveur des comptes, ou à
    /// défaut le lien de l'appli (zaltarel://ami?code=..., voir <see cref="FriendsOverlay.CodeOfLink"/>).
    /// </summary>
    public static class GameLinks
    {
        const string SitePref = "rd.site", AppLink = "zaltarel://ami";

        /// <summary>Garde l'adresse du site ; une adresse vide laisse la précédente.</summary>
        public static void Remember(string site)
        {
            if (string.IsNullOrEmpty(site))
            {
                return;
            }
            PlayerPrefs.SetString(SitePref, site);
            PlayerPrefs.Save();
        }

        public static string Invite(string code) =>
            string.IsNullOrEmpty(code) ? "" : PlayerPrefs.GetString(SitePref, AppLink) + "?code=" + code;

        public static string InviteMessage(string code, string link) =>
            "Ajoute-moi dans ZaltaRel : mon code ami est " + code + "\n" + link;
    }
}
