// STAND-IN, not part of the launcher. It replaces, on 127.0.0.1, the far sides the launcher talks to
// and that cannot be had here: the project's site (content feed), its update hosting (resource
// manifest and files with HTTP Range), its sign-in service (the routes DiscordLogin calls; the
// Discord side is a local confirmation page, or the Discord app stand-in of DiscordApp.cs) and the
// game gateway's UDP "discover" answer.
//
// Start: mono LocalHosting.exe <client folder> [http port, 8094] [udp port, 20003] [--discord <id> <name>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace SelviRo.Stubs
{
    public sealed class LocalHosting : IDisposable
    {
        // The gateway's discover magic; a probe carries it at offset 9, the answer at offset 17.
        static readonly byte[] Magic = { 0, 255, 255, 0, 254, 254, 254, 254, 253, 253, 253, 253, 0x12, 0x34, 0x56, 0x78 };
        internal const string ClientId = "100000000000000001";

        class Player { public string DiscordId, Username; public bool Administrator, AdminClaimed; public string RewardDay; }
        class Flow { public string Secret; public Player Player; }

        readonly string client, contentFile, root;
        readonly int udpPort;
        readonly HttpListener http = new HttpListener();
        readonly UdpClient udp;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly object gate = new object();
        readonly Dictionary<string, Flow> flows = new Dictionary<string, Flow>();
        readonly Dictionary<string, Player> sessions = new Dictionary<string, Player>();
        readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
        // One-time codes that the Discord app stand-in hands out, each bound to its account.
        readonly Dictionary<string, Player> codes = new Dictionary<string, Player>();
        // Hashes are kept per path, size and write time, so a rebuilt manifest hashes only changed files.
        readonly Dictionary<string, string> hashes = new Dictionary<string, string>();

        public LocalHosting(string clientFolder, int httpPort, int udpPort, string content)
        {
            client = Path.GetFullPath(clientFolder).TrimEnd(Path.DirectorySeparatorChar);
            contentFile = content;
            this.udpPort = udpPort;
            root = "http://127.0.0.1:" + httpPort + "/";
            http.Prefixes.Add(root);
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
        }

        public string Root { get { return root; } }

        public void Start()
        {
            http.Start();
            Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await http.GetContextAsync(); } catch { return; }
                    var _ = Task.Run(() => Serve(context));
                }
            });
            Task.Run(async () =>
            {
                while (true)
                {
                    UdpReceiveResult probe;
                    try { probe = await udp.ReceiveAsync(); } catch { return; }
                    byte[] request = probe.Buffer;
                    if (request.Length < 25 || request[0] != 1 || !request.Skip(9).Take(16).SequenceEqual(Magic)) continue;
                    var answer = new byte[33];
                    answer[0] = 0x1C;
                    Buffer.BlockCopy(request, 1, answer, 1, 8);
                    Buffer.BlockCopy(Magic, 0, answer, 17, 16);
                    try { await udp.SendAsync(answer, answer.Length, probe.RemoteEndPoint); } catch { }
                }
            });
        }

        void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string path = request.Url.AbsolutePath;
                if (path == "/api/content") Send(response, 200, Content());
                else if (path == "/manifest.json") Send(response, 200, Manifest());
                else if (path.StartsWith("/files/")) File(request, response, path.Substring("/files/".Length));
                else if (path == "/health") Send(response, 200, new AuthHealth { Ready = true, ClientId = ClientId, IdentityProvider = "" });
                else if (path == "/auth/confirm") Confirm(request, response);
                else if (path == "/oauth/callback") Callback(request, response);
                else if (request.HttpMethod == "POST" && path == "/v1/auth/start") Start(response);
                else if (request.HttpMethod == "POST" && path == "/v1/auth/poll") Poll(request, response);
                else if (path.StartsWith("/v1/")) Account(request, response, path.Substring(4));
                else Send(response, 404, new { error = "not found" });
            }
            catch (Exception e)
            {
                try { Send(response, 500, new { error = e.Message }); } catch { }
            }
        }

        void Send(HttpListenerResponse response, int status, object value)
        {
            byte[] body = Encoding.UTF8.GetBytes(value as string ?? json.Serialize(value));
            response.StatusCode = status;
            response.ContentType = value is string && ((string)value).StartsWith("<") ? "text/html; charset=utf-8" : "application/json; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        NewsFeed Content()
        {
            var feed = Json.Read<NewsFeed>(contentFile);
            feed.Server = new ServerSettings { Host = "127.0.0.1", Port = udpPort, MirrorHost = "", MirrorPort = udpPort, AuthBaseUrl = root, ManifestUrl = root + "manifest.json" };
            return feed;
        }

        ReleaseManifest Manifest()
        {
            var files = new List<ClientFile>();
            foreach (var full in Directory.GetFiles(client, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var info = new FileInfo(full);
                string relative = full.Substring(client.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                string key = relative + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks, hash;
                lock (gate) if (!hashes.TryGetValue(key, out hash)) hashes[key] = hash = SafeFiles.Hash(full, CancellationToken.None);
                var file = new ClientFile { Path = relative, Size = info.Length, Sha256 = hash };
                // Files the launcher refuses to update (server files, personal settings, the pinned
                // G2O binaries under another hash) are left out, as the real hosting does.
                try { Updater.Validate(new ReleaseManifest { SchemaVersion = 1, Version = "1", BaseUrl = root + "files/", Files = new List<ClientFile> { file } }, true); }
                catch (InvalidDataException) { continue; }
                files.Add(file);
            }
            string version;
            using (var sha = SHA256.Create())
                version = "local-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", files.Select(f => f.Path + "|" + f.Sha256))))).Replace("-", "").Substring(0, 8).ToLowerInvariant();
            return new ReleaseManifest { SchemaVersion = 1, Version = version, BaseUrl = root + "files/", Files = files };
        }

        void File(HttpListenerRequest request, HttpListenerResponse response, string escaped)
        {
            string relative = Uri.UnescapeDataString(escaped);
            string full;
            try { full = SafeFiles.Under(client, relative); } catch (InvalidDataException) { Send(response, 404, new { error = "not found" }); return; }
            if (!System.IO.File.Exists(full)) { Send(response, 404, new { error = "not found" }); return; }
            using (var input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long length = input.Length, from = 0, to = length - 1;
                string range = request.Headers["Range"];
                if (!string.IsNullOrEmpty(range))
                {
                    // Only the single "bytes=from-[to]" form that the launcher sends is served.
                    var parts = range.Replace("bytes=", "").Split('-');
                    from = long.Parse(parts[0]);
                    if (parts.Length > 1 && parts[1] != "") to = Math.Min(long.Parse(parts[1]), length - 1);
                    if (from >= length || from > to)
                    {
                        response.StatusCode = 416;
                        response.AddHeader("Content-Range", "bytes */" + length);
                        response.Close();
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + length);
                }
                else response.StatusCode = 200;
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = to - from + 1;
                input.Position = from;
                var buffer = new byte[65536];
                for (long left = to - from + 1; left > 0;)
                {
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (read == 0) break;
                    response.OutputStream.Write(buffer, 0, read);
                    left -= read;
                }
                response.Close();
            }
        }

        static string Token(string prefix, int bytes)
        {
            var data = new byte[bytes];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
            return prefix + Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static string Bearer(HttpListenerRequest request)
        {
            string value = request.Headers["Authorization"] ?? "";
            return value.StartsWith("Bearer ") ? value.Substring(7) : null;
        }

        Dictionary<string, object> Body(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
        }

        void Start(HttpListenerResponse response)
        {
            string id = Token("", 12), secret = Token("", 24);
            lock (gate) flows[id] = new Flow { Secret = secret };
            Send(response, 200, new AuthFlow { RequestId = id, PollSecret = secret, BrowserUrl = root + "auth/confirm?request=" + Uri.EscapeDataString(id) });
        }

        // The browser page stands in for Discord: it asks for the Discord id and name to sign in with.
        void Confirm(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod == "GET" && (request.Headers["Accept"] ?? "").IndexOf("text/html", StringComparison.Ordinal) < 0)
            {
                // The launcher's own client (not a browser) is sent to Discord's authorize address,
                // which it hands to the Discord app instead of opening it.
                response.Redirect("https://discord.com/oauth2/authorize?client_id=" + ClientId + "&scope=identify&response_type=code&state=" +
                    Uri.EscapeDataString(request.QueryString["request"] ?? "") + "&redirect_uri=" + Uri.EscapeDataString(root + "oauth/callback"));
                response.Close();
                return;
            }
            if (request.HttpMethod == "GET")
            {
                string id = HttpUtility.HtmlAttributeEncode(request.QueryString["request"] ?? "");
                Send(response, 200, "<!doctype html><meta charset=\"utf-8\"><title>Вход</title><form method=\"post\">" +
                    "<input type=\"hidden\" name=\"request\" value=\"" + id + "\"><p>Discord ID <input name=\"discordId\"></p>" +
                    "<p>Имя <input name=\"username\"></p><p><label><input type=\"checkbox\" name=\"administrator\" value=\"1\"> администратор</label></p>" +
                    "<button>Подтвердить вход</button></form>");
                return;
            }
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            string discordId = form["discordId"] ?? "", username = (form["username"] ?? "").Trim();
            Flow flow;
            lock (gate)
            {
                if (!flows.TryGetValue(form["request"] ?? "", out flow) || flow.Player != null) { Send(response, 404, "<p>Запрос входа не найден.</p>"); return; }
                if (!System.Text.RegularExpressions.Regex.IsMatch(discordId, @"\A[0-9]{17,20}\z") || username == "") { Send(response, 400, "<p>Нужны Discord ID (17–20 цифр) и имя.</p>"); return; }
                Player player = Sign(discordId, username);
                player.Administrator |= form["administrator"] == "1";
                flow.Player = player;
            }
            Send(response, 200, "<p>Вход подтверждён. Вернитесь в лаунчер.</p>");
        }

        Player Sign(string discordId, string username)
        {
            Player player;
            if (!players.TryGetValue(discordId, out player)) players[discordId] = player = new Player { DiscordId = discordId };
            player.Username = username;
            return player;
        }

        /// <summary>A one-time code for the account that the Discord app is signed in as.</summary>
        internal string Code(string discordId, string username)
        {
            lock (gate)
            {
                string code = Token("", 24);
                codes[code] = Sign(discordId, username);
                return code;
            }
        }

        // Discord's redirect with the app's code: the code is redeemed and its account bound to the flow.
        void Callback(HttpListenerRequest request, HttpListenerResponse response)
        {
            lock (gate)
            {
                Flow flow;
                Player player;
                string code = request.QueryString["code"] ?? "";
                if (!flows.TryGetValue(request.QueryString["state"] ?? "", out flow) || flow.Player != null) { Send(response, 404, "<p>Запрос входа не найден.</p>"); return; }
                if (!codes.TryGetValue(code, out player)) { Send(response, 400, "<p>Неверный код Discord.</p>"); return; }
                codes.Remove(code);
                flow.Player = player;
            }
            Send(response, 200, "<p>Вход подтверждён. Вернитесь в лаунчер.</p>");
        }

        void Poll(HttpListenerRequest request, HttpListenerResponse response)
        {
            string id = Body(request).TryGetValue("requestId", out var value) ? value as string : null;
            lock (gate)
            {
                Flow flow;
                if (id == null || !flows.TryGetValue(id, out flow) || flow.Secret != Bearer(request)) { Send(response, 401, new { error = "unknown request" }); return; }
                if (flow.Player == null) { Send(response, 200, new DiscordSession { Pending = true }); return; }
                flows.Remove(id);
                string token = Token("", 32);
                sessions[token] = flow.Player;
                Send(response, 200, new DiscordSession { SessionToken = token, DiscordId = flow.Player.DiscordId, Username = flow.Player.Username });
            }
        }

        void Account(HttpListenerRequest request, HttpListenerResponse response, string route)
        {
            Player player;
            string token = Bearer(request);
            lock (gate)
                if (token == null || !sessions.TryGetValue(token, out player)) { Send(response, 401, new { error = "unknown session" }); return; }
            var body = request.HttpMethod == "POST" ? Body(request) : null;
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");
            lock (gate)
            {
                if (route == "account")
                    Send(response, 200, new AccountProfile
                    {
                        DatabaseAvailable = true, HasGameAccount = true, IsAdministrator = player.Administrator, AdminLevel = player.AdminClaimed ? 1 : 0,
                        DailyRewardClaimed = player.RewardDay == today, DailyReward = "100 золота",
                        Plan = "Подписка", SubscriptionStatus = "Активна", ExpiresAt = DateTime.UtcNow.AddDays(30).ToString("dd.MM.yyyy"),
                        Characters = new List<CharacterItem> { new CharacterItem { Id = player.DiscordId + "-1", Name = player.Username } },
                        Violations = new List<ViolationItem>()
                    });
                else if (route == "presence") Send(response, 200, new GamePresence { InGame = false, PlayMinutes = 0, Activity = "" });
                else if (request.HttpMethod != "POST") Send(response, 404, new { error = "not found" });
                else if (route == "reward/claim")
                {
                    if ((body.TryGetValue("characterId", out var character) ? character as string : null) != player.DiscordId + "-1") { Send(response, 400, new { error = "unknown character" }); return; }
                    bool claimed = player.RewardDay != today;
                    player.RewardDay = today;
                    Send(response, 200, new DailyRewardClaim { Claimed = claimed, DailyReward = claimed ? "100 золота" : "", CharacterId = (string)character });
                }
                else if (route == "admin/claim")
                {
                    if (!player.Administrator) { Send(response, 403, new { error = "not an administrator" }); return; }
                    bool already = player.AdminClaimed;
                    player.AdminClaimed = true;
                    Send(response, 200, new AdminClaimResult { AlreadyAdministrator = already, Level = 1 });
                }
                else if (route == "launch") Send(response, 200, new LaunchTicket { Ticket = Token("RS", 16), DiscordId = player.DiscordId, Nickname = player.Username });
                else if (route == "logout") { sessions.Remove(token); Send(response, 200, new { }); }
                else Send(response, 404, new { error = "not found" });
            }
        }

        public void Dispose()
        {
            http.Close();
            udp.Close();
        }

        static void Main(string[] args)
        {
            // --discord <id> <name> signs the Discord app stand-in in as that account; without it the pipe is not served.
            int flag = Array.IndexOf(args, "--discord");
            string[] account = flag < 0 ? null : args.Skip(flag + 1).Take(2).ToArray();
            if (flag >= 0) args = args.Take(flag).Concat(args.Skip(flag + 3)).ToArray();
            if (args.Length < 1 || !Directory.Exists(args[0]) || account != null && (account.Length < 2 ||
                !System.Text.RegularExpressions.Regex.IsMatch(account[0], @"\A[0-9]{17,20}\z") || account[1].Trim() == ""))
            {
                Console.Error.WriteLine("Usage: LocalHosting.exe <client folder> [http port, 8094] [udp port, 20003] [--discord <id 17-20 digits> <name>]");
                Environment.Exit(2);
            }
            int httpPort = args.Length > 1 ? int.Parse(args[1]) : 8094, udpPort = args.Length > 2 ? int.Parse(args[2]) : 20003;
            var host = new LocalHosting(args[0], httpPort, udpPort, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "content.json"));
            host.Start();
            Console.WriteLine("Local hosting on " + host.Root + " (UDP " + udpPort + "), client folder " + args[0]);
            if (account != null)
            {
                new DiscordApp(host, account[0], account[1].Trim()).Start();
                Console.WriteLine("Discord app on pipe discord-ipc-0, signed in as " + account[1].Trim() + " (" + account[0] + ")");
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
