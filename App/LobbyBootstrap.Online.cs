using System;
using System.Linq;
using ZaltaRel.Core;
using ZaltaRel.Net;
using ZaltaRel.UI;
using UnityEngine;

namespace ZaltaRel.App
{
    /// <summary>
    /// Le lobby, côté compte en ligne : la page des amis, le circuit de la semaine et son
    /// classement, dont on court un fantôme, et les nouvelles ; et les parties en ligne que le
    /// serveur des salons liste, rejointes par le relais.
    /// </summary>
    public sealed partial class LobbyBootstrap
    {
        const string NewsPref = "rd.nouvelles";

        OnlineAccount.BoardLine[] _board = Array.Empty<OnlineAccount.BoardLine>();
        string _boardState = "";
        int _boardLine, _salon;
        string _news;

        CampaignEvent Weekly => Leaderboards.WeeklyEvent(DateTime.UtcNow, _context.Config.ThemeCount);

        /// <summary>
        /// Les liens d'invitation ; le fantôme de la dernière course est oublié ; le classement de
        /// la semaine se lit sans compte ; un joueur qui a un compte reçoit ses nouvelles.
        /// </summary>
        void StartAccount()
        {
            FriendsOverlay.ListenInvitations();
            _context.Ghost = null;
            FetchBoard();
            var online = OnlineAccount.Instance;
            if (!online.HasAccount) return;
            online.FetchNews(PlayerPrefs.GetString(NewsPref, ""), true, true, true, ShowNews);
        }

        void FillAccount(MenuList home)
        {
            var online = OnlineAccount.Instance;
            home.Add("Amis", () => online.PendingRequests > 0 ? online.PendingRequests + " demande(s)" : online.Code,
                validate: () => FriendsOverlay.Open(), visible: () => OnlineAccount.Available, icon: UiIcon.Name);
            home.Add(Leaderboards.WeeklyTitle, () => Weekly.Seed.ToCode(), validate: () => RaceWeekly(null), icon: UiIcon.Trophy);
            home.Add("Classement", BoardLine, step => _boardLine += step, RaceGhost, visible: () => OnlineAccount.Available, icon: UiIcon.Star);
            home.Add("Parties en ligne", SalonLine, step => _salon += step, JoinSalon,
                visible: () => SalonService.Available && _context.Net.Mode == NetMode.Offline, icon: UiIcon.Join);
        }

        /// <summary>Ce que le serveur dit de neuf depuis la dernière fois : qui a battu nos temps, qui nous demande en ami.</summary>
        void ShowNews(OnlineAccount.News news)
        {
            if (news == null) return;
            PlayerPrefs.SetString(NewsPref, news.maintenant ?? "");
            PlayerPrefs.Save();
            var lines = (news.battus ?? Array.Empty<OnlineAccount.NewsBeaten>())
                .Select(b => $"{b.par} a battu ton temps sur {b.titre} de {LeaderboardPlacement.Gap(b.ecart)}" + (b.premier ? " et passe 1er" : ""))
                .Concat((news.demandes ?? Array.Empty<OnlineAccount.NewsRequest>()).Select(d => d.pseudo + " veut être ton ami"))
                .ToList();
            _news = lines.Count > 0 ? string.Join(" · ", lines) : null;
        }

        // --- Circuit de la semaine -------------------------------------------------------------

        /// <summary>Le circuit de la semaine se court comme une épreuve, seul ou contre un fantôme.</summary>
        void RaceWeekly(RaceReplay ghost)
        {
            _context.Ghost = ghost;
            StartEvent(Weekly);
        }

        void FetchBoard()
        {
            _boardState = "chargement…";
            OnlineAccount.Instance.FetchBoard(Leaderboards.BoardOf(Weekly), (board, error) =>
            {
                _board = board?.monde ?? Array.Empty<OnlineAccount.BoardLine>();
                _boardLine = 0;
                _boardState = error ?? (_board.Length == 0 ? "aucun temps cette semaine" : "");
            });
        }

        OnlineAccount.BoardLine ShownLine => _board.Length > 0 ? _board[(_boardLine % _board.Length + _board.Length) % _board.Length] : null;

        string BoardLine() => ShownLine is { } line
            ? $"{line.rang}. {line.pseudo}  {UiFactory.FormatTime(line.ms / 1000f)}" + (line.fantome ? " · fantôme" : "")
            : _boardState;

        /// <summary>Valider sur une ligne qui a son fantôme le court ; sinon le classement se recharge.</summary>
        void RaceGhost()
        {
            var line = ShownLine;
            if (line == null || !line.fantome)
            {
                FetchBoard();
                return;
            }
            _boardState = "fantôme de " + line.pseudo + "…";
            OnlineAccount.Instance.FetchGhost(Leaderboards.BoardOf(Weekly), line.id, (ghost, error) =>
            {
                if (ghost != null) RaceWeekly(ghost);
                else _news = "Fantôme de " + line.pseudo + " : " + error;
            });
        }

        // --- Parties en ligne -------------------------------------------------------------------

        SalonInfo ShownSalon
        {
            get
            {
                var games = SalonService.Instance.Games;
                return games.Count > 0 ? games[(_salon % games.Count + games.Count) % games.Count] : null;
            }
        }

        /// <summary>La liste se recharge de temps en temps tant qu'elle se montre.</summary>
        string SalonLine()
        {
            var salons = SalonService.Instance;
            salons.RefreshIfOld();
            if (ShownSalon is { } salon) return $"{salon.nom} · {salon.joueurs}/{salon.places}" + (salon.en_course ? " · en course" : "");
            return !salons.Listed ? "recherche…" : salons.ListError != "" ? salons.ListError : "aucune partie ouverte";
        }

        void JoinSalon()
        {
            var salon = ShownSalon;
            if (salon == null || !salon.Joinable) return;
            _context.Net.JoinSalon(salon.id, salon.nom);
            if (_context.Net.Mode != NetMode.Offline) Show(LobbyStage.Garage);
        }
    }
}
