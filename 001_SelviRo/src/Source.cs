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
 public partial class App{
  /// <summary>Собирает новую версию лаунчера во временном каталоге и передаёт её установщику.</summary>
  async Task SelfUpdate(){
   selfUpdating=true;
   cancellation=new CancellationTokenSource();
   SetBusy(true);
   string stage=Path.Combine(data,"updates",Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(stage);
   try{
    try{
     var manifest=launcherRelease;
     LauncherRelease.Validate(manifest);
     int count=0;
     // Linked token: either the user's cancellation or the ten-minute limit below stops the whole
     // download loop. The limit covers all files together, not each one.
     using(CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token)){
      using(Net net=new Net(false)){
       timeout.CancelAfter(TimeSpan.FromMinutes(10));
       foreach(ClientFile file in manifest.Files){
        Status("Обновление лаунчера: "+(++count)+" / "+manifest.Files.Count);
        string target=LauncherRelease.FilePath(stage,file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        string installed=LauncherRelease.FilePath(baseDir,file.Path);
        // Reuse an installed file that already matches its manifest entry instead of downloading
        // it again. It is still copied so the stage holds the full release.
        if(await Task.Run(()=>LauncherRelease.IsCurrent(installed,file,timeout.Token))){File.Copy(installed,target,true);continue;}
        await LauncherRelease.DownloadFile(net,manifest,file,target,timeout.Token);
       }
      }
     }
     // The finished stage is checked as a whole against the manifest before anything is handed
     // over, including files copied from the current install.
     await Task.Run(()=>LauncherRelease.VerifyStage(stage,manifest));
     Json.Write(Path.Combine(stage,"release.json"),manifest);
     // Last point where cancellation is honoured. Once the updater process starts, the update can
     // no longer be withdrawn here.
     cancellation.Token.ThrowIfCancellationRequested();
     string updater=Path.Combine(stage,"apply-update.exe");
     // The updater runs from a copy inside the stage, so it does not lock or run from the
     // directory it is about to replace.
     File.Copy(Path.Combine(baseDir,"PelviVikUpdater.exe"),updater,true);
     // Arguments are the install directory, the stage and this process id. The trailing backslash
     // is trimmed because a backslash before the closing quote would escape that quote when
     // Windows splits the arguments.
     ProcessStartInfo info=new ProcessStartInfo(updater,"\""+baseDir.TrimEnd('\\')+"\" \""+stage+"\" "+Process.GetCurrentProcess().Id);
     info.UseShellExecute=false;
     info.CreateNoWindow=true;
     info.WorkingDirectory=stage;
     Process.Start(info);
     // Busy is cleared before Close, so closing the window is not treated as happening during a
     // busy operation.
     busy=false;
     window.Close();
    }catch(Exception e){
     Status("Обновление лаунчера не завершено: "+e.Message);
     Log(e.ToString());
    }
   }finally{
    selfUpdating=false;
    SetBusy(false);
    cancellation.Dispose();
    cancellation=null;
    // A close requested while the update ran is carried out only after cleanup.
    if(closing)window.Close();
   }
  }

  /// <summary>Обновляет новости, дев блог и ссылки с сайта проекта.</summary>
  async Task RefreshContent(){
   if(contentRefreshBusy||busy||loginBusy||string.IsNullOrWhiteSpace(config.NewsUrl))return;
   contentRefreshBusy=true;
   try{
    try{
     UriBuilder uri=new UriBuilder(config.NewsUrl);
     // The tick value makes each request URL unique, so cached responses are not reused. It
     // replaces any query already present in NewsUrl.
     uri.Query="launcher="+DateTime.UtcNow.Ticks;
     string raw;
     using(Net net=new Net(config.AllowLocalHttp))raw=await net.Text(uri.Uri,CancellationToken.None,true);
     NewsFeed feed=Json.Parse<NewsFeed>(raw);
     // Any missing list or one over its limit rejects the whole feed, and the previous content
     // stays in place.
     if(feed==null||feed.News==null||feed.News.Count>100||feed.DevBlog==null||feed.DevBlog.Count>100||feed.Links==null||feed.Links.Count>12||feed.DownloadLinks==null||feed.DownloadLinks.Count>12)throw new InvalidDataException("Некорректный контент сайта.");
     // An identical response skips repopulating. lastContent is set only after the UI applies the
     // feed, so a feed skipped for being busy is applied on a later refresh.
     if(raw==lastContent)return;
     List<NewsItem> news=feed.News.Select(CleanNews).Where(n=>n!=null).ToList();
     List<NewsItem> blog=feed.DevBlog.Select(CleanNews).Where(n=>n!=null).ToList();
     OnUi(()=>{
      // Checked again on the UI thread because a login or other busy operation may have started
      // after the fetch.
      if(busy||loginBusy)return;
      ApplyServerSettings(feed.Server);
      config.News=news;
      config.DevBlog=blog;
      config.Links=feed.Links;
      config.DownloadLinks=feed.DownloadLinks;
      PopulateNews();
      PopulateDevBlog();
      PopulateSiteLinks();
      PopulateDownloads();
      lastContent=raw;
     });
     Log("Новости, Дев Блог и ссылки обновлены с сайта.");
    }catch(Exception e){
     Log("Контент сайта: "+e.Message);
    }
   }finally{
    contentRefreshBusy=false;
   }
  }

  /// <summary>Открывает публикацию сайта во встроенном плеере; переходы разрешены только по https на тот же сайт.</summary>
  async void OpenArticle(NewsItem item){
   if(!Https(item.Url))return;
   Uri url=new Uri(item.Url);
   Uri site=new Uri(config.WebsiteUrl);
   if(url.Host!=site.Host){Status("Публикация должна быть размещена на сайте проекта.");return;}
   articleReturnPage=Get<FrameworkElement>("HomePage").Visibility==Visibility.Visible?"HomePage":Get<FrameworkElement>("DevBlogPage").Visibility==Visibility.Visible?"DevBlogPage":"NewsPage";
   CloseArticle();
   // Each open or close changes articleGeneration. A captured value that no longer matches means
   // this article was replaced while awaiting, and its view must not be touched.
   int generation=articleGeneration;
   Page("ArticlePage");
   Microsoft.Web.WebView2.Wpf.WebView2 view=new Microsoft.Web.WebView2.Wpf.WebView2();
   articleView=view;
   articleBody.Children.Add(view);
   if(audio!=null)audio.VideoPlaying(true);
   try{
    CoreWebView2Environment environment=await CoreWebView2Environment.CreateAsync(null,Path.Combine(data,"WebView2"),null);
    if(generation!=articleGeneration)return;
    await view.EnsureCoreWebView2Async(environment);
    if(generation!=articleGeneration)return;
    view.CoreWebView2.Settings.IsStatusBarEnabled=false;
    view.CoreWebView2.NewWindowRequested+=ArticleNewWindowRequested;
    view.CoreWebView2.NavigationStarting+=(sender,args)=>{
     Uri target;
     // Every navigation in the player, including links and redirects, is limited to https on the
     // project site's host. Anything else is cancelled.
     if(!Uri.TryCreate(args.Uri,UriKind.Absolute,out target)||target.Scheme!="https"||target.Host!=site.Host)args.Cancel=true;
    };
    // A VideoId of exactly eleven letters, digits, '_' or '-' opens the site's video player.
    // Otherwise the article itself opens with player=1 added, using '&' when the URL already has a
    // query.
    view.Source=Regex.IsMatch(item.VideoId??"","\\A[a-zA-Z0-9_-]{11}\\z")?new Uri(site,"/player/video/"+item.VideoId):new Uri(item.Url+(item.Url.Contains("?")?"&":"?")+"player=1");
   }catch(Exception e){
    // A failure from an article that was already replaced is ignored, so it does not clear the
    // newer one.
    if(generation!=articleGeneration)return;
    CloseArticle();
    articleBody.Children.Add(new TextBlock{Text="Не удалось открыть встроенный плеер. Проверьте Microsoft Edge WebView2.\n"+e.Message,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(20)});
   }
  }
 }

 public class GraphicsRuntimeManifest{
  public int Schema;
  public string Version;
  public string Label;
  public string Sha256;
  public long Size;
  public static GraphicsRuntimeManifest LoadEmbedded(){
   try{
    using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("SelviRo.Graphics.RuntimeManifest.json")){
     if(stream==null)return null;
     using(StreamReader reader=new StreamReader(stream,Encoding.UTF8)){
      GraphicsRuntimeManifest m=Json.Parse<GraphicsRuntimeManifest>(reader.ReadToEnd());
      // Any invalid field makes the whole manifest count as absent. Callers then rely only on the
      // fixed hash check.
      if(m==null||m.Schema!=1||m.Size<=0||string.IsNullOrWhiteSpace(m.Label)||!Regex.IsMatch(m.Sha256??"","\\A[0-9a-fA-F]{64}\\z"))return null;
      return m;
     }
    }
   }catch{return null;}
  }
  public bool Matches(string path,CancellationToken token){
   return File.Exists(path)&&new FileInfo(path).Length==Size&&string.Equals(SafeFiles.Hash(path,token),Sha256,StringComparison.OrdinalIgnoreCase);
  }
 }

 public class GraphicsShimManifest{
  public int Schema;
  public string Path;
  public string Sha256;
  public long Size;
  public static GraphicsShimManifest LoadEmbedded(){
   try{
    using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("SelviRo.Graphics.ShimManifest.json")){
     // A missing resource falls back to built-in values, while a resource that is present but
     // invalid yields null.
     if(stream==null)return new GraphicsShimManifest{Schema=1,Path="dxgi.dll",Size=4096,Sha256="423bc6ac70fbc72ba0185feb75d46c9a9340f51c9db8e420b189abd5eac32048"};
     using(StreamReader reader=new StreamReader(stream,Encoding.UTF8)){
      GraphicsShimManifest m=Json.Parse<GraphicsShimManifest>(reader.ReadToEnd());
      // The path must be exactly dxgi.dll. Any other name is rejected.
      if(m==null||m.Schema!=1||m.Path!="dxgi.dll"||m.Size<=0||!Regex.IsMatch(m.Sha256??"","\\A[0-9a-fA-F]{64}\\z"))return null;
      return m;
     }
    }
   }catch{return null;}
  }
  public static bool IsPinnedRuntimeEnabled(string root,CancellationToken token){
   string dxgi=SafeFiles.Under(root,"System/dxgi.dll");
   string reshade=SafeFiles.Under(root,"System/DivineReShade.dll");
   string d3d11=SafeFiles.Under(root,"System/d3d11.dll");
   // A d3d11.dll file or folder means a different graphics setup, so the pinned runtime is never
   // reported in that case.
   if(File.Exists(d3d11)||Directory.Exists(d3d11))return false;
   if(!File.Exists(dxgi))return false;
   string hash=SafeFiles.Hash(dxgi,token);
   // Two layouts are accepted. Without DivineReShade.dll, dxgi.dll itself must be the runtime.
   // With it, dxgi.dll must be the shim, and the runtime hash moves to DivineReShade.dll.
   if(!File.Exists(reshade)&&!Directory.Exists(reshade)){
    GraphicsRuntimeManifest runtime=GraphicsRuntimeManifest.LoadEmbedded();
    return string.Equals(hash,"538998f66c0197adcdeadfe8e5ea19dd6ca3253e40399476d291f385ce518b88",StringComparison.OrdinalIgnoreCase)||runtime!=null&&runtime.Matches(dxgi,token);
   }
   GraphicsShimManifest shim=LoadEmbedded();
   // File.Exists is checked here because a folder named DivineReShade.dll also reaches this
   // branch.
   return shim!=null&&File.Exists(reshade)&&new FileInfo(dxgi).Length==shim.Size&&string.Equals(hash,shim.Sha256,StringComparison.OrdinalIgnoreCase)&&string.Equals(SafeFiles.Hash(reshade,token),"538998f66c0197adcdeadfe8e5ea19dd6ca3253e40399476d291f385ce518b88",StringComparison.OrdinalIgnoreCase);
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
  /// Any advertised value wins over the configured one, even an empty string. Only a null
  /// advertised value keeps the configured URL.
  /// </summary>
  public static string SelectManifestUrl(string configured,string advertised){
   if(advertised!=null)return advertised.Trim();
   return configured??"";
  }
  public void Validate(){
   // Rejecting ':' rules out both "host:port" and IPv6 literals.
   if(string.IsNullOrWhiteSpace(ServerHost)||Uri.CheckHostName(ServerHost)==UriHostNameType.Unknown||ServerHost.Contains(":"))throw new InvalidDataException("ServerHost должен быть IPv4 или доменом без порта.");
   if(ServerPort<1||ServerPort>65535)throw new InvalidDataException("Неверный порт сервера.");
   if(!string.IsNullOrWhiteSpace(MirrorHost)&&(Uri.CheckHostName(MirrorHost)==UriHostNameType.Unknown||MirrorHost.Contains(":")))throw new InvalidDataException("MirrorHost должен быть IPv4 или доменом без порта.");
   if(MirrorPort<1||MirrorPort>65535)throw new InvalidDataException("Неверный порт зеркала.");
   // URLs are checked only when set. An empty value leaves that feature off.
   if(!string.IsNullOrEmpty(ManifestUrl))Net.ValidateUrl(new Uri(ManifestUrl),AllowLocalHttp);
   if(!string.IsNullOrEmpty(NewsUrl))Net.ValidateUrl(new Uri(NewsUrl),AllowLocalHttp);
   // The refresh interval must be between 30 and 3600 seconds. The default of 120 is within this
   // range.
   if(NewsRefreshSeconds<30||NewsRefreshSeconds>3600)throw new InvalidDataException("NewsRefreshSeconds должен быть от 30 до 3600.");
   if(News==null)News=new List<NewsItem>();
   if(DownloadLinks==null)DownloadLinks=new List<DownloadLink>();
   if(!Regex.IsMatch(Language??"","\\A[a-z]{2}\\z"))throw new InvalidDataException("Language: двухбуквенный код языка.");
  }
 }
}
