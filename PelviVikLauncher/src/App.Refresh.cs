/*
 * Refreshes what the launcher window shows: the sign-in service and game server indicators, the
 * news feed, the account panel, the saved sign-in session, the launcher version, site content, the
 * resource manifest and the admin-rights claim. Most refreshes copy the settings or client they
 * depend on before awaiting. After the wait they apply the result only if the window is still open
 * and that input is unchanged, so a slow reply cannot overwrite state that belongs to a newer
 * setting. Busy flags stop a refresh from overlapping with itself, and the manifest check runs
 * only after the version and site checks finish.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
namespace SelviRo
{
    public partial class App
    {
        private async Task RefreshConnectionState()
        {
            // The flag is set before the first await, so a second call made during the wait
            // returns at once; finally clears the flag even when a check throws.
            if(statusRefreshBusy || windowClosed) return;
            statusRefreshBusy = true;
            try { await Task.WhenAll(RefreshAuthentication(), RefreshServer()); }
            catch(Exception ex) { if(!windowClosed) Log("Проверка соединения: " + ex.Message); }
            finally { statusRefreshBusy = false; }
        }

        private async Task RefreshAuthentication()
        {
            // The client is captured so that a reply is dropped if discord was replaced during the
            // await, which ReferenceEquals detects.
            var healthClient = discord;
            // The health call is cancelled after two seconds; the cancellation lands in the catch
            // and shows the service as unavailable.
            using(var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            {
                try
                {
                    var health = await healthClient.Health(cancel.Token);
                    // A null reply is treated like Ready being false.
                    if(!windowClosed && ReferenceEquals(healthClient, discord)) SetIndicator("AuthIcon", "AuthState",
                        health != null && health.Ready, health != null && health.Ready
                            ? "Авторизация доступна" : "Авторизация не настроена");
                } catch { if(!windowClosed && ReferenceEquals(healthClient, discord)) SetIndicator("AuthIcon", "AuthState", false, "Авторизация недоступна"); }
            }
        }

        private async Task RefreshServer()
        {
            // These copies are compared with config after the await; if any of the four changed
            // while Select ran, the indicator is left for the next refresh.
            string host = config.ServerHost; int port = config.ServerPort;
            string mirror = config.MirrorHost; int mirrorPort = config.MirrorPort;
            bool local = ServerStatus.IsLocal(host);
            int result = await ServerStatus.Select(host, port, mirror, mirrorPort);
            // Any nonzero result from Select counts as online.
            bool online = result != 0;
            if(!windowClosed && host == config.ServerHost && port == config.ServerPort &&
                mirror == config.MirrorHost && mirrorPort == config.MirrorPort)
                SetIndicator("ServerIcon", "ServerLabel", online, ServerStatus.Label(local, online));
        }

        private async Task RefreshNews()
        {
            if(string.IsNullOrWhiteSpace(config.NewsUrl)) return;
            try
            {
                var url = new UriBuilder(config.NewsUrl);
                // Ticks make every request URL distinct. For example, a query "?lang=ru" is
                // trimmed and becomes "lang=ru&launcher=" followed by the tick count.
                string marker = "launcher=" + DateTime.UtcNow.Ticks;
                url.Query = string.IsNullOrWhiteSpace(url.Query) ? marker :
                    url.Query.TrimStart('?') + "&" + marker;
                string json;
                using(var client = new Net(config.AllowLocalHttp)) json = await client.Text(url.Uri, CancellationToken.None, true);
                var feed = Json.Parse<NewsFeed>(json);
                // A missing list or more than 100 items is rejected; the catch logs it and
                // config.News keeps its previous items.
                if(feed == null || feed.News == null || feed.News.Count > 100) throw new InvalidDataException("Некорректная лента новостей.");
                var remote = feed.News.Select(CleanNews).Where(item => item != null).ToList();
                if(remote.Count == 0) throw new InvalidDataException("Лента новостей пуста.");
                var previous = config.News.Select(CleanNews).Where(item => item != null).ToList();
                // Counts are compared first, so previous[index] is always in range; items are then
                // matched by position, so a reordered feed counts as a change.
                bool changed = remote.Count != previous.Count ||
                    remote.Where((item,index) => item.Title != previous[index].Title || item.Date != previous[index].Date ||
                        item.Text != previous[index].Text || item.Url != previous[index].Url).Any();
                if(changed)
                {
                    config.News = remote;
                    OnUi(PopulateNews);
                    Log($"Получена новая лента: {remote.Count} новостей.");
                }
                // The first successful load is logged once even when the feed matches the stored
                // one.
                if(!newsLoaded) { newsLoaded = true; Log($"Новости загружены: {remote.Count} новостей."); }
            } catch(Exception ex) { Log("Новости: " + ex.Message); }
        }

        private async Task RefreshAccount()
        {
            // With no session the panel is cleared without sending a request.
            if(discord.Session == null) { account = null; PopulateAccount(); return; }
            try
            {
                account = await discord.Profile(CancellationToken.None);
                // A null profile is turned into an exception so the catch clears the account like
                // any other failure.
                if(account == null) throw new IOException("Профиль не получен.");
                PopulateAccount();
            }
            catch(Exception ex) { account = null; PopulateAccount(); Log("Кабинет: " + ex.Message); }
        }

        private async Task ValidateSavedDiscordSession()
        {
            if(discord.Session == null) return;
            try
            {
                account = await discord.Profile(CancellationToken.None);
                OnUi(ShowDiscordSignedIn);
            }
            catch
            {
                // The saved session is erased only if Session is null after the failed call; other
                // failures keep it for a later attempt.
                if(discord.Session == null)
                {
                    settings.DiscordSession = "";
                    Json.Write(settingsFile,settings);
                    account = null;
                    OnUi(ShowSessionExpired);
                }
            }
        }

        private async Task RefreshRemoteState()
        {
            // Remote refresh is skipped while another operation or a self-update is running.
            if(remoteRefreshBusy || windowClosed || busy || selfUpdating) return;
            remoteRefreshBusy = true;
            try
            {
                // If either parallel task throws, WhenAll rethrows into the catch and the manifest
                // check is skipped for this round.
                await Task.WhenAll(CheckLauncherVersion(),RefreshSiteContent());
                await RefreshResourceManifest();
            }
            catch(Exception ex)
            {
                if(!windowClosed) Log("Обновление данных: " + ex.Message);
            }
            finally { remoteRefreshBusy = false; }
        }

        private async Task RefreshResourceManifest()
        {
            if(windowClosed || busy || selfUpdating || string.IsNullOrWhiteSpace(config.ManifestUrl)) return;
            // The URL and the current snapshot are kept so a newer change made during the fetch
            // can be detected.
            string sourceUrl = config.ManifestUrl; string snapshot = resourceManifestSnapshot;
            try
            {
                // The updater gets a separate config that carries only the URL and the local-HTTP
                // flag.
                var sourceConfig = new LauncherConfig
                    { ManifestUrl = sourceUrl, AllowLocalHttp = config.AllowLocalHttp };
                using(var updater = new Updater(sourceConfig))
                {
                    ReleaseManifest manifest = await updater.Fetch(CancellationToken.None);
                    if(windowClosed || busy || selfUpdating || sourceUrl != config.ManifestUrl ||
                        snapshot != resourceManifestSnapshot) return;
                    string next = ManifestSnapshot(sourceUrl, manifest);
                    if(next == resourceManifestSnapshot) return;
                    resourceManifestSnapshot = next;
                    Get<TextBlock>("VersionLabel").Text = "РЕСУРСЫ · " + manifest.Version;
                    // A null snapshot means this is the first load, so the user is told only about
                    // later changes.
                    if(snapshot != null) Status("Манифест ресурсов изменился. Проверьте файлы клиента.");
                    Log($"Манифест ресурсов: {manifest.Version}, файлов: {manifest.Files.Count}.");
                }
            } catch(Exception ex) { if(!windowClosed && !busy && sourceUrl == config.ManifestUrl) Log("Манифест ресурсов: " + ex.Message); }
        }

        private async Task ClaimAdministrator()
        {
            // Claiming is allowed only for an administrator profile linked to a game account, and
            // only one claim runs at a time.
            if(adminBusy || account == null || !account.IsAdministrator || !account.HasGameAccount) return;
            adminBusy = true;
            Get<Button>("AdminClaim").IsEnabled = false;
            try
            {
                var result = await discord.ClaimAdmin(CancellationToken.None);
                account.AdminLevel = result.Level;
                Get<TextBlock>("AdminMessage").Text = result.AlreadyAdministrator
                    ? "Вы уже администратор." : "Права получены. Переподключитесь к серверу.";
            }
            catch(Exception ex)
            {
                Get<TextBlock>("AdminMessage").Text = "Не удалось получить права. Повторите позже.";
                Log("Администратор: " + ex.Message);
            }
            finally
            {
                adminBusy = false;
                // The button state is rebuilt from account as it is now, because the account may
                // have been cleared during the await.
                Get<Button>("AdminClaim").IsEnabled = account != null && account.IsAdministrator && account.HasGameAccount;
            }
        }
    }
}
