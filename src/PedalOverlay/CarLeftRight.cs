using RaceOverlay.App;
using RaceOverlay.Race;
using TwitchAuth;

namespace PedalOverlay;

/// How the mirror widget looks: whether a close car is drawn as a car-shaped icon
/// or as a bar, and the bar's dimensions.
internal readonly record struct CarBarLayout(
    OverlapLayout View, bool Cars, int BarWidth, int BarLength, int BarGap)
{
    /// <summary>
    /// Cars is true only when the style option equals the rX label, and any other style draws bars.
    /// The bar sizes are copied either way.
    /// </summary>
    public static CarBarLayout FromOptions(in OverlapLayout v, RaceOverlay.App.CarLeftRightOptions options) =>
        new(v, options.Style == Localization.Labels.rX(), options.BarWidth, options.BarLength, options.BarGap);

    // Whether a redraw with `o` would look the same.
    public bool IsSameLayout(in CarBarLayout o) => Cars == o.Cars && (Cars || (BarWidth == o.BarWidth && BarLength == o.BarLength && BarGap == o.BarGap));
}
