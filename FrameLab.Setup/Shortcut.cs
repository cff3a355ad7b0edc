/*
 * Creates and removes .lnk files by calling the Windows Shell link object through COM interop.
 * Create fills in the link's target, working folder, icon and description, then saves it through
 * IPersistFile. DeleteIfOurs loads an existing link and deletes it only when its target lies
 * inside the install folder. Each method releases its COM object in a finally block.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace FrameLab.Setup;

/// <summary>
/// Shortcuts, made through the Windows Shell rather than a third-party dependency.
/// Only paths this program produced are ever deleted.
/// </summary>
internal static class Shortcut
{
    /// <summary>
    /// The icon is taken from the target, FrameLab.UI.exe.
    /// </summary>
    public static void Create(string link, string target)
    {
        // The Start Menu or desktop folder may not exist yet, and Save would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        // Creating the ComImport class instantiates the Shell link object, and the cast asks it
        // for the IShellLinkW interface.
        var l = (IShellLinkW)new ShellLink();
        try
        {
            l.SetPath(target);
            l.SetWorkingDirectory(Path.GetDirectoryName(target)!);
            // Icon index 0 uses the first icon in the target executable.
            l.SetIconLocation(target, 0);
            l.SetDescription(Brand.Name + " by " + Brand.Publisher);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)l).Save(link, true);
        }
        finally
        {
            // Releases the runtime wrapper at once, so the COM object is freed here instead of
            // when the garbage collector gets to it.
            Marshal.FinalReleaseComObject(l);
        }
    }

    /// <summary>Removes a shortcut only if it points at this FrameLab install.</summary>
    public static void DeleteIfOurs(string link)
    {
        if (!File.Exists(link))
            return;
        var l = (IShellLinkW)new ShellLink();
        try
        {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)l).Load(link, 0);
            var target = new StringBuilder(1024);
            // Reads the target into a 1024-character buffer with flags 0.
            l.GetPath(target, target.Capacity, 0, 0);
            // The trailing backslash keeps a sibling folder such as ...\FrameLabOld from matching
            // ...\FrameLab.
            if (target.ToString().StartsWith(Brand.InstallDir + "\\", StringComparison.OrdinalIgnoreCase))
                File.Delete(link);
        }
        catch (COMException)
        {
            // Unreadable shortcut: not ours to delete.
        }
        finally
        {
            Marshal.FinalReleaseComObject(l);
        }
    }

    //---- COM ---------------------------------------------------------

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    /// <summary>
    /// COM calls go by slot position, so these methods must stay in this exact order, including the
    /// ones that are never called.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file,
                     int cch, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath,
                              int cch, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relPath, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
