// Stand-in for the Netcode for GameObjects package (Unity.Netcode), its Unity Transport
// (Unity.Netcode.Transports.UTP) and the Allocator of Unity.Collections, written from the game's
// callers. Netcode is a package, not the engine, so this does the real work between processes:
// connection approval, connect/disconnect callbacks, named messages and a shared server time, in
// UDP datagrams on 127.0.0.1 (UDP, so that RelayTunnel can carry them). Reliable messages are
// numbered, acknowledged, resent and delivered in order, cut in 1 KiB pieces; an unreliable one
// older than the last received is dropped. No other thread: NetworkManager.Update reads the
// socket each frame, so every callback comes on the main thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { UnreliableSequenced, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>The bytes and position behind a writer or reader. Writers and readers are structs
    /// passed by value: every copy shares this, and goes on where the last one stopped.</summary>
    internal sealed class FastBuffer
    {
        public byte[] Data;
        public int Position, Length, Max;

        public Span<byte> Take(int count, bool writing)
        {
            int end = Position + count;
            if (count < 0 || end > (writing ? Max : Length))
                throw new OverflowException(writing ? "Writing past the end of the buffer" : "Reading past the end of the buffer");
            if (end > Data.Length) Array.Resize(ref Data, Math.Min(Max, Math.Max(end, Data.Length * 2)));
            var span = Data.AsSpan(Position, count);
            Position = end;
            if (writing) Length = Math.Max(Length, end);
            return span;
        }
    }

    /// <summary>Values are written as their bytes in memory (little-endian), strings as an int
    /// byte count and UTF-8. Writing past maxSize (or size, without one) throws.</summary>
    public struct FastBufferWriter : IDisposable
    {
        private readonly FastBuffer _buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            // The allocator is ignored and the bytes live in a managed array, so Dispose frees
            // nothing and a disposed writer still works; in Netcode the writer holds native memory
            // that Dispose releases.
            _buffer = new FastBuffer { Data = new byte[size], Max = Math.Max(size, maxSize) };
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
            => MemoryMarshal.Write(_buffer.Take(Unsafe.SizeOf<T>(), true), in value);

        public void WriteValueSafe(string s)
        {
            // Netcode writes a string as a uint character count followed by UTF-16 characters (one
            // byte each with oneByteChars), so this form only round-trips with the reader in this
            // file.
            var bytes = Encoding.UTF8.GetBytes(s ?? "");
            WriteValueSafe(bytes.Length);
            bytes.CopyTo(_buffer.Take(bytes.Length, true));
        }

        internal void WriteBytes(byte[] bytes, int offset = 0) => bytes.AsSpan(offset).CopyTo(_buffer.Take(bytes.Length - offset, true));
        internal byte[] ToArray() => _buffer.Data.AsSpan(0, _buffer.Length).ToArray();

        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly FastBuffer _buffer;

        public FastBufferReader(byte[] buffer, Allocator allocator) : this(buffer, 0) { }

        internal FastBufferReader(byte[] data, int offset)
        {
            var bytes = data.AsSpan(offset).ToArray();
            _buffer = new FastBuffer { Data = bytes, Length = bytes.Length, Max = bytes.Length };
        }

        public int Length => _buffer.Length;
        public int Position => _buffer.Position;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
            => value = MemoryMarshal.Read<T>(_buffer.Take(Unsafe.SizeOf<T>(), false));

        public void ReadValueSafe(out string s)
        {
            ReadValueSafe(out int length);
            s = Encoding.UTF8.GetString(_buffer.Take(length, false));
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
            => _buffer.Take(size, false).CopyTo(value.AsSpan(offset));

        public void Dispose() { }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => _manager.SendNamed(messageName, clientId, messageStream.ToArray(), networkDelivery);

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            var body = messageStream.ToArray();
            foreach (var clientId in clientIds) _manager.SendNamed(messageName, clientId, body, networkDelivery);
        }

        /// <summary>The reader lives only for the handler's call, as in Netcode.</summary>
        internal void Receive(string name, ulong sender, byte[] data, int offset)
        {
            if (!_handlers.TryGetValue(name, out var handler)) return;
            using var reader = new FastBufferReader(data, offset);
            handler(sender, reader);
        }
    }

    public readonly struct NetworkTime
    {
        public double Time { get; }
        internal NetworkTime(double time) { Time = time; }
    }

    public abstract class NetworkTransport : MonoBehaviour { }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool ConnectionApproval;
        /// <summary>
        /// Never read here, so no scene is synchronised between host and clients; Netcode's scene
        /// management loads the host's scenes on clients when this is true.
        /// </summary>
        public bool EnableSceneManagement = true;
        public uint TickRate = 30;
        public byte[] ConnectionData = new byte[0];
    }

    /// <summary>One host (server and client 0) or one client. Messages in each transport
    /// message open with a byte: 1 connection request (+ payload), 2 approved (+ client id, server
    /// time), 3 named message (+ name, body), 4 time asked (+ client time), 5 time told (+ client
    /// time, server time). A refusal is the transport's disconnect with the reason.</summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private const byte Request = 1, Approval = 2, Named = 3, TimeAsked = 4, TimeTold = 5;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            /// <summary>
            /// Never read here, so no player object is spawned; Netcode spawns the configured
            /// player prefab for an approved client when this is true.
            /// </summary>
            public bool CreatePlayerObject;
            public string Reason;
        }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action OnServerStarted, OnClientStarted, OnTransportFailure;
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>The host's reason for the last disconnection of this client ("" for none).</summary>
        public string DisconnectReason { get; private set; } = "";
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>Seconds since the host started; a client adds the offset measured each second.</summary>
        public NetworkTime ServerTime => new NetworkTime(IsServer ? Clock - _startedAt : Clock + _offset);

        /// <summary>The frames' unscaled clock, as Netcode's time goes on with them (a test running
        /// frames faster than real time keeps host and client in step).</summary>
        private static double Clock => Time.unscaledTime;
        private UnityTransport Transport => NetworkConfig?.NetworkTransport as UnityTransport;
        private readonly HashSet<ulong> _approved = new HashSet<ulong>();
        private readonly List<(string name, byte[] body)> _toSelf = new List<(string, byte[])>();
        private double _startedAt, _offset, _askedAt;
        private bool _connected;

        public bool StartHost()
        {
            if (IsListening || Transport == null || !Transport.StartServer()) return false;
            Begin(true);
            OnServerStarted?.Invoke();
            // The host's own connection goes through approval like the others.
            if (!Approve(ServerClientId, NetworkConfig.ConnectionData).Approved)
            {
                Shutdown();
                return false;
            }
            OnClientStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening || Transport == null || !Transport.StartClient()) return false;
            Begin(false);
            OnClientStarted?.Invoke();
            return true;
        }

        private void Begin(bool server)
        {
            IsListening = true;
            IsServer = server;
            LocalClientId = 0;
            DisconnectReason = "";
            CustomMessagingManager = new CustomMessagingManager(this);
            _startedAt = Clock;
            _offset = 0;
            _connected = false;
        }

        /// <summary>Tells the other ends and closes at once; no callback is raised here.</summary>
        public void Shutdown()
        {
            if (!IsListening) return;
            // ShutdownInProgress is true only within this call, so no caller ever sees it set; in
            // Netcode it stays true until the shutdown completes later in the frame.
            ShutdownInProgress = true;
            Transport?.Shutdown();
            IsListening = IsServer = _connected = false;
            _approved.Clear();
            _toSelf.Clear();
            ShutdownInProgress = false;
        }

        private void OnDestroy() => Shutdown();

        private void Update()
        {
            if (!IsListening) return;
            Transport.Poll(OnTransport);
            // What the host sends to itself comes back here, like the others' messages.
            while (IsListening && _toSelf.Count > 0)
            {
                var (name, body) = _toSelf[0];
                _toSelf.RemoveAt(0);
                CustomMessagingManager.Receive(name, ServerClientId, body, 0);
            }
            if (IsListening && _connected && !IsServer && Clock - _askedAt >= 1)
            {
                _askedAt = Clock;
                Transport.Send(ServerClientId, Frame(TimeAsked, w => w.WriteValueSafe(Clock)), false);
            }
        }

        private static byte[] Frame(byte kind, Action<FastBufferWriter> body)
        {
            var writer = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
            writer.WriteValueSafe(kind);
            body(writer);
            return writer.ToArray();
        }

        private ConnectionApprovalResponse Approve(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = !NetworkConfig.ConnectionApproval || ConnectionApprovalCallback == null };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
                ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = payload, ClientNetworkId = clientId }, response);
            return response;
        }

        internal void SendNamed(string name, ulong clientId, byte[] body, NetworkDelivery delivery)
        {
            if (!IsListening) return;
            if (IsServer && clientId == ServerClientId) { _toSelf.Add((name, body)); return; }
            // A client speaks only to the host; the host only to approved clients.
            if (IsServer ? !_approved.Contains(clientId) : clientId != ServerClientId || !_connected) return;
            Transport.Send(clientId, Frame(Named, w => { w.WriteValueSafe(name); w.WriteBytes(body); }),
                delivery != NetworkDelivery.UnreliableSequenced);
        }

        private void OnTransport(UnityTransport.Event kind, ulong clientId, byte[] data)
        {
            switch (kind)
            {
                case UnityTransport.Event.Connected:
                    // The host waits for the request; the client sends it with its payload.
                    if (!IsServer)
                        Transport.Send(ServerClientId, Frame(Request, w => w.WriteBytes(NetworkConfig.ConnectionData ?? new byte[0])), true);
                    break;
                case UnityTransport.Event.Disconnected:
                    if (IsServer)
                    {
                        if (_approved.Remove(clientId)) OnClientDisconnectCallback?.Invoke(clientId);
                        break;
                    }
                    DisconnectReason = data == null ? "" : Encoding.UTF8.GetString(data);
                    ulong self = LocalClientId;
                    Shutdown();
                    OnClientDisconnectCallback?.Invoke(self);
                    break;
                case UnityTransport.Event.Failed:
                    Shutdown();
                    OnTransportFailure?.Invoke();
                    break;
                case UnityTransport.Event.Data:
                    Receive(clientId, data);
                    break;
            }
        }

        private void Receive(ulong sender, byte[] data)
        {
            var reader = new FastBufferReader(data, 0);
            reader.ReadValueSafe(out byte kind);
            switch (kind)
            {
                case Request when IsServer && !_approved.Contains(sender):
                    var payload = new byte[data.Length - 1];
                    Array.Copy(data, 1, payload, 0, payload.Length);
                    var response = Approve(sender, payload);
                    if (!response.Approved)
                    {
                        Transport.Disconnect(sender, response.Reason ?? "");
                        break;
                    }
                    _approved.Add(sender);
                    Transport.Send(sender, Frame(Approval, w => { w.WriteValueSafe(sender); w.WriteValueSafe(ServerTime.Time); }), true);
                    OnClientConnectedCallback?.Invoke(sender);
                    break;
                case Approval when !IsServer && !_connected:
                    reader.ReadValueSafe(out ulong clientId);
                    reader.ReadValueSafe(out double serverTime);
                    LocalClientId = clientId;
                    _offset = serverTime - Clock;
                    _connected = true;
                    OnClientConnectedCallback?.Invoke(clientId);
                    break;
                case Named when IsServer ? _approved.Contains(sender) : _connected:
                    reader.ReadValueSafe(out string name);
                    CustomMessagingManager.Receive(name, sender, data, reader.Position);
                    break;
                case TimeAsked when IsServer:
                    reader.ReadValueSafe(out double asked);
                    Transport.Send(sender, Frame(TimeTold, w => { w.WriteValueSafe(asked); w.WriteValueSafe(ServerTime.Time); }), false);
                    break;
                case TimeTold when !IsServer:
                    reader.ReadValueSafe(out double sent);
                    reader.ReadValueSafe(out double told);
                    // Half the round trip has passed since the host read its clock.
                    _offset = told + (Clock - sent) / 2 - Clock;
                    break;
            }
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>Datagrams open with a byte: 1 connect (repeated until 2 accept), 3 reliable piece
    /// (+ uint number, 1 if more pieces follow, bytes), 4 acknowledgement (+ number), 5 unreliable
    /// (+ uint number, bytes), 6 keep-alive, 7 goodbye (+ UTF-8 reason). A host listens on
    /// 127.0.0.1 only, whatever listen address it is given: nothing here leaves this machine.</summary>
    public class UnityTransport : NetworkTransport
    {
        internal enum Event { Connected, Data, Disconnected, Failed }

        private const byte Connect = 1, Accept = 2, Reliable = 3, Ack = 4, Unreliable = 5, KeepAlive = 6, Bye = 7;
        private const int Piece = 1024;
        /// <summary>Seconds.</summary>
        private const double ResendEvery = 0.2, KeepAliveEvery = 1, ConnectEvery = 0.5, Timeout = 10;

        private sealed class Link
        {
            public ulong Id;
            public EndPoint End;
            public bool Open;
            public uint NextOut, NextIn, UnreliableOut, UnreliableIn;
            /// <summary>
            /// Nothing bounds the number of unacknowledged pieces here; Unity Transport's reliable
            /// pipeline keeps only a fixed window of packets in flight and refuses sends beyond it.
            /// </summary>
            public readonly SortedDictionary<uint, byte[]> Unacked = new SortedDictionary<uint, byte[]>();
            public readonly Dictionary<uint, byte[]> Early = new Dictionary<uint, byte[]>();
            public readonly MemoryStream Pieces = new MemoryStream();
            public double StartedAt, HeardAt, SentAt, ResentAt;
        }

        private static readonly Stopwatch Watch = Stopwatch.StartNew();
        private static double Now => Watch.Elapsed.TotalSeconds;

        private string _address = "127.0.0.1";
        private ushort _port = 7777;
        private Socket _socket;
        private bool _server;
        private ulong _nextId;
        private readonly Dictionary<EndPoint, Link> _links = new Dictionary<EndPoint, Link>();
        private readonly byte[] _received = new byte[2048];

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            _address = ipv4Address;
            _port = port;
        }

        internal bool StartServer()
        {
            if (!Open(new IPEndPoint(IPAddress.Loopback, _port))) return false;
            _server = true;
            _nextId = 1;
            return true;
        }

        internal bool StartClient()
        {
            if (!IPAddress.TryParse(_address, out var address) || address.AddressFamily != AddressFamily.InterNetwork) return false;
            if (!Open(new IPEndPoint(IPAddress.IsLoopback(address) ? IPAddress.Loopback : IPAddress.Any, 0))) return false;
            _server = false;
            var server = new IPEndPoint(address, _port);
            _links[server] = new Link { Id = 0, End = server, StartedAt = Now };
            return true;
        }

        private bool Open(IPEndPoint bind)
        {
            Shutdown();
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true };
            try { _socket.Bind(bind); }
            catch (SocketException e)
            {
                UnityEngine.Debug.LogWarning("Transport : " + bind + " indisponible (" + e.SocketErrorCode + ")");
                _socket.Close();
                _socket = null;
                return false;
            }
            return true;
        }

        internal void Shutdown()
        {
            if (_socket == null) return;
            foreach (var link in _links.Values) if (link.Open) Raw(link, new[] { Bye });
            _links.Clear();
            _socket.Close();
            _socket = null;
        }

        /// <summary>The host drops one client, telling it why.</summary>
        internal void Disconnect(ulong id, string reason)
        {
            var link = Find(id);
            if (link == null) return;
            var bye = new byte[1 + Encoding.UTF8.GetByteCount(reason)];
            bye[0] = Bye;
            Encoding.UTF8.GetBytes(reason, 0, reason.Length, bye, 1);
            Raw(link, bye);
            _links.Remove(link.End);
        }

        private Link Find(ulong id)
        {
            foreach (var link in _links.Values) if (link.Id == id && link.Open) return link;
            return null;
        }

        internal void Send(ulong id, byte[] message, bool reliable)
        {
            var link = Find(id);
            if (link == null) return;
            if (!reliable && message.Length <= Piece)
            {
                var datagram = new byte[5 + message.Length];
                datagram[0] = Unreliable;
                BitConverter.TryWriteBytes(datagram.AsSpan(1), link.UnreliableOut++);
                message.CopyTo(datagram, 5);
                Raw(link, datagram);
                return;
            }
            // Longer unreliable messages go reliable: pieces of a lost one would be of no use.
            for (int at = 0; ; at += Piece)
            {
                int count = Math.Min(Piece, message.Length - at);
                var datagram = new byte[6 + count];
                datagram[0] = Reliable;
                BitConverter.TryWriteBytes(datagram.AsSpan(1), link.NextOut);
                datagram[5] = (byte)(at + count < message.Length ? 1 : 0);
                Array.Copy(message, at, datagram, 6, count);
                link.Unacked[link.NextOut++] = datagram;
                Raw(link, datagram);
                if (datagram[5] == 0) break;
            }
        }

        private void Raw(Link link, byte[] datagram)
        {
            link.SentAt = Now;
            try { _socket.SendTo(datagram, link.End); }
            catch (SocketException) { }   // UDP: as good as lost
        }

        /// <summary>Reads what arrived and keeps the links alive; events go to the caller at once.
        /// A callback may shut the transport down, so each step checks the socket is still ours.</summary>
        internal void Poll(Action<Event, ulong, byte[]> on)
        {
            var socket = _socket;
            try
            {
                while (socket == _socket && socket.Available > 0)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length = socket.ReceiveFrom(_received, ref from);
                    if (length > 0) Receive(from, length, on);
                }
            }
            catch (SocketException e) when (e.SocketErrorCode != SocketError.ConnectionReset)
            {
                if (socket == _socket) on(Event.Failed, 0, null);
                return;
            }
            catch (SocketException) { }
            double now = Now;
            foreach (var link in new List<Link>(_links.Values))
            {
                if (socket != _socket) return;
                if (!link.Open)
                {
                    if (now - link.StartedAt > Timeout) { _links.Remove(link.End); on(Event.Disconnected, link.Id, null); }
                    else if (now - link.SentAt >= ConnectEvery) Raw(link, new[] { Connect });
                    continue;
                }
                if (now - link.HeardAt > Timeout) { _links.Remove(link.End); on(Event.Disconnected, link.Id, null); continue; }
                if (link.Unacked.Count > 0 && now - link.ResentAt >= ResendEvery)
                {
                    link.ResentAt = now;
                    foreach (var datagram in link.Unacked.Values) Raw(link, datagram);
                }
                if (now - link.SentAt >= KeepAliveEvery) Raw(link, new[] { KeepAlive });
            }
        }

        private void Receive(EndPoint from, int length, Action<Event, ulong, byte[]> on)
        {
            var socket = _socket;
            byte kind = _received[0];
            if (!_links.TryGetValue(from, out var link))
            {
                // Only a host takes new ends, and only when they ask to connect.
                if (!_server || kind != Connect) return;
                _links[from] = link = new Link { Id = _nextId++, End = from, Open = true, HeardAt = Now };
                Raw(link, new[] { Accept });
                on(Event.Connected, link.Id, null);
                return;
            }
            link.HeardAt = Now;
            switch (kind)
            {
                case Connect when _server:
                    Raw(link, new[] { Accept });
                    break;
                case Accept when !link.Open:
                    link.Open = true;
                    on(Event.Connected, link.Id, null);
                    break;
                case Ack when length >= 5:
                    link.Unacked.Remove(BitConverter.ToUInt32(_received, 1));
                    break;
                case Unreliable when length >= 5:
                    uint number = BitConverter.ToUInt32(_received, 1);
                    if (number < link.UnreliableIn) break;
                    link.UnreliableIn = number + 1;
                    on(Event.Data, link.Id, _received.AsSpan(5, length - 5).ToArray());
                    break;
                case Reliable when length >= 6:
                    uint sequence = BitConverter.ToUInt32(_received, 1);
                    var ack = new byte[5];
                    ack[0] = Ack;
                    Array.Copy(_received, 1, ack, 1, 4);
                    Raw(link, ack);
                    if (sequence < link.NextIn || link.Early.ContainsKey(sequence)) break;
                    link.Early[sequence] = _received.AsSpan(5, length - 5).ToArray();
                    // In order: pieces are joined until one says no more follow.
                    while (link.Early.Remove(link.NextIn, out var piece))
                    {
                        link.NextIn++;
                        link.Pieces.Write(piece, 1, piece.Length - 1);
                        if (piece[0] != 0) continue;
                        var message = link.Pieces.ToArray();
                        link.Pieces.SetLength(0);
                        on(Event.Data, link.Id, message);
                        if (socket != _socket || !_links.ContainsKey(from)) return;
                    }
                    break;
                case Bye:
                    _links.Remove(from);
                    on(Event.Disconnected, link.Id, _received.AsSpan(1, length - 1).ToArray());
                    break;
            }
        }
    }
}
