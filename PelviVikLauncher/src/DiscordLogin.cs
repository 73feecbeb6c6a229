/*
 * Runs the launcher's Discord sign-in against a configured auth service and keeps the resulting
 * session for account, presence, reward, admin and launch-ticket requests. Every request goes
 * through Post or Get, which attach an optional bearer token, turn failure statuses into
 * user-facing exceptions, cap the response size and parse JSON. Both login paths start a flow at
 * v1/auth/start and then poll v1/auth/poll with the flow's secret until the service reports a
 * session, which becomes Session. Methods that await a request snapshot Session first and discard
 * or reject the result if it changed, since a 401 or Logout can clear it during the await.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelviRo
{
    public sealed class DiscordLogin : IDisposable
    {
        /// <summary>
        /// Shared by every Post and Get call for the lifetime of this object.
        /// </summary>
        private readonly HttpClient client;
        private readonly Uri root;
        /// <summary>
        /// Passed to Net.ValidateUrl for both the service root and the browser URL returned by a
        /// login flow.
        /// </summary>
        private readonly bool local;
        /// <summary>
        /// Null when logged out. WaitForLogin or Restore sets it, and Logout or a 401 for its token
        /// clears it.
        /// </summary>
        public DiscordSession Session { get; private set; }
        /// <summary>
        /// Redirects are not followed, so any 3xx answer counts as a failure status in Post and
        /// Get. The 20-second timeout applies to each request, including every poll in
        /// WaitForLogin.
        /// </summary>
        public DiscordLogin(LauncherConfig config) { root = new Uri(config.AuthBaseUrl); local = config.AllowLocalHttp; Net.ValidateUrl(root, local); client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }); client.Timeout = TimeSpan.FromSeconds(20); }
        /// <summary>
        /// JavaScriptSerializer turns the anonymous objects passed here into JSON with their
        /// property names as keys. bearer is null for unauthenticated calls such as starting a
        /// flow.
        /// </summary>
        private async Task<T> Post<T>(string route, object value, string bearer, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(root, route)))
            {
                request.Content = new StringContent(new JavaScriptSerializer().Serialize(value), Encoding.UTF8, "application/json");
                if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                using (HttpResponseMessage response = await client.SendAsync(request, token))
                {
                    if (!response.IsSuccessStatusCode) {
                        // A 401 for the current session's token drops that session so later calls
                        // require a new login, and the error is still thrown.
                        if (response.StatusCode == HttpStatusCode.Unauthorized && Session != null && Session.SessionToken == bearer) Session = null;
                        if (response.StatusCode == HttpStatusCode.UpgradeRequired) throw new InvalidOperationException("Лаунчер устарел. Скачайте актуальный лаунчер PelviVik в сообществе сервера.");
                        if ((int)response.StatusCode == 429) throw new InvalidOperationException("Слишком много запросов к сервису. Подождите одну минуту и повторите попытку.");
                        throw new InvalidOperationException("Сервис Discord отклонил запрос (HTTP " + (int)response.StatusCode + "). Выполните вход заново; владелец должен проверить настройки сервиса.");
                    }
                    // The limit counts characters, not bytes, and is checked only after the whole
                    // body has been read.
                    string body = await response.Content.ReadAsStringAsync(); if (body.Length > 65536) throw new IOException("Ответ авторизации слишком большой.");
                    return Json.Parse<T>(body);
                }
            }
        }
        private async Task<T> Get<T>(string route, string bearer, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(root, route)))
            {
                // Only the health probe asks caches not to answer, so each check reflects the
                // service's current state.
                if (route == "health") request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                if (bearer != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                using (HttpResponseMessage response = await client.SendAsync(request, token))
                {
                    if (!response.IsSuccessStatusCode) {
                        // Same handling as in Post, except that a 426 gets no separate message.
                        if (response.StatusCode == HttpStatusCode.Unauthorized && Session != null && Session.SessionToken == bearer) Session = null;
                        if ((int)response.StatusCode == 429) throw new InvalidOperationException("Слишком много запросов к сервису. Подождите одну минуту и повторите попытку.");
                        throw new InvalidOperationException("Сервис Discord отклонил запрос (HTTP " + (int)response.StatusCode + "). Выполните вход заново; владелец должен проверить настройки сервиса.");
                    }
                    string body = await response.Content.ReadAsStringAsync(); if (body.Length > 65536) throw new IOException("Ответ авторизации слишком большой.");
                    return Json.Parse<T>(body);
                }
            }
        }
        public Task<AuthHealth> Health(CancellationToken token) { return Get<AuthHealth>("health", null, token); }
        /// <summary>
        /// A null or partial saved session is ignored and leaves any current Session in place
        /// rather than clearing it.
        /// </summary>
        public void Restore(DiscordSession session) { if (session != null && !string.IsNullOrWhiteSpace(session.SessionToken) && !string.IsNullOrWhiteSpace(session.DiscordId)) Session = session; }
        public Task<AccountProfile> Profile(CancellationToken token) { if (Session == null) throw new InvalidOperationException("Сначала выполните вход через Discord."); return Get<AccountProfile>("v1/account", Session.SessionToken, token); }
        /// <summary>
        /// Returns null both when no one is logged in and when Session was replaced or cleared
        /// while the request was in flight. A presence result is therefore never attributed to
        /// another account.
        /// </summary>
        public async Task<GamePresence> Presence(CancellationToken token) { DiscordSession called = Session; if (called == null) return null; GamePresence value = await Get<GamePresence>("v1/presence", called.SessionToken, token); return Session == called ? value : null; }
        /// <summary>
        /// Throws before any request when no session is held. characterId goes into the JSON body
        /// unchanged.
        /// </summary>
        public Task<DailyRewardClaim> ClaimDailyReward(string characterId, CancellationToken token) {
            if (Session == null) throw new InvalidOperationException("Сначала выполните вход через Discord.");
            return Post<DailyRewardClaim>("v1/reward/claim", new { characterId = characterId }, Session.SessionToken, token);
        }
        public Task<AdminClaimResult> ClaimAdmin(CancellationToken token) { if (Session == null) throw new InvalidOperationException("Сначала выполните вход через Discord."); return Post<AdminClaimResult>("v1/admin/claim", new { }, Session.SessionToken, token); }

        public async Task Login(Action<string> openBrowser, CancellationToken token)
        {
            AuthFlow flow = await Post<AuthFlow>("v1/auth/start", new { }, null, token);
            // GetLeftPart(Authority) covers scheme, host and port, so the browser URL must share
            // all three with the root. For example, a root on https port 8443 rejects the same
            // host over http or on port 443.
            var browserUri = new Uri(flow.BrowserUrl); Net.ValidateUrl(browserUri, local); if (browserUri.GetLeftPart(UriPartial.Authority) != root.GetLeftPart(UriPartial.Authority)) throw new IOException("Неверный адрес входа Discord.");
            openBrowser(browserUri.AbsoluteUri);
            // Polling starts only after openBrowser returns, so an exception from it aborts the
            // login.
            await WaitForLogin(flow, token);
        }

        public async Task LoginDesktop(CancellationToken token)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The five-minute cap covers the health check, flow start, desktop authorization
                // and polling together.
                linked.CancelAfter(TimeSpan.FromMinutes(5));
                // Any cancellation not caused by the caller's token becomes a timeout
                // DiscordDesktopException in the catch below. This includes the cap and HttpClient
                // timeouts, which surface as TaskCanceledException.
                try
                {
                    AuthHealth health = await Health(linked.Token);
                    AuthFlow flow = await Post<AuthFlow>("v1/auth/start", new { }, null, linked.Token);
                    // A separate client with its own cookie store keeps the authorization cookies
                    // away from the main client. It is disposed before polling begins.
                    using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true })
                    using (var oauthClient = new HttpClient(handler))
                    {
                        oauthClient.Timeout = TimeSpan.FromSeconds(45);
                        // Responses larger than 256 KiB make the request fail instead of being
                        // buffered.
                        oauthClient.MaxResponseContentBufferSize = 256 * 1024;
                        await DiscordDesktopLogin.Complete(oauthClient, root, local, flow, health, DiscordDesktopLogin.Authorize, linked.Token);
                    }
                    await WaitForLogin(flow, linked.Token);
                }
                catch (OperationCanceledException) { if (token.IsCancellationRequested) throw; throw new DiscordDesktopException("Время входа истекло. Повторите вход через приложение Discord."); }
            }
        }

        /// <summary>
        /// Polls every two seconds for at most 150 attempts, which is about five minutes plus
        /// request time. The flow's PollSecret is the bearer here, not a session token. The delay
        /// comes before each poll, so the first check happens two seconds in.
        /// </summary>
        private async Task WaitForLogin(AuthFlow flow, CancellationToken token)
        {
            for (int attempt = 0; attempt < 150; attempt++)
            { await Task.Delay(2000, token); DiscordSession state = await Post<DiscordSession>("v1/auth/poll", new { requestId = flow.RequestId }, flow.PollSecret, token);
                // A non-pending reply without a session token is an error, not a retry. On success
                // Session is replaced, the one place either login method sets it.
                if (!state.Pending) { if (string.IsNullOrWhiteSpace(state.SessionToken)) throw new IOException("Нет сессии Discord."); Session = state; return; } }
            throw new TimeoutException("Время входа Discord истекло. Нажмите «Войти через Discord» ещё раз.");
        }
        /// <summary>
        /// expectedDiscordId lets the caller confirm that the account it showed the user is still
        /// the one logged in. The body reports the launcher's protocol, build and pinned client
        /// version along with the optional server host and port.
        /// </summary>
        public async Task<LaunchTicket> Ticket(string expectedDiscordId, CancellationToken token, bool localDevelopment = false, string serverHost = null, int serverPort = 0)
        {
            // Session is read once, so the ID check, the request and the later comparison all
            // refer to the same session.
            DiscordSession called = Session; if (called == null) throw new InvalidOperationException("Сначала выполните вход через Discord."); if (called.DiscordId != expectedDiscordId) throw new IOException("Профиль Discord изменился. Повторите запуск.");
            var value = await Post<LaunchTicket>("v1/launch", new { protocol = LauncherRelease.Version, assetManifest = GameLauncher.LauncherBuild, clientCore = GameLauncher.PinnedVersion, localDevelopment = localDevelopment, serverHost = serverHost, serverPort = serverPort }, called.SessionToken, token);
            // Never honor a stale response if the user logged out or switched accounts mid-flight.
            if (Session != called) throw new IOException("Сессия Discord изменилась. Повторите вход.");
            // ValidateTicket also stamps the session's Discord ID onto the ticket before it is
            // returned.
            ValidateTicket(value, called); return value;
        }
        public static void ValidateTicket(LaunchTicket ticket, DiscordSession session)
        {
            // A ticket is RS followed by exactly 22 letters, digits, underscores or hyphens, 24
            // characters in all. \A and \z anchor the whole string, so a trailing newline fails.
            if (ticket == null || !Regex.IsMatch(ticket.Ticket ?? "", @"\ARS[A-Za-z0-9_-]{22}\z")) throw new IOException("Сервис вернул неверный билет запуска.");
            if (session == null || !Regex.IsMatch(session.DiscordId ?? "", @"\A[0-9]{17,20}\z")) throw new IOException("Некорректный профиль Discord. Повторите вход.");
            // A Discord ID on the ticket must match exactly. Without one, Nickname must equal the
            // session's Discord ID or its non-blank Username. For example, Nickname alice passes
            // for Username alice, but if Username is blank only the numeric ID is accepted.
            if (ticket.DiscordId != null) { if (ticket.DiscordId != session.DiscordId) throw new IOException("Discord ID билета не совпадает с авторизованным профилем."); }
            else if (ticket.Nickname != session.DiscordId && (string.IsNullOrWhiteSpace(session.Username) || ticket.Nickname != session.Username)) throw new IOException("Имя в билете не совпадает с профилем Discord. Выполните вход заново.");
            // From here on, ticket.DiscordId equals the session's ID even if the service omitted
            // it.
            ticket.DiscordId = session.DiscordId;
        }
        /// <summary>
        /// Session is cleared before the request, so the local logout holds even if the call fails.
        /// Errors are swallowed, and no cancellation token can abort the request.
        /// </summary>
        public async Task Logout() { DiscordSession old = Session; Session = null; try { if (old != null) await Post<object>("v1/logout", new { }, old.SessionToken, CancellationToken.None); } catch { } }
        public void Dispose() { client.Dispose(); }
    }
}
