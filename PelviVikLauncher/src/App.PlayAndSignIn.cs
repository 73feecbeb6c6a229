/*
 * Runs the launcher's two user actions: checking, updating and starting the game client, and
 * signing in through Discord. Both methods return at once while any of the shared flags busy,
 * loginBusy, selfUpdating or workStarting is set, and each clears its own flag and cancellation
 * source in a finally block. Work confirms the launcher version, settings and server address, then
 * holds an exclusive lock file while it fetches a manifest and checks and downloads missing files.
 * On play it picks a reachable endpoint, launches the game and polls the process. SignIn runs a
 * desktop or browser Discord login and refreshes the account display.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace SelviRo
{
 public partial class App
 {
  async Task Work(bool play)
  {
   // Returning silently here keeps overlapping clicks from starting a second check or login.
   if (busy || loginBusy || selfUpdating || workStarting) return;
   // workStarting covers the awaited launcher version read, which happens before SetBusy; the
   // finally clears it even if the read throws.
   workStarting = true;
   ApplyVersionGate();
   bool launcherReady;
   try {launcherReady=await ReadLauncherVersion(false);} finally {workStarting=false;ApplyVersionGate();}
   if (!launcherReady) {Status("Обновите лаунчер перед проверкой файлов и запуском игры.");return;}
   // A Discord session is needed only for playing with RequireDiscord; a check-only run goes on
   // without one.
   if(play&&config.RequireDiscord&&discord.Session==null){Page("SettingsPage");Status("Для игры войдите через Discord. Вход в игровой аккаунт выполняется в игре.");return;}
   // A nickname is demanded only when Discord is not required, because otherwise the Discord id is
   // passed as the player name at launch.
   string dir=settings.LocalDevelopment?settings.LocalGameDirectory:settings.GameDirectory; if(!Directory.Exists(dir)||(!config.RequireDiscord&&string.IsNullOrWhiteSpace(settings.Nickname))){ShowGameSettings();Status(settings.LocalDevelopment?"Укажите папку локального клиента и сохраните подключение.":"Укажите папку игры и нажмите «Сохранить папку игры».");return;}
   // Each run gets a fresh cancellation source, which the finally disposes. Progress reports go to
   // ShowUpdateProgress.
   SetBusy(true); cancellation=new CancellationTokenSource(); var token=cancellation.Token; Get<TextBlock>("ProgressPercent").Text="…"; Get<TextBlock>("ProgressDetail").Text="Получение списка файлов"; Get<TextBlock>("VersionLabel").Text="Проверка файлов…"; var p=new Progress<UpdateProgress>(ShowUpdateProgress);
   try {
    if(GameLauncher.IsRunning())throw new InvalidOperationException("Закройте Gothic II перед проверкой, обновлением или запуском.");
    // Local mode only validates the configured endpoint's address. Otherwise the news feed must
    // supply server settings, and a feed without them ends the run before any file is touched.
    if(settings.LocalDevelopment){var ep=ParseLocalEndpoint(settings.LocalEndpoint);await ValidateDevelopmentAddress(ep.Address);}
    else {using(var net=new Net(config.AllowLocalHttp)){var news=Json.Parse<NewsFeed>(await net.Text(new Uri(config.NewsUrl),token,true));if(news==null||news.Server==null)throw new IOException("Адрес публичного сервера недоступен.");ApplyServerSettings(news.Server);}}
    // FileShare.None makes a second opener of the same folder's lock fail while this run holds it.
    // The lock is released when the using block ends.
    SafeFiles.NoLinks(dir);string lockPath=System.IO.Path.Combine(dir,".raven-update.lock");SafeFiles.NoLinks(lockPath);
    using(var lockStream=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
    using(var updater=new Updater(config)) {
     // With no manifest URL the install is only validated and reported ready, and nothing is
     // downloaded.
     if(string.IsNullOrWhiteSpace(config.ManifestUrl)) {
      GameLauncher.ValidateInstall(dir);
      Get<ProgressBar>("Progress").Value=100;Get<TextBlock>("ProgressPercent").Text="100%";Get<TextBlock>("ProgressDetail").Text="Установка G2O найдена · онлайн-манифест не задан";
      Get<TextBlock>("VersionLabel").Text="G2O установлен";Get<TextBlock>("PlayText").Text="ИГРАТЬ";Status("Локальная установка G2O готова к запуску.");
     } else {
      Get<ProgressBar>("Progress").IsIndeterminate=true;Status("Получение списка актуальных файлов…");
      var manifest=await updater.Fetch(token);Get<ProgressBar>("Progress").IsIndeterminate=false;
      resourceManifestSnapshot=ManifestSnapshot(config.ManifestUrl,manifest);
      List<ClientFile> missing=await updater.Check(dir,manifest,p,token);
      Log($"Версия {manifest.Version}: проверено {manifest.Files.Count}, требуется загрузить {missing.Count} ({Size(missing.Sum(f=>f.Size))}).");
      // A check-only run reports what is missing and returns without downloading. Only a play run
      // reaches Apply.
      if(missing.Count>0&&!play) {
       Get<TextBlock>("PlayText").Text="ОБНОВИТЬ";Get<TextBlock>("VersionLabel").Text="ТРЕБУЕТСЯ  ·  "+Size(missing.Sum(f=>f.Size));
       Status("Нужны файлы: "+missing.Count+". «Обновить» загрузит их и запустит игру.");
       foreach(var f in missing)Log("Нужен файл: "+f.Path);
       return;
      }
      if(missing.Count>0) {
       Get<TextBlock>("PlayText").Text="ЗАГРУЗКА";await updater.Apply(dir,manifest,missing,p,token);
       // A second check after Apply fails the run if any file is still missing, so a partial
       // client is never launched.
       var left=await updater.Check(dir,manifest,p,token);if(left.Count>0)throw new IOException("Проверка после обновления не пройдена.");
      }
      Get<ProgressBar>("Progress").Value=100;Get<TextBlock>("ProgressPercent").Text="100%";Get<TextBlock>("ProgressDetail").Text="Все файлы проверены · версия "+manifest.Version;
      Get<TextBlock>("VersionLabel").Text="АКТУАЛЕН  ·  "+manifest.Version;Get<TextBlock>("PlayText").Text="ИГРАТЬ";Status("Клиент проверен. Версия "+manifest.Version+".");
     }
     if(play){
      // The launcher version is checked again once files are in place. A false result is turned
      // into an exception for the general handler.
      if(!await CheckLauncherVersion())throw new IOException("Версия лаунчера изменилась. Обновите лаунчер.");
      Status("Проверка соединения с сервером…");
      // Select returns 0 when neither address answers and 1 for the main server. As the next line
      // maps it, any other value selects the mirror.
      var endpoint=await ServerStatus.Select(config.ServerHost,config.ServerPort,config.MirrorHost,config.MirrorPort);token.ThrowIfCancellationRequested();
      if(endpoint==0){Status("Ошибка Соединения");Log("Ошибка Соединения: оба игровых адреса недоступны.");return;}
      string connectHost=endpoint==1?config.ServerHost:config.MirrorHost;int connectPort=endpoint==1?config.ServerPort:config.MirrorPort;token.ThrowIfCancellationRequested();
      // Cancel is disabled from here on, so the launch steps below cannot be interrupted from the
      // UI.
      Get<Button>("Cancel").IsEnabled=false;audio.GameRunning(true);Status("Запуск Gothic II и G2O…");
      // A failed ticket request or start hands the music back, since no game is running.
      int pid;try{var ticket=config.RequireDiscord?await discord.Ticket(discord.Session.DiscordId,token,settings.LocalDevelopment,connectHost,connectPort):null;
      // Without a ticket, the nickname is passed with a null ticket. With one, the ticket's
      // Discord id is used as the name.
      pid=await GameLauncher.Launch(dir,config,ticket==null?settings.Nickname:ticket.DiscordId,ticket==null?null:ticket.Ticket,connectHost,connectPort);}catch{audio.GameRunning(false);throw;}presence.GameRunning(true);
      // Any earlier poll timer is stopped before it is replaced, so only one timer watches a
      // process.
      if(gameTimer!=null)gameTimer.Stop();gameTimer=new DispatcherTimer();gameTimer.Interval=TimeSpan.FromSeconds(3);
      // Every three seconds the timer looks up the process. If it has exited, or GetProcessById
      // throws because it is gone, music and presence are released and the timer stops.
      gameTimer.Tick+=(_,__)=>{try{using(var running=Process.GetProcessById(pid))if(running.HasExited){gameTimer.Stop();audio.GameRunning(false);presence.GameRunning(false);Status("Сеанс игры завершён.");RefreshLoginButtons();}}catch{gameTimer.Stop();audio.GameRunning(false);presence.GameRunning(false);Status("Сеанс игры завершён.");}};
      gameTimer.Start();Log("G2O запущен, процесс Gothic II: "+pid+". Подключение к "+connectHost+":"+connectPort);Status("Игра запущена. Подключение к серверу выполняет G2O.");
     }
    }
   } catch(OperationCanceledException) {
    Get<TextBlock>("VersionLabel").Text="Проверка не завершена";
    // An OperationCanceledException on a token that was not cancelled is reported as the update
    // server timing out.
    string reason=token.IsCancellationRequested?"Операция остановлена. Докачка сохранена; повторите действие для продолжения.":"Сервер обновлений не ответил вовремя. Повторите попытку.";
    Log(reason);Status(reason);
   } catch(Exception e) {Get<TextBlock>("VersionLabel").Text="Не удалось завершить проверку / запуск";Log("Ошибка: "+e);Status(e.Message);Page("LogPage");}
   finally{
    // A run stopped mid-download relabels the button to continue. If closing was requested during
    // the run, the window is closed now that the work is done.
    Get<ProgressBar>("Progress").IsIndeterminate=false;if(Get<TextBlock>("PlayText").Text=="ЗАГРУЗКА")Get<TextBlock>("PlayText").Text="ПРОДОЛЖИТЬ";SetBusy(false);cancellation.Dispose();cancellation=null;if(closing)window.Close();
   }
  }

  async Task SignIn(bool desktop)
  {
   if(loginBusy||busy||selfUpdating||workStarting)return;
   // The flag and cancellation source are set before the buttons refresh, so the refresh already
   // sees a login in progress.
   loginBusy=true;loginCancellation=new CancellationTokenSource();RefreshLoginButtons();
   Get<TextBlock>("DiscordStatus").Text=desktop?"Подтвердите вход в приложении Discord…":"Подтвердите вход в открывшемся браузере…";
   // A successful login remembers the session, writes the Discord id into the Nickname box and
   // refreshes the player and account. A cancelled login is ignored silently. Other errors show
   // the message of a DiscordDesktopException or else a generic one, and UI updates are skipped
   // once the window has closed.
   try{if(desktop)await discord.LoginDesktop(loginCancellation.Token);else await discord.Login(url=>Process.Start(url),loginCancellation.Token);RememberDiscordSession();Get<TextBlock>("DiscordStatus").Text="Discord: "+discord.Session.Username+" · "+discord.Session.DiscordId;Get<TextBox>("Nickname").Text=discord.Session.DiscordId;RefreshPlayer();await RefreshAccount();Status("Discord подтверждён. Можно начать игру.");}
   catch(OperationCanceledException){}
   catch(Exception e){if(!windowClosed)Get<TextBlock>("DiscordStatus").Text=e is DiscordDesktopException?e.Message:"Вход не выполнен. Проверьте сервис авторизации и настройки Discord.";Log("Discord: вход не выполнен. Проверьте AuthBaseUrl, Client ID/Secret и Redirect URI. Секреты в журнал не записываются.");}
   finally{loginBusy=false;if(!windowClosed)RefreshLoginButtons();loginCancellation.Dispose();loginCancellation=null;}
  }
 }
}
