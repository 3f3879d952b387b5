// Stands in for the outside web services the product calls (OneRoster, PowerSchool, JAMF Pro Classic API,
// Microsoft Graph, the Microsoft login token endpoint) and for the product's own web API.
// Start: mono StandInServer.exe --port P --data DIR. Each request reads the files again, so a test may change them.
// DIR/credentials.json   { "<api>": { "clients": [{"client_id","client_secret"(,"tenant","refresh_tokens")}],
//                                      "users": [{"username","password"}], "tokens": ["static bearer", ...] } }
//                        with <api> one of oneroster, powerschool, jamf, graph, oauth2.
// DIR/oneroster/schools.json, users.json; DIR/powerschool/district.json, schools.json, students.json, staff.json;
// DIR/jamf/users.json; DIR/graph/users.json, devices.json, settings.json ({"page_size": n}); DIR/webapi.log is written.
// Every route also answers under any path prefix (e.g. /ps/ws/v1/district), so a service URL may carry one.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    /// <summary>One request: its path, query and body, the credentials it carries, and its JSON answer.</summary>
    class Call
    {
        public HttpListenerContext Ctx;
        public string Path;
        public Dictionary<string, string> Query;
        public Match Route;
        public int Status = 200;

        public Call(HttpListenerContext ctx)
        {
            Ctx = ctx;
            Path = Regex.Replace(ctx.Request.Url.AbsolutePath, "/{2,}", "/");
            Query = ParseForm(ctx.Request.Url.Query.TrimStart('?'));
        }

        public string Q(string key) => Query.TryGetValue(key, out string v) ? v : null;

        public int QInt(string key, int def, int min) => int.TryParse(Q(key), out int v) && v >= min ? v : def;

        /// <summary>Scheme, host and the path prefix in front of the matched route, ending with '/'.</summary>
        public string BaseUrl => Ctx.Request.Url.GetLeftPart(UriPartial.Authority) + Path.Substring(0, Route.Index) + "/";

        public string Bearer()
        {
            string a = Ctx.Request.Headers["Authorization"];
            return a != null && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? a.Substring(7).Trim() : null;
        }

        /// <summary>The HTTP Basic user and password, or null.</summary>
        public string[] Basic()
        {
            string a = Ctx.Request.Headers["Authorization"];
            if (a == null || !a.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                string s = Encoding.UTF8.GetString(Convert.FromBase64String(a.Substring(6).Trim()));
                int i = s.IndexOf(':');
                return i < 0 ? null : new[] { s.Substring(0, i), s.Substring(i + 1) };
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public Dictionary<string, string> Form()
        {
            using (var r = new StreamReader(Ctx.Request.InputStream, Encoding.UTF8))
                return ParseForm(r.ReadToEnd());
        }

        public static Dictionary<string, string> ParseForm(string s)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in s.Split('&').Where(p => p.Length > 0))
            {
                int i = part.IndexOf('=');
                string k = i < 0 ? part : part.Substring(0, i), v = i < 0 ? "" : part.Substring(i + 1);
                d[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return d;
        }

        public void Json(int status, JToken body)
        {
            Status = status;
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            Ctx.Response.StatusCode = status;
            Ctx.Response.ContentType = "application/json; charset=utf-8";
            Ctx.Response.ContentLength64 = bytes.Length;
            Ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }

    static class Server
    {
        public static string DataDir;
        static readonly List<Tuple<string, string, Regex, Action<Call>>> Routes = new List<Tuple<string, string, Regex, Action<Call>>>();
        static readonly ConcurrentDictionary<string, DateTime> Issued = new ConcurrentDictionary<string, DateTime>();

        static int Main(string[] args)
        {
            int port = 0;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port")
                    int.TryParse(args[++i], out port);
                else if (args[i] == "--data")
                    DataDir = System.IO.Path.GetFullPath(args[++i]);
            }
            if (port <= 0 || DataDir == null || !Directory.Exists(DataDir))
            {
                Console.Error.WriteLine("usage: mono StandInServer.exe --port P --data DIR");
                return 2;
            }
            OneRosterApi.Register();
            PowerSchoolApi.Register();
            JamfApi.Register();
            GraphApi.Register();
            WebApi.Register();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on " + port);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        /// <summary>Adds a route; the pattern matches the end of the path, after any prefix.</summary>
        public static void Add(string api, string method, string pattern, Action<Call> handler)
        {
            Routes.Add(Tuple.Create(api, method, new Regex("(?:^|/)" + pattern + "/?$", RegexOptions.IgnoreCase), handler));
        }

        static void Handle(HttpListenerContext ctx)
        {
            var call = new Call(ctx);
            string api = "-";
            // Mono's listener has already answered 411 to a POST with neither Content-Length nor chunked body.
            if (ctx.Request.HttpMethod == "POST" && ctx.Request.Headers["Content-Length"] == null && ctx.Request.Headers["Transfer-Encoding"] == null)
            {
                Console.WriteLine("[-] POST " + ctx.Request.Url.PathAndQuery + " 411");
                return;
            }
            try
            {
                var route = Routes.FirstOrDefault(r => r.Item2 == ctx.Request.HttpMethod && r.Item3.IsMatch(call.Path));
                if (route == null)
                    call.Json(Routes.Any(r => r.Item3.IsMatch(call.Path)) ? 405 : 404, new JObject { ["error"] = "no such resource or method" });
                else
                {
                    api = route.Item1;
                    call.Route = route.Item3.Match(call.Path);
                    route.Item4(call);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                try { call.Json(500, new JObject { ["error"] = ex.Message }); } catch (Exception) { }
            }
            try { ctx.Response.Close(); } catch (Exception) { }
            Console.WriteLine("[" + api + "] " + ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " " + call.Status);
        }

        /// <summary>A data file under DIR (comments allowed), or null when it is missing.</summary>
        public static JToken Read(string rel)
        {
            string p = System.IO.Path.Combine(DataDir, rel);
            return File.Exists(p) ? JToken.Parse(File.ReadAllText(p), new JsonLoadSettings { CommentHandling = CommentHandling.Ignore }) : null;
        }

        public static List<JToken> List(string rel) => (Read(rel) as JArray ?? new JArray()).ToList();

        /// <summary>The entries of credentials.json section api, list key (clients, users, tokens).</summary>
        public static List<JToken> Creds(string api, string key) => (Read("credentials.json")?[api]?[key] as JArray ?? new JArray()).ToList();

        public static bool ClientOk(string api, string[] basic) =>
            basic != null && Creds(api, "clients").Any(c => (string)c["client_id"] == basic[0] && (string)c["client_secret"] == basic[1]);

        /// <summary>Makes a new token of the given kind, valid for the given seconds.</summary>
        public static string Issue(string kind, int seconds)
        {
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            Issued[kind + " " + token] = DateTime.UtcNow.AddSeconds(seconds);
            return token;
        }

        public static bool IssuedOk(string kind, string token) =>
            token != null && Issued.TryGetValue(kind + " " + token, out DateTime exp) && exp > DateTime.UtcNow;

        /// <summary>A bearer token this server issued for the api, or one listed in its credentials "tokens".</summary>
        public static bool TokenOk(string api, string token) =>
            IssuedOk(api, token) || (token != null && Creds(api, "tokens").Any(t => (string)t == token));
    }
}
