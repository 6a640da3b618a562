// Stand-in for Unity's UnityWebRequest (UnityEngine.Networking): real HTTP through HttpClient,
// finished in the background and polled by coroutines through its AsyncOperation.
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly string _url;
        private readonly string _method;
        private string _contentType;

        public UnityWebRequest(string url, string method) { _url = url; _method = method; }

        public static UnityWebRequest Get(string url) =>
            new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Delete(string url) => new UnityWebRequest(url, "DELETE");

        public static string EscapeURL(string s) => Uri.EscapeDataString(s);

        public UploadHandlerRaw uploadHandler { get; set; }
        public DownloadHandlerBuffer downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Only Content-Type is kept and every other header is dropped, unlike Unity, which sends
        /// each header set here with the request.
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) _contentType = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    using (var cts = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan))
                    using (var msg = new HttpRequestMessage(new HttpMethod(_method), _url))
                    {
                        if (uploadHandler != null)
                        {
                            msg.Content = new ByteArrayContent(uploadHandler.data);
                            if (_contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", _contentType);
                        }
                        using (var res = await Http.SendAsync(msg, cts.Token))
                        {
                            var body = await res.Content.ReadAsByteArrayAsync();
                            if (downloadHandler != null) downloadHandler.text = Encoding.UTF8.GetString(body);
                            result = res.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                            if (!res.IsSuccessStatusCode) error = $"HTTP/1.1 {(int)res.StatusCode} {res.ReasonPhrase}";
                        }
                    }
                }
                catch (HttpRequestException e) when (e.InnerException is SocketException)
                {
                    result = Result.ConnectionError;
                    error = "Cannot connect to destination host";
                }
                catch (OperationCanceledException)
                {
                    result = Result.ConnectionError;
                    error = "Request timeout";
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e.Message;
                }
                op.done = true;
            });
            return op;
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UploadHandlerRaw
    {
        internal readonly byte[] data;
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandlerBuffer
    {
        public string text { get; internal set; }
    }
}
