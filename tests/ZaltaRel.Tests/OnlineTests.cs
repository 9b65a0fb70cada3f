/*
 * Runs the online account, leaderboards, ghosts and the salon listing against in-memory
 * OnlineServers. The constructor starts the servers, points OnlineAccount and SalonService at
 * them, and Dispose undoes this. Player switches which player the process is by moving the
 * persistent data folder and storing a name, so the single OnlineAccount.Instance acts for
 * different players in turn. Every server call is asynchronous with a callback. Wait and Until
 * pump engine frames until the answer comes back or ten seconds of wall time have passed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using ZaltaRel.App;
using ZaltaRel.Core;
using ZaltaRel.Input;
using ZaltaRel.Net;
using ZaltaRel.Online;
using ZaltaRel.Players;
using ZaltaRel.UI;

namespace ZaltaRel.Tests
{
    /// <summary>
    /// Le compte en ligne du jeu contre les serveurs de remplacement, en mémoire sur 127.0.0.1 ;
    /// chaque joueur a son dossier de données, donc ses PlayerPrefs et sa clé.
    /// </summary>
    public sealed class OnlineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds the class once per test, so each test gets fresh servers with no accounts
        /// in them.
        /// </summary>
        readonly OnlineServers _servers = new OnlineServers();
        /// <summary>
        /// Each player's data lives in a subfolder of this per-instance folder, named after the
        /// player.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "zaltarel-online-" + Guid.NewGuid().ToString("N"));

        public OnlineTests()
        {
            EngineLoop.Reset();
            // The endpoints given to the account and salon services are read from the servers only
            // after Start.
            _servers.Start(0);
            // Le serveur des comptes se lit une fois par processus sur la ligne de commande
            // (-rdAmis) : le test le pose à sa place.
            typeof(OnlineAccount).GetField("_endpoint", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, _servers.AccountEndpoint);
            typeof(OnlineAccount).GetField("_endpointResolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            // Ce que le démarrage pose d'après -rdSalons.
            SalonService.Endpoint = _servers.SalonEndpoint;
            // This is a delegate, so the salon service reads whichever account key is current at
            // call time, after Player has switched players.
            SalonService.AccountKey = () => OnlineAccount.CurrentKey;
        }

        public void Dispose()
        {
            // Dispose undoes the constructor's endpoint settings, then saves prefs into the
            // current player's folder before the data path is cleared, and only then stops the
            // servers.
            typeof(OnlineAccount).GetField("_endpointResolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            SalonService.Endpoint = null;
            PlayerPrefs.Save();
            Application.persistentDataPath = null;
            _servers.Stop();
            EngineLoop.Reset();
        }

        /// <summary>Ce poste devient celui d'un joueur : son dossier, son nom.</summary>
        OnlineAccount Player(string name)
        {
            // The previous player's prefs are saved before persistentDataPath moves, so a later
            // switch back to that player finds them in that player's own folder. The name is then
            // stored under slot 0's key in the new folder.
            PlayerPrefs.Save();
            Application.persistentDataPath = Path.Combine(_folder, name);
            PlayerPrefs.SetString("rd.nom.0", name);
            return OnlineAccount.Instance;
        }

        static void Until(Func<bool> done)
        {
            // Waits on wall time, because the servers answer outside the engine loop; each round
            // also advances the engine by one 1/60 s frame.
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                EngineLoop.Frame(1f / 60f);
                Thread.Sleep(1);
            }
            Assert.True(done());
        }

        /// <summary>
        /// Turns a callback call into a blocking one. The callback stores the value and marks it
        /// done, and Until pumps frames until that happens or fails the test.
        /// </summary>
        static T Wait<T>(Action<Action<T>> call)
        {
            (bool done, T value) answer = default;
            call(value => answer = (true, value));
            Until(() => answer.done);
            return answer.value;
        }

        static OnlineAccount.Me Refresh(OnlineAccount account)
        {
            // Waits for at least one Changed event and for Busy to clear before reading Current.
            // The handler is removed before returning so it does not outlive this call.
            int changes = 0;
            Action changed = () => changes++;
            account.Changed += changed;
            account.Refresh();
            Until(() => changes > 0 && !account.Busy);
            account.Changed -= changed;
            return account.Current;
        }

        [Fact]
        public void AnAccountIsMadeAtFirstNeedUnderThePlayersName()
        {
            var alice = Player("Alice");
            // No account exists before the first refresh; Refresh creates it under the name stored
            // by Player.
            Assert.False(alice.HasAccount);
            var me = Refresh(alice);
            Assert.True(alice.HasAccount);
            // The code has four capital letters, a dash, then four capital letters or digits.
            Assert.Matches("^[A-Z]{4}-[A-Z0-9]{4}$", alice.Code);
            Assert.Equal(("Alice", alice.Code), (me.pseudo, me.code));
            Assert.Contains(alice.Code, alice.InviteLink);
        }

        [Fact]
        public void AFriendAddedByCodeIsAcceptedAndAnUnknownCodeIsRefusedWithItsAdvice()
        {
            string code = Refresh(Player("Alice")).code;
            var bob = Player("Bob");
            Assert.Equal("Personne n'a le code ZZZZ-2222 : vérifie-le avec ton ami (il a peut-être pris un nouveau code)",
                Wait<string>(done => bob.AddFriend("ZZZZ-2222", done)));
            Assert.Equal("Demande envoyée à " + code, Wait<string>(done => bob.AddFriend("mon code : " + code.ToLowerInvariant(), done)));
            // The sender sees the pending request among the sent ones; the receiver sees it among
            // the incoming requests after the switch back.
            Assert.Equal("Alice", Refresh(bob).envoyees.Single().pseudo);

            var alice = Player("Alice");
            var request = Refresh(alice).demandes.Single();
            Assert.Equal("Bob", request.pseudo);
            Assert.Equal("Vous êtes amis !", Wait<string>(done => alice.Respond(request.id, true, done)));
            // Current is read only after Busy clears, once the answer to Respond has been followed
            // through.
            Until(() => !alice.Busy);
            Assert.Equal("Bob", alice.Current.amis.Single().pseudo);
            Assert.Empty(alice.Current.demandes);
        }

        // Retirer attend une seconde touche sur le même ami : après un changement de page, la
        // ligne redemande pour l'ami qui y est venu au lieu de le retirer.
        [Fact]
        public void ARemovalAskedOnOnePageIsNotConfirmedOnTheNext()
        {
            string code = Refresh(Player("Alice")).code;
            // Seven players each send a request to the first player's code, and all requests are
            // accepted below, giving seven friends.
            for (int i = 1; i <= 7; i++)
            {
                var friend = Player("Ami " + i);
                Wait<string>(done => friend.AddFriend(code, done));
                Until(() => !friend.Busy);
            }
            var alice = Player("Alice");
            foreach (var request in Refresh(alice).demandes)
            {
                Wait<string>(done => alice.Respond(request.id, true, done));
                Until(() => !alice.Busy);
            }
            FriendsOverlay.Open();
            Until(() => !alice.Busy);
            var buttons = UnityEngine.Object.FindObjectsByType<FriendsOverlay>(FindObjectsSortMode.None).Single().GetComponentsInChildren<TouchButton>(true);
            // First returns the first button with a label, so both Retirer taps hit the same row
            // position, on two different pages.
            TouchButton Button(string label) => buttons.First(b => b.Label.text == label);
            Button("Retirer").Tap();
            Button("Suivants").Tap();
            Button("Retirer").Tap();
            Until(() => !alice.Busy);
            // All seven friends are still there after the taps.
            Assert.Equal(7, Refresh(alice).amis.Length);
        }

        [Fact]
        public void ATimeRanksOnItsBoardInRoundedMilliseconds()
        {
            // The board id is taken from Leaderboards rather than written as a literal.
            string board = Leaderboards.BoardOf(Leaderboards.WeeklyEvent(200, 21));
            var alice = Player("Alice");
            // 83.4567 s is 83456.7 ms, which rounds to 83457, the value the board line checks
            // below.
            var placement = Wait<(LeaderboardPlacement, string)>(done => alice.SubmitTime(board, 83.4567f, "citadine", null, (p, e) => done((p, e)))).Item1;
            Assert.Equal("1er temps mondial ! · ajoute des amis pour comparer", placement.Describe());
            var bob = Player("Bob");
            placement = Wait<(LeaderboardPlacement, string)>(done => bob.SubmitTime(board, 80f, "fusee", null, (p, e) => done((p, e)))).Item1;
            // The second, faster time is a record and ranks 1 of 2 entries.
            Assert.Equal((true, 1, 2), (placement.Record, placement.Rank, placement.Total));

            var lines = Wait<OnlineAccount.Board>(done => bob.FetchBoard(board, (b, e) => done(b))).monde;
            // Lines come back best time first, and moi is true only on the line of the player who
            // fetched the board.
            Assert.Equal(new[] { (1, "Bob", 80000, "fusee", true), (2, "Alice", 83457, "citadine", false) },
                lines.Select(l => (l.rang, l.pseudo, l.ms, l.voiture, l.moi)));
            Assert.All(lines, l => Assert.False(l.fantome));
        }

        [Fact]
        public void AGhostSentWithATimeComesBackToAnotherPlayer()
        {
            var ghost = new RaceReplay { SeedCode = "RD3-TEST", Title = Leaderboards.WeeklyTitle };
            var track = new ReplayTrack { Id = 3, Name = "Alice", CarId = "citadine", Human = true };
            // Forty poses, 2 m apart along z at a constant speed, form the ghost that is
            // serialized and sent with the time.
            for (int i = 0; i < 40; i++)
                track.Poses.Add(new ReplayPose { Position = new float3(0f, 0f, i * 2f), Rotation = quaternion.identity, Speed = 40f });
            ghost.Tracks.Add(track);
            var alice = Player("Alice");
            Wait<LeaderboardPlacement>(done => alice.SubmitTime("s-200", 95f, "citadine", ghost.Serialize(), (p, e) => done(p)));

            var bob = Player("Bob");
            var line = Wait<OnlineAccount.Board>(done => bob.FetchBoard("s-200", (b, e) => done(b))).monde.Single();
            Assert.True(line.fantome);
            var (received, error) = Wait<(RaceReplay, string)>(done => bob.FetchGhost("s-200", line.id, (r, e) => done((r, e))));
            Assert.Null(error);
            Assert.Equal(("Alice", "citadine", 40), (received.Tracks[0].Name, received.Tracks[0].CarId, received.Tracks[0].Poses.Count));
            // Positions are compared pose by pose, so the ghost must keep its order through the
            // server.
            Assert.Equal(track.Poses.Select(p => p.Position), received.Tracks[0].Poses.Select(p => p.Position));
            // The id after the only ghost line finds nothing, and the error text is returned
            // instead of a replay.
            Assert.Equal("fantôme introuvable", Wait<(RaceReplay, string)>(done => bob.FetchGhost("s-200", line.id + 1, (r, e) => done((r, e)))).Item2);
        }

        [Fact]
        public void AnOnlineGameIsListedAndJoinedThroughTheRelay()
        {
            // Unlike NetTests, Host here takes no port, and the game is found through the salon
            // server.
            NetSession Machine(string name)
            {
                var players = new GameObject("Joueurs de " + name).AddComponent<LocalPlayerManager>();
                players.Initialize(new ParticipantRegistry(), _ => name, _ => "citadine");
                players.Join(null, ControlSchemes.KeyboardLeft);
                return NetSession.Create(players);
            }
            var host = Machine("Alice");
            var client = Machine("Bruno");
            host.Host();
            Until(() => host.HostsSalon);
            // The join code is six capital letters or digits.
            Assert.Matches("^[A-Z0-9]{6}$", host.JoinCode);

            var salons = SalonService.Instance;
            // Refresh takes a callback with no arguments, so it is adapted to Wait by passing a
            // fixed true.
            Wait<bool>(done => salons.Refresh(() => done(true)));
            var salon = salons.Games.Single();
            // The listing shows the host's name, one player and a joinable game.
            Assert.Equal(("Partie de Alice", 1, true), (salon.nom, salon.joueurs, salon.Joinable));
            client.JoinSalon(salon.id, salon.nom);
            Until(() => client.Roster.Count == 2 && host.Roster.Count == 2);
            Assert.Equal(NetMode.Client, client.Mode);
            Assert.Equal(new[] { "Alice", "Bruno" }, host.RosterNames());
            Assert.Equal(new[] { "Alice", "Bruno" }, client.RosterNames());
            // A third machine joining with an unknown code is expected to be disconnected, and
            // Disconnected hands its reason text to done.
            Assert.Equal("Impossible de rejoindre : partie introuvable", Wait<string>(done =>
            {
                var late = Machine("Chloé");
                late.Disconnected += done;
                late.Join("ZZZZZZ");
            }));
        }
    }
}
