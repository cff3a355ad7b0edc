/*
 * LosslessConfig.Apply, LosslessInstall.Prepare and LosslessEngine.Signature through the engine
 * folder in the temporary home.
 */
using FrameLab.UI;
using Xunit;

namespace FrameLab.Tests;

public class LosslessTests
{
    /// <summary>
    /// The expected text is joined with the platform newline, which the assertion expects Apply to
    /// write.
    /// </summary>
    private static readonly string NL = Environment.NewLine;

    [Fact]
    public void ApplyReplacesInPlaceInsertsBeforeTrailingBlanksAndAppendsSections()
    {
        // The config path lies inside the engine folder, which must exist before the file is
        // written.
        Directory.CreateDirectory(LosslessInstall.EngineFolder);
        File.WriteAllLines(LosslessConfig.Path, new[]
        {
            "; Lossless", "[lsfg]", "ui_detection_debug=1", "other = 7", "", "[general]", "theme = dark",
        });
        var style = new OsdStyle { Scale = 1.25, Color = "#00FF00", Font = "Consolas", OffsetX = 4, OffsetY = 8, ShowCaptured = false };
        var profile = new GameProfile { UiThreshold = 0.3, UiDebug = false };

        // Apply returns true when it changed the file; the later calls expect false.
        Assert.True(LosslessConfig.Apply(style, profile));

        // Expected result: the existing key is rewritten in place with spaces around the equals
        // sign; the missing threshold goes before the blank line that ends [lsfg]; the absent
        // [fps_counter] section is appended; booleans are written as 0 or 1. The threshold given
        // as 0.3 is expected to appear as 0.5.
        Assert.Equal(string.Join(NL,
            "; Lossless", "[lsfg]", "ui_detection_debug = 0", "other = 7", "ui_detection_threshold = 0.5", "",
            "[general]", "theme = dark", "",
            "[fps_counter]", "scale = 1.25", "color = #00FF00", "font = Consolas", "offset_x = 4", "offset_y = 8",
            "show_captured = 0") + NL, File.ReadAllText(LosslessConfig.Path));
        // The same values again change nothing.
        Assert.False(LosslessConfig.Apply(style, profile));
        File.Delete(LosslessConfig.Path);
        // With no config file, Apply returns false.
        Assert.False(LosslessConfig.Apply(style, profile));
    }

    [Fact]
    public void PrepareCopiesTheChosenInstallAndReportsAMissingOne()
    {
        var install = TestHome.LosslessFolder;
        File.WriteAllText(Path.Combine(install, "config.ini"), "[lsfg]" + NL);
        // The old copied config is removed so the comparison below shows a fresh copy from the
        // install.
        if (File.Exists(LosslessInstall.ConfigPath)) File.Delete(LosslessInstall.ConfigPath);

        Assert.Null(LosslessInstall.Prepare(install));

        Assert.True(LosslessInstall.Ready);
        Assert.Equal(install, LosslessInstall.InstallFolder);
        Assert.Equal(File.ReadAllBytes(Path.Combine(install, "Lossless.dll")), File.ReadAllBytes(LosslessInstall.EngineDll));
        Assert.Equal("[lsfg]" + NL, File.ReadAllText(LosslessInstall.ConfigPath));

        // A folder without the install gives NotFoundMessage and also clears Ready and
        // InstallFolder, undoing the earlier successful Prepare.
        Assert.Equal(LosslessInstall.NotFoundMessage, LosslessInstall.Prepare(TestHome.NewFolder()));
        Assert.False(LosslessInstall.Ready);
        Assert.Null(LosslessInstall.InstallFolder);
    }

    [Fact]
    public void SignatureFollowsEngineSettingsButNotPriorityOrLimit()
    {
        var profile = new GameProfile();
        // The signature is built from the profile, the multiplier and the flag. The same inputs
        // must give the same value.
        var signature = LosslessEngine.Signature(profile, 2, true);

        profile.Priority = "realtime";
        profile.FpsLimit = 90;
        // Priority and FpsLimit may change without changing the signature; SyncMode or the
        // multiplier must change it.
        Assert.Equal(signature, LosslessEngine.Signature(profile, 2, true));

        profile.SyncMode = "stable";
        Assert.NotEqual(signature, LosslessEngine.Signature(profile, 2, true));
        Assert.NotEqual(signature, LosslessEngine.Signature(new GameProfile(), 3, true));
    }
}
