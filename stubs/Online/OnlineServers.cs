// Stands in for the web host of the game's servers: one HttpListener on 127.0.0.1 serving the
// account API under /amis and the salon worker under /salons, plus the UDP relay on the same port
// number. Everything is kept in memory. Tests host it in-process with Start(port) / Stop().
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Web;

namespace ZaltaRel.Online
{
    /// <summary>One request as the handlers see it: action, query, form fields, raw body, X-Cle.</summary>
    internal sealed class Request
    {
        public string Action;
        public NameValueCollection Query, Form;
        public byte[] Body;
        public string Key;
        public string Get(string name) => Form?[name] ?? Query[name];
    }

    /// <summary>An answer: HTTP status and either a JSON object or raw bytes.</summary>
    internal sealed class Reply
    {
        public int Status = 200;
        public object Json;
        public byte[] Bytes;
        public static Reply Ok(object json) => new Reply { Json = json };
        public static Reply Error(int status, string error) => new Reply { Status = status, Json = new { ok = false, erreur = error } };
    }

    public sealed class OnlineServers
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>One lock for all state: the HTTP thread and the relay thread share the salons.</summary>
        internal readonly object Gate = new object();
        private HttpListener _listener;
        private Thread _thread;
        private AccountApi _accounts;
        private SalonWorker _salons;
        private Relay _relay;

        public int Port { get; private set; }
        public string AccountEndpoint => $"http://127.0.0.1:{Port}/amis";
        public string SalonEndpoint => $"http://127.0.0.1:{Port}/salons";
        public string RelayAddress => $"127.0.0.1:{Port}";

        /// <summary>Starts the three servers; port 0 picks a free one (read it back from Port).</summary>
        public void Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _accounts = new AccountApi($"http://127.0.0.1:{port}/");
            _relay = new Relay(Gate, port);
            _salons = new SalonWorker(_accounts, _relay, RelayAddress);
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "Serveurs en ligne" };
            _thread.Start();
        }

        public void Stop()
        {
            try { _listener?.Stop(); _listener?.Close(); } catch (Exception) { }
            _relay?.Dispose();
            _thread?.Join(1000);
            _listener = null;
        }

        private void Serve()
        {
            var listener = _listener;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }   // Stop
                try { Answer(context); }
                catch (Exception e) { Console.Error.WriteLine("Serveurs en ligne : " + e); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var http = context.Request;
            var request = new Request
            {
                Query = http.QueryString,
                Action = http.QueryString["a"] ?? "",
                Key = http.Headers["X-Cle"],
            };
            if (http.HasEntityBody)
            {
                using var memory = new MemoryStream();
                http.InputStream.CopyTo(memory);
                request.Body = memory.ToArray();
                // Forms come url-encoded (UnityWebRequest.Post); a ghost comes as octet-stream.
                if (!(http.ContentType ?? "").StartsWith("application/octet-stream", StringComparison.OrdinalIgnoreCase))
                    request.Form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(request.Body));
            }
            string path = http.Url.AbsolutePath.TrimEnd('/');
            Reply reply;
            lock (Gate)
                reply = path.StartsWith("/amis") ? _accounts.Handle(request)
                    : path.StartsWith("/salons") ? _salons.Handle(request)
                    : Reply.Error(404, "adresse inconnue");
            var response = context.Response;
            response.StatusCode = reply.Status;
            byte[] bytes = reply.Bytes ?? JsonSerializer.SerializeToUtf8Bytes(reply.Json, JsonOptions);
            response.ContentType = reply.Bytes != null ? "application/octet-stream" : "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        /// <summary>Random letters from an alphabet, for keys, codes and ids.</summary>
        internal static string Draw(string alphabet, int length)
        {
            var text = new StringBuilder(length);
            for (int i = 0; i < length; i++)
                text.Append(alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)]);
            return text.ToString();
        }

        internal static int Int(Request request, string name, int fallback = 0)
            => int.TryParse(request.Get(name), out var value) ? value : fallback;
    }
}
