using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using ZaltaRel.Core;
using ZaltaRel.Players;
using UnityEngine;

namespace ZaltaRel.Net
{
    /// <summary>
    /// Partie en réseau. Un seul hôte fait autorité (Unity Netcode for GameObjects,
    /// transport UDP direct) : il choisit le circuit, les options et le départ.
    /// Chaque appareil avance sa propre simulation, obéit au <see cref="TrackSeed"/>,
    /// et les positions voyagent dans les messages, pas dans des objets réseau.
    /// L'hôte est aussi un joueur : il n'y a donc pas de serveur dédié.
    /// </summary>
    public sealed class NetSession : MonoBehaviour
    {
        public const ushort DefaultPort = 7777;

        /// <summary>Envoyé en en-tête de connexion : les joueurs de versions différentes n'entrent pas.</summary>
        internal const int ProtocolVersion = 4;

        public NetMode Mode { get; private set; } = NetMode.Offline;
        public string Status { get; private set; } = "";
        public string JoinCode { get; private set; }

        public bool IsHost => Mode == NetMode.Host;
        public bool IsClient => Mode == NetMode.Client;
        public bool IsOnline => Mode == NetMode.Host || Mode == NetMode.Client;

        /// <summary>Identifiant de ce joueur sur le réseau (0 = l'hôte). 0 hors ligne.</summary>
        public ulong LocalClientId =>
            _manager != null && _manager.IsListening ? _manager.LocalClientId : 0;

        /// <summary>Les joueurs dans l'ordre des places.</summary>
        public IReadOnlyList<NetPlayer> Roster => _roster;

        /// <summary>Circuit choisi, en attente du départ (cycle salon ↔ course).</summary>
        public string LobbySeedCode { get; private set; }

        /// <summary>Options de la partie, synchronisées par l'hôte.</summary>
        public LobbyOptions Options { get; private set; }
        public bool InRace { get; private set; }

        /// <summary>Temps serveur (hôte). Sert de repère commun pour les minutages de combat.</summary>
        public double ServerTime => _manager != null && _manager.IsListening
            ? _manager.ServerTime.Time
            : Time.timeAsDouble;

        /// <summary>Clients connectés à l'hôte.</summary>
        public IReadOnlyList<ulong> Clients => _clients;

        public event Action RosterChanged;
        public event Action<RaceStartInfo> RaceStartReceived;
        public event Action LobbyRequested;
        public event Action<string> Disconnected;

        /// <summary>Handler de la race (<see cref="NetRaceLink"/>), attaché quand la course démarre.</summary>
        public IRaceMessages Race { get; set; }

        /// <summary>
        /// Simulation réseau en développement : latence artificielle et perte de paquets.
        /// Statiques et appliquées à la réception des messages de course tant que la session tourne.
        /// </summary>
        public static float DevLatencyMs { get; set; }
        public static float DevLossPercent { get; set; }

        /// <summary>Ordre d'arrivée des messages retardés, pour ne pas les inverser en tirant un délai aléatoire.</summary>
        private double _lastDue;

        private readonly List<NetPlayer> _roster = new List<NetPlayer>();
        private readonly Dictionary<ulong, List<NetPlayer>> _remotePlayers = new Dictionary<ulong, List<NetPlayer>>();
        private readonly List<ulong> _clients = new List<ulong>();

        /// <summary>Messages de jeu gardés quelques millisecondes en développement.</summary>
        private readonly List<(double due, string name, ulong sender, byte[] data)> _delayed =
            new List<(double, string, ulong, byte[])>();

        /// <summary>Appareils inscrits au salon public (hôte), tenu vivant par un battement de coeur pendant le salon.</summary>
        private string _salonId, _salonKey;
        private bool _salonPublic;
        private float _heartbeatAt;
        public bool HostsSalon => _salonId != null;

        /// <summary>Relais explicite (UDP hors portée) : un TCP local relayé sur le serveur. L'hôte garde son NetworkManager
        /// sur 127.0.0.1 en toutes circonstances : c'est ce tunnel qui décide si des amis l'atteignent, pas la box.</summary>
        private RelayTunnel _tunnel;

        private NetworkManager _manager;
        private UnityTransport _transport;
        private LocalPlayerManager _localPlayers;
        private bool _handlersRegistered;
        /// <summary>
        /// Stop can trigger disconnect callbacks through Shutdown; this flag makes those re-entrant
        /// calls return at once.
        /// </summary>
        private bool _leaving;   // anti-récursion : Stop → Shutdown → callbacks

