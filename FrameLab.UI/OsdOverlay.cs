/*
 * P/Invoke wrapper of FrameLabOsd.dll, FrameLab's own on-screen counter, shipped beside
 * FrameLab.UI.exe. Start loads the library on its first call; a missing or failing library leaves
 * Started false, every later call then does nothing and the readings stay unknown, and Lossless
 * draws its own counter instead. Strings cross as UTF-8 and every export is cdecl, so one library
 * build serves both the program and the tests.
 */
using System.Runtime.InteropServices;

namespace FrameLab.UI;

/// <summary>
/// Собственный счётчик кадров FrameLab поверх игры: библиотека FrameLabOsd.dll рядом с программой.
/// Без неё счётчик рисует Lossless Scaling.
/// </summary>
public static class OsdOverlay
{
    /// <summary>Счётчик запущен; false, если библиотеки нет или она не запустилась.</summary>
    public static bool Started { get; private set; }

    /// <summary>Счётчик показан поверх игры.</summary>
    public static bool Visible { get; private set; }

    /// <summary>
    /// Запустить счётчик; ничего не делает, если он уже запущен.
    /// </summary>
    public static void Start()
    {
        if (Started) return;
        // DllNotFoundException and EntryPointNotFoundException land here as well.
        try { Started = Native.OsdStart(); }
        catch (Exception ex)
        {
            Started = false;
            LosslessEngine.Log("свой счётчик не запустился, счётчик рисует Lossless Scaling: " + ex.Message);
        }
    }

    /// <summary>Остановить счётчик.</summary>
    public static void Stop()
    {
        if (!Started) return;
        Started = false;
        Visible = false;
        Native.OsdStop();
    }

    /// <summary>Показать или скрыть счётчик.</summary>
    public static void SetVisible(bool visible)
    {
        if (!Started) return;
        Native.OsdSetVisible(visible);
        Visible = visible;
    }

    /// <summary>Текст счётчика: шесть полей через \u001F.</summary>
    public static void SetText(string text)
    {
        if (Started) Native.OsdSetText(text);
    }

    /// <summary>Угол экрана: top-left, top-right, bottom-left или bottom-right.</summary>
    public static void SetCorner(string corner)
    {
        if (Started) Native.OsdSetCorner(corner);
    }

    /// <summary>Процесс игры, чьи кадры считаются; 0 — никакой.</summary>
    public static void SetGame(uint pid)
    {
        if (Started) Native.OsdSetGame(pid);
    }

    /// <summary>Кадры игры в секунду; −1, если неизвестно.</summary>
    public static double GameFps(uint pid) => Started ? Native.OsdGameFps(pid) : -1;

    /// <summary>1% низких кадров игры; −1, если неизвестно.</summary>
    public static double GameLow(uint pid) => Started ? Native.OsdGameLow(pid) : -1;

    /// <summary>Кадры вывода в секунду; 0, если неизвестно.</summary>
    public static double OutputFps() => Started ? Native.OsdOutputFps() : 0;

    /// <summary>
    /// Для --osd-preview: нарисовать образец счётчика поверх картинки scene в PNG output.
    /// Вернёт false, если снимок не получился или библиотеки нет.
    /// </summary>
    public static bool Preview(string scene, string output, string corner, bool compact)
    {
        try { return Native.OsdPreview(scene, output, corner, compact); }
        catch (Exception ex)
        {
            LosslessEngine.Log("образец счётчика не нарисован: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Exports of FrameLabOsd.dll: cdecl, UTF-8 strings, one-byte booleans.
    /// </summary>
    private static class Native
    {
        private const string Dll = "FrameLabOsd.dll";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool OsdStart();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OsdStop();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OsdSetVisible([MarshalAs(UnmanagedType.I1)] bool visible);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OsdSetText([MarshalAs(UnmanagedType.LPUTF8Str)] string text);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OsdSetCorner([MarshalAs(UnmanagedType.LPUTF8Str)] string corner);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void OsdSetGame(uint pid);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern double OsdGameFps(uint pid);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern double OsdGameLow(uint pid);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern double OsdOutputFps();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool OsdPreview(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string scene,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string output,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string corner,
            [MarshalAs(UnmanagedType.I1)] bool compact);
    }
}
