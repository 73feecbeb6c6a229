/*
 * Refreshes the launcher's remote-backed state: launcher version, site content, resource manifest,
 * authentication and server indicators, news, the Discord session and account, and the admin and
 * daily-reward claims. Most methods read the shared fields config, discord and account, await a
 * network call, and then check the window and those fields again before touching the UI, so a late
 * result is dropped once the window closes or the settings change. The flags remoteRefreshBusy,
 * statusRefreshBusy and adminBusy are set before the first await and cleared in finally, which
 * stops overlapping runs. Most failures are logged or shown as a status, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace SelviRo
{
    public partial class App
    {
        /// <summary>
        /// Does nothing while another remote refresh, an install (busy) or a self-update is
        /// running, or once the window is closed.
        /// </summary>
        private async Task RefreshRemoteData()
        {
            if (remoteRefreshBusy || windowClosed || busy || selfUpdating)
            {
                return;
            }
            remoteRefreshBusy = true;
            try
            {
                // The version check and the site content run at the same time. The manifest is
                // fetched only after both succeed, because an exception from either skips it and
                // goes to the catch.
                await Task.WhenAll(CheckLauncherVersion(), RefreshSiteContent());
                await RefreshResourceManifest();
            }
            catch (Exception ex)
            {
                if (!windowClosed)
                {
                    Log("Обновление данных: " + ex.Message);
                }
            }
            finally
            {
                // Cleared in finally so that one failed refresh does not block every later one.
                remoteRefreshBusy = false;
            }
        }

        /// <summary>
        /// Fetches the release manifest through a temporary LauncherConfig that carries only the
        /// manifest URL and AllowLocalHttp. It updates the version label only when the manifest
        /// snapshot differs from the stored one.
        /// </summary>
        private async Task RefreshResourceManifest()
        {
            if (windowClosed || busy || selfUpdating || string.IsNullOrWhiteSpace(config.ManifestUrl))
            {
                return;
            }
            string manifestUrl = config.ManifestUrl;
            // The URL and snapshot captured here let the code after the await see whether another
            // call or a settings change happened in the meantime.
            string previousSnapshot = resourceManifestSnapshot;
            try
            {
                LauncherConfig manifestConfig = new LauncherConfig();
                manifestConfig.ManifestUrl = manifestUrl;
                manifestConfig.AllowLocalHttp = config.AllowLocalHttp;
                using (Updater updater = new Updater(manifestConfig))
                {
                    ReleaseManifest manifest = await updater.Fetch(CancellationToken.None);
                    // A slow fetch is thrown away if an install started, the URL changed or
                    // another call already stored a newer snapshot, so stale data cannot overwrite
                    // fresh data.
                    if (windowClosed || busy || selfUpdating || manifestUrl != config.ManifestUrl || previousSnapshot != resourceManifestSnapshot)
                    {
                        return;
                    }
                    string snapshot = ManifestSnapshot(manifestUrl, manifest);
                    // An identical snapshot means nothing changed, so there is no label update,
                    // status or log.
                    if (snapshot == resourceManifestSnapshot)
                    {
                        return;
                    }
                    resourceManifestSnapshot = snapshot;
                    Get<TextBlock>("VersionLabel").Text = "РЕСУРСЫ · " + manifest.Version;
                    // A null previous snapshot marks the first successful load, which updates the
                    // label silently. Only later changes prompt the user.
                    if (previousSnapshot != null)
                    {
                        Status("Манифест ресурсов изменился. Проверьте файлы клиента.");
                    }
                    Log(string.Concat("Манифест ресурсов: ", manifest.Version, ", файлов: ", manifest.Files.Count, "."));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only while they still concern the current URL and no install
                // is running.
                if (!windowClosed && !busy && manifestUrl == config.ManifestUrl)
                {
                    Log("Манифест ресурсов: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs the authentication and server probes in parallel. Unlike RefreshRemoteData, it is
        /// not gated on busy or selfUpdating.
        /// </summary>
        private async Task RefreshStatus()
        {
            if (statusRefreshBusy || windowClosed)
            {
                return;
            }
            statusRefreshBusy = true;
            try
            {
                await Task.WhenAll(RefreshAuthentication(), RefreshServer());
            }
            catch (Exception ex)
            {
                if (!windowClosed)
                {
                    Log("Проверка соединения: " + ex.Message);
                }
            }
            finally
            {
                statusRefreshBusy = false;
            }
        }

        private async Task RefreshNews()
        {
            if (string.IsNullOrWhiteSpace(config.NewsUrl))
            {
                return;
            }
            try
            {
                UriBuilder builder = new UriBuilder(config.NewsUrl);
                // The tick stamp makes every request URL unique, which bypasses caches.
                string stamp = "launcher=" + DateTime.UtcNow.Ticks;
                // UriBuilder.Query includes the leading '?', so it is trimmed before joining. For
                // example, "?a=1" becomes "a=1&launcher=<ticks>", and an empty query becomes just
                // the stamp.
                builder.Query = string.IsNullOrWhiteSpace(builder.Query) ? stamp : builder.Query.TrimStart('?') + "&" + stamp;
                NewsFeed feed;
                using (Net net = new Net(config.AllowLocalHttp))
                {
                    string text = await net.Text(builder.Uri, CancellationToken.None, true);
                    feed = Json.Parse<NewsFeed>(text);
                }
                // A feed with more than 100 entries is rejected as a whole rather than cut short.
                if (feed == null || feed.News == null || feed.News.Count > 100)
                {
                    throw new InvalidDataException("Некорректная лента новостей.");
                }
                // Items for which CleanNews returns null are dropped. If none remain, the
                // exception leaves the stored news untouched.
                List<NewsItem> news = feed.News.Select(item => CleanNews(item)).Where(item => item != null).ToList();
                if (news.Count == 0)
                {
                    throw new InvalidDataException("Лента новостей пуста.");
                }
                // The stored news is cleaned the same way, so both lists are compared on equal
                // terms.
                List<NewsItem> previous = config.News.Select(item => CleanNews(item)).Where(item => item != null).ToList();
                // A different count means changed. Otherwise items are compared by index, and the
                // short-circuit || keeps previous[index] in range. The same items in a new order
                // count as a change.
                bool changed = news.Count != previous.Count || news.Where((item, index) =>
                    item.Title != previous[index].Title ||
                    item.Date != previous[index].Date ||
                    item.Text != previous[index].Text ||
                    item.Url != previous[index].Url).Any();
                if (changed)
                {
                    config.News = news;
                    // PopulateNews is dispatched through OnUi, not called directly.
                    OnUi(PopulateNews);
                    Log("Получена новая лента: " + news.Count + " новостей.");
                }
                // The "loaded" message is logged once per run of the app, even when the feed
                // matches the stored copy.
                if (!newsLoaded)
                {
                    newsLoaded = true;
                    Log("Новости загружены: " + news.Count + " новостей.");
                }
            }
            catch (Exception ex)
            {
                Log("Новости: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns without action when there is no stored session.
        /// </summary>
        private async Task RestoreSession()
        {
            if (discord.Session == null)
            {
                return;
            }
            try
            {
                account = await discord.Profile(CancellationToken.None);
                OnUi(ShowRestoredAccount);
            }
            catch
            {
                // The saved session is erased and the UI signed out only if discord.Session itself
                // became null during the failed call. Any other failure leaves everything as it
                // was.
                if (discord.Session == null)
                {
                    settings.DiscordSession = "";
                    Json.Write(settingsFile, settings);
                    account = null;
                    OnUi(ShowSignedOut);
                }
            }
        }

        private async Task RefreshAuthentication()
        {
            // The login object is captured so that a result from a replaced discord instance is
            // ignored.
            DiscordLogin login = discord;
            // A two-second limit; a timeout lands in the catch and shows authorization as
            // unavailable.
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2.0)))
            {
                try
                {
                    AuthHealth health = await login.Health(timeout.Token);
                    if (!windowClosed && ReferenceEquals(login, discord))
                    {
                        // A null health response counts as not ready.
                        bool ready = health != null && health.Ready;
                        SetIndicator("AuthIcon", "AuthState", ready, ready ? "Авторизация доступна" : "Авторизация не настроена");
                    }
                }
                catch
                {
                    if (!windowClosed && ReferenceEquals(login, discord))
                    {
                        SetIndicator("AuthIcon", "AuthState", false, "Авторизация недоступна");
                    }
                }
            }
        }

        private async Task RefreshServer()
        {
            // Endpoint values are captured before the probe, and the indicator is set only if all
            // four are unchanged afterwards.
            string host = config.ServerHost;
            int port = config.ServerPort;
            string mirrorHost = config.MirrorHost;
            int mirrorPort = config.MirrorPort;
            bool local = ServerStatus.IsLocal(host);
            // Any nonzero result from Select counts as online.
            bool online = await ServerStatus.Select(host, port, mirrorHost, mirrorPort) != 0;
            if (!windowClosed && host == config.ServerHost && port == config.ServerPort && mirrorHost == config.MirrorHost && mirrorPort == config.MirrorPort)
            {
                SetIndicator("ServerIcon", "ServerLabel", online, ServerStatus.Label(local, online));
            }
        }

        /// <summary>
        /// Without a session the account is cleared and the panel redrawn, without contacting the
        /// server.
        /// </summary>
        private async Task RefreshAccount()
        {
            if (discord.Session == null)
            {
                account = null;
                PopulateAccount();
                return;
            }
            try
            {
                account = await discord.Profile(CancellationToken.None);
                // A null profile is turned into an exception, so it follows the same clear-and-log
                // path as a failed request.
                if (account == null)
                {
                    throw new IOException("Профиль не получен.");
                }
                PopulateAccount();
            }
            catch (Exception ex)
            {
                account = null;
                PopulateAccount();
                Log("Кабинет: " + ex.Message);
            }
        }

        private async Task ClaimAdministrator()
        {
            // Needs an administrator account with a game account, and no claim already in
            // progress.
            if (adminBusy || account == null || !account.IsAdministrator || !account.HasGameAccount)
            {
                return;
            }
            adminBusy = true;
            Get<Button>("AdminClaim").IsEnabled = false;
            try
            {
                AdminClaimResult result = await discord.ClaimAdmin(CancellationToken.None);
                account.AdminLevel = result.Level;
                Get<TextBlock>("AdminMessage").Text = result.AlreadyAdministrator ? "Вы уже администратор." : "Права получены. Переподключитесь к серверу.";
            }
            catch (Exception ex)
            {
                Get<TextBlock>("AdminMessage").Text = "Не удалось получить права. Повторите позже.";
                Log("Администратор: " + ex.Message);
            }
            finally
            {
                adminBusy = false;
                // The button state is computed again from the account as it is now, which may have
                // changed during the await.
                Get<Button>("AdminClaim").IsEnabled = account != null && account.IsAdministrator && account.HasGameAccount;
            }
        }

        private async Task ClaimDailyReward()
        {
            // The Tag holds the identifier sent to the server, and Content is the name stored on
            // the account.
            ComboBoxItem character = Get<ComboBox>("RewardCharacter").SelectedItem as ComboBoxItem;
            if (character == null || character.Tag == null)
            {
                Status("Выберите персонажа для награды.");
                return;
            }
            try
            {
                Get<Button>("ClaimDailyReward").IsEnabled = false;
                DailyRewardClaim claim = await discord.ClaimDailyReward((string)character.Tag, CancellationToken.None);
                Status(claim.Claimed ? "Ежедневная награда записана для персонажа." : "Награда за сегодня уже получена.");
                Get<TextBlock>("DailyRewardInfo").Text = claim.Claimed ? "Записано: " + Short(claim.DailyReward, 160) : "Награда за сегодня уже записана.";
                if (account != null)
                {
                    // DailyRewardClaimed is set even when the server reports the reward was
                    // already taken, which keeps the button disabled below.
                    account.DailyRewardClaimed = true;
                    account.DailyRewardCharacter = (string)character.Content;
                    PopulateAccount();
                }
            }
            catch (Exception ex)
            {
                Status("Награду получить не удалось. Повторите позже.");
                Log("Ежедневная награда: " + ex.Message);
            }
            finally
            {
                // The button is enabled only for an active subscription with an available
                // database, rewards not managed in game, no claim made today, and at least one
                // character listed.
                Get<Button>("ClaimDailyReward").IsEnabled = account != null && !account.RewardsManagedInGame && !account.DailyRewardClaimed && account.SubscriptionStatus == "Активна" && account.DatabaseAvailable && Get<ComboBox>("RewardCharacter").Items.Count > 0;
            }
        }
    }
}
