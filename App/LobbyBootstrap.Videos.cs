using System.Linq;
using ZaltaRel.Core;

namespace ZaltaRel.App
{
    /// <summary>
    /// Le lobby, côté « Mes vidéos » : les meilleurs moments de la dernière course
    /// (<see cref="ReplayHighlights"/>), que la scène de course repasse.
    /// </summary>
    public sealed partial class LobbyBootstrap
    {
        void ShowVideos()
        {
            var replay = _context.LastReplay;
            if (replay == null)
            {
                _screen.ShowHint("Pas encore de vidéo : chaque course s'enregistre, cours-en une");
                return;
            }
            var me = replay.Tracks.FirstOrDefault(t => t.Human)?.Id ?? -1;
            _context.Reel = ReplayHighlights.Pick(replay, me);
            AppContext.Load(RaceBootstrap.Scene);
        }
    }
}
