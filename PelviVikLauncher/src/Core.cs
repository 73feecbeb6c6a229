/*
 * Provides the pieces of a game client updater: settings and manifest data types, JSON loading and
 * saving through a temporary file, editing of selected keys in the game's ini file, checks on
 * relative paths from a manifest, SHA-256 hashing of files, and an HTTP client that follows
 * redirects itself. SafeFiles.Under runs Relative on a path first, then rejects any result outside
 * the game root or any step that is a link. Net.Text fetches small documents under a 30 second and
 * 16 MiB cap. Net.Get returns a streaming response that can resume from a byte offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SelviRo
{
    public class PlayerSettings
    {
        public string GameDirectory = "";
        public bool LocalDevelopment;
        public bool LocalManifestEnabled;
        public string Nickname = "";
        public string DiscordSession = "";
        public bool SoundsEnabled = true;
        /// <summary>
        /// The default endpoint is a loopback address, so a local setup only reaches this machine.
        /// </summary>
        public string LocalEndpoint = "127.0.0.1:20003";
        public string LocalGameDirectory = "";
        public string DevelopmentAuthUrl = "http://127.0.0.1:8094/";
    }

    public class ReleaseManifest
    {
        public int SchemaVersion;
        public string Version;
        public string BaseUrl;
        public List<ClientFile> Files;
        public List<string> Directories;
    }

    public class ClientFile
    {
        public string Path;
        public long Size;
        public string Sha256;
    }

    public class VerifiedFile
    {
        public string Path;
        public string Sha256;
        public long Size;
        public long LastWriteUtcTicks;
    }

    public class VerificationCache
    {
        public string ManifestKey;
        public List<VerifiedFile> Files = new List<VerifiedFile>();
    }

    /// <summary>
    /// A plain progress record. The constructor copies each argument into the field of the same
    /// name.
    /// </summary>
    public class UpdateProgress
    {
        public string Stage;
        public string File;
        public long Done;
        public long Total;
        public int Index;
        public int Count;
        public UpdateProgress(string stage, string file, long done, long total, int index, int count)
        {
            Stage = stage;
            File = file;
            Done = done;
            Total = total;
            Index = index;
            Count = count;
        }
    }

    public static class Json
    {
        public static T Parse<T>(string value)
        {
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // This is 16 MiB, the same cap Net.Text puts on a downloaded document, so any text
            // Text accepts is not refused here for its length.
            serializer.MaxJsonLength = 16777216;
            return serializer.Deserialize<T>(value);
        }
        public static T Read<T>(string path)
        {
            return Parse<T>(File.ReadAllText(path, Encoding.UTF8));
        }
        /// <summary>
        /// Writes the full JSON to a sibling ".tmp" file before touching the target. A failure
        /// during serialization or writing leaves the previous file unchanged.
        /// </summary>
        public static void Write(string path, object value)
        {
            // GetFullPath makes sure a bare file name still yields a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temporary = path + ".tmp";
            // UTF8Encoding(false) writes no byte order mark. An old ".tmp" left behind by an
            // earlier run is simply overwritten.
            File.WriteAllText(temporary, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value), new UTF8Encoding(false));
            // File.Replace swaps the temporary file into place, with no backup kept. It needs the
            // target to exist, so a first save uses Move instead.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }

    public static class GothicIni
    {
        /// <summary>
        /// Lists the only keys this class reads or writes, each mapped to the ini section it
        /// belongs in. Lookups ignore case.
        /// </summary>
        static readonly Dictionary<string, string> Sections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"ZVidResFullscreenX","VIDEO"},{"ZVidResFullscreenY","VIDEO"},{"ZStartupWindowed","VIDEO"},{"BloodDetail","GAME"},{"SightValue","PERFORMANCE"},{"MusicVolume","SOUND"},{"MusicEnabled","SOUND"},{"SoundEnabled","SOUND"},{"ZFogDisabled","RENDERER_D3D"},{"ZFogRadial","RENDERER_D3D"},{"ZEnableTaskSwitch","INTERNAL"}
        };
        /// <summary>
        /// Windows code page 1251 (Cyrillic) is used for both reading and writing, so text that is
        /// not ASCII survives a round trip.
        /// </summary>
        static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

        public static string PathFor(string gameRoot)
        {
            return Path.Combine(gameRoot, "System", "Gothic.ini");
        }
        public static Dictionary<string, string> Read(string gameRoot)
        {
            string path = PathFor(gameRoot);
            if (!File.Exists(path)) throw new FileNotFoundException("Не найден System\\Gothic.ini. Выберите папку установленной Gothic II.", path);
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Duplicate keys are handled by letting later lines overwrite earlier ones, so the
            // last occurrence wins. Section headers are ignored, so a key is matched in whatever
            // section it appears.
            string[] lines = File.ReadAllLines(path, Cp1251);
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                int pos = t.IndexOf('=');
                // pos <= 0 skips lines that have no '=' or that start with it. Lines beginning
                // with ';' are comments.
                if (pos <= 0 || t.StartsWith(";")) continue;
                string key = t.Substring(0, pos).Trim();
                if (Sections.ContainsKey(key)) values[key] = t.Substring(pos + 1).Trim();
            }
            return values;
        }
        public static void Write(string gameRoot, IDictionary<string, string> values)
        {
            string path = PathFor(gameRoot);
            // NoLinks throws if the ini file or any folder above it is a reparse point. It runs
            // before anything is read.
            SafeFiles.NoLinks(path);
            List<string> lines = File.ReadAllLines(path, Cp1251).ToList();
            Dictionary<string, string> pending = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                int pos = t.IndexOf('=');
                if (pos <= 0 || t.StartsWith(";")) continue;
                string key = t.Substring(0, pos).Trim();
                string value;
                // A key is removed from pending after its first match, so only the first
                // occurrence in the file is rewritten. Example: "  ZStartupWindowed = 0" given "1"
                // becomes "  ZStartupWindowed=1". The indent and the key's original spelling are
                // kept, and the spaces around '=' are dropped.
                if (!pending.TryGetValue(key, out value)) continue;
                int indent = lines[i].Length - lines[i].TrimStart().Length;
                lines[i] = new string(' ', indent) + key + "=" + value;
                pending.Remove(key);
            }
            // Keys with no existing line are grouped by section. Sections found in the file are
            // sorted by where they end, last first, and sections not found (end -1) come after
            // them.
            foreach (string section in Sections.Values.Distinct().OrderByDescending(delegate(string value) { return FindSectionEnd(lines, value); }))
            {
                string currentSection = section;
                var sectionValues = pending.Where(delegate(KeyValuePair<string, string> pair) { return string.Equals(Sections[pair.Key], currentSection, StringComparison.OrdinalIgnoreCase); }).ToList();
                if (sectionValues.Count == 0) continue;
                // The end is looked up again here instead of reusing the sort key, because earlier
                // insertions shift line indexes.
                int end = FindSectionEnd(lines, section);
                // A missing section is appended after a blank line, and end moves past the new
                // header so its keys follow it.
                if (end < 0) { lines.Add(""); lines.Add("[" + section + "]"); end = lines.Count; }
                foreach (KeyValuePair<string, string> value in sectionValues) { lines.Insert(end++, value.Key + "=" + value.Value); pending.Remove(value.Key); }
            }
            File.WriteAllLines(path, lines, Cp1251);
        }
        /// <summary>
        /// Returns the index of the first header after the first matching section, which is where
        /// its new keys go. Returns lines.Count if that section runs to the end of the file, or -1
        /// if it is absent. Example: ["[VIDEO]","a=1","","[GAME]"] for VIDEO gives 3, after the
        /// blank line.
        /// </summary>
        static int FindSectionEnd(List<string> lines, string section)
        {
            bool inside = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("[") && t.EndsWith("]"))
                {
                    if (inside) return i;
                    inside = string.Equals(t.Substring(1, t.Length - 2), section, StringComparison.OrdinalIgnoreCase);
                }
            }
            return inside ? lines.Count : -1;
        }
    }

    public static class SafeFiles
    {
        /// <summary>
        /// Expects forward-slash paths. A path counts as a log if any folder is named "logs", or if
        /// the name is log.txt, ends in _log.txt or .log, or contains ".log.", such as "x.log.1".
        /// Matching ignores case.
        /// </summary>
        public static bool IsRuntimeLog(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string value = path.ToLowerInvariant();
            string[] parts = value.Split('/');
            if (parts.Any(delegate(string part) { return part == "logs"; })) return true;
            string name = parts[parts.Length - 1];
            return name == "log.txt" || name.EndsWith("_log.txt") || name.EndsWith(".log") || name.Contains(".log.");
        }
        /// <summary>
        /// These are user-editable config files. The exact lowercase paths, plus any .ini file
        /// under system/gd3d11/zenresources/, return true.
        /// </summary>
        public static bool InstallOnlyIfMissing(string path)
        {
            string value = path.ToLowerInvariant();
            return value == "system/gothic.ini" || value == "system/systempack.ini" || value == "system/dixi.ini" ||
                value == "system/dxcfg.ini" || value == "system/log.txt" || value == "system/paths.d" ||
                value == "system/gd3d11/usersettings.ini" ||
                (value.StartsWith("system/gd3d11/zenresources/") && value.EndsWith(".ini"));
        }
        public static string Relative(string value)
        {
            // The colon check rules out drive-qualified paths. Backslashes and a leading '/' are
            // refused, so only relative paths with forward slashes pass.
            if (string.IsNullOrEmpty(value) || value.Length > 200 || value.Contains("\\") || value.StartsWith("/") || value.Contains(":")) throw new InvalidDataException("Недопустимый путь: " + value);
            // An empty segment rules out "a//b" and a trailing slash. A trailing dot or space is
            // refused because Windows drops it from names. Reserved device names are refused with
            // or without an extension, e.g. "nul.txt".
            foreach (string s in value.Split('/')) if (s.Length == 0 || s == "." || s == ".." || s.EndsWith(".") || s.EndsWith(" ") || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(s, "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)", RegexOptions.IgnoreCase)) throw new InvalidDataException("Недопустимый путь: " + value);
            string n = value.ToLowerInvariant();
            // Under multiplayer/store, only .vdf files directly inside divineshard or rgc, plus those
            // folders themselves, are allowed. Every other store path counts as server-side.
            bool serverStore = Regex.IsMatch(n, @"\Amultiplayer/store/(?:divineshard|rgc)/[^/]+\.vdf\z");
            bool serverStoreRoot = n == "multiplayer" || n == "multiplayer/store" || n == "multiplayer/store/divineshard" || n == "multiplayer/store/rgc";
            // Everything under multiplayer/version/ is refused except the single file
            // multiplayer/version/0.3.9.dll.
            bool fixedG2o = n.StartsWith("multiplayer/version/") && n != "multiplayer/version/0.3.9.dll";
            if (fixedG2o || n.StartsWith("multiplayer/launcher/") || n.StartsWith("multiplayer/update/") || n == "multiplayer/update_uuid" || n == "multiplayer/g2o_urlprotocol.exe") throw new InvalidDataException("Версия G2O 0.3.9.3 зафиксирована; обновление запрещено: " + value);
            if (n.StartsWith("gamemodes/") || n.StartsWith("filterscripts/") || n.StartsWith("sql/") || n.StartsWith("config/") ||
                n.StartsWith("private/") || n.StartsWith("server/") || (n.StartsWith("multiplayer/store/") && !serverStore && !serverStoreRoot) || n.EndsWith("config.local.json") ||
                n == "config.xml" || n == "g2o_server.x86.exe" || n == "g2o_server.exe" || n == "gmp_server.exe" ||
                n == "gmp_server.ini" || n == "server_log.txt" || n == "start_server.bat") throw new InvalidDataException("Серверные файлы не входят в клиент: " + value);
            if (n.StartsWith(".raven-") || n.StartsWith("saves/") || n.StartsWith("saves_") || n.EndsWith("/gmp_connect.cfg") || n == "system/gmp_config.cfg" || n == "launcher.json") throw new InvalidDataException("Личные настройки и служебные файлы не входят в обновление: " + value);
            // The input comes back unchanged, not lowercased. Callers can use the result or rely
            // only on the exception.
            return value;
        }
        public static string Under(string root, string relative)
        {
            // Called only for its exceptions; a path that fails is never combined with root.
            Relative(relative);
            string prefix = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(prefix, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator on prefix stops a sibling folder such as "Game2" from passing
            // the prefix check for "Game".
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Путь вне папки игры.");
            // Checks the root and its ancestors, then each step from root down to the target. This
            // catches a junction anywhere along the way, even though GetFullPath does not resolve
            // links.
            NoLinks(prefix.TrimEnd('\\', '/')); string current = prefix;
            foreach (string part in relative.Split('/')) { current = Path.Combine(current, part); NoLinks(current); }
            return path;
        }
        /// <summary>
        /// Walks from the full path up to the drive root, where GetDirectoryName returns null.
        /// Entries that do not exist yet are skipped, so this can run before a file or folder is
        /// created.
        /// </summary>
        public static void NoLinks(string path)
        {
            string p = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(p))
            {
                if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Ссылки и junction в папке клиента не поддерживаются: " + p);
                p = Path.GetDirectoryName(p);
            }
        }
        public static string Hash(string path, CancellationToken token)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                byte[] buffer = new byte[1024 * 1024];
                int n;
                // Reads in 1 MiB blocks and checks cancellation after each read. The file is
                // opened with FileShare.Read, so other readers can keep it open but a writer
                // holding it open makes the open fail.
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, n, buffer, 0); }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // Produces 64 lowercase hex characters with no separators.
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    public sealed class Net : IDisposable
    {
        readonly HttpClient http;
        readonly bool local;
        public Net(bool allowLocal)
        {
            local = allowLocal;
            // This assignment is process-wide and leaves TLS 1.2 as the only enabled protocol for
            // every connection in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Automatic redirects are off so Get can check each hop with ValidateUrl. With no
            // decompression, the body arrives byte for byte, which keeps Range offsets meaningful.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None });
            // No client-level timeout; each call relies on its CancellationToken, and Text adds
            // its own 30 second limit.
            http.Timeout = Timeout.InfiniteTimeSpan;
            http.DefaultRequestHeaders.UserAgent.ParseAdd("NorneRel/1.0");
        }
        public static void ValidateUrl(Uri uri, bool local)
        {
            // Rejects relative URIs, embedded credentials and fragments. Plain HTTP passes only
            // when local is true and the host is loopback.
            if (!uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) ||
                !((uri.Scheme == Uri.UriSchemeHttps) || (local && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
                throw new InvalidDataException("Нужен HTTPS-адрес. HTTP разрешён только для localhost при AllowLocalHttp=true.");
        }
        public async Task<HttpResponseMessage> Get(Uri uri, long offset, CancellationToken token, bool noCache = false)
        {
            // Allows six requests in all: the first plus up to five redirects. ValidateUrl runs
            // again on every hop.
            for (int redirect = 0; redirect < 6; redirect++)
            {
                ValidateUrl(uri, local);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    request.Headers.AcceptEncoding.ParseAdd("identity");
                    if (noCache) request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    // A positive offset asks for bytes from that offset to the end, to resume a
                    // download. Each redirected request carries the same Range and no-cache
                    // header.
                    if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
                    HttpResponseMessage response;
                    // ResponseHeadersRead returns once headers arrive, so the caller streams the
                    // body and must dispose the response. Cancellation is not caught here and
                    // reaches the caller unchanged.
                    try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token); }
                    catch (HttpRequestException ex) {
                        // The innermost exception usually holds the socket or TLS reason, which is
                        // added to the message.
                        Exception root = ex; while (root.InnerException != null) root = root.InnerException;
                        string localHint = uri.IsLoopback ? " Для локального теста владельца запустите Start-Local-Hosting.cmd в папке LauncherG2O\\Server." : " Проверьте подключение к интернету и доступность хостинга обновлений.";
                        throw new HttpRequestException("Недоступен хостинг обновлений: " + uri.GetLeftPart(UriPartial.Authority) + "." + localHint + " Причина: " + root.Message, ex);
                    }
                    int code = (int)response.StatusCode;
                    if (code == 301 || code == 302 || code == 303 || code == 307 || code == 308)
                    {
                        Uri location = response.Headers.Location; response.Dispose();
                        if (location == null) throw new IOException("Редирект без адреса.");
                        // A relative Location is resolved against the current URI. Error statuses
                        // are not redirects, so they are returned as they are for the caller to
                        // check.
                        uri = new Uri(uri, location); continue;
                    }
                    return response;
                }
            }
            throw new IOException("Слишком много перенаправлений.");
        }
        public async Task<string> Text(Uri uri, CancellationToken token, bool noCache = false)
        {
            using (CancellationTokenSource limited = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The linked token cancels on the caller's token or after 30 seconds, whichever
                // comes first. The limit covers the headers and the whole body.
                limited.CancelAfter(TimeSpan.FromSeconds(30));
                using (HttpResponseMessage response = await Get(uri, 0, limited.Token, noCache))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    using (MemoryStream memory = new MemoryStream())
                    {
                        byte[] buffer = new byte[65536]; int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, limited.Token)) > 0)
                        {
                            // The check runs before each write, so exactly 16 MiB is accepted and
                            // one more byte throws.
                            if (memory.Length + read > 16 * 1024 * 1024) throw new InvalidDataException("Manifest превышает 16 МБ.");
                            memory.Write(buffer, 0, read);
                        }
                        // A leading byte order mark decodes to U+FEFF and is trimmed so a JSON
                        // parser sees '{' first.
                        return Encoding.UTF8.GetString(memory.ToArray()).TrimStart('\uFEFF');
                    }
                }
            }
        }
        public void Dispose() { http.Dispose(); }
    }
}
