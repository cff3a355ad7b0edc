/*
 * The scheduled task "FrameLab" that starts this exe with --tray at logon, with highest
 * privileges, so the elevated program starts without a prompt. It is created, deleted and queried
 * through schtasks.exe; a failure, including schtasks not running at all, comes back as its text.
 * The Setup's Installer.TaskExists queries the same task.
 */
using System.Diagnostics;
using System.IO;

namespace FrameLab.UI;

/// <summary>
/// Запуск FrameLab вместе с Windows: задача планировщика FrameLab при входе в систему.
/// </summary>
public static class StartupTask
{
    private const string TaskName = "FrameLab";

    /// <summary>Путь к этой программе, его запускает задача.</summary>
    public static string ExePath => Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "FrameLab.UI.exe");

    /// <summary>Задача автозапуска есть в планировщике.</summary>
    public static bool IsEnabled() => Schtasks("/Query", "/TN", TaskName) == null;

    /// <summary>Создать или убрать задачу автозапуска. Вернёт текст ошибки или null.</summary>
    public static string? SetEnabled(bool enabled) => enabled
        ? Schtasks("/Create", "/TN", TaskName, "/TR", $"\"{ExePath}\" --tray", "/SC", "ONLOGON", "/RL", "HIGHEST", "/F")
        : Schtasks("/Delete", "/TN", TaskName, "/F");

    /// <summary>
    /// Задача записана на эту программу: пути сравниваются как в Windows, без учёта регистра.
    /// </summary>
    public static bool IsCurrent(string storedPath)
    {
        try
        {
            return string.Equals(Path.GetFullPath(storedPath).TrimEnd('\\'), Path.GetFullPath(ExePath).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // An empty or malformed stored path is not this exe.
            return false;
        }
    }

    /// <summary>
    /// Runs schtasks.exe and returns null on exit code 0, otherwise what it printed or why it did
    /// not run.
    /// </summary>
    private static string? Schtasks(params string[] arguments)
    {
        try
        {
            var info = new ProcessStartInfo("schtasks.exe")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var argument in arguments)
                info.ArgumentList.Add(argument);
            using var process = Process.Start(info)!;
            // Both streams are drained so schtasks does not stall on a full pipe.
            var output = process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            if (!process.WaitForExit(10_000)) return "Планировщик заданий не ответил";
            if (process.ExitCode == 0) return null;
            return error.Trim() != "" ? error : output.Trim() != "" ? output : "schtasks: код " + process.ExitCode;
        }
        catch (Exception ex)
        {
            return "Не удалось запустить планировщик заданий: " + ex.Message;
        }
    }
}
