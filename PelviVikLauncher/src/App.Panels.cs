/*
 * Builds several launcher panels inside the App class and keeps their controls in step with shared
 * App state. Controls are registered by name through GameControl, and later code finds them again
 * with Get. The flags busy, graphicsBusy, launcherCurrent, selfUpdating, workStarting and
 * versionBusy decide which buttons are enabled. When local development is switched on,
 * InitializeConnectionMode first copies the public server values aside and then overwrites config
 * with local ones. Decorative animations start only after the window has loaded, and only when the
 * system allows client-area animation.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SelviRo {

public partial class App {
  /// <summary>
  /// Item order in the combo matters: RefreshGraphicsSettings selects index 0 for Standard and
  /// index 1 for ReShade.
  /// </summary>
  void BuildGraphicsSettings(StackPanel content) {
    var panel = new StackPanel();
    panel.Children.Add(new TextBlock { Text = "ГРАФИКА", Style = window.FindResource("Caption") as Style });
    panel.Children.Add(GameControl<TextBlock>("GraphicsPath", GameLabel("", 12)));
    var mode = GameControl<ComboBox>("GraphicsMode", new ComboBox { Margin = new Thickness(0, 6, 0, 8) });
    mode.Items.Add(new ComboBoxItem { Content = "Стандартная (Gothic DX11)" });
    mode.Items.Add(new ComboBoxItem { Content = "ReShade Divine Shard" });
    panel.Children.Add(mode);
    panel.Children.Add(GameControl<TextBlock>("GraphicsInfo", GameLabel("", 12)));
    var apply = GameControl<Button>("GraphicsApply", new Button { Content = "Применить графику", HorizontalAlignment = HorizontalAlignment.Left });
    apply.Click += async (s,e) => await ApplyGraphicsSettings();
    panel.Children.Add(apply);
    var box = GamePanel(panel);
    content.Children.Add(box);
    // Each time the panel becomes visible, it is refreshed so it shows the current state of the
    // client folder.
    box.IsVisibleChanged += (s,e) => { if (box.IsVisible) RefreshGraphicsSettings(); };
    // LayoutUpdated fires very often. The refresh therefore runs only when the cached graphicsRoot
    // no longer matches EffectiveGraphicsRoot() and no graphics work is running, so a client path
    // changed elsewhere updates the panel.
    box.LayoutUpdated += (s,e) => { if (box.IsVisible && graphicsRoot != EffectiveGraphicsRoot() && !graphicsBusy) RefreshGraphicsSettings(); };
  }
  void RefreshGraphicsSettings() {
    // The root is cached before anything else, which lets the LayoutUpdated guard stop
    // re-triggering after one refresh.
    graphicsRoot = EffectiveGraphicsRoot();
    Get<TextBlock>("GraphicsPath").Text = "Клиент: " + graphicsRoot;
    var info = GraphicsSettings.Inspect(graphicsRoot);
    // Any mode other than ReShade or Standard, such as Conflict, gives -1 and leaves the combo
    // with no selection.
    Get<ComboBox>("GraphicsMode").SelectedIndex = info.Mode == GraphicsMode.ReShade ? 1 : (info.Mode == GraphicsMode.Standard ? 0 : -1);
    Get<TextBlock>("GraphicsInfo").Text = info.Description;
    // Applying is blocked when the inspection reports a Conflict or when general or graphics work
    // is in progress.
    Get<Button>("GraphicsApply").IsEnabled = info.Mode != GraphicsMode.Conflict && !busy && !graphicsBusy;
  }
  void BuildDivineUi() {
    var content = new StackPanel { Margin = new Thickness(28) };
    content.Children.Add(new TextBlock { Text = "Альтернативная загрузка", FontFamily = new FontFamily("Georgia"), FontSize = 29 });
    content.Children.Add(GameLabel("Всё необходимое для входа в Divine Shard. Версия G2O закреплена: 0.3.9.3.", 13));
    // Each configured link gets its own panel. An empty or whitespace Url produces a disabled
    // button with placeholder text, so OpenLink is never reached with a blank address.
    foreach (var item in config.DownloadLinks) {
      var stack = new StackPanel();
      stack.Children.Add(new TextBlock { Text = item.Title, FontFamily = new FontFamily("Georgia"), FontSize = 21 });
      stack.Children.Add(GameLabel(item.Description, 13));
      var button = new Button { Content = string.IsNullOrWhiteSpace(item.Url) ? "Ссылка появится позже" : "Открыть ссылку", IsEnabled = !string.IsNullOrWhiteSpace(item.Url), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
      // In C# 5 and later, the foreach variable is fresh for each iteration, so every button opens
      // its own item's Url.
      button.Click += (s,e) => OpenLink(item.Url);
      stack.Children.Add(button);
      content.Children.Add(GamePanel(stack));
    }
    // The links page starts collapsed and is added to the same Grid that holds SettingsPage, so
    // both pages fill the same area.
    var divinePage = GameControl<ScrollViewer>("LinksPage", new ScrollViewer { Content = content, Visibility = Visibility.Collapsed, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    var mainGrid = (Grid)Get<FrameworkElement>("SettingsPage").Parent;
    mainGrid.Children.Add(divinePage);
    // Moves the Discord button to position 1 in its parent panel, but only when that parent is a
    // Panel.
    if (Get<Button>("DiscordSocial").Parent is Panel socialPanel) {
      var discord = Get<Button>("DiscordSocial");
      socialPanel.Children.Remove(discord);
      socialPanel.Children.Insert(1, discord);
    }
    // GothicFrame.Walk and the effects wait for Loaded, when the visual tree of the window exists.
    window.Loaded += (s,e) => { GothicFrame.Walk(window, window.FindResource("Panel") as Style, Path.Combine(baseDir, "assets", "dsmenu.png")); StartEffects(); };
  }
  /// <summary>
  /// Fades the element in from 0 to 1 over 270 ms and slides it up from 12 px to 0 over 320 ms with
  /// ease-out. This replaces any RenderTransform the element already had.
  /// </summary>
  void AnimatePage(FrameworkElement element) {
    if (!SystemParameters.ClientAreaAnimation) return;
    var move = new TranslateTransform();
    element.RenderTransform = move;
    element.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0,1,TimeSpan.FromMilliseconds(270)));
    move.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(12,0,TimeSpan.FromMilliseconds(320)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
  }
  /// <summary>
  /// Does nothing when the system turns off client-area animation.
  /// </summary>
  void StartEffects() {
    if (!SystemParameters.ClientAreaAnimation) return;
    StartSidebarCrystalEffects();
    var glow = Get<FrameworkElement>("HeroGlow");
    glow.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0.35,0.8,TimeSpan.FromSeconds(3.5)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
    var canvas = Get<Canvas>("EmberCanvas");
    // The fixed seed 13 produces the same ember layout on every launch.
    var random = new Random(13);
    // Each of the 16 embers is 2–4 px wide, placed at left 30–600 and top 160–330, and cycles
    // every d = 4–10 seconds.
    for (int i = 0; i < 16; i++) {
      var ember = new System.Windows.Shapes.Ellipse { Width = 2 + random.NextDouble()*2, Height = 2, Fill = new SolidColorBrush(Color.FromRgb(235,99,66)), Opacity = 0.5 };
      Canvas.SetLeft(ember, 30 + random.NextDouble() * 570); Canvas.SetTop(ember, 160 + random.NextDouble() * 170);
      var t = new TranslateTransform(); ember.RenderTransform = t; canvas.Children.Add(ember);
      double d = 4 + random.NextDouble()*6;
      // Each ember rises from +40 to −170, a 210 px drift. The negative BeginTime starts it
      // partway through its cycle: with d = 6 and a random value of 0.5 it begins at −3 s, already
      // halfway up.
      t.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(40,-170,TimeSpan.FromSeconds(d)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(-random.NextDouble()*d) });
      // The sideways sway goes 0→22 px in d/2 and back again, so one full sway lasts d, the same
      // as the rise.
      t.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(0,22,TimeSpan.FromSeconds(d/2)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
      ember.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(.12,.7,TimeSpan.FromSeconds(d/2)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
    }
  }
  /// <summary>
  /// Overlays an animated diamond on the sidebar logo. The 188×188 layer has hit testing turned
  /// off, so clicks pass through to the logo host.
  /// </summary>
  void StartSidebarCrystalEffects() {
    var host=Get<Grid>("SidebarLogoHost");
    var layer=new Canvas{Width=188,Height=188,IsHitTestVisible=false}; host.Children.Add(layer);
    // The diamond is centred on x = 94, half the layer width, with its top at y = 31 and bottom at
    // y = 88.
    var crystal=Geometry.Parse("M94,31 L113,60 L94,88 L75,60 Z");
    var edge=new RadialGradientBrush(); edge.GradientStops.Add(new GradientStop(Color.FromArgb(235,255,66,32),0)); edge.GradientStops.Add(new GradientStop(Color.FromArgb(65,208,12,10),.58)); edge.GradientStops.Add(new GradientStop(Colors.Transparent,1));
    var aura=new System.Windows.Shapes.Path{Data=crystal,Fill=edge,Opacity=.15,Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=Color.FromRgb(237,30,18),BlurRadius=12,ShadowDepth=0,Opacity=.85}}; layer.Children.Add(aura);
    // The aura opacity pulses between 0.12 and 0.58, taking 2.4 s each way. Like the sweep, it is
    // capped at 30 fps.
    var pulse=new System.Windows.Media.Animation.DoubleAnimation(.12,.58,TimeSpan.FromSeconds(2.4)){ AutoReverse=true, RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever, EasingFunction=new System.Windows.Media.Animation.SineEase{EasingMode=System.Windows.Media.Animation.EasingMode.EaseInOut}};
    System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(pulse,30); aura.BeginAnimation(UIElement.OpacityProperty,pulse);
    var core=new LinearGradientBrush{StartPoint=new Point(0,.75),EndPoint=new Point(1,.25)};
    core.GradientStops.Add(new GradientStop(Colors.Transparent,.32)); core.GradientStops.Add(new GradientStop(Color.FromArgb(65,255,94,54),.44)); core.GradientStops.Add(new GradientStop(Color.FromArgb(190,255,224,202),.50)); core.GradientStops.Add(new GradientStop(Color.FromArgb(45,255,105,72),.56)); core.GradientStops.Add(new GradientStop(Colors.Transparent,.68));
    // The brush's RelativeTransform works in brush units, where 1 equals the shape width. At −1.3
    // the bright band, which spans 0.32–0.68, lies wholly outside the diamond, so the core starts
    // invisible.
    var translate=new TranslateTransform(-1.3,0); core.RelativeTransform=translate; layer.Children.Add(new System.Windows.Shapes.Path{Data=crystal,Fill=core,Opacity=.65});
    // The sweep moves from −1.3 to +1.3 in 2.2 s, then a discrete frame holds it off-shape until
    // 5.4 s. The highlight crosses once and then rests for 3.2 s in each cycle.
    var sweep=new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames{Duration=TimeSpan.FromSeconds(5.4),RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever};
    sweep.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(-1.3,System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero))); sweep.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1.3,System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.2)))); sweep.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(1.3,System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(5.4)))); System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(sweep,30); translate.BeginAnimation(TranslateTransform.XProperty,sweep);
  }
  /// <summary>
  /// Reads publicServer, so it needs InitializeConnectionMode to have run first. A blank mirror
  /// host is shown as "не задано".
  /// </summary>
  private void UpdateConnectionInfo() {
    Get<TextBlock>("PublicConnectionInfo").Text = "Основной: " + publicServer.Host + ":" + publicServer.Port +
      "\nЗеркало: " + (string.IsNullOrWhiteSpace(publicServer.MirrorHost) ? "не задано" : publicServer.MirrorHost + ":" + publicServer.MirrorPort) +
      "\nАдрес выбирается автоматически; приоритет у основного сервера.";
  }
  /// <summary>
  /// The public values are saved into configuredManifestUrl and publicServer before any local
  /// override. LocalServerSettings reads both when it picks a manifest.
  /// </summary>
  private void InitializeConnectionMode() {
    configuredManifestUrl = config.ManifestUrl;
    publicServer = new ServerSettings {
      Host = config.ServerHost, Port = config.ServerPort, MirrorHost = config.MirrorHost, MirrorPort = config.MirrorPort,
      AuthBaseUrl = config.AuthBaseUrl, ManifestUrl = config.ManifestUrl
    };
    if (!settings.LocalDevelopment) return;
    // LocalServerSettings can throw on a bad endpoint or auth URL. Because the overrides below
    // come after this call, config is then left with the public values.
    var local = LocalServerSettings();
    // A stored Discord session is cleared whenever the local auth base differs from the configured
    // one.
    if (config.AuthBaseUrl != local.AuthBaseUrl) settings.DiscordSession = "";
    config.ServerHost = local.Host;
    config.ServerPort = local.Port;
    config.AuthBaseUrl = local.AuthBaseUrl;
    config.ManifestUrl = local.ManifestUrl;
    config.AllowLocalHttp = true;
    config.MirrorHost = "";
  }
  /// <summary>
  /// Turns the saved local-development fields into ServerSettings, and throws InvalidDataException
  /// on invalid input. new Uri also throws on a malformed or null address.
  /// </summary>
  private ServerSettings LocalServerSettings() {
    var endpoint = ParseLocalEndpoint(settings.LocalEndpoint);
    var auth = new Uri(settings.DevelopmentAuthUrl);
    Net.ValidateUrl(auth, true);
    if (auth.AbsolutePath != "/" || auth.Query != "" || auth.Fragment != "") throw new InvalidDataException("Укажите корневой адрес авторизации тестового сервера.");
    return new ServerSettings { Host = endpoint.Address.ToString(), Port = endpoint.Port, AuthBaseUrl = auth.AbsoluteUri,
      ManifestUrl = settings.LocalManifestEnabled ? LauncherConfig.SelectManifestUrl(configuredManifestUrl, publicServer == null ? null : publicServer.ManifestUrl) : "" };
  }
  internal static System.Net.IPEndPoint ParseLocalEndpoint(string text) {
    var parts=(text ?? "").Trim().Split(':');
    System.Net.IPAddress address; int port;
    if (parts.Length!=2 || !System.Net.IPAddress.TryParse(parts[0],out address) || address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork ||
        !int.TryParse(parts[1],out port) || port<1 || port>65535 || address.Equals(System.Net.IPAddress.Any) || address.Equals(System.Net.IPAddress.Broadcast))
      throw new InvalidDataException("Укажите IPv4 и порт, например 127.0.0.1:20003.");
    return new System.Net.IPEndPoint(address,port);
  }
  private void BuildLocalConnectionSettings(StackPanel content) {
    var panel = new StackPanel();
    var localMode = GameControl<CheckBox>("LocalDevelopment", new CheckBox { Content = "Локальный запуск (иначе публичный сервер)", IsChecked = settings.LocalDevelopment, Foreground = new SolidColorBrush(Color.FromRgb(232,217,211)), Margin = new Thickness(0,0,0,10) });
    panel.Children.Add(localMode);
    var localManifest = GameControl<CheckBox>("LocalManifestEnabled", new CheckBox { Content = "Использовать манифест при локальном запуске", IsChecked = settings.LocalManifestEnabled, Foreground = new SolidColorBrush(Color.FromRgb(232,217,211)), Margin = new Thickness(0,0,0,10) });
    panel.Children.Add(localManifest);
    // The manifest checkbox is usable only while local mode is checked, and is dimmed to 0.55
    // otherwise. Calling the action once immediately makes the initial state match the stored
    // setting.
    Action updateManifestState = () => { localManifest.IsEnabled = localMode.IsChecked == true; localManifest.Opacity = localManifest.IsEnabled ? 1 : 0.55; };
    localMode.Checked += (s,e) => updateManifestState(); localMode.Unchecked += (s,e) => updateManifestState(); updateManifestState();
    var browseRow = new Grid { Margin = new Thickness(0,0,0,10) };
    browseRow.ColumnDefinitions.Add(new ColumnDefinition());
    browseRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
    // The path box is read-only. Its text changes only through BrowseLocalClient.
    var path = GameControl<TextBox>("LocalGamePath", new TextBox { Text = settings.LocalGameDirectory, IsReadOnly = true });
    browseRow.Children.Add(path);
    var browse = GameControl<Button>("BrowseLocalClient", new Button { Content = "Выбрать…", Margin = new Thickness(10,0,0,0) });
    Grid.SetColumn(browse, 1); browseRow.Children.Add(browse);
    panel.Children.Add(GameLabel("Локальный клиент Gothic II", 12)); panel.Children.Add(browseRow);
    // The folder picker row follows the same local-mode rule as the manifest checkbox.
    Action updateLocalClientState = () => { browseRow.IsEnabled = localMode.IsChecked == true; browseRow.Opacity = browseRow.IsEnabled ? 1 : 0.55; };
    localMode.Checked += (s,e) => updateLocalClientState(); localMode.Unchecked += (s,e) => updateLocalClientState(); updateLocalClientState();
    panel.Children.Add(GameLabel("IP и порт сервера разработчиков", 12));
    panel.Children.Add(GameControl<TextBox>("LocalEndpoint", new TextBox { Text = settings.LocalEndpoint }));
    panel.Children.Add(GameLabel("Авторизация тестового сервера (HTTPS; HTTP только для localhost)", 12));
    panel.Children.Add(GameControl<TextBox>("DevelopmentAuthUrl", new TextBox { Text = settings.DevelopmentAuthUrl }));
    panel.Children.Add(GameLabel("Манифест по умолчанию выключен. При включении файлы проверяются и обновляются по манифесту сайта. Примените выбор кнопкой «Сохранить подключение». Discord и билеты обязательны. IP публичного сервера запрещён; локальный сервер должен иметь public=false.", 12));
    // The save button is not registered by name. BindLocalControls receives it directly along with
    // the controls it needs.
    var save = new Button { Content = "Сохранить подключение", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,8,0,0) };
    BindLocalControls(localMode, localManifest, browseRow, save);
    panel.Children.Add(save);
    content.Children.Add(GamePanel(panel));
  }
  /// <summary>
  /// The dialog opens at the stored directory. Only OK copies the choice into the path box, and
  /// settings are not modified here.
  /// </summary>
  private void BrowseLocalClient() {
    using(var dialog=new System.Windows.Forms.FolderBrowserDialog { Description="Выберите корневую папку локального Gothic II", SelectedPath=settings.LocalGameDirectory, ShowNewFolderButton=true })
      if(dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK) Get<TextBox>("LocalGamePath").Text=dialog.SelectedPath;
  }
  /// <summary>
  /// Adds the version text and button to the panel that holds the Discord button.
  /// </summary>
  private void BuildLauncherUpdateUi() {
    var content=(Panel)Get<Button>("DiscordSocial").Parent;
    launcherVersionText=new TextBlock{Text="Лаунчер 1.5.2 · проверка версии…",TextWrapping=TextWrapping.Wrap,FontSize=11,Margin=new Thickness(0,12,0,6)};
    launcherUpdateButton=new Button{Content="Проверить версию",Margin=new Thickness(0,0,0,8)};
    // The same button re-checks when the version is current or no release is known, and starts the update otherwise.
    launcherUpdateButton.Click+=async (s,e)=>{ if(launcherCurrent || launcherRelease==null) await ReadLauncherVersion(true); else await UpdateLauncher(); };
    content.Children.Add(launcherVersionText); content.Children.Add(launcherUpdateButton);
    // The gate runs immediately, so Play and Verify stay disabled until launcherCurrent becomes
    // true.
    ApplyVersionGate();
    // versionClient is disposed when the window closes.
    window.Closed+=(s,e)=>versionClient.Dispose();
  }

  /// <summary>
  /// Play and Verify need a current launcher and no running, self-update or starting work. The
  /// update button ignores launcherCurrent but is disabled during a version check. The null test
  /// covers calls made before BuildLauncherUpdateUi has created the button.
  /// </summary>
  private void ApplyVersionGate() {
    Get<Button>("Play").IsEnabled=launcherCurrent && !busy && !selfUpdating && !workStarting;
    Get<Button>("Verify").IsEnabled=launcherCurrent && !busy && !selfUpdating && !workStarting;
    if(launcherUpdateButton!=null) launcherUpdateButton.IsEnabled=!busy && !selfUpdating && !versionBusy;
  }

  private System.Threading.Tasks.Task<bool> CheckLauncherVersion() {
    return ReadLauncherVersion(true);
  }

  /// <summary>
  /// Increments articleGeneration before releasing anything. The audio notification runs only when
  /// a view actually existed, and the article body is cleared in either case.
  /// </summary>
  private void CloseArticle() {
    articleGeneration++;
    if(articleView!=null){
      articleView.Dispose(); articleView=null;
      if(audio!=null) audio.VideoPlaying(false);
    }
    if(articleBody!=null) articleBody.Children.Clear();
  }
}

}
