// Stands in for the online salon "worker" that SalonService calls (?a=liste, creer, battement,
// fermer, rejoindre): the list of open games, each kept alive by its host's heartbeat, and the
// relay tokens handed to the host and to each joining player. All in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaRel.Online
{
    internal sealed class Salon
    {
        public string Id, Code, Key, Name;
        public bool Public, Racing;
        public int Protocol, Theme, Players, Places;
        public int? HostAccount;
        public DateTime BeatAt;
    }

    internal sealed class SalonWorker
    {
        /// <summary>Heartbeats come every 10 s; a salon silent for three of them is gone.</summary>
        private static readonly TimeSpan Silence = TimeSpan.FromSeconds(30);
        private const string CodeLetters = "ABCDEFGHJKMNPQRTUVWXYZ2346789";

        private readonly AccountApi _accounts;
        private readonly Relay _relay;
        private readonly string _relayAddress;
        private readonly List<Salon> _salons = new List<Salon>();

        public SalonWorker(AccountApi accounts, Relay relay, string relayAddress)
        {
            _accounts = accounts;
            _relay = relay;
            _relayAddress = relayAddress;
        }

        public Reply Handle(Request request)
        {
            foreach (var gone in _salons.Where(s => DateTime.UtcNow - s.BeatAt > Silence).ToList())
                Close(gone);
            switch (request.Action)
            {
                case "liste": return List(request);
                case "creer": return Create(request);
                case "battement":
                case "fermer":
                    var salon = _salons.FirstOrDefault(s => s.Id == request.Get("id"));
                    if (salon == null) return Reply.Error(404, "partie inconnue");
                    if (salon.Key != request.Get("cle")) return Reply.Error(403, "clé de la partie refusée");
                    if (request.Action == "fermer") Close(salon);
                    else
                    {
                        salon.BeatAt = DateTime.UtcNow;
                        salon.Players = OnlineServers.Int(request, "joueurs", salon.Players);
                        salon.Racing = request.Get("en_course") == "1";
                        salon.Theme = OnlineServers.Int(request, "ambiance", salon.Theme);
                    }
                    return Reply.Ok(new { ok = true });
                case "rejoindre": return Join(request);
                default: return Reply.Error(400, "action inconnue");
            }
        }

        private void Close(Salon salon)
        {
            _salons.Remove(salon);
            _relay.Forget(salon);
        }

        private Reply List(Request request)
        {
            int protocol = OnlineServers.Int(request, "protocole");
            int? me = _accounts.AccountOf(request.Key);
            // Public games, and friends' games when the caller's account is known.
            return Reply.Ok(new
            {
                ok = true,
                salons = _salons.Where(s => s.Protocol == protocol)
                    .Select(s => (salon: s, friend: me != null && s.HostAccount != null && _accounts.AreFriends(me.Value, s.HostAccount.Value)))
                    .Where(x => x.salon.Public || x.friend)
                    .Select(x => new Dictionary<string, object>
                    {
                        ["id"] = x.salon.Id, ["nom"] = x.salon.Name, ["joueurs"] = x.salon.Players, ["places"] = x.salon.Places,
                        ["ambiance"] = x.salon.Theme, ["en_course"] = x.salon.Racing, ["ami"] = x.friend, ["public"] = x.salon.Public,
                    })
                    .ToArray(),
            });
        }

        private Reply Create(Request request)
        {
            string code;
            do code = OnlineServers.Draw(CodeLetters, 6);
            while (_salons.Any(s => s.Code == code));
            string pseudo = (request.Get("pseudo") ?? "").Trim();
            var salon = new Salon
            {
                // 12 characters, so NetSession never takes an id for a 6-letter code.
                Id = OnlineServers.Draw("0123456789abcdef", 12),
                Code = code,
                Key = OnlineServers.Draw("0123456789abcdef", 32),
                Name = pseudo.Length == 0 ? "Partie ZaltaRel" : "Partie de " + pseudo,
                Public = request.Get("public") == "1",
                Protocol = OnlineServers.Int(request, "protocole"),
                Theme = OnlineServers.Int(request, "ambiance"),
                Players = Math.Max(1, OnlineServers.Int(request, "joueurs", 1)),
                Places = Math.Max(2, OnlineServers.Int(request, "places", 8)),
                HostAccount = _accounts.AccountOf(request.Key),
                BeatAt = DateTime.UtcNow,
            };
            _salons.Add(salon);
            return Reply.Ok(new
            {
                ok = true, id = salon.Id, code = salon.Code, cle = salon.Key,
                jeton = _relay.Token(salon, true), relais = _relayAddress,
            });
        }

        private Reply Join(Request request)
        {
            string wanted = (request.Get("salon") ?? "").Trim();
            var salon = _salons.FirstOrDefault(s => s.Id == wanted || s.Code == wanted.ToUpperInvariant());
            if (salon == null) return Reply.Error(404, "partie introuvable");
            if (salon.Protocol != OnlineServers.Int(request, "protocole")) return Reply.Error(409, "versions du jeu différentes : mets-toi à jour");
            if (salon.Players >= salon.Places) return Reply.Error(409, "partie complète");
            return Reply.Ok(new { ok = true, jeton = _relay.Token(salon, false), relais = _relayAddress, nom = salon.Name });
        }
    }
}
