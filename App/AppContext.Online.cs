using ZaltaRel.Net;

namespace ZaltaRel.App
{
    public sealed partial class AppContext
    {
        /// <summary>
        /// Au démarrage, le serveur des parties en ligne, donné comme celui des comptes par une
        /// option (-rdSalons URL ; aucun par défaut : les parties restent alors sur le réseau
        /// local), et la clé du compte en ligne qui l'accompagne.
        /// </summary>
        void StartOnline()
        {
            SalonService.Endpoint = DevCapture.Argument("-rdSalons");
            SalonService.AccountKey = () => OnlineAccount.CurrentKey;
        }
    }
}
