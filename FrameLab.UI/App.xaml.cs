/*
 * Runs the tray application and also serves as a set of command-line tools that render snapshots
 * or check the engine and then quit. OnStartup tests the switches in a fixed order, and the first
 * one that has its required values runs and returns; otherwise normal startup takes a
 * single-instance lock, loads settings, prepares Lossless Scaling, loads the licence, builds the
 * main window and tray icon, and then starts the engine or asks for a key. Hourly licence checks
 * and six-hourly update checks run on dispatcher timers. The flag _exiting is shared by every
 * path: it stops the show listener, late async results and repeated exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using WpfApp = System.Windows.Application;

namespace FrameLab.UI;

/// <summary>
/// Приложение живёт в трее: иконка у часов возвращает окно.
/// Запустить вторую копию нельзя - она лишь будит уже запущенную.
/// </summary>
public partial class App : WpfApp
{
    /// <summary>
    /// Both names live in the per-session Local namespace, so the single-instance rule applies
    /// within one logon session.
    /// </summary>
    private const string InstanceMutexName = @"Local\FrameLabUI";
    private const string ShowEventName = @"Local\FrameLabUIShow";

    /// <summary>
    /// Created with initial ownership and held for the life of the process, so later launches see
    /// that the name is taken.
    /// </summary>
    private System.Threading.Mutex? _instanceMutex;
    private EventWaitHandle? _showEvent;
    private Thread? _showListener;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private System.Windows.Forms.ToolStripMenuItem? _updateMenuItem;
    /// <summary>
    /// Address opened when the most recent balloon is clicked; null makes the click show the window
    /// instead, and each new balloon replaces it.
    /// </summary>
    private string? _balloonUrl;
    private MainWindow? _window;
    private AppSettings? _settings;
    /// <summary>
    /// Null means Lossless Scaling was prepared; otherwise it holds the message StartEngine shows
    /// in place of starting the engine.
    /// </summary>
    private string? _installError;
    private Licensing.LicenseManager? _license;
    private ActivationWindow? _activation;
    /// <summary>
    /// Once set, it stays set; ExitApplication returns early, and async checks that finish after
    /// exit do nothing.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Stops a second online refresh from starting while one is still awaited, for example when a
    /// timer tick arrives during a slow request.
    /// </summary>
    private bool _checkingLicense;
    /// <summary>
    /// Day of the last low-days warning; its default value never equals today, so the first warning
    /// always shows.
    /// </summary>
    private DateTime _warnedOn;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var osdArg = Array.FindIndex(e.Args, arg => string.Equals(arg, "--osd-preview",
            StringComparison.OrdinalIgnoreCase));
        // The switch needs four values after it; with fewer, this branch is skipped and later
        // switches or normal startup take over.
        if (osdArg >= 0 && osdArg + 4 < e.Args.Length)
        {
            var ok = OsdOverlay.Preview(e.Args[osdArg + 1], e.Args[osdArg + 2], e.Args[osdArg + 3],
                e.Args[osdArg + 4] == "compact");
            // Exit code 1 when the overlay preview reports failure, so scripts can detect it.
            Shutdown(ok ? 0 : 1);
            return;
        }

        var previewActivation = Array.FindIndex(e.Args, arg => string.Equals(arg,
            "--preview-activation", StringComparison.OrdinalIgnoreCase));
        if (previewActivation >= 0 && previewActivation + 1 < e.Args.Length)
        {
            // Marked as exiting so that nothing else acts during the snapshot run, and motion is
            // frozen so the picture is stable.
            _exiting = true;
            Motion.Still = true;
            var license = new Licensing.LicenseManager(AppSettings.Folder, Licensing.Fingerprint.Compute(),
                new Licensing.LicenseClient("https://store.example/api/framelab/activate",
                    Licensing.UpdateCheck.Current.ToString(3)), null, LosslessEngine.Log);
            // Placed far off-screen and kept out of the taskbar so it can lay out and render
            // without being seen.
            var window = new ActivationWindow(license)
            {
                ShowInTaskbar = false, ShowActivated = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000, Top = -20000,
            };
            window.Show();
            var target = e.Args[previewActivation + 1];
            var sampleKey = previewActivation + 2 < e.Args.Length ? e.Args[previewActivation + 2] : null;
            var exitCode = 0;
            // Loaded priority runs after layout, so ActualWidth, ActualHeight and text positions
            // are already measured.
            window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (sampleKey != null)
                {
                    window.KeyBox.Text = sampleKey;
                    window.UpdateLayout();
                    var keyOffset = window.KeyBox.GetRectFromCharacterIndex(0).Left;
                    var hintOffset = window.KeyHint.Margin.Left;
                    // The key text is aligned when its first character starts within 1.5 px of the
                    // hint's left margin; for example, 12.0 and 13.2 pass and 12.0 and 14.0 fail
                    // with exit code 1.
                    var aligned = Math.Abs(keyOffset - hintOffset) <= 1.5;
                    exitCode = aligned ? 0 : 1;
                    System.IO.File.WriteAllText(target + ".txt", $"ключ с {keyOffset:0.0} px, " +
                        $"подсказка с {hintOffset:0.0} px - " + (aligned ? "совпадают" : "РАСХОДЯТСЯ") + Environment.NewLine);
                }
                // Rendered at 96 DPI, one pixel per device-independent unit, so a 420-by-300
                // window gives a 420-by-300 PNG.
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)Math.Round(window.ActualWidth), (int)Math.Round(window.ActualHeight),
                    96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(window);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using var stream = System.IO.File.Create(target);
                encoder.Save(stream);
                Shutdown(exitCode);
            });
            return;
        }

        var toastArg = Array.FindIndex(e.Args, arg => string.Equals(arg, "--toast-preview",
            StringComparison.OrdinalIgnoreCase));
        // Needs two values after the switch and a variant number third; any variant other than 2
        // to 5 uses the default text.
        if (toastArg >= 0 && toastArg + 3 < e.Args.Length)
        {
            var (toastTitle, toastText) = e.Args[toastArg + 3] switch
            {
                "2" => ("Настройки применены", "Lossless Scaling · LSFG \u00023\u0003 · \u0002X3\u0003 · профиль \u0001«The Witcher 3»\u0003"),
                "3" => ("Счётчик показан", ""),
                "4" => ("Счётчик скрыт", "\u0004Ctrl+Alt+O\u0003 — показать снова"),
                "5" => ("FrameLab запущен", "без генерации · \u0002X1\u0003 · лимит \u0002120\u0003 · профиль \u0001«HITMAN 3»\u0003"),
                _ => ("FrameLab запущен", "Lossless Scaling · LSFG \u00023\u0003 · \u0002X2\u0003 · без разрывов · лимит \u0002120\u0003 · профиль \u0001«HITMAN 3»\u0003"),
            };
            ToastWindow.RenderPreview(toastTitle, toastText, e.Args[toastArg + 1], e.Args[toastArg + 2]);
            Shutdown();
            return;
        }

        var gpuCheckArg = Array.FindIndex(e.Args, arg => string.Equals(arg, "--gpu-check",
            StringComparison.OrdinalIgnoreCase));
        if (gpuCheckArg >= 0 && gpuCheckArg + 1 < e.Args.Length)
        {
            GpuMonitor.Check(e.Args[gpuCheckArg + 1]);
            Shutdown();
            return;
        }

        var perfCheckArg = Array.FindIndex(e.Args, arg => string.Equals(arg, "--perf-check",
            StringComparison.OrdinalIgnoreCase));
        if (perfCheckArg >= 0 && perfCheckArg + 1 < e.Args.Length)
        {
            // The perf check is handed the application and returns without calling Shutdown here.
            _exiting = true;
            PerfCheck.Run(this, e.Args[perfCheckArg + 1]);
            return;
        }

        var previewArg = Array.FindIndex(e.Args, arg => string.Equals(arg, "--preview",
            StringComparison.OrdinalIgnoreCase));
        if (previewArg >= 0 && previewArg + 1 < e.Args.Length)
        {
            var profileArg = Array.FindIndex(e.Args, arg => string.Equals(arg,
                "--preview-profile", StringComparison.OrdinalIgnoreCase));
            // Falls back to 0 when the profile switch or its number is missing or is not an
            // integer.
            var profileIndex = profileArg >= 0 && profileArg + 1 < e.Args.Length
                && int.TryParse(e.Args[profileArg + 1], out var parsedIndex)
                    ? parsedIndex : 0;
            var fullHeight = e.Args.Any(arg => string.Equals(arg, "--preview-full",
                StringComparison.OrdinalIgnoreCase));
            RenderPreview(e.Args[previewArg + 1], profileIndex, fullHeight);
            return;
        }

        var checkArg = Array.FindIndex(e.Args, arg => string.Equals(arg, "--check-engine",
            StringComparison.OrdinalIgnoreCase));
        if (checkArg >= 0 && checkArg + 1 < e.Args.Length)
        {
            RunEngineCheck(e.Args[checkArg + 1]);
            Shutdown();
            return;
        }

        // Уборка: снимаем задачу автозапуска и возвращаем то, что оставил
        // помощник ограничения.
        if (e.Args.Any(arg => string.Equals(arg, "--cleanup", StringComparison.OrdinalIgnoreCase)))
        {
            var failure = StartupTask.SetEnabled(false);
            if (failure != null)
                LosslessEngine.Log("уборка: задачу автозапуска убрать не удалось: " + failure.Trim());
            DriverLimitHost.RestoreAfterCrash();
            Shutdown();
            return;
        }

        // firstInstance is false when another process in this session already holds the name.
        _instanceMutex = new System.Threading.Mutex(true, InstanceMutexName, out var firstInstance);
        if (!firstInstance)
        {
            // Вторая копия ничего не поднимает: она лишь будит окно уже
            // запущенной копии.
            try
            {
                // Throws when the running copy has not created the event yet, which the catch
                // below absorbs.
                using var runningInstance = EventWaitHandle.OpenExisting(ShowEventName);
                runningInstance.Set();
            }
            catch (Exception)
            {
                // Событие ещё не заведено - будить некого.
            }
            Shutdown();
            return;
        }

        // Первая копия слушает событие: вторая его взводит, а показ окна
        // переводится в диспетчер - он один держит WPF-объекты.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        _showListener = new Thread(() =>
        {
            // The loop ends when ExitApplication sets _exiting and then sets the event; the thread
            // is a background thread, so it never keeps the process alive.
            while (_showEvent.WaitOne() && !_exiting)
                Dispatcher.BeginInvoke(ShowWindow);
        }) { IsBackground = true };
        _showListener.Start();

        var settings = AppSettings.Load();
        // Taken from the real scheduled task and not from the saved file, so changes made outside
        // the program are picked up.
        settings.StartWithWindows = StartupTask.IsEnabled();
        if (settings.StartWithWindows && !StartupTask.IsCurrent(settings.StartupPath))
        {
            // Файл программы сменил место, а задача указывает на старое -
            // перерегистрируем её на новый путь.
            var failure = StartupTask.SetEnabled(true);
            if (failure == null)
                settings.StartupPath = StartupTask.ExePath;
            else
                LosslessEngine.Log("автозапуск: задачу не удалось перенести на " + StartupTask.ExePath + ": " + failure.Trim());
        }
        // Saved on every start so that the corrected StartWithWindows and StartupPath values
        // persist.
        settings.Save();
        _settings = settings;
        _installError = LosslessInstall.Prepare(settings.LosslessFolder);

        _license = new Licensing.LicenseManager(AppSettings.Folder, Licensing.Fingerprint.Compute(),
            new Licensing.LicenseClient("https://store.example/api/framelab/activate",
                Licensing.UpdateCheck.Current.ToString(3)), null, LosslessEngine.Log);
        // The licence must be loaded before the main window exists, because IsActive below decides
        // between the engine and the key prompt.
        _license.Load();
        LosslessEngine.Log("лицензия: " + _license.State + (_license.Current != null
            ? " " + Licensing.LicenseCore.ShortKey(_license.Current.Key) : ""));

        _window = new MainWindow(settings);

        CreateTrayIcon();

        var startInTray = e.Args.Any(arg => string.Equals(arg, "--tray",
            StringComparison.OrdinalIgnoreCase));
        // With --tray the engine starts but the window stays hidden.
        if (_license.IsActive)
            StartEngine(!startInTray);
        else
            ShowActivation();
        // Started after the first decision so the immediate check inside WatchLicense only handles
        // changes since Load.
        WatchLicense();
        WatchUpdates();
    }

    private void StartEngine(bool showWindow)
    {
        if (_installError == null)
            _window!.StartLossless();
        else
            _window!.SetEngineError(_installError);
        if (showWindow)
            ShowWindow();
    }

    /// <summary>
    /// Static access through Application.Current; it gives false when the current application is
    /// not this class or no licence manager exists yet.
    /// </summary>
    internal static bool LicenseActive =>
        (WpfApp.Current as App)?._license?.IsActive ?? false;

    internal static string LicenseShortKey =>
        (WpfApp.Current as App)?._license?.Current is { } current
            ? Licensing.LicenseCore.ShortKey(current.Key) : "";

    private void ShowActivation()
    {
        // One prompt window is reused; its Closed handler clears the field so the next call builds
        // a fresh one.
        if (_activation == null)
        {
            _activation = new ActivationWindow(_license!);
            _activation.KeyAccepted += OnActivated;
            // Закрыли окно ввода без ключа - выходим из программы. Иначе
            // приложение осталось бы жить одной иконкой в трее: без лицензии
            // настройки открываются только отсюда.
            _activation.Closed += (_, _) =>
            {
                _activation = null;
                if (_license?.IsActive != true)
                    ExitApplication();
            };
        }
        _activation.Refresh();
        _activation.Show();
        // Show alone does not restore a minimised window, so the state is reset before Activate
        // brings it forward.
        if (_activation.WindowState == WindowState.Minimized)
            _activation.WindowState = WindowState.Normal;
        _activation.Activate();
    }

    private void OnActivated()
    {
        LosslessEngine.Log("лицензия активна: " + LicenseShortKey);
        // The licence is active by now, so the Closed handler above does not exit the program.
        _activation?.CloseQuietly();
        StartEngine(true);
        ShowBalloon("FrameLab активирован", "Спасибо за покупку!");
    }

    /// <summary>
    /// Лицензия перестала действовать: останавливаем движок, прячем окно
    /// и просим ключ.
    /// </summary>
    private void LoseLicense()
    {
        _window?.StopLossless();
        _window?.Hide();
        ShowActivation();
    }

    private void WatchLicense()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        timer.Tick += (_, _) => CheckLicense();
        timer.Start();
        // Runs once at once and then on each hourly tick.
        CheckLicense();
    }

    /// <summary>
    /// async void, so exceptions outside the try would reach the dispatcher; the refresh step that
    /// can fail is wrapped.
    /// </summary>
    private async void CheckLicense()
    {
        if (_license == null || _exiting)
            return;
        // Captured before Evaluate so that a switch from active to inactive in this call can be
        // detected below.
        var wasActive = _license.IsActive;
        _license.Evaluate();
        _license.Touch();
        // Local Evaluate and Touch run on every tick; the online refresh runs only when the
        // manager reports it is due.
        if (!_checkingLicense && _license.RefreshDue)
        {
            _checkingLicense = true;
            try
            {
                var result = await _license.RefreshAsync();
                // Перепроверка не удалась, а срок без неё подходит к концу -
                // предупреждаем, но не чаще раза в день.
                if (result is { Ok: false } && _license.IsActive && _license.DaysLeft <= 7
                    && _warnedOn != DateTime.Today)
                {
                    _warnedOn = DateTime.Today;
                    ShowBalloon("FrameLab нужен интернет",
                        "Ключ давно не проверялся. Без проверки программа проработает ещё " +
                        Days(_license.DaysLeft) + ".");
                }
            }
            catch (Exception ex)
            {
                LosslessEngine.Log("лицензия: сбой перепроверки - " + ex.Message);
            }
            finally
            {
                _checkingLicense = false;
            }
        }
        // Checked again because the application may have exited while the refresh was awaited.
        if (_exiting)
            return;
        if (_license.IsActive)
        {
            // Ключ снова действует, пока окно ввода висело - убираем его.
            if (_activation != null)
            {
                _activation.CloseQuietly();
                StartEngine(true);
            }
        }
        else if (wasActive || _activation != null)
        {
            LoseLicense();
        }
    }

    /// <summary>
    /// Chooses the Russian plural by the last digits: 1 gives one form, 21 gives the same form, 11
    /// gives the third form, 3 and 24 give the second, and 12 and 15 give the third.
    /// </summary>
    private static string Days(int n) => n == 0 ? "меньше суток"
        : n + " " + ((n % 10) switch { 1 when n % 100 != 11 => "день", 2 or 3 or 4 when n % 100 < 10 || n % 100 >= 20 => "дня", _ => "дней" });

    private void WatchUpdates()
    {
        // Не сразу после старта.
        var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // One-shot timer: it stops itself on the first tick so the 30-second delay applies once.
        first.Tick += (_, _) => { first.Stop(); CheckUpdate(); };
        first.Start();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        timer.Tick += (_, _) => CheckUpdate();
        timer.Start();
    }

    private async void CheckUpdate()
    {
        var info = await Licensing.UpdateCheck.FetchAsync("https://store.example/api/framelab/latest");
        // Null covers both a failed fetch and no result; _exiting is rechecked because the fetch
        // is awaited.
        if (info == null || _exiting)
            return;
        var version = info.Version.ToString(3);
        LosslessEngine.Log("обновление: на сайте версия " + version);
        _window?.ShowUpdate(info);
        // The tray item stays hidden until the first successful fetch, and its Tag carries the
        // download address to the click handler.
        if (_updateMenuItem != null)
        {
            _updateMenuItem.Text = "Скачать FrameLab " + version;
            _updateMenuItem.Tag = info.Url;
            _updateMenuItem.Visible = true;
        }
        // Свёрнутая программа не покажет, что вышло обновление.
        if (_settings is { UpdateNotified: var seen } && seen != version)
        {
            _settings.UpdateNotified = version;
            _settings.Save();
            ShowBalloon("Вышла новая версия FrameLab " + version,
                "Нажмите, чтобы открыть страницу загрузки. Ключ подойдёт тот же.", info.Url);
        }
    }

    private void ShowBalloon(string title, string text, string? url = null)
    {
        if (_trayIcon == null)
            return;
        // Stored before showing so that a click on this balloon opens this address.
        _balloonUrl = url;
        _trayIcon.ShowBalloonTip(10000, title, text, System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>Снимок окна для правки макета без живого движка.</summary>
    private void RenderPreview(string path, int profileIndex = 0, bool fullHeight = false)
    {
        // Marked as exiting so that the preview run never behaves as the live tray application.
        _exiting = true;
        Motion.Still = true;
        var settings = AppSettings.Load();
        settings.StartWithWindows = StartupTask.IsEnabled();
        // Ключ --preview-no-ls снимает окно без подготовки Lossless Scaling.
        if (!Environment.GetCommandLineArgs().Any(arg => string.Equals(arg,
            "--preview-no-ls", StringComparison.OrdinalIgnoreCase)))
            LosslessInstall.Prepare(settings.LosslessFolder);
        // Covers are resolved for every profile's executable before the window is built, so
        // profile images can appear in the snapshot.
        SteamCovers.Resolve(settings.Profiles.Select(p => p.Exe));
        var args = Environment.GetCommandLineArgs();
        // This switch is an exact, case-sensitive match without dashes, unlike the other switches.
        if (args.Any(arg => arg == "osd=1"))
            settings.ShowOsd = true;
        // Returns the argument that many positions after the named switch, or null when the switch
        // or that position is missing.
        string? Arg(string name, int offset = 1)
        {
            var i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + offset < args.Length ? args[i + offset] : null;
        }
        // Профиль для снимка можно выбрать по имени.
        var previewName = Arg("--preview-name");
        var previewProfile = previewName != null
            ? settings.Profiles.FirstOrDefault(p => p.Name == previewName) : null;
        if (previewProfile != null)
        {
            // Поля выбранного профиля можно переопределить из командной строки.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (!string.Equals(args[i], "--preview-set", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Each value must be exactly field=value; with no '=' or more than one, it is
                // ignored, and unknown field names are ignored too.
                var pair = args[i + 1].Split('=');
                if (pair is not [var field, var value])
                    continue;
                switch (field)
                {
                    case "autostart":
                        previewProfile.AutoStart = value == "1";
                        break;
                    case "lsfg":
                        previewProfile.LsfgMode = value;
                        break;
                    case "mult":
                        // For example, "mult=3" sets the multiplier to 3, parsed with the
                        // invariant culture so the result does not depend on the system locale.
                        previewProfile.Multiplier = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "fpslimit":
                        previewProfile.FpsLimit = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                }
            }
        }
        // PreviewOnly and ExitRequested are set at construction so that the window knows from the
        // start it is only for a snapshot.
        var window = new MainWindow(settings)
        {
            ExitRequested = true, ShowInTaskbar = false, ShowActivated = false,
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000,
            PreviewOnly = true,
        };
        if (fullHeight)
        {
            // Removes WPF's own height cap; the window hook handles the cap from the operating
            // system.
            window.MaxHeight = double.PositiveInfinity;
            // Снимаем предел высоты, который Windows ставит по размеру монитора.
            window.SourceInitialized += (_, _) =>
                System.Windows.Interop.HwndSource.FromHwnd(
                    new System.Windows.Interop.WindowInteropHelper(window).Handle)
                    ?.AddHook(PreviewSizeHook);
        }
        // Вкладка выбирается до показа окна.
        var previewTabIndex = Array.FindIndex(args, arg => string.Equals(arg, "--preview-tab",
            StringComparison.OrdinalIgnoreCase));
        if (previewTabIndex >= 0 && previewTabIndex + 1 < args.Length
            && int.TryParse(args[previewTabIndex + 1], out var previewTab))
            new[] { window.TabGeneration, window.TabSmooth, window.TabCapture, window.TabCursor, window.TabSystem }
                // Out-of-range numbers are clamped: 7 picks the last tab and -2 picks the first.
                [Math.Clamp(previewTab, 0, 4)].IsChecked = true;
        window.Show();
        if (previewProfile != null)
        {
            // A profile chosen by name wins over the numeric index; index 0 is never applied,
            // leaving the window's own default selection.
            window.ProfileList.SelectedItem = previewProfile;
        }
        else if (profileIndex > 0 && profileIndex < window.ProfileList.Items.Count)
        {
            window.ProfileList.SelectedIndex = profileIndex;
        }
        var previewStateIndex = Array.FindIndex(args, arg => string.Equals(arg, "--preview-state",
            StringComparison.OrdinalIgnoreCase));
        if (previewStateIndex >= 0 && previewStateIndex + 1 < args.Length)
        {
            // Both values follow one switch, for example "--preview-fps 60 144" gives 60 and 144;
            // a missing value, or another switch in its place, becomes -1.
            var fps = double.TryParse(Arg("--preview-fps"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : -1;
            var fps2 = double.TryParse(Arg("--preview-fps", 2), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var f2) ? f2 : -1;
            window.ShowPreviewState(args[previewStateIndex + 1], fps, fps2);
        }
        else if (args.Any(arg => string.Equals(arg, "--preview-demo", StringComparison.OrdinalIgnoreCase)))
        {
            window.ShowPreviewState("active");
        }
        if (fullHeight)
        {
            // Сколько вкладка не вмещается, выясняется промером, и окно
            // растягивается ровно на эту величину.
            window.UpdateLayout();
            var overflow = 0d;
            // The largest hidden height of any scroll area decides the growth: an extent of 1200
            // in a viewport of 900 adds 300 plus 4 units of margin.
            foreach (var scroll in Descendants<System.Windows.Controls.ScrollViewer>(window))
                overflow = Math.Max(overflow, scroll.ExtentHeight - scroll.ViewportHeight);
            if (overflow > 0)
            {
                window.Height += overflow + 4;
                window.UpdateLayout();
            }
        }
        var scaleIndex = Array.FindIndex(args, arg => string.Equals(arg, "--preview-scale",
            StringComparison.OrdinalIgnoreCase));
        // Accepted only from 1 to 4 with an invariant decimal point; anything else or a missing
        // value gives 1.
        var scale = scaleIndex >= 0 && scaleIndex + 1 < args.Length
            && double.TryParse(args[scaleIndex + 1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsedScale)
            && parsedScale is >= 1 and <= 4 ? parsedScale : 1;
        // Снимок делается, когда окно уже разложено.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // Pixel size and DPI are scaled together: at scale 2, an 800-by-600 window becomes
            // 1600-by-1200 pixels at 192 DPI, drawn larger and not cropped.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)Math.Round(window.ActualWidth * scale), (int)Math.Round(window.ActualHeight * scale),
                96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(window);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (var stream = System.IO.File.Create(path))
                encoder.Save(stream);
            // Координаты элементов пишутся в файл, если их просили.
            if (Arg("--preview-coords") is { } coordsPath)
                System.IO.File.WriteAllText(coordsPath, window.ElementCoordinates(), System.Text.Encoding.UTF8);
            Shutdown();
        });
    }

    /// <summary>Проверка движка без окна: итог пишется в файл.</summary>
    private static void RunEngineCheck(string path)
    {
        var report = new System.Text.StringBuilder();
        try
        {
            // Any exception in these steps is added to the report as an error line, and the file
            // is still written.
            var error = LosslessInstall.Prepare(AppSettings.Load().LosslessFolder);
            report.AppendLine("установка Lossless Scaling: " + (LosslessInstall.InstallFolder ?? "не найдена"));
            report.AppendLine("папка движка: " + LosslessInstall.EngineFolder);
            report.AppendLine("готов: " + (LosslessInstall.Ready ? "да" : "нет") + (error != null ? " (" + error + ")" : ""));
            if (LosslessInstall.Ready)
            {
                // Calling into the engine shows that it loaded; the result only changes the
                // wording of the line.
                var foreground = LosslessEngine.ForegroundWindow();
                report.AppendLine("вызов в движок: ответ получен (" + (foreground != IntPtr.Zero ? "окно найдено" : "окна нет") + ")");
                foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                {
                    if (string.Equals(module.ModuleName, LosslessInstall.DllName, StringComparison.OrdinalIgnoreCase))
                        report.AppendLine("загружен из: " + module.FileName);
                }
            }
            report.AppendLine("помощник ограничения: " + DriverLimitHost.EnginePath);
            // The helper starts with no arguments; its output is only checked for being non-empty.
            using var helper = Process.Start(new ProcessStartInfo(DriverLimitHost.EnginePath)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8,
            });
            // Output is read to the end before waiting so that a full pipe buffer cannot block the
            // helper.
            var output = helper!.StandardOutput.ReadToEnd().Trim();
            helper.WaitForExit(5000);
            report.AppendLine("помощник ответил: " + (output != "" ? "да" : "нет") + ", код " + helper.ExitCode);
        }
        catch (Exception ex)
        {
            report.AppendLine("ошибка: " + ex.Message);
        }
        // UTF-8 without a byte-order mark.
        System.IO.File.WriteAllText(path, report.ToString(), new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Поднимает предельный размер окна в ответ на сообщение 36
    /// (GetMinMaxInfo), чтобы снимок полной высоты не обрезался по монитору.
    /// </summary>
    private static IntPtr PreviewSizeHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 36)
        {
            // The two 32-bit values at offsets 32 and 36 of the MINMAXINFO structure are the
            // maximum tracking width and height, and both are raised to 8000.
            System.Runtime.InteropServices.Marshal.WriteInt32(lParam, 32, 8000);
            System.Runtime.InteropServices.Marshal.WriteInt32(lParam, 36, 8000);
        }
        // handled is left false, so the message still goes on to the normal window processing
        // after the limits are changed.
        return IntPtr.Zero;
    }

    /// <summary>
    /// Depth-first and lazy: each match is yielded before its own descendants, and the whole visual
    /// tree under root is walked.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T hit)
                yield return hit;
            foreach (var nested in Descendants<T>(child))
                yield return nested;
        }
    }

    private void CreateTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Открыть FrameLab", null, (_, _) => ShowWindow());
        // The item is created hidden and is kept in a field so CheckUpdate can show it and set its
        // text and address.
        menu.Items.Add(_updateMenuItem = new System.Windows.Forms.ToolStripMenuItem("Скачать обновление")
        {
            Visible = false,
        });
        _updateMenuItem.Click += (_, _) =>
            ActivationWindow.Open(_updateMenuItem.Tag as string ?? "https://store.example/framelab");
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) => ExitApplication());

        // The stream is only needed while the icon is built and is disposed when this method
        // returns.
        using var iconStream = WpfApp.GetResourceStream(
            new Uri("pack://application:,,,/Assets/FrameLab.ico")).Stream;
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(iconStream),
            Text = "FrameLab",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _trayIcon.MouseClick += (_, args) =>
        {
            // Only the left button opens the window; the right button opens the context menu.
            if (args.Button == System.Windows.Forms.MouseButtons.Left)
                ShowWindow();
        };
        _trayIcon.BalloonTipClicked += (_, _) =>
        {
            if (_balloonUrl != null)
                ActivationWindow.Open(_balloonUrl);
            else
                ShowWindow();
        };
    }

    private void ShowWindow()
    {
        // Null in the preview and check modes and before startup finishes, so calls from the tray
        // or the listener do nothing then.
        if (_window == null)
            return;
        // Пока ключа нет, вместо окна FrameLab показывается окно ввода ключа.
        if (_license is { IsActive: false })
        {
            ShowActivation();
            return;
        }
        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void ExitApplication()
    {
        // Can be called from the tray menu and from the activation window's Closed handler; the
        // flag makes repeated calls do nothing.
        if (_exiting)
            return;
        _exiting = true;
        _activation?.CloseQuietly();
        if (_window != null)
        {
            _window.ExitRequested = true;
            // Settings are saved before Close so that the flags set here are already in place when
            // the window closes.
            _window.SaveNow();
            _window.Close();
        }
        if (_trayIcon != null)
        {
            // Hiding before Dispose removes the icon from the notification area at once.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
        }
        // Wakes the listener thread, which sees _exiting and leaves its loop.
        _showEvent?.Set();
        Shutdown();
    }
}
