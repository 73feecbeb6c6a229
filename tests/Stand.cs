/*
 * Test helpers that create unique temporary folders, write and hash byte files, pick loopback
 * ports, start a LocalHosting over a client folder, and build launcher ReleaseManifests whose
 * entries describe exactly the bytes optionally written to a stage folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SelviRo.Stubs;

namespace SelviRo.Tests
{
    /// <summary>Temporary folders, free ports and the stand-in of stubs/ as the far side.</summary>
    static class Stand
    {
        public static string Folder()
        {
            // Each call gets its own folder, named by a GUID in 32-digit "N" form, so tests never
            // share files.
            string path = Path.Combine(Path.GetTempPath(), "selviro-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Write(string root, string relative, byte[] data)
        {
            // Forward slashes in the relative path become the platform separator, and missing
            // parent folders are created before writing.
            string path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        public static byte[] Bytes(int size, int seed)
        {
            var data = new byte[size];
            // A given seed and size always yield the same bytes, so test content is reproducible.
            new Random(seed).NextBytes(data);
            return data;
        }

        public static string Sha(byte[] data)
        {
            // The digest is rendered as 64 lowercase hex characters with no dashes.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static string Serialize(object value)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the OS choose a free port; the listener is stopped so the caller can
            // bind it.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The stand-in serving the client folder; UdpPort is its gateway.</summary>
        public static LocalHosting Hosting(string client, out int udpPort)
        {
            // The UDP and TCP ports come from separate FreePort calls, and the host is already
            // started when returned.
            udpPort = FreePort();
            var host = new LocalHosting(client, FreePort(), udpPort, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "content.json"));
            host.Start();
            return host;
        }

        /// <summary>A launcher release of all 26 files, staged in a folder, as the launcher's UpdateLauncher leaves it.</summary>
        public static ReleaseManifest Release(string stage, string version, string baseUrl = null, Func<string, byte[]> content = null)
        {
            var files = new List<ClientFile>();
            foreach (string name in LauncherRelease.Files)
            {
                // launcher-version.json always gets the version JSON; other files use content's
                // bytes, or "name version" when content is null or returns null.
                byte[] data = name == "launcher-version.json" ? Encoding.UTF8.GetBytes("{\"Version\":\"" + version + "\"}")
                    : (content != null ? content(name) : null) ?? Encoding.UTF8.GetBytes(name + " " + version);
                // With a null stage, only the manifest is built.
                if (stage != null) Write(stage, name, data);
                files.Add(new ClientFile { Path = name, Size = data.Length, Sha256 = Sha(data) });
            }
            return new ReleaseManifest { SchemaVersion = 1, Version = version, BaseUrl = baseUrl ?? "https://updates.example/releases/" + version + "/", Files = files };
        }
    }
}
