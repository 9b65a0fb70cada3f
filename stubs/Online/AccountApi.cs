// Stands in for the game's account server (api.php of OnlineAccount: ?a=creer, moi, pseudo,
// ajouter, repondre, retirer, code, supprimer, recuperer, temps, nouvelles, classement, fantome):
// accounts, friend codes and requests, best times with their ghosts, and news, all in memory.
// Answers are JSON with "ok"; an unknown X-Cle gets HTTP 401, which makes the game forget its key.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaRel.Online
{
    internal sealed class AccountApi
    {
        /// <summary>FriendCodes.Alphabet of the game: what its Normalize keeps.</summary>
        private const string Alphabet = "ABCDEFGHJKMNPQRTUVWXYZ2346789", Letters = "ABCDEFGHJKMNPQRTUVWXYZ";
        private static readonly DateTime WeekZero = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private sealed class Account
        {
            public int Id;
            public string Key, Code, Recovery, Name;
            public readonly HashSet<int> Friends = new HashSet<int>(), Blocked = new HashSet<int>();
        }

        private sealed class Time
        {
            public int Account, Ms;
            public string Car;
            public byte[] Ghost;
            public long At;
        }

        private sealed class Beaten
        {
            public long At;
            public int Victim, By, Gap;
            public string Board;
            public bool First;
        }

        private readonly string _site;
        private readonly List<Account> _accounts = new List<Account>();
        private readonly List<(int from, int to, long at)> _requests = new List<(int, int, long)>();
        private readonly Dictionary<string, List<Time>> _boards = new Dictionary<string, List<Time>>();
        private readonly List<Beaten> _beaten = new List<Beaten>();
        private int _nextId = 1;

        public AccountApi(string site) { _site = site; }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>The account of an X-Cle, for the salon worker's "ami" flag (null if none).</summary>
        public int? AccountOf(string key) => Find(key)?.Id;
        public bool AreFriends(int a, int b) => _accounts.FirstOrDefault(x => x.Id == a)?.Friends.Contains(b) == true;

        private Account Find(string key) => string.IsNullOrEmpty(key) ? null : _accounts.FirstOrDefault(a => a.Key == key);
        private Account ById(int id) => _accounts.FirstOrDefault(a => a.Id == id);

        private string NewCode()
        {
            string code;
            do code = OnlineServers.Draw(Letters, 4) + "-" + OnlineServers.Draw(Alphabet, 4);
            while (_accounts.Any(a => a.Code == code));
            return code;
        }

        public Reply Handle(Request request)
        {
            switch (request.Action)
            {
                case "creer": return Create(request);
                case "recuperer": return Recover(request);
                case "fantome": return Ghost(request);
            }
            var me = Find(request.Key);
            // Without a key only the board can be read; with an unknown key the game forgets its own.
            if (me == null && (request.Action != "classement" || !string.IsNullOrEmpty(request.Key)))
                return Reply.Error(401, "compte inconnu");
            switch (request.Action)
            {
                case "moi": return Me(me);
                case "pseudo":
                    string name = (request.Get("pseudo") ?? "").Trim();
                    if (name.Length == 0) return Reply.Error(400, "pseudo vide");
                    me.Name = name.Length > 24 ? name.Substring(0, 24) : name;
                    return Reply.Ok(new { ok = true, pseudo = me.Name });
                case "ajouter": return Add(me, request.Get("code"));
                case "repondre": return Respond(me, OnlineServers.Int(request, "id"), request.Get("oui") == "1");
                case "retirer": return Remove(me, OnlineServers.Int(request, "id"), request.Get("bloquer") == "1");
                case "code":
                    me.Code = NewCode();
                    return Reply.Ok(new { ok = true, code = me.Code });
                case "supprimer": return Delete(me);
                case "temps": return Submit(me, request);
                case "nouvelles": return News(me, request);
                case "classement": return Board(me, request.Get("tableau") ?? "");
                default: return Reply.Error(400, "action inconnue");
            }
        }

        private Reply Create(Request request)
        {
            var account = new Account
            {
                Id = _nextId++,
                Key = OnlineServers.Draw("0123456789abcdef", 32),
                Code = NewCode(),
                Recovery = OnlineServers.Draw(Alphabet, 4) + "-" + OnlineServers.Draw(Alphabet, 4) + "-" + OnlineServers.Draw(Alphabet, 4),
                Name = (request.Get("pseudo") ?? "").Trim(),
            };
            if (account.Name.Length == 0) account.Name = "Joueur " + account.Id;
            _accounts.Add(account);
            return Reply.Ok(new { ok = true, cle = account.Key, code = account.Code, recup = account.Recovery });
        }

        private Reply Recover(Request request)
        {
            string recovery = (request.Get("recup") ?? "").Trim().ToUpperInvariant();
            var account = _accounts.FirstOrDefault(a => a.Recovery == recovery);
            // Not a 401: that status would make the game wipe the account it still has.
            return account == null ? Reply.Error(404, "code de récupération inconnu")
                : Reply.Ok(new { ok = true, cle = account.Key, code = account.Code });
        }

        private object Line(Account a) => new { id = a.Id, pseudo = a.Name };

        private Reply Me(Account me) => Reply.Ok(new
        {
            ok = true,
            pseudo = me.Name,
            code = me.Code,
            lien = _site + "ami?code=" + me.Code,
            site = _site,
            amis = me.Friends.Select(ById).Where(a => a != null).Select(Line).ToArray(),
            demandes = _requests.Where(r => r.to == me.Id).Select(r => Line(ById(r.from))).ToArray(),
            envoyees = _requests.Where(r => r.from == me.Id).Select(r => Line(ById(r.to))).ToArray(),
        });

        private Reply Add(Account me, string code)
        {
            code = (code ?? "").Trim().ToUpperInvariant();
            var other = _accounts.FirstOrDefault(a => a.Code == code);
            // These two texts are the ones OnlineAccount.AddError turns into advice.
            if (other == null) return Reply.Error(404, "aucun joueur avec ce code");
            if (other == me) return Reply.Error(400, "c'est ton propre code");
            me.Blocked.Remove(other.Id);
            // Already friends, or the other asked first: friends at once.
            if (me.Friends.Contains(other.Id) || _requests.RemoveAll(r => r.from == other.Id && r.to == me.Id) > 0)
            {
                me.Friends.Add(other.Id);
                other.Friends.Add(me.Id);
                return Reply.Ok(new { ok = true, etat = "ami" });
            }
            // A player who blocked me never sees my request; I am not told.
            if (!other.Blocked.Contains(me.Id) && !_requests.Any(r => r.from == me.Id && r.to == other.Id))
                _requests.Add((me.Id, other.Id, Now));
            return Reply.Ok(new { ok = true, etat = "demande" });
        }

        private Reply Respond(Account me, int id, bool accept)
        {
            if (_requests.RemoveAll(r => r.from == id && r.to == me.Id) == 0)
                return Reply.Error(404, "pas de demande de ce joueur");
            if (accept)
            {
                me.Friends.Add(id);
                ById(id)?.Friends.Add(me.Id);
            }
            return Reply.Ok(new { ok = true });
        }

        private Reply Remove(Account me, int id, bool block)
        {
            // Removes the friendship and any request either way (Annuler on a sent request).
            me.Friends.Remove(id);
            ById(id)?.Friends.Remove(me.Id);
            _requests.RemoveAll(r => (r.from == id && r.to == me.Id) || (r.from == me.Id && r.to == id));
            if (block) me.Blocked.Add(id);
            return Reply.Ok(new { ok = true });
        }

        private Reply Delete(Account me)
        {
            _accounts.Remove(me);
            foreach (var a in _accounts) { a.Friends.Remove(me.Id); a.Blocked.Remove(me.Id); }
            _requests.RemoveAll(r => r.from == me.Id || r.to == me.Id);
            foreach (var board in _boards.Values) board.RemoveAll(t => t.Account == me.Id);
            _beaten.RemoveAll(b => b.Victim == me.Id || b.By == me.Id);
            return Reply.Ok(new { ok = true });
        }

        /// <summary>The board's times, best first (an earlier time wins a tie).</summary>
        private List<Time> Ranked(string board)
            => _boards.TryGetValue(board, out var times) ? times.OrderBy(t => t.Ms).ThenBy(t => t.At).ToList() : new List<Time>();

        private Reply Submit(Account me, Request request)
        {
            string board = request.Get("tableau") ?? "";
            int ms = OnlineServers.Int(request, "ms", -1);
            if (board.Length == 0 || ms <= 0) return Reply.Error(400, "temps illisible");
            if (!_boards.TryGetValue(board, out var times)) _boards[board] = times = new List<Time>();
            var mine = times.FirstOrDefault(t => t.Account == me.Id);
            bool record = mine == null || ms < mine.Ms;
            if (record)
            {
                int? before = mine?.Ms;
                if (mine == null) times.Add(mine = new Time { Account = me.Id });
                mine.Ms = ms;
                mine.Car = request.Get("voiture") ?? "";
                mine.At = Now;
                // A single 0 byte is the game's "no ghost".
                mine.Ghost = request.Body != null && request.Body.Length > 1 ? request.Body : null;
                bool first = Ranked(board)[0] == mine;
                // Whoever was ahead of (or level with) my old time and is now behind me hears of it.
                foreach (var other in times.Where(t => t != mine && t.Ms > ms && (before == null || before >= t.Ms)))
                    _beaten.Add(new Beaten { At = Now, Victim = other.Account, By = me.Id, Board = board, Gap = other.Ms - ms, First = first });
            }
            var ranked = Ranked(board);
            var friends = ranked.Where(t => t.Account == me.Id || me.Friends.Contains(t.Account)).ToList();
            int friendIndex = friends.IndexOf(mine);
            var ahead = friendIndex > 0 ? friends[friendIndex - 1] : null;
            return Reply.Ok(new
            {
                ok = true,
                record,
                rang = ranked.IndexOf(mine) + 1,
                total = ranked.Count,
                rang_amis = friendIndex + 1,
                amis = friends.Count,
                devant = ahead == null ? null : new { pseudo = ById(ahead.Account)?.Name, ecart = mine.Ms - ahead.Ms },
            });
        }

        private Reply News(Account me, Request request)
        {
            long since = long.TryParse(request.Get("depuis"), out var s) ? s : 0;
            bool friends = request.Get("amis") == "1", others = request.Get("autres") == "1";
            return Reply.Ok(new
            {
                ok = true,
                maintenant = Now.ToString(),
                semaine = new { numero = (int)Math.Floor((DateTime.UtcNow - WeekZero).TotalDays / 7), tours = 3 },
                demandes = request.Get("demandes") == "1"
                    ? _requests.Where(r => r.to == me.Id && r.at > since).Select(r => new { pseudo = ById(r.from)?.Name }).ToArray()
                    : new object[0],
                battus = _beaten.Where(b => b.Victim == me.Id && b.At > since)
                    .Where(b => me.Friends.Contains(b.By) ? friends : others)
                    // The game sends only a board's id; the weekly boards ("s-<week>") are the one title known here.
                    .Select(b => new { tableau = b.Board, titre = b.Board.StartsWith("s-") ? "Circuit de la semaine" : b.Board, par = ById(b.By)?.Name, ami = me.Friends.Contains(b.By), premier = b.First, ecart = b.Gap })
                    .ToArray(),
            });
        }

        private Reply Board(Account me, string board)
        {
            var ranked = Ranked(board);
            object Row(Time t) => new
            {
                rang = ranked.IndexOf(t) + 1, id = t.Account, ms = t.Ms, pseudo = ById(t.Account)?.Name,
                voiture = t.Car, moi = t.Account == me?.Id, fantome = t.Ghost != null,
            };
            var mine = ranked.FirstOrDefault(t => t.Account == me?.Id);
            return Reply.Ok(new
            {
                ok = true,
                monde = ranked.Take(10).Select(Row).ToArray(),
                amis = me == null ? new object[0]
                    : ranked.Where(t => t.Account == me.Id || me.Friends.Contains(t.Account)).Select(Row).ToArray(),
                moi = mine == null ? null : Row(mine),
                total = ranked.Count,
            });
        }

        private Reply Ghost(Request request)
        {
            int id = OnlineServers.Int(request, "id");
            var time = Ranked(request.Get("tableau") ?? "").FirstOrDefault(t => t.Account == id);
            return time?.Ghost == null ? Reply.Error(404, "fantôme introuvable") : new Reply { Bytes = time.Ghost };
        }
    }
}
