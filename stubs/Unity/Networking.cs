// Stand-in for Unity's web requests (UnityEngine.Networking): UnityWebRequest sent for real over
// HttpClient. SendWebRequest returns an AsyncOperation a coroutine yields on; it is done once the
// answer (or the failure) is in: responseCode, result and the download handler's data and text.
// A form (Post with fields) goes as application/x-www-form-urlencoded, as in Unity.
// Only 127.0.0.1 is reached: another host fails at once, as on a machine without network.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient s_Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly List<(string name, string value)> _headers = new List<(string, string)>();
        CancellationTokenSource _cancel;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits as long as it takes.</summary>
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;

        public static UnityWebRequest Get(string uri)
            => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            var body = new StringBuilder();
            foreach (var field in formFields)
            {
                if (body.Length > 0) body.Append('&');
                body.Append(EscapeURL(field.Key)).Append('=').Append(EscapeURL(field.Value ?? ""));
            }
            return new UnityWebRequest(uri, "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body.ToString())) { contentType = "application/x-www-form-urlencoded" },
                downloadHandler = new DownloadHandlerBuffer(),
            };
        }

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        /// <summary>
        /// Each call is appended to the list, so setting one header twice sends both values,
        /// whereas Unity's SetRequestHeader replaces the header's earlier value.
        /// </summary>
        public void SetRequestHeader(string name, string value) => _headers.Add((name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation { webRequest = this };
            _cancel = new CancellationTokenSource();
            if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            // The operation is completed from a thread-pool continuation rather than on Unity's
            // main thread. So result, responseCode, error and the handler's data change on that
            // worker thread.
            Task.Run(() => Send(_cancel.Token)).ContinueWith(_ =>
            {
                Thread.MemoryBarrier();
                operation.Complete();
            });
            return operation;
        }

        async Task Send(CancellationToken cancel)
        {
            try
            {
                // Runs and tests talk to nothing but 127.0.0.1.
                if (!new Uri(url).IsLoopback) throw new HttpRequestException("Cannot resolve destination host");
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null || method == "POST" || method == "PUT")
                {
                    request.Content = new ByteArrayContent(uploadHandler?.data ?? Array.Empty<byte>());
                    if (uploadHandler?.contentType != null)
                        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
                }
                foreach (var (name, value) in _headers)
                    if (!request.Headers.TryAddWithoutValidation(name, value) && request.Content != null)
                    {
                        request.Content.Headers.Remove(name);
                        request.Content.Headers.TryAddWithoutValidation(name, value);
                    }
                using HttpResponseMessage response = await s_Client.SendAsync(request, cancel);
                byte[] data = await response.Content.ReadAsByteArrayAsync(cancel);
                downloadHandler?.Receive(data);
                responseCode = (long)response.StatusCode;
                if (responseCode >= 400)
                {
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                    result = Result.ProtocolError;
                }
                else result = Result.Success;
            }
            catch (OperationCanceledException)
            {
                error = "Request timeout";
                result = Result.ConnectionError;
            }
            catch (Exception e)
            {
                error = e.Message;
                result = Result.ConnectionError;
            }
        }

        public void Dispose()
        {
            _cancel?.Cancel();
            _cancel?.Dispose();
            _cancel = null;
        }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public abstract partial class UploadHandler : IDisposable
    {
        public string contentType { get; set; }
        public byte[] data { get; protected set; }
        /// <summary>
        /// Disposing does nothing in this stub, whereas Unity's Dispose frees the handler's native
        /// memory.
        /// </summary>
        public void Dispose() { }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public abstract partial class DownloadHandler : IDisposable
    {
        byte[] _data;

        public byte[] data => _data;
        public string text => _data != null ? Encoding.UTF8.GetString(_data) : null;
        public bool isDone => _data != null;
        public void Dispose() { }

        internal void Receive(byte[] data) => _data = data;
    }

    public partial class DownloadHandlerBuffer : DownloadHandler { }
}
