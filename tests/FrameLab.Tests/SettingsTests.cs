/*
 * AppSettings and GameProfile through the real settings file in the temporary home.
 */
using FrameLab.UI;
using Xunit;

namespace FrameLab.Tests;

public class SettingsTests
{
    private static string SettingsFile => Path.Combine(AppSettings.Folder, "settings.json");

    /// <summary>
    /// xUnit runs the constructor before each test, so every Load starts without a settings file
    /// unless the test writes one.
    /// </summary>
    public SettingsTests()
    {
        if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        // With no file, Load gives the defaults, which already hold the global profile. That is
        // why two profiles are expected after one is added.
        var settings = AppSettings.Load();
        settings.ShowOsd = false;
        settings.CloseToTray = false;
        settings.StartWithWindows = true;
        settings.StartupPath = @"C:\FrameLab\FrameLab.UI.exe";
        settings.LosslessFolder = "/games/Lossless Scaling";
        settings.OsdCorner = "bottom-right";
        settings.OsdView = "compact";
        settings.UpdateNotified = "1.2.0";
        settings.Hotkeys.Toggle = "Ctrl+Shift+F7";
        settings.Hotkeys.Osd = "Alt+F8";
        settings.Profiles.Add(new GameProfile
        {
            Name = "HITMAN 3", Exe = "hitman3.exe", AutoStart = true, Multiplier = 3, LsfgMode = "adaptive",
            TargetFps = 144, FpsLimit = 60, FlowScale = 0.75, SyncMode = "vsync2", Priority = "realtime",
        });
        // Save writes to the same file that the next Load reads.
        settings.Save();

        var loaded = AppSettings.Load();

        Assert.False(loaded.ShowOsd);
        Assert.False(loaded.CloseToTray);
        Assert.True(loaded.StartWithWindows);
        Assert.Equal(@"C:\FrameLab\FrameLab.UI.exe", loaded.StartupPath);
        Assert.Equal("/games/Lossless Scaling", loaded.LosslessFolder);
        Assert.Equal("bottom-right", loaded.OsdCorner);
        Assert.Equal("compact", loaded.OsdView);
        Assert.Equal("1.2.0", loaded.UpdateNotified);
        Assert.Equal("Ctrl+Shift+F7", loaded.Hotkeys.Toggle);
        Assert.Equal("Alt+F8", loaded.Hotkeys.Osd);
        Assert.Equal(2, loaded.Profiles.Count);
        // Index 1 is the added game; index 0 is the global profile.
        var game = loaded.Profiles[1];
        Assert.Equal(("HITMAN 3", "hitman3.exe", true, 3, "adaptive"), (game.Name, game.Exe, game.AutoStart, game.Multiplier, game.LsfgMode));
        Assert.Equal((144, 60, 0.75, "vsync2", "realtime"), (game.TargetFps, game.FpsLimit, game.FlowScale, game.SyncMode, game.Priority));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void MissingOrBrokenFileGivesDefaultsWithGlobalFirst(string? content)
    {
        // null leaves no file; the other case writes text that is not valid JSON. Both are
        // expected to fall back to defaults.
        if (content != null)
        {
            Directory.CreateDirectory(AppSettings.Folder);
            File.WriteAllText(SettingsFile, content);
        }

        var settings = AppSettings.Load();

        // The defaults hold exactly one profile: global, named as shown, not auto-starting, with
        // the two default hotkeys.
        var global = Assert.Single(settings.Profiles);
        Assert.True(global.IsGlobal);
        Assert.Equal("Глобальный", global.Name);
        Assert.False(global.AutoStart);
        Assert.Equal(("Ctrl+Alt+S", "Ctrl+Alt+O"), (settings.Hotkeys.Toggle, settings.Hotkeys.Osd));
    }

    [Fact]
    public void FileWithoutGlobalProfileGetsOneFirst()
    {
        Directory.CreateDirectory(AppSettings.Folder);
        // The file has one game profile and no global one. Load is expected to put a global
        // profile at index 0 and the game after it.
        File.WriteAllText(SettingsFile, """{ "Profiles": [ { "Name": "Doom", "Exe": "doom.exe" } ] }""");

        var settings = AppSettings.Load();

        Assert.Equal(2, settings.Profiles.Count);
        Assert.True(settings.Profiles[0].IsGlobal);
        Assert.Equal("doom.exe", settings.Profiles[1].Exe);
    }

    [Fact]
    public void CopySettingsFromKeepsIdentityAndResetRestoresDefaults()
    {
        var source = new GameProfile
        {
            Name = "Source", Exe = "source.exe", AutoStart = false, Multiplier = 4, LsfgMode = "adaptive",
            FlowScale = 0.5, UiDebug = true, CaptureApi = "dxgi", HideCursor = true, QueueTarget = 2, MaxLatency = 5,
        };
        var profile = new GameProfile { Name = "Game", Exe = "game.exe", AutoStart = true };

        // Settings come from the source, while Name, Exe and AutoStart stay the profile's own.
        profile.CopySettingsFrom(source);

        Assert.Equal(("Game", "game.exe", true), (profile.Name, profile.Exe, profile.AutoStart));
        Assert.Equal((4, "adaptive", 0.5, true), (profile.Multiplier, profile.LsfgMode, profile.FlowScale, profile.UiDebug));
        Assert.Equal(("dxgi", true, 2, 5), (profile.CaptureApi, profile.HideCursor, profile.QueueTarget, profile.MaxLatency));

        profile.ResetSettings();

        Assert.Equal(("Game", "game.exe", true), (profile.Name, profile.Exe, profile.AutoStart));
        // After the reset, the engine signature matches a new profile's, and Multiplier, LsfgMode
        // and QueueTarget are back to 2, fixed and 1, while the identity fields are kept.
        Assert.Equal(LosslessEngine.Signature(new GameProfile(), 2, false), LosslessEngine.Signature(profile, 2, false));
        Assert.Equal((2, "fixed", 1), (profile.Multiplier, profile.LsfgMode, profile.QueueTarget));
    }
}
