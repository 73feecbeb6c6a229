/*
 * Checks the launcher's settings and related outputs: the shipped launcher.json and version lock,
 * LauncherConfig validation and manifest URL selection, the Discord presence activity and its
 * playtime text, and the embedded ReShade graphics package together with the graphics mode read
 * back from a client folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SelviRo.Tests
{
    public class SettingsTests
    {
        // The shipped launcher.json is a valid configuration pointing at this machine.
        [Fact]
        public void ShippedConfigIsValid()
        {
            // launcher.json is read from the test output folder, where it is shipped next to the
            // binaries.
            var config = Json.Read<LauncherConfig>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json"));
            config.Validate();
            // The manifest, news and auth URLs must all point to loopback.
            Assert.True(new Uri(config.ManifestUrl).IsLoopback && new Uri(config.NewsUrl).IsLoopback && new Uri(config.AuthBaseUrl).IsLoopback);
            var pinned = Json.Read<G2OVersionLock>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "g2o-version.lock.json"));
            // The lock file's version must equal the version compiled into GameLauncher.
            Assert.Equal(GameLauncher.PinnedVersion, pinned.Version);
        }

        // The connection settings rules.
        [Fact]
        public void ConfigValidateAndManifestSelection()
        {
            // A loopback http manifest is valid only because AllowLocalHttp is set.
            new LauncherConfig { ManifestUrl = "http://127.0.0.1:8094/manifest.json", AllowLocalHttp = true }.Validate();
            // Refused settings: a host that includes a port, port 0, a host with a space, http to
            // a non-loopback host even with AllowLocalHttp, loopback http without the flag, a
            // 10-second news refresh, and a three-letter language code.
            foreach (var config in new[] {
                new LauncherConfig { ServerHost = "127.0.0.1:20003" }, new LauncherConfig { ServerPort = 0 },
                new LauncherConfig { MirrorHost = "bad host" }, new LauncherConfig { ManifestUrl = "http://updates.example/m.json", AllowLocalHttp = true },
                new LauncherConfig { ManifestUrl = "http://127.0.0.1/m.json" }, new LauncherConfig { NewsRefreshSeconds = 10 }, new LauncherConfig { Language = "rus" } })
                Assert.Throws<InvalidDataException>(() => config.Validate());
            // A null override keeps the configured URL.
            Assert.Equal("https://a.example/m.json", LauncherConfig.SelectManifestUrl("https://a.example/m.json", null));
            // A non-empty override replaces the configured URL and is trimmed first.
            Assert.Equal("https://b.example/m.json", LauncherConfig.SelectManifestUrl("https://a.example/m.json", " https://b.example/m.json "));
            Assert.Equal("", LauncherConfig.SelectManifestUrl("https://a.example/m.json", ""));
        }

        // The Discord activity shown for the launcher and for a game in progress.
        [Fact]
        public void PresenceActivityAndPlaytime()
        {
            var idle = (Dictionary<string, object>)DiscordPresence.Activity(false, 0);
            Assert.Equal("В лаунчере · Подготовка к игре", idle["state"]);
            // Passing true with a start time adds timestamps to the activity.
            Assert.True(((Dictionary<string, object>)DiscordPresence.Activity(true, 1000)).ContainsKey("timestamps"));
            // In game, the total playtime replaces the elapsed timer. 1500 minutes = 1440 + 60 is
            // one day and one hour, which gives "01 : 01", and the activity key "rat" is shown by
            // its Russian display name.
            var online = (Dictionary<string, object>)DiscordPresence.Activity(false, 1000, new GamePresence { InGame = true, PlayMinutes = 1500, Activity = "rat" });
            Assert.Equal("Всего в игре: 01 : 01 (сутки : часы)", online["details"]);
            Assert.Equal("Играет в Рать", online["state"]);
            Assert.False(online.ContainsKey("timestamps"));
            // Negative playtime is shown as zero.
            Assert.Equal("00 : 00", DiscordPresence.FormatPlaytime(-120));
            // 263 × 60 + 59 minutes is 263 hours and 59 minutes; 263 = 10 × 24 + 23 gives "10 :
            // 23", and the leftover minutes are dropped.
            Assert.Equal("10 : 23", DiscordPresence.FormatPlaytime(263 * 60 + 59));
        }

        /// <summary>
        /// A minimal client folder: the game executable, ddraw.dll and a GD3D11 folder, without
        /// dxgi.dll.
        /// </summary>
        static string Client()
        {
            string root = Stand.Folder();
            Stand.Write(root, "System/Gothic2.exe", new byte[1]);
            Stand.Write(root, "System/ddraw.dll", new byte[1]);
            Directory.CreateDirectory(Path.Combine(root, "System", "GD3D11"));
            return root;
        }

        // The embedded package extracts in the installer's layout, and the client's mode is read from its files.
        [Fact]
        public void ExtractPackageAndInspect()
        {
            // The package is extracted to a new folder, which the finally block removes with
            // everything in it.
            string package = GraphicsSettings.ExtractPackage();
            try
            {
                foreach (string file in new[] { "Install-GothicReShade.ps1", "payload/ReShade.ini", "payload/DivineShard.ini", "payload/DivineShard.fx",
                    "runtime/ReShade32.dll", "runtime/runtime-manifest.json", "runtime/LICENSE.txt" })
                    Assert.True(File.Exists(Path.Combine(package, file)), file);
                string runtime = Path.Combine(package, "runtime", "ReShade32.dll");
                // The extracted runtime must match the hash manifest embedded in the launcher.
                Assert.True(GraphicsRuntimeManifest.LoadEmbedded().Matches(runtime, System.Threading.CancellationToken.None));

                string client = Client();
                // Without dxgi.dll the client is in standard mode.
                Assert.Equal(GraphicsMode.Standard, GraphicsSettings.Inspect(client).Mode);
                // Installing the packaged runtime as dxgi.dll switches the mode to ReShade, and
                // since it is the current runtime no upgrade is needed.
                File.Copy(runtime, Path.Combine(client, "System", "dxgi.dll"));
                var installed = GraphicsSettings.Inspect(client);
                Assert.Equal(GraphicsMode.ReShade, installed.Mode);
                Assert.False(installed.NeedsUpgrade);
                string other = Client();
                // A d3d11.dll next to the client's files is reported as a conflict.
                Stand.Write(other, "System/d3d11.dll", new byte[1]);
                Assert.Equal(GraphicsMode.Conflict, GraphicsSettings.Inspect(other).Mode);

                string foreign = Client();
                Stand.Write(foreign, "System/dxgi.dll", new byte[] { 1, 2, 3 });
                Assert.Equal(GraphicsMode.Conflict, GraphicsSettings.Inspect(foreign).Mode);
                Directory.Delete(Path.Combine(foreign, "System", "GD3D11"));
                Assert.Equal(GraphicsMode.Conflict, GraphicsSettings.Inspect(foreign).Mode);
            }
            finally { Directory.Delete(package, true); }
        }
    }
}
