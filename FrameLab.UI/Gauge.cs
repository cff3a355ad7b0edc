/*
 * The round dial of the main window's cockpit: a grey 270-degree track and, over it, an arc for
 * Shown out of Maximum. MainWindow sets Maximum, HasValue and Value on every status refresh. While
 * the window is Lively, a new Value animates Shown to it; otherwise MainWindow sets Shown itself and
 * the dial jumps. Everything is drawn in OnRender, and Shown, Maximum and HasValue redraw it.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FrameLab.UI;

/// <summary>
/// Циферблат частоты кадров: дуга показывает <see cref="Shown"/> из <see cref="Maximum"/>.
/// </summary>
public sealed class Gauge : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(Gauge), new PropertyMetadata(0d, (d, _) => ((Gauge)d).OnValueChanged()));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(Gauge), new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty HasValueProperty = DependencyProperty.Register(
        nameof(HasValue), typeof(bool), typeof(Gauge), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The value the arc shows now; it trails Value while an animation runs.</summary>
    public static readonly DependencyProperty ShownProperty = DependencyProperty.Register(
        nameof(Shown), typeof(double), typeof(Gauge), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The track spans 270 degrees, open at the bottom.</summary>
    private const double StartAngle = 135, Sweep = 270;
    private static readonly Pen Track = (Pen)new Pen(new SolidColorBrush(Color.FromRgb(0x2A, 0x33, 0x38)), 8).GetAsFrozen();
    private static readonly Pen Fill = (Pen)new Pen(new SolidColorBrush(Color.FromRgb(0x35, 0xB8, 0xB4)), 8)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }.GetAsFrozen();

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public bool HasValue { get => (bool)GetValue(HasValueProperty); set => SetValue(HasValueProperty, value); }
    public double Shown { get => (double)GetValue(ShownProperty); set => SetValue(ShownProperty, value); }

    /// <summary>
    /// Animates Shown from where it stands to the new Value, only while the window is Lively.
    /// </summary>
    private void OnValueChanged()
    {
        if (Window.GetWindow(this) is MainWindow { Lively: true })
            BeginAnimation(ShownProperty, new DoubleAnimation(Value, TimeSpan.FromMilliseconds(400)) { EasingFunction = new QuadraticEase() });
    }

    protected override void OnRender(DrawingContext dc)
    {
        var radius = Math.Min(ActualWidth, ActualHeight) / 2 - Track.Thickness;
        if (radius <= 0) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        dc.DrawGeometry(null, Track, Arc(center, radius, Sweep));
        var share = HasValue ? Math.Clamp(Shown / Math.Max(Maximum, 1), 0, 1) : 0;
        if (share > 0)
            dc.DrawGeometry(null, Fill, Arc(center, radius, Sweep * share));
    }

    private static Geometry Arc(Point center, double radius, double sweep)
    {
        Point At(double angle) => new(center.X + radius * Math.Cos(angle * Math.PI / 180),
                                      center.Y + radius * Math.Sin(angle * Math.PI / 180));
        var figure = new PathFigure { StartPoint = At(StartAngle) };
        figure.Segments.Add(new ArcSegment(At(StartAngle + sweep), new Size(radius, radius), 0,
            sweep > 180, SweepDirection.Clockwise, true));
        return new PathGeometry(new[] { figure });
    }
}
