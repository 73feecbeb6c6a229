/*
 * Keeps the launcher's own version in step with a remote release manifest, refreshes news,
 * dev-blog and link content from the site feed, and shows site articles or videos in an embedded
 * WebView2 page. ReadLauncherVersion sets launcherRelease and launcherCurrent, and UpdateLauncher
 * reads launcherRelease to stage a self-update and hand it to a separate updater process. The
 * shared flags busy, versionBusy, selfUpdating, loginBusy and contentRefreshBusy let each flow
 * skip or gate itself while another is running. ShowArticle uses articleGeneration to drop work
 * for an article view that changed while it was awaiting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Cursors = System.Windows.Input.Cursors;
using Microsoft.Web.WebView2.Core;
using System.Windows.Controls;

namespace SelviRo
{
    public partial class App
    {
        /// <summary>
        /// Returns whether the installed build matches the release manifest, and updates the
        /// version label and button text on the way. In local development it skips the network and
        /// reports the build as current. versionBusy is raised around the request, and
        /// ApplyVersionGate is called both before and after, so the gate first sees the busy state
        /// and then the final result. While a self-update runs, it returns false without changing
        /// anything.
        /// </summary>
        async Task<bool> ReadLauncherVersion(bool force)
        {
            if (selfUpdating) return false;
            if (settings.LocalDevelopment)
            {
                launcherCurrent = true;
                launcherRelease = null;
                launcherVersionText.Text = "Лаунчер 1.5.2 · локальная разработка";
                launcherUpdateButton.Content = "Локальный режим";
                ApplyVersionGate();
                return true;
            }
            versionBusy = true; ApplyVersionGate();
            try
            {
                ReleaseManifest release = await versionClient.Get(force);
                // Local development may have been switched on while the request was awaited;
                // running again takes the local branch instead of applying the fetched manifest.
                if (settings.LocalDevelopment)
                    return await ReadLauncherVersion(false);
                launcherRelease = release;
                // This is an exact string comparison, so any difference in the version text,
                // including formatting, counts as out of date.
                launcherCurrent = release.Version == LauncherRelease.Version;
                launcherVersionText.Text = launcherCurrent ? "Лаунчер 1.5.2 · актуален" : "Требуется лаунчер " + release.Version + " (установлен 1.5.2)";
                launcherUpdateButton.Content = launcherCurrent ? "Проверить версию" : "Обновить лаунчер";
            }
            catch (Exception e)
            {
                // This is the same local-development recheck for the failure path.
                if (settings.LocalDevelopment) return ReadLauncherVersion(false).GetAwaiter().GetResult();
                // A failed check always reports the build as not current, so the method returns
                // false.
                launcherCurrent = false; launcherRelease = null;
                launcherVersionText.Text = "Версия не подтверждена. Проверьте интернет.";
                launcherUpdateButton.Content = "Повторить проверку";
                Log("Проверка версии: " + e.Message);
            }
            finally { versionBusy = false; ApplyVersionGate(); }
            return launcherCurrent;
        }

        /// <summary>
        /// Builds a complete copy of the release in a new directory under data/updates, then starts
        /// a copy of the updater from there and closes the launcher. The updater receives the
        /// install directory, the staging directory and this process id. On any exception it
        /// reports the message, logs it and ends the busy state without starting the updater.
        /// </summary>
        async Task UpdateLauncher()
        {
            string updater = Path.Combine(baseDir, "PelviVikUpdater.exe");
            string staged = null;
            selfUpdating = true; cancellation = new CancellationTokenSource(); SetBusy(true);
            string stage = Path.Combine(data, "updates", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try
            {
                ReleaseManifest manifest = launcherRelease;
                LauncherRelease.Validate(manifest);
                int copied = 0;
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token))
                using (var net = new Net(false))
                {
                    // The whole download loop is capped at ten minutes, and the user's
                    // cancellation still reaches it through the linked source.
                    linked.CancelAfter(TimeSpan.FromMinutes(10));
                    foreach (var file in manifest.Files)
                    {
                        Status("Обновление лаунчера: " + (++copied) + " / " + manifest.Files.Count);
                        string destination = LauncherRelease.FilePath(stage, file.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        string installed = LauncherRelease.FilePath(baseDir, file.Path);
                        // A file already installed with the manifest's size and SHA-256 is copied
                        // from baseDir instead of being downloaded. The size test short-circuits
                        // hashing for files that cannot match, and hashing runs on a worker
                        // thread.
                        if (await Task.Run(() => File.Exists(installed) && new FileInfo(installed).Length == file.Size
                            && string.Equals(SafeFiles.Hash(installed, linked.Token), file.Sha256, StringComparison.OrdinalIgnoreCase)))
                            File.Copy(installed, destination, true);
                        else await LauncherRelease.DownloadFile(net, manifest, file, destination, linked.Token);
                    }
                }
                // Verifies the staged set against the manifest before anything is handed to the
                // updater, then writes the manifest next to the files as release.json.
                await Task.Run(() => LauncherRelease.CheckStaged(stage, manifest));
                Json.Write(Path.Combine(stage, "release.json"), manifest);
                // Only the user's token is checked here; the ten-minute timeout applied to the
                // download loop alone.
                cancellation.Token.ThrowIfCancellationRequested();
                // The updater runs from the stage directory under a fixed name, not from baseDir.
                staged = Path.Combine(stage, "apply-update.exe");
                File.Copy(updater, staged, true);
                // The trailing backslash is trimmed because C:\Game\ would otherwise end as \" and
                // escape the closing quote under the usual Windows argument rules.
                var startInfo = new ProcessStartInfo(staged, "\"" + baseDir.TrimEnd('\\') + "\" \"" + stage + "\" " + Process.GetCurrentProcess().Id)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = stage
                };
                Process.Start(startInfo);
                busy = false;
                window.Close();
            }
            catch (Exception e) { Status("Обновление лаунчера не завершено: " + e.Message); Log(e.ToString()); }
            finally { selfUpdating = false; SetBusy(false); cancellation.Dispose(); cancellation = null; if (closing) window.Close(); }
        }

        /// <summary>
        /// Fetches the site feed, validates it, and applies server settings, news, dev blog, links
        /// and downloads on the UI thread. It is skipped while another refresh, a game operation or
        /// a login is running, or when no feed URL is set. Errors are only logged, so the previous
        /// content stays on screen.
        /// </summary>
        async Task RefreshSiteContent()
        {
            if (contentRefreshBusy || busy || loginBusy || string.IsNullOrWhiteSpace(config.NewsUrl)) return; contentRefreshBusy = true;
            try
            {
                // The tick-count query defeats caching, and it replaces any query already present
                // in NewsUrl.
                var uri = new UriBuilder(config.NewsUrl) { Query = "launcher=" + DateTime.UtcNow.Ticks };
                string raw; using (var net = new Net(config.AllowLocalHttp)) raw = await net.Text(uri.Uri, CancellationToken.None, true);
                var feed = Json.Parse<NewsFeed>(raw);
                // A feed is rejected whole if any list is missing or too large: at most 100 news
                // and 100 dev-blog entries, and at most 12 links and 12 download links.
                if (feed == null || feed.News == null || feed.News.Count > 100 || feed.DevBlog == null || feed.DevBlog.Count > 100 || feed.Links == null || feed.Links.Count > 12 || feed.DownloadLinks == null || feed.DownloadLinks.Count > 12) throw new InvalidDataException("Некорректный контент сайта.");
                // lastContent is set only after the UI has applied a feed. An identical response
                // is therefore skipped, while one dropped because the launcher was busy is applied
                // on a later refresh.
                if (raw == lastContent) return;
                var news = feed.News.Select(CleanNews).Where(item => item != null).ToList();
                var blog = feed.DevBlog.Select(CleanNews).Where(item => item != null).ToList();
                OnUi(() =>
                {
                    // Checked again on the UI thread because a game operation or login may have
                    // started during the fetch.
                    if (busy || loginBusy) return;
                    ApplyServerSettings(feed.Server);
                    config.News = news; config.DevBlog = blog; config.Links = feed.Links; config.DownloadLinks = feed.DownloadLinks;
                    PopulateNews(); PopulateDevBlog(); PopulateSiteLinks(); PopulateDownloads();
                    lastContent = raw;
                }); Log("Новости, Дев Блог и ссылки обновлены с сайта.");
            }
            catch (Exception e) { Log("Контент сайта: " + e.Message); }
            finally { contentRefreshBusy = false; }
        }

        /// <summary>
        /// Opens a news item inside the launcher, only for https addresses on the same host as
        /// WebsiteUrl. articleGeneration is read after CloseArticle and compared after each await;
        /// setup stops if the value has changed, so a view closed or replaced in the meantime is
        /// not initialised.
        /// </summary>
        async void ShowArticle(NewsItem item)
        {
            if (!Https(item.Url)) return;
            Uri address = new Uri(item.Url);
            var site = new Uri(config.WebsiteUrl);
            if (address.Host != site.Host) { Status("Публикация должна быть размещена на сайте проекта."); return; }
            // Remembers which list page was visible so the article can return to it; NewsPage is
            // the fallback when neither HomePage nor DevBlogPage is shown.
            articleReturnPage = Get<FrameworkElement>("HomePage").Visibility == Visibility.Visible ? "HomePage" : Get<FrameworkElement>("DevBlogPage").Visibility == Visibility.Visible ? "DevBlogPage" : "NewsPage";
            CloseArticle(); int generation = articleGeneration; Page("ArticlePage");
            var web = new Microsoft.Web.WebView2.Wpf.WebView2(); articleView = web; articleBody.Children.Add(web);
            if (audio != null) audio.VideoPlaying(true);
            try
            {
                // The WebView2 user data is kept under the launcher's data directory.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "WebView2"), null);
                if (generation != articleGeneration) return;
                await web.EnsureCoreWebView2Async(environment);
                if (generation != articleGeneration) return;
                web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                web.CoreWebView2.NewWindowRequested += OnPlayerNewWindowRequested;
                // Every navigation, including later clicks inside the page, is cancelled unless it
                // is an absolute https URI on the site's host.
                web.CoreWebView2.NavigationStarting += (_, args) =>
                {
                    Uri target;
                    if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out target) || target.Scheme != "https" || target.Host != site.Host)
                        args.Cancel = true;
                };
                web.Source = Regex.IsMatch(item.VideoId ?? "", "\\A[a-zA-Z0-9_-]{11}\\z") ? new Uri(site, "/player/video/" + item.VideoId)
                    : new Uri(item.Url + (item.Url.Contains("?") ? "&" : "?") + "player=1");
            }
            catch (Exception e) { if (generation != articleGeneration) return; CloseArticle(); articleBody.Children.Add(new TextBlock { Text = "Не удалось открыть встроенный плеер. Проверьте Microsoft Edge WebView2.\n" + e.Message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20) }); }
        }
    }
}
