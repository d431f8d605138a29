// Small working replacement of the build-planning website: on 127.0.0.1, GET /api/mod/character/builds,
// /api/mod/craft/weapons and /api/mod/policy/sets answer the entries of the account whose key comes as
// "Authorization: Bearer KEY", for the ?profile= asked; the data file is read on every request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Site
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "site-data.json");
            using (SiteServer.Start(port, dataFile))
            {
                Console.WriteLine("website replacement on http://127.0.0.1:" + port + "/, data " + Path.GetFullPath(dataFile));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    public sealed class SiteServer : IDisposable
    {
        private static readonly Dictionary<string, string> Lists = new Dictionary<string, string>
        {
            ["/api/mod/character/builds"] = "builds",
            ["/api/mod/craft/weapons"] = "weapons",
            ["/api/mod/policy/sets"] = "sets",
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataFile;

        private SiteServer(int port, string dataFile)
        {
            _dataFile = dataFile;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static SiteServer Start(int port, string dataFile) => new SiteServer(port, dataFile);

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Answer(context, 500, new JsonObject { ["error"] = ex.Message });
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "GET" || !Lists.TryGetValue(context.Request.Url.AbsolutePath, out string list))
            {
                Answer(context, 404, new JsonObject { ["error"] = "not found" });
                return;
            }
            string authorization = context.Request.Headers["Authorization"] ?? "";
            string key = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7).Trim() : "";
            JsonNode account = JsonNode.Parse(File.ReadAllText(_dataFile))["accounts"].AsArray()
                .FirstOrDefault(a => key.Length > 0 && (string)a["key"] == key);
            if (account == null)
            {
                Answer(context, 401, new JsonObject { ["error"] = "invalid key" });
                return;
            }
            string profile = context.Request.QueryString["profile"] ?? "vanilla";
            var entries = new JsonArray(account[list].AsArray()
                .Where(entry => (string)entry["profile"] == profile)
                .Select(entry => entry.DeepClone())
                .ToArray());
            Answer(context, 200, new JsonObject { [list] = entries });
        }

        private static void Answer(HttpListenerContext context, int status, JsonObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
