/*
 * Data models for a launcher's server settings, news feed, account profile and local
 * configuration, plus a check on graphics runtime files. GraphicsShimManifest reads an embedded
 * JSON manifest and uses it with file hashes to decide whether the DLLs in the game's System
 * folder are an accepted pinned runtime. LauncherConfig.Validate checks hosts, ports, URLs, the
 * refresh interval and the language code, and fills in some null lists. The other classes are
 * plain field holders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace SelviRo
{
 public class GraphicsShimManifest{
  public int Schema;
  public string Path;
  public string Sha256;
  public long Size;
  /// <summary>
  /// A missing resource yields the built-in default manifest. A resource that fails any check
  /// yields null: schema not 1, path not dxgi.dll, non-positive size, or Sha256 not exactly 64 hex
  /// digits. Any exception also yields null.
  /// </summary>
  public static GraphicsShimManifest LoadEmbedded(){
   try{
    using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("SelviRo.Graphics.ShimManifest.json")){
     if(stream==null)return new GraphicsShimManifest{Schema=1,Path="dxgi.dll",Size=4096,Sha256="423bc6ac70fbc72ba0185feb75d46c9a9340f51c9db8e420b189abd5eac32048"};
     using(StreamReader reader=new StreamReader(stream,Encoding.UTF8)){
      GraphicsShimManifest m=Json.Parse<GraphicsShimManifest>(reader.ReadToEnd());
      if(m==null||m.Schema!=1||m.Path!="dxgi.dll"||m.Size<=0||!Regex.IsMatch(m.Sha256??"","\\A[0-9a-fA-F]{64}\\z"))return null;
      return m;
     }
    }
   }catch{return null;}
  }
  /// <summary>
  /// The checks run in order. Any d3d11.dll, file or directory, disables the runtime, and so does a
  /// missing dxgi.dll. With no DivineReShade.dll, dxgi must match the legacy hash or the embedded
  /// runtime manifest. Otherwise the shim manifest must load, dxgi must match its size and hash,
  /// and DivineReShade.dll must be a file with the legacy hash.
  /// </summary>
  public static bool IsPinnedRuntimeEnabled(string root,CancellationToken token){
   string dxgi=SafeFiles.Under(root,"System/dxgi.dll");
   string reshade=SafeFiles.Under(root,"System/DivineReShade.dll");
   string d3d11=SafeFiles.Under(root,"System/d3d11.dll");
   if(File.Exists(d3d11)||Directory.Exists(d3d11))return false;
   if(!File.Exists(dxgi))return false;
   // Hashed once, before the branch, because both paths compare this value.
   string hash=SafeFiles.Hash(dxgi,token);
   if(!File.Exists(reshade)&&!Directory.Exists(reshade)){
    GraphicsRuntimeManifest runtime=GraphicsRuntimeManifest.LoadEmbedded();
    // The legacy hash comparison is tried first. The runtime manifest is consulted only when it
    // fails and the manifest loaded.
    return string.Equals(hash,GraphicsSettings.LegacyRuntimeHash,StringComparison.OrdinalIgnoreCase)||runtime!=null&&runtime.Matches(dxgi,token);
   }
   GraphicsShimManifest shim=LoadEmbedded();
   // && short-circuits, so DivineReShade.dll is hashed only after the size and dxgi hash checks
   // pass. A directory with that name fails File.Exists.
   return shim!=null&&File.Exists(reshade)&&new FileInfo(dxgi).Length==shim.Size&&string.Equals(hash,shim.Sha256,StringComparison.OrdinalIgnoreCase)&&string.Equals(SafeFiles.Hash(reshade,token),GraphicsSettings.LegacyRuntimeHash,StringComparison.OrdinalIgnoreCase);
  }
 }

 public class DownloadLink{
  public string Title;
  public string Description;
  public string Url;
 }

 public class NewsItem{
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

 public class SocialLink{
  public string Type;
  public string Title;
  public string Description;
  public string Url;
 }

 public class ServerSettings{
  public string Host;
  public string MirrorHost;
  public string AuthBaseUrl;
  public string ManifestUrl;
  public int Port;
  public int MirrorPort=20003;
 }

 /// <summary>
 /// Lists start empty rather than null, so code reading a feed built with the defaults can
 /// enumerate them directly.
 /// </summary>
 public class NewsFeed{
  public ServerSettings Server;
  public List<NewsItem> News=new List<NewsItem>();
  public List<NewsItem> DevBlog=new List<NewsItem>();
  public List<SocialLink> Links=new List<SocialLink>();
  public List<DownloadLink> DownloadLinks=new List<DownloadLink>();
 }

 public class ViolationItem{
  public string Date;
  public string Title;
  public string Details;
  public string ExpiresAt;
  public string Status;
 }

 public class AccountProfile{
  public bool DatabaseAvailable;
  public bool DailyRewardClaimed;
  public bool IsAdministrator;
  public bool HasGameAccount;
  public bool RewardsManagedInGame;
  public int AdminLevel;
  public string Plan="Нет активной подписки";
  public string SubscriptionStatus="Не активна";
  public string ExpiresAt="";
  public string ManagementUrl="";
  public string SubscriptionTier="";
  public string SubscriptionAccent="#708090";
  public string RoleId="";
  public string DailyReward="";
  public string DailyRewardCharacter="";
  public List<CharacterItem> Characters=new List<CharacterItem>();
  public List<ViolationItem> Violations=new List<ViolationItem>();
 }

 public class CharacterItem{
  public string Id;
  public string Name;
 }

 public class AdminClaimResult{
  public bool AlreadyAdministrator;
  public int Level;
 }

 public class DailyRewardClaim{
  public bool Claimed;
  public string DailyReward;
  public string CharacterId;
 }

 public class LauncherConfig{
  public bool LaunchWithoutAdmin;
  public bool AllowLocalHttp;
  public string Name="PelviVik";
  public string ServerHost="127.0.0.1";
  public string ManifestUrl="";
  public string WebsiteUrl="";
  public string CommunityUrl="";
  public string NewsUrl="";
  public string DiscordUrl="";
  public string VkUrl="";
  public string BoostyUrl="";
  public string SupportUrl="";
  public string DefaultGameDirectory="";
  public string Language="ru";
  public List<DownloadLink> DownloadLinks=new List<DownloadLink>();
  public int ServerPort=20003;
  public string MirrorHost="";
  public int MirrorPort=20003;
  public int NewsRefreshSeconds=120;
  public string DiscordApplicationId="YOUR_DISCORD_APPLICATION_ID";
  public string AuthBaseUrl="http://127.0.0.1:8094/";
  public bool RequireDiscord=true;
  public List<NewsItem> News=new List<NewsItem>();
  public List<NewsItem> DevBlog=new List<NewsItem>();
  public List<SocialLink> Links=new List<SocialLink>();
  /// <summary>
  /// A non-null advertised URL wins even when blank. For example, advertised "  " becomes "" and
  /// overrides a configured URL. Null advertised falls back to configured, or "" if that is null
  /// too.
  /// </summary>
  public static string SelectManifestUrl(string configured,string advertised){
   if(advertised!=null)return advertised.Trim();
   return configured??"";
  }
  /// <summary>
  /// Throws on the first failing rule, so only one error is reported at a time. new Uri throws on
  /// malformed or relative URLs before Net.ValidateUrl runs. Only News and DownloadLinks are
  /// replaced when null; DevBlog and Links are not.
  /// </summary>
  public void Validate(){
   // The colon test rejects both host:port and IPv6 forms. For example, "example.com:20003" fails
   // here even though the port is valid.
   if(string.IsNullOrWhiteSpace(ServerHost)||Uri.CheckHostName(ServerHost)==UriHostNameType.Unknown||ServerHost.Contains(":"))throw new InvalidDataException("ServerHost должен быть IPv4 или доменом без порта.");
   if(ServerPort<1||ServerPort>65535)throw new InvalidDataException("Неверный порт сервера.");
   // MirrorHost is optional; blank skips the host check, but MirrorPort is still range-checked.
   if(!string.IsNullOrWhiteSpace(MirrorHost)&&(Uri.CheckHostName(MirrorHost)==UriHostNameType.Unknown||MirrorHost.Contains(":")))throw new InvalidDataException("MirrorHost должен быть IPv4 или доменом без порта.");
   if(MirrorPort<1||MirrorPort>65535)throw new InvalidDataException("Неверный порт зеркала.");
   if(!string.IsNullOrEmpty(ManifestUrl))Net.ValidateUrl(new Uri(ManifestUrl),AllowLocalHttp);
   if(!string.IsNullOrEmpty(NewsUrl))Net.ValidateUrl(new Uri(NewsUrl),AllowLocalHttp);
   // The default of 120 lies inside the accepted range of 30 to 3600 seconds.
   if(NewsRefreshSeconds<30||NewsRefreshSeconds>3600)throw new InvalidDataException("NewsRefreshSeconds должен быть от 30 до 3600.");
   if(News==null)News=new List<NewsItem>();
   if(DownloadLinks==null)DownloadLinks=new List<DownloadLink>();
   // Exactly two lowercase ASCII letters: "ru" passes, while "RU" or "rus" throws.
   if(!Regex.IsMatch(Language??"","\\A[a-z]{2}\\z"))throw new InvalidDataException("Language: двухбуквенный код языка.");
  }
 }
}
