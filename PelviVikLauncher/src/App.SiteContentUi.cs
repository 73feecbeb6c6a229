/*
 * Builds the launcher's site-driven screens and applies server settings pushed from outside.
 * BuildSiteContentUi creates an article view and a dev blog page, swaps the fixed social buttons
 * for a scrollable list, then fills both from config. ApplyServerSettings validates a server
 * description, stores it as the public server and copies it into config, resetting the Discord
 * sign-in when the auth address changes. Https and SiteImage gate every link and image URL before
 * it is shown or opened. The nested scope classes carry state for the startup screenshot and the
 * first remote refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelviRo
{
    public partial class App
    {
        /// <summary>
        /// Per-user data folder under the local application data directory.
        /// </summary>
        private string data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DivineShardLauncher");
        private string baseDir=AppDomain.CurrentDomain.BaseDirectory;
        private readonly LauncherVersionClient versionClient=new LauncherVersionClient();
        private string lastContent="";
/// <summary>
/// Page the article's back button returns to; it starts as the news page.
/// </summary>
private string articleReturnPage="NewsPage";
public App(){}
        /// <summary>
        /// Needs window, config and the named controls to exist already. It adds new pages into the
        /// same Grid that holds SettingsPage, so Page can switch between them.
        /// </summary>
        private void BuildSiteContentUi(){
    DockPanel article=GameControl<DockPanel>("ArticlePage",new DockPanel{Visibility=Visibility.Collapsed,Margin=new Thickness(14)});
    Button back=new Button{Content="Назад",HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,10)};
    back.Click+=delegate{Page(articleReturnPage);};DockPanel.SetDock(back,Dock.Top);article.Children.Add(back);
    articleBody=new Grid();article.Children.Add(articleBody);
    ((Grid)Get<FrameworkElement>("SettingsPage").Parent).Children.Add(article);
    // Only the two home news buttons are wired; each reads its NewsItem from Tag at click time, so
    // a button with no item set does nothing.
    for(int i=1;i<=2;i++){
        Button open=Get<Button>("HomeNewsOpen"+i);
        open.Click+=delegate(object sender,RoutedEventArgs ignored){
            NewsItem item=((Button)sender).Tag as NewsItem;
            if(item!=null)ShowArticle(item);
        };
    }window.Closed+=delegate{CloseArticle();};
    ScrollViewer page=GameControl<ScrollViewer>("DevBlogPage",new ScrollViewer{Content=GameControl<StackPanel>("DevBlogList",new StackPanel{Margin=new Thickness(34,28,34,28)}),Visibility=Visibility.Collapsed,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
    ((Grid)Get<FrameworkElement>("SettingsPage").Parent).Children.Add(page);
    Click("DevBlogTab",delegate{Page("DevBlogPage");});
    // The fixed social buttons stay in the tree but are hidden; links are shown through
    // dynamicSocials, scrolled past a height of 225.
    Panel social=Get<Button>("DiscordSocial").Parent as Panel;
    foreach(string name in new[]{"DiscordSocial","VkSocial","BoostySocial","SupportSocial"})Get<Button>(name).Visibility=Visibility.Collapsed;
    dynamicSocials=new StackPanel();social.Children.Add(new ScrollViewer{Content=dynamicSocials,MaxHeight=225,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
    // With no links in config, three defaults are built from the single-URL settings;
    // PopulateSiteLinks then drops any whose URL fails Https.
    if(config.Links.Count==0)config.Links=new List<SocialLink>{new SocialLink{Type="discord",Title="Discord",Url=config.DiscordUrl},new SocialLink{Type="vk",Title="ВКонтакте",Url=config.VkUrl},new SocialLink{Type="boosty",Title="Boosty",Url=config.BoostyUrl}};
    PopulateSiteLinks();PopulateDevBlog();
}static bool Https(string value){Uri uri;return Uri.TryCreate(value,UriKind.Absolute,out uri)&&uri.Scheme=="https"&&string.IsNullOrEmpty(uri.UserInfo);}
/// <summary>
/// Blank values give "". A value starting with /uploads/ is resolved against WebsiteUrl, where the
/// leading slash replaces any path, keeping scheme and host; any other value must pass Https as it
/// stands.
/// </summary>
string SiteImage(string value){if(string.IsNullOrWhiteSpace(value))return "";if(value.StartsWith("/uploads/"))return new Uri(new Uri(config.WebsiteUrl),value).AbsoluteUri;if(!Https(value))return "";return value;}
private void ApplyServerSettings(ServerSettings server){
    if(server==null)return;
    // A server without mirror data inherits the mirror of the previous public server when the host
    // matches.
    if(server.MirrorHost==null&&publicServer!=null&&server.Host==publicServer.Host){server.MirrorHost=publicServer.MirrorHost;server.MirrorPort=publicServer.MirrorPort;}
    // The candidate is built and checked before publicServer or config change; new Uri also throws
    // on a null or malformed auth address.
    LauncherConfig candidate=new LauncherConfig{ServerHost=server.Host,ServerPort=server.Port,MirrorHost=server.MirrorHost,MirrorPort=server.MirrorPort,ManifestUrl=LauncherConfig.SelectManifestUrl(configuredManifestUrl,server.ManifestUrl),AllowLocalHttp=config.AllowLocalHttp};
    candidate.Validate();Net.ValidateUrl(new Uri(server.AuthBaseUrl),config.AllowLocalHttp);
    publicServer=server;
    UpdateConnectionInfo();
    // In local development the public server is still recorded and shown, but config takes the
    // local settings.
    if(settings.LocalDevelopment)server=LocalServerSettings();
    // Compared case-insensitively, so a change only in letter case keeps the current sign-in.
    bool authChanged=!string.Equals(config.AuthBaseUrl,server.AuthBaseUrl,StringComparison.OrdinalIgnoreCase);
    config.ServerHost=server.Host;config.ServerPort=server.Port;config.ManifestUrl=LauncherConfig.SelectManifestUrl(configuredManifestUrl,server.ManifestUrl);config.MirrorHost=server.MirrorHost;config.MirrorPort=server.MirrorPort;
    Get<TextBlock>("ServerAddress").Text=config.ServerHost+":"+config.ServerPort;
    // A new auth address disposes the old login, clears and saves the stored session and drops the
    // account, so the user must sign in again.
    if(authChanged){config.AuthBaseUrl=server.AuthBaseUrl;if(discord!=null)discord.Dispose();discord=new DiscordLogin(config);settings.DiscordSession="";Json.Write(settingsFile,settings);account=null;PopulateAccount();Get<TextBlock>("DiscordStatus").Text="Адрес авторизации изменён. Войдите через Discord заново.";}
    Get<TextBlock>("ConfigInfo").Text="Сервер: "+config.ServerHost+":"+config.ServerPort+"\nЗеркало: "+(string.IsNullOrWhiteSpace(config.MirrorHost)?"не задано":config.MirrorHost+":"+config.MirrorPort)+"\nАвторизация: "+config.AuthBaseUrl+"\nОбновления: "+config.ManifestUrl+"\nКонтент и манифест: каждые 120 с.\nДоступность авторизации и сервера: каждые 3 с.";RefreshPlayer();
}
void PopulateSiteLinks(){
    // Returns early if the UI is not built yet; otherwise it clears the list so repeated calls do
    // not duplicate entries.
    if(dynamicSocials==null)return;dynamicSocials.Children.Clear();
    foreach(SocialLink link in config.Links.Where(delegate(SocialLink l){return l!=null&&Https(l.Url);})){
        Grid grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(32)});grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Unknown types get an arrow badge and share the orange tone used for boosty.
        string badge=link.Type=="youtube"?"YT":link.Type=="vk"?"VK":link.Type=="boosty"?"B":link.Type=="discord"?"DS":"↗";
        Color tone=link.Type=="youtube"?Color.FromRgb(233,108,90):link.Type=="discord"?Color.FromRgb(171,159,235):link.Type=="vk"?Color.FromRgb(126,174,241):Color.FromRgb(232,153,86);
        grid.Children.Add(new TextBlock{Text=badge,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(tone),VerticalAlignment=VerticalAlignment.Center});
        TextBlock label=new TextBlock{Text=Short(link.Title,80),TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(label,1);grid.Children.Add(label);
        Button item=new Button{Content=grid,HorizontalContentAlignment=HorizontalAlignment.Stretch,Padding=new Thickness(12,8,12,8),Margin=new Thickness(0,0,0,8)};
        item.Click+=delegate{OpenLink(link.Url);};dynamicSocials.Children.Add(item);
    }
}
/// <summary>
/// Rebuilds the whole page on each call and replaces its content.
/// </summary>
void PopulateDownloads(){ScrollViewer page=Get<ScrollViewer>("LinksPage");if(page==null)return;StackPanel stack=new StackPanel{Margin=new Thickness(28)};
    stack.Children.Add(new TextBlock{Text="Альтернативная загрузка",FontFamily=new FontFamily("Georgia"),FontSize=29});
    foreach(DownloadLink item in config.DownloadLinks.Where(delegate(DownloadLink l){return l!=null;})){
        StackPanel card=new StackPanel();card.Children.Add(new TextBlock{Text=Short(item.Title,160),FontFamily=new FontFamily("Georgia"),FontSize=21,TextWrapping=TextWrapping.Wrap});
        card.Children.Add(GameLabel(Short(item.Description,500),13));
        // A link that fails Https still gets a card, but its button is disabled with a "later"
        // caption.
        Button open=new Button{Content=Https(item.Url)?"Открыть ссылку":"Ссылка появится позже",IsEnabled=Https(item.Url),HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,10,0,0)};
        open.Click+=delegate{OpenLink(item.Url);};card.Children.Add(open);
        stack.Children.Add(GamePanel(card));
    }page.Content=stack;
}
void PopulateDevBlog(){
    StackPanel stack=Get<StackPanel>("DevBlogList");if(stack==null)return;stack.Children.Clear();
    stack.Children.Add(new TextBlock{Text="Дев Блог",FontFamily=new FontFamily("Georgia"),FontSize=27,Margin=new Thickness(0,0,0,20)});
    // The placeholder depends on the raw count, so entries that CleanNews turns into null are
    // dropped without it.
    if(config.DevBlog.Count==0)stack.Children.Add(GameLabel("Здесь появятся дневники разработки и изменения сервера.",14));
    foreach(NewsItem item in config.DevBlog.Select(CleanNews).Where(delegate(NewsItem n){return n!=null;}))stack.Children.Add(NewsCard(item));
}
Border NewsCard(NewsItem item){
    Grid grid=new Grid{Background=new SolidColorBrush(Color.FromRgb(16,10,11))};string image=SiteImage(item.BackgroundUrl);
    // Opacity defaults to 20, is clamped to 0 to 100, then scaled to at most 0.6: 20 gives 0.12,
    // 150 gives 0.6. Image load errors are swallowed and the card shows without a background.
    if(image!=""){try{Image background=new Image{Source=new System.Windows.Media.Imaging.BitmapImage(new Uri(image)),Stretch=System.Windows.Media.Stretch.UniformToFill,Opacity=Math.Max(0,Math.Min(100,item.BackgroundOpacity??20))/100.0*.6};grid.Children.Add(background);}catch{}}
    StackPanel content=new StackPanel{Margin=new Thickness(22)};
    content.Children.Add(new TextBlock{Text=item.Date,Foreground=new SolidColorBrush(Color.FromRgb(198,164,108)),FontSize=10});
    content.Children.Add(new TextBlock{Text=item.Title,FontFamily=new FontFamily("Georgia"),FontSize=22,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,10)});
    content.Children.Add(new TextBlock{Text=item.Text,TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromRgb(198,173,162)),FontSize=14});
    // The button appears only for an https URL; a VideoId switches its caption to the YouTube
    // video text, but both open ShowArticle.
    if(Https(item.Url)){Button open=new Button{Content=string.IsNullOrWhiteSpace(item.VideoId)?"Читать публикацию":"Смотреть видео YouTube",HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,15,0,0)};open.Click+=delegate{ShowArticle(item);};content.Children.Add(open);}
    grid.Children.Add(content);return new Border{Child=grid,ClipToBounds=true,BorderBrush=new SolidColorBrush(Color.FromRgb(78,47,40)),BorderThickness=new Thickness(1),Margin=new Thickness(0,0,0,16)};
}
        /// <summary>
        /// The check stage shows file counts; other stages show bytes. With Total 0 the bar is 0
        /// and the percent is an ellipsis; Done 512 of Total 2048 gives 25%.
        /// </summary>
        private void ShowUpdateProgress(UpdateProgress p){Status(p.Stage+"  ·  "+p.File+"  ·  "+(p.Stage=="Проверка"?p.Index+"/"+p.Count:Size(p.Done)+" / "+Size(p.Total)));Get<ProgressBar>("Progress").IsIndeterminate=false;Get<ProgressBar>("Progress").Value=p.Total==0?0:(100.0*p.Done/p.Total);Get<TextBlock>("ProgressPercent").Text=p.Total==0?"…":Math.Min(100,100.0*p.Done/p.Total).ToString("0")+"%";Get<TextBlock>("ProgressDetail").Text=p.Stage=="Проверка"?("Проверено файлов: "+p.Index+" из "+p.Count):(Size(p.Done)+" / "+Size(p.Total)+"  ·  Файл "+p.Index+" из "+p.Count);}
        static long SizeOf(ClientFile f){return f.Size;}
        static long SizeOfFile(ClientFile f){return f.Size;}
        void ShowDiscordSignedIn(){Get<TextBlock>("DiscordStatus").Text="Discord: "+discord.Session.Username+" · "+discord.Session.DiscordId;PopulateAccount();RefreshPlayer();}
        void ShowSessionExpired(){Get<TextBlock>("DiscordStatus").Text="Discord не подключён. Вход в игру закрыт.";PopulateAccount();RefreshPlayer();Status("Сохранённый вход истёк. Войдите через Discord ещё раз.");}
        /// <summary>
        /// Marking the event handled stops WebView2 from opening a separate window.
        /// </summary>
        void OnPlayerNewWindowRequested(object s,Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e){e.Handled=true;Status("Просмотр видео доступен внутри лаунчера.");}
        private sealed class LaunchScope
        {
            public App app;
            public string[] args;
            /// <summary>
            /// Uses args[1] as the PNG output path and args[3] as an optional delay.
            /// </summary>
            public async void CaptureWindow(object s,EventArgs e)
            {
                // A missing or unparsable delay becomes 400; the value is then clamped to 400 to
                // 10000 ms, so 50 gives 400 and 20000 gives 10000.
                int delay;if(args.Length<4||!int.TryParse(args[3],out delay))delay=400;
                await System.Threading.Tasks.Task.Delay(Math.Max(400,Math.Min(10000,delay)));
                // Renders the window at its current size at 96 DPI.
                System.Windows.Media.Imaging.RenderTargetBitmap bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)app.window.ActualWidth,(int)app.window.ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(app.window);
                System.Windows.Media.Imaging.PngBitmapEncoder encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                // busy is cleared before Close, then the window closes once the file is written.
                using(FileStream output=File.Create(Path.GetFullPath(args[1])))encoder.Save(output);app.busy=false;app.window.Close();
            }
        }
        private sealed class LoadScope
        {
            public LaunchScope outer;
            public RoutedEventHandler startup;
            public async void OnFirstLoaded(object s,RoutedEventArgs e)
            {
                // Unsubscribes itself so the refresh runs only on the first Loaded event.
                outer.app.window.Loaded-=startup;
                // The three refreshes run at once; a failure is logged by message only and does
                // not stop startup.
                try{await System.Threading.Tasks.Task.WhenAll(outer.app.RefreshRemoteState(),outer.app.RefreshConnectionState(),outer.app.ValidateSavedDiscordSession());}catch(Exception ex){outer.app.Log("Первое обновление: "+ex.Message);}
            }
        }
        /// <summary>
        /// Fire-and-forget wrappers for event handlers, passing false and true to SignIn.
        /// </summary>
        private async void StartSignIn(){await SignIn(false);}
        private async void StartInteractiveSignIn(){await SignIn(true);}
    }
}
