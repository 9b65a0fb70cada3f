using ZaltaRel.Core;
using ZaltaRel.Net;
using ZaltaRel.Race;
using ZaltaRel.UI;
using ZaltaRel.Vehicles;

namespace ZaltaRel.App
{
    /// <summary>
    /// La partie en réseau au lobby : héberger, rejoindre par l'adresse de l'hôte, quitter ; la
    /// liste des joueurs ; le circuit et les options que l'hôte choisit et que chacun voit ; le
    /// départ, lancé par l'hôte et couru sur chaque poste avec sa grille.
    /// </summary>
    public sealed partial class LobbyBootstrap
    {
        /// <summary>La saisie ouverte est l'adresse de l'hôte, pas un code de circuit.</summary>
        bool _joining;

        /// <summary>Les joueurs de ce poste partent dans la liste avec leur état « prêt » et leur arsenal.</summary>
        void JoinOnline()
        {
            var net = _context.Net;
            net.RaceStartReceived += StartOnline;
            net.LocalReady = slot => _ready[slot];
            net.LocalLoadout = _context.Arsenal.CurrentLoadout;
        }

        void FillOnline(MenuList home)
        {
            var net = _context.Net;
            home.Add("Héberger une partie", validate: () =>
            {
                net.Host();
                if (net.IsHost) Show(LobbyStage.Garage);
            }, visible: () => net.Mode == NetMode.Offline, icon: UiIcon.Host);
            home.Add("Rejoindre une partie", validate: () =>
            {
                Open(new JoinCodeEntry(), null, -1);
                _joining = true;
            }, visible: () => net.Mode == NetMode.Offline, icon: UiIcon.Join);
            home.Add("Quitter la partie", validate: () =>
            {
                net.Leave();
                // Les joueurs des autres postes s'en vont avec la partie.
                _context.Registry.RemoveAll(ParticipantKind.RemoteHuman);
            }, visible: () => net.Mode != NetMode.Offline, icon: UiIcon.LeaveOnline);
        }

        bool SubmitJoin()
        {
            if (!_joining || _code == null) return false;
            if (!_code.TrySubmit(out var address))
            {
                _entryError = _code.Error;
                return true;
            }
            CloseEntry();
            _context.Net.Join(address);
            if (_context.Net.Mode != NetMode.Offline) Show(LobbyStage.Garage);
            return true;
        }

        /// <summary>
        /// L'hôte donne son circuit et ses options (rien ne part s'ils n'ont pas changé) ; un
        /// client prend ceux de l'hôte. L'état de la partie et la liste des joueurs s'affichent.
        /// </summary>
        void UpdateOnline()
        {
            var net = _context.Net;
            if (net.IsHost)
            {
                net.SetLobbySeed(_seed);
                net.SetLobbyOptions(new LobbyOptions { Laps = _rules.Laps, Items = _rules.Items, FillWithBots = _rules.FillWithBots, EqualWeapons = true });
            }
            else if (net.IsClient)
            {
                if (net.LobbySeedCode != null && net.LobbySeedCode != _seed.ToCode() && TrackSeed.TryParse(net.LobbySeedCode, out var seed))
                {
                    _seed = seed;
                    ShowTrack();
                }
                _rules.Laps = net.Options.Laps;
                _rules.Items = net.Options.Items;
                _rules.FillWithBots = net.Options.FillWithBots;
            }
            var names = net.IsOnline ? net.RosterNames() : null;
            // Hors partie, les nouvelles du compte en ligne tiennent la ligne de l'état.
            _screen.ShowOnline(string.IsNullOrEmpty(net.Status) ? _news : net.Status, names != null ? string.Join("\n", names) : null, names != null ? string.Join(" · ", names) : null);
        }

        /// <summary>En réseau, seul l'hôte lance la course, pour tous ; un client attend son départ.</summary>
        bool StartNetRace()
        {
            var net = _context.Net;
            if (!net.IsOnline) return false;
            if (!net.IsHost) return true;
            var raceClass = VehicleClasses.OfTheme(_seed.Params.Theme);
            StartOnline(net.StartRace(_seed, _rules.Laps, _rules.CountdownSeconds, _rules.FinishTimeoutSeconds, _rules.GridSize,
                _rules.FillWithBots, _rules.Items, _tuning, _context.Registry, id => _context.BotCar(id, raceClass), net.Options.EqualWeapons));
            return true;
        }

        /// <summary>Le départ sur ce poste : le circuit, les règles et la grille de l'hôte.</summary>
        void StartOnline(RaceStartInfo info)
        {
            var net = _context.Net;
            if (!net.IsHost) _context.Registry.ApplyRoster(info.Grid, net.LocalClientId);
            TrackSeed.TryParse(info.SeedCode, out var seed);
            var rules = net.IsHost ? _rules : new RaceRules
            {
                Laps = info.Laps,
                CountdownSeconds = info.CountdownSeconds,
                FinishTimeoutSeconds = info.FinishTimeoutSeconds,
                GridSize = info.GridSize,
                Items = info.Items,
            };
            _context.CurrentEvent = null;
            _context.Race = new RaceSetup(seed, rules) { Tuning = info.Tuning };
            AppContext.Load(RaceBootstrap.Scene);
        }
    }
}
