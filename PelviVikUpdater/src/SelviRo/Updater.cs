/*
 * Keeps a client directory in step with a release manifest fetched over HTTP. Fetch downloads and
 * parses the manifest. Validate checks its shape, fixed hashes and path conflicts. Check compares
 * the listed files with the disk and returns the ones that are absent or differ, and Apply
 * downloads those into a ".raven-cache" folder, checks their SHA-256 and moves them into place.
 * Check and Apply each call Validate again, so a manifest from any source is checked before use. A
 * verification cache, keyed by a digest of the whole manifest, lets Check skip rehashing files
 * whose size and write time are unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SelviRo {
    /// <summary>
    /// Owns one Net instance for its whole lifetime, so the updater must be disposed, and it must
    /// not be used after Dispose.
    /// </summary>
    public sealed class Updater : IDisposable {
        private readonly Net net;
        private readonly LauncherConfig config;
        public Updater(LauncherConfig cfg) { config = cfg; net = new Net(cfg.AllowLocalHttp); }
        /// <summary>
        /// Throws InvalidDataException at the first problem it finds; local is passed to
        /// Net.ValidateUrl for BaseUrl. File and directory counts are each capped at 100000
        /// entries.
        /// </summary>
        public static void Validate(ReleaseManifest manifest, bool local) {
            if (manifest == null || manifest.SchemaVersion != 1 || string.IsNullOrWhiteSpace(manifest.Version) || manifest.Files == null || manifest.Files.Count == 0 || manifest.Files.Count > 100000 || manifest.Directories != null && manifest.Directories.Count > 100000) throw new InvalidDataException("Некорректный или пустой manifest (ожидается SchemaVersion=1).");
            // The trailing slash matters because Apply resolves each file path against BaseUrl:
            // with base ".../v1/", "a.dll" becomes ".../v1/a.dll", but with ".../v1" it becomes
            // ".../a.dll". A null or malformed BaseUrl makes the Uri constructor throw.
            Uri uri = new Uri(manifest.BaseUrl); Net.ValidateUrl(uri, local); if (!uri.AbsolutePath.EndsWith("/") || !string.IsNullOrEmpty(uri.Query)) throw new InvalidDataException("BaseUrl должен оканчиваться / и не содержать query.");
            // The path set ignores case, so "Data/A.vdf" and "data/a.vdf" count as duplicates. The
            // checked sum makes sizes that overflow long throw OverflowException instead of
            // wrapping.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
            foreach (ClientFile file in manifest.Files) {
                if (file == null) throw new InvalidDataException("Пустая запись файла."); SafeFiles.Relative(file.Path);
                string pinnedHash = null;
                // Three paths have their expected hash fixed in code. ToLowerInvariant makes the
                // match ignore case, so any casing of these paths is held to the fixed value.
                switch (file.Path.ToLowerInvariant()) {
                    case "system/gothic2.exe": pinnedHash = "0655b4811e008a353ce372fde463ef00b6101f3e89be850e2f14980140447c7f"; break;
                    case "system/wsock32.dll": pinnedHash = "a28153975f0328b9d4f77648ea500fa788fcc581c322793d7f9f6560e716fd5c"; break;
                    case "multiplayer/version/0.3.9.dll": pinnedHash = "7f6743e97c214002b48bb4b944a0daf66f6a2566a7608d52335b5cdb144ffab4"; break;
                }
                // This runs before the format check below, so a pinned path with a null Sha256
                // fails here with the pinned-version message.
                if (pinnedHash != null && !string.Equals(pinnedHash, file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("G2O binary does not match the pinned version: " + file.Path);
                // Rejects duplicate paths, negative sizes, and hashes that are not exactly 64 hex
                // characters.
                if (!paths.Add(file.Path) || file.Size < 0 || file.Sha256 == null || !Regex.IsMatch(file.Sha256, "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Некорректная запись файла: " + file.Path);
                total = checked(total + file.Size);
            }
            // Walks up every parent prefix of each file path. For example, with files "a/b" and
            // "a/b/c", the walk from "a/b/c" reaches "a/b", which is a file, so the manifest is
            // rejected.
            foreach (string path in paths) { string parent = path; while (parent.Contains("/")) { parent = parent.Substring(0, parent.LastIndexOf('/')); if (paths.Contains(parent)) throw new InvalidDataException("Конфликт файла и каталога: " + parent); } }
            if (manifest.Directories != null) {
                HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A listed directory must be unique and must not equal a file path, but it may be
                // the parent of listed files.
                foreach (string directory in manifest.Directories) { SafeFiles.Relative(directory); if (!directories.Add(directory) || paths.Contains(directory)) throw new InvalidDataException("Некорректный каталог: " + directory); }
            }
        }
        public async Task<ReleaseManifest> Fetch(CancellationToken token) {
            // Fails before any network access when no manifest URL is configured.
            if (string.IsNullOrWhiteSpace(config.ManifestUrl)) throw new InvalidOperationException("Администратор ещё не задал ManifestUrl в launcher.json. См. README.md.");
            ReleaseManifest parsed = Json.Parse<ReleaseManifest>(await net.Text(new Uri(config.ManifestUrl), token, true));
            Validate(parsed, config.AllowLocalHttp);
            return parsed;
        }
        /// <summary>
        /// Builds a canonical text from each file's path, size and lowercase hash, sorted
        /// ordinally, followed by "D"-tagged directories, and returns its SHA-256 as 64 lowercase
        /// hex characters. The order of entries in the manifest does not change the key, but any
        /// change to a path, size, hash or directory does, and that discards the verification
        /// cache.
        /// </summary>
        private static string ManifestKey(ReleaseManifest manifest) {
            StringBuilder builder = new StringBuilder();
            foreach (ClientFile file in manifest.Files.OrderBy(value => value.Path, StringComparer.Ordinal)) builder.Append(file.Path).Append('\n').Append(file.Size).Append('\n').Append(file.Sha256.ToLowerInvariant()).Append('\n');
            if (manifest.Directories != null) foreach (string directory in manifest.Directories.OrderBy(value => value, StringComparer.Ordinal)) builder.Append("D\n").Append(directory).Append('\n');
            using (SHA256 digest = SHA256.Create()) return BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Replace("-", "").ToLowerInvariant();
        }
        private static string VerificationCachePath(string root) {
            // The link check runs before the folder is created, and the cache file lives inside
            // that folder.
            string directory = Path.Combine(root, ".raven-cache"); SafeFiles.NoLinks(directory); Directory.CreateDirectory(directory); return Path.Combine(directory, "verified.json");
        }
        /// <summary>
        /// Any failure in reading, parsing or checking paths lands in the empty catch. The
        /// dictionary then holds only the entries added before the failure, and all other files are
        /// rehashed. Entries with a bad shape are skipped one by one.
        /// </summary>
        private static Dictionary<string, VerifiedFile> LoadVerificationCache(string root, ReleaseManifest manifest) {
            Dictionary<string, VerifiedFile> result = new Dictionary<string, VerifiedFile>(StringComparer.Ordinal);
            try {
                VerificationCache cache = Json.Read<VerificationCache>(VerificationCachePath(root));
                if (cache == null || cache.ManifestKey != ManifestKey(manifest) || cache.Files == null) return result;
                foreach (VerifiedFile file in cache.Files) {
                    if (file == null || string.IsNullOrEmpty(file.Path) || file.Size < 0 || file.LastWriteUtcTicks <= 0 || file.Sha256 == null || !Regex.IsMatch(file.Sha256, "^[a-fA-F0-9]{64}$")) continue; SafeFiles.Relative(file.Path); result[file.Path] = file;
                }
            } catch {}
            return result;
        }
        /// <summary>
        /// Rewrites the cache with only the files verified in this pass, so entries for missing or
        /// skipped files drop out.
        /// </summary>
        private static void SaveVerificationCache(string root, ReleaseManifest manifest, IEnumerable<VerifiedFile> files) { Json.Write(VerificationCachePath(root), new VerificationCache { ManifestKey = ManifestKey(manifest), Files = files.OrderBy(value => value.Path, StringComparer.Ordinal).ToList() }); }
        private static void EnsureDirectories(string root, ReleaseManifest manifest) {
            if (manifest.Directories == null) return;
            // Directories are created in ordinal order, and each is link-checked before creation.
            foreach (string relative in manifest.Directories.OrderBy(value => value, StringComparer.Ordinal)) { string directory = SafeFiles.Under(root, relative); SafeFiles.NoLinks(directory); if (!Directory.Exists(directory)) Directory.CreateDirectory(directory); }
        }
        private static bool ReuseLegacyStore(string root, ClientFile file, string target, CancellationToken token) {
            // Copies a file from the older "RGC" store into the matching "PelviVik" location when
            // the target is absent and the old file has the expected size, avoiding a download.
            if (!file.Path.StartsWith("Multiplayer/store/PelviVik/", StringComparison.OrdinalIgnoreCase) || File.Exists(target)) return false; string source = SafeFiles.Under(root, "Multiplayer/store/RGC/" + file.Path.Substring("Multiplayer/store/PelviVik/".Length)); if (!File.Exists(source) || new FileInfo(source).Length != file.Size) return false;
            // The GUID suffix gives each attempt its own temporary name, and CreateNew below fails
            // rather than reuse an existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(target)); string temp = target + ".migration-" + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read), output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { byte[] buffer = new byte[128*1024]; int read; while ((read = input.Read(buffer,0,buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); output.Write(buffer,0,read); } }
                // A copy with the right size but the wrong content returns false, and finally
                // deletes the temporary file, so Check then counts the file as missing.
                if (new FileInfo(temp).Length != file.Size || !string.Equals(SafeFiles.Hash(temp, token), file.Sha256, StringComparison.OrdinalIgnoreCase)) return false;
                // If the move fails because the target appeared in the meantime, that file is
                // accepted here. Check still hashes it afterwards, unless it is
                // install-only-if-missing.
                token.ThrowIfCancellationRequested(); SafeFiles.NoLinks(target); try { File.Move(temp, target); } catch (IOException) { if (!File.Exists(target)) throw; } return File.Exists(target);
            } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Deletes Data/WEB.vdf only when every file passed verification, no manifest entry is
        /// named WEB.vdf, the replacement HTML.vdf is listed and matches on disk, and the old file
        /// matches the given size and hash. Returns true only when it deletes the file.
        /// </summary>
        internal static bool CleanupRetiredWeb(string root, ReleaseManifest manifest, bool allFilesVerified, long retiredSize, string retiredHash, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            // Matches WEB.vdf as a whole file name at any depth, ignoring case. For example,
            // "Data/web.vdf" matches but "Data/WEB.vdf.bak" does not.
            if (!allFilesVerified || manifest.Files.Any(f => Regex.IsMatch(f.Path, "(?:^|/)WEB\\.vdf$", RegexOptions.IgnoreCase))) return false;
            // SingleOrDefault cannot find two matches, because Validate rejects paths that differ
            // only in case.
            ClientFile replacement = manifest.Files.SingleOrDefault(f => string.Equals(f.Path, "Multiplayer/store/PelviVik/HTML.vdf", StringComparison.OrdinalIgnoreCase));
            if (replacement == null) return false;
            try {
                string retired = SafeFiles.Under(root, "Data/WEB.vdf"); if (!File.Exists(retired)) return false;
                // The write time is taken before the slow hash and compared again just before
                // deletion, so a file changed during hashing is kept.
                FileInfo retiredInfo = new FileInfo(retired); long retiredTicks = retiredInfo.LastWriteTimeUtc.Ticks;
                if (retiredInfo.Length != retiredSize || !string.Equals(SafeFiles.Hash(retired, token), retiredHash, StringComparison.OrdinalIgnoreCase)) return false;
                string replacementPath = SafeFiles.Under(root, replacement.Path);
                if (!File.Exists(replacementPath) || new FileInfo(replacementPath).Length != replacement.Size || !string.Equals(SafeFiles.Hash(replacementPath, token), replacement.Sha256, StringComparison.OrdinalIgnoreCase)) return false;
                token.ThrowIfCancellationRequested(); SafeFiles.NoLinks(retired); FileInfo current = new FileInfo(retired);
                if (!current.Exists || current.Length != retiredSize || current.LastWriteTimeUtc.Ticks != retiredTicks) return false; File.Delete(retired); return true;
            } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Runs the scan on the thread pool and returns the entries to download, in manifest order.
        /// </summary>
        public async Task<List<ClientFile>> Check(string root, ReleaseManifest manifest, IProgress<UpdateProgress> progress, CancellationToken token) {
            Validate(manifest, config.AllowLocalHttp); return await Task.Run(() => {
                EnsureDirectories(root, manifest); List<ClientFile> missing = new List<ClientFile>(); int index = 0;
                Dictionary<string, VerifiedFile> verified = LoadVerificationCache(root, manifest);
                List<VerifiedFile> nextVerified = new List<VerifiedFile>();
                foreach (ClientFile file in manifest.Files) {
                    token.ThrowIfCancellationRequested();
                    // Runtime logs are neither reported missing nor cached.
                    if (SafeFiles.IsRuntimeLog(file.Path)) { index++; continue; }
                    // Progress here counts files, so the file index fills both the done and total
                    // positions.
                    string path = SafeFiles.Under(root, file.Path); if (progress != null) progress.Report(new UpdateProgress("Проверка", file.Path, index, manifest.Files.Count, index, manifest.Files.Count));
                    // The result is ignored because File.Exists is checked again next.
                    if (!File.Exists(path)) ReuseLegacyStore(root, file, path, token);
                    // An install-only-if-missing file is accepted whenever it is present, with no
                    // size or hash check, and it is left out of the cache.
                    if (!File.Exists(path)) { missing.Add(file); index++; }
                    else if (SafeFiles.InstallOnlyIfMissing(file.Path)) { index++; continue; }
                    else {
                        FileInfo info = new FileInfo(path);
                        VerifiedFile cached;
                        // A cache hit needs the on-disk size to equal both the manifest and cached
                        // sizes, the write time to be unchanged, and the hash to match. Touching a
                        // file changes its write time, so the file is rehashed even if its content
                        // is unchanged.
                        bool current = info.Length == file.Size
                            && verified.TryGetValue(file.Path, out cached)
                            && cached.Size == info.Length
                            && cached.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks
                            && string.Equals(cached.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase);
                        // A size mismatch short-circuits before hashing, so wrong-size files are
                        // never read. Files that pass either test are recorded with their current
                        // write time.
                        if (!current && (info.Length != file.Size || !string.Equals(SafeFiles.Hash(path, token), file.Sha256, StringComparison.OrdinalIgnoreCase))) missing.Add(file);
                        else nextVerified.Add(new VerifiedFile { Path = file.Path, Sha256 = file.Sha256, Size = info.Length, LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks });
                        index++;
                    }
                }
                // The cache is saved even when files are missing. Cancellation throws before this
                // line, so a cancelled scan saves nothing.
                SaveVerificationCache(root, manifest, nextVerified);
                // Cleanup compares Data/WEB.vdf against this fixed size and hash. Its result and
                // failures are ignored.
                CleanupRetiredWeb(root, manifest, missing.Count == 0, 849743964L, "36d58ad03fa5fe57065a48ef6485f3191eafb54cf392760ab327e220e839d244", token);
                return missing;
            }, token);
        }
        /// <summary>
        /// Installs the files in list order. total leaves out runtime logs, so byte progress
        /// matches what is actually downloaded.
        /// </summary>
        public async Task Apply(string root, ReleaseManifest manifest, List<ClientFile> files, IProgress<UpdateProgress> progress, CancellationToken token) {
            Validate(manifest, config.AllowLocalHttp); string cache = Path.Combine(root, ".raven-cache"); SafeFiles.NoLinks(cache); Directory.CreateDirectory(cache);
            long total = files.Where(f => !SafeFiles.IsRuntimeLog(f.Path)).Sum(f => f.Size), done = 0; int index = 0;
            foreach (ClientFile file in files) {
                token.ThrowIfCancellationRequested();
                if (SafeFiles.IsRuntimeLog(file.Path)) { index++; continue; }
                // An install-only-if-missing file that appeared since Check is skipped but still
                // counted as done.
                string target = SafeFiles.Under(root, file.Path); if (SafeFiles.InstallOnlyIfMissing(file.Path) && File.Exists(target)) { done += file.Size; index++; continue; }
                // The part file is named by content hash, so entries with identical content reuse
                // the same path one after another.
                string part = Path.Combine(cache, file.Sha256.ToLowerInvariant() + ".part"); SafeFiles.NoLinks(part); Uri baseUri = new Uri(manifest.BaseUrl);
                // Each segment is escaped on its own, so "/" stays a separator. For example,
                // "Data/My File.vdf" becomes "Data/My%20File.vdf".
                string escapedPath = string.Join("/", file.Path.Split('/').Select(Uri.EscapeDataString)); Uri url = new Uri(baseUri, escapedPath);
                // The loop makes up to three attempts. IOException (including a hash mismatch),
                // HttpRequestException and OperationCanceledException from a stall timeout are
                // retried.
                for (int attempt = 0; ; attempt++) {
                    try { await Download(url, file, part, done, total, index, files.Count, progress, token);
                        string hash = await Task.Run(() => SafeFiles.Hash(part, token), token);
                        if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(part); throw new IOException("SHA-256 не совпадает: " + file.Path); }
                        break;
                    } catch (Exception ex) {
                        // Once the caller cancels, the exception becomes a cancellation whatever
                        // its original type.
                        if (token.IsCancellationRequested) throw new OperationCanceledException(token);
                        if (!(ex is IOException) && !(ex is HttpRequestException) && !(ex is OperationCanceledException) || attempt >= 2) throw;
                        if (progress != null) progress.Report(new UpdateProgress("Повтор загрузки " + (attempt + 2) + "/3", file.Path, done, total, index, files.Count));
                    }
                    // This is reached only after a failed attempt, because success breaks out
                    // first. The waits are 1000 ms after the first failure and 2000 ms after the
                    // second; the third failure throws before this point.
                    await Task.Delay(1000 * (attempt + 1), token);
                }
                token.ThrowIfCancellationRequested(); SafeFiles.NoLinks(target); Directory.CreateDirectory(Path.GetDirectoryName(target));
                // For install-only-if-missing files, a target that appeared meanwhile makes Move
                // fail, and that file is kept. Other targets are replaced in place when present
                // and moved to otherwise.
                if (SafeFiles.InstallOnlyIfMissing(file.Path)) { try { File.Move(part, target); } catch (IOException) { SafeFiles.NoLinks(target); if (!File.Exists(target)) throw; } }
                else if (File.Exists(target)) File.Replace(part, target, null); else File.Move(part, target);
                done += file.Size; index++;
                if (progress != null) progress.Report(new UpdateProgress("Установлено", file.Path, done, total, index, files.Count));
            }
        }
        private async Task Download(Uri url, ClientFile file, string part, long done, long total, int index, int count, IProgress<UpdateProgress> progress, CancellationToken token) {
            // With offset fixed at 0, the free-space check always requires the full file size on
            // the drive holding the part file, and a part left from an earlier attempt is overwritten.
            long offset = 0; DriveInfo drive = new DriveInfo(Path.GetPathRoot(part)); if (drive.AvailableFreeSpace < (offset == 0 ? file.Size : 64*1024*1024)) throw new IOException("Недостаточно свободного места.");
            // The linked source cancels on either the caller's token or the stall timer. The
            // request is sent with offset 0.
            using (CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(token)) using (HttpResponseMessage response = await net.Get(url, offset, stall.Token)) using (Stream input = await response.Content.ReadAsStreamAsync())
            using (stall.Token.Register(input.Dispose))
            using (FileStream output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true)) {
                byte[] buffer = new byte[128 * 1024]; int transferred;
                // Each read re-arms a 30-second timer on the linked token. When it fires, the input
                // is disposed so a blocked read ends, and the download counts as a retriable failure.
                while ((transferred = await System.Threading.Tasks.Task.Run(() => { stall.CancelAfter(30000); try { return input.Read(buffer,0,buffer.Length); } catch when (stall.IsCancellationRequested) { throw new OperationCanceledException(stall.Token); } }, stall.Token)) > 0) {
                    // done is a local copy, so it advances progress within this file only. Apply
                    // adds the file size itself after installation.
                    stall.Token.ThrowIfCancellationRequested(); await output.WriteAsync(buffer, 0, transferred); done += transferred;
                    if (progress != null) progress.Report(new UpdateProgress("Скачивание", file.Path, done, total, index, count));
                }
            }
        }
        /// <summary>
        /// Releases the Net instance created in the constructor.
        /// </summary>
        public void Dispose() { net.Dispose(); }
    }
}
