/*
 * Downloads update data over HTTP with one shared HttpClient that never follows redirects by
 * itself. Get follows up to five redirects by hand and checks every hop's address against the
 * HTTPS-or-local-HTTP rule. Text wraps Get with a 30-second limit and returns the body as UTF-8
 * text, capped at 16 MiB. The caller must dispose the responses Get returns, and Dispose releases
 * the client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelviRo
{
    public sealed class Net : IDisposable
    {
        readonly HttpClient http; readonly bool local;
        /// <summary>
        /// The client has no timeout of its own, so only the caller's token ends a Get; Text adds
        /// its own 30-second limit.
        /// </summary>
        public Net(bool allowLocal){ local=allowLocal; ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None}); http.Timeout=Timeout.InfiniteTimeSpan; http.DefaultRequestHeaders.UserAgent.ParseAdd("DivineShardLauncher/1.0"); }
        public static void ValidateUrl(Uri uri,bool local){ if(!uri.IsAbsoluteUri || !String.IsNullOrEmpty(uri.UserInfo) || !String.IsNullOrEmpty(uri.Fragment) || (uri.Scheme!="https" && (!local || uri.Scheme!="http" || !uri.IsLoopback))) throw new InvalidDataException("Нужен HTTPS-адрес. HTTP разрешён только для localhost при AllowLocalHttp=true."); }
        /// <summary>
        /// The loop makes six tries, so at most five redirects are followed, and a relative
        /// Location is resolved against the current address. A positive offset sends the open range
        /// "offset-". Statuses that are not redirects, errors included, come back unchecked.
        /// </summary>
        public async Task<HttpResponseMessage> Get(Uri uri,long offset,CancellationToken token,bool noCache=false){ for(int r=0;r<6;r++){ ValidateUrl(uri,local); using(var req=new HttpRequestMessage(HttpMethod.Get,uri)){ req.Headers.AcceptEncoding.ParseAdd("identity"); if(noCache) req.Headers.CacheControl=new System.Net.Http.Headers.CacheControlHeaderValue{NoCache=true}; if(offset>0) req.Headers.Range=new System.Net.Http.Headers.RangeHeaderValue(offset,null); HttpResponseMessage resp; try{ resp=await http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead,token); } catch(HttpRequestException ex){ Exception root=ex; while(root.InnerException!=null) root=root.InnerException; string hint=uri.IsLoopback?" Для локального теста владельца запустите Start-Local-Hosting.cmd в папке LauncherG2O\\Server.":" Проверьте подключение к интернету и доступность хостинга обновлений."; throw new HttpRequestException("Недоступен хостинг обновлений: "+uri.GetLeftPart(UriPartial.Authority)+"."+hint+" Причина: "+root.Message,ex); } int code=(int)resp.StatusCode; if(code==301||code==302||code==303||code==307||code==308){ Uri loc=resp.Headers.Location; resp.Dispose(); if(loc==null) throw new IOException("Редирект без адреса."); uri=new Uri(uri,loc); continue; } return resp; } } throw new IOException("Слишком много перенаправлений."); }
        /// <summary>
        /// The size check runs before each write, so a body of exactly 16777216 bytes is still
        /// accepted.
        /// </summary>
        public async Task<string> Text(Uri uri,CancellationToken token,bool noCache=false){ using(CancellationTokenSource cts=CancellationTokenSource.CreateLinkedTokenSource(token)){ cts.CancelAfter(TimeSpan.FromSeconds(30)); using(HttpResponseMessage resp=await Get(uri,0,cts.Token,noCache)){ resp.EnsureSuccessStatusCode(); using(Stream s=await resp.Content.ReadAsStreamAsync()){ using(MemoryStream ms=new MemoryStream()){ byte[] b=new byte[65536]; int n; while((n=await s.ReadAsync(b,0,b.Length,cts.Token))>0){ if(ms.Length+n>16777216) throw new InvalidDataException("Manifest превышает 16 МБ."); ms.Write(b,0,n); } return Encoding.UTF8.GetString(ms.ToArray()).TrimStart('\uFEFF'); }}}}}
        public void Dispose(){ http.Dispose(); }
    }
}
