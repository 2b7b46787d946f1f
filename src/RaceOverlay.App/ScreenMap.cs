using System.Windows;
using System.Windows.Controls;
using PedalOverlay;

namespace RaceOverlay.App;

// A map of the screens: child 0 is a line across the top, then one child
// per screen, scaled into the area below it.
sealed class ScreenMap : Panel
{
    const double Gap = 12;       // 0.75rem under the line
    const double Inset = 2;      // 0.125rem inside each rectangle
    const double Tallest = 200;  // height cap for the map
    readonly IReadOnlyList<ScreenRect> screens;

    public ScreenMap(IReadOnlyList<ScreenRect> screens) => this.screens = screens;

    // One scale for the union of all screens: fit to the width, capped at
    // the tallest height, and centred horizontally.
    (double Scale, double Ox, double Oy) Fit(double width)
    {
        // Min and Max throw on an empty list, so at least one screen is required.
        var min_x = screens.Min(s => s.X); var min_y = screens.Min(s => s.Y);
        var union_w = screens.Max(s => s.Right) - min_x;
        var union_h = screens.Max(s => s.Bottom) - min_y;
        // One scale for both axes keeps screen proportions. Screens spanning 3840x1080 in 400 wide
        // give Min(400/3840, 200/1080) = Min(0.104, 0.185) = 0.104.
        var scale = Math.Min(width / union_w, Tallest / union_h);

        // Subtracting min_x and min_y times scale moves the union's top-left corner to the origin,
        // so negative screen coordinates still land inside the panel.
        return (scale, (width - union_w * scale) / 2 - min_x * scale, -min_y * scale);
    }

    double MapHeight(double scale) =>
        (screens.Max(s => s.Bottom) - screens.Min(s => s.Y)) * scale;

    static Rect Tile(ScreenRect s, double scale, double ox, double oy) => new(
        ox + s.X * scale + Inset, oy + s.Y * scale + Inset,
        Math.Max(0, s.Width * scale - 2 * Inset), Math.Max(0, s.Height * scale - 2 * Inset));

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width becomes 0, which gives a scale of 0 and zero-sized tiles.
        var width = double.IsFinite(available.Width) ? available.Width : 0;

        var outline = InternalChildren[0];
        outline.Measure(new(width, double.PositiveInfinity));
        var scale = Fit(width).Scale;

        for (var i = 0; i < screens.Count; i++)
            InternalChildren[i + 1].Measure(Tile(screens[i], scale, 0, 0).Size);

        return new(width, outline.DesiredSize.Height + Gap + MapHeight(scale));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var outline = InternalChildren[0];
        outline.Arrange(new(0, 0, final.Width, outline.DesiredSize.Height));

        var (scale, ox, oy) = Fit(final.Width);
        var y0 = oy + outline.DesiredSize.Height + Gap;

        for (var i = 0; i < screens.Count; i++)
            InternalChildren[i + 1].Arrange(Tile(screens[i], scale, ox, y0));

        return final;
    }
}
