/*
 * Switches a Gothic DX11 client between its standard graphics and a bundled ReShade build by
 * running an embedded PowerShell installer. ApplyAsync drives the flow: ResolveRoot normalizes and
 * validates the client folder, AssertTargetStopped refuses to continue while a Gothic process from
 * that folder's System directory is running, and Inspect classifies the current state from the
 * files in System. When a change is needed, ExtractPackage copies the embedded script, payload,
 * presets and runtime into a fresh temp folder. CreateStartInfo then builds a hidden
 * powershell.exe command line using QuoteArgument, and the temp folder is deleted afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SelviRo
{
    public static class GraphicsSettings
    {
        public const string LegacyRuntimeHash = "538998f66c0197adcdeadfe8e5ea19dd6ca3253e40399476d291f385ce518b88";

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref int length);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns true only when the executable's directory equals root\System after full-path
        /// normalization and trailing-backslash trimming, compared case-insensitively. For example,
        /// "C:\G2\System\Gothic2.exe" matches root "c:\g2\". An empty or blank path returns false.
        /// </summary>
        public static bool IsTargetProcessPath(string root, string processPath)
        {
            if (string.IsNullOrWhiteSpace(processPath)) return false;
            var directory = Path.GetFullPath(Path.GetDirectoryName(processPath)).TrimEnd('\\');
            var system = Path.Combine(Path.GetFullPath(root), "System").TrimEnd('\\');
            return string.Equals(directory, system, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scans every process named Gothic or Gothic2, wherever it lives. It throws if one runs
        /// from root\System, or if a process's path cannot be determined while it is still alive.
        /// </summary>
        public static void AssertTargetStopped(string root)
        {
            foreach (var name in new[] { "Gothic", "Gothic2" })
            {
                foreach (var candidate in Process.GetProcessesByName(name))
                using (candidate)
                {
                    string processPath = null;
                    // Reading MainModule can throw, for example across process bitness or
                    // privilege boundaries. A failure leaves the path null, so the native query
                    // below is tried instead.
                    try { processPath = candidate.MainModule.FileName; } catch { }

                    if (string.IsNullOrWhiteSpace(processPath))
                    {
                        // The limited-information right is enough for QueryFullProcessImageName
                        // and is granted more often than full query access.
                        const uint queryLimitedInformation = 0x1000;
                        var process = OpenProcess(queryLimitedInformation, false, candidate.Id);
                        if (process != IntPtr.Zero)
                        {
                            try
                            {
                                // A buffer of 32768 characters fits the longest extended-length
                                // Windows path. The length is passed as the capacity and comes
                                // back as the number of characters written.
                                var path = new StringBuilder(32768);
                                var length = path.Capacity;
                                if (QueryFullProcessImageName(process, 0, path, ref length))
                                    processPath = path.ToString();
                            }
                            finally { CloseHandle(process); }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(processPath))
                    {
                        // A process that exited between enumeration and query is skipped. Any
                        // other unresolved path blocks the operation, because it might belong to
                        // the target client. If HasExited itself throws, the check falls through
                        // to the exception.
                        try { if (candidate.HasExited) continue; } catch { }
                        throw new IOException("Не удалось проверить запущенную Gothic. Закройте игру перед настройкой графики.");
                    }

                    if (IsTargetProcessPath(root, processPath))
                        throw new IOException("Закройте выбранный клиент Gothic перед изменением графики.");
                }
            }
        }

        /// <summary>
        /// Accepts either the client folder or its System subfolder. For example,
        /// "D:\Gothic\System\" is trimmed to "D:\Gothic\System" and then replaced by "D:\Gothic".
        /// System must contain Gothic2.exe or Gothic.exe, plus ddraw.dll and a GD3D11 directory.
        /// The returned root has no trailing separator.
        /// </summary>
        public static string ResolveRoot(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new IOException("Выберите папку клиента.");
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Trimming first matters: GetFileName of a path ending in a separator would return an
            // empty string instead of "System".
            if (string.Equals(Path.GetFileName(root), "System", StringComparison.OrdinalIgnoreCase))
                root = Path.GetDirectoryName(root);
            SafeFiles.NoLinks(root);
            var system = Path.Combine(root, "System");
            if (!File.Exists(Path.Combine(system, "Gothic2.exe")) && !File.Exists(Path.Combine(system, "Gothic.exe")))
                throw new IOException("В выбранной папке не найдена Gothic.");
            if (!File.Exists(Path.Combine(system, "ddraw.dll")) || !Directory.Exists(Path.Combine(system, "GD3D11")))
                throw new IOException("В клиенте требуется установленный Gothic DX11.");
            return root;
        }

        /// <summary>
        /// The checks run in a fixed order. Any d3d11.dll entry, or a directory named dxgi.dll,
        /// means a foreign mod. Having neither dxgi.dll nor DivineReShade.dll means standard
        /// graphics. Otherwise the result is ReShade only when
        /// GraphicsShimManifest.IsPinnedRuntimeEnabled confirms it, and Conflict in every other
        /// case.
        /// </summary>
        public static GraphicsState Inspect(string root)
        {
            try
            {
                root = ResolveRoot(root);
                var dxgi = Path.Combine(root, "System", "dxgi.dll");
                var d3d11 = Path.Combine(root, "System", "d3d11.dll");
                var customShader = Path.Combine(root, "System", "DivineReShade.dll");
                SafeFiles.NoLinks(dxgi);
                SafeFiles.NoLinks(d3d11);
                SafeFiles.NoLinks(customShader);
                if (File.Exists(d3d11) || Directory.Exists(d3d11) || Directory.Exists(dxgi))
                    return new GraphicsState { Mode = GraphicsMode.Conflict, Description = "Обнаружен другой графический мод. Установка остановлена." };
                if (!File.Exists(dxgi) && !File.Exists(customShader) && !Directory.Exists(customShader))
                    return new GraphicsState { Mode = GraphicsMode.Standard, Description = "Стандартная графика Gothic DX11." };
                if (GraphicsShimManifest.IsPinnedRuntimeEnabled(root, CancellationToken.None))
                {
                    var manifest = GraphicsRuntimeManifest.LoadEmbedded();
                    // The install counts as current only if the embedded manifest loads, no
                    // DivineReShade.dll file exists, and dxgi.dll matches the manifest. Failing
                    // any of these marks an upgrade rather than a conflict.
                    bool current = manifest != null && !File.Exists(customShader)
                        && manifest.Matches(dxgi, CancellationToken.None);
                    return new GraphicsState { Mode = GraphicsMode.ReShade,
                        NeedsUpgrade = !current,
                        Description = current
                            ? "Установлен ReShade Divine Shard. Настройки эффектов доступны в игре."
                            : "Установлена прежняя сборка ReShade. Примените графику для обновления." };
                }
                return new GraphicsState { Mode = GraphicsMode.Conflict, Description = "Неизвестный dxgi.dll или DivineReShade.dll. Установка остановлена." };
            }
            catch (Exception exception)
            {
                // Errors, including ResolveRoot's validation messages, are returned as a Conflict
                // state instead of being thrown. ApplyAsync turns that state back into an
                // IOException.
                return new GraphicsState { Mode = GraphicsMode.Conflict, Description = exception.Message };
            }
        }

        /// <summary>
        /// Quotes a value by Windows command-line rules, where backslashes are literal except
        /// before a quote. For example, a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\" so
        /// its trailing backslash cannot escape the closing quote. Null values and values
        /// containing NUL, CR or LF are rejected.
        /// </summary>
        public static string QuoteArgument(string value)
        {
            if (value == null || value.IndexOf('\0') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0) throw new ArgumentException("Недопустимый аргумент.");
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var character in value)
            {
                if (character == '\\') backslashes++;
                else if (character == '"')
                {
                    // Each pending backslash is doubled and one more is added to escape the quote
                    // itself.
                    quoted.Append('\\', backslashes * 2 + 1);
                    quoted.Append(character);
                    backslashes = 0;
                }
                else
                {
                    quoted.Append('\\', backslashes);
                    backslashes = 0;
                    quoted.Append(character);
                }
            }
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// PowerShell is started from the fixed System32 path rather than looked up on PATH.
        /// Passing false adds -Uninstall. UseShellExecute must be false so ApplyAsync can read the
        /// redirected output and error streams.
        /// </summary>
        public static ProcessStartInfo CreateStartInfo(string installer, string root, bool reshade)
        {
            var shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            return new ProcessStartInfo(shell,
                "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArgument(installer) +
                " -GameDirectory " + QuoteArgument(root) + " -NonInteractive" + (reshade ? "" : " -Uninstall"))
            { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true };
        }

        /// <summary>
        /// Lays out the package as follows: the script at the temp root, config and shader files
        /// under payload, presets under payload\presets, and runtime files renamed under runtime.
        /// The caller owns the returned folder and must delete it. On any failure the folder is
        /// deleted here and the error rethrown.
        /// </summary>
        public static string ExtractPackage()
        {
            var temp = Path.Combine(Path.GetTempPath(), "DivineShard-Graphics-" + Guid.NewGuid().ToString("N"));
            SafeFiles.NoLinks(temp);
            Directory.CreateDirectory(Path.Combine(temp, "payload"));
            try
            {
                var files = new[] { "Install-GothicReShade.ps1", "ReShade.ini", "DivineShard.ini", "DivineShard.fx", "Runtime.dll", "RuntimeManifest.json", "RuntimeLicense.txt" };
                // Preset resources are found by prefix and lose "SelviRo.Graphics.". For example,
                // "SelviRo.Graphics.Presets.Soft.ini" becomes "Presets.Soft.ini" and is written to
                // payload\presets\Soft.ini.
                foreach (var resource in files.Concat(typeof(GraphicsSettings).Assembly.GetManifestResourceNames().Where(value => value.StartsWith("SelviRo.Graphics.Presets.", StringComparison.Ordinal)).Select(value => value.Substring("SelviRo.Graphics.".Length))))
                {
                    // The anchored pattern allows only 1 to 40 letters, digits, underscores or
                    // hyphens before ".ini". The name kept after removing "Presets." therefore
                    // cannot contain separators or dots that would climb out of the presets
                    // folder.
                    if (resource.StartsWith("Presets.") && !Regex.IsMatch(resource, @"\APresets\.[A-Za-z0-9_-]{1,40}\.ini\z")) throw new IOException("Invalid embedded preset name.");
                    using (var source = typeof(GraphicsSettings).Assembly.GetManifestResourceStream("SelviRo.Graphics." + resource))
                    {
                        if (source == null) throw new IOException("Компонент установки графики отсутствует. Обновите лаунчер.");
                        var destination = resource.StartsWith("Presets.") ? Path.Combine(temp, "payload", "presets", resource.Substring(8)) : Path.Combine(resource.EndsWith(".ps1") ? temp : Path.Combine(temp, "payload"), resource);
                        if (resource == "Runtime.dll") destination = Path.Combine(temp, "runtime", "ReShade32.dll");
                        if (resource == "RuntimeManifest.json") destination = Path.Combine(temp, "runtime", "runtime-manifest.json");
                        if (resource == "RuntimeLicense.txt") destination = Path.Combine(temp, "runtime", "LICENSE.txt");
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        using (var output = File.Create(destination)) source.CopyTo(output);
                    }
                }
                return temp;
            }
            catch { Directory.Delete(temp, true); throw; }
        }

        /// <summary>
        /// Returns a message for the user. If the client is already in the requested state it
        /// returns without extracting or running anything. When installing, the extracted runtime
        /// is checked against the embedded manifest before any script runs.
        /// </summary>
        public static async System.Threading.Tasks.Task<string> ApplyAsync(string root, bool reshade)
        {
            root = ResolveRoot(root);
            AssertTargetStopped(root);
            var inspection = Inspect(root);
            if (inspection.Mode == GraphicsMode.Conflict) throw new IOException(inspection.Description);
            if (reshade && inspection.Mode == GraphicsMode.ReShade && !inspection.NeedsUpgrade ||
                !reshade && inspection.Mode == GraphicsMode.Standard) return inspection.Description;
            var package = ExtractPackage();
            try
            {
                var runtimeManifest = GraphicsRuntimeManifest.LoadEmbedded();
                if (reshade && (runtimeManifest == null || !runtimeManifest.Matches(Path.Combine(package, "runtime", "ReShade32.dll"), CancellationToken.None)))
                    throw new IOException("Сборка совместимости ReShade не подтверждена. Обновите лаунчер.");
                // For an outdated ReShade install the modes are [false, true]. The first pass
                // uninstalls and does not return because false differs from reshade, then the
                // second pass installs and returns. All other cases run a single pass.
                var operationModes = reshade && inspection.NeedsUpgrade ? new[] { false, true } : new[] { reshade };
                foreach (var operationReShade in operationModes)
                {
                    var startInfo = CreateStartInfo(Path.Combine(package, "Install-GothicReShade.ps1"), root, operationReShade);
                    using (var process = new Process { StartInfo = startInfo })
                    {
                        if (!process.Start()) throw new IOException("Не удалось запустить установку графики.");
                        // Both streams are read before waiting, so the script cannot stall on a
                        // full pipe buffer.
                        var output = process.StandardOutput.ReadToEndAsync();
                        var errors = process.StandardError.ReadToEndAsync();
                        // WaitForExit blocks, so it runs on the thread pool to keep the caller's
                        // thread free.
                        await System.Threading.Tasks.Task.Run(process.WaitForExit);
                        var text = await output;
                        var problem = await errors;
                        // The error text is shown when present; otherwise standard output is used
                        // as the explanation.
                        if (process.ExitCode != 0) throw new IOException("Не удалось применить графику. " + (string.IsNullOrWhiteSpace(problem) ? text : problem).Trim());
                        if (operationReShade == reshade)
                            return (reshade ? "ReShade установлен. Настройки эффектов доступны в игре." : "Стандартная графика Gothic DX11 восстановлена.") + (text.Contains("Modified settings preserved:") ? " Изменённые настройки сохранены." : "");
                    }
                }
                throw new IOException("Graphics operation did not complete.");
            }
            finally
            {
                // The temp package is removed whether the operation succeeded or threw.
                SafeFiles.NoLinks(package);
                Directory.Delete(package, true);
            }
        }
    }
}
