/*
 * Tests the launcher's self-update: the release manifests built by Stand.Release, their validation
 * in both the launcher and the separately built updater (reached through the Staged alias), staged
 * install with backup, rollback and restart, and downloads that fall back to mirrors. The launcher
 * side validates a release and downloads it into a stage folder, and the updater side installs
 * from the stage over the target and restarts the launcher. Files written by Stand.Release contain
 * their name and version, as the content asserts show.
 */
extern alias updater;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Staged = updater::SelviRo;

namespace SelviRo.Tests
{
    public class LauncherReleaseTests
    {
        // The updater installs a staged release over an older launcher, keeps a backup and restarts it.
        [Fact]
        public void UpdaterInstallsStagedReleaseAndRestartsLauncher()
        {
            string target = Stand.Folder(), stage = Stand.Folder();
            // The target starts as an installed 1.5.1 release.
            Stand.Release(target, "1.5.1");
            // The staged launcher is a shell script that writes a "restarted" file into its
            // working directory; finding it in the target shows the updater restarted the launcher
            // there.
            var manifest = Stand.Release(stage, "1.5.2", content: name => name == "PelviVikLauncher.exe" ? Encoding.ASCII.GetBytes("#!/bin/sh\necho restarted > restarted\n") : null);
            Json.Write(Path.Combine(stage, "release.json"), manifest);
            // The execute bit is needed for the script to run when it is started as the launcher.
            Process.Start("chmod", "+x \"" + Path.Combine(stage, "PelviVikLauncher.exe") + "\"").WaitForExit();

            // The updater runs under mono with the target, the stage and a third number as
            // arguments.
            var run = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelviVikUpdater.exe") + "\" \"" + target + "\" \"" + stage + "\" 999999") { UseShellExecute = false });
            Assert.True(run.WaitForExit(60000));
            Assert.Equal(0, run.ExitCode);
            // CheckStaged against the target confirms that the staged 1.5.2 files are now
            // installed there.
            LauncherRelease.CheckStaged(target, manifest);
            // The replaced 1.5.1 launcher is kept in the stage's backup folder.
            Assert.Equal("PelviVikLauncher.exe 1.5.1", File.ReadAllText(Path.Combine(stage, "backup", "PelviVikLauncher.exe")));
            // The restart happens after the updater exits, so the test polls for up to 50 × 100 ms
            // = 5 seconds.
            for (int wait = 0; wait < 50 && !File.Exists(Path.Combine(target, "restarted")); wait++) Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(target, "restarted")));
        }

        [Fact]
        public void FailedInstallRollsBackAndKeepsBackup()
        {
            string target = Stand.Folder(), stage = Stand.Folder();
            Stand.Release(target, "1.5.1");
            // With click.mp3 absent before the install, the rollback must not create it, as
            // checked at the end.
            File.Delete(Path.Combine(target, "assets", "click.mp3"));
            // A folder where a file belongs makes the copy fail halfway through the list.
            File.Delete(Path.Combine(target, "README.txt"));
            Directory.CreateDirectory(Path.Combine(target, "README.txt"));
            // Serialising and parsing again turns the launcher's manifest into the updater
            // assembly's type.
            var manifest = Staged.Json.Parse<Staged.ReleaseManifest>(Stand.Serialize(Stand.Release(stage, "1.5.2")));

            var error = Assert.Throws<IOException>(() => Staged.LauncherRelease.Install(stage, target, manifest));
            // The error names the backup folder, so the backup is still there after a failed
            // install.
            Assert.Contains(Path.Combine(stage, "backup"), error.Message);
            // The files overwritten before the failure are restored to their 1.5.1 contents.
            Assert.Equal("PelviVikLauncher.exe 1.5.1", File.ReadAllText(Path.Combine(target, "PelviVikLauncher.exe")));
            Assert.Equal("launcher.json 1.5.1", File.ReadAllText(Path.Combine(target, "launcher.json")));
            Assert.False(File.Exists(Path.Combine(target, "assets", "click.mp3")));
        }

        // Both parts validate the same manifest: the launcher before downloading, the updater before installing.
        [Fact]
        public void BothPartsAcceptTheSameRelease()
        {
            // The main release URL and both mirror URLs must be accepted by each side.
            foreach (string baseUrl in new[] { "https://updates.example/releases/1.5.2/", LauncherRelease.MirrorBaseUrl("1.5.2"), LauncherRelease.BackupMirrorBaseUrl("1.5.2") })
            {
                var manifest = Stand.Release(null, "1.5.2", baseUrl);
                LauncherRelease.Validate(manifest);
                Staged.LauncherRelease.Validate(Staged.Json.Parse<Staged.ReleaseManifest>(Stand.Serialize(manifest)));
            }
            // Both assemblies must list the same set of launcher files, otherwise one side could
            // accept a release the other refuses.
            Assert.Equal(LauncherRelease.Files, Staged.LauncherRelease.Files);
        }

        // The version check falls back from a failing main endpoint to a mirror.
        [Fact]
        public async Task VersionClientFallsBackToMirror()
        {
            var asked = new List<string>();
            string json = Stand.Serialize(Stand.Release(null, "1.5.2"));
            // The fetch delegate records which hosts were asked and fails only for the main host.
            var client = new LauncherVersionClient((uri, token) =>
            {
                lock (asked) asked.Add(uri.Host);
                if (uri.Host == "updates.example") throw new HttpRequestException("down");
                return Task.FromResult(json);
            }, TimeSpan.FromSeconds(5));
            var release = await client.Get(true);
            Assert.Equal("1.5.2", release.Version);
            // The main host is tried first, then the mirror, and nothing more once the mirror
            // answers.
            Assert.Equal(new[] { "updates.example", "mirror.example" }, asked);
        }

        [Fact]
        public void ValidateRefusesBadReleases()
        {
            // Refused releases: one with a file removed, one with a file renamed to an unknown
            // name, one whose base URL is on a foreign host, and one with five files of 30 MiB
            // each.
            var fewer = Stand.Release(null, "1.5.2");
            fewer.Files.RemoveAt(3);
            var unknown = Stand.Release(null, "1.5.2");
            unknown.Files[3].Path = "evil.dll";
            var foreign = Stand.Release(null, "1.5.2", "https://evil.example/releases/1.5.2/");
            var large = Stand.Release(null, "1.5.2");
            foreach (var file in large.Files.Take(5)) file.Size = 30L * 1024 * 1024;
            foreach (var manifest in new[] { fewer, unknown, foreign, large })
                Assert.Throws<IOException>(() => LauncherRelease.Validate(manifest));
        }

        // A download moves past a corrupt source to the next one and fails only when all fail.
        [Fact]
        public async Task DownloadFileMovesPastCorruptSource()
        {
            var manifest = Stand.Release(null, "1.5.2");
            var file = manifest.Files.First(f => f.Path == "launcher.json");
            string path = Path.Combine(Stand.Folder(), "launcher.json");
            var tried = new List<string>();
            // The downloader writes a corrupt body on its first call and the expected one
            // afterwards, so success depends on moving to the next source.
            await LauncherRelease.DownloadFile(manifest, file, path, CancellationToken.None, (uri, destination, token) =>
            {
                tried.Add(uri.Host);
                File.WriteAllText(destination, tried.Count == 1 ? "corrupt" : "launcher.json 1.5.2");
                return Task.CompletedTask;
            });
            // The corrupt download from the main host is dropped and the mirror's copy is kept.
            Assert.Equal(new[] { "updates.example", "mirror.example" }, tried);
            Assert.Equal("launcher.json 1.5.2", File.ReadAllText(path));

            File.Delete(path);
            // When every source gives a corrupt body, DownloadFile throws.
            await Assert.ThrowsAsync<IOException>(() => LauncherRelease.DownloadFile(manifest, file, path, CancellationToken.None, (uri, destination, token) =>
            {
                File.WriteAllText(destination, "corrupt");
                return Task.CompletedTask;
            }));
            // A failed download leaves no file at the destination.
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void CheckStagedRefusesVersionMismatch()
        {
            string stage = Stand.Folder();
            // The stage holds 1.5.1 files, while the manifest claims 1.5.2 with a matching base
            // URL.
            var manifest = Stand.Release(stage, "1.5.1");
            manifest.Version = "1.5.2";
            manifest.BaseUrl = "https://updates.example/releases/1.5.2/";
            var error = Assert.Throws<IOException>(() => LauncherRelease.CheckStaged(stage, manifest));
            // The message points to the version found inside the update, not to a hash or size
            // mismatch.
            Assert.Contains("Версия внутри обновления", error.Message);
        }
    }
}
