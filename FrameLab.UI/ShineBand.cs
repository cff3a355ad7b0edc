/*
 * The start button's moving highlight: a soft white band that sweeps across the button from left
 * to right and starts again. The EngineStartButton template binds Running to the main window's
 * Lively, so the band moves only while the window is shown and motion is allowed; without it the
 * band is not drawn at all. The sweep is an animation of the private Offset property, which OnRender
 * turns into the band's position.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FrameLab.UI;

/// <summary>
/// Блик, пробегающий по кнопке запуска.
/// </summary>
public sealed class ShineBand : FrameworkElement
{
    /// <summary>Бежит ли блик; шаблон кнопки связывает его с Lively окна.</summary>
    public static readonly DependencyProperty RunningProperty = DependencyProperty.Register(
        nameof(Running), typeof(bool), typeof(ShineBand), new PropertyMetadata(false, (d, _) => ((ShineBand)d).Restart()));

    /// <summary>0 puts the band just left of the button, 1 just right of it.</summary>
    private static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(
        "Offset", typeof(double), typeof(ShineBand), new FrameworkPropertyMetadata(-1d, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Brush Band = (Brush)new LinearGradientBrush(new GradientStopCollection
    {
        new(Color.FromArgb(0, 255, 255, 255), 0),
        new(Color.FromArgb(70, 255, 255, 255), 0.5),
        new(Color.FromArgb(0, 255, 255, 255), 1),
    }, 0).GetAsFrozen();

    public ShineBand() => IsHitTestVisible = false;

    public bool Running { get => (bool)GetValue(RunningProperty); set => SetValue(RunningProperty, value); }

    /// <summary>Останавливает блик для замера нагрузки.</summary>
    public void StopForCheck() => BeginAnimation(OffsetProperty, null);

    private void Restart()
    {
        if (!Running)
        {
            BeginAnimation(OffsetProperty, null);
            return;
        }
        // A 1.2 s sweep, then a pause of 2.4 s before the next one.
        var sweep = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(3.6) };
        sweep.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        sweep.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.2)), Motion.Ease));
        Timeline.SetDesiredFrameRate(sweep, 30);
        BeginAnimation(OffsetProperty, sweep);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var offset = (double)GetValue(OffsetProperty);
        if (offset is < 0 or >= 1 || ActualWidth <= 0) return;
        var width = ActualWidth / 3;
        var left = -width + offset * (ActualWidth + width);
        dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        dc.DrawRectangle(Band, null, new Rect(left, 0, width, ActualHeight));
        dc.Pop();
    }
}
