/*
 * Builds and runs several launcher panels: switching the game's graphics mode, a page of
 * alternative download links, the local development connection form, and launcher version checks
 * with self-update, plus decorative animations. Controls are created through GameControl under
 * string keys and later read back with Get<T> under the same keys, so each builder must run before
 * the refresh and apply methods that look those controls up. The shared flags busy, graphicsBusy,
 * versionBusy, selfUpdating, workStarting and launcherCurrent decide which buttons are enabled,
 * and RefreshGraphicsSettings and ApplyVersionGate recompute that after each operation. Changed
 * choices are saved with PlayerSettings.Save and then pushed into config with ApplySettings.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Ellipse = System.Windows.Shapes.Ellipse;
using WindowsFormsApp = System.Windows.Forms.Application;
using FolderBrowserDialogForm = System.Windows.Forms.FolderBrowserDialog;
using DialogResultForm = System.Windows.Forms.DialogResult;


namespace SelviRo {
    public partial class App {
        /// <summary>
        /// Adds the graphics panel to the given content. The empty labels and the unselected combo
        /// box are filled in by RefreshGraphicsSettings once the panel becomes visible.
        /// </summary>
        private void BuildGraphicsSettings(StackPanel content) {
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "ГРАФИКА", Style = window.FindResource("Caption") as Style });
            stack.Children.Add(GameControl("GraphicsPath", GameLabel("", 12)));
            ComboBox mode = GameControl("GraphicsMode", new ComboBox { Margin = new Thickness(0, 6, 0, 8) });
            mode.Items.Add(new ComboBoxItem { Content = "Стандартная (Gothic DX11)" });
            mode.Items.Add(new ComboBoxItem { Content = "ReShade Divine Shard" });
            stack.Children.Add(mode);
            stack.Children.Add(GameControl("GraphicsInfo", GameLabel("", 12)));
            Button apply = GameControl("GraphicsApply", new Button { Content = "Применить графику", HorizontalAlignment = HorizontalAlignment.Left });
            // The handler is an async void lambda, so any exception from applying is caught here
            // and shown instead of escaping to the dispatcher.
            apply.Click += async (s, e) => { try { await ApplyGraphicsSettings(); } catch (Exception x) { ShowLauncherError(x); } };
            stack.Children.Add(apply);
            Border panel = GamePanel(stack);
            content.Children.Add(panel);
            panel.IsVisibleChanged += (s, e) => { if (panel.IsVisible) RefreshGraphicsSettings(); };
            // LayoutUpdated fires very often. Comparing the cached graphicsRoot with
            // EffectiveGraphicsRoot limits refreshes to times when the client folder actually
            // changed, and the graphicsBusy check keeps an apply in progress from being
            // overwritten.
            panel.LayoutUpdated += (s, e) => { if (panel.IsVisible && graphicsRoot != EffectiveGraphicsRoot() && !graphicsBusy) RefreshGraphicsSettings(); };
        }
        private void RefreshGraphicsSettings() {
            // Caches the root, and the LayoutUpdated handler compares against this cache to detect
            // a change of client folder.
            graphicsRoot=EffectiveGraphicsRoot();
            Get<TextBlock>("GraphicsPath").Text = "Клиент: "+graphicsRoot;
            GraphicsState state = GraphicsSettings.Inspect(graphicsRoot);
            // The indices match the order of the items added in BuildGraphicsSettings: ReShade
            // selects 1, Standard selects 0, and any other mode (such as Conflict) selects -1,
            // which leaves the box empty.
            Get<ComboBox>("GraphicsMode").SelectedIndex = state.Mode == GraphicsMode.ReShade ? 1 : state.Mode == GraphicsMode.Standard ? 0 : -1;
            Get<TextBlock>("GraphicsInfo").Text = state.Description;
            // A Conflict state or any running job disables Apply, so ApplyGraphicsSettings cannot
            // start from the button in those cases.
            Get<Button>("GraphicsApply").IsEnabled = state.Mode != GraphicsMode.Conflict && !busy && !graphicsBusy;
        }
        private async Task ApplyGraphicsSettings() {
            // Rejects reentry while a previous apply is still running.
            if(graphicsBusy)throw new InvalidOperationException("Дождитесь завершения статуса");
            // Only index 1 means enable. Index 0, or -1 when nothing is selected, takes the
            // disable path.
            bool reshade=Get<ComboBox>("GraphicsMode").SelectedIndex==1;
            // Enabling requires the ReShade bundle under baseDir to report Installed. Otherwise
            // the method throws before asking the user, so nothing on disk changes.
            if(reshade&&!GraphicsSettings.InspectBundle(baseDir,"").Installed)
                throw new InvalidOperationException("ReShade ещё не установлен. Сначала выполните «Проверить файлы» без запуска игры");
            // If the user declines, the method returns before graphicsBusy is set, so no status or
            // settings are touched.
            if(!Confirm(reshade?"Включить ReShade? Потребуется готовый набор файлов.":"Отключить ReShade и вернуть обычную графику?",reshade))return;
            // Reads the root once, so the background work and the fingerprint below use the same
            // folder even if the effective root changes meanwhile.
            string root=EffectiveGraphicsRoot();
            try {
                // graphicsBusy is set inside the try, so the finally always clears it and
                // refreshes the panel, even when the file work throws.
                graphicsBusy=true;ApplyStatus("Графика", reshade?"Обновляем файлы ReShade…":"Возвращаем обычную графику…");
                string report=await Task.Run(() => reshade?GraphicsSettings.EnableReShade(root,baseDir):GraphicsSettings.DisableReShade(root));
                // Normalises the key with a trailing separator and a full path. For example,
                // "C:\Games\G2" and "C:\Games\G2\" both become "C:\Games\G2\", so one client
                // folder maps to one entry.
                string fingerprintRoot=Path.GetFullPath(root.EndsWith(Path.DirectorySeparatorChar.ToString())?root:root+Path.DirectorySeparatorChar);
                // Enabling removes the folder from DisabledGraphicsFingerprints, and disabling
                // adds it. This list is the persisted record of where the user turned ReShade off.
                if(reshade)settings.DisabledGraphicsFingerprints.Remove(fingerprintRoot);
                else settings.DisabledGraphicsFingerprints.Add(fingerprintRoot);
                // The settings are saved to disk first, then pushed into the live config.
                PlayerSettings.Save(baseDir,settings);config.ApplySettings(settings);
                ApplyStatus("Готово", report);
            }
            finally {graphicsBusy=false;RefreshGraphicsSettings();}
        }
        /// <summary>
        /// Builds the links page from config.DownloadLinks and moves the Discord button. It also
        /// delays the frame styling and the effects until the window has loaded.
        /// </summary>
        private void BuildDivineUi() {
            StackPanel divine=new StackPanel{Margin=new Thickness(28)};
            divine.Children.Add(new TextBlock{Text="Альтернативная загрузка",FontFamily=new FontFamily("Georgia"),FontSize=29});
            divine.Children.Add(GameLabel("Всё необходимое для входа в Divine Shard. Версия G2O закреплена: 0.3.9.3.",13));
            foreach(DownloadLink item in config.DownloadLinks){
                StackPanel card=new StackPanel();
                card.Children.Add(new TextBlock{Text=item.Title,FontFamily=new FontFamily("Georgia"),FontSize=21});
                card.Children.Add(GameLabel(item.Description,13));
                // A link that is empty or only whitespace yields a disabled button with
                // placeholder text, so OpenLink is never called with a blank URL.
                Button open=new Button{Content=string.IsNullOrWhiteSpace(item.Url)?"Ссылка появится позже":"Открыть ссылку",IsEnabled=!string.IsNullOrWhiteSpace(item.Url),HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,10,0,0)};
                // The foreach variable is a fresh one on each pass, so each button opens its own
                // item's URL.
                open.Click += (s,e)=>OpenLink(item.Url);
                card.Children.Add(open);divine.Children.Add(GamePanel(card));
            }
            // The page starts collapsed and is added to the same Grid that holds SettingsPage. The
            // cast on the next line throws if that parent is not a Grid.
            ScrollViewer divinePage=GameControl("LinksPage",new ScrollViewer{Content=divine,Visibility=Visibility.Collapsed,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
            ((Grid)Get<FrameworkElement>("SettingsPage").Parent).Children.Add(divinePage);
            // Moves the Discord button to position 1 among its siblings. This is skipped when its
            // parent is not a Panel, and Insert(1) needs at least one other child to remain.
            Panel social=Get<Button>("DiscordSocial").Parent as Panel;if(social!=null){Button discord=Get<Button>("DiscordSocial");social.Children.Remove(discord);social.Children.Insert(1,discord);}
            // Deferred to Loaded so the visual tree that GothicFrame.Walk traverses and the
            // elements StartEffects looks up already exist.
            window.Loaded+=(s,e)=>{GothicFrame.Walk(window,window.FindResource("Panel") as Style,Path.Combine(baseDir,"assets","dsmenu.png"));StartEffects();};
        }
        /// <summary>
        /// Fades the element in from 0 to 1 over 270 ms while it slides up 12 px with an ease-out
        /// over 320 ms. It replaces any RenderTransform the element had, and does nothing when
        /// client-area animation is turned off.
        /// </summary>
        private void AnimatePage(FrameworkElement element) {
            if(!SystemParameters.ClientAreaAnimation)return;
            TranslateTransform transform=new TranslateTransform();
            element.RenderTransform=transform;
            element.BeginAnimation(UIElement.OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(0,1,TimeSpan.FromMilliseconds(270)));
            transform.BeginAnimation(TranslateTransform.YProperty,new System.Windows.Media.Animation.DoubleAnimation(12,0,TimeSpan.FromMilliseconds(320)){EasingFunction=new System.Windows.Media.Animation.CubicEase{EasingMode=System.Windows.Media.Animation.EasingMode.EaseOut}});
        }
        private void StartEffects() {
            // When system client-area animation is off, neither the glow, the embers nor the
            // sidebar crystal start.
            if(!SystemParameters.ClientAreaAnimation)return;
            StartSidebarCrystalEffects();
            FrameworkElement glow=Get<FrameworkElement>("HeroGlow");
            // The hero glow pulses between 0.35 and 0.8 opacity, 3.5 s each way, forever.
            glow.BeginAnimation(UIElement.OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(.35,.8,TimeSpan.FromSeconds(3.5)){AutoReverse=true,RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever});
            // The fixed seed 13 makes the ember sizes, positions and timings identical on every
            // launch.
            Canvas canvas=Get<Canvas>("EmberCanvas");Random random=new Random(13);
            for(int i=0;i<16;i++){
                Ellipse dust=new Ellipse{Width=2+random.NextDouble()*2,Height=2,Fill=new SolidColorBrush(Color.FromRgb(235,99,66)),Opacity=.5};
                // Each ember starts with left in 30 to 600 and top in 160 to 330, canvas units.
                Canvas.SetLeft(dust,30+random.NextDouble()*570);Canvas.SetTop(dust,160+random.NextDouble()*170);
                TranslateTransform transform=new TranslateTransform();
                dust.RenderTransform=transform;canvas.Children.Add(dust);
                // Each rise lasts 4 to 10 seconds, and the sway and flicker below use half of
                // that.
                double seconds=4+random.NextDouble()*6;
                // A negative BeginTime starts each ember partway through its climb. For example,
                // seconds = 6 and NextDouble = 0.5 give -3 s, so it appears halfway up and the
                // embers are not in step.
                transform.BeginAnimation(TranslateTransform.YProperty,new System.Windows.Media.Animation.DoubleAnimation(40,-170,TimeSpan.FromSeconds(seconds)){RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever,BeginTime=TimeSpan.FromSeconds(-random.NextDouble()*seconds)});
                // Drifts 22 px right and back over one full rise (half out, half back), so each
                // ember sways once per climb.
                transform.BeginAnimation(TranslateTransform.XProperty,new System.Windows.Media.Animation.DoubleAnimation(0,22,TimeSpan.FromSeconds(seconds/2)){AutoReverse=true,RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever});
                dust.BeginAnimation(UIElement.OpacityProperty,new System.Windows.Media.Animation.DoubleAnimation(.12,.7,TimeSpan.FromSeconds(seconds/2)){AutoReverse=true,RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever});
            }
        }

        /// <summary>
        /// Layers a pulsing red aura and a sweeping light streak over the sidebar logo, both
        /// clipped to the same diamond shape.
        /// </summary>
        private void StartSidebarCrystalEffects() {
            Grid host=Get<Grid>("SidebarLogoHost");
            // Hit testing is off so clicks pass through the overlay to the logo beneath.
            Canvas effects=new Canvas{Width=188,Height=188,IsHitTestVisible=false};
            host.Children.Add(effects);
            // The diamond spans x 75 to 113 and y 31 to 88, centred at x 94, half the 188-wide
            // canvas.
            Geometry diamond=Geometry.Parse("M94,31 L113,60 L94,88 L75,60 Z");

            RadialGradientBrush glow=new RadialGradientBrush();
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(235,255,66,32),0));
            glow.GradientStops.Add(new GradientStop(Color.FromArgb(65,208,12,10),.58));
            glow.GradientStops.Add(new GradientStop(Colors.Transparent,1));
            System.Windows.Shapes.Path aura=new System.Windows.Shapes.Path{
                Data=diamond,Fill=glow,Opacity=.15,
                Effect=new DropShadowEffect{Color=Color.FromRgb(237,30,18),BlurRadius=12,ShadowDepth=0,Opacity=.85}
            };
            effects.Children.Add(aura);
            // Pulses the aura opacity between 0.12 and 0.58 over 2.4 s each way with a sine ease.
            // This overrides the initial 0.15.
            System.Windows.Media.Animation.DoubleAnimation pulse=new System.Windows.Media.Animation.DoubleAnimation(.12,.58,TimeSpan.FromSeconds(2.4)){
                AutoReverse=true,RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction=new System.Windows.Media.Animation.SineEase{EasingMode=System.Windows.Media.Animation.EasingMode.EaseInOut}
            };
            // Capping both crystal animations at 30 fps limits how often these looping effects
            // redraw.
            System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(pulse,30);
            aura.BeginAnimation(UIElement.OpacityProperty,pulse);

            // A diagonal gradient that is transparent outside 0.32 to 0.68, with its brightest
            // stop at 0.5, forms a narrow streak.
            LinearGradientBrush flash=new LinearGradientBrush{StartPoint=new Point(0,.75),EndPoint=new Point(1,.25)};
            flash.GradientStops.Add(new GradientStop(Colors.Transparent,.32));
            flash.GradientStops.Add(new GradientStop(Color.FromArgb(65,255,94,54),.44));
            flash.GradientStops.Add(new GradientStop(Color.FromArgb(190,255,224,202),.50));
            flash.GradientStops.Add(new GradientStop(Color.FromArgb(45,255,105,72),.56));
            flash.GradientStops.Add(new GradientStop(Colors.Transparent,.68));
            // RelativeTransform moves in brush-relative units, so an offset of -1.3 puts the whole
            // streak beyond the left edge of the diamond.
            TranslateTransform move=new TranslateTransform(-1.3,0);
            flash.RelativeTransform=move;
            effects.Children.Add(new System.Windows.Shapes.Path{Data=diamond,Fill=flash,Opacity=.65});
            System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames sweep=new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames{
                Duration=TimeSpan.FromSeconds(5.4),RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            // The sweep runs from -1.3 to 1.3 in 2.2 s. The discrete key then holds 1.3, off the
            // right edge, until 5.4 s, giving one pass and then a 3.2 s pause per cycle.
            sweep.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(-1.3,System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
            sweep.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1.3,System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.2))));
            sweep.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(1.3,System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(5.4))));
            System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(sweep,30);
            move.BeginAnimation(TranslateTransform.XProperty,sweep);
        }
        private void UpdateConnectionInfo() {
            // Reads publicServer rather than config, so the public addresses are shown even after
            // local mode has overwritten config.
            ServerSettings info=publicServer;
            Get<TextBlock>("PublicConnectionInfo").Text="Основной: "+info.Host+":"+info.Port+
                "\nЗеркало: "+(string.IsNullOrWhiteSpace(info.MirrorHost)?"не задано":info.MirrorHost+":"+info.MirrorPort)+
                "\nАдрес выбирается автоматически; приоритет у основного сервера.";
        }
        /// <summary>
        /// Snapshots the configured public server into publicServer before anything is overwritten.
        /// In local mode it then rewrites config's host, port, auth and manifest with the local
        /// values.
        /// </summary>
        private void InitializeConnectionMode() {
            configuredManifestUrl=config.ManifestUrl;
            publicServer=new ServerSettings{Host=config.ServerHost,Port=config.ServerPort,MirrorHost=config.MirrorHost,MirrorPort=config.MirrorPort,AuthBaseUrl=config.AuthBaseUrl,ManifestUrl=config.ManifestUrl};
            if(!settings.LocalDevelopment)return;
            ServerSettings local=LocalServerSettings();
            // The stored Discord session survives only when the auth base URL is unchanged under
            // an exact, case-sensitive comparison.
            if(!string.Equals(config.AuthBaseUrl,local.AuthBaseUrl,StringComparison.Ordinal)) settings.DiscordSession="";
            config.ServerHost=local.Host;config.ServerPort=local.Port;config.AuthBaseUrl=local.AuthBaseUrl;
            // Clearing MirrorHost leaves local mode with no mirror address, and AllowLocalHttp
            // permits plain HTTP.
            config.ManifestUrl=local.ManifestUrl;config.AllowLocalHttp=true;config.MirrorHost="";
        }
        /// <summary>
        /// Throws when the endpoint text or the auth URL is invalid, so InitializeConnectionMode
        /// stops before touching config.
        /// </summary>
        private ServerSettings LocalServerSettings() {
            System.Net.IPEndPoint endpoint=ParseLocalEndpoint(settings.LocalEndpoint);
            Uri auth=new Uri(settings.DevelopmentAuthUrl);Net.ValidateUrl(auth,true);
            if(auth.AbsolutePath!="/"||auth.Query!=""||auth.Fragment!="")throw new InvalidDataException("Укажите корневой адрес авторизации тестового сервера.");
            // With the local manifest off, ManifestUrl is an empty string. The null check on
            // publicServer lets this run even before a snapshot exists.
            return new ServerSettings{Host=endpoint.Address.ToString(),Port=endpoint.Port,AuthBaseUrl=auth.AbsoluteUri,
                ManifestUrl=settings.LocalManifestEnabled?LauncherConfig.SelectManifestUrl(configuredManifestUrl,publicServer==null?null:publicServer.ManifestUrl):""};
        }
        internal static System.Net.IPEndPoint ParseLocalEndpoint(string text) {
            // Null becomes empty text, and splitting on ':' must give exactly two parts, so IPv6
            // text and host names are rejected.
            string[] parts=(text??"").Trim().Split(':');int port;System.Net.IPAddress address;
            if(parts.Length!=2||!System.Net.IPAddress.TryParse(parts[0],out address)||address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork||!int.TryParse(parts[1],out port)||port<1||port>65535||address.Equals(System.Net.IPAddress.Any)||address.Equals(System.Net.IPAddress.Broadcast))throw new InvalidDataException("Укажите IPv4 и порт, например 127.0.0.1:20003.");
            return new System.Net.IPEndPoint(address,port);
        }

        private void BuildLocalConnectionSettings(StackPanel content) {
            StackPanel stack=new StackPanel();
            // The checkbox starts from the saved value, and nothing is stored until the save
            // button runs.
            CheckBox localMode=GameControl("LocalDevelopment",new CheckBox{Content="Локальный запуск (иначе публичный сервер)",IsChecked=settings.LocalDevelopment,Foreground=new SolidColorBrush(Color.FromRgb(232,217,211)),Margin=new Thickness(0,0,0,10)});
            stack.Children.Add(localMode);
            CheckBox localManifest=GameControl("LocalManifestEnabled",new CheckBox{Content="Использовать манифест при локальном запуске",IsChecked=settings.LocalManifestEnabled,Foreground=new SolidColorBrush(Color.FromRgb(232,217,211)),Margin=new Thickness(0,0,0,10)});
            stack.Children.Add(localManifest);
            // The manifest option is usable only while local mode is checked. It is invoked once
            // now so the initial state matches the checkbox.
            Action updateManifestState=() => localManifest.IsEnabled=localMode.IsChecked==true;
            localMode.Checked+=(s,e)=>updateManifestState();localMode.Unchecked+=(s,e)=>updateManifestState();updateManifestState();
            Grid localClient=new Grid{Margin=new Thickness(0,0,0,10)};
            localClient.ColumnDefinitions.Add(new ColumnDefinition());
            localClient.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(120)});
            // The path box is read-only, so its text changes only through BrowseLocalClient.
            localClient.Children.Add(GameControl("LocalGamePath",new TextBox{Text=settings.LocalGameDirectory,IsReadOnly=true}));
            Button browseClient=GameControl("BrowseLocalClient",new Button{Content="Выбрать…",Margin=new Thickness(10,0,0,0)});
            Grid.SetColumn(browseClient,1);localClient.Children.Add(browseClient);
            stack.Children.Add(GameLabel("Локальный клиент Gothic II",12));stack.Children.Add(localClient);
            Action updateLocalClientState=() => localClient.IsEnabled=localMode.IsChecked==true;
            localMode.Checked+=(s,e)=>updateLocalClientState();localMode.Unchecked+=(s,e)=>updateLocalClientState();updateLocalClientState();
            stack.Children.Add(GameLabel("IP и порт сервера разработчиков",12));
            stack.Children.Add(GameControl("LocalEndpoint",new TextBox{Text=settings.LocalEndpoint}));
            stack.Children.Add(GameLabel("Авторизация тестового сервера (HTTPS; HTTP только для localhost)",12));
            stack.Children.Add(GameControl("DevelopmentAuthUrl",new TextBox{Text=settings.DevelopmentAuthUrl}));
            stack.Children.Add(GameLabel("Манифест по умолчанию выключен. При включении файлы проверяются и обновляются по манифесту сайта. Примените выбор кнопкой «Сохранить подключение». Discord и билеты обязательны. IP публичного сервера запрещён; локальный сервер должен иметь public=false.",12));
            Button save=new Button{Content="Сохранить подключение",HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,8,0,0)};
            // Copies the form into settings, rebuilds the connection mode and then checks the
            // address with the server. Any throw in those steps skips Save, so disk keeps the old
            // choice. The endpoint text must parse even when local mode is off.
            save.Click += async (s,e)=>{try{busy=true;settings.LocalDevelopment=localMode.IsChecked==true;settings.LocalManifestEnabled=localManifest.IsChecked==true;settings.LocalGameDirectory=Get<TextBox>("LocalGamePath").Text.Trim();settings.LocalEndpoint=Get<TextBox>("LocalEndpoint").Text.Trim();settings.DevelopmentAuthUrl=Get<TextBox>("DevelopmentAuthUrl").Text.Trim();InitializeConnectionMode();await ValidateDevelopmentAddress(ParseLocalEndpoint(settings.LocalEndpoint).Address);PlayerSettings.Save(baseDir,settings);config.ApplySettings(settings);versionClient.ResetCheckedVersions();UpdateConnectionInfo();Navigate("Settings");ShowDevelopmentLogin();
                // Every failure becomes a status message. The finally clears busy and re-gates the
                // Play and Verify buttons.
                ApplyStatus("Готово",settings.LocalDevelopment?"Сохранён локальный запуск":"Сохранён публичный запуск");}catch(Exception x){ApplyStatus("Ошибка",Net.FriendlyError(x));}finally{busy=false;ApplyVersionGate();}};
            stack.Children.Add(save);content.Children.Add(GamePanel(stack));
        }
        private void BrowseLocalClient() {
            // Opens at the saved folder and writes only to the text box on OK. The choice is
            // stored only by the save button.
            using(FolderBrowserDialogForm folder=new FolderBrowserDialogForm { Description="Выберите корневую папку локального Gothic II",SelectedPath=settings.LocalGameDirectory,ShowNewFolderButton=true })
                if(folder.ShowDialog()==DialogResultForm.OK)Get<TextBox>("LocalGamePath").Text=folder.SelectedPath;
        }
        private async Task ValidateDevelopmentAddress(System.Net.IPAddress address) {
            // Binding a UDP socket to the address with port 0 throws a SocketException when the
            // address is not assigned to this machine.
            System.Net.Sockets.UdpClient udp=new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(address,0));udp.Dispose();
            // Queries config's host and port, which InitializeConnectionMode has just set for the
            // chosen mode.
            LocalnetResponse response=await AppClient.Shared.Localnet(config.ServerHost,config.ServerPort);
            // Accepts only a server whose version equals Version.Web and whose public flag is not
            // "true", ignoring case.
            if(response.version!=Version.Web||string.Equals(response.@public,"true",StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Адрес не является тестовым сервером разработчиков");
        }
        private void BuildLauncherUpdateUi() {
            // The cast throws if the Discord button's parent is not a Panel. The version text and
            // update button are appended to that panel.
            Panel social=(Panel)Get<Button>("DiscordSocial").Parent;
            launcherVersionText=new TextBlock{Text="Лаунчер 1.5.2 · проверка версии…",TextWrapping=TextWrapping.Wrap,FontSize=11,Margin=new Thickness(0,12,0,6)};
            launcherUpdateButton=new Button{Content="Проверить версию",Margin=new Thickness(0,0,0,8)};
            launcherUpdateButton.Click += async (s,e)=>{try{await UpdateLauncher();}catch(Exception x){ApplyStatus("Обновление не выполнено",Net.FriendlyError(x));}finally{ApplyVersionGate();}};
            social.Children.Add(launcherVersionText);social.Children.Add(launcherUpdateButton);
            ApplyVersionGate();
            // The version client lives as long as the window and is disposed when the window
            // closes.
            window.Closed+=(s,e)=>versionClient.Dispose();
        }
        private void ApplyVersionGate() {
            // Play and Verify need a confirmed current launcher and no running job.
            Get<Button>("Play").IsEnabled=launcherCurrent&&!busy&&!selfUpdating&&!workStarting;
            Get<Button>("Verify").IsEnabled=launcherCurrent&&!busy&&!selfUpdating&&!workStarting;
            // The update button ignores launcherCurrent, so an outdated launcher can still update.
            // The null check covers calls made before BuildLauncherUpdateUi runs.
            if(launcherUpdateButton!=null)launcherUpdateButton.IsEnabled=!busy&&!selfUpdating&&!versionBusy;
        }
        /// <summary>
        /// Always passes force = true to ReadLauncherVersion.
        /// </summary>
        private Task<bool> CheckLauncherVersion() { return ReadLauncherVersion(true); }
        private async Task<bool> ReadLauncherVersion(bool force) {
            // A second check while one runs throws instead of queueing.
            if(versionBusy)throw new InvalidOperationException("Проверка версии уже выполняется");
            // launcherCurrent is cleared before the request, so Play and Verify stay disabled
            // during the check. This method never sets it back.
            launcherCurrent=false;versionBusy=true;ApplyVersionGate();
            try {
                launcherVersionText.Text="Лаунчер 1.5.2 · проверка версии…";
                ManifestResponse manifest=await versionClient.GetManifestAsync(config.VersionUri,force);
                // Compares the versions exactly as text: "1.5.3" against "1.5.2" counts as a
                // different version, whether newer or older.
                launcherVersionText.Text=manifest.Version.Equals(BuildInfo.LauncherVersion,StringComparison.Ordinal)?"Лаунчер актуален: 1.5.2":"Доступна версия "+manifest.Version+", текущая 1.5.2";
                return manifest.Version.Equals(BuildInfo.LauncherVersion,StringComparison.Ordinal);
            }catch{launcherVersionText.Text="Не удалось проверить версию";return false;}
            finally{versionBusy=false;ApplyVersionGate();}
        }
        private async Task UpdateLauncher() {
            // All flags are set before the request, so ApplyVersionGate keeps the buttons disabled
            // for the whole update.
            launcherCurrent=false;selfUpdating=true;busy=true;ApplyStatus("Обновление лаунчера","Загружается новая версия…");progress.Indeterminate=true;
            try{
                ManifestResponse manifest=await versionClient.GetManifestAsync(config.VersionUri);
                // If the versions already match, marks the launcher current and returns without
                // restarting.
                if(manifest.Version.Equals(BuildInfo.LauncherVersion,StringComparison.Ordinal)){launcherCurrent=true;ApplyStatus("Обновление не нужно","Установлена актуальная версия 1.5.2");return;}
                // Starts SelfUpdate with the manifest and the running executable's path, then
                // exits the application.
                SelfUpdate.Start(manifest,WindowsFormsApp.ExecutablePath);
                ApplyStatus("Перезапуск","Заменяется только программа лаунчера");WindowsFormsApp.Exit();
            }catch{launcherCurrent=false;throw;}finally{selfUpdating=false;busy=false;progress.Indeterminate=false;}
        }
        private void CloseArticle() {
            // Increments articleGeneration on every close, even when no article is open.
            articleGeneration++;
            // Disposes the view and clears the field. The audio is told that video stopped only
            // when a view existed.
            if(articleView!=null){articleView.Dispose();articleView=null;if(audio!=null)audio.VideoPlaying(false);}
            if(articleBody!=null)articleBody.Children.Clear();
        }
    }
}
