/*
 * Runs the game-file updater against a local hosting server and follows it from fetching the
 * manifest to checking a target folder for missing or changed files and applying downloads with
 * resume, retry and cancellation. Each test builds its own source and target folders through
 * Stand, and Client points an Updater at the host's manifest. The extern alias loads the
 * separately built updater assembly, so one test can run that assembly's Updater against the same
 * host. Also covered are the path and manifest checks that guard installs, game argument building,
 * and the PE header check on the pinned binaries.
 */
extern alias updater;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Copy = updater::SelviRo;

namespace SelviRo.Tests
{
    public class GameFilesTests
    {
        /// <summary>
        /// Plain HTTP is accepted only because AllowLocalHttp is set and the host serves on
        /// loopback; SettingsTests shows that Validate refuses a loopback http manifest URL without
        /// the flag.
        /// </summary>
        static Updater Client(Stubs.LocalHosting host)
        {
            return new Updater(new LauncherConfig { ManifestUrl = host.Root + "manifest.json", AllowLocalHttp = true });
        }

        /// <summary>
        /// Builds a source tree with one large binary, a settings file, a log under Multiplayer and
        /// a save, so a single source exercises every kind of file the updater may or may not
        /// install.
        /// </summary>
        static string Source()
        {
            string source = Stand.Folder();
            // The second argument of Stand.Bytes varies the contents, so a later call with 2 gives
            // a file of the same 300000-byte size but a different hash.
            Stand.Write(source, "Data/Speech.vdf", Stand.Bytes(300000, 1));
            Stand.Write(source, "System/Gothic.ini", Encoding.ASCII.GetBytes("[GAME]\n"));
            Stand.Write(source, "Multiplayer/mp.log", Encoding.ASCII.GetBytes("log"));
            Stand.Write(source, "saves/current.sav", Encoding.ASCII.GetBytes("save"));
            return source;
        }

        // Check finds missing and changed files, apply brings them, a second check finds none;
        // an unchanged size and write time reuse the verification cache, settings are installed only if missing.
        [Fact]
        public async Task CheckAndApplyAgainstHosting()
        {
            string target = Stand.Folder();
            int udp;
            using (var host = Stand.Hosting(Source(), out udp))
            using (var updater = Client(host))
            {
                var manifest = await updater.Fetch(CancellationToken.None);
                // Saves never enter the manifest, so Check and Apply cannot report or overwrite
                // them.
                Assert.DoesNotContain(manifest.Files, f => f.Path.StartsWith("saves/"));
                var missing = await updater.Check(target, manifest, null, CancellationToken.None);
                // Only the binary and the settings file are reported; Multiplayer/mp.log never
                // appears in Check's result. OrderBy makes the comparison independent of the order
                // Check returns.
                Assert.Equal(new[] { "Data/Speech.vdf", "System/Gothic.ini" }, missing.Select(f => f.Path).OrderBy(p => p));
                await updater.Apply(target, manifest, missing, null, CancellationToken.None);
                string speech = Path.Combine(target, "Data", "Speech.vdf");
                var written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Pinning the write time gives a known size and time pair, which the following
                // Check records in the verification cache alongside the hash.
                File.SetLastWriteTimeUtc(speech, written);
                Assert.Empty(await updater.Check(target, manifest, null, CancellationToken.None));

                // New bytes of equal size under the same write time are not rehashed, so the cache
                // makes the check come back empty although the content has changed.
                File.WriteAllBytes(speech, Stand.Bytes(300000, 2));
                File.SetLastWriteTimeUtc(speech, written);
                Assert.Empty(await updater.Check(target, manifest, null, CancellationToken.None));
                // A write time one minute later no longer matches the cache entry, which forces a
                // rehash that finds the changed binary.
                File.SetLastWriteTimeUtc(speech, written.AddMinutes(1));
                // The edited settings file is not reported, because settings are installed only
                // when they are missing.
                File.WriteAllText(Path.Combine(target, "System", "Gothic.ini"), "[GAME]\nchanged\n");
                Assert.Equal(new[] { "Data/Speech.vdf" }, (await updater.Check(target, manifest, null, CancellationToken.None)).Select(f => f.Path));
            }
        }

