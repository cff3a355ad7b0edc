/*
 * Code-behind of the main window. It mirrors an AppSettings object and its GameProfile list into
 * the controls, writes user edits back, and saves them after a 300 ms debounce. The selected
 * profile flows into the controls in OnProfileSelected while _loading is set, and flows back in
 * OnProfileChanged, where every profile control and slider handler ends. One LosslessController
 * held in _lossless is started and stopped from the engine button. A 500 ms timer polls it into
 * UpdateStatus, which drives the button, status dot, texts, warnings and gauges. The Lively flag
 * gates decorative motion, and preview mode replaces live status with canned states and stops
 * saving.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using FrameLab.UI.Licensing;
using Forms = System.Windows.Forms;

namespace FrameLab.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Lively gates every decorative animation. UpdateLively sets it, and UpdateStatusDot,
        /// OnTabChecked and ShowMetrics read it to decide whether to animate or jump straight to
        /// the final value.
        /// </summary>
        public static readonly DependencyProperty LivelyProperty = DependencyProperty.Register(
            nameof(Lively), typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

        // True while the window is being dragged; the status dot's blink pauses meanwhile.
        public static readonly DependencyProperty DraggingProperty = DependencyProperty.Register(
            nameof(Dragging), typeof(bool), typeof(MainWindow), new PropertyMetadata(false,
                (d, _) => ((MainWindow)d).OnDraggingChanged()));

        public bool Lively
        {
            get => (bool)GetValue(LivelyProperty);
            private set => SetValue(LivelyProperty, value);
        }

        public bool Dragging
        {
            get => (bool)GetValue(DraggingProperty);
            private set => SetValue(DraggingProperty, value);
        }

        /// <summary>
        /// Runs from the Dragging property-changed callback, so it fires only on real transitions.
        /// With no blink clock (dot idle or window not Lively) there is nothing to pause.
        /// </summary>
        private void OnDraggingChanged()
        {
            // Pause the blink clock while dragging and resume it afterwards.
            if (_blinkClock?.Controller is { } controller)
            {
                if (Dragging) controller.Pause(); else controller.Resume();
            }
        }

        // Element geometry of the open window, for automated layout checks.
        internal string ElementCoordinates()
        {
            // Builds a culture-invariant text report: the window size, the centre of
            // AutoStartToggle in window coordinates, and the bounds of the selected profile's row.
            var report = new StringBuilder();
            var anchor = AutoStartToggle.TranslatePoint(
                new Point(AutoStartToggle.ActualWidth / 2, AutoStartToggle.ActualHeight / 2), this);
            report.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"окно: {ActualWidth:0}×{ActualHeight:0}"));
            report.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"центр переключателя «Автовключение в игре»: {anchor.X:0.#}, {anchor.Y:0.#}"));

            // ContainerFromItem yields null when nothing is selected or no row container has been
            // generated for the item; the profile line is then left out of the report.
            var container = ProfileList.ItemContainerGenerator.ContainerFromItem(ProfileList.SelectedItem)
                as FrameworkElement;
            if (container != null)
            {
                var origin = container.TranslatePoint(new Point(0, 0), this);
                report.AppendLine(string.Create(CultureInfo.InvariantCulture,
                    $"строка профиля «{(ProfileList.SelectedItem as GameProfile)?.Name}»: " +
                    $"x {origin.X:0.#}, y {origin.Y:0.#}, ширина {container.ActualWidth:0.#}, высота {container.ActualHeight:0.#}"));
            }
            return report.ToString();
        }

        // Motion checks: render a single frame with the motion layer in a chosen state.
        internal void SetLivelyForCheck(bool on) { Lively = on && !Motion.Off; UpdateStatusDot(_dotState, force: true); }
        /// <summary>
        /// Lets a check freeze the blink at a chosen moment: the Dragging change pauses or resumes
        /// the blink clock through OnDraggingChanged.
        /// </summary>
        internal void SetDraggingForCheck(bool on) => Dragging = on;
        /// <summary>
        /// Removes one named animation. "blink" detaches the dot clock, "shine" stops every
        /// ShineBand in the visual tree, and "spin" clears the rotation on the template part
        /// SpinPath. Any other name clears the opacity animations on GlowLo and GlowHi. Template
        /// parts that cannot be found are skipped silently.
        /// </summary>
        internal void StopAnimationForCheck(string name)
        {
            switch (name)
            {
                case "blink":
                    StatusDotHost.ApplyAnimationClock(OpacityProperty, null);
                    // Dropping the reference keeps OnDraggingChanged from pausing or resuming a
                    // clock that is no longer applied.
                    _blinkClock = null;
                    break;
                case "shine":
                    foreach (var band in Descendants<ShineBand>(this)) band.StopForCheck();
                    break;
                case "spin":
                    if (EngineButton.Template?.FindName("SpinPath", EngineButton) is System.Windows.Shapes.Path spin
                        && spin.RenderTransform is RotateTransform turn)
                        turn.BeginAnimation(RotateTransform.AngleProperty, null);
                    break;
                default: // "pulse"
                    foreach (var glow in new[] { "GlowLo", "GlowHi" })
                        (EngineButton.Template?.FindName(glow, EngineButton) as FrameworkElement)
                            ?.BeginAnimation(OpacityProperty, null);
                    break;
            }
        }
        /// <summary>
        /// Depth-first, pre-order walk of the visual tree that yields each match and still descends
        /// into it, so matches nested inside matches are returned too. It is lazy, so the tree is
        /// read as the caller enumerates.
        /// </summary>
        private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is T match) yield return match;
                foreach (var nested in Descendants<T>(child)) yield return nested;
            }
        }

        private void UpdateLively()
        {
            // False when motion is switched off globally, when the window is hidden (closed to
            // tray) or when it is minimized.
            Lively = !Motion.Off && IsVisible && WindowState != WindowState.Minimized;
            // Every idle dot element has an eternal animation; apply the state anew when
            // visibility changes, so a hidden or minimized window never animates needlessly.
            UpdateStatusDot(_dotState, force: true);
        }

        /// <summary>
        /// Shared with LosslessController through the lambda passed at construction, so the engine
        /// always reads the current object; SaveNow copies the profile list back into it before
        /// writing.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Bound to ProfileList. The first entry is the template that new profiles and reset
        /// non-global profiles copy from, and the preview falls back to it, so the list must never
        /// be empty.
        /// </summary>
        private readonly ObservableCollection<GameProfile> _profiles;
        /// <summary>
        /// Debounce timer: every ScheduleSave restarts it, so a burst of slider moves ends in one
        /// SaveNow 300 ms after the last change.
        /// </summary>
        private readonly DispatcherTimer _saveTimer;
        /// <summary>
        /// Polls engine status twice a second into UpdateStatus; ShowPreviewState stops it so
        /// canned states are not overwritten.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;
        /// <summary>
        /// Set while code itself fills controls, so handlers ignore the resulting events and do not
        /// write half-restored values back into settings or the profile.
        /// </summary>
        private bool _loading;
        // Set when the window only shows a preview driven by ShowPreviewState; settings are not saved then.
        internal bool PreviewOnly { get; set; }
        /// <summary>
        /// The hotkey box text from before it took focus; Escape, and a blur without a captured
        /// chord, restore it.
        /// </summary>
        private string _hotkeyBeforeEdit = "";
        /// <summary>
        /// Last start or preparation error. UpdateStatus shows it on every refresh until a new
        /// start attempt clears it.
        /// </summary>
        private string? _engineError;
        /// <summary>
        /// Non-null exactly while an engine controller exists; the engine button decides between
        /// start and stop on this alone.
        /// </summary>
        private LosslessController? _lossless;
        private AnimationClock? _blinkClock;
        /// <summary>
        /// -1 matches no real state, so the first UpdateStatusDot call always applies colour and
        /// animation.
        /// </summary>
        private int _dotState = -1;
        /// <summary>
        /// Null until the first call, so SetEngineButton always applies a style the first time.
        /// </summary>
        private bool? _engineButtonRunning;
        /// <summary>
        /// DWM attribute ids for corner preference and border colour, and the value that asks for
        /// rounded corners.
        /// </summary>
        private const int DwmwaWindowCornerPreference = 33;
        private const int DwmwaBorderColor = 34;
        private const int DwmwcpRound = 2;

        /// <summary>
        /// P/Invoke into DWM that sets one window attribute; the value is passed by reference along
        /// with its size in bytes.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Returns null on success or when a controller already exists, otherwise an error message.
        /// Without an active license it returns at once and leaves _engineError untouched. A failed
        /// start disposes the controller, so _lossless is non-null only for a running engine.
        /// </summary>
        public string? StartLossless()
        {
            if (_lossless != null) return null;
            if (!App.LicenseActive) return "Нужен ключ FrameLab";
            // The settings lambda lets the controller read the live settings object on each access
            // rather than a snapshot taken now.
            _lossless = new LosslessController(this, () => _settings);
            _engineError = _lossless.Start();
            if (_engineError != null)
            {
                _lossless.Dispose();
                _lossless = null;
            }
            // Refreshes the button and dot at once instead of waiting up to 500 ms for the next
            // timer tick.
            UpdateStatus();
            return _engineError;
        }

        /// <summary>
        /// Works with no controller too: it then only refreshes the status.
        /// </summary>
        public void StopLossless()
        {
            _lossless?.Dispose();
            _lossless = null;
            UpdateStatus();
        }

        // True, when the window is really closed (tray, Exit), false, when the window is only hidden.
        public bool ExitRequested { get; set; }

        /// <summary>
        /// Order matters here. InitializeComponent must run before any named control is touched.
        /// _loading covers restoring the general toggles and binding the list. Selecting index 0
        /// after _loading is cleared runs OnProfileSelected, which fills the profile controls under
        /// its own guard.
        /// </summary>
        public MainWindow(AppSettings settings)
        {
            _settings = settings;
            _profiles = new ObservableCollection<GameProfile>(settings.Profiles);
            InitializeComponent();
            // ApplyFrame needs the native window handle, which exists only once SourceInitialized
            // has fired.
            SourceInitialized += (_, _) => ApplyFrame();
            IsVisibleChanged += (_, _) =>
            {
                UpdateLively();
                if (IsVisible) PlayOpen(); // every open from the tray too, not only the first
            };
            StateChanged += (_, _) => UpdateLively();

            ResolveCovers();
            VersionText.Text = typeof(MainWindow).Assembly.GetName().Version is { } v
                ? $"{v.Major}.{v.Minor}" : "1.0";
            _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // Stopping first makes each debounce fire once; SaveNow then runs on the UI thread.
            _saveTimer.Tick += (_, _) =>
            {
                _saveTimer.Stop();
                SaveNow();
            };
            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _statusTimer.Tick += (_, _) => UpdateStatus();

            _loading = true;
            StartWithWindowsToggle.IsChecked = _settings.StartWithWindows;
            ShowOsdToggle.IsChecked = _settings.ShowOsd;
            CloseToTrayToggle.IsChecked = _settings.CloseToTray;
            ToggleHotkeyBox.Text = _settings.Hotkeys.Toggle;
            OsdHotkeyBox.Text = _settings.Hotkeys.Osd;
            // Each radio button is checked when its Tag equals the stored corner or view; a stored
            // value that matches no Tag leaves the whole group unchecked.
            foreach (var button in OsdCornerGroup.Children.OfType<RadioButton>())
                button.IsChecked = (string?)button.Tag == _settings.OsdCorner;
            foreach (var button in OsdViewGroup.Children.OfType<RadioButton>())
                button.IsChecked = (string?)button.Tag == _settings.OsdView;

            ProfileList.ItemsSource = _profiles;
            _loading = false;
            // Raises SelectionChanged, so OnProfileSelected loads the first profile into the
            // controls.
            ProfileList.SelectedIndex = 0;
            UpdateGenerationRows();
            _statusTimer.Start();
            UpdateStatus();
        }

        /// <summary>
        /// Adaptive mode shows the target FPS slider and hides the multiplier row; fixed mode does
        /// the reverse.
        /// </summary>
        private void UpdateGenerationRows()
        {
            var adaptive = LsfgAdaptive.IsChecked == true;
            MultiplierRow.Visibility = adaptive ? Visibility.Collapsed : Visibility.Visible;
            TargetFpsRow.Visibility = adaptive ? Visibility.Visible : Visibility.Collapsed;
        }

        // The game profile selected in the list.
        private GameProfile? SelectedProfile => ProfileList.SelectedItem as GameProfile;

        /// <summary>
        /// Preview mode never saves. Otherwise the timer is restarted, so it fires 300 ms after the
        /// last call.
        /// </summary>
        public void ScheduleSave()
        {
            if (PreviewOnly) return;
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        /// <summary>
        /// Copies the profile list into settings and tells a running controller before writing to
        /// disk, so the engine picks up the change even when the write fails. A failed save shows
        /// as a warning instead of throwing.
        /// </summary>
        public void SaveNow()
        {
            _settings.Profiles = _profiles.ToList();
            _lossless?.SettingsChanged();
            try
            {
                _settings.Save();
            }
            catch (Exception ex)
            {
                ShowWarnings("Не удалось сохранить настройки: " + ex.Message);
            }
        }

        /// <summary>
        /// Stores an error and redraws at once; the error stays until a start attempt clears
        /// _engineError.
        /// </summary>
        public void SetEngineError(string error)
        {
            _engineError = error;
            UpdateStatus();
        }

        /// <summary>
        /// Version.ToString(3) gives major.minor.build, for example 2.4.0. The download address
        /// rides in the button Tag for OnUpdateButton.
        /// </summary>
        internal void ShowUpdate(UpdateInfo update)
        {
            UpdateText.Text = "Вышла новая версия FrameLab " + update.Version.ToString(3) + ". Ключ подойдёт тот же.";
            UpdateButton.Tag = update.Url;
            UpdateBanner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Falls back to a fixed page address when the Tag holds no string, for example before
        /// ShowUpdate has run.
        /// </summary>
        private void OnUpdateButton(object sender, RoutedEventArgs e)
            => ActivationWindow.Open((UpdateButton.Tag as string) ?? "https://valvavex.example/framelab");

        /// <summary>
        /// Starts cover lookup for every profile exe. The completion callback may arrive off the UI
        /// thread, so it is marshalled through the Dispatcher before the list is refreshed and its
        /// item templates rebind. It runs again whenever a profile is added.
        /// </summary>
        private void ResolveCovers()
        {
            SteamCovers.ResolveAsync(_profiles.Select(p => p.Exe), () =>
                Dispatcher.BeginInvoke(() => ProfileList.Items.Refresh()));
        }

        /// <summary>
        /// TabGeneration is checked in XAML, so Checked fires during InitializeComponent before
        /// TabHost is connected; the null guard covers that. Only the chosen page stays visible
        /// among TabHost's children, the scroll returns to the top, and a 150 ms fade-in plays when
        /// Lively.
        /// </summary>
        private void OnTabChecked(object sender, RoutedEventArgs e)
        {
            if (TabHost == null) return;
            FrameworkElement page = sender == TabSmooth ? PageSmooth
                : sender == TabCapture ? CaptureCard
                : sender == TabCursor ? CursorCard
                : sender == TabSystem ? PageSystem
                : PageGeneration;
            foreach (var child in TabHost.Children.OfType<FrameworkElement>())
                child.Visibility = child == page ? Visibility.Visible : Visibility.Collapsed;
            TabScroll.ScrollToTop();
            if (Lively)
                page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
        }

        // 0 = stopped, 1 = engine running, no game, 2 = game with FrameLab active.
        private void UpdateStatusDot(int state, bool force = false)
        {
            // force is used when Lively changes, so the animation is rebuilt or removed even
            // though the state is the same.
            if (state == _dotState && !force) return;
            _dotState = state;
            // States 1 and 2 each get their own colour; 0 and any other value get the third.
            var color = state == 1 ? Color.FromRgb(0xFF, 0x99, 0x00) :
                        state == 2 ? Color.FromRgb(0x35, 0xB8, 0xB4) :
                                     Color.FromRgb(0x5A, 0x64, 0x69);
            StatusDot.Fill = new SolidColorBrush(color);
            // Only running states glow; the shadow uses the dot colour with zero depth, so it
            // reads as a halo.
            StatusDot.Effect = state > 0
                ? new DropShadowEffect { Color = color, ShadowDepth = 0, BlurRadius = 8, Opacity = 1 }
                : null;
            // The old clock is always detached first, so clocks never stack and a stopped state
            // ends any blinking.
            StatusDotHost.ApplyAnimationClock(OpacityProperty, null);
            _blinkClock = null;
            if (state > 0 && Lively)
            {
                // One cycle runs opacity 1 to 0.35 at 800 ms and back to 1 at 1600 ms, then
                // repeats forever.
                var blink = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
                Timeline.SetDesiredFrameRate(blink, 24); // a gentle idle - 24 frames per second is enough
                blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                blink.KeyFrames.Add(new SplineDoubleKeyFrame(0.35, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(800)), Motion.Ease));
                blink.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1600)), Motion.Ease));
                _blinkClock = blink.CreateClock();
                StatusDotHost.ApplyAnimationClock(OpacityProperty, _blinkClock);
                // A clock created mid-drag must be paused here, because OnDraggingChanged fires
                // only when Dragging changes.
                if (Dragging) _blinkClock.Controller?.Pause();
            }
            else
            {
                // Sets opacity back to 1 so a removed blink never leaves the dot half-faded.
                StatusDotHost.Opacity = 1;
            }
        }

        /// <summary>
        /// Swaps between the start and stop styles and labels; the guard also keeps a running
        /// button's animations from restarting on every 500 ms tick.
        /// </summary>
        private void SetEngineButton(bool running)
        {
            if (_engineButtonRunning == running) return; // rebuilding the style restarts its animations
            _engineButtonRunning = running;
            EngineButton.Style = (Style)FindResource(running ? "EngineStopButton" : "EngineStartButton");
            EngineButton.Content = running ? "Остановить" : "Запустить";
        }
        /// <summary>
        /// When set, UpdateStatus shows this instead of live engine status. Nothing here clears it.
        /// </summary>
        private EngineStatus? _previewStatus;

        /// <summary>
        /// Stops polling, then maps a state name to a canned EngineStatus; unknown names get the
        /// adaptive sample. gameFps and outputFps are used only by "fixed", where a negative value
        /// means 72 and 144. A global profile shows a fixed sample exe name rather than its own
        /// Exe.
        /// </summary>
        public void ShowPreviewState(string state, double gameFps = -1, double outputFps = -1)
        {
            _statusTimer.Stop();
            var profile = SelectedProfile ?? _profiles[0];
            var exe = profile.IsGlobal ? "witcher3.exe" : profile.Exe;
            _previewStatus = state switch
            {
                "stopped" => new EngineStatus { Running = false },
                "waiting" => new EngineStatus { Running = true },
                "fixed" => MakeStatus("fixed", 2, gameFps >= 0 ? gameFps : 72, outputFps >= 0 ? outputFps : 144),
                "paused" => MakeStatus("adaptive", 2, 112, 200, paused: true),
                "x1" => MakeStatus("fixed", 1, 90, 0),
                _ => MakeStatus("adaptive", 2, 112, 200)
            };
            // Local function capturing profile and exe; TargetFps is 200 only for adaptive mode,
            // otherwise 0.
            EngineStatus MakeStatus(string mode, int multiplier, double game, double output, bool paused = false) =>
                new()
                {
                    Running = true, Active = true, Exe = exe, Profile = profile.Name,
                    Multiplier = multiplier, LsfgMode = mode, TargetFps = mode == "adaptive" ? 200 : 0,
                    GameFps = game, OutputFps = output, SyncMode = "stable", Priority = "максимальный",
                    InputWidth = 2560, InputHeight = 1440, OutputWidth = 2560, OutputHeight = 1440,
                    FpsLimit = 120, Paused = paused
                };
            // Draws the canned status at once, since the timer that would do it is now stopped.
            UpdateStatus();
        }

        // The gauge needs one fixed top for both dials, even when generation outruns the engine.
        private static double GaugeMaximum(double output, int target, string mode) =>
            Math.Max(1d, mode == "adaptive" && target > 0 ? Math.Max(target, output) : output);

        /// <summary>
        /// On build 22000 and later, DWM draws the rounded corners and a thin border in the given
        /// colour. Older builds get a 1 px WPF border from the WindowEdgeBrush resource instead.
        /// </summary>
        private void ApplyFrame()
        {
            // The handle is valid because this runs from SourceInitialized.
            var handle = new WindowInteropHelper(this).Handle;
            if (Environment.OSVersion.Version.Build >= 22000)
            {
                // Windows 11 rounds the corners by itself and paints a slim stroke in the DWM border colour.
                int round = DwmwcpRound;
                // A COLORREF is stored BGR: 0x38332A means R=0x2A, G=0x33, B=0x38.
                int frame = 0x38332A;
                DwmSetWindowAttribute(handle, DwmwaWindowCornerPreference, ref round, sizeof(int));
                DwmSetWindowAttribute(handle, DwmwaBorderColor, ref frame, sizeof(int));
            }
            else
            {
                BorderBrush = (Brush)FindResource("WindowEdgeBrush");
                BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Plays on every show: a 250 ms fade from 0, an 8 px upward slide and a scale from 0.985
        /// to 1, all eased by Transition. It does nothing when motion is off.
        /// </summary>
        private void PlayOpen()
        {
            if (Motion.Off) return;
            Root.BeginAnimation(OpacityProperty, Transition(0, 1));
            OpenShift.BeginAnimation(TranslateTransform.YProperty, Transition(8, 0));
            OpenScale.BeginAnimation(ScaleTransform.ScaleXProperty, Transition(0.985, 1));
            OpenScale.BeginAnimation(ScaleTransform.ScaleYProperty, Transition(0.985, 1));
        }

        // --- settings surfaces ---------------------------------------------

        private void OnGeneralChanged(object sender, RoutedEventArgs e)
        {
            // Ignores events raised while code fills the controls.
            if (_loading) return;
            // Only the startup toggle has an effect outside these settings; the other two are just
            // copied below.
            if (sender == StartWithWindowsToggle)
            {
                // The startup task lives in Windows; the toggle is reverted when it cannot be changed.
                var wanted = StartWithWindowsToggle.IsChecked == true;
                var error = StartupTask.SetEnabled(wanted);
                if (error != null)
                {
                    // Puts the toggle back to its prior state, so it never shows a startup setting
                    // Windows did not accept.
                    _loading = true;
                    StartWithWindowsToggle.IsChecked = !wanted;
                    _loading = false;
                    MessageBox.Show(this, "Не удалось изменить автозапуск:\n" + error.Trim(),
                        "FrameLab", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning here leaves settings unchanged and schedules no save.
                    return;
                }
                else
                {
                    _settings.StartWithWindows = wanted;
                    // The exe path is stored while enabled and cleared when disabled.
                    _settings.StartupPath = wanted ? StartupTask.ExePath : "";
                }
            }
            // Read on every call whatever the sender, so both toggles stay in sync with settings.
            _settings.ShowOsd = ShowOsdToggle.IsChecked == true;
            _settings.CloseToTray = CloseToTrayToggle.IsChecked == true;
            ScheduleSave();
        }


        /// <summary>
        /// Ignores senders without a string Tag; the stored value is the Tag text, such as
        /// top-left.
        /// </summary>
        private void OnOsdCornerChanged(object sender, RoutedEventArgs e)
        {
            if (_loading || sender is not RadioButton button || (button.Tag as string) is not { } corner) return;
            _settings.OsdCorner = corner;
            ScheduleSave();
        }

        /// <summary>
        /// Same scheme as the corner group: the Tag text, full or compact, becomes the stored view.
        /// </summary>
        private void OnOsdViewChanged(object sender, RoutedEventArgs e)
        {
            if (_loading || sender is not RadioButton button || (button.Tag as string) is not { } view) return;
            _settings.OsdView = view;
            ScheduleSave();
        }

        /// <summary>
        /// Copies the selected profile into every control while _loading is set, so the controls'
        /// change handlers do not write partial values back into the profile. try/finally keeps
        /// _loading from sticking true, which would silence every handler. A cleared selection
        /// leaves the controls as they are. OnResetProfile also calls this directly.
        /// </summary>
        private void OnProfileSelected(object sender, SelectionChangedEventArgs e)
        {
            if (SelectedProfile is not { } profile) return;
            _loading = true;
            try
            {
                // A global profile cannot auto-start: the toggle is disabled and shown off.
                AutoStartToggle.IsEnabled = !profile.IsGlobal;
                AutoStartToggle.IsChecked = !profile.IsGlobal && profile.AutoStart;
                MultiplierX1.IsChecked = profile.Multiplier == 1;
                // A multiplier outside 1–4 is shown as X2, matching the X2 default in
                // OnProfileChanged; for example 5 checks X2, and the next edit stores 2.
                MultiplierX2.IsChecked = profile.Multiplier is 2 or not (1 or 3 or 4);
                MultiplierX3.IsChecked = profile.Multiplier == 3;
                MultiplierX4.IsChecked = profile.Multiplier == 4;
                LsfgAdaptive.IsChecked = profile.LsfgMode == "adaptive";
                LsfgFixed.IsChecked = profile.LsfgMode != "adaptive";
                // Values are clamped to the slider ranges, 0–360 and 0–240. The labels are set
                // directly because ValueChanged does not fire when the new value equals the old
                // one.
                TargetFpsSlider.Value = Math.Clamp(profile.TargetFps, 0, 360);
                TargetFpsText.Text = TargetFpsLabel(TargetFpsSlider.Value);
                FpsLimitSlider.Value = Math.Clamp(profile.FpsLimit, 0, 240);
                FpsLimitText.Text = FpsLimitLabel(FpsLimitSlider.Value);
                // FlowScale is stored as a fraction and shown as a percent: 0.75 becomes 75. The
                // slider itself coerces anything below its minimum of 25.
                FlowScaleSlider.Value = Math.Round(profile.FlowScale * 100);
                FlowScaleText.Text = $"{FlowScaleSlider.Value:0}%";
                // Same scaling: a threshold of 0.5 becomes 50, which UiThresholdLabel marks as
                // native.
                UiThresholdSlider.Value = Math.Round(profile.UiThreshold * 100);
                UiThresholdText.Text = UiThresholdLabel(UiThresholdSlider.Value);
                UiDebugToggle.IsChecked = profile.UiDebug;
                PerformanceToggle.IsChecked = profile.Performance;
                SyncOff.IsChecked = profile.SyncMode == "off";
                SyncStable.IsChecked = profile.SyncMode == "stable";
                SyncV1.IsChecked = profile.SyncMode == "vsync1";
                SyncV2.IsChecked = profile.SyncMode == "vsync2";
                SyncV3.IsChecked = profile.SyncMode == "vsync3";
                // This fires when the stored sync mode matched none of the five; the profile is
                // then shown as Off.
                if (SyncOff.IsChecked == false && SyncStable.IsChecked == false
                    && SyncV1.IsChecked == false && SyncV2.IsChecked == false && SyncV3.IsChecked == false)
                    SyncOff.IsChecked = true;
                // Any capture value other than dxgi is shown as WGC.
                CaptureDxgi.IsChecked = profile.CaptureApi == "dxgi";
                CaptureWgc.IsChecked = profile.CaptureApi != "dxgi";
                GsyncToggle.IsChecked = profile.GsyncSupport;
                HdrToggle.IsChecked = profile.HdrSupport;
                ClipCursorToggle.IsChecked = profile.ClipCursor;
                CursorSpeedToggle.IsChecked = profile.CursorSpeed;
                HideCursorToggle.IsChecked = profile.HideCursor;
                ScaleCursorToggle.IsChecked = profile.ScaleCursor;
                // Anything other than high or realtime is shown as Auto.
                PriorityAuto.IsChecked = profile.Priority is not ("high" or "realtime");
                PriorityHigh.IsChecked = profile.Priority == "high";
                PriorityRealtime.IsChecked = profile.Priority == "realtime";
                // A queue target with no matching Tag leaves the group unchecked, and CheckedValue
                // then falls back to 1 on the next edit.
                CheckValue(QueueTargetGroup, profile.QueueTarget);
                MaxLatencySlider.Value = Math.Clamp(profile.MaxLatency, 1, 10);
                MaxLatencyText.Text = $"{MaxLatencySlider.Value:0}";
                UpdateGenerationRows();
                // The global profile cannot be deleted.
                DeleteProfileItem.IsEnabled = !profile.IsGlobal;
            }
            finally
            {
                _loading = false;
            }
            // Refreshes the cockpit title, which shows the selected profile's name while no game
            // is active.
            UpdateStatus();
        }

        /// <summary>
        /// Rebuilds every setting of the selected profile from the controls, not just the one that
        /// changed, so the controls must fully mirror the profile, as OnProfileSelected ensures.
        /// Slider handlers land here too; the guard stops writes during loading and while no
        /// profile is selected.
        /// </summary>
        private void OnProfileChanged(object sender, RoutedEventArgs e)
        {
            if (_loading || SelectedProfile is not { } profile) return;
            profile.AutoStart = !profile.IsGlobal && AutoStartToggle.IsChecked == true;
            // No multiplier button checked falls through to 2.
            profile.Multiplier = MultiplierX1.IsChecked == true ? 1 : MultiplierX3.IsChecked == true ? 3
                : MultiplierX4.IsChecked == true ? 4 : 2;
            profile.LsfgMode = LsfgAdaptive.IsChecked == true ? "adaptive" : "fixed";
            profile.TargetFps = (int)Math.Round(TargetFpsSlider.Value);
            // The slider percent becomes a fraction: 75 gives 0.75.
            profile.FlowScale = FlowScaleSlider.Value / 100d;
            profile.UiThreshold = UiThresholdSlider.Value / 100d;
            profile.UiDebug = UiDebugToggle.IsChecked == true;
            profile.FpsLimit = (int)Math.Round(FpsLimitSlider.Value);
            profile.Performance = PerformanceToggle.IsChecked == true;
            // With no sync button checked, Off is stored.
            profile.SyncMode = SyncStable.IsChecked == true ? "stable"
                : SyncV1.IsChecked == true ? "vsync1"
                : SyncV2.IsChecked == true ? "vsync2"
                : SyncV3.IsChecked == true ? "vsync3"
                : "off";
            profile.CaptureApi = CaptureDxgi.IsChecked == true ? "dxgi" : "wgc";
            profile.GsyncSupport = GsyncToggle.IsChecked == true;
            profile.HdrSupport = HdrToggle.IsChecked == true;
            profile.ClipCursor = ClipCursorToggle.IsChecked == true;
            profile.CursorSpeed = CursorSpeedToggle.IsChecked == true;
            profile.HideCursor = HideCursorToggle.IsChecked == true;
            profile.ScaleCursor = ScaleCursorToggle.IsChecked == true;
            profile.Priority = PriorityHigh.IsChecked == true ? "high"
                : PriorityRealtime.IsChecked == true ? "realtime" : "auto";
            // Falls back to 1 when no queue button is checked.
            profile.QueueTarget = CheckedValue(QueueTargetGroup, 1);
            profile.MaxLatency = (int)Math.Round(MaxLatencySlider.Value);
            UpdateGenerationRows();
            ScheduleSave();
        }

        /// <summary>
        /// The null check covers ValueChanged arriving during InitializeComponent before the label
        /// field is connected.
        /// </summary>
        private void OnFlowScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (FlowScaleText == null) return;
            FlowScaleText.Text = $"{e.NewValue:0}%";
            OnProfileChanged(sender, e);
        }

        private void OnUiThresholdChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UiThresholdText == null) return;
            UiThresholdText.Text = UiThresholdLabel(e.NewValue);
            OnProfileChanged(sender, e);
        }

        /// <summary>
        /// Shows the 0–100 slider value as a two-decimal fraction and adds the native marker within
        /// 0.5 of 50. For example, 50 gives 0.50 plus the marker, and 63 gives 0.63.
        /// </summary>
        private static string UiThresholdLabel(double value) =>
            (value / 100).ToString("0.00", CultureInfo.InvariantCulture)
            + (Math.Abs(value - 50) < 0.5 ? " (родное)" : "");

        /// <summary>
        /// Below 1, FpsLimitLabel shows the word for off and TargetFpsLabel the word for following
        /// the display; otherwise both show the whole number.
        /// </summary>
        private static string FpsLimitLabel(double value) => value < 1 ? "выкл" : $"{value:0}";
        private static string TargetFpsLabel(double value) => value < 1 ? "экран" : $"{value:0}";

        private void OnTargetFpsChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TargetFpsText == null) return;
            TargetFpsText.Text = TargetFpsLabel(e.NewValue);
            OnProfileChanged(sender, e);
        }

        /// <summary>
        /// Values from 1 to 29 are skipped. A move up from 0, say to 12, snaps to 30; a move down
        /// from 30, say to 29, snaps to 0. Setting Value re-enters this handler with the snapped
        /// value, which then updates the label and profile. While loading, a stored value in that
        /// gap is shown unchanged.
        /// </summary>
        private void OnFpsLimitChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (FpsLimitText == null) return;
            // The useful range starts at 30. The slider starts at 0, which users read as off.
            if (!_loading && e.NewValue > 0 && e.NewValue < 30)
            {
                FpsLimitSlider.Value = e.OldValue < 1 ? 30 : 0;
                return;
            }
            FpsLimitText.Text = FpsLimitLabel(e.NewValue);
            OnProfileChanged(sender, e);
        }

        /// <summary>
        /// The label shows whole numbers; the slider snaps to ticks from 1 to 10.
        /// </summary>
        private void OnMaxLatencyChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (MaxLatencyText == null) return;
            MaxLatencyText.Text = $"{e.NewValue:0}";
            OnProfileChanged(sender, e);
        }

        /// <summary>
        /// Checks the button whose Tag equals the value as an invariant string and unchecks all
        /// others; for example 2 checks the button tagged 2.
        /// </summary>
        private static void CheckValue(Panel group, int value)
        {
            foreach (var button in group.Children.OfType<RadioButton>())
                button.IsChecked = (string?)button.Tag == value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses the Tag of the first checked button; the tags in QueueTargetGroup are all digits.
        /// No checked button, or a non-string Tag, returns the fallback.
        /// </summary>
        private static int CheckedValue(Panel group, int fallback)
        {
            var checkedButton = group.Children.OfType<RadioButton>().FirstOrDefault(button => button.IsChecked == true);
            if (checkedButton?.Tag is not string tag) return fallback;
            return int.Parse(tag, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Opens the button's context menu above it on a plain left click.
        /// </summary>
        private void OnAddProfile(object sender, RoutedEventArgs e)
        {
            AddButton.ContextMenu.PlacementTarget = AddButton;
            AddButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            AddButton.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Acts only when the dialog returns true and an exe was chosen; the window title becomes
        /// the profile name.
        /// </summary>
        private void OnAddFromRunning(object sender, RoutedEventArgs e)
        {
            var picker = new ProcessPickerWindow { Owner = this };
            if (picker.ShowDialog() == true && picker.SelectedExe is { } exe)
                AddProfile(exe, picker.SelectedTitle);
        }

        /// <summary>
        /// Only the file name is kept, not its folder, because profiles are matched by exe name.
        /// </summary>
        private void OnAddFromFile(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Выберите exe-файл игры",
                Filter = "Программы (*.exe)|*.exe"
            };
            if (dialog.ShowDialog(this) == true)
                AddProfile(Path.GetFileName(dialog.FileName), null);
        }

        /// <summary>
        /// An exe that already has a profile, compared case-insensitively, just selects that
        /// profile. Otherwise the name is the trimmed title, or the exe without extension (game.exe
        /// becomes game). Settings are copied from the first profile, auto-start is on, and
        /// selecting the new profile loads it into the controls.
        /// </summary>
        private void AddProfile(string exe, string? title)
        {
            if (_profiles.FirstOrDefault(p => string.Equals(p.Exe, exe, StringComparison.OrdinalIgnoreCase)) is { } existing)
            {
                ProfileList.SelectedItem = existing;
                return;
            }
            var name = string.IsNullOrWhiteSpace(title)
                ? Path.GetFileNameWithoutExtension(exe)
                : title.Trim();
            var profile = new GameProfile { Name = name, Exe = exe, AutoStart = true };
            profile.CopySettingsFrom(_profiles[0]);
            _profiles.Add(profile);
            ProfileList.SelectedItem = profile;
            ProfileList.ScrollIntoView(profile);
            ScheduleSave();
            ResolveCovers();
        }

        /// <summary>
        /// The global profile is never removed. Afterwards the item now at the same index is
        /// selected, or the last one: deleting index 2 of 3 leaves 2 items, and index 1 is
        /// selected.
        /// </summary>
        private void OnDeleteProfile(object sender, RoutedEventArgs e)
        {
            if (SelectedProfile is not { IsGlobal: false } profile) return;
            var index = _profiles.IndexOf(profile);
            _profiles.Remove(profile);
            ProfileList.SelectedIndex = Math.Min(index, _profiles.Count - 1);
            ScheduleSave();
        }

        /// <summary>
        /// A global profile resets to defaults; any other copies the first profile. The profile
        /// changed under the controls, so OnProfileSelected reloads them; its arguments are never
        /// read.
        /// </summary>
        private void OnResetProfile(object sender, RoutedEventArgs e)
        {
            if (SelectedProfile is not { } profile) return;
            if (profile.IsGlobal) profile.ResetSettings(); else profile.CopySettingsFrom(_profiles[0]);
            OnProfileSelected(ProfileList, null!);
            ScheduleSave();
        }

        // --- hotkeys ---------------------------------------------------------

        private void OnHotkeyFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var box = (TextBox)sender;
            _hotkeyBeforeEdit = box.Text;
            box.Text = "нажмите клавиши…";
        }

        /// <summary>
        /// The prompt still showing means no chord was taken, so the previous hotkey comes back.
        /// </summary>
        private void OnHotkeyBlur(object sender, KeyboardFocusChangedEventArgs e)
        {
            var box = (TextBox)sender;
            if (box.Text == "нажмите клавиши…") box.Text = _hotkeyBeforeEdit;
        }

        /// <summary>
        /// Handling PreviewKeyDown keeps the read-only box from processing keys. With Alt held, WPF
        /// reports Key.System and puts the real key in SystemKey.
        /// </summary>
        private void OnHotkeyKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;
            var box = (TextBox)sender;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Escape cancels: it restores the old chord and moves focus away, which runs
            // OnHotkeyBlur with the text already restored.
            if (key == Key.Escape)
            {
                box.Text = _hotkeyBeforeEdit;
                Keyboard.ClearFocus();
                ProfileList.Focus();
                return;
            }
            var name = HotkeyKeyName(key);
            if (name == null) return; // modifier alone - waits for the final key
            // Modifiers are always written in the order Ctrl, Alt, Shift, Win, so the same chord
            // always yields the same string.
            var chord = new StringBuilder();
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) chord.Append("Ctrl+");
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) chord.Append("Alt+");
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) chord.Append("Shift+");
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) chord.Append("Win+");
            // Without a modifier, only the function keys pass: F8 becomes the hotkey, while a
            // bare 7, Q or F is ignored and capture keeps waiting.
            if (chord.Length == 0 && key is not (>= Key.F1 and <= Key.F24)) return; // bare letter or digit
            chord.Append(name);
            var hotkey = chord.ToString();
            // The other box is compared case-insensitively; on a match the chord is dropped and
            // capture keeps waiting.
            if (new[] { ToggleHotkeyBox, OsdHotkeyBox }.Any(other => other != box && string.Equals(hotkey, other.Text, StringComparison.OrdinalIgnoreCase)))
                return; // the same hotkey on both actions would conflict
            box.Text = hotkey;
            _hotkeyBeforeEdit = hotkey;
            // Both settings are taken from both boxes, so either edit leaves the pair consistent.
            _settings.Hotkeys.Toggle = ToggleHotkeyBox.Text;
            _settings.Hotkeys.Osd = OsdHotkeyBox.Text;
            Keyboard.ClearFocus();
            ProfileList.Focus();
            ScheduleSave();
        }

        /// <summary>
        /// Maps a key to the name used in chords. D0–D9 become digits (D7 gives 7), letters and
        /// F-keys use their enum names, and a few navigation keys get fixed names. Modifiers and
        /// everything else return null.
        /// </summary>
        private static string? HotkeyKeyName(Key key)
        {
            if (key is >= Key.F1 and <= Key.F24) return key.ToString();
            if (key is >= Key.D0 and <= Key.D9) return ((char)('0' + (key - Key.D0))).ToString();
            if (key is >= Key.A and <= Key.Z) return key.ToString();
            return key switch
            {
                Key.Home => "Home", Key.End => "End", Key.Insert => "Insert", Key.Delete => "Delete",
                Key.PageUp => "PageUp", Key.PageDown => "PageDown", Key.Pause => "Pause", Key.Scroll => "ScrollLock",
                _ => null
            };
        }

        // --- engine ----------------------------------------------------------

        private void OnEngineButton(object sender, RoutedEventArgs e)
        {
            // A second press stops the engine. Otherwise settings are saved first, so the engine
            // starts with the current values.
            if (_lossless != null) { StopLossless(); return; }
            SaveNow();
            // Prepare runs only when the install is not ready yet; a non-null result is an error
            // message and start is skipped.
            var prepared = LosslessInstall.Ready ? null : LosslessInstall.Prepare(_settings.LosslessFolder);
            if (prepared != null)
            {
                SetEngineError(prepared);
                return;
            }
            // The old error is cleared before the attempt, so a failure shows only its own
            // message.
            _engineError = null;
            StartLossless();
        }

        /// <summary>
        /// The folder must pass IsInstallFolder. It is saved before Prepare, so the choice persists
        /// even when preparation fails. If a controller already exists, StartLossless leaves it
        /// running as is.
        /// </summary>
        private void OnPickLosslessFolder(object sender, RoutedEventArgs e)
        {
            using var dialog = new Forms.FolderBrowserDialog
            {
                Description = "Папка, куда установлен Lossless Scaling (в ней лежит Lossless.dll)",
                UseDescriptionForTitle = true
            };
            if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
            var folder = dialog.SelectedPath;
            if (!LosslessInstall.IsInstallFolder(folder))
            {
                MessageBox.Show(this, "В этой папке нет Lossless.dll. Нужна папка, куда установлен Lossless Scaling.", "FrameLab",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _settings.LosslessFolder = folder;
            SaveNow();
            var prepared = LosslessInstall.Prepare(folder);
            if (prepared != null)
            {
                SetEngineError(prepared);
                return;
            }
            _engineError = null;
            StartLossless();
        }

        /// <summary>
        /// Runs on each timer tick and after every state change. Preview status comes first, then
        /// live status, then an empty EngineStatus, read as not running. Warnings are rebuilt from
        /// scratch each time, so stale messages vanish. The branches cover a missing install, a
        /// stopped engine, a running engine with no game, and an active game.
        /// </summary>
        private void UpdateStatus()
        {
            var status = _previewStatus ?? (_lossless?.ReadStatus() ?? new EngineStatus());
            SetEngineButton(status.Running);
            // Dot state 0 means not running, 1 running with no active game, 2 active.
            UpdateStatusDot(!status.Running ? 0 : status.Active ? 2 : 1);
            var warnings = new StringBuilder();
            var installMissing = !LosslessInstall.Ready;
            PickLosslessButton.Visibility = installMissing ? Visibility.Visible : Visibility.Collapsed;
            var profileName = SelectedProfile?.Name ?? "";
            string hint = "";

            if (installMissing)
            {
                CockpitTitle.Text = profileName;
                ShowStatus(null, "Lossless Scaling", "не найден");
                warnings.AppendLine("FrameLab работает поверх Lossless Scaling: установите его в Steam или укажите папку с ним.");
                ShowMetrics(null);
            }
            else if (!status.Running)
            {
                CockpitTitle.Text = profileName;
                ShowStatus(null, "Движок остановлен");
                ShowMetrics(null);
            }
            else if (!status.Active)
            {
                CockpitTitle.Text = profileName;
                ShowStatus("Lossless.dll - из вашей установки Lossless Scaling, без изменений",
                    "Движок работает", "ожидание игры");
                // Word joiners around each plus keep a chord such as Ctrl+Alt+F from wrapping
                // inside the hint.
                hint = "В игре нажмите " + _settings.Hotkeys.Toggle.Replace("+", "\u2060+\u2060") + " или включите автовключение в профиле игры";
                ShowMetrics(null);
            }
            else
            {
                // Profiles are matched by name. A global profile or no match shows the exe name
                // without its extension: game.exe shows as game.
                var matched = _profiles.FirstOrDefault(p => p.Name == status.Profile);
                CockpitTitle.Text = matched != null && !matched.IsGlobal
                    ? matched.Name : Path.GetFileNameWithoutExtension(status.Exe);
                var sync = status.SyncMode == "stable" ? "без разрывов" : "разрывы разрешены";
                var details = new StringBuilder($"{status.Exe} · профиль «{status.Profile}»\n");
                // Resolution is listed only when both capture and output widths are known.
                if (status.InputWidth > 0 && status.OutputWidth > 0)
                    details.Append($"Захват {status.InputWidth}×{status.InputHeight} → вывод {status.OutputWidth}×{status.OutputHeight} · ");
                details.Append($"{sync} · приоритет видеокарты {status.Priority}");
                details.Append(status.FpsLimit > 0
                    ? $" · кадры игры ограничены до {status.FpsLimit}" : " · кадры игры без ограничения");
                // Pause wins over the multiplier, and a multiplier below 2 wins over the mode, so
                // an X1 adaptive status reads as no generation.
                if (status.Paused)
                    ShowStatus(details.ToString(), "Движок на паузе", "игра не активна");
                else if (status.Multiplier < 2)
                    ShowStatus(details.ToString(), "Без генерации", "игра как есть");
                else if (status.LsfgMode == "adaptive")
                    ShowStatus(details.ToString(), "Движок работает", "Адаптивный",
                        status.TargetFps > 0 ? $"цель {status.TargetFps} к/с" : "цель — экран");
                else
                    ShowStatus(details.ToString(), "Движок работает", $"Множитель X{status.Multiplier}");
                ShowMetrics(status);
                // The limit state is warned about only when no limit is set, the state text is
                // non-empty and it does not report a restore.
                if (status.FpsLimit == 0 && status.LimitState != "" && !status.LimitState.Contains("Возвращено"))
                    warnings.AppendLine("Ограничение кадров: " + status.LimitState);
            }
            StatusHint.Text = hint;
            StatusHint.Visibility = hint == "" ? Visibility.Collapsed : Visibility.Visible;
            if (!string.IsNullOrEmpty(status.Error)) warnings.AppendLine("Ошибка: " + status.Error);
            // Drops the engine error that would repeat the missing-install warning.
            if (!string.IsNullOrEmpty(_engineError) &&
                !(installMissing && _engineError == LosslessInstall.NotFoundMessage))
                warnings.AppendLine(_engineError);
            ShowWarnings(warnings.ToString().TrimEnd());
        }

        /// <summary>
        /// Puts each part on its own line; a null details clears the tooltip.
        /// </summary>
        private void ShowStatus(string? details, params string[] parts)
        {
            StatusLine.Text = string.Join("\n", parts);
            StatusLine.ToolTip = details;
        }

        /// <summary>
        /// Collapses the warning block when the text is empty.
        /// </summary>
        private void ShowWarnings(string text)
        {
            StatusWarning.Text = text;
            StatusWarning.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Null status shows dashes and empty gauges. A game FPS of 0 still counts as a reading,
        /// while output needs to be above 0. Both gauges share one top: 72 and 144 in fixed mode
        /// give 144; adaptive with target 200 gives 200 at output 180, and 230 at output 230. All
        /// zeros give 1.
        /// </summary>
        private void ShowMetrics(EngineStatus? status)
        {
            GameFpsText.Text = status != null && status.GameFps >= 0
                ? status.GameFps.ToString("0", CultureInfo.InvariantCulture) : "—";
            OutputFpsText.Text = status != null && status.OutputFps > 0
                ? status.OutputFps.ToString("0", CultureInfo.InvariantCulture) : "—";
            var game = status != null && status.GameFps >= 0 ? status.GameFps : 0;
            var output = status != null && status.OutputFps > 0 ? status.OutputFps : 0;
            // One gauge scale serves both needles.
            var maximum = GaugeMaximum(Math.Max(output, game),
                status?.TargetFps ?? 0, status?.LsfgMode ?? "");
            GameGauge.HasValue = status != null && status.GameFps >= 0;
            OutputGauge.HasValue = status != null && status.OutputFps > 0;
            GameGauge.Maximum = maximum;
            OutputGauge.Maximum = maximum;
            // When not Lively, any running animation on Shown is removed and Shown is set to the
            // final value before Value changes.
            if (!Lively)
            {
                GameGauge.BeginAnimation(Gauge.ShownProperty, null);
                OutputGauge.BeginAnimation(Gauge.ShownProperty, null);
                GameGauge.Shown = game;
                OutputGauge.Shown = output;
            }
            GameGauge.Value = game;
            OutputGauge.Value = output;
        }

        /// <summary>
        /// DragMove blocks until the button is released, so Dragging is true for exactly the drag;
        /// finally resets it even if DragMove throws. Clicks on text boxes are left alone so text
        /// selection keeps working.
        /// </summary>
        private void OnWindowMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left || e.OriginalSource is TextBox) return;
            Dragging = true; // pauses the status dot's blink while the window moves
            try { DragMove(); } finally { Dragging = false; }
        }

        private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// Goes through OnClosing, which may only hide the window.
        /// </summary>
        private void OnClose(object sender, RoutedEventArgs e) => Close();

        // With close-to-tray on, closing only hides the window unless an exit was requested.
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Saves even when only hiding; preview mode never saves.
            if (!PreviewOnly) SaveNow();
            // Close-to-tray cancels the close and hides the window; polling and the engine keep
            // running.
            if (!ExitRequested && _settings.CloseToTray)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            // A real close stops polling and disposes the engine before the base handler runs.
            _statusTimer.Stop();
            _lossless?.Dispose();
            _lossless = null;
            base.OnClosing(e);
        }

        /// <summary>
        /// Closing the main window for real calls App.ExitApplication, so it ends the application.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            ((App)Application.Current).ExitApplication();
        }

        /// <summary>
        /// Builds the help text from the current hotkeys; the key line appears only when a short
        /// key exists, and the version comes from UpdateCheck.Current.
        /// </summary>
        private void OnHelp(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this,
                "FrameLab — оболочка для Lossless Scaling. Генерацию кадров делает " +
                "движок Lossless Scaling из вашей установки, без изменений; FrameLab добавляет к нему " +
                "профили игр, автовключение, ограничение кадров игры драйвером видеокарты, " +
                "приоритет видеокарты, счётчик на экране и уведомления.\n\n" +
                $"• {_settings.Hotkeys.Toggle} — включить или выключить в активной игре\n" +
                $"• {_settings.Hotkeys.Osd} — скрыть или показать счётчик на экране\n\n" +
                "Профили: у каждой игры свои настройки. Игры без профиля используют «Глобальный». " +
                "С автовключением FrameLab включается сам, когда игра становится активным окном. " +
                "Правый щелчок по профилю — сбросить его настройки или удалить.\n\n" +
                "Игра должна работать в окне или в полноэкранном окне без рамки.\n\n" +
                "FrameLab не связан с разработчиком Lossless Scaling. Lossless Scaling — продукт THS, " +
                "его нужно купить и установить отдельно.\n\n" +
                "Страница программы, обновления и поддержка: valvavex.example/framelab\n" +
                (App.LicenseShortKey != "" ? "Ключ: " + App.LicenseShortKey + "\n" : "") +
                $"\nFrameLab {UpdateCheck.Current.ToString(3)} · by brivelor", "FrameLab", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        /// <summary>
        /// Each call returns a new animation: it jumps to from at time 0, then eases to to over 250
        /// ms with Motion.EaseOut, so it always restarts from from even mid-animation.
        /// </summary>
        internal static DoubleAnimationUsingKeyFrames Transition(double from, double to)
        {
            var animation = new DoubleAnimationUsingKeyFrames();
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            animation.KeyFrames.Add(new SplineDoubleKeyFrame(to,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250)), Motion.EaseOut));
            return animation;
        }
    }
}
