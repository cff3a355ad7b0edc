/*
 * Wraps the engine library Lossless.dll so frame generation and capture can be driven from game
 * profiles. LosslessInstall looks for the scaling app's install folder: first a folder the user
 * chose, then Steam libraries found through the registry and libraryfolders.vdf. It copies the DLL
 * into a local engine folder when the size or write time differs, and registers an import resolver
 * that serves that copy to every Lossless.dll import. LosslessEngine then calls Init with a status
 * callback it keeps alive, turns a GameProfile plus multiplier into one ApplySettings call, and
 * switches capture for a window with Activate. It mirrors each callback into properties and the
 * StatusChanged event. Prepare must succeed before Init, because Init reads Ready through
 * Available and the resolver supplies the copy only once Ready is set.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FrameLab.UI;

/// <summary>
/// Обёртка над движком Lossless Scaling — его библиотекой Lossless.dll: захват окна и генерация кадров.
/// Сама библиотека лежит не в репозитории: её отдаёт установленный Lossless Scaling,
/// <see cref="LosslessInstall"/> берёт её оттуда.
/// </summary>
public sealed class LosslessEngine : IDisposable
{
    /// <summary>Статус из обратного вызова Lossless: выключен.</summary>
    public const int StatusDisabled = 0;
    /// <summary>Статус из обратного вызова Lossless: временно выключен.</summary>
    public const int StatusTempDisabled = 1;
    /// <summary>Статус из обратного вызова Lossless: включён.</summary>
    public const int StatusEnabled = 2;
    /// <summary>Статус из обратного вызова Lossless: включается.</summary>
    public const int StatusCountdown = 3;

    // объект с обратным вызовом надо держать ссылкой, иначе сборщик мусора его убьёт
    private Native.StatusListener? _callback;
    /// <summary>
    /// Guards the state written by OnStatus; the callback can arrive on another thread, so every
    /// field it changes is set together inside one lock.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>Путь к движку — его dll.</summary>
    public static string DllPath => LosslessInstall.EngineDll;
    /// <summary>Движок найден и готов к работе.</summary>
    public static bool Available => LosslessInstall.Ready;

    /// <summary>
    /// Set only after the native Init returns true and cleared in Dispose; Apply, Activate and
    /// Deactivate do nothing while it is false.
    /// </summary>
    public bool Initialized { get; private set; }

    // состояние после обратного вызова из Lossless
    public int Status { get; private set; }
    /// <summary>
    /// Set by a successful Activate and by enabled or countdown callbacks with a non-zero hwnd;
    /// cleared when a callback reports StatusDisabled.
    /// </summary>
    public nint ActiveWindow { get; private set; }
    /// <summary>
    /// The four sizes are refreshed only on enabled or countdown callbacks, so after a pause or
    /// stop they keep the last active values.
    /// </summary>
    public int InputWidth { get; private set; }
    public int InputHeight { get; private set; }
    public int OutputWidth { get; private set; }
    public int OutputHeight { get; private set; }
    /// <summary>
    /// Overwritten on every callback, whatever the status.
    /// </summary>
    public int ErrorCode { get; private set; }

    /// <summary>Захват и генерация кадров идут сейчас (Lossless включается с обратным отсчётом).</summary>
    public bool Active => Status is StatusEnabled or StatusCountdown;
    /// <summary>Сессия жива: включена, включается или временно выключена.</summary>
    public bool SessionAlive => Status != StatusDisabled;
    /// <summary>Захват и генерация кадров на паузе: сессия жива, но кадры не идут.</summary>
    public bool Paused => Status == StatusTempDisabled;
    /// <summary>Статус Lossless изменился: обратный вызов может прийти из другого потока.</summary>
    public event Action? StatusChanged;

    /// <summary>Инициализировать движок; ничего не делает, если уже готов. Вернёт текст ошибки или null.</summary>
    public string? Init()
    {
        // A repeated call returns null at once and leaves the existing session alone.
        if (Initialized) return null;
        // Available mirrors LosslessInstall.Ready, so Prepare must have succeeded first.
        if (!Available)
            return LosslessInstall.NotFoundMessage;
        // Any exception from loading or calling the library, such as a missing export or a failed
        // load in the resolver, is turned into an error string instead of being thrown.
        try
        {
            // библиотека читает файлы config.ini и Shaders рядом с собой по их имени, папка должна быть текущей
            try { Directory.SetCurrentDirectory(LosslessInstall.EngineFolder); }
            catch (Exception ex) { Log("не удалось задать текущую папку: " + ex.Message); }

            // The delegate is stored before it is marshalled, so the function pointer given to
            // Init stays backed by a live object; SetWindowsSettings is called with 0 before Init
            // and its result is ignored.
            _callback = OnStatus;
            Native.SetWindowsSettings(0);
            // On failure Initialized stays false, so a later Init call runs the whole sequence
            // again.
            if (!Native.Init(_callback))
                return "Движок Lossless Scaling не запустился (Init)";
            Initialized = true;
            return null;
        }
        catch (Exception e)
        {
            return "Движок Lossless Scaling: " + e.Message;
        }
    }

    /// <summary>
    /// Подпись выбранных настроек: по ней видно, изменились ли настройки.
    /// </summary>
    public static string Signature(GameProfile profile, int multiplier, bool drawFps) =>
        $"x{multiplier} {profile.LsfgMode}{profile.TargetFps} perf{profile.Performance} flow{Math.Round(profile.FlowScale * 100)} ui{Math.Round(profile.UiThreshold * 100)}{(profile.UiDebug ? "d" : "")} sync{profile.SyncMode} lat{profile.MaxLatency} q{profile.QueueTarget} cap{profile.CaptureApi} gsync{profile.GsyncSupport} hdr{profile.HdrSupport} cur{profile.ClipCursor}{profile.CursorSpeed}{profile.HideCursor}{profile.ScaleCursor} fps{drawFps}";

    /// <summary>Режим синхронизации для Lossless: 0 выкл, 1 стабильный, 2–5 vsync.</summary>
    private static int SyncValue(string mode) => mode switch
    {
        "stable" => 1,
        "vsync1" => 2,
        "vsync2" => 3,
        "vsync3" => 4,
        "vsync4" => 5,
        _        => 0,
    };

    /// <summary>API захвата для Lossless: 0 DXGI, 1 по умолчанию, 2 GDI.</summary>
    private static int CaptureValue(string api) => api switch
    {
        "dxgi" => 0,
        "gdi"  => 2,
        _      => 1,
    };

    /// <summary>
    /// Передать настройки движку.
    /// </summary>
    public void Apply(GameProfile profile, int multiplier, bool drawFps)
    {
        // Before Init the settings are dropped, not queued; Apply has to be called again after
        // Init.
        if (!Initialized) return;

        // A multiplier outside 1..4 is clamped, e.g. 6 becomes 4; generation type is 1 only for 2
        // and above, so x1 sends type 0.
        multiplier = Math.Clamp(multiplier, 1, 4);
        int type = multiplier >= 2 ? 1 : 0;            // 0 выкл, 1 генерация
        int size = profile.Performance ? 1 : 0;        // 0 качество, 1 производительность
        // Any LsfgMode other than "adaptive" is sent as the fixed multiplier mode.
        bool mulMode = profile.LsfgMode == "adaptive"; // адаптивный или множитель
        // FlowScale is a fraction turned into a percent and clamped to 25..100: 0.5 gives 50, 0.1
        // gives 25, 1.3 gives 100.
        int flow = Math.Clamp((int)Math.Round(profile.FlowScale * 100), 25, 100);
        // Unknown sync names fall to 0 and unknown capture names to 1 through the switch defaults.
        int sync = SyncValue(profile.SyncMode);
        // Latency is clamped to 1..10 and the queue target to 0..2.
        int maxLat = Math.Clamp(profile.MaxLatency, 1, 10);
        int queue = Math.Clamp(profile.QueueTarget, 0, 2);
        int capture = CaptureValue(profile.CaptureApi);

        // цель частоты кадров: в адаптивном режиме заданная, иначе частота обновления экрана (120, если она неизвестна)
        float dwm = Native.GetDwmRefreshRate();
        // TargetFps is clamped to 0..360, and 0 means no fixed target. Adaptive with 90 sends 90;
        // adaptive with 0, or the multiplier mode with any value, sends GetDwmRefreshRate, e.g.
        // 144, or 120 when that returns 0 or less.
        int fixedTarget = Math.Clamp(profile.TargetFps, 0, 360);
        float target = mulMode && fixedTarget > 0 ? fixedTarget
            : (dwm > 0f ? dwm : 120f);

        // The log records the computed values, not the raw profile, so it shows exactly what
        // ApplySettings receives.
        Log($"ApplySettings: генерация {type} размер {size} режим {(mulMode ? 1 : 0)} x{multiplier} цель {target:0} поток {flow}%" +
            $" синхронизация {sync} задержка {maxLat} очередь {queue} захват {capture} gsync {profile.GsyncSupport} hdr {profile.HdrSupport} курсор {profile.ClipCursor}/{profile.CursorSpeed}/{profile.HideCursor}/{profile.ScaleCursor} счётчик {drawFps}");
        // Scaling fields are always sent as constants (scale factor 1, sharpness 0, vrs off), as
        // are GPU and display 0 and zero capture offsets; only frame generation, cursor, sync,
        // capture and overlay fields come from the profile, and the multiplier crosses as a float.
        Native.ApplySettings(
            scalingMode: 0, scalingFitMode: 1, scalingType: 0, scalingSubtype: 0,
            scaleFactor: 1f, resizeBeforeScale: true, sharpness: 0, vrs: false,
            frameGenerationType: type, frameGenerationSize: size,
            frameGenerationMode: mulMode ? 1 : 0, frameGenerationMultiplier: multiplier,
            frameGenerationTarget: target, frameGenerationFlowScale: flow,
            clipCursor: profile.ClipCursor, cursorSensitivity: profile.CursorSpeed,
            hideCursor: profile.HideCursor, scaleCursor: profile.ScaleCursor,
            syncMode: sync, maxFrameLatency: maxLat,
            gsyncSupport: profile.GsyncSupport, hdrSupport: profile.HdrSupport,
            captureApi: capture, queueTarget: queue, drawFps: drawFps,
            gpuId: 0, displayId: 0,
            captureOffsetLeft: 0, captureOffsetTop: 0, captureOffsetRight: 0, captureOffsetBottom: 0,
            multiDisplayMode: false, setupPhase: 0);
    }

    /// <summary>
    /// Returns false without a native call before Init; ActiveWindow changes only when the native
    /// call reports success, and a later callback may replace it.
    /// </summary>
    public bool Activate(nint hwnd)
    {
        if (!Initialized) return false;
        bool ok = Native.Activate(hwnd);
        // The window handle is logged in hex.
        Log($"Activate({hwnd:X}) -> {ok}");
        if (ok) ActiveWindow = hwnd;
        return ok;
    }

    /// <summary>
    /// Switching off reuses the Activate export on the window stored as active; the call is skipped
    /// when no session is alive or no window is recorded, which is the state a StatusDisabled
    /// callback leaves.
    /// </summary>
    public void Deactivate()
    {
        // выключать можно только живую сессию, иначе Lossless отвечает диалогом об ошибке
        if (Initialized && SessionAlive && ActiveWindow != IntPtr.Zero)
            Native.Activate(ActiveWindow);
    }

    /// <summary>Окно переднего плана по данным движка; 0, если движок не готов.</summary>
    public static nint ForegroundWindow() => Available ? Native.GetForegroundWindowEx() : 0;

    /// <summary>
    /// Запись в журнал lossless_log.txt в папке настроек FrameLab.
    /// </summary>
    public static void Log(string text)
    {
        // Each line is prefixed with local time to milliseconds and ends with \n; any failure,
        // such as a missing settings folder or a locked file, is swallowed so logging never throws
        // to the caller.
        try { File.AppendAllText(Path.Combine(AppSettings.Folder, "lossless_log.txt"), $"[{DateTime.Now:HH:mm:ss.fff}] {text}\n"); }
        catch (Exception) { }
    }

    /// <summary>
    /// Runs on whatever thread the engine uses. Status 2 with a window and sizes 1280x720 to
    /// 2560x1440 stores all of them; status 1 keeps window and sizes; status 0 clears the window
    /// but leaves the sizes.
    /// </summary>
    private void OnStatus(int status, nint hwnd, int inputWidth, int inputHeight, int outputWidth, int outputHeight,
                          bool resized, float scaleFactor, int errorCode)
    {
        // resized and scaleFactor are only logged, never stored.
        Log($"статус {status} окно {hwnd:X} вход {inputWidth}x{inputHeight} выход {outputWidth}x{outputHeight} resized {resized} scale {scaleFactor:F2} ошибка {errorCode}");
        lock (_lock)
        {
            Status = status;
            ErrorCode = errorCode;
            if (status is StatusEnabled or StatusCountdown)
            {
                // A zero hwnd in an active callback keeps the previously known window.
                if (hwnd != IntPtr.Zero) ActiveWindow = hwnd;
                InputWidth = inputWidth; InputHeight = inputHeight;
                OutputWidth = outputWidth; OutputHeight = outputHeight;
            }
            else if (status == StatusDisabled)
                ActiveWindow = IntPtr.Zero;
        }
        // The event is raised outside the lock and on the callback's thread, so UI handlers must
        // marshal to their own thread.
        StatusChanged?.Invoke();
    }

    public void Dispose()
    {
        // Before Init, or after an earlier Dispose, nothing is done, so a second Dispose has no
        // effect.
        if (!Initialized) return;
        try
        {
            // Capture is switched off before UnInit; exceptions from either are swallowed, and
            // Initialized is cleared regardless.
            Deactivate();
            Native.UnInit();
        }
        catch (Exception) { }
        Initialized = false;
    }

    /// <summary>
    /// Обращения к экспортам движка Lossless.dll; откуда её грузить, решает <see cref="LosslessInstall"/>.
    /// </summary>
    private static class Native
    {
        /// <summary>
        /// Every import names Lossless.dll, which the resolver from
        /// LosslessInstall.RegisterResolver maps to the copy in EngineFolder; booleans cross as
        /// one-byte I1 values in returns, parameters and the callback.
        /// </summary>
        [DllImport("Lossless.dll", EntryPoint = "SetWindowsSettings", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool SetWindowsSettings(int gpuPreference);

        /// <summary>
        /// The delegate is marshalled as a raw function pointer, so the caller must hold a
        /// reference to it, as LosslessEngine does in _callback.
        /// </summary>
        [DllImport("Lossless.dll", EntryPoint = "Init", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Init([MarshalAs(UnmanagedType.FunctionPtr)] StatusListener callback);

        [DllImport("Lossless.dll", EntryPoint = "UnInit", CallingConvention = CallingConvention.Cdecl)]
        public static extern void UnInit();

        [DllImport("Lossless.dll", EntryPoint = "Activate", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Activate(nint hwnd);

        [DllImport("Lossless.dll", EntryPoint = "IsWindowsBuildAtLeast", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool IsWindowsBuildAtLeast(uint build);

        [DllImport("Lossless.dll", EntryPoint = "GetForegroundWindowEx", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint GetForegroundWindowEx();

        [DllImport("Lossless.dll", EntryPoint = "GetDwmRefreshRate", CallingConvention = CallingConvention.Cdecl)]
        public static extern float GetDwmRefreshRate();

        /// <summary>
        /// Parameter order and types must match the export exactly; with Cdecl and nothing checked
        /// by name, swapping two parameters of the same type would compile and pass wrong values
        /// without any error.
        /// </summary>
        [DllImport("Lossless.dll", EntryPoint = "ApplySettings", CallingConvention = CallingConvention.Cdecl)]
        // все параметры движку кладутся разом, обёртку по одному полю толковать нечего
        [SuppressMessage("Maintainability", "S107:Methods should not have too many parameters",
            Justification = "число параметров навязано экспортом движка библиотеки Lossless.dll, урезать нельзя")]
        public static extern void ApplySettings(
            int scalingMode,
            int scalingFitMode,
            int scalingType,
            int scalingSubtype,
            float scaleFactor,
            [MarshalAs(UnmanagedType.I1)] bool resizeBeforeScale,
            int sharpness,
            [MarshalAs(UnmanagedType.I1)] bool vrs,
            int frameGenerationType,
            int frameGenerationSize,
            int frameGenerationMode,
            float frameGenerationMultiplier,
            float frameGenerationTarget,
            int frameGenerationFlowScale,
            [MarshalAs(UnmanagedType.I1)] bool clipCursor,
            [MarshalAs(UnmanagedType.I1)] bool cursorSensitivity,
            [MarshalAs(UnmanagedType.I1)] bool hideCursor,
            [MarshalAs(UnmanagedType.I1)] bool scaleCursor,
            int syncMode,
            int maxFrameLatency,
            [MarshalAs(UnmanagedType.I1)] bool gsyncSupport,
            [MarshalAs(UnmanagedType.I1)] bool hdrSupport,
            int captureApi,
            int queueTarget,
            [MarshalAs(UnmanagedType.I1)] bool drawFps,
            int gpuId,
            int displayId,
            int captureOffsetLeft,
            int captureOffsetTop,
            int captureOffsetRight,
            int captureOffsetBottom,
            [MarshalAs(UnmanagedType.I1)] bool multiDisplayMode,
            int setupPhase);

        /// <summary>
        /// Callback signature for Init with the same Cdecl convention; its status argument is
        /// compared with the Status constants of LosslessEngine.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void StatusListener(
            int status,
            nint hwnd,
            int inputWidth,
            int inputHeight,
            int outputWidth,
            int outputHeight,
            [MarshalAs(UnmanagedType.I1)] bool resized,
            float scaleFactor,
            int errorCode);
    }
}

/// <summary>
/// Разыскивает установленный Lossless Scaling: движка в репозитории нет, библиотека берётся
/// из Steam-установки самого Lossless. Её копия кладётся в локальные данные FrameLab и
/// обновляется, когда размер или время изменения расходятся с источником.
/// </summary>
public static class LosslessInstall
{
    /// <summary>
    /// The same name is used for the source file, the local copy and the resolver match.
    /// </summary>
    public const string DllName = "Lossless.dll";
    private const string ConfigName = "config.ini";
    /// <summary>
    /// Steam app id used to build appmanifest_&lt;id&gt;.acf in each library.
    /// </summary>
    private const string SteamAppId = "993090";
    /// <summary>
    /// Folder under steamapps\common used when the manifest is absent or has no installdir.
    /// </summary>
    private const string DefaultInstallDir = "Lossless Scaling";
    public const string NotFoundMessage =
        "Не найден Lossless Scaling. FrameLab работает поверх него: установите Lossless Scaling в Steam или укажите папку, куда он установлен";

    /// <summary>
    /// Рабочая папка движка FrameLab: копия библиотеки Lossless вместе с config.ini.
    /// </summary>
    public static string EngineFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FrameLab", "engine");

    public static string EngineDll => Path.Combine(EngineFolder, DllName);
    public static string ConfigPath => Path.Combine(EngineFolder, ConfigName);
    /// <summary>
    /// Set on every Prepare and null when nothing was found.
    /// </summary>
    public static string? InstallFolder { get; private set; }
    /// <summary>
    /// Reset at the start of each Prepare and set only once a copy of the DLL is in place;
    /// LosslessEngine.Available and the resolver both read it.
    /// </summary>
    public static bool Ready { get; private set; }

    /// <summary>
    /// Keeps the resolver from being registered twice, since NativeLibrary.SetDllImportResolver
    /// throws when an assembly already has one.
    /// </summary>
    private static bool _resolverRegistered;

    /// <summary>
    /// Подготовить движок: найти Lossless Scaling и положить копию его библиотеки в локальные
    /// данные FrameLab, сборка грузит её оттуда. Возвращает текст ошибки или null, когда движок готов.
    /// </summary>
    public static string? Prepare(string? preferredFolder)
    {
        // The resolver is registered first so the next native call goes through it; Ready is
        // cleared so a failed Prepare leaves the engine unavailable.
        RegisterResolver();
        Ready = false;
        InstallFolder = FindInstallFolder(preferredFolder);
        if (InstallFolder == null)
        {
            LosslessEngine.Log("Lossless Scaling не найден");
            return NotFoundMessage;
        }

        try
        {
            Directory.CreateDirectory(EngineFolder);
            string source = Path.Combine(InstallFolder, DllName);
            // копировать только если копия расходится с источником
            if (!SameFile(source, EngineDll))
            {
                // The DLL goes to a .new file, gets the source's write time so SameFile matches
                // next run, and is then moved over the old copy, so a failed copy leaves the
                // previous Lossless.dll untouched.
                string tmp = EngineDll + ".new";
                File.Copy(source, tmp, true);
                File.SetLastWriteTimeUtc(tmp, File.GetLastWriteTimeUtc(source));
                File.Move(tmp, EngineDll, true);
                LosslessEngine.Log("движок скопирован из " + InstallFolder);
            }
            EnsureConfig();
            Ready = true;
            return null;
        }
        catch (Exception e)
        {
            // библиотека не обновилась; если прежняя копия есть, работаем с ней
            TryDelete(EngineDll + ".new");
            // A failed update falls back to an existing older copy; only when none exists does
            // Prepare return an error, and EnsureConfig errors are ignored on this path.
            if (File.Exists(EngineDll))
            {
                LosslessEngine.Log("копию движка обновить не удалось, работает прежняя: " + e.Message);
                try { EnsureConfig(); } catch (Exception) { }
                Ready = true;
                return null;
            }
            LosslessEngine.Log("движок подготовить не удалось: " + e.Message);
            return "Не удалось подготовить движок Lossless Scaling: " + e.Message;
        }
    }

    /// <summary>Папка установки Lossless Scaling: указанная пользователем, затем Steam-библиотеки.</summary>
    public static string? FindInstallFolder(string? preferredFolder)
    {
        // The user's folder wins only if it actually holds Lossless.dll; otherwise Steam libraries
        // are searched in order.
        if (IsInstallFolder(preferredFolder))
            return preferredFolder;
        foreach (string library in SteamLibraries())
        {
            string steamapps = Path.Combine(library, "steamapps");
            string installDir = DefaultInstallDir;
            try
            {
                string manifest = Path.Combine(steamapps, $"appmanifest_{SteamAppId}.acf");
                // The manifest's installdir value replaces the default name, so "installdir" "X"
                // leads to steamapps\common\X; read or match errors keep the default.
                if (File.Exists(manifest) && Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]+)\"") is { Success: true } m)
                    installDir = m.Groups[1].Value;
            }
            catch (Exception) { /* остаётся имя папки по умолчанию */ }
            string candidate = Path.Combine(steamapps, "common", installDir);
            if (IsInstallFolder(candidate))
                return candidate;
        }
        // No library held the DLL; Prepare then returns NotFoundMessage.
        return null;
    }

    /// <summary>
    /// Null or whitespace is rejected before any path is built.
    /// </summary>
    public static bool IsInstallFolder(string? folder) =>
        !string.IsNullOrWhiteSpace(folder) && File.Exists(Path.Combine(folder, DllName));

    /// <summary>Корневые папки Steam и все прочие библиотеки из libraryfolders.vdf, без повторов.</summary>
    internal static IEnumerable<string> SteamLibraries()
    {
        // Registry roots are tried in order: current user, then the WOW6432Node and plain local
        // machine keys; missing keys add nothing.
        var roots = new List<string>();
        AddRegistryPath(roots, Microsoft.Win32.Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath");
        AddRegistryPath(roots, Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        AddRegistryPath(roots, Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath");

        // Case is ignored as Windows paths ignore it, so a root found under two keys or a library
        // listed again in the vdf is yielded once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The iterator is lazy: FindInstallFolder stops at its first match, so later roots and
        // their vdf files are not read at all.
        foreach (string root in roots)
        {
            // A root is yielded before its vdf is read, so a root without libraryfolders.vdf still
            // counts as a library.
            if (seen.Add(root))
                yield return root;

            string vdf;
            try { vdf = File.ReadAllText(Path.Combine(root, "steamapps", "libraryfolders.vdf")); }
            catch (Exception) { continue; }
            foreach (Match m in Regex.Matches(vdf, "\"path\"\\s+\"([^\"]+)\""))
            {
                // The vdf stores backslashes doubled, so they are unescaped before normalizing; an
                // entry that fails normalization becomes empty and is skipped.
                string path = NormalizePath(m.Groups[1].Value.Replace(@"\\", @"\"));
                if (path != "" && seen.Add(path))
                    yield return path;
            }
        }
    }

    private static void AddRegistryPath(List<string> roots, Microsoft.Win32.RegistryKey hive, string keyPath, string valueName)
    {
        try
        {
            using var key = hive.OpenSubKey(keyPath);
            // Only string values that normalize to a non-empty path are kept.
            if (key?.GetValue(valueName) is string value && NormalizePath(value) is { Length: > 0 } path)
                roots.Add(path);
        }
        catch (Exception) { /* реестра может не быть, остальные пути тоже проверяются */ }
    }

    private static string NormalizePath(string path)
    {
        // Trims and makes the path absolute; any path GetFullPath rejects becomes an empty string,
        // which callers treat as absent.
        try { return Path.GetFullPath(path.Trim()); }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// config.ini движка FrameLab: копия config.ini Lossless Scaling, если он есть, иначе пустой файл.
    /// Уже существующий не трогается.
    /// </summary>
    private static void EnsureConfig()
    {
        // An existing config.ini is never overwritten, so edits to it outlast later copies of the
        // DLL.
        if (File.Exists(ConfigPath))
            return;
        // Without an install folder, or when that folder has no config.ini, an empty file is
        // written instead.
        string source = InstallFolder != null ? Path.Combine(InstallFolder, ConfigName) : "";
        if (File.Exists(source))
            File.Copy(source, ConfigPath);
        else
            File.WriteAllText(ConfigPath, "");
    }

    /// <summary>Копия годится как есть: такие размер и время изменения, как у источника.</summary>
    private static bool SameFile(string source, string copy)
    {
        // A missing copy always counts as different; the check uses length and UTC write time
        // only, not content, and matches on later runs because Prepare copies the source's write
        // time.
        if (!File.Exists(copy)) return false;
        var s = new FileInfo(source);
        var c = new FileInfo(copy);
        return s.Length == c.Length && s.LastWriteTimeUtc == c.LastWriteTimeUtc;
    }

    private static void TryDelete(string path)
    {
        // Removes a leftover .new file from a failed copy; errors are ignored.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { }
    }

    /// <summary>
    /// Перехватчик загрузки: Lossless.dll грузится из копии движка в локальных данных, когда она готова.
    /// </summary>
    private static void RegisterResolver()
    {
        if (_resolverRegistered) return;
        _resolverRegistered = true;

        // For Lossless.dll imports from this assembly, loads EngineDll when Ready and the file
        // exists, otherwise returns IntPtr.Zero so the runtime falls back to its default search; a
        // failed NativeLibrary.Load throws from the first native call.
        NativeLibrary.SetDllImportResolver(typeof(LosslessInstall).Assembly, (name, _, _) =>
            string.Equals(name, DllName, StringComparison.OrdinalIgnoreCase)
            && Ready && File.Exists(EngineDll)
                ? NativeLibrary.Load(EngineDll)
                : IntPtr.Zero);
    }
}
