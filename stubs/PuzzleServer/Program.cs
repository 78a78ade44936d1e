// Stand-in server, not the real one: it plays the game's server (games.example: /api/auth/bs/*,
// /api/auth/logout, /api/play), the catalog server (puzzle.example: /api/images) and the sign-in
// page of Bezpečná síť (/authorize) on 127.0.0.1, so that Puzzle.exe runs and is tested here.
// Mono 6.8 can't open a URL through the shell, but it starts PROGRAM with ARG when the file name
// reads PROGRAM" "ARG: with --browser PATH the authorizeUrl it hands out is
// PATH" "http://127.0.0.1:PORT/authorize, so the game's sign-in starts that browser stand-in.
// Options: --port N (5080), --browser PATH, --disabled, --deny REASON, --daily-limit SECONDS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Norreto.Stubs
{
    internal static class Program
    {
        private class Grant
        {
            public string Challenge, RedirectUri, Nonce;
        }

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly string Images = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images");
        private static readonly Dictionary<string, Grant> Codes = new Dictionary<string, Grant>();
        // Signed-in tokens and the seconds played under each.
        private static readonly Dictionary<string, int> Played = new Dictionary<string, int>();
        private static int port = 5080;
        private static string browser, deny;
        private static bool disabled;
        private static int? dailyLimit;

        private static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--browser") browser = args[++i];
                else if (args[i] == "--disabled") disabled = true;
                else if (args[i] == "--deny") deny = args[++i];
                else if (args[i] == "--daily-limit") dailyLimit = int.Parse(args[++i]);
                else throw new ArgumentException("unknown option " + args[i]);
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("PuzzleServer on http://127.0.0.1:" + port);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try { Handle(ctx.Request, ctx.Response); }
                catch (Exception e) { Console.Error.WriteLine(e); ctx.Response.StatusCode = 500; }
                finally { ctx.Response.Close(); }
            }
        }

        private static void Handle(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string path = req.Url.AbsolutePath;
            string[] parts = path.Trim('/').Split('/');
            Console.WriteLine(req.HttpMethod + " " + path);
            if (path == "/api/images")
                Send(resp, 200, "application/json", File.ReadAllBytes(Path.Combine(Images, "catalog.json")));
            else if (parts.Length == 4 && parts[0] == "api" && parts[1] == "images" && parts[3] == "file")
            {
                string file = Path.Combine(Images, parts[2] + ".png");
                if (File.Exists(file)) Send(resp, 200, "image/png", File.ReadAllBytes(file));
                else SendJson(resp, 404, new Dictionary<string, object> { { "error", "not_found" } });
            }
            else if (path == "/api/auth/bs/app-config")
                SendJson(resp, 200, new Dictionary<string, object> {
                    { "enabled", !disabled },
                    { "authorizeUrl", (browser != null ? browser + "\" \"" : "") + "http://127.0.0.1:" + port + "/authorize" },
                    { "clientId", "puzzle-windows" },
                    { "scope", "openid profile family rules" } });
            else if (path == "/authorize")
                Authorize(req, resp);
            else if (path == "/api/auth/bs/native" && req.HttpMethod == "POST")
                Exchange(Body(req), resp);
            else if (path == "/api/auth/logout" && req.HttpMethod == "POST")
            {
                Played.Remove(Bearer(req) ?? "");
                SendJson(resp, 200, new Dictionary<string, object>());
            }
            else if (path == "/api/play" && req.HttpMethod == "POST")
                Play(Bearer(req), Body(req), resp);
            else
                SendJson(resp, 404, new Dictionary<string, object> { { "error", "not_found" } });
        }

        // The sign-in page: it signs the parent in at once (or refuses with --deny) and sends the
        // browser back to the game's redirect_uri.
        private static void Authorize(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string redirect = req.QueryString["redirect_uri"];
            string state = Uri.EscapeDataString(req.QueryString["state"] ?? "");
            if (deny != null)
            {
                resp.Redirect(redirect + "?error=access_denied&error_description=" + Uri.EscapeDataString(deny) + "&state=" + state);
                return;
            }
            string code = RandomToken();
            Codes[code] = new Grant { Challenge = req.QueryString["code_challenge"], RedirectUri = redirect, Nonce = req.QueryString["nonce"] };
            resp.Redirect(redirect + "?code=" + code + "&state=" + state);
        }

        // A code is good for one exchange, with the verifier of its challenge and the same
        // redirect_uri and nonce.
        private static void Exchange(Dictionary<string, object> body, HttpListenerResponse resp)
        {
            string code = Str(body, "code") ?? "";
            Grant grant;
            bool known = Codes.TryGetValue(code, out grant);
            Codes.Remove(code);
            if (!known || grant.Challenge != Challenge(Str(body, "codeVerifier") ?? "")
                || grant.RedirectUri != Str(body, "redirectUri") || grant.Nonce != Str(body, "nonce"))
            {
                SendJson(resp, 400, new Dictionary<string, object> { { "error", "invalid_grant" } });
                return;
            }
            string token = RandomToken();
            Played[token] = 0;
            SendJson(resp, 200, new Dictionary<string, object> { { "token", token }, { "name", "Jana Nováková" } });
        }

        private static void Play(string token, Dictionary<string, object> body, HttpListenerResponse resp)
        {
            if (token == null || !Played.ContainsKey(token))
            {
                SendJson(resp, 200, new Dictionary<string, object> { { "signedIn", false } });
                return;
            }
            Played[token] += Convert.ToInt32(body != null && body.ContainsKey("seconds") ? body["seconds"] : 0);
            bool allowed = dailyLimit == null || Played[token] < dailyLimit;
            var answer = new Dictionary<string, object> { { "signedIn", true }, { "allowedNow", allowed } };
            if (!allowed) answer["reason"] = "daily_limit_reached";
            SendJson(resp, 200, answer);
        }

        private static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create())
                return B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }

        private static string B64Url(byte[] b)
        {
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string RandomToken()
        {
            var b = new byte[24];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return B64Url(b);
        }

        private static string Bearer(HttpListenerRequest req)
        {
            string h = req.Headers["Authorization"];
            return h != null && h.StartsWith("Bearer ") ? h.Substring(7) : null;
        }

        private static Dictionary<string, object> Body(HttpListenerRequest req)
        {
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8))
                return Json.DeserializeObject(r.ReadToEnd()) as Dictionary<string, object>;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null;
        }

        private static void SendJson(HttpListenerResponse resp, int status, Dictionary<string, object> body)
        {
            Send(resp, status, "application/json", Encoding.UTF8.GetBytes(Json.Serialize(body)));
        }

        private static void Send(HttpListenerResponse resp, int status, string type, byte[] data)
        {
            resp.StatusCode = status;
            resp.ContentType = type;
            resp.ContentLength64 = data.Length;
            resp.OutputStream.Write(data, 0, data.Length);
        }
    }
}
