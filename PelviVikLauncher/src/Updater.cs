/*
 * Fetches a release manifest, checks it, compares the install under a root folder against it and
 * downloads whatever is absent or different. Fetch parses and validates the manifest. Check hashes
 * each listed file and returns the ones to fetch; it skips hashing where a verification cache
 * bound to ManifestKey still matches. Apply downloads those files into hash-named .part files
 * under .raven-cache, resuming and retrying, then moves them into place. Validate runs again at
 * the start of Check and Apply, and Dispose releases the Net instance this object creates.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SelviRo {
    public sealed class Updater : IDisposable {
        private readonly Net net;
        private readonly LauncherConfig config;
        public Updater(LauncherConfig cfg) { config = cfg; net = new Net(cfg.AllowLocalHttp); }
        /// <summary>
        /// Throws InvalidDataException on the first broken rule and returns nothing; the local flag
        /// is passed on to Net.ValidateUrl.
        /// </summary>
        public static void Validate(ReleaseManifest manifest, bool local){
            // Requires schema 1, a version, between 1 and 100000 files, and at most 100000
            // directories.
            if(manifest==null||manifest.SchemaVersion!=1||string.IsNullOrWhiteSpace(manifest.Version)||manifest.Files==null||manifest.Files.Count==0||manifest.Files.Count>100000||(manifest.Directories!=null&&manifest.Directories.Count>100000))
                throw new InvalidDataException("Некорректный или пустой manifest (ожидается SchemaVersion=1).");
            // A trailing slash matters because Apply resolves file paths with new Uri(base,
            // relative); without it the last segment of BaseUrl would be replaced.
            var baseUri=new Uri(manifest.BaseUrl);Net.ValidateUrl(baseUri,local);if(!baseUri.AbsolutePath.EndsWith("/",StringComparison.Ordinal)||!string.IsNullOrEmpty(baseUri.Query))throw new InvalidDataException("BaseUrl должен оканчиваться / и не содержать query.");
            // Case-insensitive set, so "Data/a.vdf" and "data/A.vdf" count as a duplicate.
            var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
            foreach(var f in manifest.Files){
                if(f==null)throw new InvalidDataException("Пустая запись файла.");SafeFiles.Relative(f.Path);
                string pinned;
                // For three fixed paths, matched without regard to case, the manifest hash must
                // equal a built-in value; other paths are not constrained here.
                switch(f.Path.ToLowerInvariant()){
                    case "system/gothic2.exe":pinned="0655b4811e008a353ce372fde463ef00b6101f3e89be850e2f14980140447c7f";break;
                    case "system/wsock32.dll":pinned="a28153975f0328b9d4f77648ea500fa788fcc581c322793d7f9f6560e716fd5c";break;
                    case "multiplayer/version/0.3.9.dll":pinned="7f6743e97c214002b48bb4b944a0daf66f6a2566a7608d52335b5cdb144ffab4";break;
                    default:pinned=null;break;
                }
                if(pinned!=null&&!string.Equals(pinned,f.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("G2O binary does not match the pinned version: "+f.Path);
                // A hash must be exactly 64 hex digits; sizes may be zero but not negative.
                if(!paths.Add(f.Path)||f.Size<0||f.Sha256==null||!Regex.IsMatch(f.Sha256,"^[a-fA-F0-9]{64}$"))throw new InvalidDataException("Некорректная запись файла: "+f.Path);
                // checked makes a sum past long.MaxValue throw OverflowException instead of
                // wrapping.
                total=checked(total+f.Size);
            }
            // Rejects a path that is also a parent folder of another path: for "a/b/c" it tests
            // "a/b", then "a".
            foreach(var path in paths){
                var parent=path;while(parent.Contains('/')){parent=parent.Substring(0,parent.LastIndexOf('/'));if(paths.Contains(parent))throw new InvalidDataException("Конфликт файла и каталога: "+parent);}
            }
            // Directories must be unique, ignoring case, and must not also be listed as files.
            if(manifest.Directories!=null){var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var directory in manifest.Directories){SafeFiles.Relative(directory);if(!directories.Add(directory)||paths.Contains(directory))throw new InvalidDataException("Некорректный каталог: "+directory);}}
        }
        public async Task<ReleaseManifest> Fetch(CancellationToken token) {
            if(string.IsNullOrWhiteSpace(config.ManifestUrl)) throw new InvalidOperationException("Администратор ещё не задал ManifestUrl в launcher.json. См. README.md.");
            var manifest = Json.Parse<ReleaseManifest>(await net.Text(new Uri(config.ManifestUrl),token,true));
            Validate(manifest,config.AllowLocalHttp);
            return manifest;
        }
        /// <summary>
        /// Builds lines of "path\nsize\nlowercase hash\n" in ordinal path order, then "D\ndir\n"
        /// for each directory. It hashes the whole text as UTF-8 into 64 lowercase hex characters,
        /// so reordering the manifest keeps the key and any content change alters it.
        /// </summary>
        internal static string ManifestKey(ReleaseManifest manifest) {
            var builder=new StringBuilder();
            foreach(var value in manifest.Files.OrderBy(value=>value.Path,StringComparer.Ordinal))builder.Append(value.Path).Append('\n').Append(value.Size).Append('\n').Append(value.Sha256.ToLowerInvariant()).Append('\n');
            if(manifest.Directories!=null)foreach(var value in manifest.Directories.OrderBy(value=>value,StringComparer.Ordinal))builder.Append("D\n").Append(value).Append('\n');
            using(var digest=SHA256.Create())return BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Replace("-","").ToLowerInvariant();
        }
        private static string VerificationCachePath(string root){
            var directory=Path.Combine(root,".raven-cache");SafeFiles.NoLinks(directory);Directory.CreateDirectory(directory);
            return Path.Combine(directory,"verified.json");
        }
        /// <summary>
        /// Returns an empty map when the cache is missing, unreadable, invalid or written for
        /// another manifest key; an empty map makes Check hash every file.
        /// </summary>
        private static Dictionary<string,VerifiedFile> LoadVerificationCache(string root,ReleaseManifest manifest){
            var result=new Dictionary<string,VerifiedFile>(StringComparer.Ordinal);
            try{var cache=Json.Read<VerificationCache>(VerificationCachePath(root));if(cache==null||cache.ManifestKey!=ManifestKey(manifest)||cache.Files==null)return result;
                // Entries with a bad hash, negative size or zero write time are dropped; a later
                // duplicate path overwrites an earlier one.
                foreach(var file in cache.Files){if(file!=null&&!string.IsNullOrEmpty(file.Path)&&file.Size>=0&&file.LastWriteUtcTicks>0&&file.Sha256!=null&&Regex.IsMatch(file.Sha256,"^[a-fA-F0-9]{64}$")){SafeFiles.Relative(file.Path);result[file.Path]=file;}}
            }catch{}
            return result;
        }
        /// <summary>
        /// Overwrites the cache with only the files verified in the latest Check.
        /// </summary>
        private static void SaveVerificationCache(string root,ReleaseManifest manifest,IEnumerable<VerifiedFile> files){
            Json.Write(VerificationCachePath(root),new VerificationCache{ManifestKey=ManifestKey(manifest),Files=files.OrderBy(value=>value.Path,StringComparer.Ordinal).ToList()});
        }
        private static void EnsureDirectories(string root,ReleaseManifest manifest){
            if(manifest.Directories==null)return;
            // Ordinal order creates parents before children, for example "a" before "a/b".
            foreach(var directory in manifest.Directories.OrderBy(value=>value,StringComparer.Ordinal)){var full=SafeFiles.Under(root,directory);SafeFiles.NoLinks(full);if(!Directory.Exists(full))Directory.CreateDirectory(full);}
        }
        /// <summary>
        /// Fills a missing DivineShard store file by copying the same relative file from the RGC
        /// store. It returns true only if the copy had the manifest size and hash and the target
        /// now exists.
        /// </summary>
        private static bool ReuseLegacyStore(string root,ClientFile file,string target,CancellationToken token){
            if(!file.Path.StartsWith("Multiplayer/store/DivineShard/",StringComparison.OrdinalIgnoreCase)||File.Exists(target))return false;
            var source=SafeFiles.Under(root,"Multiplayer/store/RGC/"+file.Path.Substring("Multiplayer/store/DivineShard/".Length));
            if(!File.Exists(source)||new FileInfo(source).Length!=file.Size)return false;
            // The random temp name keeps parallel runs from writing the same file; the finally
            // block removes it whether or not it was moved.
            Directory.CreateDirectory(Path.GetDirectoryName(target));var part=target+".migration-"+Guid.NewGuid().ToString("N")+".tmp";
            try{
                using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read))using(var output=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                    var data=new byte[131072];int read;while((read=input.Read(data,0,data.Length))>0){token.ThrowIfCancellationRequested();output.Write(data,0,read);}
                }
                if(new FileInfo(part).Length!=file.Size||!string.Equals(SafeFiles.Hash(part,token),file.Sha256,StringComparison.OrdinalIgnoreCase))return false;
                token.ThrowIfCancellationRequested();SafeFiles.NoLinks(target);
                // If Move fails but the target exists, another writer got there first and that
                // file is accepted.
                try{File.Move(part,target);}catch(IOException){if(!File.Exists(target))throw;}
                return File.Exists(target);
            }catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
            finally{if(File.Exists(part))File.Delete(part);}
        }
        /// <summary>
        /// Deletes Data/WEB.vdf only after every file has been verified and when no manifest path
        /// ends in WEB.vdf. The replacement HTML.vdf must exist with the manifest size and hash,
        /// and the old file must match the given size and hash. It returns true only when the
        /// delete happened.
        /// </summary>
        internal static bool CleanupRetiredWeb(string root,ReleaseManifest manifest,bool allFilesVerified,long retiredSize,string retiredHash,CancellationToken token){
            token.ThrowIfCancellationRequested();
            if(!allFilesVerified||manifest.Files.Any(f=>Regex.IsMatch(f.Path,"(?:^|/)WEB\\.vdf$",RegexOptions.IgnoreCase)))return false;
            // SingleOrDefault throws if the path occurs twice; Validate already rejects such
            // duplicates.
            var replacement=manifest.Files.SingleOrDefault(f=>string.Equals(f.Path,"Multiplayer/store/DivineShard/HTML.vdf",StringComparison.OrdinalIgnoreCase));if(replacement==null)return false;
            try{
                var retired=SafeFiles.Under(root,"Data/WEB.vdf");if(!File.Exists(retired))return false;
                // The write time is kept so a change during the long hash can be detected before
                // deleting.
                var info=new FileInfo(retired);var sentinelTicks=info.LastWriteTimeUtc.Ticks;
                if(info.Length!=retiredSize||!string.Equals(SafeFiles.Hash(retired,token),retiredHash,StringComparison.OrdinalIgnoreCase))return false;
                var required=SafeFiles.Under(root,replacement.Path);
                if(!File.Exists(required)||new FileInfo(required).Length!=replacement.Size||!string.Equals(SafeFiles.Hash(required,token),replacement.Sha256,StringComparison.OrdinalIgnoreCase))return false;
                token.ThrowIfCancellationRequested();
                SafeFiles.NoLinks(retired);
                var current=new FileInfo(retired);
                // Rechecks existence, length and write time just before the delete; any difference
                // keeps the file.
                if(!current.Exists||current.Length!=retiredSize||current.LastWriteTimeUtc.Ticks!=sentinelTicks)return false;
                File.Delete(retired);return true;
            }catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
        }
        /// <summary>
        /// Returns files that are absent or whose size or hash differ, in manifest order. Runtime
        /// logs are never returned, and install-only-if-missing files are returned only when
        /// absent.
        /// </summary>
        public async Task<List<ClientFile>> Check(string root,ReleaseManifest manifest,IProgress<UpdateProgress> progress,CancellationToken token) {
            Validate(manifest,config.AllowLocalHttp);
            return await Task.Run(()=>{
                EnsureDirectories(root,manifest);
                var missing=new List<ClientFile>();var done=0;var cache=LoadVerificationCache(root,manifest);var verified=new List<VerifiedFile>();
                foreach(var file in manifest.Files){token.ThrowIfCancellationRequested();
                    if(SafeFiles.IsRuntimeLog(file.Path)){done++;continue;}
                    // Progress reports the same counter as both bytes and files, because this
                    // phase counts files.
                    var full=SafeFiles.Under(root,file.Path);if(progress!=null)progress.Report(new UpdateProgress("Проверка",file.Path,done,manifest.Files.Count,done,manifest.Files.Count));
                    if(!File.Exists(full))ReuseLegacyStore(root,file,full,token);
                    if(!File.Exists(full)){missing.Add(file);done++;continue;}
                    if(SafeFiles.InstallOnlyIfMissing(file.Path)){done++;continue;}
                    var info=new FileInfo(full);
                    // A cache hit needs the current length and write time to equal the cached ones
                    // and the cached hash to equal the manifest hash; the file is then not
                    // re-read.
                    var cached=info.Length==file.Size&&cache.TryGetValue(file.Path,out var item)&&item.Size==info.Length&&item.LastWriteUtcTicks==info.LastWriteTimeUtc.Ticks&&string.Equals(item.Sha256,file.Sha256,StringComparison.OrdinalIgnoreCase);
                    // On a cache miss the size is compared first, so a wrong-size file is never
                    // hashed.
                    if(!cached&&(info.Length!=file.Size||!string.Equals(SafeFiles.Hash(full,token),file.Sha256,StringComparison.OrdinalIgnoreCase))){missing.Add(file);done++;continue;}
                    verified.Add(new VerifiedFile{Path=file.Path,Sha256=file.Sha256,Size=info.Length,LastWriteUtcTicks=info.LastWriteTimeUtc.Ticks});
                    done++;
                }
                // Saved even when files are missing, so verified files skip hashing on the next
                // run.
                SaveVerificationCache(root,manifest,verified);
                // Cleanup runs only when nothing is missing; the fixed size and hash identify the
                // retired file.
                CleanupRetiredWeb(root,manifest,missing.Count==0,849743964L,"36d58ad03fa5fe57065a48ef6485f3191eafb54cf392760ab327e220e839d244",token);
                return missing;
            },token);
        }
        /// <summary>
        /// Installs the list returned by Check, one file after another. Each file first lands in a
        /// .part named by its lowercase hash in .raven-cache, so an interrupted download resumes on
        /// the next call.
        /// </summary>
        public async Task Apply(string root,ReleaseManifest manifest,List<ClientFile> files,IProgress<UpdateProgress> progress,CancellationToken token) {
            Validate(manifest,config.AllowLocalHttp);var cacheDir=Path.Combine(root,".raven-cache");SafeFiles.NoLinks(cacheDir);Directory.CreateDirectory(cacheDir);
            // The byte total leaves out runtime logs because they are skipped below.
            var total=files.Where(f=>!SafeFiles.IsRuntimeLog(f.Path)).Sum(f=>f.Size);var done=0L;var index=0;
            foreach(var file in files){
                token.ThrowIfCancellationRequested();if(SafeFiles.IsRuntimeLog(file.Path)){index++;continue;}var target=SafeFiles.Under(root,file.Path);if(SafeFiles.InstallOnlyIfMissing(file.Path)&&File.Exists(target)){done+=file.Size;index++;continue;}var part=Path.Combine(cacheDir,file.Sha256.ToLowerInvariant()+".part");
                // Each path segment is escaped on its own so "/" stays a separator while spaces
                // and "#" are encoded.
                SafeFiles.NoLinks(part);var url=new Uri(new Uri(manifest.BaseUrl),string.Join("/",file.Path.Split('/').Select(Uri.EscapeDataString)));
                // At most three attempts, with waits of 1000 ms and then 2000 ms between them.
                for(var attempt=0;;attempt++){
                    try{
                        await Download(url,file,part,done,total,index,files.Count,progress,token);
                        // A hash mismatch deletes the part so the next attempt starts from zero
                        // rather than resuming corrupt data.
                        if(!string.Equals(await Task.Run(()=>SafeFiles.Hash(part,token),token),file.Sha256,StringComparison.OrdinalIgnoreCase))
                        {File.Delete(part);throw new IOException("SHA-256 не совпадает: "+file.Path);}break;
                    }catch(Exception ex){
                        // User cancellation ends the loop at once; an OperationCanceledException
                        // without it came from Download's 30-second timeout and is retried.
                        if(token.IsCancellationRequested)throw new OperationCanceledException(token);
                        if((ex is IOException||ex is HttpRequestException||ex is OperationCanceledException)&&attempt<2){
                            if(progress!=null)progress.Report(new UpdateProgress("Повтор загрузки "+(attempt+2)+"/3",file.Path,done,total,index,files.Count));
                            await Task.Delay(1000*(attempt+1),token);continue;
                        }
                        throw;
                    }
                }
                token.ThrowIfCancellationRequested();SafeFiles.NoLinks(target);Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Move does not overwrite, so a file that appeared meanwhile is kept; Replace
                // swaps an existing target.
                if(SafeFiles.InstallOnlyIfMissing(file.Path)){try{File.Move(part,target);}catch(IOException){SafeFiles.NoLinks(target);if(!File.Exists(target))throw;}}
                else if(File.Exists(target))File.Replace(part,target,null);else File.Move(part,target);
                done+=file.Size;index++;if(progress!=null)progress.Report(new UpdateProgress("Установлено",file.Path,done,total,index,files.Count));
            }
        }
        /// <summary>
        /// Resumes from the bytes already in the part file and appends the rest. A part larger than
        /// the manifest size is discarded, and one of exactly that size is returned at once for
        /// hashing.
        /// </summary>
        private async Task Download(Uri url,ClientFile file,string part,long done,long total,int index,int count,IProgress<UpdateProgress> progress,CancellationToken token) {
            var existing=File.Exists(part)?new FileInfo(part).Length:0L;if(existing>file.Size){File.Delete(part);existing=0;}if(existing==file.Size&&File.Exists(part))return;
            var drive=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(part)));
            // Needs the remaining bytes plus 1 MiB free: with 400 of 1000 bytes present, 600 +
            // 1048576 bytes.
            if(drive.AvailableFreeSpace<file.Size-existing+1048576L)throw new IOException("Недостаточно свободного места для "+file.Path);
            using(var linked=CancellationTokenSource.CreateLinkedTokenSource(token)){
                // The linked source gives a 30-second deadline, restarted before every read, so a
                // stalled connection is cancelled.
                linked.CancelAfter(TimeSpan.FromSeconds(30));using(var response=await net.Get(url,existing,linked.Token,false)){
                // 416 on a resume deletes the part so the retry starts from zero.
                if(response.StatusCode==System.Net.HttpStatusCode.RequestedRangeNotSatisfiable&&existing>0){File.Delete(part);throw new IOException("Сервер отклонил Range; загрузка начнётся заново.");}
                response.EnsureSuccessStatusCode();
                if(response.Content.Headers.ContentEncoding.Any(e=>e!="identity"))throw new IOException("Сервер сжимает бинарные файлы; отключите Content-Encoding.");
                // A 206 must cover exactly the rest: resuming at 400 of 1000 needs "bytes
                // 400-999/1000". A 200 is a full body and rewrites the part from the start.
                if(response.StatusCode==System.Net.HttpStatusCode.PartialContent){var range=response.Content.Headers.ContentRange;if(range==null||range.Unit!="bytes"||range.From!=existing||range.Length!=file.Size||range.To!=file.Size-1)throw new IOException("Сервер вернул неверный Content-Range.");}
                else if(response.StatusCode==System.Net.HttpStatusCode.OK)existing=0;else throw new IOException("Неожиданный HTTP-ответ: "+response.StatusCode);
                // A declared length must equal the remaining bytes, 600 in the example above.
                if(response.Content.Headers.ContentLength.HasValue&&response.Content.Headers.ContentLength.Value!=file.Size-existing)throw new IOException("Размер ответа не совпадает с manifest.");
                using(var input=await response.Content.ReadAsStreamAsync())using(var output=new FileStream(part,existing==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None,131072,true)){
                    var buffer=new byte[131072];var got=existing;
                    while(true){linked.CancelAfter(TimeSpan.FromSeconds(30));var read=await input.ReadAsync(buffer,0,buffer.Length,linked.Token);if(read==0)break;if(got+read>file.Size)throw new IOException("Ответ длиннее файла в manifest.");
                        await output.WriteAsync(buffer,0,read,token);got+=read;if(progress!=null)progress.Report(new UpdateProgress("Загрузка",file.Path,done+got,total,index+1,count));}
                    // A short stream leaves the received bytes in the part so the next attempt can
                    // resume.
                    if(got!=file.Size)throw new IOException("Соединение прервано. Получено "+got+" из "+file.Size+" байт.");
                }}}
        }
        /// <summary>
        /// Releases the Net instance created in the constructor.
        /// </summary>
        public void Dispose(){net.Dispose();}
    }
}
