/*
 * Holds the fixed names, links and per-user paths that the installer, uninstaller and shortcut
 * code share. The install folder, engine folder, Start Menu link and settings folder all sit under
 * the current user's local or roaming application-data folders, so nothing here needs machine-wide
 * locations. Paths are recomputed on every read. The helpers compare paths, tell whether the
 * running process is the uninstaller copy, and open web pages.
 */
using System.Diagnostics;

namespace FrameLab.Setup;

/// <summary>
/// Where FrameLab and its installer put their files.
/// </summary>
internal static class Brand
{
    public const string Name = "FrameLab";
    public const string Publisher = "brivelor";
    public const string SiteUrl = "https://vendor.example/framelab";
    public const string SupportUrl = "https://vendor.example/framelab#support";

    /// <summary>Programs and Features entry. One per user (no administrator rights).</summary>
    public const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FrameLab-brivelor";

    public const string StartupTaskName = "FrameLab";

    /// <summary>
    /// Builds a three-part version from the assembly, with 1.0.0 when none is set; an unset Build
    /// is -1, so an assembly version of 2.3 yields "2.3.0".
    /// </summary>
    public static string Version
    {
        get
        {
            var v = typeof(Brand).Assembly.GetName().Version ?? new Version(1, 0, 0);
            return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public static string InstallDir => Path.Combine(Local, "Programs", "FrameLab");
    public static string AppExe => Path.Combine(InstallDir, "FrameLab.UI.exe");
    public static string UninstallerExe => Path.Combine(InstallDir, "FrameLab_Uninstall.exe");
    /// <summary>
    /// Environment.ProcessPath can be null, so the fallback names the installer executable inside
    /// the application base folder.
    /// </summary>
    public static string SelfExe => Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "FrameLab_Setup.exe");

    public static string StartMenuLink =>
        Path.Combine(Roaming, "Microsoft", "Windows", "Start Menu", "Programs", "FrameLab.lnk");
    public static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FrameLab.lnk");

    public static string SettingsDir => Path.Combine(Roaming, "FrameLab");
    public static string EngineDir => Path.Combine(Local, "FrameLab");

    /// <summary>
    /// Compares two paths after full-path normalisation, with trailing backslashes removed and case
    /// ignored, so "C:\A\" equals "c:\a"; a path that GetFullPath rejects gives false instead of an
    /// exception.
    /// </summary>
    public static bool Same(string a, string b)
    {
        try
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'),
                                 Path.GetFullPath(b).TrimEnd('\\'),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the running executable is the FrameLab_Uninstall.exe inside the install folder.
    /// </summary>
    public static bool IsUninstallerCopy => Same(SelfExe, UninstallerExe);

    public static bool Installed => File.Exists(AppExe);

    /// <summary>
    /// Hands the URL to the shell so the default browser opens it; any failure to start is ignored.
    /// </summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
