/*
 * The native boundaries through their real classes and the C stand-ins the build puts in the test
 * output: LosslessEngine over the stand-in Lossless.dll, DriverLimitHost over the stand-in
 * FrameLabLimit.exe (whose "driver" is limit/driver.txt beside it), OsdOverlay's preview and
 * StartupTask where schtasks cannot run.
 */
using FrameLab.UI;
using Xunit;

namespace FrameLab.Tests;

public class NativeTests
{
    /// <summary>
    /// ApplySettings lines are read from this log.
    /// </summary>
    private static string LogFile => Path.Combine(AppSettings.Folder, "lossless_log.txt");
    private static string RestoreFile => Path.Combine(AppSettings.Folder, "driver_restore.txt");
    /// <summary>
    /// driver.txt sits beside the limit helper and holds the current limit and exe.
    /// </summary>
    private static string DriverFile => Path.Combine(Path.GetDirectoryName(DriverLimitHost.EnginePath)!, "driver.txt");

    /// <summary>
    /// xUnit builds this class again for each test, so every test starts with a driver limit of 45
    /// for game.exe and no restore file.
    /// </summary>
    public NativeTests()
    {
        Directory.CreateDirectory(AppSettings.Folder);
        File.WriteAllText(DriverFile, "45 game.exe\n");
        if (File.Exists(RestoreFile)) File.Delete(RestoreFile);
    }

    /// <summary>
    /// The last line containing ApplySettings: reflects the most recent Apply.
    /// </summary>
    private static string LastApplied() => File.ReadLines(LogFile).Last(l => l.Contains("ApplySettings:"));

    [Fact]
    public void EngineRunsASessionOnlyOncePrepared()
    {
        // Preparing an empty folder leaves no install, so Init is expected to return
        // NotFoundMessage.
        LosslessInstall.Prepare(TestHome.NewFolder());
        using (var missing = new LosslessEngine())
            Assert.Equal(LosslessInstall.NotFoundMessage, missing.Init());

        Assert.Null(LosslessInstall.Prepare(TestHome.LosslessFolder));
        using var engine = new LosslessEngine();
        Assert.Null(engine.Init());

        // Multiplier and flow scale are clamped; adaptive without a target follows the display (the stand-in's 60 Hz).
        engine.Apply(new GameProfile { LsfgMode = "adaptive", TargetFps = 0, FlowScale = 0.1 }, 6, false);
        Assert.Contains("генерация 1 размер 0 режим 1 x4 цель 60 поток 25%", LastApplied());
        // A multiplier of 0 gives x1 with generation 0, and a flow scale of 1.3 gives 100%.
        engine.Apply(new GameProfile { LsfgMode = "adaptive", TargetFps = 90, FlowScale = 1.3 }, 0, false);
        Assert.Contains("генерация 0 размер 0 режим 1 x1 цель 90 поток 100%", LastApplied());
        // Fixed mode ignores TargetFps 90 and reports target 60.
        engine.Apply(new GameProfile { LsfgMode = "fixed", TargetFps = 90 }, 2, false);
        Assert.Contains("режим 0 x2 цель 60", LastApplied());

        // After Activate, ForegroundWindow reports the same handle that was passed in.
        Assert.True(engine.Activate(0x1234));
        Assert.Equal((LosslessEngine.StatusEnabled, true, (nint)0x1234), (engine.Status, engine.Active, engine.ActiveWindow));
        Assert.True(engine.InputWidth > 0 && engine.OutputHeight > 0);
        Assert.Equal((nint)0x1234, LosslessEngine.ForegroundWindow());

        // Deactivate returns to disabled with no session and window 0. After Dispose, Initialized
        // is false.
        engine.Deactivate();
        Assert.Equal((LosslessEngine.StatusDisabled, false, (nint)0), (engine.Status, engine.SessionAlive, engine.ActiveWindow));
        engine.Dispose();
        Assert.False(engine.Initialized);
    }

