/*
 * Talks to a web service that lists, creates, joins and keeps alive online game rooms. Each
 * request runs as a coroutine on one lazily created object that persists across scenes. Every
 * action goes through Call, which builds the URL and sends a GET or a form POST with the account
 * key header. Call parses the JSON reply into one shared Answer shape and invokes the success
 * callback only when its ok flag is set. The room list is cached in the component: RefreshIfOld
 * throttles reloads and Forget clears the cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace ZaltaRel.Net
{
    /// <summary>Un salon, tel que le worker le décrit.</summary>
    [Serializable]
    public sealed class SalonInfo
    {
        /// <summary>
        /// Field names must match the JSON keys, because JsonUtility fills public fields by name
        /// and leaves missing ones at their defaults.
        /// </summary>
        public string id;
        public string nom;
        public int joueurs;
        public int places;
        public int ambiance;
        public bool en_course;
        public bool ami;
        public bool @public;
        /// <summary>
        /// A room accepts newcomers while no race runs and a seat is free: 7 of 8 players is
        /// joinable, 8 of 8 is not.
        /// </summary>
        public bool Joinable => !en_course && joueurs < places;
    }

    /// <summary>
    /// Client du worker des salons en ligne : tout passe par l'URL du worker,
    /// actions `?a=liste|creer|battement|fermer|rejoindre`, réponse en JSON.
    /// Le host reste seul maître de son salon : il n'a qu'à faire battre le cœur.
    /// </summary>
    public sealed class SalonService : MonoBehaviour
    {
        private const int ProtocolVersion = 4;
        private const int Places = 8;

        private static SalonService _instance;
        public static string Endpoint { get; set; }
        /// <summary>
        /// Evaluated on each request, so a key that changes later is picked up; an empty result
        /// sends no header.
        /// </summary>
        public static Func<string> AccountKey { get; set; }
        public static bool Available => !string.IsNullOrEmpty(Endpoint);

        public static SalonService Instance
        {
            get
            {
                if (_instance != null) return _instance;
                // Created on first access and kept across scene loads, so running coroutines
                // survive scene changes.
                _instance = new GameObject("Salons en ligne").AddComponent<SalonService>();
                DontDestroyOnLoad(_instance.gameObject);
                return _instance;
            }
        }

        private readonly List<SalonInfo> _games = new List<SalonInfo>();
        private bool _listing;
        /// <summary>
        /// Negative infinity makes the first RefreshIfOld list at once, whatever the time.
        /// </summary>
        private float _listedAt = float.NegativeInfinity;
        public IReadOnlyList<SalonInfo> Games => _games;
        public bool Listed { get; private set; }
        public string ListError { get; private set; } = "";

        public void RefreshIfOld(float every = 4f)
        {
            // With the default of 4 s and a listing that finished at 10 s, calls before 14 s do
            // nothing and the next call reloads.
            if (!Available || _listing || Time.unscaledTime - _listedAt < every) return;
            StartCoroutine(List(null));
        }

        /// <summary>
        /// Starts a listing without the age or in-flight checks, and calls done even when the
        /// listing fails.
        /// </summary>
        public void Refresh(Action done) => StartCoroutine(List(done));

        public void Forget()
        {
            _games.Clear();
            Listed = false;
            ListError = "";
            _listedAt = float.NegativeInfinity;
        }

        [Serializable]
        private sealed class Answer
        {
            /// <summary>
            /// One shape serves every action; each reply fills only the fields it needs.
            /// </summary>
            public bool ok;
            public string erreur;
            public string id, code, cle, jeton, relais, nom;
            public SalonInfo[] salons;
        }

        // On n'avoue la vieillesse d'une tentative qu'une fois la réponse reçue :
        // pendant l'appel, `_listing` suffit à ne pas empiler les demandes.
        private IEnumerator List(Action done)
        {
            _listing = true;
            yield return Call(
                "liste",
                null,
                $"&protocole={ProtocolVersion}",
                answer =>
                {
                    // A successful reply replaces the whole list. On failure, the previous list
                    // and the Listed flag stay and only the error is set.
                    _games.Clear();
                    if (answer.salons != null) _games.AddRange(answer.salons);
                    Listed = true;
                    ListError = "";
                },
                error => ListError = error);
            _listing = false;
            _listedAt = Time.unscaledTime;
            done?.Invoke();
        }

        /// <summary>
        /// The ok callback receives id, code, key, relay token and relay address, in that order,
        /// from the creation reply.
        /// </summary>
        public void Create(string pseudo, bool isPublic, int theme, int players,
            Action<string, string, string, string, string> ok, Action<string> fail)
        {
            StartCoroutine(Call("creer",
                new Dictionary<string, string>
                {
                    ["pseudo"] = pseudo ?? "",
                    ["public"] = isPublic ? "1" : "0",
                    ["protocole"] = ProtocolVersion.ToString(),
                    ["ambiance"] = theme.ToString(),
                    ["joueurs"] = players.ToString(),
                    ["places"] = Places.ToString(),
                },
                "",
                answer => ok(answer.id, answer.code, answer.cle, answer.jeton, answer.relais),
                fail));
        }

        public void Heartbeat(string id, string key, int players, bool racing, int theme, Action<string> fail)
        {
            // Success is ignored; only failures reach the caller.
            StartCoroutine(Call("battement",
                new Dictionary<string, string>
                {
                    ["id"] = id, ["cle"] = key,
                    ["joueurs"] = players.ToString(),
                    ["en_course"] = racing ? "1" : "0",
                    ["ambiance"] = theme.ToString(),
                },
                "",
                _ => { },
                fail));
        }

        /// <summary>Fermeture volontaire : le salon disparaît sans attendre la fin des battements.</summary>
        public void Close(string id, string key)
        {
            StartCoroutine(Call("fermer",
                new Dictionary<string, string>() { ["id"] = id, ["cle"] = key },
                "",
                _ => { },
                _ => { }));
        }

        // Accepte un code ou un identifiant de salon.
        public void Join(string idOrCode, Action<string, string, string> ok, Action<string> fail)
        {
            // The ok callback receives the relay token, the relay address and the room name.
            StartCoroutine(Call("rejoindre",
                new Dictionary<string, string>() { ["salon"] = idOrCode ?? "", ["protocole"] = ProtocolVersion.ToString() },
                "",
                answer => ok(answer.jeton, answer.relais, answer.nom),
                fail));
        }

        private IEnumerator Call(string action, Dictionary<string, string> form, string query, Action<Answer> ok, Action<string> fail)
        {
            // Reported through the failure callback rather than thrown, so callers handle it like
            // any server error.
            if (!Available) { fail?.Invoke("parties en ligne indisponibles ici"); yield break; }
            var url = Endpoint + "?a=" + action + query;
            // A form means POST, otherwise GET. The using declaration disposes the request when
            // the coroutine ends.
            using var request = form != null ? UnityWebRequest.Post(url, form) : UnityWebRequest.Get(url);
            request.timeout = 15;
            var key = AccountKey?.Invoke();
            if (!string.IsNullOrEmpty(key)) request.SetRequestHeader("X-Cle", key);
            yield return request.SendWebRequest();

            Answer answer = null;
            try
            {
                var body = request.downloadHandler?.text;
                // A body that is not valid JSON counts as no answer and takes the failure path.
                if (!string.IsNullOrEmpty(body)) answer = JsonUtility.FromJson<Answer>(body);
            }
            catch (Exception) { answer = null; }

            // The server's own error text wins. Otherwise a connection error is told apart from
            // every other failure, such as an HTTP error without a readable body.
            if (answer != null && answer.ok) ok?.Invoke(answer);
            else fail?.Invoke(answer?.erreur ?? (request.result == UnityWebRequest.Result.ConnectionError ? "pas de connexion" : "serveur des parties injoignable"));
        }
    }
}
