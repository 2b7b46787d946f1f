/*
 * Draws the pit exit box at a given scale. Draw multiplies the scale into the context's transform
 * and sizes the panel from ScaledSize so it fills whole pixels. It then paints the class position,
 * CLEAR or TRAFFIC, the lap strip with the other cars' markers, the car's present spot and the
 * rejoin point, and finally puts the caller's transform back. Without a known projection, only the
 * panel, the placeholder text, the bare strip and the present-spot tick appear.
 */
using System.Numerics;
using App.Fuel.Projection;
using PedalOverlay;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using RectangleF = System.Drawing.RectangleF;

namespace RaceOverlay.Rendering;

/// <summary>
/// The pit exit box: the place the car would have after a stop now and CLEAR or TRAFFIC where it rejoins, over a strip
/// of one lap with the other cars where they would be then (in their class colours), the rejoin point and the car now.
/// </summary>
internal static class ChartRenderer
{
    private const float Height = 64f;
    private const float Pad = 10f;
    private const float StripTop = 42f;
    private const float StripHeight = 10f;

    public static readonly WidgetAnchor DefaultPlace = new(true, true, 24, 240, false, false, 0);

    public static Vector2 ComputeSize(in ChartWindow d) => new(d.Length, Height);

    /// <summary>
    /// Rounds to whole pixels; e.g. a Length of 201 at scale 1.25 gives 251.25, so the bitmap is
    /// 251 by 80 pixels.
    /// </summary>
    public static (int W, int H) ScaledSize(in ChartWindow d, float scale) =>
        ((int)MathF.Round(d.Length * scale), (int)MathF.Round(Height * scale));

    public static void Draw(ID2D1DeviceContext dc, in ChartWindow d, in WidgetStyle look, float scale, GraphicsHost host)
    {
        var before = dc.Transform;
        // The scale is applied first, then the caller's transform, so every coordinate below is in
        // unscaled units.
        dc.Transform = Matrix3x2.CreateScale(scale) * before;
        var (pxW, pxH) = ScaledSize(in d, scale);
        // Converts the rounded pixels back to unscaled units: 251 / 1.25 = 200.8 wide, so the
        // panel covers exactly the bitmap's pixels.
        float w = pxW / scale, h = pxH / scale;
        var style = OverlayPainter.CreateStyle(in look);
        using var brush = dc.CreateSolidColorBrush(OverlayPainter.IvoryColor);
        WidgetPainter.DrawPanel(dc, brush, in style, w, h, 4f);

        var rejoin = d.Rejoin;
        // A negative Nearest means no car was found near the rejoin point, which reads as clear.
        bool clear = rejoin.Nearest < 0;
        WidgetPainter.DrawTextWithShadow(dc, brush, d.Known && rejoin.ClassPos > 0 ? "P" + rejoin.ClassPos : WeatherText.MissingText,
            Pad, 6f, 22f, FontWeight.SemiBold, 0f, style.Text, false, style.Shadow, AppStrings.FontUI, 1.1f);
        if (d.Known)
            WidgetPainter.DrawTextWithShadow(dc, brush, clear ? "CLEAR" : "TRAFFIC", w - Pad, 10f, 13f, FontWeight.Bold, 0.06f,
                clear ? style.GainColor : style.Down, true, style.Shadow, AppStrings.FontUI, 1.55f);

        // The lap, left to right from the line.
        float left = Pad, right = w - Pad;
        brush.Color = style.Zebra.A > 0 ? WidgetPainter.ScaleAlpha(style.Line, 2f) : style.Line;
        dc.FillRoundedRectangle(new RoundedRectangle(new RectangleF(left, StripTop, right - left, StripHeight), 3f, 3f), brush);
        // Maps a lap fraction 0..1 onto the strip; markers arrive in thousandths, so 250 lands a
        // quarter of the way across.
        float At(double fraction) => left + (float)fraction * (right - left);
        if (d.Known && d.Markers is { } markers)
        {
            foreach (var marker in markers)
            {
                brush.Color = WidgetPainter.FromRgb(marker.Color);
                float x = At(marker.Permille / 1000d);
                dc.FillRectangle(new Vortice.RawRectF(x - 1.5f, StripTop - 2f, x + 1.5f, StripTop + StripHeight + 2f), brush);
            }
        }
        brush.Color = style.DimColor;
        float now = At(rejoin.NowPct);
        dc.FillRectangle(new Vortice.RawRectF(now - 1f, StripTop + 2f, now + 1f, StripTop + StripHeight - 2f), brush);
        if (d.Known)
        {
            brush.Color = clear ? style.GainColor : style.Down;
            float at = At(rejoin.RejoinPct);
            dc.FillRoundedRectangle(new RoundedRectangle(new RectangleF(at - 3f, StripTop - 4f, 6f, StripHeight + 8f), 2f, 2f), brush);
        }

        if (style.Glass)
            WidgetPainter.DrawGlow(dc, in style, w, h, 4f);
        // Restores the caller's transform so later drawing is not scaled a second time.
        dc.Transform = before;
    }
}