    [Fact]
    public void DriverLimitIsHeldOnceAndGivenBack()
    {
        using var limit = new DriverLimitHost();
        limit.Apply(60, "game.exe");
        Assert.Equal(60, limit.Fps);
        Assert.Contains("60", limit.State);
        // The first Apply saves the driver's earlier value (45) to the restore file before writing
        // 60.
        Assert.Equal("45 game.exe", File.ReadAllText(RestoreFile).Trim());
        Assert.Equal("60 game.exe", File.ReadAllText(DriverFile).Trim());

        // The same limit again starts no new helper: the driver keeps what it has now.
        File.WriteAllText(DriverFile, "30 game.exe\n");
        // GAME.exe differs only in case and counts as the same target, so the 30 written by hand
        // stays.
        limit.Apply(60, "GAME.exe");
        Assert.Equal("30 game.exe", File.ReadAllText(DriverFile).Trim());

        // Another limit replaces it, and the value from before the first one is still the one kept.
        limit.Apply(90, "game.exe");
        Assert.Equal(90, limit.Fps);
        Assert.Equal("45 game.exe", File.ReadAllText(RestoreFile).Trim());

        // A limit of 0 writes the saved 45 back to the driver, deletes the restore file and sets
        // Fps to 0.
        limit.Apply(0, "game.exe");
        Assert.Equal(0, limit.Fps);
        Assert.Contains("Возвращено", limit.State);
        Assert.False(File.Exists(RestoreFile));
        Assert.Equal("45 game.exe", File.ReadAllText(DriverFile).Trim());
    }

    [Fact]
    public void RestoreAfterCrashGivesBackALeftOverLimit()
    {
        // These files match what a run would leave if it stopped while holding a limit: the driver
        // at 60 and the earlier 45 saved.
        File.WriteAllText(DriverFile, "60 game.exe\n");
        File.WriteAllText(RestoreFile, "45 game.exe\n");

        DriverLimitHost.RestoreAfterCrash();

        Assert.False(File.Exists(RestoreFile));
        Assert.Equal("45 game.exe", File.ReadAllText(DriverFile).Trim());
    }

    [Fact]
    public void MissingLimitHelperLeavesNoLimitAndSaysWhy()
    {
        // The helper is moved away for this test. The finally block moves it back so later tests
        // find it.
        var moved = DriverLimitHost.EnginePath + ".away";
        File.Move(DriverLimitHost.EnginePath, moved);
        try
        {
            using var limit = new DriverLimitHost();
            limit.Apply(60, "game.exe");
            // Without the helper, Fps stays 0, State names the missing path, and the driver keeps
            // 45.
            Assert.Equal(0, limit.Fps);
            Assert.Contains(DriverLimitHost.EnginePath, limit.State);
            Assert.Equal("45 game.exe", File.ReadAllText(DriverFile).Trim());
        }
        finally
        {
            File.Move(moved, DriverLimitHost.EnginePath);
        }
    }

    [Fact]
    public void OsdPreviewWritesTheOutputAndFailsWithoutAScene()
    {
        var folder = TestHome.NewFolder();
        var scene = Path.Combine(folder, "scene.png");
        // The scene file is only a short byte array. Preview is expected to succeed with it.
        File.WriteAllBytes(scene, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
        // The output name uses non-Latin characters.
        var output = Path.Combine(folder, "вывод.png");

        Assert.True(OsdOverlay.Preview(scene, output, "top-right", true));
        Assert.True(File.Exists(output));
        // A missing scene file makes Preview return false.
        Assert.False(OsdOverlay.Preview(Path.Combine(folder, "none.png"), output, "top-right", false));
    }

    [Fact]
    public void StartupTaskReportsThatSchtasksCannotRun()
    {
        // SetEnabled returns a non-empty message when it fails, and IsEnabled stays false.
        Assert.False(string.IsNullOrWhiteSpace(StartupTask.SetEnabled(true)));
        Assert.False(StartupTask.IsEnabled());
        // IsCurrent compares against ExePath without regard to case; an empty path is never
        // current.
        Assert.True(StartupTask.IsCurrent(StartupTask.ExePath.ToUpperInvariant()));
        Assert.False(StartupTask.IsCurrent(""));
    }
}
