/*
 * Checks, downloads and installs a self-update for the launcher whose file set is fixed by the
 * Files list. A downloaded release manifest is first checked by Validate. Each file is then
 * fetched by DownloadFile from the manifest's base URL and then the mirrors, and is kept only if
 * its size and SHA-256 match. The files are staged in a folder, and Install checks the staged
 * folder and backs up the current files. It then copies the staged files over the target, checks
 * them again and rolls the copies back on any failure.
 */
using System;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaImage = System.Windows.Controls.Image;

namespace SelviRo
{
    public static class LauncherRelease
    {
        /// <summary>
        /// Version of this launcher build, in the same three-part numeric form that Validate and
        /// ReadVersion require.
        /// </summary>
        public const string Version = "1.5.2";
        public const string Endpoint = "https://updates.example/api/launcher/version";
        public const string MirrorRoot = "https://mirror.example/launcher/";
        /// <summary>
        /// Per-release files on each mirror live under its releases/&lt;version&gt;/ folder, as
        /// built by MirrorBaseUrl and BackupMirrorBaseUrl.
        /// </summary>
        public const string MirrorEndpoint = MirrorRoot + "version.json";
        public const string BackupMirrorRoot = "https://backup-mirror.example/launcher/";
        public const string BackupMirrorEndpoint = BackupMirrorRoot + "version.json";
        /// <summary>
        /// The 26 relative paths that make up a release. Manifests, FilePath and FileSources accept
        /// no other names, and forward slashes are turned into the platform separator by FilePath.
        /// </summary>
        public static readonly string[] Files = { "PelviVikLauncher.exe", "PelviVikUpdater.exe", "PelviVikLauncher.exe.config", "launcher-version.json", "launcher.json", "g2o-version.lock.json", "README.txt", "THIRD-PARTY-NOTICES.md", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.Wpf.dll", "WebView2Loader.dll", "src/MainWindow.xaml", "assets/pelvivik.png", "assets/crystal-icon.png", "assets/panel-wide-hd.png", "assets/panel-portrait-hd.png", "assets/button-idle-hd.png", "assets/button-active-hd.png", "assets/RGMMENU.png", "assets/RGCGBT1.png", "assets/RGCGBT2.png", "assets/dsmenu.png", "assets/dsgbt1.png", "assets/dsgbt2.png", "assets/music.mp3", "assets/click.mp3" };

        public static void Validate(ReleaseManifest manifest)
        {
            // Needs schema 1, a version such as "1.5.2" with one to four digits per part ("1.5"
            // fails), and exactly as many entries as Files.
            if (manifest == null || manifest.SchemaVersion != 1 || !Regex.IsMatch(manifest.Version ?? "", @"\A\d{1,4}\.\d{1,4}\.\d{1,4}\z") || manifest.Files == null || manifest.Files.Count != Files.Length) throw new IOException("Некорректная версия лаунчера на сайте.");
            var absolute = Uri.TryCreate(manifest.BaseUrl, UriKind.Absolute, out var u);
            // A mirror base URL is accepted only when it equals the exact releases folder for the
            // manifest's own version.
            bool mirrorMatches = manifest.BaseUrl == MirrorBaseUrl(manifest.Version) || manifest.BaseUrl == BackupMirrorBaseUrl(manifest.Version);
            // Needs an absolute https URL on the default port with no user info, query or
            // fragment. It must be either a /releases/.../ folder on the primary update host or
            // one of the two mirror folders.
            if (!absolute || u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort || u.UserInfo != "" || u.Query != "" || u.Fragment != "" || ((u.Host != "updates.example" || !u.AbsolutePath.StartsWith("/releases/") || !u.AbsolutePath.EndsWith("/")) && !mirrorMatches)) throw new IOException("Неверный адрес обновления лаунчера.");
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (var file in manifest.Files)
            {
                // Paths are matched to Files case-sensitively but deduplicated case-insensitively.
                // Together with the count check, this means every listed file appears exactly
                // once. Each file may be up to 64 MiB, and its hash must be 64 hex characters.
                if (file == null || !Files.Contains(file.Path) || !paths.Add(file.Path) || file.Size < 0 || file.Size > 64L*1024*1024 || !Regex.IsMatch(file.Sha256 ?? "", @"\A[a-fA-F0-9]{64}\z")) throw new IOException("Некорректный файл обновления.");
                total += file.Size;
            }
            // Example: two 64 MiB files sum to exactly 128 MiB and pass, and one more byte fails.
            if (total > 128L*1024*1024) throw new IOException("Обновление слишком велико.");
        }

        public static string MirrorBaseUrl(string version)
        {
            return MirrorRoot + "releases/" + version + "/";
        }

        public static string BackupMirrorBaseUrl(string version)
        {
            return BackupMirrorRoot + "releases/" + version + "/";
        }

        /// <summary>
        /// Iterator, so Validate and the path check run only when enumeration starts, not when this
        /// is called.
        /// </summary>
        public static IEnumerable<Uri> FileSources(ReleaseManifest manifest, ClientFile file)
        {
            Validate(manifest);
            if (!Files.Contains(file.Path)) throw new IOException("Файл не входит в лаунчер.");
            // Base URLs end in "/", so a path such as assets/music.mp3 resolves inside the release
            // folder.
            yield return new Uri(new Uri(manifest.BaseUrl), file.Path);
            // Mirrors are added only when they differ from the base URL, so there are two or three
            // sources and none is tried twice.
            if (manifest.BaseUrl != MirrorBaseUrl(manifest.Version))
                yield return new Uri(new Uri(MirrorBaseUrl(manifest.Version)), file.Path);
            if (manifest.BaseUrl != BackupMirrorBaseUrl(manifest.Version))
                yield return new Uri(new Uri(BackupMirrorBaseUrl(manifest.Version)), file.Path);
        }

        /// <summary>
        /// Streams each source to the given path through net.Get, using the retrying overload below
        /// for source order and verification.
        /// </summary>
        public static async Task DownloadFile(
            Net net, ReleaseManifest manifest, ClientFile file, string path, CancellationToken token)
        {
            await DownloadFile(manifest, file, path, token, async (uri, destination, attempt) =>
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(attempt))
                {
                    // CancelAfter resets the timer, and it runs again before every read, so the 15
                    // seconds limit idle time, not the whole transfer.
                    cts.CancelAfter(TimeSpan.FromSeconds(15));
                    using (var response = await net.Get(uri, 0, cts.Token, true).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var target = File.Create(destination))
                        {
                            byte[] buffer = new byte[65536]; long total = 0;
                            while (true)
                            {
                                cts.CancelAfter(TimeSpan.FromSeconds(15));
                                var n = await source.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false);
                                if (n == 0) break;
                                total += n;
                                // Stops as soon as the stream exceeds the size in the manifest
                                // instead of writing the rest.
                                if (total > file.Size) throw new IOException("Размер обновления не совпадает.");
                                await target.WriteAsync(buffer, 0, n, cts.Token).ConfigureAwait(false);
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Tries each source in order and returns after the first one whose file at path has the
        /// expected length and hash. Each attempt gets its own two-minute limit linked to the
        /// caller's token.
        /// </summary>
        public static async Task DownloadFile(
            ReleaseManifest manifest, ClientFile file, string path, CancellationToken token,
            Func<Uri, string, CancellationToken, Task> transfer)
        {
            Exception lastError = null;
            foreach (var uri in FileSources(manifest, file))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        cts.CancelAfter(TimeSpan.FromMinutes(2));
                        await transfer(uri, path, cts.Token).ConfigureAwait(false);
                        // A transfer that returns after the two-minute timer fired counts as a
                        // failed attempt.
                        cts.Token.ThrowIfCancellationRequested();
                        if (!File.Exists(path)
                            || new FileInfo(path).Length != file.Size
                            || !string.Equals(SafeFiles.Hash(path, cts.Token), file.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Повреждено обновление: " + file.Path);
                    }
                    return;
                }
                catch (Exception error)
                {
                    // Removes any partial or wrong file so that the next source starts clean and
                    // nothing unverified is left behind.
                    if (File.Exists(path)) File.Delete(path);
                    // A cancellation by the caller propagates instead of being logged as a source
                    // failure and moving on to the next mirror.
                    token.ThrowIfCancellationRequested();
                    lastError = error;
                }
            }
            // Reached only when every source failed. The last failure is attached as the inner
            // exception.
            throw new IOException("Не удалось скачать обновление с основного сервера и зеркала: " + file.Path, lastError);
        }

        /// <summary>
        /// Reads launcher-version.json under root and returns its version if it has the three-part
        /// numeric form. Read errors are wrapped in IOException.
        /// </summary>
        public static string ReadVersion(string root)
        {
            LauncherVersionFile model;
            try { model = Json.Read<LauncherVersionFile>(FilePath(root, "launcher-version.json")); }
            catch (Exception ex) { throw new IOException("Не удалось прочитать версию лаунчера.", ex); }
            if (model == null || !Regex.IsMatch(model.Version ?? "", @"\A\d{1,4}\.\d{1,4}\.\d{1,4}\z")) throw new IOException("Некорректная версия внутри обновления.");
            return model.Version;
        }
        public static string FilePath(string root, string name)
        {
            if (!Files.Contains(name)) throw new IOException("Файл не входит в лаунчер.");
            // Relative roots are resolved against the current directory before the name is
            // appended. The result is passed to SafeFiles.NoLinks before it is returned.
            string path = Path.Combine(Path.GetFullPath(root), name.Replace('/', Path.DirectorySeparatorChar));
            SafeFiles.NoLinks(path);
            return path;
        }
        /// <summary>
        /// Used both on the stage before copying and on the target after copying.
        /// </summary>
        public static void CheckStaged(string stage, ReleaseManifest manifest)
        {
            // Every manifest file must exist with matching length and SHA-256. Extra files in the
            // folder are not examined.
            Validate(manifest); foreach (var item in manifest.Files) { string path = FilePath(stage, item.Path); if (!File.Exists(path) || new FileInfo(path).Length != item.Size || !string.Equals(SafeFiles.Hash(path, CancellationToken.None), item.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Повреждено обновление: " + item.Path); }
            // Compares the version stored inside the package with the manifest's, so a correctly
            // hashed package for another release is rejected.
            if (ReadVersion(stage) != manifest.Version) throw new IOException("Версия внутри обновления не совпадает с версией на сайте.");
        }
        public static void Install(string stage, string target, ReleaseManifest manifest)
        {
            // The backup folder sits inside the stage, so it stays with the staged files.
            CheckStaged(stage, manifest); SafeFiles.NoLinks(target); string backup=Path.Combine(stage,"backup"); Directory.CreateDirectory(backup);
            var written=new List<string>(); var existingFiles=new HashSet<string>();
            // Backs up only target files that already exist and records them, so a rollback can
            // tell which files to restore and which to delete. This happens before the try, so a
            // failed backup stops the install before any target file changes.
            foreach(var item in manifest.Files){string dst=FilePath(target,item.Path);if(File.Exists(dst)){string b=FilePath(backup,item.Path);Directory.CreateDirectory(Path.GetDirectoryName(b));File.Copy(dst,b,true);existingFiles.Add(item.Path);}}
            try
            {
                // Each path is recorded before its copy, so a copy that fails halfway is also
                // rolled back. After all copies, the target is checked the same way the stage was.
                foreach(var item in manifest.Files){string dst=FilePath(target,item.Path);Directory.CreateDirectory(Path.GetDirectoryName(dst));written.Add(item.Path);File.Copy(FilePath(stage,item.Path),dst,true);}                CheckStaged(target,manifest);
            }
            catch
            {
                // Undoes in reverse order. Files that existed get their backup back, and new ones
                // are deleted. A failure on one file is ignored so that the rest are still
                // restored, and the error message then gives the backup folder.
                foreach(var item in written.AsEnumerable().Reverse()){string dst=FilePath(target,item);try{if(existingFiles.Contains(item))File.Copy(FilePath(backup,item),dst,true);else if(File.Exists(dst))File.Delete(dst);}catch{}}
                throw new IOException("Обновление не установлено. Резервная копия: "+backup);
            }
        }
    }
}
