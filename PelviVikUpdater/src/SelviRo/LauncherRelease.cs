/*
 * Checks a launcher release manifest, downloads each listed file from the main server and two
 * mirrors with size and hash checks, and installs a staged release over a launcher folder with
 * rollback. Validate is the gate, since FileSources, CheckStaged and, through them, DownloadFile
 * and Install call it first. Files is the fixed whitelist, and FilePath refuses any name outside
 * it, so every path built here comes from that list. Install expects the stage to already hold
 * every manifest file, which CheckStaged confirms before the target is touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SelviRo
{
public sealed class LauncherVersionFile { public string Version; }

public static class LauncherRelease
{
    public const string Version = "1.5.2";
    public const string Endpoint = "https://updates.example/api/launcher/version";
    public const string MirrorRoot = "https://mirror.example/launcher/";
    public const string MirrorEndpoint = MirrorRoot + "version.json";
    public const string BackupMirrorRoot = "https://backup-mirror.example/launcher/";
    public const string BackupMirrorEndpoint = BackupMirrorRoot + "version.json";
    /// <summary>
    /// Relative paths with forward slashes. A valid manifest names each of them exactly once.
    /// </summary>
    public static readonly string[] Files =
    {
        "PelviVikLauncher.exe",
        "PelviVikUpdater.exe",
        "PelviVikLauncher.exe.config",
        "launcher-version.json",
        "launcher.json",
        "g2o-version.lock.json",
        "README.txt",
        "THIRD-PARTY-NOTICES.md",
        "Microsoft.Web.WebView2.Core.dll",
        "Microsoft.Web.WebView2.Wpf.dll",
        "WebView2Loader.dll",
        "src/MainWindow.xaml",
        "assets/pelvivik.png",
        "assets/crystal-icon.png",
        "assets/panel-wide-hd.png",
        "assets/panel-portrait-hd.png",
        "assets/button-idle-hd.png",
        "assets/button-active-hd.png",
        "assets/RGMMENU.png",
        "assets/RGCGBT1.png",
        "assets/RGCGBT2.png",
        "assets/dsmenu.png",
        "assets/dsgbt1.png",
        "assets/dsgbt2.png",
        "assets/music.mp3",
        "assets/click.mp3"
    };

    public static void Validate(ReleaseManifest manifest)
    {
        // Version must be three dot-separated groups of one to four digits: 1.5.2 passes, while
        // 1.5 or 1.5.2-beta fails. The count check plus the per-file uniqueness check below force
        // the manifest to list every whitelisted file once.
        if (manifest == null || manifest.SchemaVersion != 1 ||
            !Regex.IsMatch(manifest.Version ?? "", @"\A\d{1,4}\.\d{1,4}\.\d{1,4}\z") ||
            manifest.Files == null ||
            manifest.Files.Count != Files.Length)
            throw new IOException("Некорректная версия лаунчера на сайте.");
        Uri u;
        if (!Uri.TryCreate(manifest.BaseUrl, UriKind.Absolute, out u) ||
            u.Scheme != Uri.UriSchemeHttps || !u.IsDefaultPort ||
            u.UserInfo != "" || u.Query != "" || u.Fragment != "" ||
            ((u.Host != "updates.example" ||
              !u.AbsolutePath.StartsWith("/releases/") ||
              !u.AbsolutePath.EndsWith("/")) &&
            manifest.BaseUrl != MirrorBaseUrl(manifest.Version) &&
            manifest.BaseUrl != BackupMirrorBaseUrl(manifest.Version)))
            throw new IOException("Неверный адрес обновления лаунчера.");
        // Case-insensitive, so two entries differing only in letter case count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long size = 0;
        foreach (var file in manifest.Files)
        {
            // Each file is capped at 64 MiB and must carry a 64-character hex SHA-256.
            if (file == null || !Files.Contains(file.Path) ||
                !seen.Add(file.Path) || file.Size < 0 ||
                file.Size > 64L * 1024 * 1024 ||
                !Regex.IsMatch(file.Sha256 ?? "", @"\A[a-fA-F0-9]{64}\z"))
                throw new IOException("Некорректный файл обновления.");
            size += file.Size;
        }
        // The total of all declared sizes is capped at 128 MiB.
        if (size > 128L * 1024 * 1024)
            throw new IOException("Обновление слишком велико.");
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
    /// Lazy iterator, so Validate and the whitelist check run only when enumeration starts. It
    /// yields the manifest's own base first, then the mirror and backup bases, skipping one equal
    /// to the manifest base: a mirror manifest yields two sources and an updates.example one yields
    /// three. The trailing slash on each base makes the relative path append to it rather than
    /// replace its last segment.
    /// </summary>
    public static IEnumerable<Uri> FileSources(ReleaseManifest manifest, ClientFile file)
    {
        Validate(manifest);
        if (!Files.Contains(file.Path))
            throw new IOException("Файл не входит в лаунчер.");
        yield return new Uri(new Uri(manifest.BaseUrl), file.Path);
        if (manifest.BaseUrl != MirrorBaseUrl(manifest.Version))
            yield return new Uri(new Uri(MirrorBaseUrl(manifest.Version)), file.Path);
        if (manifest.BaseUrl != BackupMirrorBaseUrl(manifest.Version))
            yield return new Uri(new Uri(BackupMirrorBaseUrl(manifest.Version)), file.Path);
    }

    public static Task DownloadFile(Net net, ReleaseManifest manifest,
        ClientFile file, string path, CancellationToken token)
    {
        return DownloadFile(manifest, file, path, token, (uri, destination, attempt) =>
            DownloadAttempt(net, uri, file, destination, attempt));
    }

    /// <summary>
    /// Tries each source in order and returns after the first whose file passes the size and hash
    /// checks. The transfer delegate lets callers substitute the download step.
    /// </summary>
    public static async Task DownloadFile(ReleaseManifest manifest,
        ClientFile file, string path, CancellationToken token,
        Func<Uri, string, CancellationToken, Task> transfer)
    {
        Exception last = null;
        foreach (var uri in FileSources(manifest, file))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                // Each source gets two minutes in total, on top of the caller's token.
                attempt.CancelAfter(TimeSpan.FromMinutes(2));
                        await transfer(uri, path, attempt.Token).ConfigureAwait(false);
                        // Catches a transfer that returned after the two-minute deadline had
                        // passed.
                        attempt.Token.ThrowIfCancellationRequested();
                        if (!File.Exists(path) ||
                            new FileInfo(path).Length != file.Size ||
                            !string.Equals(SafeFiles.Hash(path, attempt.Token),
                                file.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Повреждено обновление: " + file.Path);
                }
                return;
            }
            catch (Exception e)
            {
                // A partial or bad file is removed before the next source is tried. If the caller
                // cancelled, cancellation propagates instead of moving on.
                if (File.Exists(path)) File.Delete(path);
                token.ThrowIfCancellationRequested();
                last = e;
            }
        }
        // Reached only when every source failed; the last error is attached as the inner
        // exception.
        throw new IOException("Не удалось скачать обновление с основного сервера и зеркала: " + file.Path,
            last);
    }

    static async Task DownloadAttempt(Net net, Uri uri,
        ClientFile file, string destination, CancellationToken token)
    {
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // The 15-second window is reset before every read below, so it limits idle time rather
            // than total time.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using (var response = await net.Get(uri, 0, timeout.Token, true)
                .ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (var input = await response.Content.ReadAsStreamAsync()
                    .ConfigureAwait(false))
                using (var output = File.Create(destination))
                {
                    var buffer = new byte[64 * 1024];
                    long total = 0;
                    while (true)
                    {
                        timeout.CancelAfter(TimeSpan.FromSeconds(15));
                        int count = await input.ReadAsync(buffer, 0, buffer.Length,
                            timeout.Token).ConfigureAwait(false);
                        if (count == 0) break;
                        total += count;
                        // Stops as soon as the stream exceeds the expected size. Shorter files are
                        // caught by the size check in DownloadFile.
                        if (total > file.Size)
                            throw new IOException("Размер обновления не совпадает.");
                        await output.WriteAsync(buffer, 0, count, timeout.Token)
                            .ConfigureAwait(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Wraps any read failure in one IOException and applies the same three-number pattern as
    /// Validate.
    /// </summary>
    public static string ReadVersion(string root)
    {
        LauncherVersionFile info;
        try
        {
            info = Json.Read<LauncherVersionFile>(FilePath(root,
                "launcher-version.json"));
        }
        catch (Exception e)
        {
            throw new IOException("Не удалось прочитать версию лаунчера.", e);
        }
        if (info == null ||
            !Regex.IsMatch(info.Version ?? "",
                @"\A\d{1,4}\.\d{1,4}\.\d{1,4}\z"))
            throw new IOException("Некорректная версия внутри обновления.");
        return info.Version;
    }

    /// <summary>
    /// Rejects names outside the whitelist, converts forward slashes to the platform separator and
    /// combines the result with the full root path. SafeFiles.NoLinks runs on that path before it
    /// is returned.
    /// </summary>
    public static string FilePath(string root, string name)
    {
        if (!Files.Contains(name))
            throw new IOException("Файл не входит в лаунчер.");
        var full = Path.Combine(Path.GetFullPath(root),
            name.Replace('/', Path.DirectorySeparatorChar));
        SafeFiles.NoLinks(full);
        return full;
    }

    /// <summary>
    /// Every manifest file must exist under stage with the declared size and hash, and
    /// launcher-version.json there must state the manifest version. Install runs this on the stage
    /// before copying and on the target afterwards.
    /// </summary>
    public static void CheckStaged(string stage, ReleaseManifest manifest)
    {
        Validate(manifest);
        foreach (var file in manifest.Files)
        {
            var path = FilePath(stage, file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size ||
                !string.Equals(SafeFiles.Hash(path, CancellationToken.None),
                    file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Повреждено обновление: " + file.Path);
        }
        if (ReadVersion(stage) != manifest.Version)
            throw new IOException(
                "Версия внутри обновления не совпадает с версией на сайте.");
    }

    public static void Install(string stage, string target,
        ReleaseManifest manifest)
    {
        CheckStaged(stage, manifest);
        SafeFiles.NoLinks(target);
        // Current target files are copied into a backup folder inside the stage before anything is
        // overwritten. Files missing from the target are left out of existing, so rollback deletes
        // them instead of restoring them.
        var backup = Path.Combine(stage, "backup");
        Directory.CreateDirectory(backup);
        var written = new List<string>();
        var existing = new HashSet<string>();
        foreach (var file in manifest.Files)
        {
            var old = FilePath(target, file.Path);
            if (!File.Exists(old)) continue;
            var saved = FilePath(backup, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(saved));
            File.Copy(old, saved, true);
            existing.Add(file.Path);
        }
        try
        {
            foreach (var file in manifest.Files)
            {
                var destination = FilePath(target, file.Path);
                Directory.CreateDirectory(
                    Path.GetDirectoryName(destination));
                // Added before the copy, so a copy that fails midway is still rolled back.
                written.Add(file.Path);
                File.Copy(FilePath(stage, file.Path), destination, true);
            }
            CheckStaged(target, manifest);
        }
        catch
        {
            // Rollback walks written newest first: files that existed are restored from the
            // backup, and new ones are deleted. Per-file errors are swallowed so every entry is
            // attempted, and the backup path stays in the message.
            foreach (var relative in written.AsEnumerable().Reverse())
            {
                var path = FilePath(target, relative);
                try
                {
                    if (existing.Contains(relative))
                        File.Copy(FilePath(backup, relative), path, true);
                    else if (File.Exists(path)) File.Delete(path);
                }
                catch { }
            }
            throw new IOException(
                "Обновление не установлено. Резервная копия: " + backup);
        }
    }
}
}
