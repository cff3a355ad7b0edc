/*
 * Starts a generation session for the focused game window in one of two ways: a registered system
 * hotkey caught in this window's message hook, or a one-second timer that watches the foreground
 * window for auto-start profiles. If the multiplier is at least 2, the engine drives the session.
 * Otherwise it is an X1 hold that only tracks the window, applies the frame limit and shows a
 * toast. Engine status callbacks, both timers and the hotkey hook all run on the window's
 * dispatcher, so the fields below are shared without locking. Start must run before anything else.
 * A settings change restarts the session through a short deactivate-and-reactivate cycle, unless
 * only priority and limit differ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace FrameLab.UI;

/// <summary>
/// Включение генерации кадров для уже запущенной игры: горячая клавиша берёт окно, в котором
/// сейчас фокус, по имени процесса подбирается профиль - свой или общий из настроек - и сессию
/// ведёт LosslessEngine. Профили с автозапуском включаются сами, когда окно игры в фокусе.
/// </summary>
public sealed class LosslessController : IDisposable
{
    // Системные горячие клавиши регистрируются через user32: RegisterHotKey посылает окну
    // сообщения WM_HOTKEY, которые в обычном приложении ловятся WndProc окна.
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hwnd);

    private const int WmHotkey = 0x0312;
    private const int HotkeyToggle = 0x4C51;
    private const int HotkeyOsd = 0x4C53;
    /// <summary>
    /// These are the RegisterHotKey modifier flags. ModNoRepeat is always OR-ed in, so holding a
    /// combination fires one WM_HOTKEY instead of a stream of toggles.
    /// </summary>
    private const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModWin = 0x0008, ModNoRepeat = 0x4000;

    private readonly LosslessEngine _engine = new();
    private readonly DriverLimitHost _limit = new();
    private readonly GpuMonitor _gpu = new();
    private readonly Window _window;
    private readonly Func<AppSettings> _settings;
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _reactivateTimer;
    private int _reactivateTries;
    private HwndSource? _source;
    /// <summary>
    /// Slot i records whether the i-th hotkey (toggle, then OSD) is registered, so RegisterHotkeys
    /// and Dispose unregister only what they own.
    /// </summary>
    private readonly bool[] _registered = new bool[2];

    /// <summary>
    /// Exe the user switched off with the toggle key. Auto-start skips it while it stays in the
    /// foreground, and Tick clears it as soon as a different exe takes focus.
    /// </summary>
    private string _suppressedExe = "";
    private string _activeExe = "";
    /// <summary>
    /// _autoWindow is the window counted by _autoTicks. _autoBlocked is the last window logged as
    /// not yet capturable.
    /// </summary>
    private IntPtr _autoWindow, _autoBlocked;
    private int _autoTicks;

    /// <summary>Сообщение о неудачном Start; null, если движок запущен.</summary>
    public string? Error { get; private set; }

    /// <summary>Инициализирован ли движок.</summary>
    public bool Running => _engine.Initialized;

    /// <summary>Сессия активна: движок генерирует кадры или окно взято в режиме X1.</summary>
    private bool SessionHeld => _engine.SessionAlive || _x1Window != IntPtr.Zero;

    /// <summary>
    /// Set when a session really starts and reset to default in EndSession. The default value also
    /// tells EndSession that no lifetime needs logging.
    /// </summary>
    private DateTime _sessionStart;
    private uint _activePid;

    /// <summary>Запущен ли собственный OSD.</summary>
    private static bool OwnOsd => OsdOverlay.Started;

    /// <summary>
    /// Должна ли LSFG рисовать свой счетчик - только когда собственного OSD нет.
    /// </summary>
    private static bool LsDrawFps(bool showOsd) => !OwnOsd && showOsd;

    /// <summary>
    /// Кратность генерации: в адаптивном режиме не меньше 2.
    /// </summary>
    private static int SessionMultiplier(GameProfile profile)
        => profile.LsfgMode == "adaptive" ? Math.Max(2, profile.Multiplier) : profile.Multiplier;

    private GameProfile? _profile;
    private int _sessionMultiplier;
    /// <summary>
    /// Scheduling priority read before this controller first raised it; -1 means nothing is waiting
    /// to be restored.
    /// </summary>
    private int _priorityBefore = -1;
    /// <summary>
    /// Per-session copy of the ShowOsd setting; the OSD hotkey flips it without touching saved
    /// settings.
    /// </summary>
    private bool _sessionOsd;
    /// <summary>
    /// Ensures repeated status 2 reports start a session only once. It is cleared on status 0, in
    /// EndSession and when a settings change restarts an X1 session.
    /// </summary>
    private bool _sessionStarted;

    /// <summary>
    /// Окно игры, взятое в режиме X1 без генерации.
    /// </summary>
    private IntPtr _x1Window;

    /// <summary>
    /// Only builds the timers; nothing runs until Start. The 1 s timer drives auto-start and OSD
    /// refresh, and the 120 ms one polls the engine during a restart.
    /// </summary>
    public LosslessController(Window window, Func<AppSettings> settings)
    {
        _window = window;
        _settings = settings;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Tick();
        _reactivateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _reactivateTimer.Tick += (_, _) => ReactivateTick();
    }

    /// <summary>Инициализирует движок, OSD и горячие клавиши; возвращает текст ошибки или null.</summary>
    public string? Start()
    {
        // Runs before Init, so a frame limit left by an earlier crashed run is undone before a new
        // one can be applied.
        DriverLimitHost.RestoreAfterCrash();
        LosslessConfig.Apply(_settings().OsdStyle, FindProfile(_activeExe));
        Error = _engine.Init();
        // On failure the hook, hotkeys and timers are never set up, so the controller stays inert
        // and Running reports false.
        if (Error != null) return Error;

        LosslessEngine.Log($"после Init: приоритет видеокарты процесса {GpuScheduling.Name(GpuScheduling.Current())}");
        OsdOverlay.Start();
        // The event is marshalled onto the window's dispatcher, which keeps OnStatusChanged on the
        // same thread as the timers and hotkey handling.
        _engine.StatusChanged += () => _window.Dispatcher.BeginInvoke(OnStatusChanged);

        // EnsureHandle creates the native handle if the window has none yet. The hotkeys are bound
        // to it, and WM_HOTKEY arrives through this hook.
        var handle = new WindowInteropHelper(_window).EnsureHandle();
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(WndProc);
        RegisterHotkeys();

        _timer.Start();
        return null;
    }

    /// <summary>
    /// Регистрирует горячие клавиши из настроек. Повторная регистрация сначала снимает прежние
    /// биндинги: иначе прежняя комбинация осталась бы занятой до конца работы. Неверная или уже
    /// занятая комбинация не регистрируется.
    /// </summary>
    public void RegisterHotkeys()
    {
        var handle = new WindowInteropHelper(_window).EnsureHandle();
        var hotkeys = _settings().Hotkeys;
        var defs = new[]
        {
            (id: HotkeyToggle, text: hotkeys.Toggle),
            (id: HotkeyOsd, text: hotkeys.Osd),
        };
        for (var i = 0; i < defs.Length; i++)
        {
            // Unregistering first frees the old combination even when the new text fails to parse.
            // If the combination is already taken elsewhere, RegisterHotKey returns false and the
            // slot stays unregistered.
            if (_registered[i])
            {
                UnregisterHotKey(handle, defs[i].id);
                _registered[i] = false;
            }
            if (TryParseHotkey(defs[i].text, out var modifiers, out var vk))
                _registered[i] = RegisterHotKey(handle, defs[i].id, modifiers | ModNoRepeat, vk);
        }
    }

    /// <summary>
    /// Применяет настройки: если подпись профиля не изменилась, обновляются только приоритет
    /// и лимит, иначе сессия перезапускается с новым профилем.
    /// </summary>
    public void SettingsChanged()
    {
        // Hotkeys and engine configuration are refreshed even when no session is held.
        RegisterHotkeys();
        LosslessConfig.Apply(_settings().OsdStyle, FindProfile(_activeExe));
        // With no session, or with a restart in progress, there is nothing to update now; the next
        // session reads the new settings itself.
        if (!SessionHeld || _reactivate != IntPtr.Zero) return;

        var profile = FindProfile(_activeExe);
        var showOsd = _settings().ShowOsd;
        // The signature uses ShowOsd from settings, not the hotkey-flipped _sessionOsd. A changed
        // setting therefore counts as a change and resets the session's OSD state below.
        var signature = LosslessEngine.Signature(profile, SessionMultiplier(profile), LsDrawFps(showOsd));
        _profile = profile;
        // _profile is already replaced here, so ApplySessionExtras sees the new priority and limit
        // without restarting the engine.
        if (signature == _profileSignature)
        {
            ApplySessionExtras();   // профиль не изменился: обновить приоритет и лимит
            return;
        }
        _profileSignature = signature;
        _sessionMultiplier = SessionMultiplier(profile);
        _sessionOsd = showOsd;
        // Held until the restarted session reports started, then shown by ShowPendingToast in
        // place of the default title.
        _pendingToast = ("Настройки применены", SessionDetails());

        if (_x1Window != IntPtr.Zero)
        {
            // режим X1: движок не запущен, сессия начинается заново сразу
            var window = _x1Window;
            _x1Window = IntPtr.Zero;
            _sessionStarted = false;   // при переходе на генерацию статус 2 движка должен начать сессию
            StartSession(window);
            return;
        }
        // For an engine session, the engine is switched off first and ReactivateTick starts it
        // again once it has stopped.
        Reactivate();
    }

    private (string, string)? _pendingToast;   // показывается, когда сессия реально запустилась

    /// <summary>Снимок состояния для источника метрик дашборда.</summary>
    public EngineStatus ReadStatus()
    {
        var active = SessionHeld;
        // Fields tied to the game are blanked when no session is held. Error prefers the Start
        // failure text over the engine's error code, and codes without a message give an empty
        // string.
        return new EngineStatus
        {
            Running = _engine.Initialized,
            Active = active,
            Exe = active ? _activeExe : "",
            Profile = active && _profile != null ? _profile.Name : "",
            Priority = GpuScheduling.Name(GpuScheduling.Current()),
            Multiplier = active ? _sessionMultiplier : 0,
            GameFps = active ? OsdOverlay.GameFps(_activePid) : -1,
            OutputFps = active && _x1Window == IntPtr.Zero ? OsdOverlay.OutputFps() : 0,
            SyncMode = active && _profile != null ? _profile.SyncMode : "",
            Error = Error ?? (_engine.ErrorCode switch
            {
                1 => "Не удалось изменить размер окна игры",
                2 => "Смещение больше окна",
                3 => "Захват не удался",
                _ => ""
            }),
            InputWidth = _engine.SessionAlive ? _engine.InputWidth : 0,
            InputHeight = _engine.SessionAlive ? _engine.InputHeight : 0,
            OutputWidth = _engine.SessionAlive ? _engine.OutputWidth : 0,
            OutputHeight = _engine.SessionAlive ? _engine.OutputHeight : 0,
            Paused = _engine.Paused,
            FpsLimit = _limit.Fps,
            LimitState = _limit.State,
            LsfgMode = active && _profile != null ? _profile.LsfgMode : "",
            TargetFps = active && _profile != null ? _profile.TargetFps : 0
        };
    }

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != WmHotkey) return IntPtr.Zero;

        // wParam carries the id given to RegisterHotKey, so only this class's two ids are handled;
        // other messages are left to WPF.
        switch (wParam.ToInt32())
        {
            case HotkeyToggle:
                Toggle();
                handled = true;
                break;
            case HotkeyOsd:
                ToggleOsd();
                handled = true;
                break;
        }
        return IntPtr.Zero;
    }

    private void Toggle()
    {
        if (_reactivate != IntPtr.Zero) return;   // перезапуск уже идет
        if (SessionHeld)
        {
            _suppressedExe = _activeExe;   // автозапуск не должен сразу включить эту игру снова
            LosslessEngine.Log("клавиша: выключение");
            if (_x1Window != IntPtr.Zero)
            {
                _x1Window = IntPtr.Zero;
                EndSession();   // при X1 движок не задействован
                return;
            }
            // The session is not ended here. The engine reports status 0, and OnStatusChanged then
            // calls EndSession.
            _engine.Deactivate();
            return;
        }

        // The engine's own foreground window is preferred; the user32 call is the fallback when it
        // returns none.
        var hwnd = LosslessEngine.ForegroundWindow();
        if (hwnd == IntPtr.Zero) hwnd = GetForegroundWindow();
        var exe = ExeNameOf(hwnd);
        LosslessEngine.Log($"клавиша: окно {hwnd:X} процесс {exe}");
        // Windows of this process, and windows whose exe can't be resolved, are never taken.
        if (hwnd == IntPtr.Zero || exe == "" || IsOwnProcess(hwnd)) return;
        Activate(hwnd, exe);
    }

    /// <summary>Отдельная клавиша: включает и выключает счетчик кадров.</summary>
    private void ToggleOsd()
    {
        if (!SessionHeld || _reactivate != IntPtr.Zero) return;
        // Flipped even without the own OSD. In that case the engine draws the counter, and the new
        // value reaches it through Reactivate and StartSession.
        _sessionOsd = !_sessionOsd;
        LosslessEngine.Log($"клавиша: счётчик {(_sessionOsd ? "показан" : "скрыт")}");
        // The own overlay is shown or hidden directly, with no restart and no toast; in X1 it
        // stays hidden.
        if (OwnOsd)
        {
            OsdOverlay.SetVisible(_sessionOsd && _x1Window == IntPtr.Zero);
            UpdateOsdText();
            return;
        }
        // The hide message names the OSD hotkey from settings. The control characters around it
        // are passed unchanged to ToastWindow.
        _pendingToast = (_sessionOsd ? "Счётчик показан" : "Счётчик скрыт",
            _sessionOsd ? "" : $"\u0004{_settings().Hotkeys.Osd}\u0003 — показать снова");

        // Без своего OSD счётчик рисует движок: при генерации это требует перезапуска сессии,
        // при X1 достаточно показать уведомление.
        if (_x1Window != IntPtr.Zero) ShowPendingToast(_x1Window);
        else Reactivate();
    }

    /// <summary>Текст OSD: шесть полей через разделитель (название, FPS игры, FPS вывода, метрики, режим, компактный вид).</summary>
    private void UpdateOsdText()
    {
        if (!OwnOsd || _profile == null) return;
        OsdOverlay.SetCorner(_settings().OsdCorner);
        // Frame time uses Russian formatting while the FPS fields use invariant formatting. For 60
        // game FPS the metric reads "16,7 мс" and the field reads "60".
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        var inv = CultureInfo.InvariantCulture;
        var output = OsdOverlay.OutputFps();
        var game = OsdOverlay.GameFps(_activePid);
        var low = OsdOverlay.GameLow(_activePid);
        var name = _profile.IsGlobal ? Path.GetFileNameWithoutExtension(_activeExe) : _profile.Name;
        // A 30-character name is shown as its first 24 characters plus an ellipsis.
        if (name.Length > 24) name = name[..24] + "…";

        var mode = _profile.LsfgMode == "adaptive" ? "адаптивный" : $"X{_sessionMultiplier}";
        var metrics = new List<string> { mode };
        // Frame time and 1% low need positive readings, GPU load a non-negative one and the limit
        // a positive one; absent readings just drop out of the list.
        if (game > 0) metrics.Add((1000.0 / game).ToString("0.0", ru) + " мс");
        if (low > 0) metrics.Add($"1% low {low:0}");
        if (_gpu.Load >= 0) metrics.Add($"ГП {_gpu.Load:0} %");
        if (_limit.Fps > 0) metrics.Add($"лимит {_limit.Fps}");

        const char SEP = '\u001F';
        // Game FPS is left empty when negative. The mode appears both inside the metrics and as
        // its own field.
        var text = string.Join(SEP,
            name,
            game >= 0 ? game.ToString("0", inv) : "",
            output.ToString("0", inv),
            string.Join(" · ", metrics),
            mode,
            _settings().OsdView == "compact" ? "1" : "0");
        OsdOverlay.SetText(text);
    }

    /// <summary>
    /// Запоминает процесс и профиль и запускает сессию для окна.
    /// </summary>
    private void Activate(IntPtr hwnd, string exe)
    {
        // The lookup falls back to the global profile, so every focused exe gets some profile.
        var profile = FindProfile(exe);
        LosslessConfig.Apply(_settings().OsdStyle, profile);
        _activeExe = exe;
        _activePid = WindowScan.PidOf(hwnd);
        OsdOverlay.SetGame(_activePid);
        _gpu.Start();
        _profile = profile;
        _sessionMultiplier = SessionMultiplier(profile);
        _sessionOsd = _settings().ShowOsd;
        // Stored so SettingsChanged can later tell whether the engine must be restarted.
        _profileSignature = LosslessEngine.Signature(profile, SessionMultiplier(profile), LsDrawFps(_sessionOsd));
        // A fresh activation always shows the default "started" toast.
        _pendingToast = null;
        StartSession(hwnd);
    }

    /// <summary>Подставляет в сессию профиль и запускает ее; при X1 движок не нужен.</summary>
    private void StartSession(IntPtr hwnd)
    {
        if (_profile == null) return;
        // With a multiplier of 2 or more, the window goes to the engine, and OnSessionStarted
        // waits for its status 2. Below 2, the X1 session starts at once with no engine call.
        // Adaptive mode with multiplier 1 becomes 2 through SessionMultiplier, so it never takes
        // the X1 path.
        if (_sessionMultiplier >= 2)
        {
            _engine.Apply(_profile, _sessionMultiplier, LsDrawFps(_sessionOsd));
            _engine.Activate(hwnd);
            return;
        }
        _x1Window = hwnd;
        OnSessionStarted(hwnd);
    }

    private IntPtr _reactivate;   // окно, которое вернется в генерацию после перезапуска; горячие клавиши в это время игнорируются
    private string _profileSignature = "";   // подпись профиля текущего сеанса

    /// <summary>
    /// Выключает сеанс и по _reactivateTimer запускает его снова с текущим профилем.
    /// </summary>
    private void Reactivate()
    {
        // The engine's window is remembered before switching it off, because StartSession needs it
        // afterwards.
        _reactivate = _engine.ActiveWindow;
        // With no engine window there is nothing to restart, and any pending toast stays queued
        // for the next start.
        if (_reactivate == IntPtr.Zero) return;
        _engine.Deactivate();
        _reactivateTries = 0;
        _reactivateTimer.Start();
    }

    /// <summary>
    /// Ждёт, пока движок выключится, и запускает сессию заново; если окно игры пропало,
    /// завершает сессию.
    /// </summary>
    private void ReactivateTick()
    {
        if (_reactivate == IntPtr.Zero)
        {
            _reactivateTimer.Stop();
            return;
        }
        _reactivateTries++;
        // Even if the engine is already idle, the restart happens on the second tick, about 240 ms
        // after Reactivate. If the engine stays alive, the 31st tick, about 3.7 s later, abandons
        // the restart.
        if (_engine.SessionAlive || _reactivateTries < 2)   // первый тик всегда пропускается
        {
            if (_reactivateTries > 30)   // движок так и не выключился: активный сеанс не трогается
            {
                _reactivateTimer.Stop();
                _reactivate = IntPtr.Zero;
                LosslessEngine.Log("перезапуск сессии: движок не выключился");
            }
            return;
        }
        _reactivateTimer.Stop();
        var window = _reactivate;
        _reactivate = IntPtr.Zero;
        // A window closed during the restart ends the session, which releases the limit and
        // priority kept through the restart.
        if (IsWindow(window)) StartSession(window);
        else EndSession();
    }

    private GameProfile FindProfile(string exe)
    {
        var settings = _settings();
        // Exe names are compared case-insensitively. The fallback uses First, so settings must
        // contain a global profile or the lookup throws.
        return settings.Profiles.FirstOrDefault(p => !p.IsGlobal && exe.Equals(p.Exe, StringComparison.OrdinalIgnoreCase))
               ?? settings.Profiles.First(p => p.IsGlobal);
    }

    private void OnStatusChanged()
    {
        switch (_engine.Status)
        {
            case LosslessEngine.StatusEnabled:   // генерация идёт
                if (!_sessionStarted) OnSessionStarted(_engine.ActiveWindow);
                break;
            case LosslessEngine.StatusDisabled:   // движок простаивает
                // Reset so that the next status 2, for example after a restart, runs
                // OnSessionStarted again with the new profile.
                _sessionStarted = false;
                // выключение при перезапуске: сессию завершать не нужно
                if (_reactivate != IntPtr.Zero) break;
                // An X1 session is not ended by engine status; Tick ends it when its window
                // disappears.
                if (_x1Window == IntPtr.Zero) EndSession();
                break;
        }
    }

    /// <summary>
    /// Shared by both session kinds: it applies priority and limit, fills and shows the OSD, and
    /// shows the queued or default toast over the game window.
    /// </summary>
    private void OnSessionStarted(IntPtr hwnd)
    {
        _sessionStarted = true;
        _sessionStart = DateTime.Now;
        ApplySessionExtras();
        UpdateOsdText();
        OsdOverlay.SetVisible(_sessionOsd && _x1Window == IntPtr.Zero);   // при X1 свой OSD не показывается
        ShowPendingToast(hwnd);
        LosslessEngine.Log($"сессия X{_sessionMultiplier}: приоритет видеокарты процесса {GpuScheduling.Name(GpuScheduling.Current())}, ограничение {_limit.Fps}");
    }

    private void ShowPendingToast(IntPtr hwnd)
    {
        // The queued toast is consumed once; later starts fall back to the default title.
        var (title, details) = _pendingToast ?? ("FrameLab запущен", SessionDetails());
        _pendingToast = null;
        ToastWindow.Show(hwnd, title, details);
    }

    /// <summary>Приоритет видеокарты (только при генерации) и лимит FPS из профиля.</summary>
    private void ApplySessionExtras()
    {
        if (_profile == null) return;
        // A zero priority, which X1 always gets, restores the saved priority instead of setting
        // one.
        var priority = _x1Window == IntPtr.Zero ? GpuScheduling.ForProfile(_profile.Priority) : 0;
        if (priority != 0)
        {
            // The original is captured only once, so repeated calls while already raised never
            // overwrite it with the raised value.
            if (_priorityBefore < 0) _priorityBefore = GpuScheduling.Current();
            var applied = GpuScheduling.Set(priority);
            LosslessEngine.Log($"приоритет видеокарты {GpuScheduling.Name(priority)}: 0x{applied:X8}, было {GpuScheduling.Name(_priorityBefore)}");
        }
        else RestorePriority();
        _limit.Apply(_profile.FpsLimit, _activeExe);
    }

    private void RestorePriority()
    {
        if (_priorityBefore < 0) return;
        GpuScheduling.Set(_priorityBefore);
        _priorityBefore = -1;
    }

    private void EndSession()
    {
        // The default start time covers EndSession calls made when no session ever started.
        if (_sessionStarted && _sessionStart != default
            && _suppressedExe == "")   // сессию не выключили клавишей
        {
            var lived = (DateTime.Now - _sessionStart).TotalSeconds;
            if (lived < 10) LosslessEngine.Log(
                $"сессия прожила {lived:0.0} с и оборвалась сама - похоже, окно игры пересоздалось");
        }

        // The cleanup steps are unconditional: the overlay is hidden and detached, the GPU monitor
        // stopped, the limit released and the priority restored.
        _sessionStart = default;
        OsdOverlay.SetVisible(false);
        OsdOverlay.SetGame(0);
        _gpu.Stop();
        _limit.Release();
        RestorePriority();
        _pendingToast = null;
        _sessionStarted = false;
    }

    /// <summary>Описание сессии для всплывающего уведомления.</summary>
    private string SessionDetails()
    {
        // The control characters inside the text are passed unchanged to ToastWindow. The
        // stable-sync note appears only for engine sessions, and the limit only when it is
        // positive.
        var mode = _sessionMultiplier >= 2 ? $"Lossless Scaling · LSFG \u00023\u0003 · \u0002X{_sessionMultiplier}\u0003" : "без генерации · \u0002X1\u0003";
        if (_profile == null) return mode;
        if (_sessionMultiplier >= 2 && _profile.SyncMode == "stable") mode += " · без разрывов";
        if (_profile.FpsLimit > 0) mode += $" · лимит \u0002{_profile.FpsLimit}\u0003";
        return mode + $" · профиль \u0001«{_profile.Name}»\u0003";
    }

    private void Tick()
    {
        // Before a successful Start nothing is watched.
        if (!_engine.Initialized) return;
        if (_reactivate != IntPtr.Zero) return;   // перезапуск ведет ReactivateTick

        if (_x1Window != IntPtr.Zero)   // сессия X1 живёт, пока существует окно игры
        {
            if (!IsWindow(_x1Window))
            {
                _x1Window = IntPtr.Zero;
                EndSession();
            }
            return;
        }
        if (_engine.SessionAlive)
        {
            // окно игры закрыто: движок нужно отпустить; иначе обновляется счётчик
            if (_engine.ActiveWindow != IntPtr.Zero && !IsWindow(_engine.ActiveWindow))
            {
                // The resulting status 0 makes OnStatusChanged end the session.
                _engine.Deactivate();
                return;
            }
            if (OsdOverlay.Visible) UpdateOsdText();
            return;
        }

        // From here on no session is held, so this is the auto-start path.
        var hwnd = GetForegroundWindow();
        var exe = ExeNameOf(hwnd);
        // An empty exe name with no foreground window also differs, so losing focus clears the
        // suppression too.
        if (!exe.Equals(_suppressedExe, StringComparison.OrdinalIgnoreCase)) _suppressedExe = "";

        // Only per-exe profiles with AutoStart qualify; the global profile never auto-starts.
        var profile = _settings().Profiles.FirstOrDefault(p =>
            !p.IsGlobal && p.AutoStart && exe.Equals(p.Exe, StringComparison.OrdinalIgnoreCase));
        if (profile == null || _suppressedExe != "" || IsOwnProcess(hwnd) || !IsCapturableWindow(hwnd))
        {
            // Logged only when the one remaining obstacle is that the window is not yet
            // capturable.
            if (profile != null && _suppressedExe == "" && !IsOwnProcess(hwnd) && hwnd != _autoBlocked)
            {
                _autoBlocked = hwnd;   // одна запись в журнале за окно, не десять в секунду
                LosslessEngine.Log($"автовключение ждёт: окно {hwnd:X} процесса {exe} "
                    + "пока не годится для захвата");
            }
            // Any blocked tick restarts the count, so the three ticks must be consecutive.
            _autoTicks = 0;
            _autoWindow = IntPtr.Zero;
            return;
        }
        _autoBlocked = IntPtr.Zero;

        // чтобы не запускать на окнах, оказавшихся в фокусе случайно
        _autoTicks = hwnd == _autoWindow ? _autoTicks + 1 : 1;
        _autoWindow = hwnd;
        // A game window that gains focus starts at 1 and reaches 3 two ticks later, so with the 1
        // s timer auto-start fires about two seconds after focus. Switching windows in between
        // resets the count to 1.
        if (_autoTicks >= 3)
        {
            _autoTicks = 0;
            _autoWindow = IntPtr.Zero;
            LosslessEngine.Log($"автозапуск: окно {hwnd:X} процесс {exe}");
            Activate(hwnd, exe);
        }
    }

    private static bool IsOwnProcess(IntPtr hwnd) => WindowScan.PidOf(hwnd) == Environment.ProcessId;
    private static string ExeNameOf(IntPtr hwnd) => WindowScan.ExeOfWindow(hwnd);
    private static bool IsCapturableWindow(IntPtr hwnd) => WindowScan.IsCapturable(hwnd);

    /// <summary>"Ctrl+Alt+F1", "shift+F7" → модификаторы и код виртуальной клавиши.</summary>
    private static bool TryParseHotkey(string text, out uint modifiers, out uint vk)
    {
        // Parts are read left to right. Modifiers accumulate, and a later key part replaces an
        // earlier one, so "F1+F2" yields F2.
        uint mods = 0, key = 0;
        // Empty text, or modifiers alone, leave the key at zero, so the method returns false and
        // nothing is registered.
        foreach (var part in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": mods |= ModControl; continue;
                case "alt": mods |= ModAlt; continue;
                case "shift": mods |= ModShift; continue;
                case "win": mods |= ModWin; continue;
            }
            // Letters and digits map to their uppercase character code; "s" gives 'S', 0x53.
            if (part.Length == 1 && char.IsLetterOrDigit(part[0]))   // Ctrl+Alt+S == VK_S, ASCII
            {
                key = char.ToUpperInvariant(part[0]);
                continue;
            }
            // For "Ctrl+Alt+F10", the modifiers are 0x2 | 0x1 = 0x3 and fn 10 gives 0x70 + 9 =
            // 0x79. F0 or anything past F24 falls through to the named-key table.
            if (part.Length is >= 2 and <= 3 && part[0] is 'F' or 'f' && int.TryParse(part[1..], out var fn)
                && fn is >= 1 and <= 24)
            {
                key = (uint)(0x70 + fn - 1);   // F1..F24
                continue;
            }
            // Named keys match case-sensitively, unlike modifiers. An unknown part leaves the key
            // unchanged rather than failing.
            key = part switch
            {
                "Home" => 0x24,
                "End" => 0x23,
                "Insert" => 0x2D,
                "Delete" => 0x2E,
                "PageUp" => 0x21,
                "PageDown" => 0x22,
                "Pause" => 0x13,
                "ScrollLock" => 0x91,
                _ => key
            };
        }
        modifiers = mods;
        vk = key;
        // Modifiers may be zero, so a bare "F7" is accepted.
        return key != 0;
    }

    public void Dispose()
    {
        // Timers stop before the engine is disposed, so no tick starts a session during shutdown.
        _gpu.Dispose();
        _timer.Stop();
        _reactivateTimer.Stop();
        // Uses Handle rather than EnsureHandle, so shutdown never creates a native window just to
        // unregister.
        var handle = new WindowInteropHelper(_window).Handle;
        int[] ids = { HotkeyToggle, HotkeyOsd };
        for (var i = 0; i < ids.Length; i++)
        {
            if (!_registered[i]) continue;
            UnregisterHotKey(handle, ids[i]);
            _registered[i] = false;
        }
        _source?.RemoveHook(WndProc);
        // Cleared before the engine stops, so a later status 0 callback and the EndSession below
        // take the plain shutdown path instead of the restart or X1 branches.
        _reactivate = IntPtr.Zero;
        _x1Window = IntPtr.Zero;
        _engine.Dispose();   // выключает сеанс, если он был активен
        EndSession();        // возвращает приоритет процесса и убирает OSD
        OsdOverlay.Stop();
        _limit.Dispose();
    }
}
