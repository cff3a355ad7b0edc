/*
 * The settings model of FrameLab and the engine status snapshot. AppSettings is kept as JSON in
 * settings.json inside Folder (%APPDATA%\FrameLab, where the log, the limit helper's restore files
 * and the licence live too). Load falls back to the defaults when the file is absent or unreadable
 * and always leaves the global profile first in Profiles, because the window copies Profiles[0]
 * and the controller falls back to the global profile. Save creates the folder and writes the
 * whole object. GameProfile holds one game's engine settings; its defaults match the fallbacks the
 * main window shows.
 */
using System.IO;
using System.Text.Json;

namespace FrameLab.UI;

/// <summary>
/// Настройки FrameLab: профили игр и общие параметры, файл settings.json в папке настроек.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Имя общего профиля, который действует для игр без своего профиля.</summary>
    private const string GlobalName = "Глобальный";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Папка настроек: %APPDATA%\FrameLab.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FrameLab");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>Профили игр; общий профиль всегда первый.</summary>
    public List<GameProfile> Profiles { get; set; } = new();
    public bool StartWithWindows { get; set; }
    /// <summary>Путь к exe, на который записана задача автозапуска; пусто, когда автозапуск выключен.</summary>
    public string StartupPath { get; set; } = "";
    /// <summary>Папка Lossless Scaling, указанная пользователем; null - искать в Steam.</summary>
    public string? LosslessFolder { get; set; }
    public bool ShowOsd { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public Hotkeys Hotkeys { get; set; } = new();
    /// <summary>Угол счётчика: top-left, top-right, bottom-left или bottom-right.</summary>
    public string OsdCorner { get; set; } = "top-left";
    /// <summary>Вид счётчика: full или compact.</summary>
    public string OsdView { get; set; } = "full";
    public OsdStyle OsdStyle { get; set; } = new();
    /// <summary>Последняя версия, о выходе которой уже сообщили.</summary>
    public string UpdateNotified { get; set; } = "";

    /// <summary>
    /// Reads settings.json; a missing or unreadable file gives the defaults. The global profile is
    /// added when absent and moved to the front when it is elsewhere.
    /// </summary>
    public static AppSettings Load()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(FilePath))
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions);
        }
        catch (Exception ex)
        {
            LosslessEngine.Log("настройки не прочитаны, взяты исходные: " + ex.Message);
        }
        settings ??= new AppSettings();
        var global = settings.Profiles.FirstOrDefault(p => p.IsGlobal)
                     ?? new GameProfile { Name = GlobalName, IsGlobal = true };
        settings.Profiles.Remove(global);
        settings.Profiles.Insert(0, global);
        return settings;
    }

    /// <summary>Writes settings.json, creating the folder first.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }
}

/// <summary>Горячие клавиши в том виде, в каком их записывает окно: "Ctrl+Alt+S".</summary>
public sealed class Hotkeys
{
    /// <summary>Включить или выключить генерацию в активной игре.</summary>
    public string Toggle { get; set; } = "Ctrl+Alt+S";
    /// <summary>Скрыть или показать счётчик.</summary>
    public string Osd { get; set; } = "Ctrl+Alt+O";
}

/// <summary>Вид счётчика Lossless Scaling, записываемый в его config.ini.</summary>
public sealed class OsdStyle
{
    public double Scale { get; set; } = 1.0;
    public string Color { get; set; } = "#FFFFFF";
    public string Font { get; set; } = "Segoe UI";
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    /// <summary>Показывать и захваченные кадры, не только выведенные.</summary>
    public bool ShowCaptured { get; set; } = true;
}