        /// <summary>
        /// A partial download under .raven-cache, named after the expected hash, must be continued
        /// with an HTTP range request rather than fetched again from the start.
        /// </summary>
        [Fact]
        public async Task ApplyResumesPartialDownloadWithRange()
        {
            string source = Source(), target = Stand.Folder();
            byte[] speech = File.ReadAllBytes(Path.Combine(source, "Data", "Speech.vdf"));
            int udp;
            using (var host = Stand.Hosting(source, out udp))
            using (var updater = Client(host))
            {
                var manifest = await updater.Fetch(CancellationToken.None);
                var file = manifest.Files.Single(f => f.Path == "Data/Speech.vdf");
                // The .part holds the first 200000 of the 300000 bytes, taken from the unchanged
                // file.
                Stand.Write(target, ".raven-cache/" + file.Sha256 + ".part", speech.Take(200000).ToArray());
                // Only the tail is still served as it was, so only a resumed download can match the hash.
                Array.Clear(speech, 0, 200000);
                File.WriteAllBytes(Path.Combine(source, "Data", "Speech.vdf"), speech);
                await updater.Apply(target, manifest, new[] { file }.ToList(), null, CancellationToken.None);
                // The hash can match only if the first 200000 bytes came from the .part and the
                // last 100000 came from the server.
                Assert.Equal(file.Sha256, SafeFiles.Hash(Path.Combine(target, "Data", "Speech.vdf"), CancellationToken.None));
            }
        }

        /// <summary>
        /// Rewriting the source after the manifest is fetched means every download now hashes
        /// differently from the manifest.
        /// </summary>
        [Fact]
        public async Task ApplyRefusesHashMismatchAfterThreeTries()
        {
            string source = Source(), target = Stand.Folder();
            int udp, attempts = 0;
            using (var host = Stand.Hosting(source, out udp))
            using (var updater = Client(host))
            {
                var manifest = await updater.Fetch(CancellationToken.None);
                Stand.Write(source, "Data/Speech.vdf", Stand.Bytes(300000, 3));
                // Stages beginning with "Повтор" are counted as retries. The nested Progress class
                // calls back synchronously, and Interlocked keeps the count exact if reports come
                // from pool threads.
                var progress = new Progress<UpdateProgress>(p => { if (p.Stage.StartsWith("Повтор")) Interlocked.Increment(ref attempts); });
                var error = await Assert.ThrowsAsync<IOException>(() => updater.Apply(target, manifest, manifest.Files.Where(f => f.Path == "Data/Speech.vdf").ToList(), progress, CancellationToken.None));
                Assert.Contains("SHA-256", error.Message);
                // Three tries produce two retry reports, because the first try is not a retry.
                Assert.Equal(2, attempts);
                // After the final failure no file is left at the target path.
                Assert.False(File.Exists(Path.Combine(target, "Data", "Speech.vdf")));
            }
        }

