/*
 * Carries out the per-user install and uninstall: copying payload files, creating shortcuts,
 * writing the Programs and Features entry, and removing all of it again. Install copies files
 * first and calls Register last, so the recorded size covers everything placed in the folder.
 * Uninstall clears the folder except the running executable, and DeleteSelfLater then removes that
 * file once the process exits. Cleanup of settings and the startup task is handed to
 * FrameLab.UI.exe itself, and TaskExists checks afterwards whether the scheduled task survived.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace FrameLab.Setup;

/// <summary>
/// Files and registry for a per-user install. Everything is written and removed
/// here, so the uninstaller needs no reference to this program.
/// </summary>
internal static class Installer
{
    /// <summary>
    /// Returns a message asking the user to close FrameLab from the tray and retry if the UI or
    /// FrameLabLimit process is running, otherwise null. Each Process object is disposed before the
    /// count is checked, since only the array length is needed.
    /// </summary>
    public static string? RunningProblem()
    {
        foreach (var name in new[] { "FrameLab.UI", "FrameLabLimit" })
        {
            var found = Process.GetProcessesByName(name);
            foreach (var p in found)
                p.Dispose();
            if (found.Length > 0)
                return "FrameLab сейчас работает. Закройте его: щёлкните правой кнопкой по " +
                       "значку FrameLab в трее (у часов) и выберите «Выход». Затем нажмите «Повторить».";
        }

        return null;
    }

    /// <summary>
    /// Expects Payload.Dir to hold every listed file; a missing source makes File.Copy throw
    /// partway through.
    /// </summary>
    public static void Install(bool desktopShortcut)
    {
        var dir = Brand.InstallDir;
        Directory.CreateDirectory(dir);

        // Replacing an older version: leftovers from files it once shipped would
        // keep working and nobody would know they do not belong to this release.
        if (File.Exists(Brand.AppExe) || File.Exists(Brand.UninstallerExe))
            ClearFolder(dir, keep: Brand.SelfExe);

        // Each relative path may contain a subfolder such as licenses or limit, so its parent
        // folder is created before copying.
        foreach (var (name, _) in Payload.Files)
        {
            var to = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(Path.Combine(Payload.Dir, name), to, overwrite: true);
        }

        // Running as the uninstaller copy means it is already in place.
        if (!Brand.IsUninstallerCopy)
            File.Copy(Brand.SelfExe, Brand.UninstallerExe, overwrite: true);

        // An unticked desktop option removes an existing desktop link, but only one that points
        // into the install folder.
        Shortcut.Create(Brand.StartMenuLink, Brand.AppExe);
        if (desktopShortcut)
            Shortcut.Create(Brand.DesktopLink, Brand.AppExe);
        else
            Shortcut.DeleteIfOurs(Brand.DesktopLink);

        Register();
    }

    private static void Register()
    {
        // Totals the bytes of every file now in the install folder, the uninstaller copy included,
        // and converts to KiB; 5,242,880 bytes gives 5120.
        var kib = Directory.EnumerateFiles(Brand.InstallDir, "*", SearchOption.AllDirectories)
                           .Sum(f => new FileInfo(f).Length) / 1024;

        // Written under HKEY_CURRENT_USER, so the entry needs no administrator rights and is seen
        // only by this user.
        using var key = Registry.CurrentUser.CreateSubKey(Brand.UninstallKey);
        key.SetValue("DisplayName", Brand.Name);
        key.SetValue("DisplayVersion", Brand.Version);
        key.SetValue("Publisher", Brand.Publisher);
        key.SetValue("DisplayIcon", Brand.AppExe + ",0");
        key.SetValue("InstallLocation", Brand.InstallDir);
        key.SetValue("UninstallString", "\"" + Brand.UninstallerExe + "\" --uninstall");
        key.SetValue("URLInfoAbout", Brand.SiteUrl);
        key.SetValue("HelpLink", Brand.SupportUrl);
        // EstimatedSize is a DWORD, so the KiB total is clamped to int.MaxValue before the cast.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kib), RegistryValueKind.DWord);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>Settings, saved safety files or the startup task may be left behind.</summary>
    public static bool NeedsCleanup()
    {
        var s = Brand.SettingsDir;
        return File.Exists(Path.Combine(s, "driver_restore.txt")) ||
               File.Exists(Path.Combine(s, "nvidia_restore.txt")) ||
               TaskExists();
    }

    public static bool TaskExists()
    {
        try
        {
            // schtasks /Query exits with code 0 only when a task with that name exists.
            var p = new ProcessStartInfo("schtasks.exe", "/Query /TN \"FrameLab\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var proc = Process.Start(p)!;
            // Both redirected streams are read to the end before waiting, so the child cannot
            // stall on a full output pipe.
            proc.StandardOutput.ReadToEnd();
            proc.StandardError.ReadToEnd();
            proc.WaitForExit(10_000);
            return proc.ExitCode == 0;
        }
        catch (Exception)
        {
            // Any failure to start or query, including a wait that ends before exit, is reported
            // as no task.
            return false;
        }
    }

    /// <summary>
    /// The main program does the cleanup itself.
    /// </summary>
    public static async Task<string?> RunCleanupAsync()
    {
        // Without the main program nothing can run the cleanup, so no message is returned.
        if (!File.Exists(Brand.AppExe))
            return null;

        try
        {
            var p = new ProcessStartInfo(Brand.AppExe, "--cleanup")
            {
                UseShellExecute = true,
                WorkingDirectory = Brand.InstallDir,
            };
            using var proc = Process.Start(p);
            if (proc != null)
            {
                // Waits at most 60 seconds; a timeout is swallowed and the task check below still
                // runs.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                try { await proc.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException) { }
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A Win32Exception from starting the program is reported as Windows refusing
            // permission, and the message tells the user how to remove the leftover task by hand.
            return "Windows не дала разрешения, поэтому задача «Запуск с Windows» осталась. " +
                   "Она ничего не запускает: программы больше нет. " +
                   "Убрать её можно в «Планировщике заданий» Windows — задача FrameLab.";
        }

        // TaskExists blocks on a child process, so it runs on the thread pool; a surviving task
        // yields the leftover-task message, otherwise null.
        return await Task.Run(TaskExists)
            ? "Задача «Запуск с Windows» осталась. Она ничего не запускает: программы больше нет. " +
              "Убрать её можно в «Планировщике заданий» Windows — задача FrameLab."
            : null;
    }

    public static void Uninstall(bool removeSettings)
    {
        // The running executable is kept, because a running program cannot delete itself;
        // DeleteSelfLater handles it afterwards.
        ClearFolder(Brand.InstallDir, Brand.SelfExe);
        Shortcut.DeleteIfOurs(Brand.StartMenuLink);
        Shortcut.DeleteIfOurs(Brand.DesktopLink);
        Registry.CurrentUser.DeleteSubKeyTree(Brand.UninstallKey, throwOnMissingSubKey: false);
        // The engine folder is always removed, whereas the settings folder goes only when the
        // caller asks.
        DeleteFolder(Brand.EngineDir);
        if (removeSettings)
            DeleteFolder(Brand.SettingsDir);
    }

    /// <summary>
    /// A running program cannot delete itself. Let it exit, then remove the folder.
    /// </summary>
    public static void DeleteSelfLater()
    {
        // Only the uninstaller copy sits inside the install folder, so any other executable has
        // nothing to remove.
        if (!Brand.IsUninstallerCopy)
            return;
        try
        {
            // ping with -n 3 pauses about two seconds so this process can exit first; plain rmdir
            // then removes the install folder only if it is empty. Start errors are ignored.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + Brand.SelfExe + "\" & " +
                "rmdir \"" + Brand.InstallDir + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
        }
        catch (Exception)
        {
        }
    }

    private static void ClearFolder(string dir, string keep)
    {
        if (!Directory.Exists(dir))
            return;
        // Top-level files other than keep are deleted one by one, so the running executable can
        // stay in place.
        foreach (var f in Directory.GetFiles(dir))
        {
            if (!Brand.Same(f, keep))
                File.Delete(f);
        }
        // Every subfolder is removed whole, since keep is only ever a top-level file.
        foreach (var d in Directory.GetDirectories(dir))
            Directory.Delete(d, recursive: true);
    }

    private static void DeleteFolder(string dir)
    {
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
    }
}
