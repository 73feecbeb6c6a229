// STAND-IN for the Discord app, not part of the launcher. It serves the app's local IPC pipe
// discord-ipc-0 as the launcher's DiscordDesktopLogin and DiscordPresence use it: frames of an
// 8-byte header (opcode, then payload length, little-endian Int32) and UTF-8 JSON. It answers the
// handshake with READY, AUTHORIZE with a one-time code of LocalHosting for the account it is signed
// in as, and SET_ACTIVITY with an acknowledgement, printing the activity on the console.
//
// Start: mono LocalHosting.exe <client folder> [http port] [udp port] --discord <id> <name>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SelviRo.Stubs
{
    public sealed class DiscordApp : IDisposable
    {
        readonly LocalHosting host;
        readonly string discordId, username;
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly object gate = new object();
        NamedPipeServerStream waiting;
        bool stopped;

        public DiscordApp(LocalHosting host, string discordId, string username)
        {
            this.host = host;
            this.discordId = discordId;
            this.username = username;
        }

        /// <summary>The activity of the last SET_ACTIVITY.</summary>
        public Dictionary<string, object> Activity { get; private set; }

        public void Start()
        {
            var first = Open();
            Task.Run(async () =>
            {
                // Each client gets its own instance, so a sign-in connects while the presence keeps its connection.
                for (var pipe = first; pipe != null; pipe = Open())
                {
                    try { await pipe.WaitForConnectionAsync(); } catch { pipe.Dispose(); return; }
                    var connected = pipe;
                    var _ = Task.Run(() => Serve(connected));
                }
            });
        }

        NamedPipeServerStream Open()
        {
            lock (gate)
                return stopped ? null : waiting = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        async Task Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
                try
                {
                    while (true)
                    {
                        byte[] header = await Read(pipe, 8);
                        int opcode = BitConverter.ToInt32(header, 0), length = BitConverter.ToInt32(header, 4);
                        if (length < 0 || length > 65536 || opcode > 1) return;
                        var request = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(await Read(pipe, length)));
                        byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(opcode == 0 ? new { cmd = "DISPATCH", evt = "READY" } : Answer(request)));
                        var frame = new byte[8 + payload.Length];
                        Buffer.BlockCopy(BitConverter.GetBytes(1), 0, frame, 0, 4);
                        Buffer.BlockCopy(BitConverter.GetBytes(payload.Length), 0, frame, 4, 4);
                        Buffer.BlockCopy(payload, 0, frame, 8, payload.Length);
                        await pipe.WriteAsync(frame, 0, frame.Length);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
        }

        object Answer(Dictionary<string, object> request)
        {
            string command = Value(request, "cmd") as string;
            object nonce = Value(request, "nonce");
            var args = Value(request, "args") as Dictionary<string, object>;
            if (command == "AUTHORIZE" && args != null && Value(args, "client_id") as string == LocalHosting.ClientId)
                return new { cmd = command, nonce = nonce, data = new { code = host.Code(discordId, username) } };
            var activity = command == "SET_ACTIVITY" && args != null ? Value(args, "activity") as Dictionary<string, object> : null;
            if (activity == null) return new { cmd = command, evt = "ERROR", nonce = nonce, data = new { message = "refused" } };
            Activity = activity;
            Console.WriteLine("Discord activity: " + Value(activity, "details") + " | " + Value(activity, "state"));
            return new { cmd = command, nonce = nonce, data = activity };
        }

        static object Value(Dictionary<string, object> value, string key)
        {
            object raw;
            return value != null && value.TryGetValue(key, out raw) ? raw : null;
        }

        static async Task<byte[]> Read(Stream stream, int size)
        {
            var data = new byte[size];
            for (int offset = 0; offset < size;)
            {
                int read = await stream.ReadAsync(data, offset, size - offset);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return data;
        }

        public void Dispose()
        {
            lock (gate)
            {
                stopped = true;
                if (waiting != null) waiting.Dispose();
            }
        }
    }
}
