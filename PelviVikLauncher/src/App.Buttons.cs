/*
 * Button and timer handlers for the launcher window, each handing work to shared methods of the
 * partial App class. Logout clears the stored Discord session and resets the account display, and
 * the process-exit handler polls until the game is gone before switching off game timing, audio
 * and presence.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace SelviRo {
    public partial class App {
        private async void Logout(object sender, RoutedEventArgs e) {
            // Does nothing while either busy flag is set.
            if (busy || loginBusy) return;
            await discord.Logout();
            // The cleared session is written to the settings file before the display is reset.
            settings.DiscordSession = "";
            Json.Write(settingsFile, settings);
            Get<TextBlock>("DiscordStatus").Text = "Discord не подключён. Вход в игру закрыт.";
            Get<TextBox>("Nickname").Text = "После входа через Discord";
            account = null;
            PopulateAccount();
            RefreshPlayer();
        }
        private async void ClaimDailyReward(object sender, RoutedEventArgs e) { await ClaimDailyReward(); }
        private async void ClaimAdmin(object sender, RoutedEventArgs e) { await ClaimAdministrator(); }
        /// <summary>
        /// Install and Verify share Work, passing true and false respectively.
        /// </summary>
        private async void Install(object sender, RoutedEventArgs e) { await Work(true); }
        private async void Verify(object sender, RoutedEventArgs e) { await Work(false); }
        private async void RefreshClick(object sender, RoutedEventArgs e) { await RefreshRemoteState(); }

        private async void AutoRefreshInfo(object sender, EventArgs e) {
            await RefreshConnectionState();
        }

        private void GameProcessExited(object sender, EventArgs e) {
            // The id is captured once, so each tick looks the process up afresh.
            int pid = process.Id;
            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(700);
            timer.Tick += (s, a) => {
                bool exited;
                try {
                    using (var current = Process.GetProcessById(pid)) exited = current.HasExited;
                } catch { exited = true; }
                if (!exited) return;
                timer.Stop();
                gameTimer.Stop();
                audio.GameRunning(false);
                presence.GameRunning(false);
            };
            timer.Start();
        }
    }
}
