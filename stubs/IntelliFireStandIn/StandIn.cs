// Stand-in for the IntelliFire WiFi module and the IntelliFire cloud, which cannot be had here.
// StandIn: the module's HTTP API (/poll, /get_challenge, /post), its UDP discovery answer, and the cloud's HTTP API,
// all over one in-memory account and its fireplaces. Loopback only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace IntelliFireStandIn
{
    public class Account
    {
        public string username { get; set; } = "user@example.com";
        public string password { get; set; } = "secret";
        public string userId { get; set; } = "9F3A61C2B7E04D58A1C6E2F0B3D7A945";
        public string locationId { get; set; } = "D41E7A2C9B3F";
        public string locationName { get; set; } = "Home";
    }

    public class StandIn : IDisposable
    {
        public const int cReplyPort = 55555;

        readonly object sync = new object();
        readonly HashSet<string> sessions = new HashSet<string>();
        string challenge;
        Server module, cloud;
        UdpClient discovery;

        public Account Account { get; } = new Account();
        public List<Fireplace> Fireplaces { get; } = new List<Fireplace>();
        public int longPollSeconds { get; set; } = 50;
        public Action<string> onLog;                              // each applied command, rejected request, sign-in

        public string moduleAddress { get; private set; } = "127.0.0.1";
        public int modulePort { get; private set; } = 80;
        public int cloudPort { get; private set; }
        public string cloudUrl => "http://127.0.0.1:" + cloudPort;  // the driver's Mock Url

        public StandIn(bool defaultFireplace = true)
        {
            if (defaultFireplace) Fireplaces.Add(new Fireplace());
        }

        public Fireplace find(string serial) => Fireplaces.FirstOrDefault(f => string.Equals(f.serial, serial, StringComparison.OrdinalIgnoreCase));

        // A free TCP port on loopback (for a test's cloud or module)
        public static int freePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // ---- module (serves the first fireplace) ----

        public void startModule(string address = "127.0.0.1", int port = 80)
        {
            lock (sync)
            {
                if (module != null) throw new InvalidOperationException("module already running");
                module = new Server("http://" + address + ":" + port + "/", serveModule);
                moduleAddress = address;
                modulePort = port;
                challenge = null;
                if (Fireplaces.Count > 0) Fireplaces[0].ipv4_address = address;
            }
        }

        public void stopModule()
        {
            lock (sync) { module?.Stop(); module = null; challenge = null; }
        }

        void serveModule(HttpListenerContext ctx)
        {
            Fireplace fp = Fireplaces.FirstOrDefault();
            string path = ctx.Request.Url.AbsolutePath, method = ctx.Request.HttpMethod;
            if (fp == null) { reply(ctx, 404); return; }
            if (path == "/poll" && method == "GET") { reply(ctx, 200, fp.poll()); return; }
            if (path == "/get_challenge" && method == "GET")
            {
                string fresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                lock (sync) challenge = fresh;
                reply(ctx, 200, fresh, "text/plain");
                return;
            }
            if (path != "/post" || method != "POST") { reply(ctx, path == "/post" ? 405 : 404); return; }

            var form = HttpUtility.ParseQueryString(body(ctx));
            string command = form["command"] ?? "", value = form["value"] ?? "", user = form["user"] ?? "", response = form["response"] ?? "";
            lock (sync)
            {
                string expected = challenge == null ? null : Fireplace.signature(fp.apiKey, challenge, command, value);
                if (user != Account.userId || expected == null || !string.Equals(response.Trim(), expected, StringComparison.OrdinalIgnoreCase))
                {
                    log("module rejected " + command + "=" + value + (user != Account.userId ? " (wrong user)" : " (bad or stale signature)"));
                    reply(ctx, 403);
                    return;
                }
                challenge = null;                                   // one signature, one command
            }
            apply(ctx, fp, "local", command, value, Fireplace.isLocalCommand(command));
        }

        // ---- discovery: "IFT-search" on UDP -> {"ip":"address[:port]"} to the sender's address, port 55555 ----

        public void startDiscovery(int port = 3785)
        {
            lock (sync)
            {
                if (discovery != null) throw new InvalidOperationException("discovery already running");
                UdpClient udp = new UdpClient(AddressFamily.InterNetwork);
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));   // a broadcast only reaches a socket bound to any
                discovery = udp;
                new Thread(() => answer(udp)) { IsBackground = true, Name = "discovery" }.Start();
            }
        }

        public void stopDiscovery()
        {
            lock (sync) { discovery?.Close(); discovery = null; }
        }

        void answer(UdpClient udp)
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try { data = udp.Receive(ref from); }
                catch (Exception) { lock (sync) if (discovery != udp) return; continue; }
                // Only loopback senders get an answer here, whereas the real module answers
                // discovery requests from its local network.
                if (!IPAddress.IsLoopback(from.Address) || Encoding.UTF8.GetString(data).Trim() != "IFT-search") continue;
                string ip;
                lock (sync) ip = moduleAddress + (modulePort == 80 ? "" : ":" + modulePort);
                byte[] answerBytes = Encoding.UTF8.GetBytes(new JObject { ["ip"] = ip }.ToString(Newtonsoft.Json.Formatting.None));
                try { udp.Send(answerBytes, answerBytes.Length, new IPEndPoint(from.Address, cReplyPort)); log("discovery answered " + from.Address + " with " + ip); }
                catch (Exception e) { log("discovery answer failed: " + e.Message); }
            }
        }

        // ---- cloud ----

        public void startCloud(int port)
        {
            lock (sync)
            {
                if (cloud != null) throw new InvalidOperationException("cloud already running");
                cloud = new Server("http://127.0.0.1:" + port + "/", serveCloud);
                cloudPort = port;
            }
        }

        public void stopCloud()
        {
            lock (sync) { cloud?.Stop(); cloud = null; }
        }

        void serveCloud(HttpListenerContext ctx)
        {
            string[] seg = ctx.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string method = ctx.Request.HttpMethod;
            if (seg.Length == 3 && seg[0] == "api" && seg[1] == "user" && seg[2] == "sign_in" && method == "POST") { signIn(ctx); return; }
            if (!signedIn(ctx)) { reply(ctx, 403); return; }

            if (seg.Length == 3 && seg[0] == "api" && seg[1] == "user" && seg[2] == "locations" && method == "GET")
            {
                JObject loc = new JObject { ["location_id"] = Account.locationId, ["location_name"] = Account.locationName };
                reply(ctx, 200, new JObject { ["locations"] = new JArray(loc) }.ToString(Newtonsoft.Json.Formatting.None));
                return;
            }
            if (seg.Length == 3 && seg[0] == "api" && seg[1] == "location" && method == "GET")
            {
                if (seg[2] != Account.locationId) { reply(ctx, 404); return; }
                JArray devices = new JArray(Fireplaces.Select(f => new JObject
                    { ["serial"] = f.serial, ["device_name"] = f.name, ["brand"] = f.brand, ["key_id"] = f.apiKey }));
                reply(ctx, 200, new JObject { ["devices"] = devices }.ToString(Newtonsoft.Json.Formatting.None));
                return;
            }
            if (seg.Length != 4 || seg[0] != "api" || seg[1] != "device") { reply(ctx, 404); return; }

            Fireplace fp = find(seg[2]);
            if (seg[3] == "poll_post" && method == "GET")
            {
                if (fp == null) { reply(ctx, 404); return; }
                if (ctx.Request.QueryString["device_online"] != "1") { reply(ctx, 200, fp.poll()); return; }
                long since = fp.changes;                                   // long poll: a change after the call arrived
                if (fp.waitForChange(since, longPollSeconds * 1000)) reply(ctx, 200, fp.poll());
                else reply(ctx, 408);
                return;
            }
            if (seg[3] == "apply_command" && method == "POST")
            {
                if (fp == null) { reply(ctx, 404); return; }
                string text = body(ctx);
                try
                {
                    if (ctx.Request.ContentType?.StartsWith("application/json") != true) throw new FormatException();   // a body is read as its declared type
                    JObject o = JObject.Parse(text);
                    JToken c = o["command"], v = o["value"];
                    if (c == null || c.Type != JTokenType.String || v == null || (v.Type != JTokenType.Integer && v.Type != JTokenType.String)) throw new FormatException();
                    string command = (string)c;
                    apply(ctx, fp, "cloud", command, (string)v, Fireplace.isCloudCommand(command));
                }
                catch (Exception e) when (e is Newtonsoft.Json.JsonException || e is FormatException)
                {
                    log("cloud rejected apply_command body " + text);
                    reply(ctx, 400);
                }
                return;
            }
            reply(ctx, 404);
        }

        void signIn(HttpListenerContext ctx)
        {
            var form = HttpUtility.ParseQueryString(body(ctx));
            string user = (form["user_id"] ?? "").Trim(), password = form["password"] ?? "";
            if (user == "" || password == "") { reply(ctx, 401); return; }
            if (!string.Equals(user, Account.username, StringComparison.OrdinalIgnoreCase) || password != Account.password)
            {
                log("cloud sign-in refused for " + user);
                reply(ctx, 403);
                return;
            }
            string session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (sync) sessions.Add(session);
            ctx.Response.Headers.Add("Set-Cookie", "user_id=" + Account.userId + "; Path=/");
            ctx.Response.Headers.Add("Set-Cookie", "session=" + session + "; Path=/");
            log("cloud sign-in " + user);
            reply(ctx, 204);
        }

        bool signedIn(HttpListenerContext ctx)
        {
            string user = ctx.Request.Cookies["user_id"]?.Value, session = ctx.Request.Cookies["session"]?.Value;
            lock (sync) return user == Account.userId && session != null && sessions.Contains(session);
        }

        // ---- both ----

        void apply(HttpListenerContext ctx, Fireplace fp, string via, string command, string value, bool known)
        {
            try
            {
                if (!known) throw new ArgumentException("unknown " + via + " command " + command);
                log("applied " + via + " " + fp.applyCommand(command, Fireplace.number(value)) + (Fireplaces.Count > 1 ? " on " + fp.serial : ""));
                reply(ctx, 204);
            }
            catch (ArgumentException e)
            {
                log(via + " rejected: " + e.Message);
                reply(ctx, 400);
            }
        }

        // A typed line: "[serial] KEY VALUE", as if someone used the remote
        public string change(string line)
        {
            string[] parts = (line ?? "").Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
            Fireplace fp = parts.Length == 2 ? find(parts[0]) : null;
            if (fp != null) line = parts[1];
            else fp = Fireplaces.FirstOrDefault() ?? throw new ArgumentException("no fireplace");
            return "set " + fp.set(line) + (Fireplaces.Count > 1 ? " on " + fp.serial : "");
        }

        void log(string text) => onLog?.Invoke(text);

        static string body(HttpListenerContext ctx)
        {
            using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }

        static void reply(HttpListenerContext ctx, int status, string text = null, string type = "application/json")
        {
            try
            {
                HttpListenerResponse r = ctx.Response;
                r.StatusCode = status;
                byte[] data = Encoding.UTF8.GetBytes(text ?? "");
                if (text != null) r.ContentType = type;
                r.ContentLength64 = data.Length;
                r.OutputStream.Write(data, 0, data.Length);
                r.Close();
            }
            catch (Exception) { }                                            // the caller went away, or the server stopped
        }

        public void Dispose()
        {
            stopModule();
            stopDiscovery();
            stopCloud();
        }

        // One HttpListener; each request is served on its own thread so a waiting long poll blocks nothing else
        sealed class Server
        {
            readonly HttpListener listener = new HttpListener();
            readonly Action<HttpListenerContext> handler;

            public Server(string prefix, Action<HttpListenerContext> handler)
            {
                this.handler = handler;
                listener.Prefixes.Add(prefix);
                listener.Start();
                new Thread(accept) { IsBackground = true, Name = prefix }.Start();
            }

            void accept()
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { if (!listener.IsListening) return; continue; }
                    new Thread(() => { try { handler(ctx); } catch (Exception) { reply(ctx, 500); } }) { IsBackground = true }.Start();
                }
            }

            public void Stop()
            {
                try { listener.Stop(); listener.Close(); } catch (Exception) { }
            }
        }
    }
}
