/*
 * Holds the shared animation switch and timing curves. Off is true when the app's own Still
 * setting is on or Windows client-area animation is disabled. When Off is true, Fast and Quick
 * become zero key times. EaseOut shapes every keyframe that ToastWindow builds.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace FrameLab.UI;

/// <summary>
/// Общие длительности и кривые анимации.
///
/// <see cref="Off"/> учитывает и системную настройку анимации, и собственный
/// запрет <see cref="Still"/>.
/// </summary>
public static class Motion
{
    /// <summary>Собственный запрет анимации в настройках.</summary>
    public static bool Still { get; set; }

    /// <summary>
    /// This is read on every call, so changes to Still or the system setting take effect on the
    /// next animation.
    /// </summary>
    public static bool Off => Still || !SystemParameters.ClientAreaAnimation;
    public static KeyTime Fast => KeyTime.FromTimeSpan(Off ? TimeSpan.Zero : TimeSpan.FromMilliseconds(200));
    public static KeyTime Quick => KeyTime.FromTimeSpan(Off ? TimeSpan.Zero : TimeSpan.FromMilliseconds(150));

    /// <summary>cubic-bezier(.25,.1,.25,1).</summary>
    public static KeySpline Ease => new(0.25, 0.1, 0.25, 1);

    /// <summary>cubic-bezier(0,0,.58,1): появление и выезд.</summary>
    public static KeySpline EaseOut => new(0, 0, 0.58, 1);
}
