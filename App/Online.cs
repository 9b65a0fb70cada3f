/*
 * Runs two MonoBehaviours: OnlineAccount, a singleton created on first use that talks to an HTTP
 * endpoint for an account with a friend code, friends, leaderboards, news and ghosts, and
 * PlaygroundBootstrap, which builds a free-play race. Most public OnlineAccount methods start a
 * coroutine that goes through WithAccount, which creates an account if none is stored and then
 * runs a *Now routine. Those routines send requests through Call, which attaches the stored key,
 * parses the JSON reply and routes it to an ok or fail callback. Many actions end with RefreshNow,
 * which reloads Current and raises Changed. Account state is kept in PlayerPrefs; Current and the
 * busy counter live in memory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZaltaRel.Core;
using ZaltaRel.Players;
using ZaltaRel.Race;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace ZaltaRel.App
{
    /// <summary>
    /// Compte en ligne du joueur : un code ami à donner, la liste d'amis, et les classements
    /// « amis » / « monde ». La clé du compte est gardée chez le joueur (PlayerPrefs). Sans
    /// serveur joint, tout est silencieux.
    /// </summary>
    public sealed class OnlineAccount : MonoBehaviour
    {
        public const string DefaultEndpoint = "https://jeux.example/ZaltaRel/amis/api.php";
        static OnlineAccount _instance;
        static string _endpoint;
        /// <summary>
        /// Caches the resolution so command-line arguments are read once per process; after that, a
        /// cached null means offline rather than not yet resolved.
        /// </summary>
        static bool _endpointResolved;
        /// <summary>
        /// Number of Call requests in flight, raised before sending and lowered when the request
        /// completes; Busy reads it.
        /// </summary>
        int _busy;
        /// <summary>
        /// Gate that makes concurrent WithAccount coroutines wait instead of each creating its own
        /// account.
        /// </summary>
        bool _creating;
        /// <summary>
        /// PlayerPrefs keys for the account key, friend code, recovery string, last name pushed to
        /// the server and last invite link.
        /// </summary>
        const string KeyPref = "rd.compte.cle", CodePref = "rd.compte.code", RecoveryPref = "rd.compte.recup",
            NamePref = "rd.compte.pseudo", LinkPref = "rd.compte.lien";

        /// <summary>Serveur des comptes : -rdAmis permet de le forcer ; il est nul en éditeur, en
        /// batchmode, en capture et en bench ; sinon c'est le serveur par défaut.</summary>
        public static string Endpoint
        {
            get
            {
                if (_endpointResolved)
                {
                    return _endpoint;
                }
                _endpointResolved = true;
                // A forced argument wins even in the editor; an empty value falls through to the
                // checks below.
                var forced = DevCapture.Argument("-rdAmis");
                if (!string.IsNullOrEmpty(forced))
                {
                    _endpoint = forced;
                }
                else if (Application.isEditor || Application.isBatchMode
                         || DevCapture.Argument("-rdCapture") != null || DevCapture.Argument("-rdBenchRaces") != null)
                {
                    _endpoint = null;
                }
                else
                {
                    _endpoint = DefaultEndpoint;
                }
                return _endpoint;
            }
        }

        public static bool Available => Endpoint != null;

        /// <summary>Instance unique, créée au premier accès et gardée d'une scène à l'autre.</summary>
        public static OnlineAccount Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }
                // Unity's overloaded null check also treats a destroyed instance as null, so a new
                // one is created in that case.
                _instance = new GameObject("Compte en ligne").AddComponent<OnlineAccount>();
                DontDestroyOnLoad(_instance.gameObject);
                return _instance;
            }
        }

        internal static string CurrentKey => Key;

        static string Key
        {
            get => PlayerPrefs.GetString(KeyPref, "");
            // Null is stored as "", so HasAccount's comparison with "" is the only test of account
            // existence; Save runs at once so the key is kept even if the app quits.
            set { PlayerPrefs.SetString(KeyPref, value ?? ""); PlayerPrefs.Save(); }
        }

        public bool HasAccount => Key != "";
        public string Code => PlayerPrefs.GetString(CodePref, "");
        public string InviteLink
        {
            get
            {
                // Example: with code ABCD-1234, a saved link containing ABCD-1234 is returned;
                // after NewCode the saved link no longer contains the new code, so the link is
                // rebuilt from it.
                string saved = PlayerPrefs.GetString(LinkPref, "");
                // dernière annonce du serveur, si elle désigne bien ce compte ; sinon (ou avant
                // la première synchro) lien recomposé depuis le code
                return !string.IsNullOrEmpty(Code) && saved.Contains(Code) ? saved : GameLinks.Invite(Code);
            }
        }
        public string Recovery => PlayerPrefs.GetString(RecoveryPref, "");
        /// <summary>
        /// Last successful "moi" answer; null before the first sync, after ForgetLocal, or when the
        /// reply does not parse.
        /// </summary>
        public Me Current { get; private set; }
        public bool Busy => _busy > 0;
        /// <summary>Levé quand les données du compte changent.</summary>
        public event Action Changed;

        /// <summary>Demandes d'amis en attente, selon la dernière synchro.</summary>
        public int PendingRequests => Current?.demandes?.Length ?? 0;

        /// <summary>
        /// The query is appended unescaped, so callers must start it with "&amp;" and escape its
        /// values themselves; action selects the server operation through ?a=.
        /// </summary>
        IEnumerator Call(string action, Dictionary<string, string> form, Action<string> ok,
            Action<string> fail, byte[] body = null, string query = "")
        {
            if (Endpoint == null)
            {
                fail?.Invoke("classements en ligne indisponibles ici");
                yield break;
            }
            _busy++;
            string url = Endpoint + "?a=" + action + query;
            // A raw body makes a POST with an octet-stream upload, otherwise a form makes a form
            // POST, otherwise a GET; when a body is given, form is ignored.
            using var request = body != null ? new UnityWebRequest(url, "POST")
                : form != null ? UnityWebRequest.Post(url, form) : UnityWebRequest.Get(url);
            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(body) { contentType = "application/octet-stream" };
                request.downloadHandler = new DownloadHandlerBuffer();
            }
            request.timeout = 20;
            // The key header is sent only when a key is stored, so account creation and
            // RecoverNow, which clears the key first, send none.
            if (Key != "")
            {
                request.SetRequestHeader("X-Cle", Key);
            }
            yield return request.SendWebRequest();
            _busy--;
            string text = request.downloadHandler?.text ?? "";
            // Success depends only on the body parsing as JSON with ok true; the HTTP status is
            // not used for that decision.
            var answer = Parse<Answer>(text);
            if (answer != null && answer.ok)
            {
                ok?.Invoke(text);
                yield break;
            }
            // A 401 on any action except account creation wipes the local account, so the next
            // WithAccount call creates a new one.
            if (request.responseCode == 401 && action != "creer")
            {
                // compte disparu du serveur : on repart de zéro le plus discrètement possible,
                // le joueur verra juste un compte neuf au retour
                ForgetLocal();
            }
            // The failure text is the server's erreur when present, otherwise "pas de connexion"
            // for a connection error or "serveur injoignable" for anything else.
            fail?.Invoke(answer?.erreur
                ?? (request.result == UnityWebRequest.Result.ConnectionError ? "pas de connexion" : "serveur injoignable"));
        }

        static T Parse<T>(string json) where T : class
        {
            // Returns null for empty text or JSON that throws; JsonUtility fills only the public
            // fields whose names match keys.
            try { return string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<T>(json); }
            catch (Exception) { return null; }
        }

        /// <summary>Le compte est créé silencieusement au premier besoin (ajout d'un ami, temps
        /// publié, synchro) : un joueur qui n'en a pas besoin n'entend jamais parler de compte
        /// ni de code. Échec → fail, rien n'est gardé à moitié.</summary>
        IEnumerator WithAccount(Action<string> fail, Func<IEnumerator> then)
        {
            // Waits one frame at a time while another coroutine creates the account, then
            // HasAccount is checked again so a second caller reuses the new key.
            while (_creating)
            {
                yield return null;
            }
            if (!HasAccount)
            {
                _creating = true;
                bool created = false;
                string name = AppContext.NameOf(0);
                // On success the name, key, code and recovery string are all stored; on failure
                // Call has already invoked fail and none of them is written.
                yield return Call("creer", new Dictionary<string, string> { ["pseudo"] = name }, text =>
                {
                    var answer = Parse<Answer>(text);
                    PlayerPrefs.SetString(NamePref, name);
                    Key = answer.cle;
                    PlayerPrefs.SetString(CodePref, answer.code);
                    PlayerPrefs.SetString(RecoveryPref, answer.recup);
                    PlayerPrefs.Save();
                    created = true;
                }, fail);
                // Cleared whether or not creation succeeded, so later callers are not stuck
                // waiting.
                _creating = false;
                if (!created)
                {
                    yield break;
                }
            }
            // Runs only once an account exists, either found stored or just created.
            yield return then();
        }

        /// <summary>
        /// Clears the key, code and recovery string but keeps the pushed name and saved link;
        /// Changed lets listeners drop the old account data.
        /// </summary>
        void ForgetLocal()
        {
            Key = "";
            PlayerPrefs.DeleteKey(CodePref);
            PlayerPrefs.DeleteKey(RecoveryPref);
            PlayerPrefs.Save();
            Current = null;
            Changed?.Invoke();
        }

        /// <summary>Synchro silencieuse, seulement avec un compte et si rien n'est en cours.</summary>
        public void CheckRequests()
        {
            // Never creates an account, and skips while any request is in flight so syncs do not
            // overlap.
            if (!HasAccount || Endpoint == null || Busy)
            {
                return;
            }
            StartCoroutine(RefreshNow());
        }

        /// <summary>
        /// fail can only be reached by account creation, since RefreshNow passes no fail callback.
        /// </summary>
        public void Refresh(Action<string> fail = null) => StartCoroutine(WithAccount(fail, RefreshNow));

        IEnumerator RefreshNow()
        {
            // Sync errors are ignored, and Current keeps its previous value when "moi" fails.
            yield return Call("moi", null, text =>
            {
                Current = Parse<Me>(text);
                // The code and link are overwritten only when the server sends them.
                if (Current?.code != null)
                {
                    PlayerPrefs.SetString(CodePref, Current.code);
                }
                if (!string.IsNullOrEmpty(Current?.lien))
                {
                    PlayerPrefs.SetString(LinkPref, Current.lien);
                }
                GameLinks.Remember(Current?.site);
                Changed?.Invoke();
            }, null);
            string name = AppContext.NameOf(0);
            // Pushes the local player-0 name when it differs from the name the server holds.
            if (Current != null && Current.pseudo != name)
            {
                yield return Call("pseudo", new Dictionary<string, string> { ["pseudo"] = name },
                    text =>
                    {
                        // Current keeps the name the server sends back, while NamePref records the
                        // name that was requested.
                        Current.pseudo = Parse<Answer>(text).pseudo;
                        PlayerPrefs.SetString(NamePref, name);
                    }, null);
            }
        }

        public void AddFriend(string code, Action<string> done)
        {
            // le code peut arriver tel quel ou dans un texte copié (FriendCodes) : on n'envoie
            // que la forme canonique au serveur
            string normalized = FriendCodes.Extract(code);
            if (normalized == null)
            {
                done("Pas de code ami dans ce texte. Un code ami ressemble à ROUE-7K3Q : "
                    + "4 lettres, un tiret, 4 lettres ou chiffres");
                return;
            }
            // done also receives the error if account creation fails.
            StartCoroutine(WithAccount(done, () => AddNow(normalized, done)));
        }

        IEnumerator AddNow(string code, Action<string> done)
        {
            yield return Call("ajouter", new Dictionary<string, string> { ["code"] = code }, text =>
            {
                var answer = Parse<Answer>(text);
                // The server's etat "ami" means the add made a friendship at once; any other value
                // is reported as a sent request.
                done(answer.etat == "ami" ? $"Vous êtes amis ! ({code})" : $"Demande envoyée à {code}");
            }, e => done(AddError(e, code)));
            // Runs after success or failure so the friend lists match the server.
            yield return RefreshNow();
        }

        /// <summary>Traduit les erreurs du serveur en une phrase qui dit au joueur quoi faire.</summary>
        static string AddError(string error, string code) => error switch
        {
            "aucun joueur avec ce code" => $"Personne n'a le code {code} : vérifie-le avec ton ami "
                + "(il a peut-être pris un nouveau code)",
            "c'est ton propre code" => $"{code}, c'est ton propre code : il faut celui de ton ami",
            _ => Capitalize(error)
        };

        /// <summary>
        /// id is a Friend.id taken from the pending requests of the last sync.
        /// </summary>
        public void Respond(int id, bool accept, Action<string> done)
        {
            Simple("repondre",
                new Dictionary<string, string> { ["id"] = id.ToString(), ["oui"] = accept ? "1" : "0" },
                accept ? "Vous êtes amis !" : "Demande refusée", done);
        }

        /// <param name="block">Bloquer empêche de redemander.</param>
        public void Remove(int id, bool block, Action<string> done)
        {
            Simple("retirer", new Dictionary<string, string> { ["id"] = id.ToString(), ["bloquer"] = block ? "1" : "0" },
                block ? "Joueur bloqué : il ne peut plus te demander" : "Retiré de tes amis", done);
        }

        /// <summary>
        /// The empty form makes this a POST; the refresh that follows stores the new code, and
        /// InviteLink then stops using the saved link.
        /// </summary>
        public void NewCode(Action<string> done) => Simple("code", new Dictionary<string, string>(),
            "Nouveau code : l'ancien ne marche plus", done);

        void Simple(string action, Dictionary<string, string> form, string success, Action<string> done)
        {
            StartCoroutine(WithAccount(done, () => SimpleNow(action, form, success, done)));
        }

        IEnumerator SimpleNow(string action, Dictionary<string, string> form, string success,
            Action<string> done)
        {
            // done is called once, with either the fixed success text or the capitalized error.
            yield return Call(action, form, _ => done(success), e => done(Capitalize(e)));
            yield return RefreshNow();
        }

        public void Recover(string recovery, Action<string> done) => StartCoroutine(RecoverNow(recovery, done));

        IEnumerator RecoverNow(string recovery, Action<string> done)
        {
            // The old key is cleared so the request is sent without a key header, and it is
            // restored if recovery fails.
            string oldKey = Key;
            Key = "";
            bool ok = false;
            yield return Call("recuperer", new Dictionary<string, string> { ["recup"] = recovery }, text =>
            {
                var answer = Parse<Answer>(text);
                Key = answer.cle;
                PlayerPrefs.SetString(CodePref, answer.code);
                // The recovery string is stored trimmed and uppercased.
                PlayerPrefs.SetString(RecoveryPref, recovery.Trim().ToUpperInvariant());
                PlayerPrefs.Save();
                ok = true;
                done("Compte retrouvé !");
            }, e =>
            {
                Key = oldKey;
                done(Capitalize(e));
            });
            if (!ok)
            {
                yield break;
            }
            yield return RefreshNow();
        }

        /// <summary>
        /// Not wrapped in WithAccount: without an account there is nothing to delete, so none is
        /// created.
        /// </summary>
        public void Delete(Action<string> done)
        {
            if (!HasAccount)
            {
                done("Aucun compte en ligne");
                return;
            }
            StartCoroutine(Call("supprimer", new Dictionary<string, string>(), _ =>
            {
                ForgetLocal();
                done("Compte supprimé : amis, temps et fantômes effacés");
            }, e => done(Capitalize(e))));
        }

        /// <summary>Publie un temps sur un tableau, avec son fantôme ; done reçoit la place
        /// obtenue, ou la raison de l'échec.</summary>
        public void SubmitTime(string board, float seconds, string carId, byte[] ghost,
            Action<LeaderboardPlacement, string> done)
        {
            // Adapts the single-string failure callback to done's two-argument form.
            StartCoroutine(WithAccount(e => done(null, e),
                () => SubmitNow(board, seconds, carId, ghost, done)));
        }

        IEnumerator SubmitNow(string board, float seconds, string carId, byte[] ghost,
            Action<LeaderboardPlacement, string> done)
        {
            string name = AppContext.NameOf(0);
            // The name is pushed only if it changed since the last successful push; a failed push
            // is retried next time and the time is published anyway.
            if (PlayerPrefs.GetString(NamePref, "") != name)
            {
                yield return Call("pseudo", new Dictionary<string, string> { ["pseudo"] = name },
                    _ => PlayerPrefs.SetString(NamePref, name), null);
            }
            // Example: 83.4567 seconds becomes 83457 ms.
            int ms = Mathf.RoundToInt(seconds * 1000f);
            string query = $"&tableau={UnityWebRequest.EscapeURL(board)}&ms={ms}"
                + $"&voiture={UnityWebRequest.EscapeURL(carId ?? "")}";
            // The placement fields are copied into LeaderboardPlacement; Ahead is null without a
            // name ahead and AheadGapMs is 0 without devant.
            yield return Call("temps", null, text =>
            {
                var placement = Parse<Placement>(text);
                done(new LeaderboardPlacement
                {
                    Record = placement.record,
                    Rank = placement.rang,
                    Total = placement.total,
                    FriendRank = placement.rang_amis,
                    Friends = placement.amis,
                    Ahead = string.IsNullOrEmpty(placement.devant?.pseudo) ? null : placement.devant.pseudo,
                    AheadGapMs = placement.devant?.ecart ?? 0
                }, null);
            }, e => done(null, e), ghost != null && ghost.Length != 0 ? ghost : new byte[1], query);
        }

        /// <summary>
        /// These classes are JSON shapes for JsonUtility, so their field names must match the
        /// server's keys exactly.
        /// </summary>
        [Serializable]
        public sealed class Friend
        {
            public int id;
            public string pseudo;
        }

        [Serializable]
        public sealed class Me
        {
            public bool ok;
            public string erreur, pseudo, code, lien, site;
            public Friend[] amis, demandes, envoyees;
        }

        /// <summary>Une ligne de classement.</summary>
        [Serializable]
        public sealed class BoardLine
        {
            public int rang;
            public int id;
            public int ms;
            public string pseudo;
            public string voiture;
            public bool moi;
            public bool fantome;
        }

        /// <summary>
        /// Reply to "classement": top world lines, friend lines, the player's own line and the
        /// board's total.
        /// </summary>
        [Serializable]
        public sealed class Board
        {
            public bool ok;
            public string erreur;
            public BoardLine[] monde;
            public BoardLine[] amis;
            public BoardLine moi;
            public int total;
        }

        [Serializable]
        sealed class Ahead
        {
            public string pseudo;
            public int ecart;
        }

        /// <summary>
        /// Reply to "temps": whether it is a record, world rank out of total, rank among friends
        /// and friend count, plus who is just ahead.
        /// </summary>
        [Serializable]
        sealed class Placement
        {
            public bool ok, record;
            public string erreur;
            public int rang, total, rang_amis, amis;
            public Ahead devant;
        }

        /// <summary>
        /// Common reply shape; each action fills only the fields it uses.
        /// </summary>
        [Serializable]
        sealed class Answer
        {
            public bool ok;
            public string erreur, cle, recup, code, etat, pseudo;
        }

        [Serializable]
        public sealed class NewsWeek
        {
            public int numero;
            public int tours;
            public string ambiance;
        }

        [Serializable]
        public sealed class NewsRequest
        {
            public string pseudo;
        }

        [Serializable]
        public sealed class NewsBeaten
        {
            public string tableau;
            public string titre;
            public string par;
            public bool ami;
            public bool premier;
            public int ecart;
        }

        /// <summary>
        /// Reply to "nouvelles": the current week, friend requests, and times that were beaten.
        /// </summary>
        [Serializable]
        public sealed class News
        {
            public bool ok;
            public string erreur;
            /// <summary>Horodatage posé par le serveur : le prochain « depuis ».</summary>
            public string maintenant;
            public NewsWeek semaine;
            public NewsRequest[] demandes;
            public NewsBeaten[] battus;
        }

        /// <summary>Nouvelles depuis la date donnée ; rien sans compte ni serveur, null en cas
        /// d'échec.</summary>
        public void FetchNews(string since, bool friends, bool others, bool requests,
            Action<News> done)
        {
            // Returns without calling done when there is no account or server.
            if (!HasAccount || Endpoint == null)
            {
                return;
            }
            // since is usually the maintenant of the previous News, and each flag is sent as 1 or
            // 0.
            string query = $"&depuis={UnityWebRequest.EscapeURL(since ?? "")}"
                + $"&amis={(friends ? 1 : 0)}&autres={(others ? 1 : 0)}&demandes={(requests ? 1 : 0)}";
            StartCoroutine(Call("nouvelles", null, text => done(Parse<News>(text)), _ => done(null),
                null, query));
        }

        /// <summary>Classement d'un tableau : monde, amis et sa propre ligne.</summary>
        public void FetchBoard(string board, Action<Board, string> done)
        {
            // No account is needed; the key header is still sent when one is stored.
            StartCoroutine(Call("classement", null, text => done(Parse<Board>(text), null), e => done(null, e),
                null, "&tableau=" + UnityWebRequest.EscapeURL(board)));
        }

        /// <summary>Fantôme d'une ligne de classement, lu comme un RaceReplay. Échec → done avec
        /// la raison.</summary>
        public void FetchGhost(string board, int id, Action<RaceReplay, string> done)
        {
            StartCoroutine(FetchGhostNow(board, id, done));
        }

        /// <summary>
        /// Bypasses Call because the reply is binary rather than JSON; it sends no key header, does
        /// not touch the busy counter and allows 30 seconds.
        /// </summary>
        IEnumerator FetchGhostNow(string board, int id, Action<RaceReplay, string> done)
        {
            if (Endpoint == null)
            {
                done(null, "classements en ligne indisponibles ici");
                yield break;
            }
            using var request = UnityWebRequest.Get(
                $"{Endpoint}?a=fantome&tableau={UnityWebRequest.EscapeURL(board)}&id={id}");
            request.timeout = 30;
            yield return request.SendWebRequest();
            // Any non-success result gives the same message, without the server's reason.
            if (request.result != UnityWebRequest.Result.Success)
            {
                done(null, "fantôme introuvable");
                yield break;
            }
            RaceReplay ghost = null;
            try
            {
                // Unreadable data that throws is logged and then handled like an empty replay.
                ghost = RaceReplay.Deserialize(request.downloadHandler.data);
            }
            catch (Exception error)
            {
                Debug.LogWarning("Fantôme illisible : " + error.Message);
            }
            // A replay with no tracks is rejected as unreadable as well.
            if (ghost == null || ghost.Tracks.Count == 0)
            {
                done(null, "fantôme illisible");
                yield break;
            }
            done(ghost, null);
        }

        static string Capitalize(string text)
        {
            // Example: "pas de connexion" becomes "Pas de connexion"; null or empty text gives "".
            return string.IsNullOrEmpty(text) ? "" : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }

    /// <summary>
    /// Bootstrap du terrain de jeu libre. F2 à n'importe quel moment : retour au lobby.
    /// </summary>
    public sealed class PlaygroundBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Set in Start; OnDestroy uses it to tell whether Start ran.
        /// </summary>
        AppContext _context;
        RaceWorld _world;

        public RaceWorld World => _world;

        void Start()
        {
            _context = AppContext.EnsureExists();
            // Parenting the EventSystem to this object removes it along with the bootstrap.
            new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem)).transform.SetParent(transform, false);
            // Terrain : les joueurs peuvent rejoindre et quitter la course en cours
            _context.LocalPlayers.AcceptJoins = true;
            _context.EnsureTouchPlayer();
            // A new seed each time, so every playground session gets a new setup.
            var setup = new RaceSetup(_context.NewSeed(), _context.Config.PlaygroundRules);
            _world = RaceWorld.Build(_context, setup, transform);
            _world.Hud.EmptyMessage =
                "Playground — appuie sur un bouton de manette ou une touche (ZQSD, flèches) pour rouler\n"
                + "<size=75%>Jusqu'à 4 joueurs · maintenir Annuler (B, Échap) pour quitter sa place · F2 : retour au lobby</size>";
            // The race starts before the join and leave handlers are attached.
            _world.Director.StartRace();
            // Players who join or leave later become or stop being live racers; the handlers are
            // removed in OnDestroy.
            _context.LocalPlayers.PlayerJoined += OnPlayerJoined;
            _context.LocalPlayers.PlayerLeft += OnPlayerLeft;
        }

        void Update()
        {
            // The pattern is false when no keyboard is connected, so no null check is needed.
            if (Keyboard.current is { f2Key: { wasPressedThisFrame: true } })
            {
                AppContext.Load("Lobby");
            }
        }

        void OnPlayerJoined(LocalPlayer player)
        {
            _world.Director.AddLive(player.Participant);
        }

        void OnPlayerLeft(LocalPlayer player)
        {
            _world.Director.RemoveLive(player.Participant);
        }

        void OnDestroy()
        {
            // _context is null when Start never ran, so there is nothing to unsubscribe.
            if (_context == null)
            {
                return;
            }
            _context.LocalPlayers.PlayerJoined -= OnPlayerJoined;
            _context.LocalPlayers.PlayerLeft -= OnPlayerLeft;
        }
    }
}