        /// <summary>
        /// Construit la session réseau (une seule, conservée d'une scène à l'autre).
        /// </summary>
        public static NetSession Create(LocalPlayerManager localPlayers)
        {
            var go = new GameObject("Réseau");
            // The session survives scene loads; scene changes are driven by the game itself, not
            // by Netcode.
            DontDestroyOnLoad(go);

            var session = go.AddComponent<NetSession>();
            session._localPlayers = localPlayers;

            session._transport = go.AddComponent<UnityTransport>();
            session._manager = go.AddComponent<NetworkManager>();
            session._manager.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = session._transport,
                ConnectionApproval = true,
                EnableSceneManagement = false,   // la scène suit MatchFlow, pas Netcode
                TickRate = 30,
                ConnectionData = BitConverter.GetBytes(ProtocolVersion),
            };
            // Every connection, including the host's own, goes through Approve with the protocol
            // version as its payload.
            session._manager.ConnectionApprovalCallback = session.Approve;
            session._manager.OnServerStarted += session.RegisterHandlers;
            session._manager.OnClientStarted += session.RegisterHandlers;
            session._manager.OnClientConnectedCallback += session.OnClientConnected;
            session._manager.OnClientDisconnectCallback += session.OnClientDisconnected;
            session._manager.OnTransportFailure += session.OnTransportFailure;

            localPlayers.PlayerJoined += _ => session.LocalPlayersChanged();
            localPlayers.PlayerLeft += _ => session.LocalPlayersChanged();
            return session;
        }

        // ---------- Établissement ----------

        /// <summary>Héberge la partie : sur le réseau local tout de suite, puis ouvre un salon sur Internet.</summary>
        public void Host(bool isPublic = true)
        {
            if (Mode != NetMode.Offline) return;
            HostDirect(DefaultPort);
            // StartHost may have failed and called Stop, or there is no online lobby service; in
            // both cases the game stays local only.
            if (Mode != NetMode.Host || !SalonService.Available) return;

            _salonPublic = isPublic;
            Status = "Ouverture de la partie en ligne…";
            var first = _localPlayers.Players.OrderBy(p => p.Slot).FirstOrDefault();
            SalonService.Instance.Create(
                first?.Participant.DisplayName, isPublic, LobbyTheme(), Math.Max(1, _roster.Count),
                (id, code, key, token, relay) =>
                {
                    // L'hôte a pu se lasser pendant les quelques secondes de l'enregistrement :
                    // il y a déjà un salon, mais plus de partie — on le ferme.
                    if (Mode != NetMode.Host) { SalonService.Instance.Close(id, key); return; }
                    // L'hôte ne quitte jamais 127.0.0.1 : sur le vrai Internet c'est le tunnel qui l'y amène.
                    try { _tunnel = RelayTunnel.Host(relay, token, DefaultPort); }
                    catch (Exception e)
                    {
                        SalonService.Instance.Close(id, key);
                        Status = "Partie sur le réseau local seulement : " + e.Message;
                        return;
                    }
                    // The first heartbeat is sent 10 seconds after registration, and again every
                    // 10 seconds after that.
                    _salonId = id; _salonKey = key; _heartbeatAt = Time.unscaledTime + 10f;
                    JoinCode = code;
                    Status = "Partie en ligne " + (isPublic ? "publique" : "entre amis") + " · code " + code;
                },
                error =>
                {
                    if (Mode == NetMode.Host)
                        Status = "Partie sur le réseau local seulement (" + error + ") : " + JoinCode;
                });
        }

        /// <summary>Thème du lobby courant (0 hors lobby).</summary>
        private int LobbyTheme()
        {
            return LobbySeedCode != null && TrackSeed.TryParse(LobbySeedCode, out var seed) ? seed.Params.Theme : 0;
        }

