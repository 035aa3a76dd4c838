// Stand-in for the push platform's OAuth and push server: an HttpListener on 127.0.0.1 at a free port.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;

namespace PushPlatform
{
    /// <summary>Issues tokens to the OAuth clients of the Client table in the context's data center and keeps each message pushed with one.</summary>
    public sealed class PushServer : IDisposable
    {
        private readonly Context _ctx;
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();

        public PushServer(Context ctx)
        {
            _ctx = ctx;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>The root to configure as FPushUrl.</summary>
        public string Url { get; }

        /// <summary>The msgJson of each message delivered, in order.</summary>
        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext http;
                try
                {
                    http = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                var body = "";
                http.Response.StatusCode = Answer(http.Request, ref body);
                var bytes = Encoding.UTF8.GetBytes(body);
                http.Response.OutputStream.Write(bytes, 0, bytes.Length);
                http.Response.Close();
            }
        }

        private int Answer(HttpListenerRequest request, ref string body)
        {
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            var form = text.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p[1]));
            switch (request.Url.AbsolutePath)
            {
                case "/K3CloudOAuthServer/OAuth/Token":
                    var auth = request.Headers["Authorization"] ?? "";
                    if (!auth.StartsWith("Basic ")) return 401;
                    var client = Encoding.ASCII.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2);
                    if (client.Length < 2 || DBUtils.ExecuteScalar(_ctx, "SELECT COUNT(1) FROM Client WHERE ClientIdentifier = @Id AND ClientSecret = @Secret", 0,
                        new SqlParam("@Id", KDDbType.String, client[0]), new SqlParam("@Secret", KDDbType.String, client[1])) == 0)
                    {
                        return 401;
                    }
                    body = Guid.NewGuid().ToString("N");
                    _tokens[body] = client[0];
                    return 200;
                case "/K3CloudPushServer/Push/Send":
                    if (!form.TryGetValue("token", out var token) || !_tokens.ContainsKey(token) || !form.TryGetValue("msgJson", out var msgJson)) return 401;
                    Messages.Enqueue(msgJson);
                    return 200;
                default:
                    return 404;
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
