using System.Globalization;
using System.Numerics;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using Vortice.Direct2D1;
using Vortice.DirectWrite;

namespace PedalOverlay;

/// <summary>What the pit helper counts down to: the lane's entry, the car's box or the lane's exit.</summary>
internal enum PitTarget { Entry, Box, Exit }

/// <summary>
/// The pit helper: the next point on the way through the pits and how far it is in metres (int.MinValue when the lane
/// is not known yet), and the speed against the pit limit in the display units (above zero: too fast; int.MinValue
/// when the limit is not known).
/// </summary>
internal readonly record struct PitHelperState(PitTarget Target, int Metres, int Over, UnitSystem Units);

/// <summary>The pit helper's card: the point and the distance to it on the left, the speed against the limit on the right.</summary>
internal static class PitHelperRenderer
{
    private const float Width = 200f, Height = 58f, Pad = 10f;

    public static readonly WidgetAnchor DefaultPlace = new(false, false, 0, 300, false, true, 0);

    /// <summary>
    /// The card has a fixed size whatever the state.
    /// </summary>
    public static Vector2 ComputeSize(in PitHelperState d) => new(Width, Height);

    public static void Draw(ID2D1DeviceContext dc, in PitHelperState d, in WidgetStyle look, float scale, GraphicsHost host)
    {
        var before = dc.Transform;
        dc.Transform = Matrix3x2.CreateScale(scale) * before;
        var style = OverlayPainter.CreateStyle(in look);
        // The brush is disposed when the method returns.
        using var brush = dc.CreateSolidColorBrush(OverlayPainter.IvoryColor);
        WidgetPainter.DrawPanel(dc, brush, in style, Width, Height, 4f);
        var inv = CultureInfo.InvariantCulture;
        bool imperial = d.Units == UnitSystem.Imperial;
        string caption = d.Target switch { PitTarget.Entry => "PIT ENTRY", PitTarget.Box => "BOX", _ => "PIT EXIT" };
        // Metres to feet, rounded to a whole number (half to even): 100 m gives 328 ft.
        string distance = d.Metres == int.MinValue ? WeatherText.MissingText
            : imperial ? Math.Round(d.Metres * 3.28084).ToString(inv) + " ft" : d.Metres.ToString(inv) + " m";
        WidgetPainter.DrawTextWithShadow(dc, brush, caption, Pad, 6f, 11f, FontWeight.SemiBold, 0.08f, style.DimColor, false, style.Shadow, AppStrings.FontUI, 1.55f);
        WidgetPainter.DrawTextWithShadow(dc, brush, distance, Pad, 22f, 22f, FontWeight.SemiBold, 0f, style.Text, false, style.Shadow, AppStrings.FontUI, 1.1f);
        WidgetPainter.DrawTextWithShadow(dc, brush, "LIMIT", Width - Pad, 6f, 11f, FontWeight.SemiBold, 0.08f, style.DimColor, true, style.Shadow, AppStrings.FontUI, 1.55f);
        // Only a positive excess gets a "+"; zero and below are printed as they are, e.g. "+5" or
        // "-3".
        string over = d.Over == int.MinValue ? WeatherText.MissingText
            : (d.Over > 0 ? "+" : "") + d.Over.ToString(inv) + " " + TwitchAuth.Units.SpeedUnit(d.Units);
        // Missing is dim, over the limit uses Down, at or under the limit uses GainColor.
        WidgetPainter.DrawTextWithShadow(dc, brush, over, Width - Pad, 24f, 18f, FontWeight.SemiBold, 0f,
            d.Over == int.MinValue ? style.DimColor : d.Over > 0 ? style.Down : style.GainColor, true, style.Shadow, AppStrings.FontUI, 1.1f);
        // The glow is drawn last, on top of the text.
        if (style.Glass)
            WidgetPainter.DrawGlow(dc, in style, Width, Height, 4f);
        dc.Transform = before;
    }
}
