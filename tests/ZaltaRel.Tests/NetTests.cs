/*
 * Runs a host and a client NetSession in the same process over the loopback address. Each side has
 * its own ParticipantRegistry and a LocalPlayerManager holding one left-keyboard player. Joined
 * builds both, makes the host listen on Port and the client connect, then pumps frames until the
 * client's roster lists both machines. Each test resets the engine at its end, before the next
 * test uses the same port.
 */
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;
using ZaltaRel.Core;
using ZaltaRel.Input;
using ZaltaRel.Net;
using ZaltaRel.Players;

namespace ZaltaRel.Tests
{
    /// <summary>Deux postes dans le même processus : un hôte et un client sur 127.0.0.1.</summary>
    public class NetTests
    {
        const ushort Port = 7791;

        static (NetSession session, ParticipantRegistry registry) Machine(string name)
        {
            var registry = new ParticipantRegistry();
            var players = new GameObject("Joueurs de " + name).AddComponent<LocalPlayerManager>();
            // The name function gives every slot the machine's name, so the roster entries read as
            // the machine names.
            players.Initialize(registry, _ => name, _ => "citadine");
            players.Join(null, ControlSchemes.KeyboardLeft);
            return (NetSession.Create(players), registry);
        }

        static void Until(Func<bool> done)
        {
            // Up to 500 rounds of a 1 ms sleep and a 0.02 s frame, which gives the network time to
            // deliver. The final assert fails the test if done never became true.
            for (int i = 0; i < 500 && !done(); i++)
            {
                Thread.Sleep(1);
                EngineLoop.Frame(0.02f);
            }
            Assert.True(done());
        }

        static (NetSession host, ParticipantRegistry hostRegistry, NetSession client, ParticipantRegistry clientRegistry) Joined()
        {
            EngineLoop.Reset();
            var (host, hostRegistry) = Machine("Hôte");
            var (client, clientRegistry) = Machine("Invité");
            host.HostDirect(Port);
            client.Join("127.0.0.1:" + Port);
            Until(() => client.Roster.Count == 2);
            return (host, hostRegistry, client, clientRegistry);
        }

        [Fact]
        public void ClientJoinsHostAndGetsTheRoster()
        {
            var (host, _, client, _) = Joined();
            Assert.Equal(NetMode.Host, host.Mode);
            Assert.Equal(NetMode.Client, client.Mode);
            // The host comes first and the client second, in the same order on both sides.
            Assert.Equal(new[] { "Hôte", "Invité" }, host.RosterNames());
            Assert.Equal(new[] { "Hôte", "Invité" }, client.RosterNames());
            // The client's own id is the one on the second roster entry, so the client knows which
            // entry is itself.
            Assert.Equal(client.LocalClientId, client.Roster[1].ClientId);
            EngineLoop.Reset();
        }

        [Fact]
        public void RaceStartReachesTheClientWithTheSameSeedAndGrid()
        {
            var (host, hostRegistry, client, _) = Joined();
            RaceStartInfo received = null;
            client.RaceStartReceived += info => received = info;
            var seed = TrackSeed.Random(Rng.For(7, "test"));
            // The returned info is kept so its grid can be compared with what reaches the client.
            var sent = host.StartRace(seed, 2, 3f, 20f, 6, true, true, RaceTuning.Default, hostRegistry, car => car);
            Until(() => received != null);

            Assert.Equal(seed.ToCode(), received.SeedCode);
            Assert.Equal(6, received.Grid.Count);
            // The grids are compared as tuples in order, so ids, bot flags, owners, slots, names,
            // cars and liveries must all match entry by entry.
            Assert.Equal(sent.Grid.Select(e => (e.Id, e.IsBot, e.ClientId, e.LocalSlot, e.Name, e.CarId, e.Livery)),
                received.Grid.Select(e => (e.Id, e.IsBot, e.ClientId, e.LocalSlot, e.Name, e.CarId, e.Livery)));
            Assert.Equal((2, 3f, 20f, true), (received.Laps, received.CountdownSeconds, received.FinishTimeoutSeconds, received.Items));
            Assert.True(client.InRace);
            EngineLoop.Reset();
        }
    }
}
