/*
 * A background thread started by the constructor does all socket work. It resolves the relay,
 * greets it until welcomed or timed out, then keeps the link alive and moves datagrams between the
 * relay and the local loopback sockets. Other threads only read the volatile state and error, or
 * call Dispose. Dispose sets the stop flag before closing the sockets, so the loop exits quietly.
 * Host datagrams carry a channel byte after the type byte; client datagrams do not.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZaltaRel.Net
{
    /// <summary>
    /// Un tunnel UDP vers le relais : chaque côté s'y annonce avec le jeton
    /// obtenu auprès du worker, puis le relais recopie les paquets d'un côté
    /// à l'autre (protocole : 1 octet en tête du datagramme).
    /// Côté client, le transport parle à un serveur local du tunnel sur un
    /// port loopback ; côté hôte, chaque canal annoncé par le relais obtient
    /// son propre socket vers le vrai serveur.
    /// </summary>
    public sealed class RelayTunnel : IDisposable
    {
        /// <summary>
        /// Opening is only another name for Connecting, so the two compare equal. Refused and Lost
        /// are final, because the loop ends on either one.
        /// </summary>
        public enum State { Connecting, Ready, Refused, Lost, Opening = Connecting }

        /// <summary>
        /// First byte of every relay datagram. Hello carries the 33-byte token after it, KeepAlive
        /// is sent alone, and Refusal and Gone may carry a reason byte or a channel byte.
        /// </summary>
        private const byte Hello = 1, Welcome = 2, Refusal = 3, KeepAlive = 4, Gone = 5, Data = 16;
        /// <summary>
        /// Seconds on the thread's own stopwatch: greet twice a second for up to 10 s, then ping
        /// every 2 s, and give up after 12 s with no datagram from the relay.
        /// </summary>
        private const float HelloEvery = .5f, KeepAliveEvery = 2f, ConnectTimeout = 10f, SilenceTimeout = 12f;

        private readonly bool _host;
        private readonly byte[] _token;
        private readonly string _relay;
        private readonly IPEndPoint _server;
        private readonly Socket _local;
        private Socket _socket;
        /// <summary>
        /// Host only: one loopback socket per relay channel, so the server sees each remote peer as
        /// a separate sender.
        /// </summary>
        private readonly Dictionary<byte, Socket> _slots = new Dictionary<byte, Socket>();
        private readonly Thread _thread;
        /// <summary>
        /// Client only: the last address the transport sent from. Relay data is dropped until it is
        /// known.
        /// </summary>
        private EndPoint _transportEnd;
        private volatile State _state = State.Connecting;
        private volatile bool _stop;

        /// <summary>Port loopback du serveur local du tunnel, côté client (0 pour l'hôte).</summary>
        public ushort LocalPort { get; }
        public State Current => _state;
        private volatile string _error = "";
        public string Error => _error;

        public static RelayTunnel Host(string relay, string token, ushort serverPort) =>
            new RelayTunnel(true, relay, token, serverPort);

        public static RelayTunnel Client(string relay, string token) =>
            new RelayTunnel(false, relay, token, 0);

        private RelayTunnel(bool host, string relay, string token, ushort serverPort)
        {
            _host = host;
            _relay = relay;
            // Decoding here makes a bad token fail the factory call at once, rather than later on
            // the background thread.
            _token = DecodeToken(token) ?? throw new ArgumentException("jeton du relais illisible");
            if (host)
            {
                _server = new IPEndPoint(IPAddress.Loopback, serverPort);
            }
            else
            {
                // Binding to port 0 lets the system pick a free loopback port, which is read back
                // into LocalPort for the transport to target.
                _local = UdpSocket(new IPEndPoint(IPAddress.Loopback, 0));
                LocalPort = (ushort)((IPEndPoint)_local.LocalEndPoint).Port;
            }
            _thread = new Thread(Run) { IsBackground = true, Name = host ? "Relais (hôte)" : "Relais (client)" };
            _thread.Start();
        }

        /// <summary>Base64 url-safe du worker (sans remplissage) → octets ; null s'il est illisible.</summary>
        public static byte[] DecodeToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            var standard = token.Replace('-', '+').Replace('_', '/');
            // Restores padding: a 43-character token gives 43 % 4 = 3, so one '=' is added; a
            // 44-character token needs none.
            standard += new string('=', (4 - standard.Length % 4) % 4);
            try
            {
                var bytes = Convert.FromBase64String(standard);
                // Only 33 bytes are accepted; 44 unpadded characters decode to exactly that.
                return bytes.Length == 1 + 32 ? bytes : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>« hôte:port » du relais (nom ou IP) → point distant.</summary>
        public static IPEndPoint Resolve(string relay)
        {
            // Exactly one colon is expected, so text with no port or with extra colons is
            // rejected.
            var parts = (relay ?? "").Trim().Split(':');
            if (parts.Length != 2 || !ushort.TryParse(parts[1], out var port))
                throw new FormatException("adresse du relais illisible : " + relay);
            // A name goes through a blocking DNS lookup that keeps the first IPv4 address, since
            // the sockets are IPv4 only.
            if (!IPAddress.TryParse(parts[0], out var address))
                address = Dns.GetHostAddresses(parts[0])
                              .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                          ?? throw new SocketException(11001); // résolution impossible
            return new IPEndPoint(address, port);
        }

        private static Socket UdpSocket(IPEndPoint bind)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try { socket.IOControl(-1744830452, new byte[4], null); } catch (Exception) { } // ne pas remonter les ICMP « port unreachable » en erreurs sous Windows
            socket.Bind(bind);
            return socket;
        }

        private void Run()
        {
            var buffer = new byte[2048];
            var packet = new byte[2048];
            var clock = Stopwatch.StartNew();
            float Now() => (float)clock.Elapsed.TotalSeconds;
            try
            {
                var relay = Resolve(_relay);
                _socket = UdpSocket(new IPEndPoint(IPAddress.Any, 0));
                var hello = new byte[1 + _token.Length];
                hello[0] = Hello;
                Buffer.BlockCopy(_token, 0, hello, 1, _token.Length);

                // Starting in the past sends the first Hello on the first pass. lastHeard only
                // matters after a Welcome, and the Welcome refreshes it.
                var lastSent = -10f;
                var lastHeard = 0f;
                var connectStart = Now();
                while (!_stop)
                {
                    var now = Now();
                    if (_state == State.Connecting)
                    {
                        if (now - connectStart > ConnectTimeout)
                            throw new TimeoutException("relais injoignable (port UDP fermé ?)");
                        if (now - lastSent >= HelloEvery) { _socket.SendTo(hello, relay); lastSent = now; }
                    }
                    else
                    {
                        if (now - lastHeard > SilenceTimeout)
                            throw new TimeoutException("le relais ne répond plus");
                        if (now - lastSent >= KeepAliveEvery) { _socket.SendTo(new byte[] { KeepAlive }, relay); lastSent = now; }
                    }

                    // Rebuilt on every pass, because Select removes the sockets with nothing to
                    // read and channel sockets come and go.
                    var sockets = new List<Socket> { _socket };
                    if (_local != null) sockets.Add(_local);
                    sockets.AddRange(_slots.Values);
                    // Waits at most 50 ms, which also paces the timers above. Afterwards the list
                    // holds only the readable sockets.
                    Socket.Select(sockets, null, null, 50_000); // 50 ms
                    foreach (var socket in sockets)
                    {
                        EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                        int length;
                        // Receive errors on one socket are skipped. A socket closed by Gone or
                        // Dispose shows up as ObjectDisposedException.
                        try { length = socket.ReceiveFrom(buffer, ref sender); }
                        catch (SocketException) { continue; }
                        catch (ObjectDisposedException) { continue; }
                        if (length <= 0) continue;

                        // Any datagram from the relay, whatever its type, counts as a sign of
                        // life.
                        if (socket == _socket) { lastHeard = now; FromRelay(buffer, length); continue; }
                        if (socket == _local)
                        {
                            // Le transport parle en clair : le paquet entier, sans l'octet du canal.
                            _transportEnd = sender;
                            // Traffic before the Welcome is dropped, but the sender is already
                            // recorded so that replies can reach it later.
                            if (_state != State.Ready) continue;
                            packet[0] = Data;
                            Buffer.BlockCopy(buffer, 0, packet, 1, length);
                            // Client packets have no channel byte: 100 bytes from the transport
                            // leave as 101 bytes, with the type first.
                            _socket.SendTo(packet, 0, length + 1, SocketFlags.None, relay);
                            lastSent = now;
                            continue;
                        }
                        // Réponse du vrai serveur sur un canal : elle repart vers le relais, précédée de l'octet du canal.
                        var slot = _slots.First(pair => pair.Value == socket).Key;
                        packet[0] = Data;
                        packet[1] = slot;
                        Buffer.BlockCopy(buffer, 0, packet, 2, length);
                        // For example, 50 bytes from the server on channel 3 leave as 52 bytes:
                        // Data, then 3, then the payload.
                        _socket.SendTo(packet, 0, length + 2, SocketFlags.None, relay);
                        lastSent = now;
                    }

                    // A refusal ends the loop without throwing, so the state stays Refused instead
                    // of becoming Lost.
                    if (_state == State.Refused) break;
                }
            }
            catch (Exception exception) when (!_stop)
            {
                // The filter routes failures here only while running. Once Dispose has set the
                // stop flag, the exceptions caused by closing sockets fall to the silent branch.
                _error = exception is SocketException s ? $"relais injoignable ({s.SocketErrorCode})" : exception.Message;
                _state = State.Lost;
            }
            catch (Exception)
            {
                // arrêt volontaire : les sockets ont été fermés
            }
        }

        /// <summary>
        /// Runs on the tunnel thread for each relay datagram and dispatches on its first byte;
        /// unknown types are ignored.
        /// </summary>
        private void FromRelay(byte[] buffer, int length)
        {
            switch (buffer[0])
            {
                case Welcome:
                    // Repeated Welcomes have no further effect, since only Connecting moves to
                    // Ready.
                    if (_state == State.Connecting) _state = State.Ready;
                    break;
                case Refusal:
                    _error = length > 1 ? RefusalText(buffer[1]) : "refusé par le relais";
                    _state = State.Refused;
                    break;
                case Gone:
                    // Le pair de ce canal est parti : on ferme le socket associé.
                    if (_host && length > 1 && _slots.TryGetValue(buffer[1], out var slot))
                    {
                        slot.Close();
                        // Removing the entry lets later data on the same channel number open a
                        // fresh socket.
                        _slots.Remove(buffer[1]);
                    }
                    break;
                case Data:
                    if (_host)
                    {
                        // A host packet needs the type byte, the channel byte and at least one
                        // payload byte.
                        if (length <= 2) break;
                        var channel = buffer[1];
                        if (!_slots.TryGetValue(channel, out var local))
                            _slots[channel] = local = UdpSocket(new IPEndPoint(IPAddress.Loopback, 0));
                        local.SendTo(buffer, 2, length - 2, SocketFlags.None, _server);
                    }
                    else
                    {
                        // Nothing can be delivered until the transport has sent at least one
                        // datagram to the local port.
                        if (length <= 1 || _transportEnd == null) break;
                        _local.SendTo(buffer, 1, length - 1, SocketFlags.None, _transportEnd);
                    }
                    break;
            }
        }

        private static string RefusalText(byte reason)
        {
            switch (reason)
            {
                case 1: return "jeton du relais refusé";
                case 2: return "jeton du relais périmé : rejoins à nouveau";
                case 3: return "l'hôte n'est plus là";
                case 4: return "partie complète";
                case 5: return "relais saturé : réessaie plus tard";
                default: return "refusé par le relais";
            }
        }

        public void Dispose()
        {
            // Set before closing, so the thread's exception filter treats the resulting errors as
            // a stop rather than a loss.
            _stop = true;
            try { _socket?.Close(); } catch (Exception) { }
            try { _local?.Close(); } catch (Exception) { }
            // Waits at most half a second; the 50 ms Select timeout normally lets the loop notice
            // the flag well within that. Channel sockets are closed only afterwards.
            if (_thread.IsAlive) _thread.Join(500);
            foreach (var slot in _slots.Values)
                try { slot.Close(); } catch (Exception) { }
            _slots.Clear();
        }
    }
}