        // The updater part's copy of Updater: a stale .part is downloaded anew on the first try, and a
        // cancel ends a download that the server has stopped sending.
        [Fact]
        public async Task UpdaterCopyReplacesStalePartAndCancelsStalledRead()
        {
            // Runs the updater assembly's own Updater and Progress types, loaded through the Copy
            // alias.
            string target = Stand.Folder();
            int udp, retries = 0;
            using (var host = Stand.Hosting(Source(), out udp))
            using (var updater = new Copy.Updater(new Copy.LauncherConfig { ManifestUrl = host.Root + "manifest.json", AllowLocalHttp = true }))
            {
                var manifest = await updater.Fetch(CancellationToken.None);
                var file = manifest.Files.Single(f => f.Path == "Data/Speech.vdf");
                // A 1000-byte .part with unrelated bytes cannot be a prefix of the real file; zero
                // retries means it is discarded before the first try rather than failing a hash
                // check and being retried.
                Stand.Write(target, ".raven-cache/" + file.Sha256 + ".part", Stand.Bytes(1000, 9));
                var progress = new Progress<Copy.UpdateProgress>(p => { if (p.Stage.StartsWith("Повтор")) Interlocked.Increment(ref retries); });
                await updater.Apply(target, manifest, new[] { file }.ToList(), progress, CancellationToken.None);
                Assert.Equal(0, retries);
                Assert.Equal(file.Sha256, SafeFiles.Hash(Path.Combine(target, "Data", "Speech.vdf"), CancellationToken.None));

                // Port 0 lets the OS choose a free loopback port for the server that stalls.
                var stalled = new TcpListener(IPAddress.Loopback, 0);
                stalled.Start();
                // The server reads the request, sends headers promising file.Size bytes, sends
                // only 1000, and then holds the connection for 20 seconds without sending more.
                _ = Task.Run(async () =>
                {
                    using (var client = await stalled.AcceptTcpClientAsync())
                    {
                        var stream = client.GetStream();
                        await stream.ReadAsync(new byte[4096], 0, 4096);
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + file.Size + "\r\n\r\n");
                        await stream.WriteAsync(head, 0, head.Length);
                        await stream.WriteAsync(new byte[1000], 0, 1000);
                        await Task.Delay(20000);
                    }
                });
                // Pointing the manifest's BaseUrl at the stalling server makes the next Apply
                // download from it.
                manifest.BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)stalled.LocalEndpoint).Port + "/";
                // The token cancels after 1000 ms, while the download is still blocked waiting for
                // body bytes.
                using (var cancel = new CancellationTokenSource(1000))
                {
                    var apply = updater.Apply(Stand.Folder(), manifest, new[] { file }.ToList(), null, cancel.Token);
                    // The 15-second guard makes the test fail instead of hang if cancellation
                    // never reaches the blocked read, and it runs out before the server's
                    // 20-second delay could end the stream.
                    Assert.Same(apply, await Task.WhenAny(apply, Task.Delay(15000)));
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => apply);
                }
                stalled.Stop();
            }
        }

        // A cancelled token stops the check and the download.
        [Fact]
        public async Task CancelStopsCheckAndApply()
        {
            int udp;
            using (var host = Stand.Hosting(Source(), out udp))
            using (var updater = Client(host))
            {
                var manifest = await updater.Fetch(CancellationToken.None);
                // The token is already cancelled when it is created, so both calls see
                // cancellation at their first check.
                var cancelled = new CancellationToken(true);
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => updater.Check(Stand.Folder(), manifest, null, cancelled));
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => updater.Apply(Stand.Folder(), manifest, manifest.Files, null, cancelled));
            }
        }

        [Fact]
        public void RelativeRefusesTraversalServerAndPinnedFiles()
        {
            // Refused paths include parent traversal, a drive root, backslashes, server-side
            // gamemodes, a store folder other than DivineShard, a loader DLL other than 0.3.9,
            // update_uuid, saves, launcher.json and the reserved device name NUL.
            foreach (string path in new[] { "../x.vdf", "Data/../../x", "C:/x", "Data\\x", "gamemodes/main.nut", "Multiplayer/store/Other/a.vdf",
                "Multiplayer/version/0.3.8.dll", "Multiplayer/update_uuid", "saves/a.sav", "launcher.json", "NUL.txt" })
                Assert.Throws<InvalidDataException>(() => SafeFiles.Relative(path));
            // Accepted paths are returned unchanged, keeping forward slashes.
            foreach (string path in new[] { "Data/Speech.vdf", "Multiplayer/store/DivineShard/HTML.vdf", "Multiplayer/version/0.3.9.dll" })
                Assert.Equal(path, SafeFiles.Relative(path));
        }

        [Fact]
        public void ValidateRefusesPinnedBinaryWithAnotherHash()
        {
            // System/Gothic2.exe is a pinned binary, so listing it with any hash other than the
            // pinned one makes the whole manifest invalid.
            var manifest = new ReleaseManifest { SchemaVersion = 1, Version = "1", BaseUrl = "https://updates.example/client/",
                Files = new[] { new ClientFile { Path = "System/Gothic2.exe", Size = 1, Sha256 = new string('a', 64) } }.ToList() };
            Assert.Throws<InvalidDataException>(() => Updater.Validate(manifest, false));
        }

        // The game starts only against the main or the mirror pair, with a well-formed ticket and nickname.
        [Fact]
        public void BuildArgumentsAcceptsOnlyMainOrMirrorPair()
        {
            var config = new LauncherConfig { ServerHost = "127.0.0.1", ServerPort = 20003, MirrorHost = "10.0.0.2", MirrorPort = 20004 };
            string ticket = "RS" + new string('a', 22);
            // With an explicit host and port that match the mirror pair, the arguments connect to
            // the mirror and fix the loader version and language.
            Assert.StartsWith("--connect 10.0.0.2:20004 --version 0.3.9 --nickname Игрок_1 --lang ru --ds-build", GameLauncher.BuildArguments(config, "Игрок_1", null, "10.0.0.2", 20004));
            // A ticket is appended last as --ds-ticket; here the 18-digit Discord id serves as the
            // nickname.
            Assert.EndsWith("--ds-ticket " + ticket, GameLauncher.BuildArguments(config, "123456789012345678", ticket));
            Assert.Throws<ArgumentException>(() => GameLauncher.BuildArguments(config, "Игрок_1", null, "127.0.0.1", 20004));
            Assert.Throws<ArgumentException>(() => GameLauncher.BuildArguments(config, "Игрок_1", null, "10.0.0.2", 20003));
            Assert.Throws<ArgumentException>(() => GameLauncher.BuildArguments(config, "Игрок_1", "RS" + new string('a', 21)));
            // A nickname containing a space is refused.
            Assert.Throws<ArgumentException>(() => GameLauncher.BuildArguments(config, "a b", null));
        }

        /// <summary>
        /// Builds the smallest PE image the install check reads: "MZ", the e_lfanew field at 0x3C
        /// pointing to offset 64, the "PE" signature there, and the two-byte machine field right
        /// after the four-byte signature, at 68.
        /// </summary>
        static byte[] Pe(ushort machine)
        {
            var data = new byte[128];
            data[0] = (byte)'M'; data[1] = (byte)'Z'; data[0x3C] = 64;
            data[64] = (byte)'P'; data[65] = (byte)'E';
            BitConverter.GetBytes(machine).CopyTo(data, 68);
            return data;
        }

        [Fact]
        public void ValidateInstallChecksLockOrderSizeHashAndPe()
        {
            string root = Stand.Folder();
            string[] paths = { "System/Gothic2.exe", "System/wsock32.dll", "Multiplayer/version/0.3.9.dll" };
            // The lock is rebuilt from the files on disk at every call, so each case below starts
            // from a lock that matches and changes exactly one thing.
            Func<G2OVersionLock> lockFile = () => new G2OVersionLock { Version = "0.3.9.3", LoaderVersion = "0.3.9",
                Files = paths.Select(p => new ClientFile { Path = p, Size = new FileInfo(Path.Combine(root, p)).Length, Sha256 = SafeFiles.Hash(Path.Combine(root, p), CancellationToken.None) }).ToArray() };
            // All three files are written with machine 0x014C, which the PE format defines as
            // i386.
            foreach (string path in paths) Stand.Write(root, path, Pe(0x014C));
            // A lock that matches in order, size and hash, with 32-bit images, passes without
            // throwing.
            GameLauncher.ValidateInstall(root, lockFile());

            var reordered = lockFile();
            // The same entries in reverse order are refused, so the lock order is part of the
            // check.
            reordered.Files = reordered.Files.Reverse().ToArray();
            Assert.Throws<IOException>(() => GameLauncher.ValidateInstall(root, reordered));
            var resized = lockFile();
            resized.Files[1].Size++;
            Assert.Throws<IOException>(() => GameLauncher.ValidateInstall(root, resized));
            var rehashed = lockFile();
            rehashed.Files[2].Sha256 = new string('0', 64);
            Assert.Throws<IOException>(() => GameLauncher.ValidateInstall(root, rehashed));
            // The x64 machine value keeps the file at 128 bytes, and the fresh lock matches its
            // size and hash, so only the 32-bit machine check can fail, as the message shows.
            Stand.Write(root, paths[0], Pe(0x8664));
            var error = Assert.Throws<IOException>(() => GameLauncher.ValidateInstall(root, lockFile()));
            Assert.Contains("32-бит", error.Message);
        }

        /// <summary>
        /// This nested type hides System.Progress&lt;T&gt; inside the class; it invokes the
        /// callback directly on the reporting thread, so the counts are final as soon as Apply
        /// returns.
        /// </summary>
        sealed class Progress<T> : IProgress<T>
        {
            readonly Action<T> report;
            public Progress(Action<T> report) { this.report = report; }
            public void Report(T value) { report(value); }
        }
    }
}
