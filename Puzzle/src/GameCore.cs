/*
 * Holds shared application services and the parent account session. App supplies the configurable
 * server URLs, the UI language, text lookup with fallbacks, a blocking JSON-over-HTTP helper and
 * small parsing helpers. Account builds on them to sign in through the system browser with an
 * authorization-code flow using PKCE, receiving the callback on a loopback port. It keeps the
 * resulting token encrypted for the current Windows user, signs out, and reports playtime. Token
 * is only set from a stored session once Load has run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;

namespace Norreto
{
    internal static class App
    {
        // Base URLs of the puzzle server and of the picture catalog (no trailing slash); the
        // environment variables PUZZLE_BASE_URL and PUZZLE_CATALOG_URL point them elsewhere.
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("PUZZLE_BASE_URL") ?? "https://games.example";
        public static readonly string CatalogUrl = Environment.GetEnvironmentVariable("PUZZLE_CATALOG_URL") ?? "https://puzzle.example";
        /// <summary>
        /// Language code read by T and Localize on every call, so changing it affects later
        /// lookups.
        /// </summary>
        public static string Lang = "cs";
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norreto");

        /// <summary>
        /// Tries Lang's table, then the English table, and finally returns the key itself, so a
        /// missing text shows its key.
        /// </summary>
        public static string T(string key)
        {
            string s;
            Dictionary<string, string> d;
            if (I18nTexts.All.TryGetValue(Lang, out d) && d.TryGetValue(key, out s)) return s;
            if (I18nTexts.All["en"].TryGetValue(key, out s)) return s;
            return key;
        }

        /// <summary>
        /// Replaces each {name} placeholder with value formatted in the invariant culture; for
        /// example, name "n" and value 3 turn "{n} moves" into "3 moves".
        /// </summary>
        public static string T(string key, string name, object value)
        {
            return T(key).Replace("{" + name + "}", Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sends one synchronous request with a 15-second timeout and returns the UTF-8 body
        /// whatever the status. Error statuses come back through status instead of throwing; only a
        /// WebException that carries no response is rethrown.
        /// </summary>
        public static string Http(string method, string url, string jsonBody, string bearer, out int status)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method; req.Timeout = 15000;
            req.Accept = "application/json"; req.UserAgent = "Puzzle-Windows";
            if (bearer != null) req.Headers["Authorization"] = "Bearer " + bearer;
            if (jsonBody != null)
            {
                var data = Encoding.UTF8.GetBytes(jsonBody);
                req.ContentType = "application/json"; req.ContentLength = data.Length;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) { resp = e.Response as HttpWebResponse; if (resp == null) throw; }
            using (resp) using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            { status = (int)resp.StatusCode; return r.ReadToEnd(); }
        }

        public static Dictionary<string, object> ParseObject(string json)
        {
            // Returns null both for invalid JSON and for valid JSON whose top level is not an
            // object, such as an array.
            try { return Json.DeserializeObject(json) as Dictionary<string, object>; }
            catch { return null; }
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            // Returns null for a null dictionary, a missing key or a null value; other values
            // become invariant strings, so a boolean true gives "True".
            object v; return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        public static string Localize(object record, string fallback)
        {
            var d = record as Dictionary<string, object>;
            if (d == null) return fallback;
            object v;
            foreach (var l in new[] { Lang, "en", "cs" })
                if (d.TryGetValue(l, out v) && v != null && Convert.ToString(v) != "") return Convert.ToString(v);
            return fallback;
        }

        public static Font UiFont(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Segoe UI", size, style);
        }
    }

    // Parent account session.
    internal static class Account
    {
        /// <summary>
        /// Bearer token of the signed-in parent, null when signed out; Name is stored alongside it.
        /// </summary>
        public static string Token;
        public static string Name;
        private static string TokenFile { get { return Path.Combine(App.DataDir, "session.bin"); } }

        public static void Load()
        {
            try
            {
                if (!File.Exists(TokenFile)) return;
                byte[] data = File.ReadAllBytes(TokenFile);
                // The file holds the token and name separated by a newline, protected with the
                // Windows data-protection API for the current user. Any read or decrypt failure
                // leaves both values null.
                byte[] plain = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                string[] parts = Encoding.UTF8.GetString(plain).Split('\n');
                Token = parts[0]; Name = parts.Length > 1 ? parts[1] : "";
            }
            catch { Token = null; Name = null; }
        }
        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(App.DataDir);
                // A null Token means signed out, so the stored file is deleted instead of written;
                // failures are swallowed and the in-memory session is kept.
                if (Token == null) { if (File.Exists(TokenFile)) File.Delete(TokenFile); return; }
                byte[] plain = Encoding.UTF8.GetBytes(Token + "\n" + Name);
                byte[] data = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(TokenFile, data);
            }
            catch { }
        }

        private static string B64Url(byte[] b)
        {
            // Unpadded base64url: 48 random bytes give 64 characters, and 24 bytes give 32.
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        private static string Random(int bytes)
        {
            var b = new byte[bytes];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return B64Url(b);
        }

        // Opens the parent's browser, waits for the sign-in callback, exchanges
        // the code for a session. Returns null on success or an error key.
        public static string SignIn(bool create)
        {
            int status;
            Dictionary<string, object> cfg;
            try { cfg = App.ParseObject(App.Http("GET", App.BaseUrl + "/api/auth/bs/app-config", null, null, out status)); }
            catch (WebException) { return "nedostupne"; }
            // Sign-in is offered only when the config's enabled value is the boolean true.
            if (cfg == null || !(cfg["enabled"] is bool) || !(bool)cfg["enabled"]) return "nenastaveno";
            // Port 0 lets the system pick a free loopback port, which then becomes part of the
            // redirect URI.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                string redirect = "http://127.0.0.1:" + port + "/callback";
                // Only the SHA-256 challenge of verifier goes into the browser URL; verifier
                // itself is sent with the code in the exchange. state is checked on the callback,
                // and nonce is passed to the exchange.
                string verifier = Random(48), state = Random(24), nonce = Random(24);
                string challenge;
                using (var sha = SHA256.Create()) challenge = B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
                // Only client_id, redirect_uri and scope are escaped, since the base64url values
                // need no escaping; create adds the parameters that ask for a new adult account.
                string url = App.Str(cfg, "authorizeUrl") + "?response_type=code&client_id=" + Uri.EscapeDataString(App.Str(cfg, "clientId"))
                    + "&redirect_uri=" + Uri.EscapeDataString(redirect) + "&scope=" + Uri.EscapeDataString(App.Str(cfg, "scope") ?? "openid profile family rules")
                    + "&state=" + state + "&nonce=" + nonce + "&code_challenge=" + challenge + "&code_challenge_method=S256"
                    + (create ? "&prompt=create&account_type=adult" : "");
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

                var pending = listener.BeginAcceptTcpClient(null, null);
                // Waits up to five minutes for a single connection; on timeout the finally block
                // still stops the listener.
                if (!pending.AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(5))) return "neplatne";
                string query;
                using (var client = listener.EndAcceptTcpClient(pending))
                using (var stream = client.GetStream())
                {
                    // Reads only the request line, such as "GET /callback?code=x&state=y
                    // HTTP/1.1", and keeps the text after '?'. The browser gets its reply page
                    // before any parameter is checked.
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string first = reader.ReadLine() ?? "";
                    string[] parts = first.Split(' ');
                    string path = parts.Length > 1 ? parts[1] : "";
                    int qm = path.IndexOf('?');
                    query = qm >= 0 ? path.Substring(qm + 1) : "";
                    string page = "<!doctype html><html><head><meta charset=\"utf-8\"><title>Puzzle</title></head><body style=\"font-family:Segoe UI,Arial;font-size:22px;text-align:center;padding:60px\">🧩<br><b>Puzzle</b><br><br>"
                        + WebUtility.HtmlEncode(App.T("backToPuzzle")) + " ↩</body></html>";
                    byte[] body = Encoding.UTF8.GetBytes(page);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length); stream.Write(body, 0, body.Length);
                }
                Dictionary<string, string> q = ParseQuery(query);
                string error;
                // Recognised error_description values map to their own keys; any other error
                // returns zruseno.
                if (q.TryGetValue("error", out error))
                {
                    string desc; q.TryGetValue("error_description", out desc);
                    if (desc == "parent_approval_pending") return "ceka";
                    if (desc == "parent_denied") return "zamitnuto";
                    if (desc == "account_not_allowed") return "nepovoleno";
                    if (desc == "service_blocked") return "blokovano";
                    return "zruseno";
                }
                string code; string st;
                // The callback is accepted only if it carries a code and the same state that was
                // sent.
                if (!q.TryGetValue("code", out code) || !q.TryGetValue("state", out st) || st != state) return "neplatne";
                string exchangeBody = App.Json.Serialize(new Dictionary<string, string> { { "code", code }, { "codeVerifier", verifier }, { "redirectUri", redirect }, { "nonce", nonce } });
                var res = App.ParseObject(App.Http("POST", App.Str(cfg, "exchangeUrl") ?? (App.BaseUrl + "/api/auth/bs/native"), exchangeBody, null, out status));
                // On success the session is saved and null is returned; otherwise the server's
                // error text is returned, or selhalo when there is none.
                if (status == 200 && res != null && res.ContainsKey("token"))
                {
                    Token = App.Str(res, "token"); Name = App.Str(res, "name") ?? "";
                    Save();
                    return null;
                }
                return App.Str(res, "error") ?? "selhalo";
            }
            catch (WebException) { return "nedostupne"; }
            catch (Exception) { return "selhalo"; }
            finally { listener.Stop(); }
        }

        /// <summary>
        /// Splits on '&amp;' and decodes '+' and percent escapes in keys and values. A part without
        /// '=' gets an empty value, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string q)
        {
            var d = new Dictionary<string, string>();
            foreach (var part in q.Split('&'))
            {
                if (part.Length == 0) continue;
                int i = part.IndexOf('=');
                string k = Uri.UnescapeDataString((i < 0 ? part : part.Substring(0, i)).Replace('+', ' '));
                string v = i < 0 ? "" : Uri.UnescapeDataString(part.Substring(i + 1).Replace('+', ' '));
                d[k] = v;
            }
            return d;
        }

        public static void SignOut()
        {
            // The local session is cleared and saved first, so sign-out takes effect even offline.
            // The server logout then runs on a pool thread with the old token, and its failures
            // are ignored.
            string t = Token;
            Token = null; Name = null; Save();
            if (t != null) ThreadPool.QueueUserWorkItem(delegate {
                try { int s; App.Http("POST", App.BaseUrl + "/api/auth/logout", "{}", t, out s); }
                catch { }
            });
        }

        // Sync playtime; returns an empty string when allowed, the block reason otherwise, or null when offline.
        public static string Heartbeat(int seconds)
        {
            // With no session there is no limit to check, so play is allowed.
            if (Token == null) return "";
            try
            {
                int status;
                var r = App.ParseObject(App.Http("POST", App.BaseUrl + "/api/play", "{\"seconds\":" + seconds + "}", Token, out status));
                if (status != 200 || r == null) return null;
                // If the server reports the session as not signed in, the local session is cleared
                // and play is allowed. A missing signedIn key throws into the catch and returns
                // null.
                if (!(r["signedIn"] is bool) || !(bool)r["signedIn"]) { Token = null; Name = null; Save(); return ""; }
                // Play is allowed only when allowedNow is true; otherwise the returned reason, or
                // "blocked", comes back.
                return (r["allowedNow"] is bool) && (bool)r["allowedNow"] ? "" : (App.Str(r, "reason") ?? "blocked");
            }
            catch { return null; }
        }
    }
}
