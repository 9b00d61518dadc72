// Unity engine stand-in for BrasaVia: UnityWebRequest does real HTTP through HttpClient; the result is handed
// over on the engine loop (coroutines and awaits resume there), as Unity does on its main thread.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] Data;
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { Data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        private readonly System.Collections.Generic.Dictionary<string, string> _headers = new System.Collections.Generic.Dictionary<string, string>();

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        /// <summary>
        /// A second call starts a second HTTP request here. Unity refuses to send a request that
        /// has already been sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            var loop = EngineLoop.Context;
            Task.Run(async () =>
            {
                byte[] body = null; long code = 0; string err = null; Result res;
                try
                {
                    using var msg = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler?.Data != null)
                    {
                        msg.Content = new ByteArrayContent(uploadHandler.Data);
                        string type = uploadHandler.contentType;
                        if (_headers.TryGetValue("Content-Type", out var ct)) type = ct;
                        if (!string.IsNullOrEmpty(type)) msg.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                    }
                    foreach (var h in _headers)
                        if (h.Key != "Content-Type") msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using var cts = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
                    using var resp = await Client.SendAsync(msg, cts.Token);
                    code = (long)resp.StatusCode;
                    body = await resp.Content.ReadAsByteArrayAsync();
                    res = resp.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    if (res != Result.Success) err = $"HTTP/1.1 {code} {resp.ReasonPhrase}";
                }
                catch (OperationCanceledException) { res = Result.ConnectionError; err = "Request timeout"; }
                catch (Exception) { res = Result.ConnectionError; err = "Cannot connect to destination host"; }
                loop.Post(_ =>
                {
                    responseCode = code; error = err; result = res; isDone = true;
                    if (downloadHandler != null) downloadHandler.data = body;
                    op.Complete();
                }, null);
            });
            return op;
        }

        /// <summary>
        /// Does nothing and leaves the handlers as they are. In Unity, Dispose releases the request
        /// and by default also disposes its upload and download handlers.
        /// </summary>
        public void Dispose() { }
    }
}
