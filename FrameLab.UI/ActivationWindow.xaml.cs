/*
 * Drives a borderless key-entry window. Go passes the typed key to the license manager's
 * ActivateAsync; the result either raises KeyAccepted or fills the message area with text and an
 * optional action button. The message area, its action callback and the countdown timer are shared
 * state, and HideMessage and ShowAction reset them together. A _busy flag locks input while a
 * check runs. Closing is cancelled until the license is active or the exit is confirmed, and in
 * that case a second panel replaces the key section. Refresh should be called after the license
 * state changes so the heading, the remembered key and the problem text match it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FrameLab.UI.Licensing;
// System.ComponentModel has a LicenseManager of its own.
using LicenseManager = FrameLab.UI.Licensing.LicenseManager;

namespace FrameLab.UI;

/// <summary>
/// Окно активации. Коды и ответы сервера разбирает <see cref="LicenseManager"/>,
/// а окно только показывает результат.
/// </summary>
public partial class ActivationWindow : Window
{
    readonly LicenseManager _license;
    /// <summary>
    /// Runs only during a rate-limit countdown, and every path that replaces or hides the action
    /// button stops it first.
    /// </summary>
    readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// True while ActivateAsync is pending; Go, Refresh, Esc clearing and the exit prompt all check
    /// it.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Lets OnClosing pass; set by the exit button, CloseQuietly or the end of a Windows session.
    /// </summary>
    bool _exitConfirmed;
    /// <summary>
    /// Callback for the message action button, null while the button is hidden.
    /// </summary>
    Action? _onAction;
    /// <summary>
    /// UTC moment when retrying is allowed again, re-read on every tick.
    /// </summary>
    DateTime _retryAt;

    /// <summary>Ключ принят.</summary>
    public event Action? KeyAccepted;

    internal ActivationWindow(LicenseManager license)
    {
        _license = license;
        InitializeComponent();
        VersionText.Text = UpdateCheck.Current.ToString(3);
        // The window has no frame, so this strip is the drag handle; DragMove throws unless the
        // left button is down.
        DragArea.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };
        // Goes through OnClosing, which may cancel the close and ask instead.
        CloseBtn.Click += (_, _) => Close();
        BuyBtn.Click += (_, _) => Open("https://shop.example/framelab");
        ShopLink.Click += (_, _) => Open("https://shop.example/framelab");
        OfertaLink.Click += (_, _) => Open("https://shop.example/framelab/oferta");

        StayBtn.Click += (_, _) => HideExit();
        ExitBtn.Click += (_, _) =>
        {
            _exitConfirmed = true;
            Close();
        };
        // Reads _onAction at click time, so the button always runs the action set last.
        MsgAction.Click += (_, _) => _onAction?.Invoke();
        ActivateBtn.Click += (_, _) => Go();
        KeyBox.TextChanged += (_, _) =>
        {
            KeyHint.Visibility = KeyBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Editing the key dismisses an old error, but not while a check is running.
            if (!_busy) HideMessage();
        };
        KeyBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Go();
            }
        };
        // The pasting event fires before the text is inserted, so normalization is deferred until
        // after it lands; it rewrites the whole box, and a null result leaves the text as pasted.
        DataObject.AddPastingHandler(KeyBox, (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // Вставленный ключ сразу приводим к обычному виду.
            var normalized = LicenseCore.NormalizeKey(KeyBox.Text);
            if (normalized is null) return;
            KeyBox.Text = normalized;
            // Keeps the caret at the end after the text is replaced.
            KeyBox.CaretIndex = normalized.Length;
        }));

        PreviewKeyDown += (_, e) =>
        {
            if (ExitShown
                && e.Key is Key.Escape or Key.Enter)
            {
                // На вопросе о выходе Enter и Esc возвращают к вводу ключа.
                e.Handled = true;
                HideExit();
            }
            else if (e.Key == Key.Escape)
            {
                // Esc только очищает поле.
                e.Handled = true;
                // During a check the box is read-only, so Esc is swallowed but the key stays.
                if (!_busy)
                {
                    KeyBox.Clear();
                    KeyBox.Focus();
                }
            }
        };
        Closing += OnClosing;

        // При завершении сеанса Windows выход не переспрашиваем.
        SessionEndingCancelEventHandler ending = (_, _) => _exitConfirmed = true;
        Application.Current.SessionEnding += ending;

        _countdown.Tick += (_, _) => TickCountdown();
        Closed += (_, _) =>
        {
            _countdown.Stop();
            Application.Current.SessionEnding -= ending;
        };
        Loaded += (_, _) => KeyBox.Focus();
        Refresh();
    }

    /// <summary>
    /// Подогнать вид под текущее состояние лицензии.
    /// </summary>
    public void Refresh()
    {
        // A running check would otherwise have its pending result overwritten.
        if (_busy) return;

        Heading.Text = _license.State switch
        {
            LicenseState.Expired => "Нужна проверка ключа",
            LicenseState.Revoked => "Ключ не принят",
            _ => "Активация",
        };
        // Fills in the remembered key only into an empty box, so typed text is never overwritten.
        if (!string.IsNullOrEmpty(_license.KnownKey) && KeyBox.Text.Length == 0)
        {
            KeyBox.Text = _license.KnownKey;
            KeyBox.CaretIndex = KeyBox.Text.Length;
        }

        if (_license.Problem is not null)
        {
            // Clears any old action and timer first, because ShowMessage alone leaves them in
            // place.
            HideMessage();
            ShowMessage(_license.Problem);
            if (_license.State == LicenseState.Revoked)
                ShowAction("Написать в поддержку",
                    () => Open("https://shop.example/framelab#support"));
        }
    }

    /// <summary>
    /// Закрыть без вопроса о выходе.
    /// </summary>
    public void CloseQuietly()
    {
        _exitConfirmed = true;
        Close();
    }

    void OnClosing(object? sender, CancelEventArgs e)
    {
        // While a check runs, the close is cancelled silently without showing the prompt.
        if (_exitConfirmed || _license.IsActive)
            return;
        e.Cancel = true;
        if (!_busy) ShowExit();
    }

    bool ExitShown => ExitPanel.Visibility == Visibility.Visible;

    void ShowExit()
    {
        if (ExitShown)
            return;
        // Hidden rather than Collapsed keeps the key section's height, so the window does not
        // shrink under the shorter prompt.
        KeySection.Visibility = Visibility.Hidden;
        ExitPanel.Visibility = Visibility.Visible;
        // Свёрнутое окно сначала разворачиваем, иначе вопрос не увидят.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Отменить выход и снова показать первый экран.</summary>
    void HideExit()
    {
        ExitPanel.Visibility = Visibility.Collapsed;
        KeySection.Visibility = Visibility.Visible;
        KeyBox.Focus();
    }

    /// <summary>
    /// Проверить ключ и, если принят, отдать его наверх. Замок на время
    /// сетевого ответа: повторный Enter не запускает вторую попытку.
    /// </summary>
    async void Go()
    {
        // Enter, the button and the Retry action all land here, so this guard allows only one
        // request at a time.
        if (_busy) return;
        _busy = true;
        KeyBox.IsReadOnly = true;
        ActivateBtn.IsEnabled = false;
        CloseBtn.IsEnabled = false;
        ActivateBtn.Content = "Проверяю…";
        HideMessage();

        ActivationResult result;
        try
        {
            result = await _license.ActivateAsync(KeyBox.Text);
        }
        catch (Exception e)
        {
            // Не ответ сервера, а сбой — ввод надо открыть обратно, иначе
            // окошко выглядит зависшим.
            LosslessEngine.Log("Активация: сбой - " + e);
            // A thrown exception becomes a Retry result, so the user gets the message and a retry
            // button like any other failure.
            result = new ActivationResult
            {
                Error = ActivationError.Retry,
                Message = "Не удалось проверить ключ: " + e.Message,
            };
        }

        // Unlocks before the result is handled, so the Retry action can call Go again.
        _busy = false;
        KeyBox.IsReadOnly = false;
        ActivateBtn.IsEnabled = true;
        CloseBtn.IsEnabled = true;
        ActivateBtn.Content = "Активировать";

        if (result.Ok)
        {
            // The window stays open; closing it is up to the subscriber.
            KeyAccepted?.Invoke();
            return;
        }

        ShowMessage(result.Message);
        ShowActionFor(result);
        KeyBox.Focus();
        KeyBox.SelectAll();
    }

    void ShowActionFor(ActivationResult result)
    {
        switch (result.Error)
        {
            // Must come before the general Retry case, otherwise a rate-limited answer would get a
            // plain retry button with no countdown.
            case ActivationError.Retry when result.Code == "rate_limited"
                && result.RetryAfter is { } wait:
                ShowAction("Повторить", Go);
                // Starts after ShowAction, because ShowAction stops the timer.
                StartCountdown(wait);
                break;
            case ActivationError.Retry or ActivationError.Network:
                ShowAction("Повторить", Go);
                break;
            // Содержимое поля даже не похоже на ключ — кнопка тут не поможет.
            case ActivationError.Rejected when result.Code == "bad_key_format":
                break;
            case ActivationError.Rejected:
                ShowAction("Написать в поддержку",
                    () => Open("https://shop.example/framelab#support"));
                break;
            case ActivationError.Outdated:
                ShowAction("Скачать новую версию",
                    () => Open("https://shop.example/framelab"));
                break;
        }
    }

    void ShowMessage(string text)
    {
        MsgText.Text = text;
        Msg.Visibility = Visibility.Visible;
    }

    void ShowAction(string text, Action onClick)
    {
        // Prevents a running countdown from overwriting the new label.
        _countdown.Stop();
        _onAction = onClick;
        MsgAction.Content = text;
        MsgAction.IsEnabled = true;
        MsgAction.Visibility = Visibility.Visible;
    }

    void HideMessage()
    {
        _countdown.Stop();
        _onAction = null;
        MsgAction.Visibility = Visibility.Collapsed;
        Msg.Visibility = Visibility.Collapsed;
    }

    // Пока ждём разрешения сервера, таймером служит сам текст кнопки.
    void StartCountdown(TimeSpan wait)
    {
        // For example, a wait of 90 s sets the deadline 90 s from now, and the first tick shows
        // 1:30 immediately.
        _retryAt = DateTime.UtcNow + wait;
        MsgAction.IsEnabled = false;
        TickCountdown();
        _countdown.Start();
    }

    void TickCountdown()
    {
        var left = _retryAt - DateTime.UtcNow;
        // Once the deadline passes, the label resets and the button becomes clickable again.
        if (left <= TimeSpan.Zero)
        {
            _countdown.Stop();
            MsgAction.Content = "Повторить";
            MsgAction.IsEnabled = true;
            return;
        }
        // Показываем секунду, в которую попадут: «через 1:00» вместо «59».
        var secs = (int)Math.Ceiling(left.TotalSeconds);
        // For example, 59.2 s rounds up to 60 and shows 1:00, and 3725 s shows 1:02:05.
        var clock = secs >= 3600
            ? $"{secs / 3600}:{secs / 60 % 60:00}:{secs % 60:00}"
            : $"{secs / 60}:{secs % 60:00}";
        MsgAction.Content = $"Повторить через {clock}";
    }

    public static void Open(string url)
    {
        try
        {
            // UseShellExecute is required for a URL to open in the system's default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            // Failure is only logged, and the window carries on.
            LosslessEngine.Log("ссылка не открылась: " + e.Message);
        }
    }
}
