using System;

namespace ZaltaRel.Net
{
    /// <summary>
    /// L'annonce d'une partie hébergée sur le réseau local : ce qu'une recherche de parties
    /// montrerait (port, nom, joueurs, places, course en cours), lu à chaque fois par la
    /// fonction donnée, qui rend null quand on n'héberge plus. Rien dans le jeu ne cherche
    /// les parties annoncées (on rejoint en saisissant l'adresse de l'hôte) et rien ne sort
    /// de 127.0.0.1 : l'annonce est tenue, pas diffusée.
    /// </summary>
    public sealed class LanDiscovery
    {
        public static LanDiscovery Instance { get; } = new LanDiscovery();

        private Func<(ushort port, string name, int players, int capacity, bool inRace)?> _info;

        public void Announce(Func<(ushort port, string name, int players, int capacity, bool inRace)?> info) => _info = info;

        public void StopAnnouncing() => _info = null;
    }
}
