// Stands in for the UDP relay that RelayTunnel talks to. Each datagram opens with one byte:
// 1 Hello + 33-byte token (from the worker) → 2 Welcome, or 3 Refusal + reason (1 bad token,
// 2 expired token, 3 host gone, 4 game full); 4 KeepAlive, echoed; 5 Gone + channel, to the host
// when a player's side falls silent; 16 Data: from a player [16][payload] goes to the host as
// [16][channel][payload], and back the other way. Only 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZaltaRel.Online
{
    internal sealed class Relay : IDisposable
    {
        private const byte Hello = 1, Welcome = 2, Refusal = 3, KeepAlive = 4, Gone = 5, Data = 16;
        /// <summary>RelayTunnel keeps alive every 2 s and gives up after 12 s; a player's ticket
        /// must be used within a minute of the "rejoindre" that gave it.</summary>
        private static readonly TimeSpan Silence = TimeSpan.FromSeconds(15), TicketLife = TimeSpan.FromMinutes(1);

        private sealed class Ticket
        {
            public Salon Salon;
            public bool Host;
            public DateTime Issued;
            public EndPoint Bound;
        }

        private sealed class Peer
        {
            public Salon Salon;
            public bool Host;
            public byte Channel;
            public EndPoint End;
            public DateTime Heard;
        }

        private readonly object _gate;
        private readonly Socket _socket;
        private readonly Thread _thread;
        private volatile bool _stop;
        private readonly Dictionary<string, Ticket> _tickets = new Dictionary<string, Ticket>();
        private readonly Dictionary<EndPoint, Peer> _peers = new Dictionary<EndPoint, Peer>();

        public Relay(object gate, int port)
        {
            _gate = gate;
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            _thread = new Thread(Run) { IsBackground = true, Name = "Relais" };
            _thread.Start();
        }

        /// <summary>A new token for the host or a player of a salon: unpadded base64url of 33 bytes
        /// (one role byte, 32 random), as RelayTunnel.DecodeToken reads it.</summary>
        public string Token(Salon salon, bool host)
        {
            var bytes = new byte[33];
            System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
            bytes[0] = host ? (byte)1 : (byte)2;
            _tickets[Convert.ToHexString(bytes)] = new Ticket { Salon = salon, Host = host, Issued = DateTime.UtcNow };
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        /// <summary>The salon is closed: its players are told the host is gone, its tokens die.</summary>
        public void Forget(Salon salon)
        {
            HostGone(salon);
            foreach (var key in _tickets.Where(t => t.Value.Salon == salon).Select(t => t.Key).ToList())
                _tickets.Remove(key);
        }

        private void HostGone(Salon salon)
        {
            foreach (var peer in _peers.Values.Where(p => p.Salon == salon).ToList())
            {
                if (!peer.Host) Send(peer.End, Refusal, 3);
                _peers.Remove(peer.End);
            }
        }

        private void Run()
        {
            var buffer = new byte[2048];
            while (!_stop)
            {
                try
                {
                    if (_socket.Poll(200_000, SelectMode.SelectRead))
                    {
                        EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                        int length = _socket.ReceiveFrom(buffer, ref sender);
                        lock (_gate) if (length > 0) Receive(buffer, length, sender);
                    }
                    lock (_gate) Sweep();
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { return; }
            }
        }

        private void Receive(byte[] buffer, int length, EndPoint sender)
        {
            _peers.TryGetValue(sender, out var peer);
            if (peer != null) peer.Heard = DateTime.UtcNow;
            switch (buffer[0])
            {
                case Hello:
                    if (length == 34) Greet(Convert.ToHexString(buffer, 1, 33), sender);
                    break;
                case KeepAlive:
                    if (peer != null) Send(sender, KeepAlive);
                    break;
                case Data when peer != null && peer.Host:
                    // [16][channel][payload] → the player of that channel, as [16][payload].
                    var player = length > 2 ? _peers.Values.FirstOrDefault(p => p.Salon == peer.Salon && !p.Host && p.Channel == buffer[1]) : null;
                    if (player == null) break;
                    buffer[1] = Data;
                    _socket.SendTo(buffer, 1, length - 1, SocketFlags.None, player.End);
                    break;
                case Data when peer != null:
                    var host = _peers.Values.FirstOrDefault(p => p.Salon == peer.Salon && p.Host);
                    if (host == null || length < 2) break;
                    var packet = new byte[length + 1];
                    packet[0] = Data;
                    packet[1] = peer.Channel;
                    Buffer.BlockCopy(buffer, 1, packet, 2, length - 1);
                    _socket.SendTo(packet, host.End);
                    break;
            }
        }

        private void Greet(string key, EndPoint sender)
        {
            // Hello is repeated until Welcome arrives: an endpoint already in is welcomed again.
            if (_peers.ContainsKey(sender)) { Send(sender, Welcome); return; }
            if (!_tickets.TryGetValue(key, out var ticket) || (ticket.Bound != null && !ticket.Host))
            {
                Send(sender, Refusal, 1);
                return;
            }
            var salon = ticket.Salon;
            if (ticket.Host)
            {
                // A host that comes back from another port replaces its old end.
                foreach (var old in _peers.Values.Where(p => p.Salon == salon && p.Host).ToList()) _peers.Remove(old.End);
                _peers[sender] = new Peer { Salon = salon, Host = true, End = sender, Heard = DateTime.UtcNow };
                Send(sender, Welcome);
                return;
            }
            if (DateTime.UtcNow - ticket.Issued > TicketLife) { Send(sender, Refusal, 2); return; }
            if (!_peers.Values.Any(p => p.Salon == salon && p.Host)) { Send(sender, Refusal, 3); return; }
            var used = _peers.Values.Where(p => p.Salon == salon && !p.Host).Select(p => p.Channel).ToHashSet();
            // One channel per player's device; the host holds one of the places.
            if (used.Count >= salon.Places - 1) { Send(sender, Refusal, 4); return; }
            byte channel = 0;
            while (used.Contains(channel)) channel++;
            ticket.Bound = sender;
            _peers[sender] = new Peer { Salon = salon, Channel = channel, End = sender, Heard = DateTime.UtcNow };
            Send(sender, Welcome);
        }

        private void Sweep()
        {
            var now = DateTime.UtcNow;
            foreach (var peer in _peers.Values.Where(p => now - p.Heard > Silence).ToList())
            {
                if (peer.Host) { HostGone(peer.Salon); continue; }
                _peers.Remove(peer.End);
                var host = _peers.Values.FirstOrDefault(p => p.Salon == peer.Salon && p.Host);
                if (host != null) Send(host.End, Gone, peer.Channel);
            }
        }

        private void Send(EndPoint to, params byte[] datagram)
        {
            try { _socket.SendTo(datagram, to); } catch (SocketException) { }
        }

        public void Dispose()
        {
            _stop = true;
            _socket.Close();
            _thread.Join(1000);
        }
    }
}
