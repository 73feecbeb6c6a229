/*
 * Replaces the launcher's files with a staged release and restarts it. It takes a launcher folder,
 * a staging folder and a parent process id, waits for that process to exit, installs, then starts
 * the new launcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using SelviRo;

static class LauncherUpdater
{
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            if (args.Length != 3)
                throw new IOException("Некорректный запуск обновления.");
            var target = Path.GetFullPath(args[0]);
            var stage = Path.GetFullPath(args[1]);
            // The target must differ from the stage and must already contain the launcher
            // executable.
            if (target == stage ||
                !File.Exists(Path.Combine(target, "PelviVikLauncher.exe")))
                throw new IOException("Папка лаунчера не найдена.");
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, meaning the
                // launcher already exited, so that case is ignored. A non-numeric id is not caught
                // here and ends in the error dialog.
                using (var parent = Process.GetProcessById(int.Parse(args[2])))
                {
                    if (!parent.WaitForExit(30000))
                        throw new IOException(
                            "Закройте лаунчер и повторите обновление.");
                }
            }
            catch (ArgumentException) { }
            var manifest = Json.Read<ReleaseManifest>(
                Path.Combine(stage, "release.json"));
            LauncherRelease.Install(stage, target, manifest);
            Process.Start(new ProcessStartInfo(
                Path.Combine(target, "PelviVikLauncher.exe"))
            {
                WorkingDirectory = target,
                UseShellExecute = true
            });
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Обновление PelviVik",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
