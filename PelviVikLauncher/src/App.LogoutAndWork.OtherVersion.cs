/*
 * Signs the user out of Discord and runs the update-then-launch flow. Work first refreshes remote
 * state. It then either remounts discs already staged under game/.remount when the dirty flag is
 * set, or runs the Updater to fetch files and the startup executable; only the Updater path can
 * set a launch path. playCts holds the cancellation source while the update runs and is disposed
 * in the finally block. When a launch is requested, the game process is watched by a one-second
 * DispatcherTimer and an Exited handler that turns exit codes into messages and, on other exits,
 * applies the match result and refreshes ratings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WinForms = System.Windows.Forms;

namespace SelviRo;

public partial class App
{
    /// <summary>
    /// Ignored while an update or login is running; otherwise clears the stored session, writes
    /// settings to disk and resets the account and player views to the signed-out state.
    /// </summary>
    async void Logout()
    {
        if (busy || loginBusy) return;
        await discord.Logout();
        settings.DiscordSession = "";
        Json.Write(settingsFile, settings);
        Get<TextBlock>("DiscordStatus").Text = "Discord не подключён. Вход в игру закрыт.";
        Get<TextBox>("Nickname").Text = "После входа через Discord";
        account = null;
        PopulateAccount();
        RefreshPlayer();
    }
    async Task Work(bool play)
    {
        string? start = null;
        SetBusy(true);
        try
        {
            await RefreshRemoteState();
            // An update is needed when files were flagged dirty or Verify reports a mismatch.
            bool update = dirty || !(await Updater.Verify(files, game, bin));
            // The source is kept in playCts for the length of this run; its token goes to every
            // mount and download below.
            CancellationToken cancel = (playCts = new CancellationTokenSource()).Token;
            SetStage(update ? "Обновляем файлы…" : "Запускаем игру…");
            bool start2 = false;
            if (dirty)
            {
                // Монтируем СВЕЖИЕ файлы через БУФЕР (game/.remount): сразу после игры диски
                // внутренностей ещё заняты, прямой монтаж на game → ERROR_BUSY (Win32 32).
                string remount = Path.Combine(game, ".remount");
                DiscUpdater remounter = new(remount);
                foreach (string disc in DiscUpdater.Files)
                {
                    string inner = Path.Combine(remount, disc);
                    string finished = Path.Combine(inner, "InstallSucceeded.file");
                    string expected = Updater.Hash(finished);
                    // A disc is remounted only when its completion marker exists and its hash
                    // matches Getversion; an empty hash counts as not installed, so half-installed
                    // discs are skipped.
                    if (!File.Exists(finished) || expected == "" || expected != Getversion(disc)) continue;
                    FileInfo previous = new(inner);
                    // A non-empty previous copy is mounted first so its handle can be unmounted
                    // once the fresh mount has finished.
                    Mnt? old = previous.Exists && previous.Length > 0 ? remounter.Mount(disc) : null;
                    await remounter.Mount(disc, Progress(), cancel);
                    if (old != null) remounter.Unmount(disc, old);
                    if (File.Exists(Path.Combine(inner, "InstallSucceeded.file"))) Installf(disc);
                }
                dirty = false;
                Directory.Delete(remount, true);
                Get<TextBlock>("Version").Text = Version;
                Error("");
                // Returns without setting start, so this path never launches the game even when
                // play is true; the finally block still clears the busy state.
                return;
            }

            Updater updater = new(new Net(), game);
            Progress<UpdateProgress> progress = Progress();
            // A false result means the game files could not be taken, which the message attributes
            // to a running game.
            if (!await updater.Start(bin, progress, cancel))
            {
                Error("Файлы игры заблокированы. Закройте игру и нажмите ИГРАТЬ снова.");
                return;
            }
            start = Path.Combine(game, bin, updater.Exe);
            start2 = File.Exists(start);
            // start2 accumulates with |=, so an existing executable or any one successful download
            // is enough. Example: exe missing, startup download fails, dll download succeeds, so
            // start2 is true.
            start2 |= await updater.Download(bin, startup, progress, cancel);
            start2 |= await updater.Download(bin, dll, progress, cancel);
            if (!start2)
            {
                Error("Не скачался startup.exe. Нажмите ИГРАТЬ ещё раз после восстановления интернета.");
                return;
            }

            // Only a Changed result finishes the update and keeps the launch path; any other
            // result clears start, so no launch follows.
            Updater.StartupResult fixedStartup = Updater.FixStartup(game, true);
            if (fixedStartup == Updater.StartupResult.Changed)
            {
                await updater.Finish();
            }
            else start = null;
            await RefreshConnectionState();
        }
        catch (Exception x)
        {
            // Cancellation gets its own message, returns to the Играть tab and saves state; other
            // exceptions are shown and execution continues, so a launch can still follow if start
            // was already set.
            if (x is OperationCanceledException)
            {
                SetBusy(false);
                Error("Обновление остановлено. Игра не запускалась.");
                Get<ContentControl>("Tabs").Content = Tab("Играть");
                SaveState();
                return;
            }
            Error(Trouble.Show(x));
        }
        finally
        {
            SetBusy(false);
            playCts?.Dispose();
            playCts = null;
        }
        if (!play || start == null)
        {
            SetStage("Готов к входу");
            return;
        }

        try
        {
            Process game = Process.Start(start);
            // The 250 ms wait and Refresh let an immediate crash report its exit code instead of
            // showing the game as running.
            await Task.Delay(250);
            game.Refresh();
            if (game.HasExited)
            {
                Error("Не удалось запустить игру. Код: " + game.ExitCode + ".");
            }
            else
            {
                Error("");
                SetStage("Игра запущена");
                // Live gets a 90-minute window, other servers 15 minutes.
                playedUntil = DateTime.Now.AddMinutes(server == Live ? 90 : 15);
                gameTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                int pid = game.Id;
                // The id is looked up again on each tick; a failed lookup counts as the game
                // having ended, which stops the timer and tells audio and presence.
                gameTimer.Tick += (s, e) =>
                {
                    bool gone;
                    try { using var running = Process.GetProcessById(pid); gone = running.HasExited; } catch { gone = true; }
                    if (gone) { gameTimer.Stop(); audio.GameRunning(false); presence.GameRunning(false); }
                };
                gameTimer.Tick += OnTick;
                gameTimer.Start();
                audio.GameRunning(true);
                presence.GameRunning(true);
                // Exited fires only with this set.
                game.EnableRaisingEvents = true;
                async void exited(object? s, EventArgs e)
                {
                    // Exit codes 2 and 3 are reported without applying the match result.
                    if (game.ExitCode == 2)
                    {
                        Error("Срок доступа истёк. Получи свежий доступ на странице входа.");
                        SetStage("Нужен свежий доступ");
                        return;
                    }
                    if (game.ExitCode == 3)
                    {
                        Error("Сервер сменил версию боя. Обновись в лаунчере, затем снова получи доступ и войди. Матч уже засчитан.");
                        SetStage("Нужно обновление для нового сервера");
                        return;
                    }
                    SetStage("Проверяем матч…");
                    try
                    {
                        await UiPartyResult.Apply(game);
                        Error("");
                        SetStage("Обновляем рейтинг…");
                        await RefreshRemoteState();
                        SetStage("Готово");
                    }
                    catch (Exception x)
                    {
                        Error(Trouble.Show(x));
                        SetStage("Не удалось обновить данные");
                    }
                }
                game.Exited += exited;
                // Covers a process that ended before the handler was attached.
                bool alreadyExited = game.HasExited;
                if (alreadyExited) exited(game, EventArgs.Empty);
            }
        }
        catch (Exception x) { Error(Trouble.Show(x)); }
    }
}
