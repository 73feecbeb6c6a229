/*
 * Handles three groups of launcher actions: switching the graphics mode, saving public or
 * local-development connection settings, and checking the launcher version against a remote stamp.
 * Shared flags (busy, graphicsBusy, loginBusy, workStarting, selfUpdating, versionBusy) keep these
 * actions from overlapping, and each handler returns at once when a relevant flag is set. Saving
 * connection settings writes the settings file first and then re-runs the version check and the
 * connection refresh. Local mode is refused for any address that resolves to the public server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace SelviRo
{
 public partial class App
 {
  async void GraphicsApplyClick(object sender, RoutedEventArgs e)
  {
   await ApplyGraphicsSettings();
  }

  /// <summary>
  /// Index 1 of the GraphicsMode combo means enable, and any other selected index means disable.
  /// The flag and the disabled controls are restored in the finally block, and Apply is re-enabled
  /// only when inspecting the root reports a mode other than Conflict. If closing was set while the
  /// work ran, the window closes here.
  /// </summary>
  async Task ApplyGraphicsSettings()
  {
   if(busy||graphicsBusy||loginBusy||workStarting||selfUpdating)
   return;
   var mode=Get<ComboBox>("GraphicsMode");
   if(mode.SelectedIndex<0)
   return;
   var enable=mode.SelectedIndex==1;
   var root=EffectiveGraphicsRoot();
   graphicsBusy=true;
   SetBusy(true);
   Get<Button>("Cancel").IsEnabled=false;
   mode.IsEnabled=false;
   Get<Button>("GraphicsApply").IsEnabled=false;
   Status("Настройка графики…");
   Get<TextBlock>("GraphicsInfo").Text="Установка графики. Дождитесь завершения.";
   try
   {
    // On success the returned message goes to the log, the status bar and the info text, and on
    // failure the exception message goes to the same three places.
    var message=await GraphicsSettings.ApplyAsync(root,enable);
    Log(message);
    Status(message);
    RefreshGraphicsSettings();
    Get<TextBlock>("GraphicsInfo").Text=message;
   }
   catch(Exception exception)
   {
    Log("Графика: "+exception.Message);
    Status(exception.Message);
    Get<TextBlock>("GraphicsInfo").Text=exception.Message;
   }
   finally
   {
    graphicsBusy=false;
    SetBusy(false);
    mode.IsEnabled=true;
    Get<Button>("GraphicsApply").IsEnabled= GraphicsSettings.Inspect(EffectiveGraphicsRoot()).Mode!=GraphicsMode.Conflict;
    if(closing)
    window.Close();
   }
  }

  static void UpdateManifestState(CheckBox localMode, CheckBox localManifest)
  {
   // A null IsChecked counts as unchecked, so the manifest box is usable only while local mode is
   // explicitly checked.
   localManifest.IsEnabled= localMode.IsChecked==true;
  }

  static void UpdateLocalClientState(CheckBox localMode, Grid localClient)
  {
   var enabled= localMode.IsChecked==true;
   localClient.IsEnabled=enabled;
   // When local mode is off, the grid is dimmed to 0.45 opacity.
   localClient.Opacity= enabled ? 1d : 0.45;
  }

  async void SaveConnectionSettings(CheckBox localManifest)
  {
   if(busy||workStarting||selfUpdating||loginBusy)
   return;
   var local= Get<CheckBox>("LocalDevelopment").IsChecked==true;
   try
   {
    // Public mode clears launcherCurrent so the version gate blocks until the check, which runs
    // concurrently with the connection refresh, confirms it again.
    if(!local)
    {
     settings.LocalDevelopment=false;
     ApplyServerSettings(publicServer);
     Json.Write(settingsFile,settings);
     launcherCurrent=false;
     ApplyVersionGate();
     Status("Публичный режим сохранён.");
     await Task.WhenAll(CheckLauncherVersion(),RefreshConnectionState());
     return;
    }
    // All local inputs are validated before any setting changes, so bad input leaves settings
    // untouched and the catch resets the checkbox to the stored value.
    var gamePath=Get<TextBox>("LocalGamePath").Text.Trim();
    if(local&&!Directory.Exists(gamePath))
    throw new IOException("Выберите папку локального клиента Gothic II.");
    if(!string.IsNullOrWhiteSpace(gamePath))
    {
     SafeFiles.NoLinks(gamePath);
     gamePath=Path.GetFullPath(gamePath);
    }
    var endpoint=ParseLocalEndpoint(Get<TextBox>("LocalEndpoint").Text);
    var authUrl= new Uri(Get<TextBox>("DevelopmentAuthUrl").Text.Trim());
    Net.ValidateUrl(authUrl,true);
    // Only a root address is accepted: a URL with a path such as /login, a query or a fragment is
    // rejected.
    if(authUrl.AbsolutePath!="/"||authUrl.Query!=""||authUrl.Fragment!="")
    throw new InvalidDataException("Укажите корневой адрес авторизации.");
    if(local)
    await ValidateDevelopmentAddress(endpoint.Address);
    settings.LocalEndpoint=endpoint.Address+":"+endpoint.Port;
    settings.LocalGameDirectory=gamePath;
    settings.DevelopmentAuthUrl=authUrl.AbsoluteUri;
    settings.LocalDevelopment=local;
    settings.LocalManifestEnabled= localManifest.IsChecked==true;
    config.AllowLocalHttp=true;
    ApplyServerSettings(publicServer);
    Json.Write(settingsFile,settings);
    await CheckLauncherVersion();
    Status("Подключение сохранено.");
    await RefreshConnectionState();
   }
   catch(Exception exception)
   {
    Status(exception.Message);
    Get<CheckBox>("LocalDevelopment").IsChecked=settings.LocalDevelopment;
   }
  }

  /// <summary>
  /// Loopback addresses pass without any network call. Otherwise the public host and the mirror
  /// from the feed are resolved with a 5-second limit. A timeout, an empty result or any match with
  /// the given address throws. Only on success is publicServer replaced with the feed's server.
  /// </summary>
  async Task ValidateDevelopmentAddress(IPAddress address)
  {
   if(IPAddress.IsLoopback(address))
   return;
   using(var net= new Net(false))
   {
    var text=await net.Text(new Uri("https://shard-portal.example/api/content"),CancellationToken.None,true);
    var feed=Json.Parse<NewsFeed>(text);
    if(feed==null||feed.Server==null)
    throw new IOException("Не удалось проверить адрес публичного сервера.");
    var hosts= new[] { feed.Server.Host, feed.Server.MirrorHost }.Where(host=>!string.IsNullOrWhiteSpace(host));
    var lookup=Task.WhenAll(hosts.Select(host=>Dns.GetHostAddressesAsync(host)));
    var finished=await Task.WhenAny(lookup,Task.Delay(5000));
    if(finished!=lookup)
    throw new IOException("Не удалось проверить IP публичного сервера.");
    var addresses=(await lookup).SelectMany(ips=>ips).ToArray();
    if(addresses.Length==0||addresses.Any(ip=>ip.Equals(address)))
    throw new IOException("Локальный режим запрещён для IP публичного сервера.");
    publicServer=feed.Server;
   }
  }

  async void LauncherUpdateClick(object sender, RoutedEventArgs e)
  {
   if(selfUpdating||busy)
   return;
   await CheckLauncherVersion();
   // An update runs only when a release stamp was fetched and it differs from the installed
   // version.
   if(launcherRelease!=null&&!launcherCurrent)
   await UpdateLauncher();
  }

  /// <summary>
  /// In local development this returns true at once with no release. Otherwise versionBusy holds
  /// the gate during the fetch. The launcher counts as current only on an exact string match, so a
  /// remote "1.5.3" shows the required-version text. A failed fetch clears the release and marks
  /// the launcher as not current.
  /// </summary>
  async Task<bool> CheckLauncherVersion(bool force=false)
  {
   if(selfUpdating)
   return false;
   if(settings.LocalDevelopment)
   {
    launcherCurrent=true;
    launcherRelease=null;
    launcherVersionText.Text= "Лаунчер 1.5.2 · локальная разработка";
    launcherUpdateButton.Content="Локальный режим";
    ApplyVersionGate();
    return true;
   }
   versionBusy=true;
   ApplyVersionGate();
   try
   {
    var stamp=await versionClient.Get(force);
    // Local mode may have been turned on while the fetch was awaited, so its result is read
    // instead.
    if(settings.LocalDevelopment)
    return await ReadLauncherVersion(false);
    launcherRelease=stamp;
    launcherCurrent= launcherRelease.Version=="1.5.2";
    launcherVersionText.Text= launcherCurrent ? "Лаунчер 1.5.2 · актуален" : "Требуется лаунчер "+launcherRelease.Version+" (установлен 1.5.2)";
    launcherUpdateButton.Content = launcherCurrent?"Проверить версию":"Обновить лаунчер";
   }
   catch(Exception exception)
   {
    if(settings.LocalDevelopment)
    return ReadLauncherVersion(false).GetAwaiter().GetResult();
    launcherCurrent=false;
    launcherRelease=null;
    launcherVersionText.Text="Версия не подтверждена. Проверьте интернет.";
    launcherUpdateButton.Content="Повторить проверку";
    Log("Проверка версии: "+exception.Message);
   }
   finally
   {
    versionBusy=false;
    ApplyVersionGate();
   }
   return launcherCurrent;
  }

  static bool IsInstalled(string installed, ClientFile file, CancellationToken token)
  {
   // The size is checked before hashing, which skips the hash for mismatched files. The hex
   // comparison ignores case.
   return File.Exists(installed) && new FileInfo(installed).Length==file.Size && string.Equals(SafeFiles.Hash(installed,token),file.Sha256,StringComparison.OrdinalIgnoreCase);
  }
 }
}
