/*
 * Checks whether a gateway answers a single UDP discover datagram. Select probes the main host
 * and, when one is given, the mirror at the same time, then maps the answers to 1, 2 or 0. Query
 * resolves the host to IPv4 and sends a 33-byte request. It accepts only a reply that echoes the
 * request's timestamp and marker, all within two seconds. IsLocal and Label build the status text.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SelviRo
{
    // Live server status via the gateway's UDP "discover" probe: the launcher
    // always knows (and shows) whether a brand-new client — the UDP-discovery
    // path — would reach a live gateway, and which one.
    internal static class ServerStatus
    {
        /// <summary>
        /// Sixteen-byte marker written into the request at offset 9 and required at offset 17 of
        /// the reply.
        /// </summary>
        private static readonly byte[] Magic = {
            0, 255, 255, 0, 254, 254, 254, 254, 253, 253, 253, 253, 0x12, 0x34, 0x56, 0x78
        };

        public static bool IsLocal(string host) =>
            string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
            (IPAddress.TryParse(host, out IPAddress ip) && IPAddress.IsLoopback(ip));

        public static string Label(bool local, bool online) =>
            (local ? "Локальный сервер " : "Сервер ") + (online ? "включен" : "выключен");

        // Server number actually used by a brand-new client: main gateway (1)
        // or its mirror (2); 0 = neither reachable.
        public static async Task<int> Select(string host, int port, string mirrorHost, int mirrorPort)
        {
            // Both probes start before the await, so the wait is bounded by the slower probe, not
            // by their sum.
            Task<bool> main = Query(host, port);
            Task<bool> mirror = string.IsNullOrWhiteSpace(mirrorHost)
                ? Task.FromResult(false)
                : Query(mirrorHost, mirrorPort);
            await Task.WhenAll(main, mirror);
            // Main is preferred whenever it answers. For example, main false and mirror true gives
            // 2.
            return main.Result ? 1 : (mirror.Result ? 2 : 0);
        }

        public static async Task<bool> Query(string host, int port)
        {
            try
            {
                // One delay task guards the DNS, send and receive steps, so two seconds is the
                // budget for the whole probe.
                Task delay = Task.Delay(2000);
                Task<IPAddress[]> dns = Dns.GetHostAddressesAsync(host);
                if (await Task.WhenAny(dns, delay) != dns) return false;
                // A host with only IPv6 addresses counts as unreachable.
                IPAddress ip = (await dns).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
                if (ip == null) return false;

                using (var udp = new UdpClient(AddressFamily.InterNetwork))
                {
                    udp.Connect(ip, port);
                    // The request is one type byte, an 8-byte timestamp, the 16-byte marker and 8
                    // bytes of a new Guid, for 33 bytes in all.
                    var req = new byte[1 + 8 + 16 + 8];
                    req[0] = 1; // discover
                    byte[] ts = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
                    // The ticks are put in big-endian order, and ts stays reversed, so the reply
                    // check compares the same bytes.
                    if (BitConverter.IsLittleEndian) Array.Reverse(ts);
                    Buffer.BlockCopy(ts, 0, req, 1, 8);
                    Buffer.BlockCopy(Magic, 0, req, 9, Magic.Length);
                    Buffer.BlockCopy(Guid.NewGuid().ToByteArray(), 0, req, 25, 8);

                    Task<int> send = udp.SendAsync(req, req.Length);
                    if (await Task.WhenAny(send, delay) != send) return false;
                    await send;

                    Task<UdpReceiveResult> receive = udp.ReceiveAsync();
                    if (await Task.WhenAny(receive, delay) != receive)
                    {
                        // Closing the socket faults the outstanding ReceiveAsync, and awaiting it
                        // here observes that exception.
                        udp.Close(); // abort the pending receive
                        try { await receive; } catch (SocketException) { } catch (ObjectDisposedException) { }
                        return false;
                    }
                    byte[] b = (await receive).Buffer;
                    return b.Length >= 33 && b[0] == 0x1C &&
                        b.Skip(1).Take(8).SequenceEqual(ts) &&
                        b.Skip(17).Take(16).SequenceEqual(Magic);
                }
            }
            catch (SocketException) { return false; }
            catch (ArgumentException) { return false; }
        }
    }
}
