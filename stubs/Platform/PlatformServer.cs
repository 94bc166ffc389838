// Stand-in of the platform's three servers, on one HttpListener at http://localhost:PORT/:
// - the token server (POST .../api/Token): a plain sign-in stand-in, a new token for every request;
// - the licence server (GET /api/Administrative/NodeLicense/Status): it always refuses, answering
//   that the licence is already assigned to a node;
// - the directory server (.../agent/register, .../Agent/nodes/{guid}, .../agent/refreshGroups): it
//   registers nodes for real and keeps them while it runs.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platform
{
    public class PlatformServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<Guid, string> _nodes = new ConcurrentDictionary<Guid, string>();

        public PlatformServer(int port)
        {
            _listener.Prefixes.Add($"http://localhost:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            int status;
            object answer;
            try
            {
                status = Route(request, body, out answer);
            }
            catch (JsonException)
            {
                status = 400;
                answer = new { error = "malformed body" };
            }
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");

            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private int Route(HttpListenerRequest request, string body, out object answer)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            bool post = request.HttpMethod == "POST";
            answer = new { error = "not found" };

            if (post && path.EndsWith("/api/Token", StringComparison.OrdinalIgnoreCase))
            {
                answer = new { token = Guid.NewGuid().ToString("N") };
                return 200;
            }

            if (!post && path.EndsWith("/api/Administrative/NodeLicense/Status", StringComparison.OrdinalIgnoreCase))
            {
                answer = new { licenseCode = request.QueryString["licenseCode"], assignedToNode = true };
                return 200;
            }

            if (post && path.EndsWith("/agent/register", StringComparison.OrdinalIgnoreCase))
                return Register(request, path, JObject.Parse(body), out answer);

            int nodes = path.IndexOf("/agent/nodes/", StringComparison.OrdinalIgnoreCase);
            if (!post && nodes >= 0 && Guid.TryParse(path.Substring(nodes + "/agent/nodes/".Length), out Guid nodeId)
                && _nodes.TryGetValue(nodeId, out string nodeName))
            {
                answer = new { NodeId = nodeId, NodeName = nodeName };
                return 200;
            }

            if (post && path.EndsWith("/agent/refreshGroups", StringComparison.OrdinalIgnoreCase)
                && Guid.TryParse((string)JObject.Parse(body)["nodeGuid"], out Guid refreshed) && _nodes.ContainsKey(refreshed))
            {
                answer = new { NodeGuid = refreshed };
                return 200;
            }

            return 404;
        }

        /// <summary>
        /// A new node gets its guid, a name made of the machine's name and the remoting port, the
        /// next web server port, and this directory's own addresses.
        /// </summary>
        private int Register(HttpListenerRequest request, string path, JObject node, out object answer)
        {
            string license = (string)node["nodeLicense"];
            if (string.IsNullOrWhiteSpace(license))
            {
                answer = new { error = "nodeLicense missing" };
                return 400;
            }

            Guid nodeGuid = Guid.NewGuid();
            string nodeName = $"{node["pcName"]}-{node["communicationPort"]}";
            _nodes[nodeGuid] = nodeName;
            string host = request.Url.Host;
            answer = new
            {
                NodeGuid = nodeGuid,
                NodeName = nodeName,
                WebServerPort = 8080 + _nodes.Count,
                DirectoryWS = $"{request.Url.GetLeftPart(UriPartial.Authority)}{path.Substring(0, path.Length - "/agent/register".Length)}",
                DicomServer = host,
                DicomEndPoint = $"{host}:104"
            };
            return 200;
        }
    }
}
