/*
 * Covers Discord sign-in for the launcher: the browser flow against the local hosting service,
 * launch ticket rules, protection of the saved session, the Discord desktop IPC exchange played
 * over a TCP socket, presence delivery over the named pipe, refusal of redirects, and the
 * server-status probe. The Frame helpers write and read IPC frames, each a four-byte opcode, a
 * four-byte length and a JSON payload, so a test can play the Discord app's side and check each
 * message the client sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using SelviRo.Stubs;
using Xunit;

namespace SelviRo.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// An 18-digit id, the same shape as the ids BuildArguments accepts as a nickname.
        /// </summary>
        const string DiscordId = "123456789012345678";

        // Browser sign-in confirmed on the service's page, then account, reward,
        // administrator rights, launch ticket and sign-out; a 401 drops the session.
        [Fact]
        public async Task BrowserSignInAndAccountAgainstService()
        {
            int udp;
            using (var host = Stand.Hosting(Stand.Folder(), out udp))
            using (var login = new DiscordLogin(new LauncherConfig { AuthBaseUrl = host.Root, AllowLocalHttp = true }))
            using (var browser = new HttpClient())
            {
                Assert.True((await login.Health(CancellationToken.None)).Ready);
                Task confirmed = null;
                // Login passes the browser URL to the callback; here the callback posts the
                // confirmation form itself, as the user's browser would after signing in on the
                // service page.
                await login.Login(url =>
                {
                    Assert.StartsWith(host.Root, url);
                    // The request id is taken from the query after "?request=" and unescaped,
                    // because FormUrlEncodedContent encodes it again.
                    string request = new Uri(url).Query.Substring("?request=".Length);
                    confirmed = browser.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string> {
                        { "request", Uri.UnescapeDataString(request) }, { "discordId", DiscordId }, { "username", "Tester" }, { "administrator", "1" } }));
                }, CancellationToken.None);
                // Waiting for the POST makes sure the confirmation reached the service before the
                // session is checked.
                await confirmed;
                Assert.Equal(DiscordId, login.Session.DiscordId);

                var account = await login.Profile(CancellationToken.None);
                Assert.True(account.IsAdministrator);
                string character = account.Characters[0].Id;
                // The daily reward can be claimed once: the second claim reports false and the
                // profile then shows it as claimed.
                Assert.True((await login.ClaimDailyReward(character, CancellationToken.None)).Claimed);
                Assert.False((await login.ClaimDailyReward(character, CancellationToken.None)).Claimed);
                Assert.True((await login.Profile(CancellationToken.None)).DailyRewardClaimed);
                // Claiming administrator rights reports false the first time and true once they
                // are held.
                Assert.False((await login.ClaimAdmin(CancellationToken.None)).AlreadyAdministrator);
                Assert.True((await login.ClaimAdmin(CancellationToken.None)).AlreadyAdministrator);
                // The ticket is requested for the UDP port of the hosting server.
                var ticket = await login.Ticket(DiscordId, CancellationToken.None, true, "127.0.0.1", udp);
                // RS followed by exactly 22 URL-safe base64 characters, with nothing before or
                // after.
                Assert.Matches(@"\ARS[A-Za-z0-9_-]{22}\z", ticket.Ticket);

                var session = login.Session;
                // Logout clears the session and revokes its token on the service, so the session
                // restored next is no longer valid.
                await login.Logout();
                Assert.Null(login.Session);
                login.Restore(session);
                await Assert.ThrowsAsync<InvalidOperationException>(() => login.Profile(CancellationToken.None));
                Assert.Null(login.Session);
            }
            // A new sign-in whose poll the service refuses leaves the session that is signed in.
            using (var service = new HttpListener())
            {
                // A bare HttpListener on a free port answers the sign-in requests so the poll can
                // be refused.
                string root = "http://127.0.0.1:" + Stand.FreePort() + "/";
                service.Prefixes.Add(root);
                service.Start();
                // Exactly two requests are served: /start gets a flow, and any other path (the
                // poll) gets 401.
                var answers = Task.Run(async () =>
                {
                    for (int i = 0; i < 2; i++)
                    {
                        var context = await service.GetContextAsync();
                        bool start = context.Request.Url.AbsolutePath.EndsWith("/start");
                        byte[] body = Encoding.UTF8.GetBytes(start ? Stand.Serialize(new AuthFlow { RequestId = "r", PollSecret = "s", BrowserUrl = root + "auth" }) : "{}");
                        context.Response.StatusCode = start ? 200 : 401;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                using (var login = new DiscordLogin(new LauncherConfig { AuthBaseUrl = root, AllowLocalHttp = true }))
                {
                    var session = new DiscordSession { SessionToken = "t", DiscordId = DiscordId, Username = "Tester" };
                    login.Restore(session);
                    // The refused poll ends Login with InvalidOperationException.
                    await Assert.ThrowsAsync<InvalidOperationException>(() => login.Login(url => { }, CancellationToken.None));
                    // The session signed in before is the same object as before, so a failed new
                    // sign-in does not replace or clear it.
                    Assert.Same(session, login.Session);
                }
                // Awaiting the responder confirms both requests were answered.
                await answers;
            }
        }

        [Fact]
        public void ValidateTicketRules()
        {
            var session = new DiscordSession { SessionToken = "t", DiscordId = DiscordId, Username = "Tester" };
            string good = "RS" + new string('b', 22);
            // A trailing newline after a valid ticket is refused.
            Assert.Throws<IOException>(() => DiscordLogin.ValidateTicket(new LaunchTicket { Ticket = good + "\n" }, session));
            // The ticket's Discord id and nickname must match the session's, and a session whose
            // id is not of the right form is refused.
            Assert.Throws<IOException>(() => DiscordLogin.ValidateTicket(new LaunchTicket { Ticket = good, DiscordId = "223456789012345678" }, session));
            Assert.Throws<IOException>(() => DiscordLogin.ValidateTicket(new LaunchTicket { Ticket = good, Nickname = "Other" }, session));
            Assert.Throws<IOException>(() => DiscordLogin.ValidateTicket(new LaunchTicket { Ticket = good, Nickname = "Tester" }, new DiscordSession { DiscordId = "12" }));
            // A ticket with a matching nickname but no Discord id is accepted and gets the
            // session's id written into it.
            var byName = new LaunchTicket { Ticket = good, Nickname = "Tester" };
            DiscordLogin.ValidateTicket(byName, session);
            Assert.Equal(DiscordId, byName.DiscordId);
        }

        // The saved sign-in survives a round trip; anything else reads as no session.
        [Fact]
        public void SavedSessionRoundTripAndGarbage()
        {
            var saved = SavedDiscordSession.Protect(new DiscordSession { SessionToken = "token", DiscordId = DiscordId, Username = "Tester" });
            var restored = SavedDiscordSession.Unprotect(saved);
            Assert.Equal("token", restored.SessionToken);
            Assert.Equal(DiscordId, restored.DiscordId);
            // Text that is not base64 reads as no session.
            Assert.Null(SavedDiscordSession.Unprotect("not base64!"));
            // Base64 JSON that was never protected also reads as no session.
            Assert.Null(SavedDiscordSession.Unprotect(Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"SessionToken\":\"x\"}"))));
            // A protected session without a Discord id reads back as no session.
            Assert.Null(SavedDiscordSession.Unprotect(SavedDiscordSession.Protect(new DiscordSession { SessionToken = "token" })));
            Assert.Equal("", SavedDiscordSession.Protect(new DiscordSession { DiscordId = DiscordId }));
        }

        /// <summary>
        /// Writes one IPC frame. BitConverter uses the machine's byte order, which is little-endian
        /// on the platforms these tests run on.
        /// </summary>
        static async Task Frame(Stream stream, int opcode, object value)
        {
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            await stream.WriteAsync(BitConverter.GetBytes(opcode), 0, 4);
            await stream.WriteAsync(BitConverter.GetBytes(payload.Length), 0, 4);
            await stream.WriteAsync(payload, 0, payload.Length);
        }

        static async Task<Tuple<int, byte[]>> Frame(Stream stream)
        {
            // The eight-byte header holds the opcode and then the payload length.
            var header = await Read(stream, 8);
            return Tuple.Create(BitConverter.ToInt32(header, 0), await Read(stream, BitConverter.ToInt32(header, 4)));
        }

        static async Task<byte[]> Read(Stream stream, int size)
        {
            var data = new byte[size];
            // ReadAsync may return fewer bytes than asked for, so the loop reads until the buffer
            // is full.
            for (int offset = 0; offset < size;) offset += await stream.ReadAsync(data, offset, size - offset);
            return data;
        }

        /// <summary>Plays the Discord app's side of the IPC pipe up to the AUTHORIZE answer.</summary>
        static async Task<string> Authorize(bool refuse)
        {
            // A loopback TCP pair replaces the named pipe: the client end goes to Authorize, and
            // the accepted end plays the Discord app.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var app = await listener.AcceptTcpClientAsync())
                {
                    // Once the pair is connected the listener is no longer needed.
                    listener.Stop();
                    var pipe = app.GetStream();
                    // Authorize is started before the app side answers, because it sends the
                    // handshake first.
                    var login = DiscordDesktopLogin.Authorize(client.GetStream(), DiscordId, CancellationToken.None);
                    // The first frame the client sends has opcode 0, the handshake.
                    Assert.Equal(0, (await Frame(pipe)).Item1);
                    // A READY dispatch on opcode 1 lets the client send its AUTHORIZE command,
                    // which carries a nonce.
                    await Frame(pipe, 1, new { cmd = "DISPATCH", evt = "READY" });
                    var authorize = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString((await Frame(pipe)).Item2));
                    Assert.Equal("AUTHORIZE", authorize["cmd"]);
                    // A ping on opcode 3 during the flow must be answered with a pong on opcode 4.
                    await Frame(pipe, 3, new { ping = 1 });
                    var pong = await Frame(pipe);
                    Assert.Equal(4, pong.Item1);
                    // An AUTHORIZE answer with a foreign nonce must be ignored; otherwise the
                    // result would be "wrong" rather than "granted".
                    await Frame(pipe, 1, new { cmd = "AUTHORIZE", nonce = "foreign", data = new { code = "wrong" } });
                    // An ERROR event with the matching nonce makes Authorize throw
                    // DiscordDesktopException.
                    if (refuse) await Frame(pipe, 1, new { cmd = "AUTHORIZE", evt = "ERROR", nonce = authorize["nonce"] });
                    else await Frame(pipe, 1, new { cmd = "AUTHORIZE", nonce = authorize["nonce"], data = new { code = "granted" } });
                    return await login;
                }
            }
        }

        // Sign-in through the Discord app's pipe.
        [Fact]
        public async Task DesktopAuthorizeOverPipe()
        {
            Assert.Equal("granted", await Authorize(false));
            await Assert.ThrowsAsync<DiscordDesktopException>(() => Authorize(true));
            // An app that takes the handshake and never answers it ends in the timeout message.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (await listener.AcceptTcpClientAsync())
                {
                    listener.Stop();
                    // The app side accepts the connection but never answers the handshake, so
                    // Authorize can end only through its own timeout.
                    var error = await Assert.ThrowsAsync<DiscordDesktopException>(() => DiscordDesktopLogin.Authorize(client.GetStream(), DiscordId, CancellationToken.None));
                    Assert.StartsWith("Время входа истекло", error.Message);
                }
            }
        }

        // Against the stand-in: without the Discord app the sign-in asks to open it; with the app
        // serving the pipe it ends with the app's account, which the service then answers for.
        [Fact]
        public async Task DesktopSignInThroughDiscordApp()
        {
            int udp;
            using (var host = Stand.Hosting(Stand.Folder(), out udp))
            using (var login = new DiscordLogin(new LauncherConfig { AuthBaseUrl = host.Root, AllowLocalHttp = true }))
            {
                // With no Discord pipe open, LoginDesktop asks the user to open the Discord app.
                var error = await Assert.ThrowsAsync<DiscordDesktopException>(() => login.LoginDesktop(CancellationToken.None));
                Assert.StartsWith("Откройте приложение Discord", error.Message);
                // DiscordApp serves the pipe for the given account and is disposed before the
                // session is checked.
                using (var app = new DiscordApp(host, DiscordId, "Tester"))
                {
                    app.Start();
                    await login.LoginDesktop(CancellationToken.None);
                }
                Assert.Equal(DiscordId, login.Session.DiscordId);
                // The profile comes from the service under the name the app reported.
                Assert.Equal("Tester", (await login.Profile(CancellationToken.None)).Characters[0].Name);
            }
        }

        // The presence with the configured application id reaches the Discord app.
        [Fact]
        public async Task PresenceReachesDiscordApp()
        {
            // The shipped configuration supplies the Discord application id the presence uses.
            var config = Json.Read<LauncherConfig>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json"));
            int udp;
            using (var host = Stand.Hosting(Stand.Folder(), out udp))
            using (var app = new DiscordApp(host, DiscordId, "Tester"))
            using (var login = new DiscordLogin(config))
            {
                app.Start();
                using (var presence = new DiscordPresence(config.DiscordApplicationId, token => login.Presence(token)))
                {
                    // Polls for up to 100 × 100 ms = 10 seconds for the app's acknowledgement.
                    for (int wait = 0; wait < 100 && presence.Status != "Discord activity acknowledged"; wait++) await Task.Delay(100);
                    Assert.Equal("Discord activity acknowledged", presence.Status);
                }
                // The app received the idle launcher activity, compared through the same
                // serialisation.
                Assert.Equal(Stand.Serialize(DiscordPresence.Activity(false, 0)), Stand.Serialize(app.Activity));
            }
            // An app that drops the connection at once is reported in Status. Its pipe opens once the
            // stand-in's last connection has closed.
            NamedPipeServerStream dropping = null;
            // Creating the pipe throws UnauthorizedAccessException while the previous server
            // instance still exists; it is retried every 100 ms, and after 50 tries the filter
            // lets the exception through.
            for (int wait = 0; dropping == null; wait++)
                try { dropping = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous); }
                catch (UnauthorizedAccessException) when (wait < 50) { await Task.Delay(100); }
            // The presence connects to the pipe at once, which the dropping server accepts and
            // then closes.
            using (var presence = new DiscordPresence(DiscordId))
            {
                await dropping.WaitForConnectionAsync();
                dropping.Dispose();
                for (int wait = 0; wait < 30 && presence.Status == null; wait++) await Task.Delay(100);
                // Status is polled for up to three seconds and must report the disconnect.
                Assert.StartsWith("Discord IPC disconnected", presence.Status);
            }
        }

        /// <summary>
        /// Answers every request with a 302 to a different origin.
        /// </summary>
        sealed class Redirects : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                var response = new HttpResponseMessage(HttpStatusCode.Found);
                response.Headers.Location = new Uri("https://foreign.example/oauth2/authorize");
                return Task.FromResult(response);
            }
        }

        [Fact]
        public async Task CompleteRefusesRedirectToForeignOrigin()
        {
            var root = new Uri("http://127.0.0.1:8094/");
            var flow = new AuthFlow { RequestId = "r", PollSecret = "s", BrowserUrl = "http://127.0.0.1:8094/auth/discord" };
            var health = new AuthHealth { Ready = true, ClientId = DiscordId };
            // Complete must refuse the redirect instead of following it, and its message mentions
            // the redirect ("перенаправление").
            var error = await Assert.ThrowsAsync<IOException>(() => DiscordDesktopLogin.Complete(new HttpClient(new Redirects()), root, true, flow, health,
                (client, token) => Task.FromResult("code"), CancellationToken.None));
            Assert.Contains("перенаправление", error.Message);
        }

        // The gateway indicator picks the main server, else the mirror, else none.
        [Fact]
        public async Task ServerStatusSelectsMainThenMirror()
        {
            // closed is a free port with nothing listening, while udp is the port the hosting
            // server answers on.
            int udp, closed = Stand.FreePort();
            using (Stand.Hosting(Stand.Folder(), out udp))
            {
                // The main server is chosen first (1) when it answers, the mirror (2) when only it
                // answers, and 0 when neither does, including when no mirror is configured.
                Assert.Equal(1, await ServerStatus.Select("127.0.0.1", udp, "127.0.0.1", udp));
                Assert.Equal(2, await ServerStatus.Select("127.0.0.1", closed, "127.0.0.1", udp));
                Assert.Equal(0, await ServerStatus.Select("127.0.0.1", closed, "", 0));
            }
        }
    }
}
