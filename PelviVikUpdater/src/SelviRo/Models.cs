/*
 * Defines the plain data classes for launcher configuration, news, account data and release
 * manifests, plus helpers that guard file work inside a game folder. GraphicsRuntimeManifest and
 * GraphicsShimManifest read pinned sizes and SHA-256 values from embedded resources.
 * IsPinnedRuntimeEnabled checks files under System against those values, using SafeFiles.Under and
 * SafeFiles.Hash. Json parses and saves the models with JavaScriptSerializer, and GothicIni edits
 * a fixed set of keys in System/Gothic.ini using code page 1251. SafeFiles.Relative decides which
 * '/'-separated relative paths are acceptable, and Under maps them into the game root while
 * refusing escapes and reparse points.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SelviRo {
public class GraphicsRuntimeManifest{public int Schema;public string Version;public string Label;public string Sha256;public long Size;
public static GraphicsRuntimeManifest LoadEmbedded(){
// Returns null if the resource is missing, the JSON fails to parse, or any check fails: Schema
// must be 1, Size positive, Label non-blank and Sha256 exactly 64 hex digits. Any exception is
// also turned into null, so callers only ever test for null.
try{using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("SelviRo.Graphics.RuntimeManifest.json")){ if(s==null)return null;
 using(var r=new StreamReader(s,Encoding.UTF8)){var m=Json.Parse<GraphicsRuntimeManifest>(r.ReadToEnd());
 return m!=null&&m.Schema==1&&m.Size>0&&!string.IsNullOrWhiteSpace(m.Label)&&Regex.IsMatch(m.Sha256??"",@"\A[0-9a-fA-F]{64}\z")?m:null;}}
}catch{return null;}}
/// <summary>
/// The existence and length checks come first, so &amp;&amp; short-circuits and a file of the wrong
/// size is never hashed. The hash comparison ignores case because Hash returns lowercase hex while
/// the manifest may use either case.
/// </summary>
public bool Matches(string path,CancellationToken token){return File.Exists(path)&&new FileInfo(path).Length==Size&&string.Equals(SafeFiles.Hash(path,token),Sha256,StringComparison.OrdinalIgnoreCase);}}

public class GraphicsShimManifest{public int Schema;public string Path;public string Sha256;public long Size;
public static GraphicsShimManifest LoadEmbedded(){
try{using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("SelviRo.Graphics.ShimManifest.json")){
// When the resource is absent this built-in manifest is used instead. When the resource is present
// but invalid, the method still returns null.
if(s==null)return new GraphicsShimManifest{Schema=1,Path="dxgi.dll",Size=4096,Sha256="423bc6ac70fbc72ba0185feb75d46c9a9340f51c9db8e420b189abd5eac32048"};
using(var r=new StreamReader(s,Encoding.UTF8)){var m=Json.Parse<GraphicsShimManifest>(r.ReadToEnd());
return m!=null&&m.Schema==1&&m.Path=="dxgi.dll"&&m.Size>0&&Regex.IsMatch(m.Sha256??"",@"\A[0-9a-fA-F]{64}\z")?m:null;}}
}catch{return null;}}
/// <summary>
/// Returns true in only two layouts. First: no d3d11.dll entry and no DivineReShade.dll entry, with
/// System/dxgi.dll hashing to legacyRuntimeHash or matching the runtime manifest. Second: no
/// d3d11.dll entry, DivineReShade.dll present as a file, dxgi.dll matching the shim manifest's size
/// and hash, and DivineReShade.dll itself hashing to legacyRuntimeHash. Under throws if a path is
/// invalid or passes through a reparse point.
/// </summary>
public static bool IsPinnedRuntimeEnabled(string root,CancellationToken token){
 const string legacyRuntimeHash="538998f66c0197adcdeadfe8e5ea19dd6ca3253e40399476d291f385ce518b88";
 string dxgi=SafeFiles.Under(root,"System/dxgi.dll"),reshade=SafeFiles.Under(root,"System/DivineReShade.dll"),d3d11=SafeFiles.Under(root,"System/d3d11.dll");
 // Any d3d11.dll entry, even a directory, makes the result false before anything is hashed.
 if(File.Exists(d3d11)||Directory.Exists(d3d11))return false;
 if(!File.Exists(dxgi))return false;
 string actual=SafeFiles.Hash(dxgi,token);
 // Only when nothing at all exists at the DivineReShade.dll path is dxgi.dll judged on its own. A
 // directory with that name leads to the shim branch, where File.Exists then fails.
 if(!File.Exists(reshade)&&!Directory.Exists(reshade)){
  GraphicsRuntimeManifest runtime=GraphicsRuntimeManifest.LoadEmbedded();
  return string.Equals(actual,legacyRuntimeHash,StringComparison.OrdinalIgnoreCase)||(runtime!=null&&runtime.Matches(dxgi,token));
 }
 GraphicsShimManifest m=LoadEmbedded();
 return m!=null&&File.Exists(reshade)&&new FileInfo(dxgi).Length==m.Size&&string.Equals(actual,m.Sha256,StringComparison.OrdinalIgnoreCase)&&string.Equals(SafeFiles.Hash(reshade,token),legacyRuntimeHash,StringComparison.OrdinalIgnoreCase);
}}
public class DownloadLink {
public string Title;
public string Description;
public string Url;
}
public class NewsItem {
public string Id;
public string Date;
public string Title;
public string Text;
public string Html;
public string Url;
public string VideoId;
public string BackgroundUrl;
public int? BackgroundOpacity;
}
public class SocialLink {
public string Type;
public string Title;
public string Description;
public string Url;
}
public class ServerSettings {
public string Host;
public string MirrorHost;
public int MirrorPort = 20003;
public string AuthBaseUrl;
public string ManifestUrl;
public int Port;
}
public class NewsFeed {
public ServerSettings Server;
public List<NewsItem> News = new List<NewsItem>();
public List<NewsItem> DevBlog = new List<NewsItem>();
public List<SocialLink> Links = new List<SocialLink>();
public List<DownloadLink> DownloadLinks = new List<DownloadLink>();
}
public class ViolationItem {
public string Date;
public string Title;
public string Details;
public string ExpiresAt;
public string Status;
}
public class AccountProfile {
public bool DatabaseAvailable;
public bool DailyRewardClaimed;
public bool IsAdministrator;
public bool HasGameAccount;
public bool RewardsManagedInGame;
public int AdminLevel;
public string RoleId = "";
public string Plan = "Нет активной подписки";
public string SubscriptionStatus = "Не активна";
public string ExpiresAt = "";
public string ManagementUrl = "";
public string SubscriptionTier = "";
public string SubscriptionAccent = "#708090";
public string DailyReward = "";
public string DailyRewardCharacter = "";
public List<CharacterItem> Characters = new List<CharacterItem>();
public List<ViolationItem> Violations = new List<ViolationItem>();
}
public class CharacterItem {
public string Id;
public string Name;
}
public class AdminClaimResult {
public bool AlreadyAdministrator;
public int Level;
}
public class DailyRewardClaim {
public bool Claimed;
public string DailyReward;
public string CharacterId;
}
public class LauncherConfig {
public string Name = "Divine Shard";
public string ServerHost = "127.0.0.1";
public string ManifestUrl = "";
public string WebsiteUrl = "";
public string CommunityUrl = "";
public string NewsUrl = "";
public string DiscordUrl = "";
public string VkUrl = "";
public string BoostyUrl = "";
public string SupportUrl = "";
public string DefaultGameDirectory = "";
public string Language = "ru";
public bool AllowLocalHttp;
public bool LaunchWithoutAdmin = false;
public List<DownloadLink> DownloadLinks = new List<DownloadLink>();
public int ServerPort = 20003;
public string MirrorHost = "";
public int MirrorPort = 20003;
public int NewsRefreshSeconds = 120;
public string DiscordApplicationId = "YOUR_DISCORD_APPLICATION_ID";
public string AuthBaseUrl = "http://127.0.0.1:8094/";
public bool RequireDiscord = true;
public List<NewsItem> News = new List<NewsItem>();
public List<NewsItem> DevBlog = new List<NewsItem>();
public List<SocialLink> Links = new List<SocialLink>();

/// <summary>
/// A non-null advertised value always wins, even if it trims to empty. For example, (configured
/// "a", advertised " ") gives "". Only a null advertised value falls back to configured, and a null
/// configured then becomes "".
/// </summary>
public static string SelectManifestUrl(string configured,string advertised){
return advertised==null?configured??"":advertised.Trim();
}
/// <summary>
/// Throws InvalidDataException on the first rule that fails. Hosts must pass Uri.CheckHostName and
/// contain no ':', which rules out both "host:port" and IPv6 literals. Ports must be in 1–65535 and
/// NewsRefreshSeconds in 30–3600. The non-empty URLs are parsed with new Uri, which throws on
/// malformed or relative input, before Net.ValidateUrl sees them.
/// </summary>
public void Validate(){
if(string.IsNullOrWhiteSpace(ServerHost)||Uri.CheckHostName(ServerHost)==UriHostNameType.Unknown||ServerHost.Contains(":")) throw new InvalidDataException("ServerHost должен быть IPv4 или доменом без порта.");
if(ServerPort<1||ServerPort>65535) throw new InvalidDataException("Неверный порт сервера.");
if(!string.IsNullOrWhiteSpace(MirrorHost)&&(Uri.CheckHostName(MirrorHost)==UriHostNameType.Unknown||MirrorHost.Contains(":"))) throw new InvalidDataException("MirrorHost должен быть IPv4 или доменом без порта.");
if(MirrorPort<1||MirrorPort>65535) throw new InvalidDataException("Неверный порт зеркала.");
if(!string.IsNullOrEmpty(ManifestUrl)) Net.ValidateUrl(new Uri(ManifestUrl),AllowLocalHttp);
if(!string.IsNullOrEmpty(NewsUrl)) Net.ValidateUrl(new Uri(NewsUrl),AllowLocalHttp);
if(NewsRefreshSeconds<30||NewsRefreshSeconds>3600) throw new InvalidDataException("NewsRefreshSeconds должен быть от 30 до 3600.");
// Only News and DownloadLinks are replaced when null. DevBlog and Links are left as they are.
if(News==null) News=new List<NewsItem>();
if(DownloadLinks==null) DownloadLinks=new List<DownloadLink>();
// Exactly two lowercase ASCII letters are accepted, so "ru" passes while "RU" or "rus" throw.
if(!Regex.IsMatch(Language??"","\\A[a-z]{2}\\z")) throw new InvalidDataException("Language: двухбуквенный код языка.");
}
}
public class PlayerSettings {
public string GameDirectory = "";
public string Nickname = "";
public string DiscordSession = "";
public bool SoundsEnabled = true;
public bool LocalDevelopment = false;
public bool LocalManifestEnabled = false;
public string LocalEndpoint = "127.0.0.1:20003";
public string LocalGameDirectory = "";
public string DevelopmentAuthUrl = "http://127.0.0.1:8094/";
}
public class ReleaseManifest {
public int SchemaVersion;
public string Version;
public string BaseUrl;
public List<ClientFile> Files;
public List<string> Directories;
}
public class ClientFile {
public string Path;
public long Size;
public string Sha256;
}
public class VerifiedFile {
public string Path;
public string Sha256;
public long Size;
public long LastWriteUtcTicks;
}
public class VerificationCache {
public string ManifestKey;
public List<VerifiedFile> Files = new List<VerifiedFile>();
}
public class UpdateProgress {
public string Stage;
public string File;
public long Done;
public long Total;
public int Index;
public int Count;
public UpdateProgress(string stage,string file,long done,long total,int index,int count){Stage=stage;File=file;Done=done;Total=total;Index=index;Count=count;}
}
public static class Json {
/// <summary>
/// Parsing allows up to 16 MiB of JSON text.
/// </summary>
public static T Parse<T>(string value){return new JavaScriptSerializer{MaxJsonLength=16*1024*1024}.Deserialize<T>(value);}
public static T Read<T>(string path){return Parse<T>(File.ReadAllText(path,Encoding.UTF8));}
public static void Write(string path,object value){
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
// The JSON is written in full to path + ".tmp", a UTF-8 file without a BOM, and then swapped in.
// File.Replace is used over an existing target and File.Move otherwise, so a failed write leaves
// the old file in place.
string t=path+".tmp";File.WriteAllText(t,new JavaScriptSerializer().Serialize(value),new UTF8Encoding(false));
if(File.Exists(path))File.Replace(t,path,null);else File.Move(t,path);
}
}
public static class GothicIni {
/// <summary>
/// Maps every key this class manages to the INI section it belongs in. Read ignores any other key.
/// In Write, a key not already in the file is looked up here to find its section, so it must be one
/// of these keys.
/// </summary>
static readonly Dictionary<string,string> Sections=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
{"ZVidResFullscreenX","VIDEO"},{"ZVidResFullscreenY","VIDEO"},{"ZStartupWindowed","VIDEO"},{"BloodDetail","GAME"},{"SightValue","PERFORMANCE"},{"MusicVolume","SOUND"},{"MusicEnabled","SOUND"},{"SoundEnabled","SOUND"},
{"ZFogDisabled","RENDERER_D3D"},{"ZFogRadial","RENDERER_D3D"},{"ZEnableTaskSwitch","INTERNAL"}};
static readonly Encoding Cp1251=Encoding.GetEncoding(1251);
public static string PathFor(string gameRoot){return Path.Combine(gameRoot,"System","Gothic.ini");}
public static Dictionary<string,string> Read(string gameRoot){
string p=PathFor(gameRoot);if(!File.Exists(p))throw new FileNotFoundException("Не найден System\\Gothic.ini. Выберите папку установленной Gothic II.",p);
var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
// Lines starting with ';' and lines whose '=' is missing or first are skipped. If a key appears
// twice, the later line wins.
foreach(string raw in File.ReadAllLines(p,Cp1251)){string line=raw.Trim();int i=line.IndexOf('=');if(i<=0||line.StartsWith(";"))continue;string key=line.Substring(0,i).Trim();if(Sections.ContainsKey(key))result[key]=line.Substring(i+1).Trim();}
return result;}
public static void Write(string gameRoot,IDictionary<string,string> values){
string p=PathFor(gameRoot);SafeFiles.NoLinks(p);var lines=File.ReadAllLines(p,Cp1251).ToList();var remaining=new Dictionary<string,string>(values,StringComparer.OrdinalIgnoreCase);
// Rewrites the first line of each supplied key in place, keeping its leading spaces and the key
// spelling found in the file. The key is then removed from remaining, so later duplicate lines
// stay as they were.
for(int i=0;i<lines.Count;i++){string line=lines[i].Trim();int at=line.IndexOf('=');if(at<=0||line.StartsWith(";"))continue;string key=line.Substring(0,at).Trim();string value;if(!remaining.TryGetValue(key,out value))continue;int indent=lines[i].Length-lines[i].TrimStart().Length;lines[i]=new string(' ',indent)+key+"="+value;remaining.Remove(key);}
// Sections still in the file sort first by their end index, and missing ones (-1) sort last in
// their Sections order. Because end is recomputed inside the loop, an insertion into one section
// never leaves a stale index for another.
foreach(var section in Sections.Values.Distinct().OrderByDescending(v=>FindSectionEnd(lines,v))){
var items=remaining.Where(pair=>string.Equals(Sections[pair.Key],section,StringComparison.OrdinalIgnoreCase)).ToList();if(items.Count==0)continue;
// A missing section is created at the end of the file as a blank line plus a header. end then
// points just past the header, so new keys follow it.
int end=FindSectionEnd(lines,section);if(end<0){lines.Add("");lines.Add("["+section+"]");end=lines.Count;}
// Keys are inserted in order just before the next header, after any blank lines that end the
// section.
foreach(var pair in items){lines.Insert(end++,pair.Key+"="+pair.Value);remaining.Remove(pair.Key);}
}
File.WriteAllLines(p,lines,Cp1251);
}
static int FindSectionEnd(List<string> lines,string section){
// Returns the index of the first header after the matching section's header. For
// ["[VIDEO]","a=1","[GAME]"] and "VIDEO" that is 2. If the section is the last one, it returns
// lines.Count, and if it is absent, -1.
bool found=false;for(int i=0;i<lines.Count;i++){string s=lines[i].Trim();if(s.StartsWith("[")&&s.EndsWith("]")){if(found)return i;found=string.Equals(s.Substring(1,s.Length-2),section,StringComparison.OrdinalIgnoreCase);}}
return found?lines.Count:-1;}
}
public static class SafeFiles {
public static bool IsRuntimeLog(string path){
// Expects '/' separators. A path matches if any segment is "logs", or if its name is log.txt or
// ends in "_log.txt" or ".log". A name containing ".log." also matches, so "System/x.log.1"
// counts.
if(string.IsNullOrEmpty(path))return false;string lower=path.ToLowerInvariant();var parts=lower.Split(new[]{'/'});
if(parts.Any(part=>part=="logs"))return true;
string name=parts[parts.Length-1];return name=="log.txt"||name.EndsWith("_log.txt")||name.EndsWith(".log")||name.Contains(".log.");
}
public static bool InstallOnlyIfMissing(string path){
string p=path.ToLowerInvariant();
// The comparison is case-insensitive. Besides the listed files, any .ini under
// system/gd3d11/zenresources/ at any depth matches.
return p=="system/gothic.ini"||p=="system/systempack.ini"||p=="system/dixi.ini"||p=="system/dxcfg.ini"||p=="system/log.txt"||p=="system/paths.d"||
 p=="system/gd3d11/usersettings.ini"||(p.StartsWith("system/gd3d11/zenresources/")&&p.EndsWith(".ini"));
}
public static string Relative(string value){
// Up to 200 characters, '/' separators only, no leading slash and no ':'. That excludes drive
// letters and alternate stream names.
if(string.IsNullOrEmpty(value)||value.Length>200||value.Contains("\\")||value.StartsWith("/")||value.Contains(":"))throw new InvalidDataException("Недопустимый путь: "+value);
// Each segment must be non-empty, so "a//b" and trailing slashes fail. Dot segments, names ending
// in '.' or ' ', invalid filename characters and device names such as "nul.txt" or "COM1" are also
// rejected.
foreach(string part in value.Split(new[]{'/'})) if(part.Length==0||part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(part,"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)",RegexOptions.IgnoreCase))throw new InvalidDataException("Недопустимый путь: "+value);
// Under multiplayer/store, only the listed folders themselves and .vdf files directly inside
// divineshard or rgc are allowed. For example, "multiplayer/store/rgc/x.vdf" passes but
// "multiplayer/store/rgc/sub/x.vdf" throws at the next check.
string lower=value.ToLowerInvariant();bool packageRoot=lower=="multiplayer"||lower=="multiplayer/store"||lower=="multiplayer/store/divineshard"||lower=="multiplayer/store/rgc";
bool packageFile=Regex.IsMatch(lower,@"\Amultiplayer/store/(?:divineshard|rgc)/[^/]+\.vdf\z");
// Everything under multiplayer/version/ except the one listed DLL is refused, along with the
// listed launcher and update paths.
if((lower.StartsWith("multiplayer/version/")&&lower!="multiplayer/version/0.3.9.dll")||lower.StartsWith("multiplayer/launcher/")||
 lower.StartsWith("multiplayer/update/")||lower=="multiplayer/update_uuid"||lower=="multiplayer/g2o_urlprotocol.exe")
 throw new InvalidDataException("Версия G2O 0.3.9.3 зафиксирована; обновление запрещено: "+value);
 if(lower.StartsWith("gamemodes/")||lower.StartsWith("filterscripts/")||lower.StartsWith("sql/")||lower.StartsWith("config/")||
 lower.StartsWith("private/")||lower.StartsWith("server/")||(lower.StartsWith("multiplayer/store/")&&!packageFile&&!packageRoot)||
 lower.EndsWith("config.local.json")||lower=="config.xml"||lower=="g2o_server.x86.exe"||lower=="g2o_server.exe"||lower=="gmp_server.exe"||lower=="gmp_server.ini"||lower=="server_log.txt"||lower=="start_server.bat")throw new InvalidDataException("Серверные файлы не входят в клиент: "+value);
 if(lower.StartsWith(".raven-")||lower.StartsWith("saves/")||lower.StartsWith("saves_")||lower.EndsWith("/gmp_connect.cfg")||lower=="system/gmp_config.cfg"||lower=="launcher.json")throw new InvalidDataException("Личные настройки и служебные файлы не входят в обновление: "+value);
// Returns the input unchanged. Callers use it only for its exceptions.
return value;}
public static string Under(string root,string relative){
// The root gets exactly one trailing separator so the prefix test cannot accept a sibling. For
// example, root "C:\Game" becomes "C:\Game\", which "C:\Game2\x" does not start with.
Relative(relative);string r=Path.GetFullPath(root).TrimEnd('\\','/')+Path.DirectorySeparatorChar;
string path=Path.GetFullPath(Path.Combine(r,relative.Replace('/',Path.DirectorySeparatorChar)));
if(!path.StartsWith(r,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Путь вне папки игры.");
// Checks the root and then each growing prefix of the relative path. Because NoLinks also walks
// upward, every ancestor up to the drive root is covered too.
NoLinks(r.TrimEnd('\\','/'));string current=r;
foreach(string part in relative.Split('/')){current=Path.Combine(current,part);NoLinks(current);}
return path;
}
public static void NoLinks(string path){
// Entries that do not yet exist are skipped, so a path whose files are not yet created still
// passes. Only an existing entry carrying the ReparsePoint attribute throws IOException.
for(string cur=Path.GetFullPath(path);!string.IsNullOrEmpty(cur);cur=Path.GetDirectoryName(cur)){if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new IOException("Ссылки и junction в папке клиента не поддерживаются: "+cur);}
}
public static string Hash(string path,CancellationToken token){
// Reads the file in 1 MiB blocks, checking the token after each read. It returns 64 lowercase hex
// characters, while callers compare ignoring case.
using(var sha=SHA256.Create()){using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1048576)){byte[] buf=new byte[1048576];int n;while((n=stream.Read(buf,0,buf.Length))>0){token.ThrowIfCancellationRequested();sha.TransformBlock(buf,0,n,buf,0);}sha.TransformFinalBlock(new byte[0],0,0);return BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant();}}
}}
}
