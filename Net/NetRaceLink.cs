/*
 * Links a race director to a network session so that a host and its clients run one shared race.
 * The host simulates every car not owned by a client and takes the client cars' states, fire
 * presses and look-back flags from the network. It relays those states to the other clients and is
 * the only side that broadcasts item events, combat state, effects and results. A client simulates
 * only its local cars and replays the others from buffered snapshots sampled at a clock that is
 * kept close to server time. Named messages reach OnRaceMessage and go to decoders that read
 * fields in the same order the senders wrote them, so a change to any writer needs the same change
 * in its reader. Create comes first and Attach second; FixedUpdate then runs the start signals and
 * the periodic sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaRel.Core;
using ZaltaRel.Players;
using ZaltaRel.Race;
using ZaltaRel.Weapons;
using Unity.Mathematics;
using Unity.Netcode;
using UnityEngine;

namespace ZaltaRel.Net
{
    /// <summary>
    /// Raccord entre le <see cref="RaceDirector"/> et le réseau :
    ///
    ///  - l'hôte simule toutes les voitures sauf celles des clients, dont il reçoit les commandes ;
    ///  - un client simule uniquement SES voitures. Les autres sont rejouées à partir des états
    ///    reçus (interpolation entre deux instantanés).
    ///
    /// Départ en 3 temps : les clients signalent leur chargement terminé, l'hôte envoie un
    /// instant de départ absolu (temps serveur, 400 ms plus tard), puis chacun lance le
    /// compte à rebours à cet instant.
    /// </summary>
    /// <remarks>
    /// Les voitures partent toutes les <see cref="SendEveryTicks"/> ticks, l'état de combat
    /// toutes les <see cref="CombatEveryTicks"/> ticks.
    /// </remarks>
    [DefaultExecutionOrder(-50)]
    public sealed class NetRaceLink : MonoBehaviour, IRaceLink, IRaceMessages
    {
        /// <summary>
        /// Cars are sent on every second fixed tick. The same value times the fixed step sets the
        /// spacing of each snapshot buffer: with a 0.02 s step, a state goes out every 0.04 s.
        /// </summary>
        private const int SendEveryTicks = 2;
        /// <summary>
        /// Seconds added to the host clock when the start time is chosen, so the go message can
        /// reach clients before that moment comes.
        /// </summary>
        private const float GoDelay = 0.4f;
        /// <summary>
        /// Real-time seconds, counted from Attach, that the host waits for every client's ready
        /// signal before it sends the start anyway.
        /// </summary>
        private const float ReadyTimeout = 12f;

        /// <summary>
        /// One snapshot buffer per car simulated elsewhere. OnCars fills it with the time of
        /// arrival and FixedUpdate samples it.
        /// </summary>
        private readonly Dictionary<ParticipantId, SnapshotBuffer> _buffers = new();
        /// <summary>
        /// Host only: one command source per client car, fed by the press count and look-back bit
        /// carried in each received car record.
        /// </summary>
        private readonly Dictionary<ParticipantId, RemoteCommandInput> _remoteInputs = new();
        /// <summary>
        /// Filled only on clients: one fire-press counter per local car, whose count goes out as
        /// one byte in each car record.
        /// </summary>
        private readonly Dictionary<ParticipantId, FirePressCounter> _firePresses = new();
        /// <summary>
        /// Host only: the latest state of each client car, plus a flag that is set on receipt and
        /// cleared after one relay, so each received state is forwarded at most once.
        /// </summary>
        private readonly Dictionary<ParticipantId, (CarSnapshot state, bool fresh)> _relay = new();
        /// <summary>
        /// Clients that have sent their ready signal. Only the host adds to this set.
        /// </summary>
        private readonly HashSet<ulong> _ready = new();
        /// <summary>
        /// Reused list of the bindings simulated here, rebuilt on every car send.
        /// </summary>
        private readonly List<ParticipantBinding> _scratch = new();
        private NetSession _session;
        private RaceDirector _director;
        private int _tick;
        /// <summary>
        /// MaxValue means no start is scheduled, so the countdown check in FixedUpdate cannot pass
        /// until the host or an rd.go message sets a time.
        /// </summary>
        private double _goTime = double.MaxValue;
        /// <summary>
        /// Negative until the first online FixedUpdate seeds it from server time. Update and OnCars
        /// both treat a negative value as not yet running.
        /// </summary>
        private double _clock = -1;
        private float _waitingSince;
        private bool _goSent;
        private bool _resultsSent;

        public bool IsHost => _session.IsHost;

        /// <summary>
        /// Builds the link on a new child object and registers it as the session's race link.
        /// OnDestroy clears that registration only while this link is still the registered one.
        /// </summary>
        public static NetRaceLink Create(Transform parent, NetSession session)
        {
            var link = new GameObject("Course en ligne").AddComponent<NetRaceLink>();
            link.transform.SetParent(parent, false);
            link._session = session;
            session.Race = link;
            return link;
        }

        /// <summary>
        /// On the host, item events are watched only when the director has an item system. A client
        /// announces that it has loaded and listens for its own respawns.
        /// </summary>
        public void Attach(RaceDirector director)
        {
            _director = director;
            _waitingSince = Time.realtimeSinceStartup;
            director.PhaseChanged += OnPhaseChanged;
            if (director.Items != null && IsHost)
                WatchItems(director.Items);
            if (!IsHost)
            {
                // The body is empty: the message name alone is the ready signal.
                Send("rd.ready", NetworkManager.ServerClientId, _ => { }, NetworkDelivery.ReliableSequenced);
                director.Respawned += OnRespawned;
            }
        }

        private void OnRespawned(ParticipantBinding binding, RespawnReason reason)
        {
            // Presentation respawns and cars not simulated here are skipped. Only real respawns of
            // this client's own cars go to the host, which grants protection in its rd.respawn
            // handler.
            if (reason == RespawnReason.Presentation || !binding.SimulatedHere) return;
            Send("rd.respawn", NetworkManager.ServerClientId, writer =>
            {
                writer.WriteValueSafe((short)binding.Participant.Id.Value);
            }, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// On the host this is true for every kind except Client. On a client it is true only for
        /// Local participants.
        /// </summary>
        public bool SimulatesHere(Participant participant)
        {
            return IsHost ? participant.Kind != ParticipantKind.Client : participant.Kind == ParticipantKind.Local;
        }

        /// <summary>
        /// Returns null on clients. On the host the input is created once per participant and the
        /// same instance is returned on later calls, so the driver and OnCars share it.
        /// </summary>
        public IDriverInputSource RemoteInput(Participant participant)
        {
            if (!IsHost) return null;
            if (!_remoteInputs.TryGetValue(participant.Id, out var input))
                _remoteInputs[participant.Id] = input = new RemoteCommandInput();
            return input;
        }

        public void SendEffect(Participant participant, RemoteEffect effect)
        {
            // Seul l'hôte transmet les effets, et uniquement ceux qui visent la voiture d'un
            // client, vers ce client.
            if (!IsHost || participant.Kind != ParticipantKind.Client) return;
            // Unlike most messages here, the id is written as a full int, which matches the int
            // read in the rd.fx handler.
            Send("rd.fx", participant.NetClientId, writer =>
            {
                writer.WriteValueSafe(participant.Id.Value);
                writer.WriteValueSafe((byte)effect.Kind);
                writer.Write(effect.Impulse);
                writer.Write(effect.Spin);
                writer.WriteValueSafe(effect.Seconds);
            }, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Order of work on each tick: advance the clock, handle the start signals, replay remote
        /// cars, count local presses, then send cars and, on the host, combat on their own tick
        /// periods.
        /// </summary>
        private void FixedUpdate()
        {
            if (_director == null || !_session.IsOnline) return;
            // Counts only online ticks after Attach. With periods 2 and 6, ticks 2, 4 and 6 send
            // cars and tick 6 also sends combat.
            _tick++;

            // Chaque machine avance un temps local collé au temps partagé.
            _clock = _clock < 0 ? _session.ServerTime : _clock + Time.fixedDeltaTime;
            double now = _clock;

            // ── Signaux de départ ────────────────────────────────────────
            if (IsHost && !_goSent && (ClientsReady() || Time.realtimeSinceStartup - _waitingSince > ReadyTimeout))
            {
                // The start is sent once, when every client is ready or the timeout has run out.
                // With no clients, ClientsReady is true, so a lone host starts on its first tick.
                _goSent = true;
                _goTime = now + GoDelay;
                // Copied to a local variable so the lambda writes the value chosen here. Host
                // clock 10.0 gives clients a start time of 10.4.
                double goTime = _goTime;
                SendToClients("rd.go", writer => writer.WriteValueSafe(goTime), NetworkDelivery.ReliableSequenced);
            }

            // Compared against server time, not the smoothed clock. Resetting to MaxValue makes
            // the countdown begin only once.
            if (_session.ServerTime >= _goTime)
            {
                _goTime = double.MaxValue;
                _director.BeginCountdown();
            }

            // ── Voitures distantes : rejeu de l'historique ───────────────
            CarSnapshot state = default;
            // Only cars simulated elsewhere whose vehicle accepts remote state are driven here. If
            // there is no buffer yet or the sample fails, the car keeps its last applied state.
            foreach (var b in _director.Bindings)
            {
                if (b.SimulatedHere || b.Vehicle is not IRemoteVehicle remote) continue;
                if (_buffers.TryGetValue(b.Participant.Id, out var buffer) && buffer.TrySample(now, ref state))
                {
                    var vehicleState = state.ToState();
                    remote.ApplyRemoteState(in vehicleState);
                }
            }

            // ── Voitures locales : comptage des pressions sur le feu ─────
            // Seul le client compte les pressions de ses voitures ; elles partent avec leur état.
            if (!IsHost)
                foreach (var b in _director.Bindings)
                {
                    // Counters are created on first use. Fire counts only while the race flow
                    // allows driving, so presses during the countdown are not counted.
                    if (!b.SimulatedHere) continue;
                    if (!_firePresses.TryGetValue(b.Participant.Id, out var counter))
                        _firePresses[b.Participant.Id] = counter = new FirePressCounter();
                    // A missing input provider reads as an idle frame.
                    var frame = b.InputProvider()?.Read() ?? DriverInputFrame.Idle;
                    counter.Sample(frame.Fire && _director.Flow.AllowsDriving);
                }

            if (_tick % SendEveryTicks == 0)
                SendCars(now);

            // Combat goes out only from the host, and only when an item system exists.
            if (IsHost && _director.Items != null && _tick % CombatEveryTicks == 0)
                SendCombat();
        }

        // On fait glisser le temps local vers le temps partagé sans recaler brutalement
        // (un saut casserait l'interpolation du rejeu).
        private void Update()
        {
            // Does nothing until FixedUpdate has seeded the clock.
            if (!_session.IsOnline || _clock < 0) return;
            double target = _session.ServerTime;
            double delta = target - _clock;
            // Example: clock 10.00 and server 10.10 give a delta of 0.10, so the clock moves to
            // 10.02; a delta of 0.30 is over the limit and snaps the clock straight to server
            // time.
            if (Math.Abs(delta) > 0.25)
                _clock = target;      // dérive énorme (premier échange, etc.) : recalage net
            else
                _clock += delta * 0.2; // sinon on converge en douceur, 20 % par image
        }

        private void SendCars(double now)
        {
            // L'hôte diffuse ses voitures plus celles qu'il relaie pour les clients les uns
            // aux autres : entre deux clients il n'y a pas de lien direct.
            _scratch.Clear();
            foreach (var b in _director.Bindings)
                if (b.SimulatedHere) _scratch.Add(b);
            // Only the host relays, and only entries not yet forwarded count. The total becomes
            // the record count at the head of the packet.
            int relayed = IsHost ? _relay.Count(r => r.Value.fresh) : 0;
            // With nothing to send, no packet is built.
            if (_scratch.Count + relayed == 0) return;

            // Starting size is a fixed header allowance plus 72 bytes per car record.
            using var writer = new FastBufferWriter(64 + (_scratch.Count + relayed) * 72, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe((byte)(_scratch.Count + relayed));
            foreach (var binding in _scratch)
            {
                var id = binding.Participant.Id;
                // Only clients keep counters, so cars on the host always send 0 presses.
                byte fire = _firePresses.TryGetValue(id, out var counter) ? counter.Count : (byte)0;
                // The look-back flag is read only on clients; the host always sends false.
                bool lookBack = !IsHost && binding.InputProvider() is { } source && source.Read().LookBack;
                var vehicleState = binding.Vehicle.State;
                // The snapshot is stamped with this machine's clock at send time.
                var snapshot = CarSnapshot.From(ref vehicleState, now);
                WriteCar(writer, id, snapshot, fire, lookBack);
            }

            // Relais hôte : les états reçus d'un client sont renvoyés aux autres dans le même
            // paquet. L'identifiant passe tel quel ; pressions et regard arrière ne sont pas
            // relayés.
            if (IsHost)
            {
                // The keys are copied because the loop rewrites dictionary entries.
                foreach (var id in _relay.Keys.ToList())
                {
                    var (state, fresh) = _relay[id];
                    if (!fresh) continue;
                    // A relayed state keeps the time stamp written by its owning client.
                    WriteCar(writer, id, state, 0, false);
                    _relay[id] = (state, false);
                }
                // Unreliable sequenced delivery: lost packets are not resent and late ones are
                // dropped, which suits states that the next send replaces anyway.
                SendToClients("rd.cars", writer, NetworkDelivery.UnreliableSequenced);
            }
            else
            {
                // A client sends only to the host. The writer is already filled, so it goes
                // straight to the session.
                _session.Send("rd.cars", NetworkManager.ServerClientId, writer, NetworkDelivery.UnreliableSequenced);
            }
        }

        /// <summary>
        /// Record layout: short id, time, position, rotation, velocity, steer byte, flags byte,
        /// press byte. OnCars reads the same order.
        /// </summary>
        private static void WriteCar(FastBufferWriter writer, ParticipantId id, in CarSnapshot s, byte firePresses, bool lookBack)
        {
            // Les drapeaux et le niveau de dérapage (0..3) sont pliés dans un seul octet.
            writer.WriteValueSafe((short)id.Value);
            writer.WriteValueSafe(s.Time);
            writer.Write(s.Position);
            writer.Write(s.Rotation);
            writer.Write(s.Velocity);
            // Braquage à ±63,5°, demi-degré de précision : largement assez pour un volant.
            sbyte steer = (sbyte)math.clamp(math.round(s.SteerAngle * 2f), -127f, 127f);
            writer.WriteValueSafe(steer);
            // Bits 0–2 hold drifting, boosting and grounded, bit 3 holds look-back, and bits 4–5
            // hold the drift level. Drifting and grounded at level 2 give 1 | 4 | 32 = 37.
            byte flags = (byte)((s.IsDrifting ? 1 : 0) | (s.IsBoosting ? 2 : 0) | (s.IsGrounded ? 4 : 0)
                | (lookBack ? 8 : 0) | (math.clamp(s.DriftLevel, 0, 3) << 4));
            writer.WriteValueSafe(flags);
            writer.WriteValueSafe(firePresses);
        }

        private void OnCars(ulong sender, FastBufferReader reader)
        {
            // Before the clock is seeded, arrival times fall back to server time.
            double now = _clock < 0 ? _session.ServerTime : _clock;
            reader.ReadValueSafe(out byte count);
            for (int i = 0; i < count; i++)
            {
                // Every field of a record is read before any check, so a record that is skipped
                // still leaves the reader at the start of the next one.
                reader.ReadValueSafe(out short participant);
                var id = new ParticipantId(participant);
                CarSnapshot s = default;
                reader.ReadValueSafe(out s.Time);
                s.Position = reader.ReadFloat3();
                s.Rotation = reader.ReadQuaternion();
                s.Velocity = reader.ReadFloat3();
                reader.ReadValueSafe(out sbyte steer);
                reader.ReadValueSafe(out byte flags);
                reader.ReadValueSafe(out byte presses);
                // Undoes the half-degree encoding written by WriteCar.
                s.SteerAngle = steer * 0.5f;
                s.IsDrifting = (flags & 1) != 0;
                s.IsBoosting = (flags & 2) != 0;
                s.IsGrounded = (flags & 4) != 0;
                // The drift level comes from bits 4–5; bit 3 (look-back) is read only on the host,
                // below.
                s.DriftLevel = (flags >> 4) & 3;

                var binding = _director.BindingOf(id);
                // Unknown ids and cars simulated here are dropped, which includes a client's own
                // cars echoed back in the host's relay.
                if (binding == null || binding.SimulatedHere) continue;
                // L'hôte n'accepte d'un client que l'état de ses propres voitures.
                if (IsHost && binding.Participant.NetClientId != sender) continue;

                // Each buffer is told the expected spacing between snapshots, which is the send
                // period in seconds.
                if (!_buffers.TryGetValue(id, out var buffer))
                    _buffers[id] = buffer = new SnapshotBuffer(SendEveryTicks * Time.fixedDeltaTime);
                // Stored with the local arrival clock alongside the sender's time stamp.
                buffer.Add(ref s, now);

                if (IsHost)
                {
                    RemoteInput(binding.Participant); // crée l'entrée de commandes si besoin
                    // Press count and bit 3 (look-back) go to the command source that drives this
                    // client car on the host.
                    _remoteInputs[id].Receive(presses, (flags & 8) != 0);
                    // Marked fresh so the next SendCars forwards it once to the clients.
                    _relay[id] = (s, true);
                }
            }
        }

        /// <summary>
        /// Host only. Each item event becomes one rd.items message: a kind byte, then fields
        /// written in the order OnItem reads them.
        /// </summary>
        private void WatchItems(ItemSystem items)
        {
            items.BoxTaken += index => SendItem(ItemEvent.BoxTaken, w => w.WriteValueSafe((short)index));
            items.BoxRespawned += index => SendItem(ItemEvent.BoxRespawned, w => w.WriteValueSafe((short)index));
            items.ItemGranted += (id, item) => SendItem(ItemEvent.Granted, w =>
            {
                w.WriteValueSafe((short)id.Value);
                w.WriteValueSafe((byte)item);
            });
            items.ItemUsed += (id, item) => SendItem(ItemEvent.Used, w =>
            {
                w.WriteValueSafe((short)id.Value);
                w.WriteValueSafe((byte)item);
            });
            items.ProjectileSpawned += p => SendItem(ItemEvent.Spawned, w =>
            {
                w.WriteValueSafe(p.Id);
                w.WriteValueSafe((byte)p.Type);
                w.WriteValueSafe((short)p.Owner.Value);
                w.Write(p.Position);
                w.Write(p.Velocity);
                w.WriteValueSafe(p.Lifetime);
                // No target is written as -1; OnItem turns a negative value back into null.
                w.WriteValueSafe((short)(p.Target?.Value ?? -1));
            });
            items.ProjectileRemoved += (p, exploded) => SendItem(ItemEvent.Removed, w =>
            {
                w.WriteValueSafe(p.Id);
                w.WriteValueSafe(exploded);
            });
            items.ShockwaveFired += (id, position) => SendItem(ItemEvent.Shockwave, w =>
            {
                w.WriteValueSafe((short)id.Value);
                w.Write(position);
            });
            items.HitReported += report => SendItem(ItemEvent.Hit, w =>
            {
                w.WriteValueSafe((short)report.Victim.Value);
                w.WriteValueSafe((byte)report.Result);
                w.WriteValueSafe((byte)report.Item);
                w.WriteValueSafe((short)report.Attacker.Value);
                w.WriteValueSafe(report.Damage);
            });
            items.KnockedOut += id => SendItem(ItemEvent.KnockedOut, w => w.WriteValueSafe((short)id.Value));
            items.Revived += id => SendItem(ItemEvent.Revived, w => w.WriteValueSafe((short)id.Value));
        }

        /// <summary>
        /// Reliable sequenced delivery keeps item events in order and prevents loss, since the
        /// mirrors apply them one by one.
        /// </summary>
        private void SendItem(ItemEvent kind, Action<FastBufferWriter> body)
        {
            SendToClients("rd.items", writer =>
            {
                writer.WriteValueSafe((byte)kind);
                body(writer);
            }, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Applied only to a mirror item system. Kinds without a case read nothing further.
        /// </summary>
        private void OnItem(FastBufferReader reader)
        {
            var items = _director.Items;
            if (items is not { IsMirror: true }) return;
            reader.ReadValueSafe(out byte kind);
            switch ((ItemEvent)kind)
            {
                case ItemEvent.BoxTaken:
                    reader.ReadValueSafe(out short taken);
                    items.ApplyBoxTaken(taken);
                    break;
                case ItemEvent.BoxRespawned:
                    reader.ReadValueSafe(out short back);
                    items.ApplyBoxRespawned(back);
                    break;
                case ItemEvent.Granted:
                    reader.ReadValueSafe(out short granted);
                    reader.ReadValueSafe(out byte item);
                    items.ApplyItemGranted(new ParticipantId(granted), (ItemType)item);
                    break;
                case ItemEvent.Used:
                    reader.ReadValueSafe(out short user);
                    reader.ReadValueSafe(out byte used);
                    items.ApplyItemUsed(new ParticipantId(user), (ItemType)used);
                    break;
                case ItemEvent.Spawned:
                    reader.ReadValueSafe(out int id);
                    reader.ReadValueSafe(out byte type);
                    reader.ReadValueSafe(out short owner);
                    var position = reader.ReadFloat3();
                    var velocity = reader.ReadFloat3();
                    reader.ReadValueSafe(out float lifetime);
                    reader.ReadValueSafe(out short target);
                    items.ApplyProjectileSpawned(id, (ItemType)type, new ParticipantId(owner),
                        position, velocity, lifetime, target < 0 ? (ParticipantId?)null : new ParticipantId(target));
                    break;
                case ItemEvent.Removed:
                    reader.ReadValueSafe(out int removed);
                    reader.ReadValueSafe(out bool exploded);
                    items.ApplyProjectileRemoved(removed, exploded);
                    break;
                case ItemEvent.Shockwave:
                    reader.ReadValueSafe(out short wave);
                    var at = reader.ReadFloat3();
                    items.ApplyShockwave(new ParticipantId(wave), at);
                    break;
                case ItemEvent.Hit:
                    reader.ReadValueSafe(out short victim);
                    reader.ReadValueSafe(out byte result);
                    reader.ReadValueSafe(out byte hitItem);
                    reader.ReadValueSafe(out short attacker);
                    reader.ReadValueSafe(out float damage);
                    items.ApplyHit(new ParticipantId(victim), (HitResult)result, (ItemType)hitItem,
                        new ParticipantId(attacker), damage);
                    break;
                case ItemEvent.KnockedOut:
                    reader.ReadValueSafe(out short knocked);
                    items.ApplyKnockedOut(new ParticipantId(knocked));
                    break;
                case ItemEvent.Revived:
                    reader.ReadValueSafe(out short revived);
                    items.ApplyRevived(new ParticipantId(revived));
                    break;
            }
        }

        /// <summary>
        /// Sends the host's per-participant combat state, then each projectile's id, position and
        /// velocity. The writer starts at 1200 bytes and can grow to 16 KB.
        /// </summary>
        private void SendCombat()
        {
            var items = _director.Items;
            var bindings = _director.Bindings;
            SendToClients("rd.combat", writer =>
            {
                writer.WriteValueSafe((byte)bindings.Count);
                foreach (var b in bindings)
                {
                    var combat = items.Get(b.Participant.Id);
                    writer.WriteValueSafe((short)b.Participant.Id.Value);
                    writer.WriteValueSafe(combat.Health);
                    writer.WriteValueSafe((byte)combat.Item);
                    // Ammo and the item types each travel as one byte.
                    writer.WriteValueSafe((byte)combat.Ammo);
                    writer.WriteValueSafe(combat.ShieldTime);
                    writer.WriteValueSafe(combat.InvulnerableTime);
                    writer.WriteValueSafe(combat.IsKnockedOut);
                    writer.WriteValueSafe((byte)combat.Reserve);
                }
                // Les projectiles bougent chaque tick : seules leur position et leur vitesse voyagent.
                writer.WriteValueSafe((byte)items.Projectiles.Count);
                foreach (var shell in items.Projectiles)
                {
                    writer.WriteValueSafe(shell.Id);
                    writer.Write(shell.Position);
                    writer.Write(shell.Velocity);
                }
            }, NetworkDelivery.UnreliableSequenced, 1200);
        }
        
        /// <summary>
        /// Combat is sent on every sixth fixed tick, a third as often as cars.
        /// </summary>
        private const int CombatEveryTicks = 6;

        /// <summary>
        /// Mirror only. Participant records and then projectile records are read in the order
        /// SendCombat wrote them.
        /// </summary>
        private void OnCombat(FastBufferReader reader)
        {
            var items = _director.Items;
            if (items is not { IsMirror: true }) return;
            reader.ReadValueSafe(out byte count);
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out short participant);
                reader.ReadValueSafe(out float health);
                reader.ReadValueSafe(out byte item);
                reader.ReadValueSafe(out byte ammo);
                reader.ReadValueSafe(out float shield);
                reader.ReadValueSafe(out float invulnerable);
                reader.ReadValueSafe(out bool knockedOut);
                reader.ReadValueSafe(out byte reserve);
                items.ApplyCombatState(new ParticipantId(participant), health, (ItemType)item, ammo, shield, invulnerable, knockedOut, (ItemType)reserve);
            }
            reader.ReadValueSafe(out byte shells);
            for (int i = 0; i < shells; i++)
            {
                reader.ReadValueSafe(out int id);
                var position = reader.ReadFloat3();
                var velocity = reader.ReadFloat3();
                items.ApplyProjectileState(id, position, velocity);
            }
        }

        /// <summary>
        /// The host sends results once, on the first switch to Finished. Finish times are relative
        /// to the start tick: start 300 and finish 5100 send 4800; unfinished cars send 0 and their
        /// progress.
        /// </summary>
        private void OnPhaseChanged(RacePhase phase)
        {
            if (phase != RacePhase.Finished || !IsHost || _resultsSent) return;
            _resultsSent = true;
            var standings = _director.Progress.Standings;
            int start = _director.Flow.StartTick;
            SendToClients("rd.results", writer =>
            {
                writer.WriteValueSafe((byte)standings.Count);
                foreach (var p in standings)
                {
                    writer.WriteValueSafe((short)p.Id.Value);
                    writer.WriteValueSafe(p.Finished);
                    writer.WriteValueSafe(p.Finished ? p.FinishTick - start : 0);
                    writer.WriteValueSafe(p.Progress);
                }
            }, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Rebuilds the standings in the order received and hands them to the director.
        /// </summary>
        private void OnResults(FastBufferReader reader)
        {
            reader.ReadValueSafe(out byte count);
            var results = new List<(ParticipantId id, bool finished, int ticks, float progress)>();
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out short id);
                reader.ReadValueSafe(out bool finished);
                reader.ReadValueSafe(out int ticks);
                reader.ReadValueSafe(out float progress);
                results.Add((new ParticipantId(id), finished, ticks, progress));
            }
            _director.ApplyResults(results);
        }

        /// <summary>
        /// Ignored until Attach. Messages the host sends to clients are applied only on a client
        /// and only when they come from the server id.
        /// </summary>
        public void OnRaceMessage(string name, ulong sender, FastBufferReader reader)
        {
            if (_director == null) return;
            bool fromHost = sender == NetworkManager.ServerClientId;
            switch (name)
            {
                case "rd.ready":
                    // Only the host records ready clients.
                    if (IsHost) _ready.Add(sender);
                    break;

                case "rd.go":
                    if (!fromHost || IsHost) break;
                    reader.ReadValueSafe(out double goTime);
                    // FixedUpdate starts the countdown once server time reaches this value.
                    _goTime = goTime;
                    break;

                case "rd.cars":
                    // Passed through on both sides; OnCars checks which car the sender owns when
                    // it runs on the host.
                    OnCars(sender, reader);
                    break;

                case "rd.fx":
                    if (!fromHost || IsHost) break;
                    reader.ReadValueSafe(out int targetId);
                    reader.ReadValueSafe(out byte kind);
                    var impulse = reader.ReadFloat3();
                    var spin = reader.ReadFloat3();
                    reader.ReadValueSafe(out float seconds);
                    _director.ApplyEffect(new ParticipantId(targetId), new RemoteEffect((RemoteEffectKind)kind, impulse, spin, seconds));
                    break;

                case "rd.items":
                    if (!fromHost || IsHost) break;
                    OnItem(reader);
                    break;

                case "rd.combat":
                    if (!fromHost || IsHost) break;
                    OnCombat(reader);
                    break;

                case "rd.respawn":
                    // Only the host handles respawn reports.
                    if (!IsHost) break;
                    reader.ReadValueSafe(out short reborn);
                    var rebornBinding = _director.BindingOf(new ParticipantId(reborn));
                    // Un client ne peut signaler que la relance de ses propres voitures.
                    if (rebornBinding == null || rebornBinding.Participant.Kind != ParticipantKind.Client
                        || rebornBinding.Participant.NetClientId != sender)
                        break;
                    // Protection is granted only when an item system exists.
                    _director.Items?.ProtectAfterRespawn(rebornBinding.Participant.Id);
                    break;

                case "rd.results":
                    if (!fromHost || IsHost) break;
                    OnResults(reader);
                    break;

                case "rd.left":
                    // Clients remove the listed participants in the order the host sent them.
                    if (fromHost && !IsHost)
                    {
                        reader.ReadValueSafe(out byte count);
                        for (int i = 0; i < count; i++)
                        {
                            reader.ReadValueSafe(out short id);
                            RemoveParticipant(new ParticipantId(id));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Host only. The leaving client's participants are gathered first, then removed, and the
        /// remaining clients are told only when there was at least one.
        /// </summary>
        public void OnClientLeft(ulong clientId)
        {
            if (_director == null || !IsHost) return;
            var gone = _director.Bindings
                .Where(b => b.Participant.Kind == ParticipantKind.Client && b.Participant.NetClientId == clientId)
                .Select(b => b.Participant.Id).ToList();
            // Clears the client's ready entry.
            _ready.Remove(clientId);
            foreach (var id in gone) RemoveParticipant(id);
            if (gone.Count > 0)
                SendToClients("rd.left", writer =>
                {
                    writer.WriteValueSafe((byte)gone.Count);
                    foreach (var id in gone) writer.WriteValueSafe((short)id.Value);
                }, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Unknown ids return at once, so a repeated removal does nothing. Otherwise the network
        /// state for that car is dropped before the director removes it from the race.
        /// </summary>
        private void RemoveParticipant(ParticipantId id)
        {
            var binding = _director.BindingOf(id);
            if (binding == null) return;
            _buffers.Remove(id);
            _relay.Remove(id);
            _remoteInputs.Remove(id);
            _director.RemoveLive(binding.Participant);
        }
        
        /// <summary>
        /// True when every connected client has sent ready, including when there are no clients.
        /// </summary>
        private bool ClientsReady()
        {
            foreach (var clientId in _session.Clients)
                if (!_ready.Contains(clientId)) return false;
            return true;
        }

        private void Send(string name, ulong clientId, Action<FastBufferWriter> body, NetworkDelivery delivery, int size = 256)
        {
            // The temporary writer starts at the given size, can grow to 16 KB, and is disposed
            // after the send.
            using var writer = new FastBufferWriter(size, Unity.Collections.Allocator.Temp, 16 * 1024);
            body(writer);
            _session.Send(name, clientId, writer, delivery);
        }

        private void SendToClients(string name, Action<FastBufferWriter> body, NetworkDelivery delivery, int size = 256)
        {
            // With no clients, the body is never run and nothing is sent.
            if (_session.Clients.Count == 0) return;
            using var writer = new FastBufferWriter(size, Unity.Collections.Allocator.Temp, 16 * 1024);
            body(writer);
            _session.SendToClients(name, writer, delivery);
        }

        // Variante pour un tampon déjà écrit.
        private void SendToClients(string name, FastBufferWriter writer, NetworkDelivery delivery)
        {
            // This variant does not check the client count and does not dispose the writer; the
            // caller owns the writer.
            _session.SendToClients(name, writer, delivery);
        }

        private void OnDestroy()
        {
            // Removing the Respawned handler on the host, where it was never added, has no effect.
            if (_session != null && _session.Race == this) _session.Race = null;
            if (_director != null)
            {
                _director.PhaseChanged -= OnPhaseChanged;
                _director.Respawned -= OnRespawned;
            }
        }

        /// <summary>
        /// The byte values are wire codes that both sides read and write, so changing a value
        /// changes what the other side decodes.
        /// </summary>
        private enum ItemEvent : byte
        {
            BoxTaken = 0,
            BoxRespawned = 1,
            Granted = 2,
            Used = 3,
            Spawned = 4,
            Removed = 5,
            Shockwave = 6,
            Hit = 7,
            KnockedOut = 8,
            Revived = 9,
        }
    }
}
