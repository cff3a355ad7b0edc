/*
 * Wraps the gdi32 D3DKMT calls that read and set the GPU scheduling priority class of the current
 * process, turning any failure into a plain number. It also maps levels to display labels and a
 * game's setting to a level.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FrameLab.UI;

/// <summary>
/// GPU scheduling priority class of the current process, read and set through D3DKMT.
///
/// Levels: 0 idle, 1 below normal, 2 normal, 3 above normal, 4 high, 5 realtime.
/// </summary>
public static class GpuScheduling
{
    public const int Normal = 2, High = 4, Realtime = 5;

    public static int Current()
    {
        try
        {
            // The level is returned only on status 0. A failed call or a throw, such as a missing
            // entry point, gives −1.
            return D3DKMTGetProcessSchedulingPriorityClass(
                Process.GetCurrentProcess().Handle, out int value) == 0 ? value : -1;
        }
        catch (Exception) { return -1; }
    }

    public static int Set(int priorityClass)
    {
        try
        {
            // The raw status comes back, 0 on success. The value is passed through without a range
            // check.
            return D3DKMTSetProcessSchedulingPriorityClass(
                Process.GetCurrentProcess().Handle, priorityClass);
        }
        catch (Exception) { return unchecked((int)0xC0000002); }
    }

    /// <summary>
    /// Values outside 0–5, including the −1 from Current, map to the fallback label.
    /// </summary>
    public static string Name(int priorityClass) => priorityClass switch
    {
        0 => "простой", 1 => "пониженный", 2 => "обычный",
        3 => "повышенный", 4 => "высокий", 5 => "максимальный",
        _ => "неизвестен"
    };

    /// <summary>The schedule for a game's LSFG setting: high, realtime, or 0 otherwise.</summary>
    public static int ForProfile(string priority) => priority switch
    {
        "high" => High,
        "realtime" => Realtime,
        _ => 0
    };

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTSetProcessSchedulingPriorityClass(
        IntPtr process, int priorityClass);

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTGetProcessSchedulingPriorityClass(
        IntPtr process, out int priorityClass);
}
