/*
 * Keeps a Discord Rich Presence activity for the launcher up to date over Discord's local IPC
 * named pipes. The constructor starts a background loop only when the id is 17 to 20 digits. That
 * loop probes pipes discord-ipc-0 through discord-ipc-9, does a handshake, then sends SET_ACTIVITY
 * every 15 seconds while reading replies. Each payload comes from Activity, which combines the
 * start time and inGame flag set by GameRunning with an optional snapshot from the supplied
 * callback. When a connection fails, the pipe is disposed and the loop retries after 5 seconds
 * until Dispose cancels it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelviRo
{
    // Connects directly to the user's local Discord IPC using only named pipes and raw JSON.
    public sealed class DiscordPresence : IDisposable
    {
        readonly string appId;
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly Func<CancellationToken, Task<GamePresence>> readPresence;
        NamedPipeClientStream active;
        public string Status { get; private set; }
        /// <summary>
        /// Written by GameRunning on the caller's thread and read by the background loop, hence
        /// volatile.
        /// </summary>
        volatile bool inGame;
        long started;
        public DiscordPresence(string id, Func<CancellationToken, Task<GamePresence>> source = null)
        {
            appId = id;
            readPresence = source;
            // A null or malformed id starts no loop, so Status stays null.
            if (Regex.IsMatch(id ?? "", @"\A\d{17,20}\z"))
                Task.Run(Run);
        }
        public void GameRunning(bool value)
        {
            // The start time is stored only when the flag goes from false to true, so repeated
            // true calls keep the first timestamp.
            if (value && !inGame)
                Interlocked.Exchange(ref started, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            inGame = value;
        }
        public static string FormatPlaytime(long minutes)
        {
            // Minutes are cut down to whole hours, then split into days and leftover hours. For
            // example, 1500 minutes gives 25 hours, shown as "01 : 01". Negative input becomes "00
            // : 00".
            long total = Math.Max(0, minutes) / 60, days = total / 24;
            return days.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + " : "
                + (total % 24).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Builds the activity payload from a snapshot of the game presence.
        public static object Activity(bool playing, long start, GamePresence snapshot = null)
        {
            // A snapshot counts as online only if InGame is true and PlayMinutes is non-negative,
            // and being online also forces playing to true.
            bool online = snapshot != null && snapshot.InGame
                && snapshot.PlayMinutes.HasValue && snapshot.PlayMinutes.Value >= 0;
            playing |= online;
            var activity = new Dictionary<string, object> {
                { "type", 0 },  // Playing
                { "details", "Divine Shard · Gothic 2 Online" },
                { "state", playing ? "В игре · Divine Shard" : "В лаунчере · Подготовка к игре" }
            };
            if (online)
            {
                activity["details"] = "Всего в игре: " + FormatPlaytime(snapshot.PlayMinutes.Value)
                    + " (сутки : часы)";
                activity["state"] = snapshot.Activity == "rat" ? "Играет в Рать"
                    : snapshot.Activity == "poker" ? "Играет в Покер" : "В игре · Divine Shard";
            }
            else if (playing && start > 0)
                activity["timestamps"] = new { start };
            return activity;
        }
        async Task Send(NamedPipeClientStream pipe, int code, string text)
        {
            // The 8-byte header holds the opcode in bytes 0 to 3 and the UTF-8 payload length in
            // bytes 4 to 7, both in BitConverter's native byte order.
            byte[] bytes = Encoding.UTF8.GetBytes(text), head = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(code), 0, head, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(bytes.Length), 0, head, 4, 4);
            await pipe.WriteAsync(head, 0, 8, stop.Token);
            await pipe.WriteAsync(bytes, 0, bytes.Length, stop.Token);
            await pipe.FlushAsync(stop.Token);
        }
        async Task<byte[]> Read(NamedPipeClientStream pipe, int count)
        {
            byte[] data = new byte[count];
            // ReadAsync may return fewer bytes than asked, so this loops until the buffer is full.
            // A zero-byte read means the pipe closed.
            for (int offset = 0; offset < count;)
            {
                int read = await pipe.ReadAsync(data, offset, count - offset, stop.Token);
                if (read == 0) throw new IOException("Discord IPC closed");
                offset += read;
            }
            return data;
        }
        async Task<Tuple<int, string>> Frame(NamedPipeClientStream pipe)
        {
            byte[] header = await Read(pipe, 8);
            int length = BitConverter.ToInt32(header, 4);
            // A negative length or one above 1 MiB is rejected before the payload buffer is
            // allocated.
            if (length < 0 || length > 1048576) throw new IOException("Discord frame too large");
            return Tuple.Create(BitConverter.ToInt32(header, 0), Encoding.UTF8.GetString(await Read(pipe, length)));
        }
        async Task Run()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    try
                    {
                        for (int i = 0; i < 10 && !stop.IsCancellationRequested; i++)
                        {
                            var pipe = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.Asynchronous);
                            // Each pipe gets up to 200 ms to connect. The first that connects
                            // becomes active, and the ones that fail are disposed.
                            try { pipe.Connect(200); active = pipe; break; }
                            catch { pipe.Dispose(); }
                        }
                        if (active == null)
                        {
                            Status = "Discord desktop is not running";
                            await Task.Delay(5000, stop.Token);
                            continue;
                        }
                        var stream = active;
                        // Opcode 0 is the handshake, and the reply must be opcode 1 containing
                        // READY within 5 seconds.
                        await Send(stream, 0, json.Serialize(new { v = 1, client_id = appId }));
                        var readTask = Frame(stream);
                        var completed = await Task.WhenAny(readTask, Task.Delay(5000, stop.Token));
                        if (completed != readTask) throw new IOException("Discord handshake timeout");
                        var ready = await readTask;
                        if (ready.Item1 != 1 || !ready.Item2.Contains("READY"))
                            throw new IOException("Discord not ready");
                        Status = "Discord IPC connected";
                        // One pending read is kept across iterations, so incoming frames are not
                        // dropped while activity is being sent.
                        readTask = Frame(stream);
                        DateTime nextActivity = DateTime.MinValue;
                        while (!stop.IsCancellationRequested)
                        {
                            if (DateTime.UtcNow >= nextActivity)
                            {
                                GamePresence snapshot = null;
                                if (readPresence != null)
                                    using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                                    {
                                        // The callback gets at most 5 seconds. On timeout or error
                                        // the snapshot stays null and Activity falls back to the
                                        // launcher-only text.
                                        deadline.CancelAfter(TimeSpan.FromSeconds(5));
                                        try { snapshot = await readPresence(deadline.Token); } catch {}
                                    }
                                await Send(stream, 1, json.Serialize(new {
                                    cmd = "SET_ACTIVITY",
                                    nonce = Guid.NewGuid().ToString(),
                                    args = new { pid = Process.GetCurrentProcess().Id, activity = Activity(inGame, Interlocked.Read(ref started), snapshot) }
                                }));
                                nextActivity = DateTime.UtcNow.AddSeconds(15);
                            }
                            // The wait for a frame is capped at one second so the 15-second send
                            // schedule keeps running.
                            var done = await Task.WhenAny(readTask, Task.Delay(1000, stop.Token));
                            if (done != readTask) continue;
                            var frame = await readTask;
                            if (frame.Item1 == 2) throw new IOException("Discord closed connection");
                            // Opcode 2 ends the connection, and opcode 3 frames are echoed back
                            // unchanged as opcode 4.
                            if (frame.Item1 == 3) await Send(stream, 4, frame.Item2);
                            if (frame.Item1 == 1)
                            {
                                var response = json.Deserialize<Dictionary<string, object>>(frame.Item2);
                                object eventName, command;
                                if (response.TryGetValue("evt", out eventName) && (string)eventName == "ERROR")
                                    Status = "Discord rejected activity: " + json.Serialize(response["data"]);
                                else if (response.TryGetValue("cmd", out command) && (string)command == "SET_ACTIVITY")
                                    Status = "Discord activity acknowledged";
                            }
                            readTask = Frame(stream);
                        }
                    }
                    catch (Exception error)
                    {
                        Status = "Discord IPC disconnected: " + error.Message;
                    }
                }
                finally
                {
                    // Resetting active to null is needed because the probe loop sets it only on
                    // success, and the null check above relies on that.
                    var stalePipe = active; active = null;
                    if (stalePipe != null) stalePipe.Dispose();
                }
                // A cancel during this retry delay ends the loop, while cancels inside the inner
                // block are caught there and recorded in Status.
                try { await Task.Delay(5000, stop.Token); } catch (OperationCanceledException) { break; }
            }
        }
        public void Dispose()
        {
            // Cancelling the token stops the loop and makes its pending awaited calls end.
            stop.Cancel();
            if (active != null) active.Dispose();
        }
    }
}
