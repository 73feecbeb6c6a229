/*
 * Handles the launcher's user actions: claiming a daily reward for a chosen character, switching
 * the graphics mode, saving public or local-development connection settings, checking that a local
 * address is not the public server's, and bringing the launcher up to date. The methods share the
 * busy flags (busy, graphicsBusy, loginBusy, workStarting, selfUpdating), which keep these actions
 * from overlapping. They also share the account, settings and publicServer fields. Each action
 * reports its outcome through Status and Log, and restores the controls it disabled once it
 * finishes.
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
        private async Task ClaimDailyReward()
        {
            // The selected item's Tag is sent as the character key, so an item without a Tag is
            // treated the same as having no selection.
            if (!(Get<ComboBox>("RewardCharacter").SelectedItem is ComboBoxItem characterItem) || characterItem.Tag == null)
            {
                Status("Выберите персонажа для награды.");
                return;
            }
            try
            {
                Get<Button>("ClaimDailyReward").IsEnabled = false;
                var result = await discord.ClaimDailyReward((string)characterItem.Tag, CancellationToken.None);
                Status(result.Claimed ? "Ежедневная награда записана для персонажа." : "Награда за сегодня уже получена.");
                Get<TextBlock>("DailyRewardInfo").Text = result.Claimed ? "Записано: " + Short(result.DailyReward, 160) : "Награда за сегодня уже записана.";
                // The local account copy is updated only when an account is loaded, so the reward
                // panel shows the claim without reloading from the server.
                if (account != null)
                {
                    account.DailyRewardClaimed = true;
                    account.DailyRewardCharacter = (string)characterItem.Content;
                    PopulateAccount();
                }
            }
            catch (Exception ex)
            {
                Status("Награду получить не удалось. Повторите позже.");
                Log("Ежедневная награда: " + ex.Message);
            }
            finally
            {
            // The button state is rebuilt from the account on success and on failure alike. It
            // comes back enabled only for an active subscription with the database available,
            // rewards not managed in game, no claim yet today and at least one character listed.
            Get<Button>("ClaimDailyReward").IsEnabled = account != null && !account.RewardsManagedInGame && !account.DailyRewardClaimed && account.SubscriptionStatus == "Активна" && account.DatabaseAvailable && Get<ComboBox>("RewardCharacter").Items.Count > 0;
            }
        }

        private async void ApplyGraphicsMode()
        {
            await ApplyGraphicsSettings();
        }

        private async Task ApplyGraphicsSettings()
        {
            // An apply request is ignored while any other long operation is running, which
            // prevents two graphics installs or an install during login or update.
            if (busy || graphicsBusy || loginBusy || workStarting || selfUpdating) return;
            var modeBox = Get<ComboBox>("GraphicsMode");
            if (modeBox.SelectedIndex < 0) return;
            // Index 1 selects ReShade, and every other index, including 0, applies the mode
            // without it.
            bool reshade = modeBox.SelectedIndex == 1;
            string root = EffectiveGraphicsRoot();
            graphicsBusy = true;
            SetBusy(true);
            // Cancel is disabled because a graphics install started here cannot be cancelled
            // through it.
            Get<Button>("Cancel").IsEnabled = false;
            modeBox.IsEnabled = false;
            Get<Button>("GraphicsApply").IsEnabled = false;
            Status("Настройка графики…");
            Get<TextBlock>("GraphicsInfo").Text = "Установка графики. Дождитесь завершения.";
            try
            {
                string message = await GraphicsSettings.ApplyAsync(root, reshade);
                Log(message); Status(message); RefreshGraphicsSettings();
                Get<TextBlock>("GraphicsInfo").Text = message;
            }
            catch (Exception exception)
            {
                Log("Графика: " + exception.Message);
                Status(exception.Message);
                Get<TextBlock>("GraphicsInfo").Text = exception.Message;
            }
            finally
            {
                graphicsBusy = false;
                SetBusy(false);
                modeBox.IsEnabled = true;
                // The root is resolved again after the change, and Apply stays disabled while
                // inspection reports a Conflict mode.
                Get<Button>("GraphicsApply").IsEnabled = GraphicsSettings.Inspect(EffectiveGraphicsRoot()).Mode != GraphicsMode.Conflict;
                // A close requested during the install is carried out only now, so the window does
                // not close while files are still being changed.
                if (closing) window.Close();
            }
        }

        private void BindLocalControls(CheckBox localMode, CheckBox localManifest, Grid localClient, Button saveConnection)
        {
            // The manifest option, and the client grid below, follow the local-mode checkbox. The
            // grid is dimmed to 45% opacity when local mode is off.
            Action updateManifestState = delegate { localManifest.IsEnabled = localMode.IsChecked == true; };
            localMode.Checked += delegate { updateManifestState(); };
            localMode.Unchecked += delegate { updateManifestState(); };
            Action updateLocalClientState = delegate
            {
                bool enabled = localMode.IsChecked == true;
                localClient.IsEnabled = enabled;
                localClient.Opacity = enabled ? 1 : 0.45;
            };
            localMode.Checked += delegate { updateLocalClientState(); };
            localMode.Unchecked += delegate { updateLocalClientState(); };
            saveConnection.Click += async (s, e) =>
            {
                if (busy || workStarting || selfUpdating || loginBusy) return;
                bool local = Get<CheckBox>("LocalDevelopment").IsChecked == true;
                try
                {
                    // In public mode only the flag is saved. Clearing launcherCurrent locks the
                    // version gate until the concurrent version and connection checks finish.
                    if (!local)
                    {
                        settings.LocalDevelopment = false;
                        ApplyServerSettings(publicServer);
                        Json.Write(settingsFile, settings);
                        launcherCurrent = false;
                        ApplyVersionGate();
                        Status("Публичный режим сохранён.");
                        await Task.WhenAll(CheckLauncherVersion(), RefreshConnectionState());
                        return;
                    }
                    string path = Get<TextBox>("LocalGamePath").Text.Trim();
                    // Only the local path reaches this point, so the folder must exist here.
                    if (local && !Directory.Exists(path)) throw new IOException("Выберите папку локального клиента Gothic II.");
                    // Links are rejected before GetFullPath, so the stored directory can't point
                    // through a link somewhere else.
                    if (!string.IsNullOrWhiteSpace(path)) { SafeFiles.NoLinks(path); path = Path.GetFullPath(path); }
                    var endpoint = ParseLocalEndpoint(Get<TextBox>("LocalEndpoint").Text);
                    var authUri = new Uri(Get<TextBox>("DevelopmentAuthUrl").Text.Trim());
                    Net.ValidateUrl(authUri, true);
                    if (authUri.AbsolutePath != "/" || authUri.Query != "" || authUri.Fragment != "") throw new InvalidDataException("Укажите корневой адрес авторизации.");
                    if (local) await ValidateDevelopmentAddress(endpoint.Address);
                    settings.LocalEndpoint = endpoint.Address + ":" + endpoint.Port;
                    settings.LocalGameDirectory = path;
                    settings.DevelopmentAuthUrl = authUri.AbsoluteUri;
                    settings.LocalDevelopment = local;
                    settings.LocalManifestEnabled = localManifest.IsChecked == true;
                    config.AllowLocalHttp = true;
                    ApplyServerSettings(publicServer);
                    Json.Write(settingsFile, settings);
                    await CheckLauncherVersion();
                    Status("Подключение сохранено.");
                    await RefreshConnectionState();
                }
                catch (Exception exception)
                {
                    Status(exception.Message);
                    // On any failure the checkbox goes back to the last saved mode, so the UI does
                    // not show an unsaved state.
                    Get<CheckBox>("LocalDevelopment").IsChecked = settings.LocalDevelopment;
                }
            };
            // Runs the initial sync once, because the Checked and Unchecked handlers only fire on
            // later changes.
            updateManifestState();
            updateLocalClientState();
        }

        private async Task ValidateDevelopmentAddress(IPAddress address)
        {
            // Loopback addresses skip the check. Any other address is compared with the public
            // server's resolved IPs.
            if (IPAddress.IsLoopback(address)) return;
            using (var net = new Net(false))
            {
                string json = await net.Text(new Uri("https://news.example/api/content"), CancellationToken.None, true);
                var feed = Json.Parse<NewsFeed>(json);
                if (feed == null || feed.Server == null) throw new IOException("Не удалось проверить адрес публичного сервера.");
                var lookups = new[] { feed.Server.Host, feed.Server.MirrorHost }
                    .Where(host => !string.IsNullOrWhiteSpace(host))
                    .Select(host => Dns.GetHostAddressesAsync(host));
                Task<IPAddress[][]> lookup = Task.WhenAll(lookups);
                // The DNS lookups for the host and mirror host together get 5000 ms. If the delay
                // wins, the check fails instead of waiting longer.
                Task done = await Task.WhenAny(lookup, Task.Delay(5000));
                if (done != lookup) throw new IOException("Не удалось проверить IP публичного сервера.");
                IPAddress[] ips = (await lookup).SelectMany(result => result).ToArray();
                // An empty result also rejects the address, because a match could not be ruled
                // out.
                if (ips.Length == 0 || ips.Any(ip => ip.Equals(address))) throw new IOException("Локальный режим запрещён для IP публичного сервера.");
                // The verified feed server replaces publicServer, so later ApplyServerSettings
                // calls use the freshly fetched host data.
                publicServer = feed.Server;
            }
        }

        private async void EnsureLauncherCurrent()
        {
            // The launcher updates only when a release is known and the version check marked the
            // current build as outdated.
            if (selfUpdating || busy) return;
            await CheckLauncherVersion();
            if (launcherRelease != null && !launcherCurrent) await UpdateLauncher();
        }
    }
}