        private void UpdateSalon()
        {
            // Only a host with a registered online lobby sends heartbeats or watches the tunnel.
            if (_salonId == null) return;
            // Le relais lâche → la partie continue en LAN ; on dit au lobby où en est l'accès.
            if (_tunnel != null && (_tunnel.Current == RelayTunnel.State.Lost || _tunnel.Current == RelayTunnel.State.Refused))
            {
                Status = "Relais perdu (" + _tunnel.Error + ") : seuls les joueurs du réseau local peuvent rejoindre";
                // Closing the lobby also disposes the tunnel; the local network game keeps
                // running.
                CloseSalon();
                return;
            }
            if (Time.unscaledTime < _heartbeatAt) return;
            _heartbeatAt = Time.unscaledTime + 10f;
            // The reported player count is at least 1, the same floor used when the lobby was
            // created.
            SalonService.Instance.Heartbeat(_salonId, _salonKey, Math.Max(1, _roster.Count), InRace, LobbyTheme(),
                error => Debug.LogWarning("Réseau : battement de la partie refusé : " + error));
        }

        private void CloseSalon()
        {
            if (_salonId != null) SalonService.Instance.Close(_salonId, _salonKey);
            _salonId = _salonKey = null;
            _tunnel?.Dispose();
            _tunnel = null;
        }

        /// <summary>Rejoint une partie trouvée dans le salon public (par son identifiant, ou son code).</summary>
        public void JoinSalon(string idOrCode, string label = null)
        {
            if (Mode != NetMode.Offline) return;
            if (!SalonService.Available)
            {
                Fail("Les parties en ligne ne sont pas disponibles ici : saisis l'adresse IP de l'hôte.");
                return;
            }

            Mode = NetMode.Connecting;
            Status = "Connexion à " + (label ?? idOrCode) + "…";
            SalonService.Instance.Join(idOrCode,
                (token, relay, name) =>
                {
                    // The lookup may finish after the player cancelled or another attempt took
                    // over; a late reply is then ignored.
                    if (Mode != NetMode.Connecting) return;
                    try { _tunnel = RelayTunnel.Client(relay, token); }
                    catch (Exception e) { Fail("Connexion impossible : " + e.Message); return; }
                    // La file d'attente a pu tirer en longueur : le tunnel peut recouvrir le port
                    // pendant l'établissement — la connexion attend donc qu'il soit arrivé.
                    StartCoroutine(ConnectThroughTunnel(name, idOrCode));
                },
                error => Fail("Impossible de rejoindre : " + error));
        }

        private System.Collections.IEnumerator ConnectThroughTunnel(string name, string idOrCode)
        {
            Status = "Connexion à " + name + "…";
            // Waits one frame at a time while the tunnel is still opening. It gives up silently if
            // the player left in the meantime.
            while (Mode == NetMode.Connecting && _tunnel != null && _tunnel.Current == RelayTunnel.State.Opening)
                yield return null;
            if (Mode != NetMode.Connecting || _tunnel == null) yield break;
            if (_tunnel.Current != RelayTunnel.State.Ready)
            {
                Fail("Impossible de rejoindre " + name + " : " + _tunnel.Error);
                yield break;
            }
            // Un salon (l'identifiant interne) n'est pas le code : c'est ce code
            // à 6 lettres qu'un joueur dicte quand la partie n'est pas dans le salon public.
            JoinCode = idOrCode.Length == 6 ? idOrCode.ToUpperInvariant() : null;
            _transport.SetConnectionData("127.0.0.1", _tunnel.LocalPort);
            if (!_manager.StartClient()) Fail("Impossible de joindre " + name + ".");
        }

        /// <summary>Partie rapide : rejoint une partie publique disponible, sinon en ouvre une.</summary>
        public void QuickPlay()
        {
            if (Mode != NetMode.Offline) return;
            // Without the online lobby service there is nothing to search, so quick play hosts a
            // game.
            if (!SalonService.Available) { Host(); return; }   // hors navigateur : on crée
            Mode = NetMode.Connecting;
            Status = "Recherche d'une partie…";
            SalonService.Instance.Refresh(() =>
            {
                // A refresh that finishes after the player has left or already connected does
                // nothing.
                if (Mode != NetMode.Connecting) return;   // déjà tranché entre-temps
                // Mode is reset to Offline first, because JoinSalon and Host both return at once
                // unless the session is offline.
                Mode = NetMode.Offline;
                var open = SalonService.Instance.Games.FirstOrDefault(g => g.Joinable);
                if (open != null) JoinSalon(open.id, open.nom);
                else Host(true);
            });
        }

