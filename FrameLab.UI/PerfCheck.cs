/*
 * --perf-check <report>: how much processor time the main window's decorative motion costs. The
 * window is shown off-screen with the saved settings, as the snapshot preview does, and steps
 * through the motion states: still, the start button's shine, the running engine with the blinking
 * dot, the turning ring and the pulsing glow, a drag that pauses the blink, and then each animation
 * taken away in turn. Every step runs for a few seconds on the dispatcher while the process's
 * processor time is measured; a line per step goes to the report, and the application shuts down.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;

namespace FrameLab.UI;

/// <summary>
/// Замер нагрузки от анимации главного окна: строка отчёта на каждое состояние.
/// </summary>
internal static class PerfCheck
{
    private static readonly TimeSpan Step = TimeSpan.FromSeconds(3);

    public static async void Run(App app, string path)
    {
        var report = new StringBuilder();
        try
        {
            var window = new MainWindow(AppSettings.Load())
            {
                ExitRequested = true, ShowInTaskbar = false, ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000,
                PreviewOnly = true,
            };
            window.Show();
            // Each step sets up a state on top of the previous one.
            var steps = new (string Name, Action Enter)[]
            {
                ("покой, движок остановлен", () => { window.ShowPreviewState("stopped"); window.SetLivelyForCheck(false); }),
                ("блик кнопки запуска", () => window.SetLivelyForCheck(true)),
                ("без блика", () => window.StopAnimationForCheck("shine")),
                ("движок работает: мигание, вращение, пульс", () => window.ShowPreviewState("active")),
                ("окно перетаскивают", () => window.SetDraggingForCheck(true)),
                ("без мигания", () => { window.SetDraggingForCheck(false); window.StopAnimationForCheck("blink"); }),
                ("без вращения", () => window.StopAnimationForCheck("spin")),
                ("без пульса", () => window.StopAnimationForCheck("pulse")),
                ("покой, движок работает", () => window.SetLivelyForCheck(false)),
            };
            using var process = Process.GetCurrentProcess();
            foreach (var (name, enter) in steps)
            {
                enter();
                process.Refresh();
                var before = process.TotalProcessorTime;
                await Task.Delay(Step);
                process.Refresh();
                var used = process.TotalProcessorTime - before;
                report.AppendLine($"{name}: {used.TotalMilliseconds:0} мс процессора за {Step.TotalSeconds:0} с " +
                                  $"({used.TotalMilliseconds / Step.TotalMilliseconds * 100:0.0} %)");
            }
            window.Close();
        }
        catch (Exception ex)
        {
            report.AppendLine("ошибка: " + ex.Message);
        }
        File.WriteAllText(path, report.ToString(), new UTF8Encoding(false));
        app.Shutdown();
    }
}
