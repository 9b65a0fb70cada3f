using ZaltaRel.Net;

namespace ZaltaRel.App
{
    public sealed partial class AppContext
    {
        NetSession _net;

        /// <summary>La partie en réseau de ce poste, ouverte au premier besoin et gardée d'une scène à l'autre.</summary>
        public NetSession Net => _net != null ? _net : _net = NetSession.Create(LocalPlayers);
    }
}
