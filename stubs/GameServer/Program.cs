// Stand-in for the game's server (the data services gateway, the content host and the analytics
// collector), which is not rebuilt: a plain HttpListener on loopback that answers every endpoint
// DataServicesClient, GamefuelCMS, PrelocalisedStrings, GamefuelAnalytics and FacebookManager call,
// in the content type asked for, and keeps what each player commits. The endpoint rules are in
// Handlers.cs.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unicorn.Gateway.CompiledProtocol;

namespace GameServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5180;
            string content = null, data = null, minAppVersion = null;
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--port" && int.TryParse(value, out port)) continue;
                if (args[i] == "--content" && value != null) { content = value; continue; }
                if (args[i] == "--data" && value != null) { data = value; continue; }
                if (args[i] == "--min-app-version" && Version.TryParse(value, out _)) { minAppVersion = value; continue; }
                Console.Error.WriteLine("usage: GameServer [--port N] [--content LocalCMSData.json] [--data FOLDER] [--min-app-version VERSION]");
                return 2;
            }
            Server server = new Server(port, content, data, minAppVersion);
            server.Start();
            Console.WriteLine("GameServer listening on " + server.Url + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    public class Server
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly GatewayProtocolSerializer _serializer = new GatewayProtocolSerializer();
        private readonly Handlers _handlers;
        private readonly Version _minAppVersion;

        public string Url { get; private set; }

        /// <summary>
        /// contentPath: the bundled LocalCMSData.json (or its folder); by default the copy in the
        /// StreamingAssets folder beside this program. dataFolder: where players are kept between
        /// runs (none: in memory only). minAppVersion: the lowest app version (User-App-Version)
        /// served; older apps are told to update (none: every version is served).
        /// </summary>
        public Server(int port, string contentPath = null, string dataFolder = null, string minAppVersion = null)
        {
            _minAppVersion = minAppVersion != null ? Version.Parse(minAppVersion) : null;
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
            contentPath = contentPath ?? Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            if (Directory.Exists(contentPath))
            {
                contentPath = Path.Combine(contentPath, "LocalCMSData.json");
            }
            _handlers = new Handlers(Url, contentPath, dataFolder);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "GameServer" }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        // One request at a time, so the players need no locking.
        private void Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("GameServer: " + context.Request.Url + ": " + e);
                    try
                    {
                        context.Response.StatusCode = 500;
                    }
                    catch (Exception)
                    {
                        // The answer had begun, or the server was stopped while answering.
                    }
                }
                try
                {
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            if (path == "/analytics")
            {
                Analytics(request, response);
                return;
            }
            if (path == "/segments")
            {
                WriteJson(response, _handlers.Content.Segments());
                return;
            }
            if (path == "/content")
            {
                // 410 Gone: the content host's word that the app must be updated.
                if (AppOutdated(request))
                {
                    response.StatusCode = 410;
                    return;
                }
                // One content file for every segment: a segment's groups are the content's own.
                string groups = request.QueryString["groups"];
                if (groups != null)
                {
                    WriteJson(response, _handlers.Content.Groups(groups.Split(',')));
                    return;
                }
                ServeContent(request, response);
                return;
            }
            // 470: the app must be updated; 471: the client's content is older than the content
            // served (a login, and the question where the content is, still answered).
            if (AppOutdated(request))
            {
                response.StatusCode = 470;
                return;
            }
            bool contentCall = path == "/api/userprofileaggregate/contentversion" || System.Text.RegularExpressions.Regex.IsMatch(path, @"^/api/v\d+/login/device$");
            if (!contentCall && _handlers.Content.IsNewerThan(request.Headers["User-Content-Version"]))
            {
                response.StatusCode = 471;
                return;
            }
            string auth = request.Headers["Authorization"];
            string token = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
            int status;
            object body = _handlers.Handle(request.HttpMethod, path, request.QueryString["fromVersion"], token, type => Read(request, type), out status);
            // The content's address is resolved for the player's language (User-Lang), the rule of its locale segments.
            if (body is Unicorn.Gateway.Api.Dto.GameContentInfo info && request.Headers["User-Lang"] != null) info.ResolvedGamefuelUrl += "?lang=" + Uri.EscapeDataString(request.Headers["User-Lang"]);
            response.StatusCode = status;
            response.Headers["User-Content-Version"] = _handlers.Content.Version;
            if (body != null)
            {
                bool json = request.AcceptTypes != null && request.AcceptTypes.Any(a => a.StartsWith("application/json"));
                byte[] bytes;
                if (json)
                {
                    bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                }
                else
                {
                    MemoryStream stream = new MemoryStream();
                    _serializer.Serialize(stream, body);
                    bytes = stream.ToArray();
                }
                response.ContentType = json ? "application/json" : "application/x-protobuf";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        private bool AppOutdated(HttpListenerRequest request)
        {
            Version app;
            return _minAppVersion != null && Version.TryParse(request.Headers["User-App-Version"], out app) && app < _minAppVersion;
        }

        // The analytics batches GamefuelAnalytics posts: each event is written to the log, and the
        // batch taken.
        private void Analytics(HttpListenerRequest request, HttpListenerResponse response)
        {
            using (StreamReader reader = new StreamReader(request.InputStream))
            {
                JToken batch = JToken.Parse(reader.ReadToEnd());
                foreach (JToken e in batch is JArray ? (JArray)batch : new JArray(batch))
                {
                    Console.WriteLine("GameServer analytics: " + e.ToString(Formatting.None));
                }
            }
            WriteJson(response, new JObject { ["status"] = "success" });
        }

        private static void WriteJson(HttpListenerResponse response, JToken body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // Bodies come as the client sends them: protobuf unless marked JSON.
        private object Read(HttpListenerRequest request, Type type)
        {
            if (!request.HasEntityBody)
            {
                return Activator.CreateInstance(type);
            }
            if (request.ContentType != null && request.ContentType.StartsWith("application/json"))
            {
                using (StreamReader reader = new StreamReader(request.InputStream))
                {
                    return JsonConvert.DeserializeObject(reader.ReadToEnd(), type);
                }
            }
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            body.Position = 0;
            return _serializer.Deserialize(body, null, type);
        }

        // The game's content as GamefuelCMS fetches it: version headers, 304 when the client's
        // copy (If-None-Match, else If-Modified-Since) is current, gzip when asked for.
        private void ServeContent(HttpListenerRequest request, HttpListenerResponse response)
        {
            Content content = _handlers.Content;
            byte[] bytes = content.Bytes(request.QueryString["lang"]);
            string eTag = content.ETag(bytes);
            DateTime modified = File.GetLastWriteTimeUtc(content.Path);
            modified = modified.AddTicks(-(modified.Ticks % TimeSpan.TicksPerSecond));
            response.Headers["ETag"] = eTag;
            response.Headers["Last-Modified"] = modified.ToString("R");
            response.Headers["CONTENT-VERSION"] = content.Version;
            string ifNoneMatch = request.Headers["If-None-Match"];
            DateTime since;
            if (ifNoneMatch != null ? ifNoneMatch == eTag : DateTime.TryParse(request.Headers["If-Modified-Since"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out since) && since >= modified)
            {
                response.StatusCode = 304;
                return;
            }
            response.ContentType = "application/json";
            if ((request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
            {
                response.AddHeader("Content-Encoding", "gzip");
                using (GZipStream gzip = new GZipStream(response.OutputStream, CompressionMode.Compress, true))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return;
            }
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
