// Stand-in for UnityEngine.WWW and UnityEngine.Experimental.Networking.UnityWebRequest: real HTTP requests through
// HttpClient, finished in the background and read on the main thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>An HTTP exchange run in the background: the status, headers and body once it has finished.</summary>
    internal sealed class HttpExchange
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly Task task;
        public int Status;
        public string StatusLine;
        public byte[] Body = new byte[0];
        public string Error;
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();

        public HttpExchange(string url, byte[] postData, IEnumerable<KeyValuePair<string, string>> headers)
        {
            var request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
            if (postData != null) request.Content = new ByteArrayContent(postData);
            foreach (var header in headers)
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null)
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            task = Run(request);
        }

        public bool IsDone { get { return task.IsCompleted; } }

        private async Task Run(HttpRequestMessage request)
        {
            try
            {
                using (var response = await client.SendAsync(request))
                {
                    Body = await response.Content.ReadAsByteArrayAsync();
                    Status = (int)response.StatusCode;
                    StatusLine = "HTTP/" + response.Version + " " + Status + " " + response.ReasonPhrase;
                    foreach (var header in response.Headers.Concat(response.Content.Headers))
                        Headers[header.Key] = string.Join(", ", header.Value);
                }
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
        }
    }

    public sealed class WWW : CustomYieldInstruction, IDisposable
    {
        private readonly HttpExchange exchange;

        public WWW(string url) : this(url, null, new Dictionary<string, string>()) { }

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            exchange = new HttpExchange(url, postData, headers);
        }

        public bool isDone { get { return exchange.IsDone; } }
        public override bool keepWaiting { get { return !isDone; } }

        /// <summary>Set when no response came, or the status is 400 or above; as on the phones, a 403 leaves it empty and is read
        /// from the STATUS header (the avatar code relies on that).</summary>
        public string error
        {
            get
            {
                Wait();
                if (exchange.Error != null) return exchange.Error;
                return exchange.Status >= 400 && exchange.Status != 403 ? exchange.Status.ToString() : null;
            }
        }

        /// <summary>Header names in upper case, and the status line under STATUS.</summary>
        public Dictionary<string, string> responseHeaders
        {
            get
            {
                Wait();
                var headers = exchange.Headers.ToDictionary(h => h.Key.ToUpperInvariant(), h => h.Value);
                if (exchange.StatusLine != null) headers["STATUS"] = exchange.StatusLine;
                return headers;
            }
        }

        public string text { get { Wait(); return System.Text.Encoding.UTF8.GetString(exchange.Body); } }

        public Texture2D texture
        {
            get
            {
                var texture = new Texture2D(2, 2);
                LoadImageIntoTexture(texture);
                return texture;
            }
        }

        public void LoadImageIntoTexture(Texture2D texture)
        {
            Wait();
            texture.LoadImage(exchange.Body);
        }

        private void Wait()
        {
            while (!exchange.IsDone) System.Threading.Thread.Sleep(1);
        }

        /// <summary>
        /// Does nothing, so the request runs on to its end, whereas Unity aborts it and frees its
        /// resources.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.Experimental.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal HttpExchange exchange;

        public bool isDone { get { return exchange != null && exchange.IsDone; } }
        public byte[] data { get { return exchange.Body; } }

        public void Dispose() { }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture
        {
            get
            {
                var texture = new Texture2D(2, 2);
                return texture.LoadImage(data) ? texture : null;
            }
        }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        private readonly string url;
        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        private HttpExchange exchange;

        private UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        public static UnityWebRequest GetTexture(string uri) { return new UnityWebRequest(uri, new DownloadHandlerTexture()); }

        public DownloadHandler downloadHandler { get; private set; }
        public bool disposeDownloadHandlerOnDispose { get; set; }
        public bool disposeUploadHandlerOnDispose { get; set; }
        public long responseCode { get { return exchange == null || !exchange.IsDone ? -1 : exchange.Status; } }
        public bool isError { get { return exchange != null && exchange.IsDone && exchange.Error != null; } }
        public string error { get { return exchange == null ? null : exchange.Error; } }

        public void SetRequestHeader(string name, string value) { requestHeaders[name] = value; }

        public AsyncOperation Send()
        {
            exchange = new HttpExchange(url, null, requestHeaders);
            downloadHandler.exchange = exchange;
            var operation = new AsyncOperation();
            // Unlike Unity, sending adds a GameObject named UnityWebRequest to the scene; it marks
            // the operation done on the first Update after the exchange ends, then destroys
            // itself.
            var watcher = new GameObject("UnityWebRequest");
            watcher.AddComponent<Watcher>().Begin(exchange, operation);
            return operation;
        }

        public string GetResponseHeader(string name)
        {
            string value;
            return exchange == null ? null : exchange.Headers.TryGetValue(name, out value) ? value : exchange.Headers.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public Dictionary<string, string> GetResponseHeaders() { return exchange == null ? null : new Dictionary<string, string>(exchange.Headers, StringComparer.OrdinalIgnoreCase); }

        /// <summary>
        /// Does nothing, so the request is not aborted as it is in Unity.
        /// </summary>
        public void Dispose() { }

        /// <summary>Marks the operation done on the main thread once the exchange has finished.</summary>
        private sealed class Watcher : MonoBehaviour
        {
            private HttpExchange exchange;
            private AsyncOperation operation;

            public void Begin(HttpExchange exchange, AsyncOperation operation)
            {
                this.exchange = exchange;
                this.operation = operation;
            }

            private void Update()
            {
                if (exchange == null || !exchange.IsDone) return;
                operation.isDone = true;
                Destroy(gameObject);
            }
        }
    }
}

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        public AssertionException(string message, string userMessage) : base(message) { }
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        /// <summary>The sprite's rectangle in its texture's UV space: (left, bottom, right, top).</summary>
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            var tex = sprite.texture;
            if (tex == null || tex.width == 0 || tex.height == 0) return new Vector4(0, 0, 1, 1);
            var r = sprite.rect;
            return new Vector4(r.x / tex.width, r.y / tex.height, (r.x + r.width) / tex.width, (r.y + r.height) / tex.height);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }
}
