/*
 * Builds and refreshes the launcher's site-driven views: a full-page article view, the dev blog
 * list, social link buttons and alternative download panels, all rendered from lists held on
 * config. BuildSiteContentUi must run first, because it creates the containers (dynamicSocials,
 * articleBody, DevBlogList) that the Populate methods look up or check for null.
 * RefreshSiteContent then fetches JSON from the content API, replaces those lists in config and
 * repopulates every view. ApplyServerSettings validates an incoming server description before
 * copying it into config, and discards the Discord session when the auth address changes. Two
 * nested scope classes carry state for event handlers: saving a screenshot, and the first refresh
 * on window load.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace SelviRo
{
    public partial class App
    {
        /// <summary>
        /// Directory under the user's local application data; RefreshSiteContent declares a local
        /// of the same name that hides this field inside that method.
        /// </summary>
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DivineShardLauncher");
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        readonly LauncherVersionClient versionClient = new LauncherVersionClient();
        /// <summary>
        /// Revision hash sent with video lookups in ShowArticle; while it is empty, video metadata
        /// is not requested and a notice is shown instead.
        /// </summary>
        string lastContent = "";
        /// <summary>
        /// Page the article view's Back button returns to; it is read at click time, so its value
        /// when Back is pressed decides the target.
        /// </summary>
        string articleReturnPage = "NewsPage";

        /// <summary>
        /// Adds the article and dev blog pages as siblings of the settings page in its parent Grid,
        /// wires the home news buttons, and swaps the fixed social buttons for a scrollable dynamic
        /// list. It finishes by filling the lists from whatever config already holds, so the UI has
        /// content before any network refresh.
        /// </summary>
        void BuildSiteContentUi()
        {
            // Полностраничный просмотр новости или дневника разработки.
            var article = GameControl("ArticlePage", new DockPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(14) });
            var back = new Button { Content = "Назад", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) };
            back.Click += delegate { Page(articleReturnPage); };
            DockPanel.SetDock(back, Dock.Top);
            article.Children.Add(back);
            // Kept in a field so ShowArticle can replace its content; ShowArticle returns at once
            // while it is null.
            articleBody = new Grid();
            article.Children.Add(articleBody);
            ((Grid)Get<FrameworkElement>("SettingsPage").Parent).Children.Add(article);
            // Only HomeNewsOpen1 and HomeNewsOpen2 are wired; each carries its NewsItem in Tag,
            // and a click does nothing when Tag is not a NewsItem.
            for (var i = 1; i <= 2; i++)
            {
                var open = Get<Button>("HomeNewsOpen" + i);
                open.Click += delegate(object s, RoutedEventArgs e) { var item = ((Button)s).Tag as NewsItem; if (item != null) ShowArticle(item); };
            }
            window.Closed += delegate { CloseArticle(); };

            // The dev blog page is a ScrollViewer around the StackPanel named DevBlogList, which
            // PopulateDevBlog looks up by name.
            var devBlog = GameControl("DevBlogPage", new ScrollViewer { Content = GameControl("DevBlogList", new StackPanel { Margin = new Thickness(34, 28, 34, 28) }), Visibility = Visibility.Collapsed, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            ((Grid)Get<FrameworkElement>("SettingsPage").Parent).Children.Add(devBlog);
            Click("DevBlogTab", delegate { Page("DevBlogPage"); });

            var links = Get<Button>("DiscordSocial").Parent as Panel;
            // The fixed buttons are hidden rather than removed, so lookups by their names still
            // succeed; the first one's parent panel receives the dynamic list.
            foreach (var old in new[] { "DiscordSocial", "VkSocial", "BoostySocial", "SupportSocial" }) Get<Button>(old).Visibility = Visibility.Collapsed;
            dynamicSocials = new StackPanel();
            links.Children.Add(new ScrollViewer { Content = dynamicSocials, MaxHeight = 225, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            // With no configured links, three defaults are built from the individual URL settings;
            // PopulateSiteLinks still drops any whose URL fails Https, so an empty or http URL
            // yields no button.
            if (config.Links.Count == 0) config.Links = new System.Collections.Generic.List<SocialLink> { new SocialLink { Type = "discord", Title = "Discord", Url = config.DiscordUrl }, new SocialLink { Type = "vk", Title = "ВКонтакте", Url = config.VkUrl }, new SocialLink { Type = "boosty", Title = "Boosty", Url = config.BoostyUrl } };
            PopulateSiteLinks(); PopulateDevBlog();
        }
        static bool Https(string value) { Uri uri; return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && string.IsNullOrEmpty(uri.UserInfo); }
        /// <summary>
        /// Paths starting with /uploads/ are resolved against WebsiteUrl; other values are kept
        /// only if they pass Https. An empty string tells callers there is no image.
        /// </summary>
        string SiteImage(string value) { if (string.IsNullOrWhiteSpace(value)) return ""; if (value.StartsWith("/uploads/")) return new Uri(new Uri(config.WebsiteUrl), value).AbsoluteUri; return Https(value) ? value : ""; }

        /// <summary>
        /// Fetches the content JSON with an 8 second timeout and replaces links, status, downloads
        /// and dev blog in config in that order. Any failure is logged, for example a network
        /// error, a missing links, downloads or devBlog key, or an unexpected shape. Values
        /// assigned before the failing step stay in config, and the views are not rebuilt.
        /// </summary>
        async Task RefreshSiteContent()
        {
            try {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) }) {
                var response = await http.GetStringAsync(config.ContentApiUrl);
                var data = (System.Collections.Generic.Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(response);
                var links = (System.Collections.IEnumerable)data["links"];
                // Each link needs type, title and url keys; a missing key throws and ends the
                // refresh.
                config.Links = links.Cast<System.Collections.Generic.Dictionary<string, object>>().Select(l => new SocialLink { Type = l["type"].ToString(), Title = l["title"].ToString(), Url = l["url"].ToString() }).ToList();
                // Status fields are optional: an absent key keeps the previous value.
                config.WebsiteStatus = data.ContainsKey("status") ? data["status"].ToString() : config.WebsiteStatus;
                config.WebsiteStatusDescription = data.ContainsKey("statusDescription") ? data["statusDescription"].ToString() : config.WebsiteStatusDescription;
                config.DownloadLinks = ((System.Collections.IEnumerable)data["downloads"]).Cast<System.Collections.Generic.Dictionary<string, object>>().Select(l => new DownloadLink { Title = l["title"].ToString(), Description = l.ContainsKey("description") ? l["description"].ToString() : "", Url = l["url"].ToString() }).ToList();
                // Dev blog entries need date, title and text. The other fields fall back to kind
                // "text", background "none", an empty url, videoId and backgroundUrl, and a null
                // opacity, which NewsCard treats as 20.
                config.DevBlog = ((System.Collections.IEnumerable)data["devBlog"]).Cast<System.Collections.Generic.Dictionary<string, object>>().Select(n => new NewsItem { Date = n["date"].ToString(), Title = n["title"].ToString(), Text = n["text"].ToString(), Kind = n.ContainsKey("kind") ? n["kind"].ToString() : "text", Url = n.ContainsKey("url") ? n["url"].ToString() : "", VideoId = n.ContainsKey("videoId") ? n["videoId"].ToString() : "", BackgroundMode = n.ContainsKey("background") ? n["background"].ToString() : "none", BackgroundUrl = n.ContainsKey("backgroundUrl") ? n["backgroundUrl"].ToString() : "", BackgroundOpacity = n.ContainsKey("backgroundOpacity") ? (int?)Convert.ToInt32(n["backgroundOpacity"]) : null }).ToList();
            }
            // Reached only after every list parsed, so views never show a half-applied refresh.
            PopulateSiteLinks(); PopulateDevBlog(); PopulateDownloads(); PopulateHome();
            } catch (Exception e) { Log("Сайтовый блок: " + e.Message); }
        }
        /// <summary>
        /// Applies a server description to config and does nothing for null. The validation calls
        /// run before publicServer and config are assigned.
        /// </summary>
        void ApplyServerSettings(ServerSettings server)
        {
            if (server == null) return;
            // A description without a mirror that targets the current public server's host
            // inherits that server's mirror host and port.
            if (server.MirrorHost == null && publicServer != null && server.Host == publicServer.Host) { server.MirrorHost = publicServer.MirrorHost; server.MirrorPort = publicServer.MirrorPort; }
            // This LauncherConfig exists only to run Validate on the combined values and is then
            // dropped.
            var project = new LauncherConfig { ServerHost = server.Host, ServerPort = server.Port, MirrorHost = server.MirrorHost, MirrorPort = server.MirrorPort, ManifestUrl = LauncherConfig.SelectManifestUrl(configuredManifestUrl, server.ManifestUrl), AllowLocalHttp = config.AllowLocalHttp };
            project.Validate();
            Net.ValidateUrl(new Uri(server.AuthBaseUrl), config.AllowLocalHttp);
            // publicServer records the received server before the local-development substitution,
            // so in that mode config is filled from LocalServerSettings instead.
            publicServer = server;
            UpdateConnectionInfo();
            if (settings.LocalDevelopment) server = LocalServerSettings();
            // The comparison ignores letter case, so a change only in case does not force a new
            // login.
            var authChanged = !string.Equals(config.AuthBaseUrl, server.AuthBaseUrl, StringComparison.OrdinalIgnoreCase);
            config.ServerHost = server.Host; config.ServerPort = server.Port; config.ManifestUrl = LauncherConfig.SelectManifestUrl(configuredManifestUrl, server.ManifestUrl); config.MirrorHost = server.MirrorHost; config.MirrorPort = server.MirrorPort;
            Get<TextBlock>("ServerAddress").Text = config.ServerHost + ":" + config.ServerPort;
            if (authChanged)
            {
                config.AuthBaseUrl = server.AuthBaseUrl;
                // The old DiscordLogin is disposed and a new one is built after AuthBaseUrl is
                // updated. The saved session is cleared and written to settingsFile, and account
                // is reset.
                if (discord != null) discord.Dispose();
                discord = new DiscordLogin(config);
                settings.DiscordSession = ""; Json.Write(settingsFile, settings); account = null; PopulateAccount();
                Get<TextBlock>("DiscordStatus").Text = "Адрес авторизации изменён. Войдите через Discord заново.";
            }
            // The mirror line shows a placeholder when MirrorHost is blank.
            Get<TextBlock>("ConfigInfo").Text = "Сервер: " + config.ServerHost + ":" + config.ServerPort + "\nЗеркало: " + (string.IsNullOrWhiteSpace(config.MirrorHost) ? "не задано" : config.MirrorHost + ":" + config.MirrorPort) + "\nАвторизация: " + config.AuthBaseUrl + "\nОбновления: " + config.ManifestUrl + "\nКонтент и манифест: каждые 120 с.\nДоступность авторизации и сервера: каждые 3 с.";
            RefreshPlayer();
        }

        /// <summary>
        /// Rebuilds the social buttons from config.Links, skipping null entries and non-https URLs;
        /// it returns early before BuildSiteContentUi has created dynamicSocials.
        /// </summary>
        void PopulateSiteLinks()
        {
            if (dynamicSocials == null) return;
            dynamicSocials.Children.Clear();
            foreach (var link in config.Links.Where(l => l != null && Https(l.Url)))
            {
                // Two-column row: a 32-pixel column for the short mark, with the title taking the
                // remaining width.
                var l = link; var row = new Grid(); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) }); row.ColumnDefinitions.Add(new ColumnDefinition());
                // Unknown types get an arrow mark; the colour chain ends in the same orange, so
                // boosty and unknown types share it.
                var mark = link.Type == "youtube" ? "YT" : link.Type == "vk" ? "VK" : link.Type == "boosty" ? "B" : link.Type == "discord" ? "DS" : "↗";
                var color = link.Type == "youtube" ? Color.FromRgb(233,108,90) : link.Type == "discord" ? Color.FromRgb(171,159,235) : link.Type == "vk" ? Color.FromRgb(126,174,241) : Color.FromRgb(232,153,86);
                row.Children.Add(new TextBlock { Text = mark, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(color), VerticalAlignment = VerticalAlignment.Center });
                var title = new TextBlock { Text = Short(link.Title, 80), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center }; Grid.SetColumn(title, 1); row.Children.Add(title);
                var b = new Button { Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0,0,0,8) };
                b.Click += delegate { OpenLink(l.Url); }; dynamicSocials.Children.Add(b);
            }
        }
        /// <summary>
        /// Replaces the LinksPage content with a freshly built panel on each call. Entries without
        /// an https URL still appear, but their button is disabled and shows a placeholder label.
        /// </summary>
        void PopulateDownloads()
        {
            var page = Get<ScrollViewer>("LinksPage"); if (page == null) return;
            var stack = new StackPanel { Margin = new Thickness(28) };
            stack.Children.Add(new TextBlock { Text = "Альтернативная загрузка", FontFamily = new FontFamily("Georgia"), FontSize = 29 });
            foreach (var input in config.DownloadLinks.Where(l => l != null)) { var item = input;
                var s = new StackPanel();
                s.Children.Add(new TextBlock { Text = Short(item.Title, 160), FontFamily = new FontFamily("Georgia"), FontSize = 21, TextWrapping = TextWrapping.Wrap });
                s.Children.Add(GameLabel(Short(item.Description, 500), 13));
                var action = new Button { Content = Https(item.Url) ? "Открыть ссылку" : "Ссылка появится позже", IsEnabled = Https(item.Url), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
                action.Click += delegate { OpenLink(item.Url); }; s.Children.Add(action); stack.Children.Add(GamePanel(s));
            }
            page.Content = stack;
        }

        /// <summary>
        /// The placeholder text appears only when the list is empty. Entries for which CleanNews
        /// returns null are dropped, so a non-empty list can still show just the heading.
        /// </summary>
        void PopulateDevBlog()
        {
            var list = Get<StackPanel>("DevBlogList"); if (list == null) return;
            list.Children.Clear();
            list.Children.Add(new TextBlock { Text = "Дев Блог", FontFamily = new FontFamily("Georgia"), FontSize = 27, Margin = new Thickness(0, 0, 0, 20) });
            if (config.DevBlog.Count == 0) list.Children.Add(GameLabel("Здесь появятся дневники разработки и изменения сервера.", 14));
            foreach (var item in config.DevBlog.Select(CleanNews).Where(n => n != null)) list.Children.Add(NewsCard(item));
        }

        Border NewsCard(NewsItem item)
        {
            var card = new Grid { Background = new SolidColorBrush(Color.FromRgb(16,10,11)) };
            var background = SiteImage(item.BackgroundUrl);
            // Failures while creating the image are swallowed, leaving a plain dark card.
            if (background != "") try {
                // The opacity is BackgroundOpacity clamped to 0–100 (20 when null), divided by 100
                // and scaled by 0.6. For example, 50 gives 0.3, 150 clamps to 100 giving 0.6, and
                // null gives 0.12.
                card.Children.Add(new Image { Source = new BitmapImage(new Uri(background)), Stretch = Stretch.UniformToFill, Opacity = Math.Max(0, Math.Min(100, item.BackgroundOpacity ?? 20)) / 100.0 * .6 });
            } catch {}
            var content = new StackPanel { Margin = new Thickness(22) };
            content.Children.Add(new TextBlock { Text = item.Date, Foreground = new SolidColorBrush(Color.FromRgb(198,164,108)), FontSize = 10 });
            content.Children.Add(new TextBlock { Text = item.Title, FontFamily = new FontFamily("Georgia"), FontSize = 22, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 10) });
            content.Children.Add(new TextBlock { Text = item.Text, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(198,173,162)), FontSize = 14 });
            // The button appears only for https URLs; the label depends on VideoId, but both
            // labels open ShowArticle.
            if (Https(item.Url)) { var button = new Button { Content = string.IsNullOrWhiteSpace(item.VideoId) ? "Читать публикацию" : "Смотреть видео YouTube", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 15, 0, 0) }; button.Click += delegate { ShowArticle(item); }; content.Children.Add(button); }
            card.Children.Add(content);
            return new Border { Child = card, ClipToBounds = true, BorderBrush = new SolidColorBrush(Color.FromRgb(78,47,40)), BorderThickness = new Thickness(1), Margin = new Thickness(0,0,0,16) };
        }
        /// <summary>
        /// Clears GameArea, switches to the article page and renders the image, date, title and
        /// text. For video entries it then queries the content API's /video endpoint and writes the
        /// title and the start of the description into the meta line.
        /// </summary>
        async void ShowArticle(NewsItem item)
        {
            if (articleBody == null) return; GameControl<Grid>("GameArea", null).Children.Clear(); Page("ArticlePage");
            articleBody.Children.Clear();
            var card = new Grid();
            var image = SiteImage(item.BackgroundUrl);
            // The image and the text share one grid cell, so the text is drawn over the image,
            // whose height is capped at 380.
            if (image != "") { var pic = new Image { Source = new BitmapImage(new Uri(image)), Stretch = Stretch.UniformToFill, MaxHeight = 380 }; card.Children.Add(pic); }
            var body = new StackPanel { Margin = new Thickness(30) };
            body.Children.Add(new TextBlock { Text = item.Date, Foreground = new SolidColorBrush(Color.FromRgb(198,164,108)) });
            body.Children.Add(new TextBlock { Text = item.Title, FontFamily = new FontFamily("Georgia"), FontSize = 34, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,12,0,12) });
            body.Children.Add(new TextBlock { Text = item.Text, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(202,181,168)) });
            var meta = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(124,108,100)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,16,0,0) };
            body.Children.Add(meta); card.Children.Add(body); articleBody.Children.Add(card);
            // Plain articles stop here, leaving the meta line empty.
            if (string.IsNullOrWhiteSpace(item.VideoId)) return;
            if (string.IsNullOrWhiteSpace(lastContent)) { meta.Text = "Видео доступно только при сохранённом соединении лаунчера с сервером."; return; }
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                {
                    // Both values are URL-escaped; lastContent travels as revisionHash.
                    var query = "socialType=youtube&sourceId=" + Uri.EscapeDataString(item.VideoId) + "&revisionHash=" + Uri.EscapeDataString(lastContent);
                    var response = await client.GetStringAsync(config.ContentApiUrl + "/video?" + query);
                    var data = (System.Collections.Generic.Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(response);
                    // Missing keys are tolerated: the title falls back to a default label and the
                    // description to empty text.
                    data.TryGetValue("title", out object title); data.TryGetValue("description", out object description);
                    string text = description as string ?? "";
                    // At most 220 description characters are shown: a 500-character description
                    // shows its first 220, while a 100-character one shows in full.
                    meta.Text = "YouTube: " + (title as string ?? "Видео") + "\n" + text.Substring(0, Math.Min(220, text.Length));
                }
            } catch (Exception e) { meta.Text = "YouTube сейчас недоступен: " + e.Message; }
        }

        public App()
        {
        }

        /// <summary>
        /// In the stage named "Проверка", the status and detail lines show file counts; in other
        /// stages they show byte sizes. A Total of zero gives a bar value of 0 and an ellipsis
        /// instead of a percentage, which avoids dividing by zero. Only the percentage text is
        /// capped at 100.
        /// </summary>
        void ShowProgress(UpdateProgress p)
        {
            Status(p.Stage + "  ·  " + p.File + "  ·  " + (p.Stage == "Проверка" ? p.Index + "/" + p.Count : Size(p.Done) + " / " + Size(p.Total)));
            Get<ProgressBar>("Progress").IsIndeterminate = false;
            Get<ProgressBar>("Progress").Value = p.Total == 0 ? 0 : 100.0 * p.Done / p.Total;
            Get<TextBlock>("ProgressPercent").Text = p.Total == 0 ? "…" : Math.Min(100.0, 100.0 * p.Done / p.Total).ToString("0") + "%";
            Get<TextBlock>("ProgressDetail").Text = p.Stage == "Проверка" ? "Проверено файлов: " + p.Index + " из " + p.Count : Size(p.Done) + " / " + Size(p.Total) + "  ·  Файл " + p.Index + " из " + p.Count;
        }
        static long FileSize(ClientFile file) { return file.Size; }
        static long PendingFileSize(ClientFile file) { return file.Size; }
        /// <summary>
        /// Reads discord.Session directly, so a session must exist before this is called.
        /// </summary>
        void ShowDiscordSession()
        {
            Get<TextBlock>("DiscordStatus").Text = "Discord: " + discord.Session.Username + " · " + discord.Session.DiscordId;
            PopulateAccount();
            RefreshPlayer();
        }
        void ShowExpiredSession()
        {
            PopulateAccount();
            RefreshPlayer();
            Status("Сохранённый вход истёк. Войдите через Discord ещё раз.");
        }
        /// <summary>
        /// Marks WebView2 new-window requests as handled so no separate window opens, and tells the
        /// user through the status line.
        /// </summary>
        void BlockNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            Status("Просмотр видео доступен внутри лаунчера.");
        }

        /// <summary>
        /// Holds the app and the command-line arguments for the screenshot handler: args[1] is the
        /// output path and the optional args[3] is a delay in milliseconds.
        /// </summary>
        sealed class LaunchScope
        {
            public App app;
            public string[] args;

            public async void CaptureScreenshot(object sender, EventArgs e)
            {
                int delay;
                // The delay defaults to 400 when args[3] is missing or not an integer, and is then
                // clamped to 400–10000. For example, 50 becomes 400 and 20000 becomes 10000.
                if (args.Length < 4 || !int.TryParse(args[3], out delay)) delay = 400;
                await Task.Delay(Math.Max(400, Math.Min(10000, delay)));
                // Renders the window at 96 DPI at its actual size, then saves the PNG to the full
                // path of args[1].
                var image = new RenderTargetBitmap((int)app.window.ActualWidth, (int)app.window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                image.Render(app.window);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (var file = File.Create(Path.GetFullPath(args[1]))) encoder.Save(file);
                // busy is cleared before Close is called.
                app.busy = false;
                app.window.Close();
            }
        }

        /// <summary>
        /// Pairs the launch scope with the Loaded handler delegate, so FirstRefresh can unsubscribe
        /// itself and run only once.
        /// </summary>
        sealed class StartupScope
        {
            public LaunchScope scope;
            public RoutedEventHandler startup;

            public async void FirstRefresh(object sender, RoutedEventArgs e)
            {
                scope.app.window.Loaded -= startup;
                try
                {
                    // Remote state, connection state and the saved Discord session are checked
                    // concurrently; if any of them faults, the exception rethrown by the await is
                    // logged.
                    await Task.WhenAll(scope.app.RefreshRemoteState(), scope.app.RefreshConnectionState(), scope.app.ValidateSavedDiscordSession());
                }
                catch (Exception error) { scope.app.Log("Первое обновление: " + error.Message); }
            }
        }

        /// <summary>
        /// async void wrappers let SignIn run as a fire-and-forget handler; the two differ only in
        /// the flag they pass.
        /// </summary>
        async void StartDiscordLogin() { await SignIn(false); }
        async void ChangeDiscordLogin() { await SignIn(true); }
    }
}