        /// <summary>Rejoint par code de salon (6 caractères) ou par adresse IP (LAN).</summary>
        public void Join(string codeOrAddress)
        {
            if (Mode != NetMode.Offline) return;
            string value = (codeOrAddress ?? "").Trim();
            if (value.Length == 0) return;

            // A dot, a colon or a leading "localhost" means a direct address. Anything else is
            // treated as a lobby code.
            bool looksLikeAddress = value.Contains('.') || value.Contains(':')
                || value.StartsWith("localhost", StringComparison.OrdinalIgnoreCase);
            if (looksLikeAddress)
            {
                string[] parts = value.Split(':');
                ushort port = parts.Length > 1 && ushort.TryParse(parts[1], out var p) ? p : DefaultPort;
                JoinDirect(value.StartsWith("localhost", StringComparison.OrdinalIgnoreCase) ? "127.0.0.1" : parts[0], port);
                return;
            }
            JoinSalon(value.ToUpperInvariant());
        }

        public void HostDirect(ushort port)
        {
            _transport.SetConnectionData("127.0.0.1", port, "0.0.0.0");   // hébergement : toutes interfaces
            // Connecting is set before StartHost, so a failure inside Fail still counts as a
            // session to announce and stop.
            Mode = NetMode.Connecting;
            if (!_manager.StartHost())
            {
                Fail($"Impossible d'héberger sur le port {port}.");
                return;
            }
            Mode = NetMode.Host;
            // The announcement callback returns null once this session is no longer hosting, and
            // reports a capacity of 8 players.
            LanDiscovery.Instance.Announce(() => Mode != NetMode.Host ? ((ushort, string, int, int, bool)?)null
                : (port, HostName(), _roster.Count, 8, InRace));
            var addresses = LocalAddresses();
            JoinCode = addresses.Count > 0
                ? string.Join(" ou ", addresses.Select(a => port == DefaultPort ? a : $"{a}:{port}"))
                : $"127.0.0.1:{port}";
            Status = "Partie hébergée sur le réseau local : les amis saisissent " + JoinCode;
            RebuildRoster();
        }

        public void JoinDirect(string address, ushort port)
        {
            _transport.SetConnectionData(address, port);
            Mode = NetMode.Connecting;
            Status = "Connexion à " + address + "…";
            if (!_manager.StartClient())
                Fail("Impossible de joindre " + address + ".");
        }

        /// <summary>Quitte la partie. L'hôte ferme le salon devant les joueurs.</summary>
        public void Leave() => Stop("");

        private string HostName()
        {
            var first = _localPlayers.Players.OrderBy(p => p.Slot).FirstOrDefault();
            return first == null ? "Partie ZaltaRel" : "Partie de " + first.Participant.DisplayName;
        }

        private void Stop(string reason)
        {
            // A second Stop during the first one is ignored, so events are raised only once.
            if (_leaving) return;
            _leaving = true;
            bool announce = Mode != NetMode.Offline;
            // Mode is set to Offline before Shutdown, so callbacks during shutdown see the session
            // as left.
            Mode = NetMode.Offline;
            if (announce) LanDiscovery.Instance.StopAnnouncing();
            CloseSalon();
            InRace = false;
            JoinCode = null;
            LobbySeedCode = null;
            Status = reason;
            _roster.Clear();
            _remotePlayers.Clear();
            _clients.Clear();
            try
            {
                // Shutdown is also called while a shutdown is already in progress, so a
                // half-finished stop is completed.
                if (_manager.IsListening || _manager.ShutdownInProgress)
                    _manager.Shutdown();
            }
            catch (Exception e)
            {
                Debug.LogWarning("Réseau : départ incomplet : " + e.Message);
                if (_manager.IsListening) _manager.Shutdown();
            }
            finally
            {
                _leaving = false;
                // Reset in finally so the next StartHost or StartClient registers the message
                // handlers again.
                _handlersRegistered = false;
            }
            // Disconnected fires only if the session was not already offline; RosterChanged always
            // fires so views clear the list.
            if (announce) Disconnected?.Invoke(reason);
            RosterChanged?.Invoke();
        }

        private void Fail(string message)
        {
            Debug.LogWarning("Réseau : " + message);
            Stop(message);
        }

