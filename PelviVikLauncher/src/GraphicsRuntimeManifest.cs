/*
 * Reads the expected identity of the graphics runtime from a JSON resource embedded in the
 * assembly, and checks files on disk against it by size and SHA-256.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SelviRo
{
    public class GraphicsRuntimeManifest
    {
        public int Schema;
        public string Version;
        public string Label;
        public string Sha256;
        public long Size;

        /// <summary>
        /// Returns null when the resource is missing, unreadable or unparseable. It also returns
        /// null when the data is not schema 1, has no positive size, has a blank label, or has a
        /// Sha256 that is not 64 hex digits.
        /// </summary>
        public static GraphicsRuntimeManifest LoadEmbedded()
        {
            try
            {
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SelviRo.Graphics.RuntimeManifest.json"))
                {
                    if (stream == null) return null;
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        GraphicsRuntimeManifest item = Json.Parse<GraphicsRuntimeManifest>(reader.ReadToEnd());
                        return item != null && item.Schema == 1 && item.Size > 0 && !string.IsNullOrWhiteSpace(item.Label)
                            && Regex.IsMatch(item.Sha256 ?? "", "\\A[0-9a-fA-F]{64}\\z") ? item : null;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// The length comparison runs first, so a file of the wrong size is never hashed, and hex
        /// case is ignored when comparing hashes.
        /// </summary>
        public bool Matches(string path, CancellationToken token)
        {
            return File.Exists(path) && new FileInfo(path).Length == Size
                && string.Equals(SafeFiles.Hash(path, token), Sha256, StringComparison.OrdinalIgnoreCase);
        }
    }
}
