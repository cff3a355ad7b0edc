/*
 * The Setup's checks through its linked files: the payload folder beside the installer, path
 * comparison and the cleanup that uninstalling needs.
 */
using FrameLab.Setup;
using Xunit;

namespace FrameLab.Tests;

public class SetupTests
{
    [Fact]
    public void PayloadProblemNamesAMissingFolderOrABadFile()
    {
        // Removing the folder makes the first problem the missing folder. The finally block
        // deletes whatever the test created.
        if (Directory.Exists(Payload.Dir)) Directory.Delete(Payload.Dir, true);
        try
        {
            Assert.Contains("нет папки FrameLab_files", Payload.Problem());

            Directory.CreateDirectory(Payload.Dir);
            Assert.Contains("(FrameLab.UI.exe)", Payload.Problem());

            File.WriteAllText(Path.Combine(Payload.Dir, "FrameLab.UI.exe"), "not the released program");
            // A file with arbitrary text still yields a problem naming FrameLab.UI.exe, so
            // presence alone does not pass the check.
            Assert.Contains("(FrameLab.UI.exe)", Payload.Problem());
        }
        finally
        {
            Directory.Delete(Payload.Dir, true);
        }
    }

    [Fact]
    public void SameIgnoresCaseAndTrailingBackslashAndRefusesBadPaths()
    {
        var folder = Path.Combine(TestHome.Root, "Programs", "FrameLab");

        // Paths match regardless of case or a trailing backslash. A path with a NUL character
        // gives false instead of an exception, even against itself.
        Assert.True(Brand.Same(folder, folder.ToUpperInvariant()));
        Assert.True(Brand.Same(folder + "\\", folder));
        Assert.False(Brand.Same(folder, folder + "2"));
        Assert.False(Brand.Same("bad\0path", "bad\0path"));
    }

    [Fact]
    public void NeedsCleanupWhileARestoreFileIsLeft()
    {
        var restore = Path.Combine(Brand.SettingsDir, "driver_restore.txt");
        Directory.CreateDirectory(Brand.SettingsDir);
        // File.Delete does not throw when the file is absent, so the first check starts without a
        // restore file.
        File.Delete(restore);
        Assert.False(Installer.NeedsCleanup());

        // Cleanup is needed only while this restore file exists; the finally block removes it
        // again.
        File.WriteAllText(restore, "game.exe=144");
        try
        {
            Assert.True(Installer.NeedsCleanup());
        }
        finally
        {
            File.Delete(restore);
        }
    }
}
