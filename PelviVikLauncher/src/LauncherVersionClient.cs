/*
 * Downloads and validates a release manifest, trying each configured endpoint in turn until one
 * answers. Get shares one in-flight task among concurrent callers and returns the cached manifest
 * for 30 seconds unless forced. FetchText reads the HTTP body when no fetch delegate is supplied.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelviRo {
public sealed class LauncherVersionClient : IDisposable {
    private readonly Net net;
    private readonly Func<Uri,CancellationToken,Task<string>> fetch;
    private readonly TimeSpan requestTimeout = TimeSpan.FromSeconds(5);
    private readonly object gate=new object();
    private readonly Stopwatch age=new Stopwatch();
    private readonly string[] endpoints;
    private Task<ReleaseManifest> pending;
    private ReleaseManifest cached;
    public LauncherVersionClient(){ net=new Net(false); fetch=(uri,token)=>FetchText(uri,token);
      endpoints=new[]{LauncherRelease.Endpoint,LauncherRelease.MirrorEndpoint,"https://mirror-cdn.example/launcher/version.json"}; }
    /// <summary>
    /// Only the primary endpoint is used, and the Uri is dropped so the delegate gets just the
    /// token; net stays null here, which Dispose tolerates.
    /// </summary>
    public LauncherVersionClient(Func<CancellationToken,Task<string>> fetchText){ fetch=(uri,token)=>fetchText(token); endpoints=new[]{LauncherRelease.Endpoint}; }
    public LauncherVersionClient(Func<Uri,CancellationToken,Task<string>> fetchText,TimeSpan? timeout=null){ requestTimeout=timeout??TimeSpan.FromSeconds(5); fetch=fetchText; endpoints=new[]{LauncherRelease.Endpoint,LauncherRelease.MirrorEndpoint,"https://mirror-cdn.example/launcher/version.json"}; }
    /// <summary>
    /// Each endpoint is limited both by a cancelling token and by a Task.WhenAny race, since the
    /// delegate may ignore cancellation. An abandoned task's fault is observed so it is not left
    /// unobserved. A failing endpoint moves on to the next; if all fail, the last error is wrapped
    /// and the cache is cleared.
    /// </summary>
    public Task<ReleaseManifest> Get(bool force){lock(gate){ if(pending!=null&&!pending.IsCompleted) return pending; else if(!force&&cached!=null&&age.Elapsed<TimeSpan.FromSeconds(30)) return Task.FromResult(cached); return pending=Task.Run(async()=>{ try{ Exception last=null; foreach(var endpoint in endpoints)try{ using(var timeout=new CancellationTokenSource(requestTimeout)){ var slow=Task.Run(()=>fetch(new Uri(endpoint),timeout.Token)); var done=await Task.WhenAny(slow,Task.Delay(requestTimeout)).ConfigureAwait(false); if(done!=slow){timeout.Cancel(); slow.ContinueWith(task=>{_=task.Exception;},TaskContinuationOptions.OnlyOnFaulted); throw new TimeoutException("Адрес проверки версии не ответил за пять секунд.");} var json=await slow.ConfigureAwait(false); var parsed=Json.Parse<ReleaseManifest>(json); LauncherRelease.Validate(parsed); lock(gate){cached=parsed;age.Restart();} return parsed; } }catch(Exception e){last=e;} throw new IOException("Не удалось проверить версию на основном сервере и зеркале.",last); }catch{lock(gate){cached=null;age.Reset();}throw;} });}}
    /// <summary>
    /// The body is capped at 64 KiB: reading throws once a chunk would push the total past 65536
    /// bytes.
    /// </summary>
    private async Task<string> FetchText(Uri endpoint,CancellationToken token){ using(var response=await net.Get(endpoint,0,token,true).ConfigureAwait(false)){ response.EnsureSuccessStatusCode(); using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)){ using(var data=new MemoryStream()){ var buffer=new byte[8192]; int read; while((read=await input.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false))>0){ if(data.Length+read>64L*1024) throw new IOException("Ответ проверки версии слишком велик."); data.Write(buffer,0,read);} return Encoding.UTF8.GetString(data.ToArray());}} } }
    public void Dispose(){net?.Dispose();} }
}
