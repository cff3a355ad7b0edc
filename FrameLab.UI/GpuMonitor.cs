/*
 * Samples GPU load through the Windows performance data helper and keeps one number for the
 * busiest adapter. Start opens a query on the engine utilization counter and starts a one-second
 * timer whose callback, Poll, reads the counter array, aggregates it and stores the result in
 * Load. If the query cannot be opened, the timer still runs and every reading gives −1. Poll and
 * Stop both take the instance lock, so Stop closes the query only after a reading in progress has
 * finished. Check runs a monitor for about six seconds and writes its readings to a file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace FrameLab.UI;

/// <summary>
/// Usage of the busiest adapter through PDH's GPU engine counter.
/// One value, refreshed on a one-second timer off the UI thread.
/// </summary>
internal sealed class GpuMonitor : IDisposable
{
    // PDH formats the counter as a double; without NoCap100 it would be capped at 100.
    private const uint PdhFmtDouble = 0x200;
    private const uint PdhFmtNoCap100 = 0x8000;
    /// <summary>
    /// The sizing call must return PdhMoreData; any other status, including success, makes ReadLoad
    /// give −1.
    /// </summary>
    private const int PdhMoreData = unchecked((int)0x800007D2);

    private IntPtr _query;
    private IntPtr _counter;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// This is 1 while a Poll runs. It is swapped atomically, so a tick that fires during a slow
    /// read is dropped instead of queuing on the lock.
    /// </summary>
    private int _busy;

    /// <summary>0–100 of the busiest adapter, or −1 when unavailable.</summary>
    public double Load { get; private set; } = -1;

    public void Start()
    {
        if (_timer != null) return;
        try
        {
            if (PdhOpenQueryW(null, IntPtr.Zero, out _query) != 0
                || PdhAddEnglishCounterW(_query, @"\GPU Engine(*)\Utilization Percentage",
                       IntPtr.Zero, out _counter) != 0)
            {
                // A half-built query is closed and both handles are zeroed, which ReadLoad treats
                // as unavailable.
                CloseQuery();
            }
            else
            {
                PdhCollectQueryData(_query);   // first sample establishes the rates
            }
        }
        catch (Exception)
        {
            CloseQuery();
        }
        _timer = new System.Threading.Timer(_ => Poll(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
        lock (this) CloseQuery();
        Load = -1;
    }

    public void Dispose() => Stop();

    private void CloseQuery()
    {
        if (_query != IntPtr.Zero) PdhCloseQuery(_query);
        _query = _counter = IntPtr.Zero;
    }

    private void Poll()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            lock (this) Load = ReadLoad();
        }
        catch (Exception)
        {
            Load = -1;
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private double ReadLoad()
    {
        // Each call collects a new sample, so the formatted values are rates over the interval
        // since the previous collection, about one second.
        if (_query == IntPtr.Zero || PdhCollectQueryData(_query) != 0) return -1;

        uint bufferSize = 0, itemCount = 0;
        if (PdhGetFormattedCounterArrayW(_counter, PdhFmtDouble | PdhFmtNoCap100,
                ref bufferSize, out itemCount, IntPtr.Zero) != PdhMoreData || bufferSize == 0)
            return -1;

        IntPtr buffer = Marshal.AllocHGlobal((IntPtr)bufferSize);
        try
        {
            if (PdhGetFormattedCounterArrayW(_counter, PdhFmtDouble | PdhFmtNoCap100,
                    ref bufferSize, out itemCount, buffer) != 0)
                return -1;

            // Each array item is a name pointer followed by 16 bytes. The status is read at
            // pointer size and the double 8 bytes after it.
            int stride = IntPtr.Size + 8 + 8;
            // Sum per (adapter, engine) over all processes. An adapter's load is its
            // busiest engine.
            var engines = new Dictionary<(string Adapter, string Engine), double>();
            for (int i = 0; i < itemCount; i++)
            {
                IntPtr item = buffer + i * stride;
                string name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item)) ?? "";
                uint status = (uint)Marshal.ReadInt32(item + IntPtr.Size);
                double v = BitConverter.Int64BitsToDouble(
                    Marshal.ReadInt64(item + IntPtr.Size + 8));

                if (status > 1) continue; // keep valid and new data only

                // GPU Engine instances are named luid_0x..._phys_0_eng_0_engtype_3D.
                int l = name.IndexOf("luid_", StringComparison.Ordinal);
                int p = name.IndexOf("_phys_", StringComparison.Ordinal);
                int e = name.IndexOf("_eng_", StringComparison.Ordinal);
                // Anything before "luid_" is dropped, so instances that differ only there, one per
                // process, add up under one key. Names that lack a marker or have the markers out
                // of order are skipped.
                if (l < 0 || p < l || e < p) continue;

                // For "pid_7_luid_A_phys_0_eng_2_engtype_Copy" the key is ("A",
                // "_eng_2_engtype_Copy").
                var key = (name.Substring(l + 5, p - l - 5), name.Substring(e));
                engines[key] = engines.TryGetValue(key, out double cur) ? cur + v : v;
            }

            string? best = null;
            double bestLoad = -1;
            var adapters = new Dictionary<string, double>();
            // Suppose one adapter has two processes at 30 each on one engine, giving 60, and
            // another engine at 20; that adapter scores 60. A second adapter at 45 loses, so Load
            // becomes 60.
            foreach (var kv in engines)
            {
                adapters[kv.Key.Adapter] =
                    adapters.TryGetValue(kv.Key.Adapter, out double cur)
                        ? Math.Max(cur, kv.Value) : kv.Value;
            }
            foreach (var kv in adapters)
            {
                if (kv.Value > bestLoad) { best = kv.Key; bestLoad = kv.Value; }
            }
            // NoCap100 lets a summed engine exceed 100, and the clamp brings it back to 100. When
            // no valid items are found, the result is −1.
            return best == null ? -1 : Math.Clamp(bestLoad, 0, 100);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Six readings about a second apart into a file, for checking without the UI.</summary>
    public static void Check(string path)
    {
        var log = new StringBuilder();
        using var monitor = new GpuMonitor();
        monitor.Start();
        for (int i = 0; i < 6; i++)
        {
            // Sleeping 1.1 s lets each reading follow a timer tick. An unavailable load is written
            // as "-1.0".
            Thread.Sleep(1100);
            log.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "загрузка {0:0.0} %", monitor.Load));
        }
        System.IO.File.WriteAllText(path, log.ToString(), Encoding.UTF8);
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhOpenQueryW(string? source, IntPtr user, out IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhAddEnglishCounterW(IntPtr query, string path, IntPtr user,
        out IntPtr counter);

    [DllImport("pdh.dll")]
    private static extern int PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhGetFormattedCounterArrayW(IntPtr counter, uint format,
        ref uint bufferSize, out uint itemCount, IntPtr buffer);

    [DllImport("pdh.dll")]
    private static extern int PdhCloseQuery(IntPtr query);
}
