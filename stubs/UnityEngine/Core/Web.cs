// Stand-in for the Unity engine (UnityEngine.WWW, WWWForm, UnityEngine.Networking.UnityWebRequest
// and its handlers): requests really run, file paths read from disk and http(s) URLs through HttpClient,
// on a task the player loop waits on; textures are blank placeholders, asset bundles hold the objects
// the manifest lists for them and are kept in the engine's bundle cache.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    internal sealed class WebResult
    {
        public long status;
        public byte[] data = new byte[0];
        public string error;

        static readonly HttpClient client = new HttpClient();

        public static Task<WebResult> Start(string url, string method, byte[] body, Dictionary<string, string> headers, CancellationToken cancel)
        {
            Task<WebResult> task = Task.Run(() => Fetch(url, method, body, headers, cancel));
            lock (EngineHost.webTasks) EngineHost.webTasks.Add(task);
            return task;
        }

        static async Task<WebResult> Fetch(string url, string method, byte[] body, Dictionary<string, string> headers, CancellationToken cancel)
        {
            var r = new WebResult();
            try
            {
                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                {
                    string path = url.StartsWith("jar:") ? url.Substring(4) : url;
                    if (path.StartsWith("file://")) path = Uri.UnescapeDataString(path.Substring(7));
                    r.data = File.ReadAllBytes(path);
                    r.status = 200;
                    return r;
                }
                var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (body != null) request.Content = new ByteArrayContent(body);
                if (headers != null)
                    foreach (var h in headers)
                        if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
                        {
                            request.Content.Headers.Remove(h.Key);
                            request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                using (HttpResponseMessage response = await client.SendAsync(request, cancel))
                {
                    r.status = (long)response.StatusCode;
                    r.data = await response.Content.ReadAsByteArrayAsync();
                    if (r.status >= 400) r.error = r.status + " " + response.ReasonPhrase;
                }
            }
            catch (OperationCanceledException)
            {
                r.error = "Request aborted";
            }
            catch (Exception e)
            {
                r.error = e is IOException || e is UnauthorizedAccessException ? "Couldn't open file " + url : e.Message;
            }
            return r;
        }
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly Task<WebResult> task;
        Texture2D _texture;
        AssetBundle _assetBundle;

        public WWW(string url) : this(url, null, null) { }

        public WWW(string url, WWWForm form) : this(url, form.data, form.headers) { }

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            task = WebResult.Start(url, postData == null ? "GET" : "POST", postData, headers, CancellationToken.None);
        }

        WWW(string url, Task<WebResult> done)
        {
            this.url = url;
            task = done;
        }

        /// <summary>Asset bundles have no files here: the download completes at once with the bundle the manifest lists, and its version is kept in the engine's cache (Caching), from which a later load takes it without a fetch.</summary>
        public static WWW LoadFromCacheOrDownload(string url, int version)
        {
            if (!Caching.IsVersionCached(url, version))
            {
                Debug.Log("WWW: fetched " + url + " (version " + version + ") into the cache");
                Caching.Add(url, version);
            }
            return new WWW(url, Task.FromResult(new WebResult { status = 200 }));
        }

        public string url { get; private set; }
        public bool isDone { get { return task.IsCompleted; } }
        /// <summary>
        /// Progress here is only 0 or 1; Unity reports fractional progress while downloading.
        /// </summary>
        public float progress { get { return isDone ? 1f : 0f; } }
        public override bool keepWaiting { get { return !isDone; } }
        WebResult Result { get { return isDone ? task.Result : new WebResult(); } }
        public string error { get { return Result.error; } }
        public byte[] bytes { get { return Result.data; } }
        public string text { get { return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'); } }
        /// <summary>
        /// The texture is a blank placeholder named after the URL and is never decoded from the
        /// downloaded bytes, unlike Unity, which decodes PNG or JPG data.
        /// </summary>
        public Texture2D texture { get { return _texture ?? (_texture = (Texture2D)Resources.Placeholder(typeof(Texture2D), Path.GetFileNameWithoutExtension(url))); } }
        /// <summary>
        /// The bundle comes from the manifest entry for the URL's file name, not from the
        /// downloaded bytes as in Unity.
        /// </summary>
        public AssetBundle assetBundle { get { return _assetBundle ?? (_assetBundle = new AssetBundle(Path.GetFileNameWithoutExtension(url), Resources.BundleAssets(Path.GetFileNameWithoutExtension(url)))); } }

        /// <summary>
        /// The body is empty, so a running download goes on; Unity's Dispose aborts it and frees
        /// its data.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class WWWForm
    {
        readonly List<string> fields = new List<string>();

        public void AddField(string fieldName, string value) { fields.Add(Uri.EscapeDataString(fieldName) + "=" + Uri.EscapeDataString(value ?? "")); }
        public byte[] data { get { return Encoding.UTF8.GetBytes(string.Join("&", fields)); } }
        public Dictionary<string, string> headers { get { return new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }; } }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal Func<byte[]> received = () => null;
        public byte[] data { get { return received(); } }
        public string text { get { return data == null ? null : Encoding.UTF8.GetString(data); } }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT";

        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        Task<WebResult> task;

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null); }

        public static UnityWebRequest Put(string uri, byte[] bodyData) { return new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData)); }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }

        public void SetRequestHeader(string name, string value) { headers[name] = value; }

        public AsyncOperation Send()
        {
            // Each call starts a new request, whereas Unity throws InvalidOperationException when
            // a request is sent a second time.
            task = WebResult.Start(url, method, uploadHandler?.data, headers, cancel.Token);
            if (downloadHandler != null) downloadHandler.received = () => isDone ? Result.data : null;
            return new AsyncOperation { task = task };
        }

        public void Abort() { cancel.Cancel(); }

        public bool isDone { get { return task != null && task.IsCompleted; } }
        WebResult Result { get { return isDone ? task.Result : new WebResult(); } }
        public long responseCode { get { return Result.status; } }
        public bool isError { get { return Result.error != null && Result.status == 0; } }
        public string error { get { return Result.error; } }

        /// <summary>
        /// Only the cancellation source is disposed, so an unfinished request keeps running;
        /// Unity's Dispose aborts it.
        /// </summary>
        public void Dispose() { cancel.Dispose(); }
    }
}