        private static List<string> LocalAddresses()
        {
            var list = new List<string>();
            try
            {
                // Reading interfaces can throw on some platforms; the host then shows only the
                // loopback address.
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            list.Add(ip.Address.ToString());
                }
            }
            catch (Exception e) { Debug.LogWarning("Réseau : adresses locales illisibles : " + e.Message); }
            // Keeps at most two distinct IPv4 addresses, so the join code shown to players stays
            // short.
            return list.Distinct().Take(2).ToList();
        }

        // ---------- Approbation et cycle ----------

        private void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            // Players are not network objects; positions travel in named messages.
            response.CreatePlayerObject = false;
            // A payload shorter than four bytes, or none at all, counts as version -1 and is
            // refused with the version message.
            int version = request.Payload != null && request.Payload.Length >= 4 ? BitConverter.ToInt32(request.Payload, 0) : -1;
            if (version != ProtocolVersion)
            {
                response.Approved = false;
                response.Reason = "Versions du jeu différentes : mettez-vous à jour.";
                return;
            }
            // Client id 0 is the host's own connection, so the in-race and full-game checks never
            // refuse the host itself.
            if (request.ClientNetworkId != NetworkManager.ServerClientId && InRace)
            {
                response.Approved = false;
                response.Reason = "Une course est en cours : réessaie à la fin de la course.";
                return;
            }
            // This counts roster entries, not connections, so one client bringing several local
            // players fills seats faster.
            if (request.ClientNetworkId != NetworkManager.ServerClientId && _roster.Count >= 8)
            {
                response.Approved = false;
                response.Reason = "La partie est complète (8 joueurs).";
                return;
            }
            response.Approved = true;
        }

        private void RegisterHandlers()
        {
            // Host mode raises both server-started and client-started, so handlers are registered
            // only once per session.
            if (_handlersRegistered) return;
            _handlersRegistered = true;

            var messaging = _manager.CustomMessagingManager;
            // Every handler is wrapped by Guard, so an exception while reading one message is
            // logged and does not break the connection.
            messaging.RegisterNamedMessageHandler("rd.hello", Guard("rd.hello", OnHello));
            messaging.RegisterNamedMessageHandler("rd.roster", Guard("rd.roster", OnRoster));
            messaging.RegisterNamedMessageHandler("rd.start", Guard("rd.start", OnStart));
            messaging.RegisterNamedMessageHandler("rd.lobby", Guard("rd.lobby", (sender, reader) =>
            {
                // Only the host can send players back to the lobby; messages from other senders
                // are ignored.
                if (sender != NetworkManager.ServerClientId) return;
                InRace = false;
                LobbyRequested?.Invoke();
            }));
            // Un message isolé mal formé est ignoré (journalisé) : il ne doit jamais tuer la connexion.
            foreach (var name in new[] { "rd.ready", "rd.go", "rd.cars", "rd.fx", "rd.items", "rd.combat", "rd.results", "rd.left", "rd.respawn" })
            {
                // Each handler closes over its own copy of the message name.
                string captured = name;
                messaging.RegisterNamedMessageHandler(captured, Guard(captured,
                    (sender, reader) => ReceiveRace(captured, sender, reader)));
            }
        }

        /// <summary>Un message mal formé ne doit pas remonter dans Netcode (la connexion sauterait).</summary>
        private static CustomMessagingManager.HandleNamedMessageDelegate Guard(string name,
            CustomMessagingManager.HandleNamedMessageDelegate handler)
        {
            return (sender, reader) =>
            {
                try { handler(sender, reader); }
                catch (Exception e)
                {
                    Debug.LogWarning($"Message réseau « {name} » de {sender} ignoré : {e.GetType().Name} {e.Message}");
                }
            };
        }

        /// <summary>Remet les messages de jeu après une latence feinte. La réception doit sortir du gestionnaire :
        /// le lecteur est détruit dès que le callback revient.</summary>
        private void ReceiveRace(string name, ulong sender, FastBufferReader reader)
        {
            // With no simulated latency or loss, messages go straight to the race handler with no
            // copy and no queue.
            if (DevLatencyMs <= 0 && DevLossPercent <= 0) { Race?.OnRaceMessage(name, sender, reader); return; }
            // Only these two message kinds are ever dropped; every other race message is always
            // delivered, only later.
            if (name == "rd.cars" || name == "rd.combat")
            {
                // Seuls les messages de positions et de combat peuvent se perdre.
                if (UnityEngine.Random.value * 100f < DevLossPercent) return;
            }
            // The bytes left after the current read position are copied, because the reader passed
            // to a named-message handler cannot be used once the handler returns.
            var copy = new byte[reader.Length - reader.Position];
            reader.ReadBytesSafe(ref copy, copy.Length);
            // Each delayed message is due at the later of the previous due time and now plus a
            // jittered delay. This keeps the queue in arrival order, which Update relies on when
            // it pops only from the front. For example, with DevLatencyMs = 100 the jitter gives
            // 80 to 120 ms; a message drawn at 80 ms right after one drawn at 120 ms still waits
            // until the earlier one is due.
            double due = Math.Max(_lastDue, Time.realtimeSinceStartupAsDouble + DevLatencyMs / 1000.0 * UnityEngine.Random.Range(0.8f, 1.2f));
            _lastDue = due;
            _delayed.Add((due, name, sender, copy));
        }

        private void Update()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            // Stop at the first message that is not yet due. This is correct only because due
            // times never decrease across the list.
            while (_delayed.Count > 0 && _delayed[0].due <= now)
            {
                var (_, name, sender, data) = _delayed[0];
                _delayed.RemoveAt(0);
                // Each replayed message gets its own reader over the copied bytes, and the reader
                // is disposed right after dispatch.
                using (var reader = new FastBufferReader(data, Allocator.Temp))
                    Race?.OnRaceMessage(name, sender, reader);
            }
            // Partie en ligne : battement de cœur du salon.
            UpdateSalon();
        }

        private void OnClientConnected(ulong clientId)
        {
            if (_manager.IsServer)
            {
                // L'hôte est signalé lui aussi : seuls les autres clients sont ajoutés.
                if (clientId == NetworkManager.ServerClientId) return;
                // A client already in the list is not added twice.
                if (!_clients.Contains(clientId)) _clients.Add(clientId);
                BroadcastRoster();
                return;
            }
            // A client receives connect events only for itself; it becomes Client and introduces
            // its local players only then.
            if (clientId != _manager.LocalClientId) return;
            Mode = NetMode.Client;
            Status = "Connecté : l'hôte choisit le circuit et lance la course.";
            SendHello();
        }

        private void OnClientDisconnected(ulong clientId)
        {
            if (_leaving) return;
            // On the host, losing a client only removes that client's players. Losing the server
            // connection ends the session.
            if (_manager.IsServer && clientId != NetworkManager.ServerClientId)
            {
                _clients.Remove(clientId);
                _remotePlayers.Remove(clientId);
                Race?.OnClientLeft(clientId);
                RebuildRoster();
                return;
            }
            string reason = _manager.DisconnectReason;
            // A refusal reason from the host is shown as it is. With no reason, failing during
            // connection reads as an unreachable host.
            Stop(string.IsNullOrEmpty(reason) ? (Mode == NetMode.Connecting ? "Hôte injoignable." : "La connexion avec l'hôte est perdue.") : reason);
        }

        private void OnTransportFailure() => Stop("Le réseau a lâché.");

        // ---------- Roster ----------

        /// <summary>Joueur local arrivé ou parti : l'hôte reconstruit aussitôt la liste autoritaire,
        /// un client transmet son groupe (il attend ensuite le roster suivant, diffusé par l'hôte).</summary>
        public void LocalPlayersChanged()
        {
            if (IsHost) RebuildRoster();
            else if (IsClient) SendHello();
        }

        private void SendHello()
        {
            using var writer = new FastBufferWriter(256, Allocator.Temp, 4096);
            var players = _localPlayers.Players;
            writer.WriteValueSafe((byte)players.Count);
            foreach (var player in players)
                Local(player).Write(writer);
            _manager.CustomMessagingManager.SendNamedMessage("rd.hello", NetworkManager.ServerClientId, writer,
                NetworkDelivery.ReliableSequenced);
        }

        private void OnHello(ulong sender, FastBufferReader reader)
        {
            // Only the host keeps the authoritative roster; hellos received anywhere else are
            // ignored.
            if (!IsHost) return;
            // Each hello replaces the sender's whole group, so a client that loses a local player
            // simply sends a smaller list.
            reader.ReadValueSafe(out byte count);
            var group = new List<NetPlayer>();
            for (int i = 0; i < count; i++)
                group.Add(NetPlayer.Read(reader, sender));
            _remotePlayers[sender] = group;
            RebuildRoster();
        }

        /// <summary>Change de circuit (roulette) : l'hôte le diffuse aussitôt pour que tous voient le même.</summary>
        public void SetLobbySeed(TrackSeed seed)
        {
            string code = seed.ToCode();
            // Setting the same circuit again sends nothing.
            if (code == LobbySeedCode) return;
            LobbySeedCode = code;
            if (IsHost) BroadcastRoster();
        }

        public void SetLobbyOptions(LobbyOptions options)
        {
            // Unchanged options are not broadcast again.
            if (options.Same(Options)) return;
            Options = options;
            if (IsHost) BroadcastRoster();
        }

        private Func<Loadout> _localLoadout;
        public System.Func<Loadout> LocalLoadout { get => _localLoadout; set => _localLoadout = value; }

        private Func<int, bool> _localReady;
        public Func<int, bool> LocalReady { get => _localReady; set => _localReady = value; }

        private NetPlayer Local(LocalPlayer player) => new NetPlayer(0, player.Slot, player.Participant.CarId,
            DisplayName(player), player.Participant.LiveryIndex, LocalLoadout?.Invoke() ?? player.Participant.Loadout,
            LocalReady?.Invoke(player.Slot) ?? false);

        private static string DisplayName(LocalPlayer player) => player.Participant.DisplayName;

        private void RebuildRoster()
        {
            if (!IsHost) return;
            _roster.Clear();
            foreach (var player in _localPlayers.Players.OrderBy(p => p.Slot))
                _roster.Add(Local(player));
            // L'ordre des clients est celui d'arrivée ; chaque groupe suit l'ordre de ses places.
            foreach (var clientId in _clients)
                if (_remotePlayers.TryGetValue(clientId, out var group))
                    foreach (var remote in group.OrderBy(p => p.Slot))
                        if (_roster.Count < 8) _roster.Add(remote);
            BroadcastRoster();
        }

        private void BroadcastRoster()
        {
            RosterChanged?.Invoke();
            // Local listeners are notified even with no clients connected; the network send
            // happens only on the host with clients.
            if (!IsHost || _clients.Count == 0) return;
            using var writer = new FastBufferWriter(512, Allocator.Temp, 8192);
            // A missing circuit is written as an empty string, and OnRoster turns the empty string
            // back into null.
            writer.WriteValueSafe(LobbySeedCode ?? "");
            writer.WriteValueSafe(InRace);
            Options.Write(writer);
            writer.WriteValueSafe((byte)_roster.Count);
            foreach (var player in _roster)
            {
                var copy = player;
                writer.WriteValueSafe(copy.ClientId);
                copy.Write(writer);
            }
            _manager.CustomMessagingManager.SendNamedMessage("rd.roster", _clients, writer,
                NetworkDelivery.ReliableSequenced);
        }

        private void OnRoster(ulong sender, FastBufferReader reader)
        {
            // Rosters from anyone but the host are ignored.
            if (sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out string seedCode);
            reader.ReadValueSafe(out bool race);
            Options = LobbyOptions.Read(reader);
            reader.ReadValueSafe(out byte count);
            _roster.Clear();
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out ulong clientId);
                _roster.Add(NetPlayer.Read(reader, clientId));
            }
            LobbySeedCode = string.IsNullOrEmpty(seedCode) ? null : seedCode;
            // A client learns the race state from the roster too, so a late roster keeps InRace in
            // step with the host.
            InRace = race;
            RosterChanged?.Invoke();
        }

        /// <summary>Noms des joueurs dans l'ordre des places, rendus distincts.</summary>
        public List<string> RosterNames()
            => PlayerNames.Distinct(_roster.Select((p, i) => p.Name == PlayerNames.Default(p.Slot) ? PlayerNames.Default(i) : p.Name).ToList());

        // ---------- Départ ----------

        /// <summary>
        /// L'hôte verrouille le départ : le <see cref="LobbySeedCode"/> choisi devient l'unique circuit de la partie.
        /// Remplit la grille (humains + bots), diffuse le tout, puis l'hôte lance aussi sa propre course.
        /// </summary>
        public RaceStartInfo StartRace(
            TrackSeed seed, int laps, float countdown, float finishTimeout, int gridSize, bool fillWithBots, bool items,
            RaceTuning tuning, ParticipantRegistry registry, Func<string, string> botCar, bool equalWeapons = true)
        {
            // Only the host may start a race; calling this on a client throws.
            if (!IsHost) throw new InvalidOperationException("Seul l'hôte lance la course.");
            // The roster is rebuilt first, so the grid uses the latest local players and ready
            // flags.
            RebuildRoster();
            // Remote humans and bots from a previous race are cleared before the new grid is
            // built.
            registry.RemoveAll(ParticipantKind.RemoteHuman);
            registry.RemoveAll(ParticipantKind.Bot);

            var info = new RaceStartInfo
            {
                SeedCode = seed.ToCode(),
                Laps = laps,
                CountdownSeconds = countdown,
                FinishTimeoutSeconds = finishTimeout,
                GridSize = gridSize,
                Items = items,
                Tuning = tuning,
            };
            // La grille affiche le nom de chacun, les doublons se lèvent uniquement ici, dans l'ordre des places.
            var names = RosterNames();
            for (int i = 0; i < _roster.Count; i++)
            {
                var player = _roster[i];
                // The host's players already exist in the registry as local participants; every
                // other client's player is added as a remote human.
                Participant entry = player.ClientId == NetworkManager.ServerClientId
                    ? registry.FindLocal(player.Slot)
                    : registry.AddRemoteHuman(player.ClientId, player.Slot, names[i], player.CarId);
                // A local slot with no registry participant is left off the grid.
                if (entry == null) continue;
                entry.DisplayName = names[i];
                entry.LiveryIndex = player.Livery;
                // Armes égales : chacun reçoit le chargement neutre, sinon le sien.
                entry.Loadout = equalWeapons ? Loadout.Neutral : player.Loadout;
                info.Grid.Add(RosterEntry.Of(entry, 0));
            }
            // Les bots suivent la même règle, ou un arsenal assorti à celui des joueurs.
            var botLoadout = equalWeapons ? Loadout.Neutral : BotArsenal.Matching(_roster.Select(p => p.Loadout));
            // Bots are picked from the track seed, so the same circuit gives the same bot line-up.
            var extras = BotRoster.Pick(seed.Seed, Math.Max(0, gridSize - info.Grid.Count), null);
            // Bots are added only while requested, the grid has room and the registry is not full.
            for (int i = 0; fillWithBots && i < extras.Count && info.Grid.Count < gridSize && !registry.IsFull; i++)
            {
                var bot = registry.AddBot(extras[i].Name, botCar(extras[i].CarId));
                bot.Loadout = botLoadout;   // la grille qu'on annonce doit correspondre à la simulation
                bot.LiveryIndex = extras[i].Livery;
                info.Grid.Add(RosterEntry.Of(bot, 0));
            }

            // InRace is set before the roster broadcast, so clients see the race state and new
            // connections are refused from now on.
            InRace = true;
            BroadcastRoster();
            using var writer = new FastBufferWriter(1024, Allocator.Temp, 16384);
            info.Write(writer);
            if (_clients.Count > 0)
                _manager.CustomMessagingManager.SendNamedMessage("rd.start", _clients, writer,
                    NetworkDelivery.ReliableFragmentedSequenced);
            return info;
        }

        private void OnStart(ulong sender, FastBufferReader reader)
        {
            if (sender != NetworkManager.ServerClientId) return;
            var info = RaceStartInfo.Read(reader);
            InRace = true;
            RaceStartReceived?.Invoke(info);
        }

        /// <summary>L'hôte ramène tout le monde au salon du même circuit.</summary>
        public void ReturnToLobby()
        {
            if (!IsHost) return;
            // InRace is cleared before the broadcast, so the roster that follows reopens the game
            // to new players.
            InRace = false;
            using var writer = new FastBufferWriter(8, Allocator.Temp);
            if (_clients.Count > 0)
                _manager.CustomMessagingManager.SendNamedMessage("rd.lobby", _clients, writer,
                    NetworkDelivery.ReliableSequenced);
            BroadcastRoster();
        }

        // ---------- Envoi (utilisé par NetRaceLink) ----------

        internal void Send(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery)
        {
            // Sending while offline or still connecting is silently skipped.
            if (!IsOnline) return;
            _manager.CustomMessagingManager.SendNamedMessage(name, clientId, writer, delivery);
        }

        internal void SendToClients(string name, FastBufferWriter writer, NetworkDelivery delivery)
        {
            if (!IsHost || _clients.Count == 0) return;
            _manager.CustomMessagingManager.SendNamedMessage(name, _clients, writer, delivery);
        }

        private void OnDestroy()
        {
            CloseSalon();
            if (_manager != null && _manager.IsListening) _manager.Shutdown();
        }
    }
}
