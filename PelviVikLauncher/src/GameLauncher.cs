/*
 * Checks, prepares and starts the game client, and paints nine-slice frames onto launcher panels.
 * Launch checks the ticket rule and that no client process is running. It then verifies the
 * install against the lock file off the calling thread, builds the command line through
 * CreateStartInfo and BuildArguments, starts the process and watches it briefly. ValidateInstall
 * checks the three locked files in a fixed order: size, SHA-256 hash, then the 32-bit PE header.
 * GothicFrame keeps static caches of sliced images and already-hooked borders, so Walk and Apply
 * attach one resize handler per border and repaint it on every size change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelviRo;

public static class GameLauncher
{
    public const string PinnedVersion = "0.3.9.3";
    public const string LauncherBuild = "2026.10.25.1";
    public const string PinnedLoaderVersion = "0.3.9";

    /// <summary>
    /// Matches by process name without extension, so any process with that name counts, whoever
    /// started it.
    /// </summary>
    public static bool IsRunning() => Process.GetProcessesByName("Gothic2").Length > 0;

    public static void ValidateNickname(string nick)
    {
        // A null nick becomes an empty string, which fails the 3–24 length. \A and \z anchor the
        // whole string, so a trailing newline is rejected, which $ would allow.
        if (!Regex.IsMatch(nick ?? "", @"\A[A-Za-zА-Яа-яЁёІіЇїЄєҐґ0-9_]{3,24}\z"))
            throw new ArgumentException("Ник: 3–24 буквы, цифры или знак _.");
    }

    public static void ValidateX86(string file)
    {
        // Reads only header fields. A file shorter than the reads throws EndOfStreamException
        // instead of the messages below.
        using var reader = new BinaryReader(File.OpenRead(file));
        if (reader.ReadUInt16() != 0x5A4D)
            throw new IOException("Не является Windows PE: " + file);
        // In the PE format, offset 0x3C of the DOS header holds the file offset of the PE
        // signature.
        reader.BaseStream.Position = 0x3C;
        int peOffset = reader.ReadInt32();
        // The lower bound keeps the offset past the 64-byte DOS header. The upper bound leaves
        // room for the 4-byte signature and the 2-byte machine field read next; for example, a
        // 1000-byte file accepts offsets up to 994.
        if (peOffset < 64 || peOffset > reader.BaseStream.Length - 6)
            throw new IOException("Повреждённый PE: " + file);
        reader.BaseStream.Position = peOffset;
        // The machine field is read only if the signature matched. 0x014C is the PE machine value
        // for 32-bit x86.
        if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x014C)
            throw new IOException("G2O требует 32-битный клиент: " + file);
    }

    public static string FindInstallation(string launcherDirectory, string configured)
    {
        // Array order is the search priority. TrimEnd drops a trailing backslash so
        // GetDirectoryName yields the parent: "C:\Game\Launcher\" gives "C:\Game".
        var candidates = new[] {
            configured,
            Path.GetDirectoryName(launcherDirectory.TrimEnd('\\')) ?? "",
            @"D:\RGC"
        };
        foreach (string candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) &&
                File.Exists(Path.Combine(candidate, "System", "Gothic2.exe")) &&
                Directory.Exists(Path.Combine(candidate, "Multiplayer")))
                return candidate;
        }
        // An empty string means no candidate had both the executable and the Multiplayer folder,
        // so callers must test for it.
        return "";
    }

    public static void ValidateInstall(string root)
    {
        // The lock file comes from the launcher's own base directory, not from the install root.
        ValidateInstall(root, Json.Read<G2OVersionLock>(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "g2o-version.lock.json")));
    }

    public static void ValidateInstall(string root, G2OVersionLock? versionLock)
    {
        // Header mismatches are rejected before any disk access, and exactly three file entries
        // are required.
        if (versionLock == null ||
            versionLock.Version != PinnedVersion ||
            versionLock.LoaderVersion != PinnedLoaderVersion ||
            versionLock.Files == null ||
            versionLock.Files.Length != 3)
            throw new IOException("Неверный g2o-version.lock.json. Требуется G2O 0.3.9.3.");

        // Lock entries must appear in exactly this order. The right files listed in another order
        // are rejected.
        string[] expectedPaths = ["System/Gothic2.exe", "System/wsock32.dll", "Multiplayer/version/0.3.9.dll"];
        string fullRoot = Path.GetFullPath(root);
        for (int i = 0; i < expectedPaths.Length; i++)
        {
            ClientFile expected = versionLock.Files[i];
            if (expected == null || expected.Path != expectedPaths[i])
                throw new IOException("Неверный список файлов зафиксированной версии G2O.");

            // Lock paths use '/' and are converted to the local separator before joining with the
            // absolute root.
            string file = Path.Combine(fullRoot, expected.Path.Replace('/', Path.DirectorySeparatorChar));
            SafeFiles.NoLinks(file);
            if (!File.Exists(file))
                throw new FileNotFoundException("Не найден " + expected.Path + ". Установите клиент Divine Shard с G2O 0.3.9.3.", file);
            // Size is compared first, so a wrong-size file fails without being hashed. Hex case is
            // ignored.
            if (new FileInfo(file).Length != expected.Size ||
                !string.Equals(SafeFiles.Hash(file, System.Threading.CancellationToken.None), expected.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Версия файла " + expected.Path + " отличается от G2O 0.3.9.3. " +
                                      "Автообновление отключено; используйте сборку Divine Shard.");
            // The header check runs last, only on files whose hash already matched.
            ValidateX86(file);
        }
    }

    public static string BuildArguments(LauncherConfig config, string nick, string? ticket = null,
                                        string? selectedHost = null, int selectedPort = 0)
    {
        // Config and nickname are validated here as well, so CreateStartInfo callers cannot bypass
        // them.
        config.Validate();
        ValidateNickname(nick);
        // Without selectedHost, the port comes from config and selectedPort is ignored. With a
        // host, selectedPort is used as given, so the default 0 fails unless a configured port is
        // 0.
        string host = selectedHost ?? config.ServerHost;
        int port = selectedHost == null ? config.ServerPort : selectedPort;
        // Only the exact primary or mirror host:port pair passes. The primary host with the mirror
        // port is rejected.
        if (host != config.ServerHost || port != config.ServerPort)
            if (host != config.MirrorHost || port != config.MirrorPort)
                throw new ArgumentException("Неверный адрес подключения.");
        // When present, a ticket must be "RS" plus 22 characters from letters, digits, '_' and
        // '-', 24 in all. Like the nickname, it cannot contain spaces, so it stays one argument.
        if (ticket != null && !Regex.IsMatch(ticket, @"\ARS[A-Za-z0-9_-]{22}\z"))
            throw new ArgumentException("Неверный билет запуска.");
        string args = $"--connect {host}:{port} " +
                      $"--version {PinnedLoaderVersion} --nickname {nick} --lang {config.Language}";
        if (config.LaunchWithoutAdmin) args += " --no-admin";
        args += $" --ds-build {LauncherBuild}";
        if (ticket != null) args += $" --ds-ticket {ticket}";
        return args;
    }

    public static async Task<int> Launch(string root, LauncherConfig config, string nick,
                                         string? ticket = null, string? selectedHost = null,
                                         int selectedPort = 0)
    {
        // The ticket requirement is checked before any process or disk work.
        if (config.RequireDiscord && ticket == null)
            throw new InvalidOperationException("Запуск требует подтверждения Discord.");
        if (IsRunning())
            throw new InvalidOperationException("Gothic II уже запущена.");
        // Hashing runs on the thread pool so the caller's thread stays free while files are read.
        await Task.Run(() => ValidateInstall(root));

        string exe = Path.Combine(root, "System", "Gothic2.exe");
        var startInfo = CreateStartInfo(exe, config, nick, ticket, selectedHost, selectedPort);
        Process process;
        // With UseShellExecute, Start may return null, which the using block checks. Native error
        // 1223 is the Win32 cancelled code, raised here when the elevation prompt is declined.
        try { process = Process.Start(startInfo)!; }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new InvalidOperationException("Запуск отменён. Для G2O подтвердите права администратора в окне Windows.", ex);
        }
        using (process)
        {
            if (process == null) throw new IOException("Windows не запустила Gothic II.");
            int processId = process.Id;
            // A client that exits within 1.2 s counts as a failed start. Disposing the Process
            // object afterwards does not end a running client.
            await Task.Delay(1200);
            if (process.HasExited)
                throw new IOException($"Gothic II завершилась при запуске (код {process.ExitCode}). Проверьте журнал Multiplayer/mp.log.");
            return processId;
        }
    }

    /// <summary>
    /// The "runas" verb asks Windows for elevation and only works with UseShellExecute set to true.
    /// </summary>
    public static ProcessStartInfo CreateStartInfo(string exe, LauncherConfig config, string nick,
                                                   string? ticket, string? selectedHost = null,
                                                   int selectedPort = 0) => new()
    {
        FileName = exe,
        Arguments = BuildArguments(config, nick, ticket, selectedHost, selectedPort),
        WorkingDirectory = Path.GetDirectoryName(exe)!,
        UseShellExecute = true,
        Verb = config.LaunchWithoutAdmin ? "open" : "runas",
    };
}

public static class GothicFrame
{
    /// <summary>
    /// Keyed by full image path and never evicted. Both static collections are unsynchronized, and
    /// applied holds its borders strongly, keeping them reachable.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource[]> cache = new();
    private static readonly HashSet<Border> applied = new();

    private static BitmapSource[] Prepare(string path)
    {
        if (cache.TryGetValue(path, out BitmapSource[]? cached)) return cached;
        var source = new BitmapImage(new Uri(path));
        // Source corner size is 110 px for the wide image and 140 px otherwise. A 1000-px-wide
        // portrait image gives xs = 0, 140, 860, 1000.
        int border = path.EndsWith("panel-wide-hd.png", StringComparison.OrdinalIgnoreCase) ? 110 : 140;
        int[] xs = { 0, border, source.PixelWidth - border, source.PixelWidth };
        int[] ys = { 0, border, source.PixelHeight - border, source.PixelHeight };
        var slices = new BitmapSource[9];
        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
            {
                var slice = new CroppedBitmap(source, new Int32Rect(
                    xs[column], ys[row], xs[column + 1] - xs[column], ys[row + 1] - ys[row]));
                // Slices are frozen so every later Paint can share them. Index row*3+column maps
                // row 1, column 2 to 5, the right edge.
                slice.Freeze(); slices[row * 3 + column] = slice;
            }
        cache.Add(path, slices);
        return slices;
    }

    public static void Apply(Border border, string asset)
    {
        // Add returns false for a known border, so a repeated Walk attaches no second SizeChanged
        // handler.
        if (!applied.Add(border)) return;
        RenderOptions.SetBitmapScalingMode(border, BitmapScalingMode.HighQuality);
        border.SizeChanged += (_, _) => Paint(border, asset);
        Paint(border, asset);
    }

    private static void Paint(Border border, string asset)
    {
        double width = border.ActualWidth, height = border.ActualHeight;
        // Before layout, ActualWidth is 0. Painting is skipped and the SizeChanged handler paints
        // once a real size exists.
        if (width <= 0 || height <= 0) return;
        // An aspect ratio of 1.5 or more picks the wide image; a 600x300 panel (ratio 2) does. The
        // asset path supplies only the directory.
        string file = width / height >= 1.5 ? "panel-wide-hd.png" : "panel-portrait-hd.png";
        string candidate = Path.Combine(Path.GetDirectoryName(asset)!, file);
        var slices = Prepare(candidate);
        // Corners are drawn at most 22 units, less on small panels: 300x45 gives min(22, 15) = 15.
        // Edges and centre stretch between the corners.
        double cornerWidth = Math.Min(22.0, Math.Min(width, height) / 3.0);
        double[] xs = { 0, cornerWidth, width - cornerWidth, width };
        double[] ys = { 0, cornerWidth, height - cornerWidth, height };
        var drawings = new DrawingGroup();
        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
                drawings.Children.Add(new ImageDrawing(slices[row * 3 + column], new Rect(
                    xs[column], ys[row], xs[column + 1] - xs[column], ys[row + 1] - ys[row])));
        drawings.Freeze();
        var brush = new DrawingBrush(drawings) { Stretch = Stretch.Fill, Opacity = border.Name == "OuterFrame" ? 0.42 : 1.0 };
        brush.Freeze();
        border.Background = brush;
    }

    /// <summary>
    /// Walks the visual tree depth-first. A border matches only when its Style is that exact
    /// instance.
    /// </summary>
    public static void Walk(DependencyObject current, Style panelStyle, string asset)
    {
        if (current is Border border && border.Style == panelStyle) Apply(border, asset);
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
            Walk(VisualTreeHelper.GetChild(current, i), panelStyle, asset);
    }
}

/// <summary>
/// Public mutable fields with no logic, and nothing here sets them.
/// </summary>
public class GraphicsState
{
    public GraphicsMode Mode;
    public string Description;
    public bool NeedsUpgrade;
}
