/*
 * Runs the launcher's two user actions: checking, updating and starting the game client, and
 * signing in through Discord. Start first confirms the launcher version and the saved settings. It
 * then either validates a local install or fetches a manifest, compares it with the game folder
 * and downloads what is missing, before picking a reachable server and launching. Login drives the
 * Discord sign-in and copies the resulting session into the player fields. The busy, loginBusy,
 * selfUpdating and workStarting flags are checked by both methods, so neither begins while the
 * other or a self-update is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using WinThickness = System.Windows.Thickness;
using WinColor = System.Windows.Media.Color;
using WinControls = System.Windows.Controls;
using WinFileDlg = Microsoft.Win32.OpenFileDialog;

namespace SelviRo {
public partial class App {
  /// <summary>
  /// With play false this only checks files and reports what is missing; with play true it also
  /// downloads missing files and starts the game. workStarting is raised around the version read so
  /// that ApplyVersionGate and the other entry points treat the launcher as occupied before busy is
  /// set.
  /// </summary>
  async Task Start(bool play) {
    if (busy || loginBusy || selfUpdating || workStarting) return; workStarting = true; ApplyVersionGate();
    bool versionOk;
    try { versionOk = await ReadLauncherVersion(false); } finally { workStarting = false; ApplyVersionGate(); }
    if (!versionOk) {
      Status("Обновите лаунчер перед проверкой файлов и запуском игры.");
      return;
    }
    // A Discord session is demanded only for playing when the config requires it; a plain file
    // check goes ahead without one.
    if (play && config.RequireDiscord && discord.Session == null) {
      Page("SettingsPage");
      Status("Для игры войдите через Discord. Вход в игровой аккаунт выполняется в игре.");
      return;
    }
    string dir = settings.LocalDevelopment ? settings.LocalGameDirectory : settings.GameDirectory;
    // The nickname is required only when Discord is off, because with Discord the Discord ID is
    // sent to the game instead.
    if (!Directory.Exists(dir) || (!config.RequireDiscord && string.IsNullOrWhiteSpace(settings.Nickname))) {
      ShowGameSettings();
      Status(settings.LocalDevelopment
        ? "Укажите папку локального клиента и сохраните подключение."
        : "Укажите папку игры и нажмите «Сохранить папку игры».");
      return;
    }
    // Early returns above happen before the token source exists. From here on, the finally
    // disposes it and clears busy on every path, including the returns further down.
    SetBusy(true); cancellation = new CancellationTokenSource(); var ct = cancellation.Token;
    Get<TextBlock>("ProgressPercent").Text = "…";
    Get<TextBlock>("ProgressDetail").Text = "Получение списка файлов";
    Get<TextBlock>("VersionLabel").Text = "Проверка файлов…";
    var progress = new Progress<UpdateProgress>(ShowUpdateProgress);
    try {
      // This is thrown inside the try so the message reaches the general handler, which logs it
      // and opens the log page.
      if (GameLauncher.IsRunning()) throw new InvalidOperationException("Закройте Gothic II перед проверкой, обновлением или запуском.");
      if (settings.LocalDevelopment) {
        // In local development the configured endpoint address is validated instead of fetching
        // the public server address from the news feed.
        await ValidateDevelopmentAddress(ParseLocalEndpoint(settings.LocalEndpoint).Address);
      } else {
        using (var api = new Net(config.AllowLocalHttp)) {
          string newsText = await api.Text(new Uri(config.NewsUrl), ct, true);
          NewsFeed feed = Json.Parse<NewsFeed>(newsText);
          // A missing feed or server entry aborts the run before the game folder is touched.
          if (feed == null || feed.Server == null) throw new IOException("Адрес публичного сервера недоступен.");
          ApplyServerSettings(feed.Server);
        }
      }
      string root = dir;
      // NoLinks is applied to the folder and to the lock path before the lock file is created
      // there.
      SafeFiles.NoLinks(root);
      string updateLock = Path.Combine(root, ".raven-update.lock");
      SafeFiles.NoLinks(updateLock);
      // FileShare.None holds the lock file exclusively for the whole check or update; a second
      // open of it meanwhile fails with an IOException, which the general handler reports.
      using (var processLock = new FileStream(updateLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
      using (var updater = new Updater(config)) {
      // With no manifest URL there is nothing to compare against, so only the existing install is
      // validated and progress is shown as complete.
      if (string.IsNullOrWhiteSpace(config.ManifestUrl)) {
        GameLauncher.ValidateInstall(root);
        Get<ProgressBar>("Progress").Value = 100;
        Get<TextBlock>("ProgressPercent").Text = "100%";
        Get<TextBlock>("ProgressDetail").Text = "Установка G2O найдена · онлайн-манифест не задан";
        Get<TextBlock>("VersionLabel").Text = "G2O установлен";
        Get<TextBlock>("PlayText").Text = "ИГРАТЬ";
        Status("Локальная установка G2O готова к запуску.");
      } else {
        Get<ProgressBar>("Progress").IsIndeterminate = true;
        Status("Получение списка актуальных файлов…");
        var manifest = await updater.Fetch(ct);
        resourceManifestSnapshot = ManifestSnapshot(config.ManifestUrl, manifest);
        var missing = await updater.Check(root, manifest, progress, ct);
        Log("Версия " + manifest.Version + ": проверено " + manifest.Files.Count +
            ", требуется загрузить " + missing.Count + " (" + Size(missing.Sum(x => x.Size)) + ").");
        // A check without play stops here after listing the missing files; the finally still
        // resets the progress bar and the busy state.
        if (missing.Count > 0 && !play) {
          Get<TextBlock>("PlayText").Text = "ОБНОВИТЬ";
          Get<TextBlock>("VersionLabel").Text = "ТРЕБУЕТСЯ  ·  " + Size(missing.Sum(x => x.Size));
          Status("Нужны файлы: " + missing.Count + ". «Обновить» загрузит их и запустит игру.");
          foreach (var file in missing) Log("Нужен файл: " + file.Path);
          return;
        } else if (missing.Count > 0) {
          Get<TextBlock>("PlayText").Text = "ЗАГРУЗКА";
          await updater.Apply(root, manifest, missing, progress, ct);
          // The folder is checked again against the same manifest, and any file still missing
          // fails the run instead of launching a partial client.
          var remaining = await updater.Check(root, manifest, progress, ct);
          if (remaining.Count > 0) throw new IOException("Проверка после обновления не пройдена.");
        }
        Get<ProgressBar>("Progress").Value = 100;
        Get<TextBlock>("ProgressPercent").Text = "100%";
        Get<TextBlock>("ProgressDetail").Text = "Все файлы проверены · версия " + manifest.Version;
        Get<TextBlock>("VersionLabel").Text = "АКТУАЛЕН  ·  " + manifest.Version;
        Get<TextBlock>("PlayText").Text = "ИГРАТЬ";
        Status("Клиент проверен. Версия " + manifest.Version + ".");
      }
      if (play) {
        // The launcher version is read again right before launching, so a change during the file
        // check still blocks the launch.
        if (!await CheckLauncherVersion()) throw new IOException("Версия лаунчера изменилась. Обновите лаунчер.");
        Status("Проверка соединения с сервером…");
        int selected = await ServerStatus.Select(config.ServerHost, config.ServerPort, config.MirrorHost, config.MirrorPort);
        ct.ThrowIfCancellationRequested();
        // Select returns 0 when neither address answers; 1 picks the main server and any other
        // value the mirror.
        if (selected == 0) { Status("Ошибка Соединения"); Log("Ошибка Соединения: оба игровых адреса недоступны."); return; }
        string host = selected == 1 ? config.ServerHost : config.MirrorHost;
        int port = selected == 1 ? config.ServerPort : config.MirrorPort;
        ct.ThrowIfCancellationRequested();
        // Cancel is switched off once a server is chosen, though the token is still passed to the
        // ticket request.
        Get<Button>("Cancel").IsEnabled = false;
        audio.GameRunning(true);
        Status("Запуск Gothic II и G2O…");
        int pid;
        try {
          LaunchTicket ticket = config.RequireDiscord
            ? await discord.Ticket(discord.Session.DiscordId, ct, settings.LocalDevelopment, host, port)
            : null;
          // Without a ticket the saved nickname is sent; with one, the Discord ID and the ticket
          // string are sent instead.
          pid = await GameLauncher.Launch(root, config, ticket == null ? settings.Nickname : ticket.DiscordId,
            ticket == null ? null : ticket.Ticket, host, port);
        } catch {
          // No game was started, so the music is handed back.
          audio.GameRunning(false);
          throw;
        }
        presence.GameRunning(true);
        // Any earlier timer is stopped first so a repeated launch does not leave two timers
        // polling.
        if (gameTimer != null) gameTimer.Stop();
        gameTimer = new DispatcherTimer(); gameTimer.Interval = TimeSpan.FromSeconds(3);
        // Every 3 seconds the game process is looked up by its PID; when it has exited, or the
        // lookup throws because it no longer exists, music and presence are released and the timer
        // stops itself.
        gameTimer.Tick += (s, e) => {
          try {
            using (var p = Process.GetProcessById(pid))
              if (p.HasExited) { audio.GameRunning(false); presence.GameRunning(false); gameTimer.Stop(); }
          } catch { audio.GameRunning(false); presence.GameRunning(false); gameTimer.Stop(); }
        };
        gameTimer.Start();
        Log("G2O запущен, процесс Gothic II: " + pid + ". Подключение к " + host + ":" + port);
        Status("Игра запущена. Подключение к серверу выполняет G2O.");
      }
    }
    }
    catch (OperationCanceledException) {
      Get<TextBlock>("VersionLabel").Text = "Проверка не завершена";
      // A cancelled token means the user pressed Cancel; a cancellation without it is reported as
      // an update server timeout.
      string cancelled = ct.IsCancellationRequested
        ? "Операция остановлена. Докачка сохранена; повторите действие для продолжения."
        : "Сервер обновлений не ответил вовремя. Повторите попытку.";
      Log(cancelled); Status(cancelled);
    }
    catch (Exception ex) {
      Get<TextBlock>("VersionLabel").Text = "Не удалось завершить проверку / запуск";
      Log("Ошибка: " + ex.ToString());
      Status(ex.Message); Page("LogPage");
    }
    finally {
      Get<ProgressBar>("Progress").IsIndeterminate = false;
      // Every completed path sets PlayText to another label, so ЗАГРУЗКА surviving to here means
      // the download was interrupted and the button offers to resume.
      if (Get<TextBlock>("PlayText").Text == "ЗАГРУЗКА") Get<TextBlock>("PlayText").Text = "ПРОДОЛЖИТЬ";
      SetBusy(false);
      cancellation.Dispose(); cancellation = null;
      // A close requested while busy is carried out here, once the work has ended.
      if (closing) window.Close();
    }
  }

  /// <summary>
  /// desktop selects sign-in through the Discord app; otherwise the sign-in URL is opened with
  /// Process.Start, normally in the default browser.
  /// </summary>
  async Task Login(bool desktop) {
    if (loginBusy || busy || selfUpdating || workStarting) return;
    loginBusy = true;
    loginCancellation = new CancellationTokenSource();
    RefreshLoginButtons();
    Get<TextBlock>("DiscordStatus").Text = desktop
      ? "Подтвердите вход в приложении Discord…"
      : "Подтвердите вход в открывшемся браузере…";
    try {
      if (desktop) await discord.LoginDesktop(loginCancellation.Token);
      else await discord.Login(url => Process.Start(url), loginCancellation.Token);
      // On success the session is stored, the Discord ID replaces the nickname field, and the
      // player and account views are refreshed.
      RememberDiscordSession();
      Get<TextBlock>("DiscordStatus").Text = "Discord: " + discord.Session.Username + " · " + discord.Session.DiscordId;
      Get<TextBox>("Nickname").Text = discord.Session.DiscordId;
      RefreshPlayer();
      await RefreshAccount();
      Status("Discord подтверждён. Можно начать игру.");
    }
    catch (OperationCanceledException) { }
    catch (Exception ex) {
      // The UI is touched only while the window is still open; a DiscordDesktopException message
      // is shown as it is, and any other error gets a generic hint.
      if (!windowClosed)
        Get<TextBlock>("DiscordStatus").Text = ex is DiscordDesktopException
          ? ex.Message
          : "Вход не выполнен. Проверьте сервис авторизации и настройки Discord.";
      Log("Discord: вход не выполнен. Проверьте AuthBaseUrl, Client ID/Secret и Redirect URI. Секреты в журнал не записываются.");
    }
    finally {
      loginBusy = false;
      if (!windowClosed) RefreshLoginButtons();
      // The token source is disposed and cleared on every path, so the next Login starts with a
      // fresh one.
      loginCancellation.Dispose(); loginCancellation = null;
    }
  }
}}
