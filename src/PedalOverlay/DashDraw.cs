/*
 * Draws a fixed-size lap statistics panel: a header with a lap count, three stat columns, and a
 * range track with markers and axis labels. The panel is drawn in device-independent units under a
 * scale transform, which is restored afterwards. LapSummary pairs the statistics with a formatted
 * count of clean laps for the header.
 */
using System.Globalization;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using App.Fuel.Projection;
using RaceOverlay.Rendering;
using RectangleF = System.Drawing.RectangleF;

namespace PedalOverlay;

internal static class DashPainter {
    private const float Pad = 12f;
    private const float WidthDip = 276f;
    private const float SpeedH = 18f, SpecsH = 8f;
    private const float GearH = 17f;
    private const float BarH = 24f, LitsPad = 14f;
    private const float BarMarginY = 6f;
    private const float MarkerW = 3f, MarkerH = 14f;
    private const float StatLabelH = 17f;
    private const string Font = "Geist, 'Segoe UI'";

    public static readonly WidgetAnchor DefaultDashOptions = new(false, false, 0, 185, false, true, (int)MathF.Ceiling(315f));

    private static readonly Vector2 Design = new(WidthDip, 134f);

    /// <summary>
    /// The size is always the fixed design size, whatever the data.
    /// </summary>
    public static Vector2 GetPanelSize(in LapSummary d) => Design;

    /// <summary>
    /// For example, scaling 1.25 gives 345 × 168, because 167.5 rounds to the even 168.
    /// </summary>
    public static (int Width, int Height) GetPixelSize(in LapSummary d, float scaling) => ((int)MathF.Round(Design.X * scaling), (int)MathF.Round(Design.Y * scaling));

    public static void Draw(ID2D1DeviceContext context, in LapSummary d, in WidgetStyle look, float scaling)
    {
        var previous = context.Transform;
        // Prepending the scale lets all the coordinates below stay in design units.
        context.Transform = Matrix3x2.CreateScale(scaling) * previous;
        var (width, height) = GetPixelSize(in d, scaling);
        // Recovered from the rounded pixels, so at 1.25 the height becomes 168 / 1.25 = 134.4, not
        // exactly 134.
        var dipW = width / scaling;
        var dipH = height / scaling;

        var p = OverlayPainter.CreateStyle(in look);
        // One brush is recolored for each element and freed when Draw returns.
        using var brush = context.CreateSolidColorBrush(OverlayPainter.IvoryColor);

        WidgetPainter.DrawPanel(context, brush, in p, dipW, dipH, 4f);

        var s = d.View;

        WidgetPainter.DrawTextWithShadow(context, brush, Localization.Labels.sK(), Pad, Pad, 11f, FontWeight.SemiBold, 0.08f, p.DimColor, false, p.Shadow, Font, 1.55f);
        WidgetPainter.DrawTextWithShadow(context, brush, d.Laps, dipW - Pad, Pad, 11f, FontWeight.Normal, 0.06f, p.DimColor, true, p.Shadow, Font, 1.55f);

        // 12 + 18 + 8 = 38.
        var specsY = Pad + SpeedH + SpecsH;
        // At a width of 276 the gap is (276 − 24) / 3 = 84, so the columns start at 12, 96 and
        // 180.
        var colGap = (dipW - BarH) / 3f;
        DrawStat(context, brush, Localization.Labels.sk(), s.Best, p.Purple, Pad, specsY, p);
        DrawStat(context, brush, Localization.Labels.sL(), s.Median, p.Text, Pad + colGap, specsY, p);
        DrawStat(context, brush, Localization.Labels.sl(), s.StdDev, p.GainColor, Pad + 2f * colGap, specsY, p);

        // 38 + 17 + 24 + 8 = 87, which puts the track's middle at 94.
        var gearY = specsY + StatLabelH + BarH + SpecsH;

        var barMid = gearY + 7f;
        // The track is inset by the marker width so that a marker at either end stays within the
        // padding.
        var barX0 = Pad + MarkerW;
        var barX1 = dipW - Pad - MarkerW;

        brush.Color = WidgetPainter.WhiteWithAlpha(0.16f);
        // A 6-unit-high track centered on barMid.
        context.FillRoundedRectangle(new RoundedRectangle(new RectangleF(barX0, barMid - BarMarginY / 2f, barX1 - barX0, BarMarginY), 3f, 3f), brush);

        if (s.Bar)
        {
            DrawMarker(context, brush, barX0, barMid, p.Purple);
            // MedianAt is a fraction clamped to 0–1 along the track. At a width of 276 the track
            // runs from 15 to 258, so 0.5 places the marker at 136.5.
            DrawMarker(context, brush, barX0 + (barX1 - barX0) * Math.Clamp(s.MedianAt, 0f, 1f), barMid, p.Text);
            var axisY = gearY + LitsPad + 4f;
            WidgetPainter.DrawTextWithShadow(context, brush, s.Best, Pad, axisY, 11f, FontWeight.Normal, 0f, p.DimColor, false, p.Shadow, Font, 1.55f);
            WidgetPainter.DrawTextWithShadow(context, brush, s.Slowest, dipW - Pad, axisY, 11f, FontWeight.Normal, 0f, p.DimColor, true, p.Shadow, Font, 1.55f);
            // Centered by subtracting the measured text width from the panel width.
            WidgetPainter.DrawTextWithShadow(context, brush, s.Spread, (dipW - WidgetPainter.MeasureTextWidth(s.Spread, 11f, FontWeight.Normal, 0f, Font)) / 2f, axisY, 11f, FontWeight.Normal, 0f, p.DimColor, false, p.Shadow, Font, 1.55f);
        }

        if (p.Glass)
        {
            WidgetPainter.DrawGlow(context, in p, dipW, dipH, 4f);
        }

        context.Transform = previous;
    }

    private static void DrawStat(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, string label, string value, Color4 color, float x, float y, OverlayPainter.OverlayStyle2 p)
    {
        WidgetPainter.DrawTextWithShadow(context, brush, label, x, y, 11f, FontWeight.Normal, 0.06f, p.DimColor, false, p.Shadow, Font, 1.55f);
        WidgetPainter.DrawTextWithShadow(context, brush, value, x, y + StatLabelH, 20f, FontWeight.SemiBold, 0f, color, false, p.Shadow, Font, 1.1f);
    }

    private static void DrawMarker(ID2D1DeviceContext d, ID2D1SolidColorBrush brush, float x, float cy, Color4 color)
    {
        brush.Color = color;
        // A 3 × 14 bar centered on (x, cy), with corner radii of half its width.
        d.FillRoundedRectangle(new RoundedRectangle(new RectangleF(x - MarkerW / 2f, cy - MarkerH / 2f, MarkerW, MarkerH), MarkerW / 2f, MarkerW / 2f), brush);
    }
}

internal readonly record struct LapSummary(LapStatistics View, string Laps) {
    /// <summary>
    /// The count is formatted with the invariant culture, with one label for exactly 1 and another
    /// for every other count.
    /// </summary>
    public static LapSummary FromView(in LapStatistics v) => new(v, v.Clean.ToString(CultureInfo.InvariantCulture) + (v.Clean == 1 ? Localization.Labels.sJ() : Localization.Labels.si()));
}
