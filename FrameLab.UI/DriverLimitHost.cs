/*
 * Holds the game's frame limit through the helper limit\FrameLabLimit.exe, which sets it in the
 * graphics driver. The helper is started with the settings folder, the game's exe and the limit;
 * it saves the driver's old value in driver_restore.txt (nvidia_restore.txt on the NVIDIA path)
 * in that folder, sets the limit, answers one line and keeps running while it holds the limit.
 * Closing its standard input releases the limit: the helper gives the old value back, deletes the
 * restore file, answers one more line and exits. A restore file left over means a crash, and
 * RestoreAfterCrash starts the helper with --restore to give it back. Each answer line reads
 * "ok <text>" or "fail <text>"; the text becomes State. Started with no arguments the helper
 * prints what it found and exits.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace FrameLab.UI;

/// <summary>
/// Ограничение кадров игры через драйвер видеокарты: его задаёт помощник FrameLabLimit.exe,
/// он работает, пока ограничение действует, и возвращает прежнее значение при снятии.
/// </summary>
public sealed class DriverLimitHost : IDisposable
{
    /// <summary>Файлы, где помощник хранит прежние значения, пока ограничение действует.</summary>
    private static readonly string[] RestoreFiles = { "driver_restore.txt", "nvidia_restore.txt" };

    /// <summary>Помощник ограничения: limit\FrameLabLimit.exe рядом с программой.</summary>
    public static string EnginePath => Path.Combine(AppContext.BaseDirectory, "limit", "FrameLabLimit.exe");

    /// <summary>The helper holding the current limit; null while none is held.</summary>
    private Process? _helper;
    private string _exe = "";

    /// <summary>Действующее ограничение кадров; 0 — ограничения нет.</summary>
    public int Fps { get; private set; }

    /// <summary>Последние слова помощника: что задано, что возвращено или почему не вышло.</summary>
    public string State { get; private set; } = "";

    /// <summary>
    /// Ограничить кадры игры exe до fps; 0 и меньше снимает ограничение. То же ограничение
    /// для той же игры ничего не меняет.
    /// </summary>
    public void Apply(int fps, string exe)
    {
        if (fps <= 0)
        {
            Release();
            return;
        }
        if (_helper != null && fps == Fps && exe.Equals(_exe, StringComparison.OrdinalIgnoreCase)) return;
        Release();
        if (!File.Exists(EnginePath))
        {
            State = "Не найден помощник ограничения: " + EnginePath;
            return;
        }
        try
        {
            var helper = Launch(AppSettings.Folder, exe, fps.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var (ok, text) = Answer(helper);
            State = text;
            if (ok)
            {
                _helper = helper;
                _exe = exe;
                Fps = fps;
            }
            else
            {
                helper.WaitForExit(5000);
                helper.Dispose();
            }
        }
        catch (Exception ex)
        {
            State = "Помощник ограничения не запустился: " + ex.Message;
        }
        LosslessEngine.Log("ограничение кадров: " + State);
    }

    /// <summary>Снять ограничение: помощник возвращает прежнее значение и завершается.</summary>
    public void Release()
    {
        if (_helper == null) return;
        var helper = _helper;
        _helper = null;
        _exe = "";
        Fps = 0;
        try
        {
            // A closed standard input is the helper's signal to give the old value back.
            helper.StandardInput.Close();
            State = Answer(helper).Text;
            helper.WaitForExit(5000);
        }
        catch (Exception ex)
        {
            State = "Ограничение не снято: " + ex.Message;
        }
        helper.Dispose();
        LosslessEngine.Log("ограничение кадров: " + State);
    }

    /// <summary>
    /// Вернуть то, что помощник не успел вернуть, когда программа или он сам упали:
    /// файл с прежними значениями остался в папке настроек.
    /// </summary>
    public static void RestoreAfterCrash()
    {
        if (!RestoreFiles.Any(name => File.Exists(Path.Combine(AppSettings.Folder, name)))) return;
        try
        {
            using var helper = Launch(AppSettings.Folder, "--restore");
            helper.StandardInput.Close();
            var text = Answer(helper).Text;
            helper.WaitForExit(5000);
            LosslessEngine.Log("ограничение кадров после сбоя: " + text);
        }
        catch (Exception ex)
        {
            LosslessEngine.Log("ограничение кадров после сбоя не возвращено: " + ex.Message);
        }
    }

    public void Dispose() => Release();

    private static Process Launch(params string[] arguments)
    {
        var info = new ProcessStartInfo(EnginePath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        return Process.Start(info)!;
    }

    /// <summary>
    /// One answer line of the helper: "ok …" is success, anything else a failure; the text without
    /// the prefix is what the user sees.
    /// </summary>
    private static (bool Ok, string Text) Answer(Process helper)
    {
        var line = helper.StandardOutput.ReadLine()?.Trim();
        if (string.IsNullOrEmpty(line)) return (false, "Помощник ограничения завершился без ответа");
        if (line.StartsWith("ok ", StringComparison.Ordinal)) return (true, line[3..]);
        return (false, line.StartsWith("fail ", StringComparison.Ordinal) ? line[5..] : line);
    }
}
