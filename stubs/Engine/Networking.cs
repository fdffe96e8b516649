// Stand-in for Unity's UnityEngine.Networking: web requests done for real with HttpClient. The environment
// variable URL_REWRITE, as "https://from.origin=http://to.origin", sends one origin to another (the wiki's to
// its replacement on 127.0.0.1); unset, addresses are used as given.
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler
    {
        internal byte[] data = new byte[0];
        public string text => Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        // The texture's size is read from the PNG's header: width and height, big-endian, at bytes 16 and 20.
        public static Texture2D GetContent(UnityWebRequest request)
        {
            // Only the size is read, so pixels stay unset where Unity decodes the image into them,
            // and data under 24 bytes throws.
            byte[] d = request.downloadHandler.data;
            Func<int, int> int32 = i => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
            return new Texture2D(int32(16), int32(20)) { name = request.url };
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string url) => new UnityWebRequest(url, new DownloadHandlerTexture());
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient http = new HttpClient();
        private readonly HttpRequestMessage request;

        public readonly string url;
        public int timeout;                 // seconds, 0 for none
        public Result result;
        public string error;
        public DownloadHandler downloadHandler;

        public UnityWebRequest(string url, DownloadHandler handler)
        {
            this.url = url;
            downloadHandler = handler;
            request = new HttpRequestMessage(HttpMethod.Get, Rewrite(url));
        }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, new DownloadHandler());

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        private static string Rewrite(string url)
        {
            string map = Environment.GetEnvironmentVariable("URL_REWRITE");
            int eq = map == null ? -1 : map.IndexOf('=');
            return eq > 0 && url.StartsWith(map.Substring(0, eq)) ? map.Substring(eq + 1) + url.Substring(eq) : url;
        }

        public void SetRequestHeader(string name, string value)
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Send(op);
            return op;
        }

        /// <summary>
        /// With no synchronization context, the result and done are set on a thread-pool thread,
        /// while Unity completes requests on its main thread.
        /// </summary>
        private async void Send(UnityWebRequestAsyncOperation op)
        {
            try
            {
                using (var cts = new CancellationTokenSource(timeout > 0 ? timeout * 1000 : -1))
                using (var resp = await http.SendAsync(request, cts.Token))
                {
                    downloadHandler.data = await resp.Content.ReadAsByteArrayAsync();
                    result = resp.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    if (!resp.IsSuccessStatusCode) error = "HTTP/1.1 " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
            op.done = true;
        }

        public void Dispose()
        {
            request.Dispose();
        }
    }
}
