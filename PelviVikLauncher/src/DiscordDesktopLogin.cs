/*
 * Obtains a Discord OAuth code from the locally running Discord desktop client over its named
 * pipe, then uses it to finish a sign-in that the service started in the browser. Complete follows
 * redirects from the flow's URL until it reaches the discord.com authorize URL, checks that URL's
 * query against the health data, asks the supplied authorize delegate for a code, and sends state
 * and code to the redirect URI. Authorize opens a pipe, sends a handshake, waits for a READY
 * dispatch, then sends an AUTHORIZE command and waits for the reply that carries its nonce. Every
 * pipe message is an 8-byte header (opcode, length) followed by UTF-8 JSON.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Resources;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Media;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO.Compression;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace SelviRo {
  public static class DiscordDesktopLogin {
    /// <summary>
    /// Largest payload length Receive accepts; a negative or larger length aborts before any buffer
    /// is allocated.
    /// </summary>
    private const int MaxFrame = 65536;
    /// <summary>
    /// Nested JSON objects come back as Dictionary&lt;string, object&gt;, which the data lookup in
    /// Authorize depends on.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Tries discord-ipc-0 through discord-ipc-9 with 200 ms per connect; the first pipe that
    /// connects decides the result, so a failure after connecting is not retried on the next index.
    /// </summary>
    public static async Task<string> Authorize(string clientId, CancellationToken token) {
      if (!Regex.IsMatch(clientId ?? "", @"\A[0-9]{17,20}\z")) throw new IOException("Некорректное приложение Discord.");
      for (int number = 0; number < 10; number++) {
        token.ThrowIfCancellationRequested();
        using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "discord-ipc-" + number, PipeDirection.InOut, PipeOptions.Asynchronous)) {
          // Only a timeout or IO error skips to the next index; the caller's cancellation escapes
          // as OperationCanceledException.
          try { await pipe.ConnectAsync(200, token); } catch (TimeoutException) { continue; } catch (IOException) { continue; }
          return await Authorize(pipe, clientId, token);
        }
      }
      throw new DiscordDesktopException("Откройте приложение Discord, войдите в аккаунт и повторите попытку.");
    }
    /// <summary>
    /// The three-minute limit covers the whole exchange, including the wait for the user to approve
    /// in Discord; disposing the pipe when it fires aborts any pending read or write.
    /// </summary>
    internal static async Task<string> Authorize(Stream pipe, string clientId, CancellationToken token) {
      using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(token)) {
        limit.CancelAfter(TimeSpan.FromMinutes(3));
        using (limit.Token.Register(pipe.Dispose)) {
          try {
            await Send(pipe, 0, Encoding.UTF8.GetBytes(Json.Serialize(new { v = 1, client_id = clientId })), limit.Token);
            Dictionary<string, object> ready;
            using (CancellationTokenSource ipcLimit = CancellationTokenSource.CreateLinkedTokenSource(limit.Token)) {
              // This shorter limit applies only to the first reply after the handshake.
              ipcLimit.CancelAfter(TimeSpan.FromSeconds(5));
              // Whatever the read fails with once this limit fired is reported as a timeout below.
              using (ipcLimit.Token.Register(pipe.Dispose)) try { ready = await Receive(pipe, ipcLimit.Token); } catch when (ipcLimit.IsCancellationRequested) { throw new TimeoutException(); }
            }
            if (Value(ready, "evt") != "READY" || Value(ready, "cmd") != "DISPATCH") throw new DiscordDesktopException("Приложение Discord не готово. Перезапустите Discord и повторите вход.");
            // The "N" format gives 32 hex digits and no dashes; replies are matched on this value.
            string nonce = Guid.NewGuid().ToString("N");
            await Send(pipe, 1, Encoding.UTF8.GetBytes(Json.Serialize(new { cmd = "AUTHORIZE", nonce = nonce, args = new { client_id = clientId, scopes = new[] { "identify" } } })), limit.Token);
            while (true) {
              Dictionary<string, object> value = await Receive(pipe, limit.Token);
              // Replies without a nonce or with another nonce are skipped, so the loop runs until
              // a match arrives or the limit fires.
              if (Value(value, "nonce") != nonce) continue;
              if (Value(value, "evt") == "ERROR") throw new DiscordDesktopException("Discord отклонил вход через приложение. Используйте «Войти через Discord».");
              // A data field that is missing or not an object leaves code null, which fails the
              // check below.
              Dictionary<string, object> data = value.TryGetValue("data", out object raw) ? raw as Dictionary<string, object> : null;
              string code = data == null ? null : Value(data, "code");
              if (Value(value, "cmd") != "AUTHORIZE" || string.IsNullOrWhiteSpace(code) || code.Length > 1024) throw new IOException("Discord вернул неверный ответ авторизации.");
              return code;
            }
          } catch (Exception error) {
            // The limit is linked to the caller's token, so this check comes first so that a
            // caller's cancellation is not reported as an expired sign-in.
            if (token.IsCancellationRequested) throw new OperationCanceledException(token);
            // A disposed pipe means one of the timers fired, so ObjectDisposedException and the
            // handshake's TimeoutException are reported as an expired sign-in, not as a fault.
            if (limit.IsCancellationRequested || error is ObjectDisposedException || error is TimeoutException) throw new DiscordDesktopException("Время входа истекло. Повторите вход через приложение Discord.");
            // Everything else, such as the rejection from an ERROR event or a malformed reply,
            // propagates unchanged.
            throw;
          }
        }
      }
    }
    /// <summary>
    /// Gives null when the key is absent or the value is not a string, so each comparison against
    /// it treats both cases as a mismatch.
    /// </summary>
    private static string Value(Dictionary<string, object> value, string key) { return value.TryGetValue(key, out object raw) ? raw as string : null; }
    private static async Task<byte[]> Read(Stream stream, int size, CancellationToken token) {
      byte[] data = new byte[size];
      // A zero-byte read means the other end closed the pipe; when size is 0 no read happens and
      // an empty array is returned.
      for (int offset = 0; offset < size;) { int read = await stream.ReadAsync(data, offset, size - offset, token); if (read == 0) throw new DiscordDesktopException("Связь с приложением Discord прервана. Повторите вход."); offset += read; }
      return data;
    }
    /// <summary>
    /// Writes the opcode and the payload length as 4-byte integers in BitConverter's byte order,
    /// then the payload, and flushes so the whole frame goes out.
    /// </summary>
    private static async Task Send(Stream stream, int opcode, byte[] payload, CancellationToken token) {
      byte[] header = new byte[8];
      Buffer.BlockCopy(BitConverter.GetBytes(opcode), 0, header, 0, 4);
      Buffer.BlockCopy(BitConverter.GetBytes(payload.Length), 0, header, 4, 4);
      await stream.WriteAsync(header, 0, header.Length, token);
      await stream.WriteAsync(payload, 0, payload.Length, token);
      await stream.FlushAsync(token);
    }
    private static async Task<Dictionary<string, object>> Receive(Stream stream, CancellationToken token) {
      while (true) {
        byte[] header = await Read(stream, 8, token);
        int opcode = BitConverter.ToInt32(header, 0), size = BitConverter.ToInt32(header, 4);
        if (size < 0 || size > MaxFrame) throw new IOException("Слишком большой ответ приложения Discord.");
        byte[] data = await Read(stream, size, token);
        // Opcode 3 frames are echoed back as opcode 4 with the same payload, and opcode 4 frames
        // are dropped; in both cases the loop reads the next frame.
        if (opcode == 3) await Send(stream, 4, data, token);
        else if (opcode != 4) {
          if (opcode == 2) throw new DiscordDesktopException("Приложение Discord закрыло соединение. Повторите вход.");
          if (opcode != 1) throw new IOException("Неизвестный ответ приложения Discord.");
          // The JSON must be an object; a literal null deserializes to null and is rejected below.
          Dictionary<string, object> value = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
          if (value == null) throw new IOException("Пустой ответ приложения Discord.");
          return value;
        }
      }
    }
    internal static async Task Complete(HttpClient http, Uri root, bool local, AuthFlow flow, AuthHealth health, Func<string, CancellationToken, Task<string>> authorize, CancellationToken token) {
      // The health data must be ready and carry a client id of 17 to 20 digits, the same rule
      // Authorize applies.
      if (health == null || !health.Ready || !Regex.IsMatch(health.ClientId ?? "", @"\A[0-9]{17,20}\z")) throw new IOException("Сервис авторизации Discord не готов.");
      Uri identity = null;
      if (!string.IsNullOrEmpty(health.IdentityProvider)) {
        identity = new Uri(health.IdentityProvider);
        Net.ValidateUrl(identity, false);
        // The identity provider must be a bare origin, so the callback path below can be added to
        // it.
        if (identity.AbsolutePath != "/" || identity.Query != "") throw new IOException("Неверный адрес сервиса Discord.");
      }
      Uri discord = new Uri(flow.BrowserUrl);
      Net.ValidateUrl(discord, local);
      // The starting URL must share scheme and authority with root.
      if (discord.Authority != root.Authority || discord.Scheme != root.Scheme) throw new IOException("Неверный адрес входа Discord.");
      // Allows six iterations; for example, root → 302 to identity → 302 to discord.com fetches
      // two URLs and handles the third.
      for (int hop = 0; hop < 6; hop++) {
        Net.ValidateUrl(discord, local);
        if (discord.Scheme == "https" && discord.Host == "discord.com" && discord.IsDefaultPort && discord.AbsolutePath == "/oauth2/authorize") {
          Dictionary<string, string> query = Query(discord);
          string client, scope, response, state, redirect;
          // Requires client_id equal to the health id, scope exactly "identify", response_type
          // "code", a state of 1 to 256 characters and an absolute redirect_uri.
          if (!query.TryGetValue("client_id", out client) || client != health.ClientId || !query.TryGetValue("scope", out scope) || scope != "identify" || !query.TryGetValue("response_type", out response) || response != "code" || !query.TryGetValue("state", out state) || string.IsNullOrEmpty(state) || state.Length > 256 || !query.TryGetValue("redirect_uri", out redirect) || !Uri.TryCreate(redirect, UriKind.Absolute, out Uri redirected)) throw new IOException("Неверный запрос авторизации Discord.");
          Net.ValidateUrl(redirected, local);
          Uri expected = new Uri(identity ?? root, identity == null ? "/oauth/callback" : "/auth/callback");
          if (redirected.AbsoluteUri != expected.AbsoluteUri) throw new IOException("Неверный адрес подтверждения Discord.");
          string code = await authorize(client, token);
          UriBuilder callback = new UriBuilder(redirected);
          // Replaces any query on the redirect URI; state goes back unchanged, and both values are
          // escaped.
          callback.Query = "state=" + Uri.EscapeDataString(state) + "&code=" + Uri.EscapeDataString(code);
          // Only a success status is checked; the response body is not read.
          using (HttpResponseMessage confirmed = await http.GetAsync(callback.Uri, token)) if (!confirmed.IsSuccessStatusCode) throw new IOException("Сервис не подтвердил вход через приложение Discord.");
          return;
        }
        // Any hop other than the Discord authorize URL must stay on the origin of root or of the
        // identity provider.
        if (!SameOrigin(discord, root) && (identity == null || !SameOrigin(discord, identity))) throw new IOException("Неверное перенаправление авторизации Discord.");
        using (HttpResponseMessage response = await http.GetAsync(discord, token)) {
          int status = (int)response.StatusCode;
          // Only the five redirect statuses with a Location count; a relative Location is resolved
          // against the current URL.
          if (status != 301 && status != 302 && status != 303 && status != 307 && status != 308 || response.Headers.Location == null) throw new IOException("Сервис не предоставил запрос авторизации Discord.");
          discord = new Uri(discord, response.Headers.Location);
        }
      }
      throw new IOException("Слишком много перенаправлений авторизации Discord.");
    }
    /// <summary>
    /// Authority includes the port when it is not the scheme's default, so origins on different
    /// ports differ.
    /// </summary>
    private static bool SameOrigin(Uri a, Uri b) { return a.Scheme == b.Scheme && a.Authority == b.Authority; }
    /// <summary>
    /// Rejects queries over 8192 characters and duplicate keys; a key without '=' maps to "", and
    /// an empty query yields a single "" key.
    /// </summary>
    private static Dictionary<string, string> Query(Uri uri) {
      if (uri.Query.Length > 8192) throw new IOException("Слишком большой запрос Discord.");
      Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
      foreach (string item in uri.Query.TrimStart('?').Split('&')) {
        string[] parts = item.Split(new[] { '=' }, 2);
        // Replacing '+' before unescaping turns a literal plus into a space while an encoded %2B
        // stays a plus.
        string key = Uri.UnescapeDataString(parts[0].Replace("+", " "));
        if (values.ContainsKey(key)) throw new IOException("Повторяющийся параметр Discord.");
        values.Add(key, parts.Length == 2 ? Uri.UnescapeDataString(parts[1].Replace("+", " ")) : "");
      }
      return values;
    }
  }
}