/// <summary>
/// Профиль игры: exe (только имя файла) и настройки движка для неё.
/// </summary>
public sealed class GameProfile
{
    public string Name { get; set; } = "";
    /// <summary>Имя exe-файла игры без папки.</summary>
    public string Exe { get; set; } = "";
    /// <summary>Общий профиль для игр без своего; не удаляется и не включается сам.</summary>
    public bool IsGlobal { get; set; }
    public bool AutoStart { get; set; }
    public int Multiplier { get; set; } = 2;
    /// <summary>fixed или adaptive.</summary>
    public string LsfgMode { get; set; } = "fixed";
    /// <summary>Цель адаптивного режима; 0 - частота экрана.</summary>
    public int TargetFps { get; set; }
    /// <summary>Ограничение кадров игры; 0 - без ограничения.</summary>
    public int FpsLimit { get; set; }
    /// <summary>Доля от 0.25 до 1.</summary>
    public double FlowScale { get; set; } = 1.0;
    /// <summary>Доля; 0.5 - родное значение.</summary>
    public double UiThreshold { get; set; } = 0.5;
    public bool UiDebug { get; set; }
    public bool Performance { get; set; }
    /// <summary>off, stable, vsync1, vsync2 или vsync3.</summary>
    public string SyncMode { get; set; } = "off";
    /// <summary>dxgi или wgc.</summary>
    public string CaptureApi { get; set; } = "wgc";
    public bool GsyncSupport { get; set; }
    public bool HdrSupport { get; set; }
    public bool ClipCursor { get; set; }
    public bool CursorSpeed { get; set; }
    public bool HideCursor { get; set; }
    public bool ScaleCursor { get; set; }
    /// <summary>Приоритет видеокарты: auto, high или realtime.</summary>
    public string Priority { get; set; } = "auto";
    /// <summary>Очередь кадров, 0–2.</summary>
    public int QueueTarget { get; set; } = 1;
    /// <summary>Максимальная задержка кадров, 1–10.</summary>
    public int MaxLatency { get; set; } = 1;

    /// <summary>Copies every setting of <paramref name="other"/> except the name, exe and auto-start.</summary>
    public void CopySettingsFrom(GameProfile other)
    {
        Multiplier = other.Multiplier;
        LsfgMode = other.LsfgMode;
        TargetFps = other.TargetFps;
        FpsLimit = other.FpsLimit;
        FlowScale = other.FlowScale;
        UiThreshold = other.UiThreshold;
        UiDebug = other.UiDebug;
        Performance = other.Performance;
        SyncMode = other.SyncMode;
        CaptureApi = other.CaptureApi;
        GsyncSupport = other.GsyncSupport;
        HdrSupport = other.HdrSupport;
        ClipCursor = other.ClipCursor;
        CursorSpeed = other.CursorSpeed;
        HideCursor = other.HideCursor;
        ScaleCursor = other.ScaleCursor;
        Priority = other.Priority;
        QueueTarget = other.QueueTarget;
        MaxLatency = other.MaxLatency;
    }

    /// <summary>Puts the settings back to their defaults; the name, exe and auto-start stay.</summary>
    public void ResetSettings() => CopySettingsFrom(new GameProfile());
}

/// <summary>
/// Снимок состояния движка для окна; new EngineStatus() - движок не запущен.
/// </summary>
public sealed class EngineStatus
{
    public bool Running { get; set; }
    /// <summary>Сессия с игрой идёт.</summary>
    public bool Active { get; set; }
    public string Exe { get; set; } = "";
    public string Profile { get; set; } = "";
    /// <summary>Приоритет видеокарты процесса, словом.</summary>
    public string Priority { get; set; } = "";
    public int Multiplier { get; set; }
    /// <summary>Кадры игры в секунду; −1 - неизвестно.</summary>
    public double GameFps { get; set; }
    public double OutputFps { get; set; }
    public string SyncMode { get; set; } = "";
    public string Error { get; set; } = "";
    public int InputWidth { get; set; }
    public int InputHeight { get; set; }
    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
    public bool Paused { get; set; }
    /// <summary>Удерживаемое ограничение кадров; 0 - нет.</summary>
    public int FpsLimit { get; set; }
    /// <summary>Последние слова помощника ограничения.</summary>
    public string LimitState { get; set; } = "";
    public string LsfgMode { get; set; } = "";
    public int TargetFps { get; set; }
}
