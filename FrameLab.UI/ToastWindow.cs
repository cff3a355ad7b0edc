/*
 * Shows a single click-through, never-focused banner on the player's monitor, or renders the same
 * banner over an image into a PNG. Show either reuses the live banner or builds a new one. The
 * constructor builds the visual tree through Fill and hooks the window events. OnSourceInitialized
 * sets the Win32 styles and the screen-height scale, Place positions the window in device pixels,
 * and Play runs the fade and hold timelines. The static _current field and the per-window
 * _generation counter make sure that only the newest banner, and only its newest showing, can
 * close the window.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace FrameLab.UI;

/// <summary>
/// Короткое подтверждение сохранения — плашка над окном проигрывателя.
/// Окно никогда не получает фокус и пропускает клики. Размер считается от высоты экрана
/// проигрывателя с поправкой на масштаб его монитора, поэтому плашка выглядит одинаково
/// на любых мониторах.
/// </summary>
public sealed class ToastWindow : Window
{
    /// <summary>
    /// Extended window style flags that OnSourceInitialized ORs into the existing style through
    /// SetWindowLong.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;

    /// <summary>
    /// Flags for SetWindowPos in Place: the window keeps the size SizeToContent gave it and is not
    /// activated.
    /// </summary>
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoActivate = 0x0010;

    // Длительности в миллисекундах.
    private const double FadeIn = 220;
    private const double Hold = 2300;
    private const double FadeOut = 450;
    /// <summary>
    /// StillShow is used only when Motion.Off is true, as the time the banner stays fully visible
    /// before closing.
    /// </summary>
    private const double StillShow = 3000;

    /// <summary>
    /// The one live banner for the whole process; Show replaces it or reuses it, and its Closed
    /// handler clears it.
    /// </summary>
    private static ToastWindow? _current;
    private readonly nint _target;
    /// <summary>
    /// Play increments this on every call; a pending close fires only if its captured value still
    /// equals the current one.
    /// </summary>
    private int _generation;

    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    private static readonly System.Windows.Media.Brush TitleInk = Frozen(Color.FromRgb(0xE6, 0xE9, 0xEC));
    private static readonly System.Windows.Media.Brush SubtitleInk = Frozen(Color.FromRgb(0x8A, 0x93, 0x9B));
    private static readonly System.Windows.Media.Brush DigitsInk = Frozen(Color.FromRgb(0xFF, 0x99, 0x00));
    private static readonly System.Windows.Media.Brush LightInk = Frozen(Color.FromRgb(0xC7, 0xCF, 0xD3));

    private static readonly FontFamily Segoe = new("Segoe UI");
    private static readonly FontFamily Consolas = new("Consolas");

    /// <summary>
    /// _fit is a layout scale set once in OnSourceInitialized; _shift and _zoom are render
    /// transforms that only Play animates.
    /// </summary>
    private readonly System.Windows.Media.ScaleTransform _fit = new();
    private readonly System.Windows.Media.TranslateTransform _shift = new();
    private readonly System.Windows.Media.ScaleTransform _zoom = new();
    /// <summary>
    /// The ratio of the screen height to 1440; it scales both the layout and the top gap in Place.
    /// </summary>
    private double _heightScale = 1;

    private static System.Windows.Media.Brush Frozen(Color color)
    {
        var brush = new System.Windows.Media.SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The progress line's transform is a field, so each rebuild in Fill reattaches the same
    /// instance that Play animates.
    /// </summary>
    private readonly ScaleTransform _lineScale = new();
    private readonly Grid _root = new();

    private ToastWindow(nint target, string title, string subtitle)
    {
        _target = target;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        IsHitTestVisible = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        // The window starts invisible and far off-screen, so nothing flashes at a default position
        // before Place and Play run.
        Opacity = 0;
        Left = -20000;
        Top = -20000;

        // A LayoutTransform takes part in measuring, so the SizeToContent window grows with _fit;
        // the render transforms on _root animate without resizing the window.
        var frame = new Grid { LayoutTransform = _fit };
        _root.RenderTransformOrigin = new Point(0.5, 0.5);
        var motion = new TransformGroup();
        motion.Children.Add(_zoom);
        motion.Children.Add(_shift);
        _root.RenderTransform = motion;
        _root.Margin = new Thickness(1); // запас для тени
        frame.Children.Add(_root);
        Content = frame;

        Fill(title, subtitle);
        SourceInitialized += OnSourceInitialized;
        // Placing needs the loaded window and its ActualWidth; SizeChanged places it again when
        // new text from Fill changes the width.
        Loaded += (_, _) => { Place(); Play(entry: true); };
        SizeChanged += (_, _) => Place();
    }

    /// <summary>
    /// The caller passes the player window handle; with an empty subtitle the compact layout is
    /// used.
    /// </summary>
    public static void Show(nint target, string title, string subtitle = "")
    {
        try
        {
            // Тот же проигрыватель — плашка на месте, другие слова: без нового появления.
            if (_current is not null && _current._target == target && _current.IsLoaded)
            {
                _current.Fill(title, subtitle);
                _current.Play(entry: false);
                return;
            }
            // A different target or a closed window means the old banner is closed and a new one
            // is built with a fresh entry animation.
            _current?.Close();
            var toast = new ToastWindow(target, title, subtitle);
            _current = toast;
            // This guard keeps an older banner's late Closed event from clearing a newer _current.
            toast.Closed += (_, _) => { if (ReferenceEquals(_current, toast)) _current = null; };
            toast.Show();
        }
        catch (Exception exception)
        {
            // Плашка только подтверждает действие; её сбой пишется в лог и не роняет вызывающий код.
            LosslessEngine.Log("плашка не показана: " + exception.Message);
            // After a failure _current is cleared, so the next call starts over with a new window.
            _current = null;
        }
    }

    /// <summary>
    /// Снимок плашки поверх кадра <paramref name="scene"/> в PNG — для сравнения с эталоном.
    /// </summary>
    public static void RenderPreview(string title, string subtitle, string scene, string output)
    {
        // Builds the banner without ever showing the window and draws it onto the scene image at
        // full pixel size.
        const double lineShown = 0.6;
        var toast = new ToastWindow(nint.Zero, title, subtitle);
        ((Grid)toast.Content).Children.Remove(toast._root);
        toast.Content = null;
        // A line scale of 0.6 leaves the left 60% of the progress line drawn.
        toast._lineScale.ScaleX = lineShown;   // эталон снят в кадре, когда линия уже пробежала
        var source = new BitmapImage();
        source.BeginInit();
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.UriSource = new Uri(scene);
        source.EndInit();
        // The canvas takes the image's pixel size and is rendered at 96 dpi, so one layout unit is
        // one output pixel.
        var canvas = new Grid { Width = source.PixelWidth, Height = source.PixelHeight, UseLayoutRounding = true };
        TextOptions.SetTextFormattingMode(canvas, TextFormattingMode.Ideal);
        canvas.Children.Add(new System.Windows.Controls.Image { Source = source, Stretch = Stretch.Fill });
        toast._root.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        toast._root.VerticalAlignment = VerticalAlignment.Top;
        toast._root.Margin = new Thickness(1, 40, 1, 0);
        canvas.Children.Add(toast._root);
        // The canvas is outside any window, so measure, arrange and layout have to be run by hand
        // before rendering.
        canvas.Measure(new Size(source.PixelWidth, source.PixelHeight));
        canvas.Arrange(new Rect(0, 0, source.PixelWidth, source.PixelHeight));
        canvas.UpdateLayout();
        var target = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(canvas);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var stream = System.IO.File.Create(output);
        encoder.Save(stream);
    }

    /// <summary>
    /// Rebuilds the banner contents inside _root; an empty subtitle picks the smaller radius, icon,
    /// height, padding and title size, and leaves out the second line.
    /// </summary>
    private void Fill(string title, string subtitle)
    {
        bool compact = subtitle == "";
        double radius = compact ? 14 : 16;
        double markSize = compact ? 32 : 40;

        // Clearing first means a repeat call from Show replaces the tree; the order of adding sets
        // the z-order: outline, panel, inner edge, top rim and progress line.
        _root.Children.Clear();
        // Внешняя тёмная обводка.
        _root.Children.Add(new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(radius + 1),
            Margin = new Thickness(-1),
            BorderBrush = Frozen(Color.FromArgb(0x59, 0, 0, 0)),
            BorderThickness = new Thickness(1),
        });

        // A vertical gradient at angle 90 for the card background.
        var card = new LinearGradientBrush(Color.FromArgb(230, 28, 32, 36), Color.FromArgb(230, 18, 20, 23), 90);
        card.Freeze();
        var panel = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = card,
            MinHeight = compact ? 56 : 76,
            MaxWidth = 900,
            Padding = compact ? new Thickness(12, 8, 18, 8) : new Thickness(14, 12, 18, 12),
        };
        _root.Children.Add(panel);

        var row = new System.Windows.Controls.Grid();
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        // Column 1 is a fixed 14-unit gap between the icon and the text; column 2 takes the
        // remaining width, so long text is cut with an ellipsis.
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(14) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        row.Children.Add(Mark(markSize, radius: compact ? 8 : 10));

        var text = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        System.Windows.Controls.Grid.SetColumn(text, 2);
        int titleSize = compact ? 20 : 22;
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = Segoe,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = titleSize,
            LineHeight = titleSize * 1.15,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = TitleInk,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (!compact)
        {
            var secondText = new TextBlock
            {
                FontFamily = Segoe,
                FontSize = 15,
                LineHeight = 18,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Foreground = SubtitleInk,
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The subtitle is parsed for style markers rather than set as plain Text.
            AddRuns(secondText, subtitle);
            text.Children.Add(secondText);
        }
        row.Children.Add(text);
        panel.Child = row;

        _root.Children.Add(new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(radius),
            BorderBrush = Frozen(Color.FromArgb(36, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
        });

        // A horizontal highlight that is transparent at both ends and strongest in the middle,
        // laid as a 1-unit line along the top edge.
        var rim = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        rim.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0xFF, 0xFF, 0xFF), 0));
        rim.GradientStops.Add(new GradientStop(Color.FromArgb(56, 0xFF, 0xFF, 0xFF), 0.5));
        rim.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0xFF, 0xFF, 0xFF), 1));
        rim.Freeze();
        _root.Children.Add(new System.Windows.Controls.Border
        {
            Height = 1,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(16, 0, 16, 0),
            Background = rim,
        });

        // Полоска хода внизу: сжимается, пока плашка держится на экране.
        var line = new System.Windows.Controls.Border
        {
            Height = 2,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(1),
            Background = Frozen(Color.FromArgb(0x40, 0x35, 0xB8, 0xB4)),
        };
        line.ClipToBounds = true;
        // The origin at the left edge means that lowering ScaleX shrinks the fill toward the left,
        // for example 0.25 leaves the left quarter.
        line.Child = new System.Windows.Controls.Border
        {
            Background = Frozen(Color.FromRgb(0x35, 0xB8, 0xB4)),
            RenderTransformOrigin = new Point(0, 0.5),
            RenderTransform = _lineScale,
        };
        _root.Children.Add(line);
    }

    /// <summary>
    /// Значок: плитка с градиентом и две рамки кадра, нарисованные вектором.
    /// </summary>
    private static System.Windows.FrameworkElement Mark(double size, double radius)
    {
        var tile = new LinearGradientBrush(Color.FromRgb(0x1C, 0x9B, 0x98), Color.FromRgb(0x11, 0x73, 0x71), 90);
        tile.Freeze();
        var glyph = new DrawingGroup();
        // The transparent 34×34 square fixes the drawing's bounds, so Stretch.Fill maps this full
        // box onto the tile instead of stretching only the two frames.
        glyph.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 34, 34))));
        glyph.Children.Add(new GeometryDrawing(Frozen(Color.FromRgb(0x0E, 0x66, 0x64)),
            new System.Windows.Media.Pen(Frozen(Color.FromArgb(230, 0xDF, 0xF7, 0xF6)), 1.6),
            new RectangleGeometry(new Rect(6, 9, 17, 12), 2.5, 2.5)));
        glyph.Children.Add(new GeometryDrawing(null,
            new System.Windows.Media.Pen(Frozen(Color.FromRgb(0xFF, 0x99, 0x00)), 1.8),
            new RectangleGeometry(new Rect(11, 13, 17, 12), 2.5, 2.5)));
        var glyphImage = new DrawingImage(glyph);
        glyphImage.Freeze();

        // The tile is square with side size; the gradient tile, the glyph and a faint edge are
        // stacked in that order.
        var mark = new System.Windows.Controls.Grid { Width = size, Height = size, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        mark.Children.Add(new System.Windows.Controls.Border { CornerRadius = new CornerRadius(radius), Background = tile });
        mark.Children.Add(new System.Windows.Controls.Image { Source = glyphImage, Stretch = Stretch.Fill });
        mark.Children.Add(new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(radius),
            BorderBrush = Frozen(Color.FromArgb(20, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
        });
        return mark;
    }

    /// <summary>
    /// Разбор подписи: управляющие символы \u0001–\u0004 переключают стиль следующего фрагмента
    /// (светлый текст, цифры Consolas с акцентом, обычный приглушенный, светлый Consolas).
    /// </summary>
    private static void AddRuns(TextBlock block, string markup)
    {
        const char light = '\u0001', digits = '\u0002', caption = '\u0003', lightMono = '\u0004';
        var part = new StringBuilder();
        // The caption style sets no properties, so that text keeps the block's own font and
        // SubtitleInk.
        char style = caption;
        void Flush()
        {
            // Consecutive markers or a marker at the end produce no empty runs.
            if (part.Length == 0) return;
            var run = new Run(part.ToString());
            switch (style)
            {
                case digits:
                    run.FontFamily = Consolas;
                    run.FontWeight = System.Windows.FontWeights.Bold;
                    run.Foreground = DigitsInk;
                    break;
                case light:
                    run.Foreground = LightInk;
                    break;
                case lightMono:
                    run.FontFamily = Consolas;
                    run.FontWeight = System.Windows.FontWeights.Bold;
                    run.Foreground = LightInk;
                    break;
            }
            block.Inlines.Add(run);
            part.Clear();
        }
        foreach (var character in markup)
        {
            if (character is light or digits or caption or lightMono) { Flush(); style = character; }
            else part.Append(character);
        }
        Flush();
    }

    /// <summary>
    /// Runs once the native handle exists and before the window is shown, so the styles and the
    /// scale are in place before the first layout.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        nint handle = new WindowInteropHelper(this).Handle;
        // The new flags are added to the existing extended style, which keeps the ones WPF already
        // set.
        SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExTransparent | WsExToolWindow | WsExNoActivate);
        var screen = Screen();
        // Масштаб — доля высоты экрана относительно 1440 строк.
        const double reference = 1440;
        // For example, a 2160-line screen gives a _heightScale of 1.5 and a 1080-line screen
        // gives 0.75.
        _heightScale = screen.Bounds.Height / reference;
        // Делим на масштаб монитора, чтобы размер плашки в пикселях зависел только от высоты экрана.
        double targetScale = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        // At 150% scaling on a 2160-line screen, _fit is 1.5/1.5 = 1, so the banner comes out 1.5
        // times its reference size in device pixels.
        _fit.ScaleX = _fit.ScaleY = _heightScale / targetScale;
    }

    /// <summary>
    /// Монитор проигрывателя; без окна — основной.
    /// </summary>
    private System.Windows.Forms.Screen Screen()
    {
        // A zero target, as in RenderPreview, falls back to the primary screen, or to the first
        // screen when there is no primary.
        return _target == nint.Zero
            ? System.Windows.Forms.Screen.PrimaryScreen ?? System.Windows.Forms.Screen.AllScreens[0]
            : System.Windows.Forms.Screen.FromHandle(_target);
    }

    /// <summary>
    /// Works in device pixels, because the screen bounds and SetWindowPos both use physical
    /// coordinates.
    /// </summary>
    private void Place()
    {
        if (!IsLoaded) return;
        // По горизонтали — центр экрана проигрывателя, не окна.
        var rect = Screen().Bounds;
        double dpi = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        // For example, an ActualWidth of 400 at a scale of 1.5 gives cx = 600; on a screen 2560
        // wide, x = Left + 980, with integer division rounding down.
        int cx = (int)Math.Round(ActualWidth * dpi);
        int x = rect.Left + (rect.Width - cx) / 2;
        // Отступ сверху — доля высоты экрана, а не постоянное число пикселей.
        double gap = 40.0 * _heightScale;
        // Subtracting round(_heightScale) cancels the 1-unit shadow margin of _root after
        // scaling, so the card's visible top edge sits at the gap.
        int y = rect.Top + (int)Math.Round(gap) - (int)Math.Round(1.0 * _heightScale);
        // HwndTopmost keeps the window above others; the 0 width and height are ignored because of
        // SwpNoSize.
        SetWindowPos(new WindowInteropHelper(this).Handle, HwndTopmost, x, y, 0, 0, SwpNoSize | SwpNoActivate);
    }

    private static readonly nint HwndTopmost = new(-1);

    /// <summary>
    /// Появление, удержание и исчезновение. Повторный вызов перезапускает показ без нового появления;
    /// закрывается только последний запущенный показ.
    /// </summary>
    private void Play(bool entry)
    {
        // Closures below capture this value, so timers or timelines from earlier calls become
        // no-ops once a newer Play has started.
        var generation = ++_generation;

        // Removing the animation lets the base value of 1 take effect, so every showing starts
        // with a full progress line.
        _lineScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _lineScale.ScaleX = 1;

        // With motion off, all running animations are removed and the progress line stays full
        // until the timer closes the window.
        if (Motion.Off)
        {
            // Без анимации: плашка видна сразу и закрывается через StillShow.
            BeginAnimation(OpacityProperty, null);
            _shift.BeginAnimation(TranslateTransform.YProperty, null);
            _zoom.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _zoom.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Opacity = 1;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(StillShow) };
            timer.Tick += (_, _) => { timer.Stop(); if (generation == _generation) Close(); };
            timer.Start();
            return;
        }

        // With entry, opacity goes 0→1 by 220 ms, holds to 2520 ms and fades to 0 at 2970 ms; on a
        // repeat it starts at 1, holds to 2300 ms and ends at 2750 ms.
        double appear = entry ? FadeIn : 0;
        double endHold = appear + Hold;
        var timeline = Frames(entry ? 0 : 1, (appear, 1), (endHold, 1), (endHold + FadeOut, 0));
        // Only the opacity timeline closes the window; the other timelines are visual only.
        timeline.Completed += (_, _) => { if (generation == _generation) Close(); };
        BeginAnimation(OpacityProperty, timeline);
        // The banner slides down 14 units on entry, then lifts 8 units while fading out.
        _shift.BeginAnimation(TranslateTransform.YProperty, Frames(entry ? -14 : 0, (appear, 0), (endHold, 0), (endHold + FadeOut, -8)));
        var size = Frames(entry ? 0.98 : 1.0, (appear, 1));
        _zoom.BeginAnimation(ScaleTransform.ScaleXProperty, size);
        _zoom.BeginAnimation(ScaleTransform.ScaleYProperty, size);
        // The drain starts when the fade-in ends and lasts exactly the hold, so it reaches zero as
        // the fade-out begins.
        var drain = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(Hold)) { BeginTime = TimeSpan.FromMilliseconds(appear) };
        _lineScale.BeginAnimation(ScaleTransform.ScaleXProperty, drain);
    }

    /// <summary>
    /// Key times are absolute offsets from the start; a discrete keyframe at zero sets the starting
    /// value, and each later point is reached with the EaseOut curve.
    /// </summary>
    private static DoubleAnimationUsingKeyFrames Frames(double from, params (double at, double to)[] points)
    {
        var movement = new DoubleAnimationUsingKeyFrames();
        movement.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        foreach (var (at, to) in points)
            movement.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(at)), Motion.EaseOut));
        return movement;
    }
}
