/*
 * Test set-up shared by every test: before any test code runs, HOME points at a fresh temporary
 * folder, so AppSettings.Folder, LosslessInstall.EngineFolder and the Setup's Brand folders all
 * land inside it and never in the user's own. The tests share these static folders, so they run
 * one at a time.
 */
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FrameLab.Tests;

internal static class TestHome
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "framelab-tests-" + Guid.NewGuid().ToString("N"));
        // GetFolderPath answers "" for a folder that does not exist, so the usual ones are made.
        foreach (var sub in new[] { ".config", ".local/share", "Desktop" })
            Directory.CreateDirectory(Path.Combine(Root, sub));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        };
    }

    /// <summary>The tests' Lossless Scaling install: the folder the build puts the stand-in Lossless.dll in.</summary>
    public static string LosslessFolder => Path.Combine(AppContext.BaseDirectory, "lossless");

    /// <summary>A new empty folder inside the temporary home.</summary>
    public static string NewFolder()
    {
        var path = Path.Combine(Root, "tmp", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
