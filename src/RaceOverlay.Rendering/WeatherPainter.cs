/*
 * Draws a fixed 300 by 40 card for a nearby car. The card background, a pale border for cars
 * behind and an optional glow are rendered into a RenderCache stored on the host, keyed by the
 * entry kind, and that cached art is drawn every call. Self cards stop there. Other kinds get live
 * content on top: a direction arrow, a coloured car-number chip, a gap label from a prebuilt
 * table, a headline and a width-limited name. All content is laid out in unscaled units under a
 * transform that multiplies in the scale, and the caller's transform is restored at the end.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Numerics;
using PedalOverlay;
using RaceOverlay.Race;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using static Localization.Labels;

namespace RaceOverlay.Rendering;

internal static class WeatherPainter {
    // Sits one card height plus a 12 dp gap above the centre-top offset.
    public static readonly WidgetAnchor DefaultLayout = new(false, false, 0, WidgetAnchor.CentreTopOffset.MarginY - 40 - 12, false, true, 0);
    private const float Width = 300f;
    private const float Height = 40f;
    private const float Gap = 10f;

    /// <summary>
    /// Holds 100 labels for gaps of 0.0 to 9.9, indexed by tenths, so index 37 gives 3.7 with the
    /// suffix. They are formatted once with the invariant culture, so drawing a card never formats
    /// a number.
    /// </summary>
    private static readonly string[] GapLabels = Enumerable.Range(0, 100)
        .Select(r => (r / 10d).ToString(LI(), CultureInfo.InvariantCulture) + mB()).ToArray();

    /// <summary>
    /// The entry is not read, so every card has the same base size.
    /// </summary>
    public static Vector2 BaseSize(in TrafficCard entry) => new(Width, Height);

    /// <summary>
    /// Pixel size rounds each side separately, so a scale of 1.5 gives 450 by 60.
    /// </summary>
    public static (int Wpx, int Hpx) ScaledSize(in TrafficCard entry, float scale) =>
        ((int)MathF.Round(Width * scale), (int)MathF.Round(Height * scale));

    /// <summary>
    /// Each arrow geometry is built on first use rather than at type load, then reused by every
    /// card.
    /// </summary>
    private static readonly Lazy<ID2D1PathGeometry> PointingDown = new(() => CreateArrow(1f));
    private static readonly Lazy<ID2D1PathGeometry> PointingUp = new(() => CreateArrow(-1f));

    private const float SmallSize = 12f;
    private const float ChipWidth = 34f;
    private const float ChipHeight = 22f;

    // Isosceles triangle centred on x = 0; a negative w flips it vertically.
    private static ID2D1PathGeometry CreateArrow(float w) {
        ID2D1PathGeometry1 geo = GraphicsHost.d2dFactory.CreatePathGeometry();
        using (ID2D1GeometrySink sink = geo.Open()) {
            sink.BeginFigure(new Vector2(-0.5f, -0.4f * w), FigureBegin.Filled);
            sink.AddLine(new Vector2(0.5f, -0.4f * w));
            sink.AddLine(new Vector2(0f, 0.45f * w));
            sink.EndFigure(FigureEnd.Closed);
            sink.Close();
        }
        return geo;
    }

    public static void DrawEntry(ID2D1DeviceContext context, in TrafficCard entry, in WidgetStyle style, float scale, GraphicsHost host) {
        (int wpx, int hpx) = ScaledSize(in entry, scale);
        // The cache is created on the first call and stored on the host for later calls.
        RenderCache<int> cache = host.gridCache ??= new RenderCache<int>();
        bool behind = entry.Kind == TrafficKind.Behind;
        // Refresh returns true when the cached art must be redrawn, with a margin left for the box
        // shadow; the kind is the key because only Behind cards get the border.
        if (cache.Refresh(context, (int)entry.Kind, in style, scale, wpx, hpx, style.GetBoxShadowMargin(scale))) {
            OverlayPainter.OverlayStyle2 panel = OverlayPainter.CreateStyle(in style);
            WidgetPainter.DrawPanel(context, cache.Brush, in panel, wpx / scale, hpx / scale, 4f);

            // Cars behind get a pale border around the card.
            if (behind) {
                cache.Brush.Color = OverlayPainter.PaleGray;
                context.DrawRoundedRectangle(new RoundedRectangle(
                    new RectangleF(1, 1, wpx / scale - 2, hpx / scale - 2), 4f, 4f), cache.Brush, 2);
            }

            if (panel.Glass) WidgetPainter.DrawGlow(context, in panel, wpx / scale, hpx / scale, 4f);
            cache.Restore(context);
        }
        cache.DrawTo(context);
        if (entry.Kind == TrafficKind.Self) return;

        // Live content on top of the cached card art: arrow, car-number chip, gap, headline and name.
        var col = OverlayPainter.CreateStyle(in style);
        ID2D1SolidColorBrush br = cache.Brush;
        Matrix3x2 oldT = context.Transform;
        br.Color = behind ? OverlayPainter.PaleGray : col.Text;
        // The matrices apply right to left: the unit arrow is enlarged to 12, moved to (16, 20) in
        // card units, then scaled by the widget scale and the caller's transform.
        context.Transform = Matrix3x2.CreateScale(SmallSize) * Matrix3x2.CreateTranslation(16f, 20f) * Matrix3x2.CreateScale(scale) * oldT;
        context.FillGeometry(behind ? PointingDown.Value : PointingUp.Value, br);

        context.Transform = Matrix3x2.CreateScale(scale) * oldT;
        br.Color = WidgetPainter.ScaleAlpha(entry.Color, 1f);
        context.FillRoundedRectangle(new RoundedRectangle(new RectangleF(30f, 9, ChipWidth, ChipHeight), 3, 3), br);
        float numberW = WidgetPainter.MeasureTextWidth(entry.Number, 13f, FontWeight.Bold, 0f, SQ());
        // The number is centred in the chip at x = 30 + (34 - width) / 2, so a 14-wide number
        // starts at 40.
        WidgetPainter.DrawTextWithShadow(context, br, entry.Number, 30f + (ChipWidth - numberW) / 2f, 9.925f, 13f, FontWeight.Bold, 0f, OverlayPainter.DarkGray, false, null, SQ(), 1.55f);
        // Gap10 is clamped into the table, so 150 uses index 99 and a negative gap uses index 0.
        string gap = GapLabels[Math.Clamp(entry.Gap10, 0, GapLabels.Length - 1)];
        WidgetPainter.DrawTextWithShadow(context, br, gap, Width - Gap, 8.375f, 15f, FontWeight.SemiBold, 0f, col.Text, true, col.Shadow, SQ(), 1.55f);

        float nameX = 72f;
        // The name space runs from x = 72 to one gap left of the gap label; a 40-wide label leaves
        // 300 - 10 - 40 - 10 - 72 = 168.
        float nameW = Width - Gap - WidgetPainter.MeasureTextWidth(gap, 15f, FontWeight.SemiBold, 0f, SQ()) - Gap - nameX;

        float hlw = WidgetPainter.DrawTextWithShadow(context, br, entry.Headline, nameX, 9.925f, 13f, FontWeight.SemiBold, 0f,
            behind ? OverlayPainter.PaleGray : col.Text, false, col.Shadow, SQ(), 1.55f);

        // The name starts 6 units after the headline, using the headline width returned by the
        // draw call, and must fit in what remains.
        string name = TruncateName(entry.Name, nameW - hlw - 6f);
        if (name.Length > 0) WidgetPainter.DrawTextWithShadow(context, br, name, nameX + hlw + 6f, 10.700001f, SmallSize, FontWeight.Normal, 0f, col.DimColor, false, col.Shadow, SQ(), 1.55f);
        context.Transform = oldT;
    }

    /// <summary>
    /// These fields keep the last truncation per thread, so a repeated call with the same string
    /// instance and width skips measuring.
    /// </summary>
    [ThreadStatic]
    private static string lastName;
    [ThreadStatic]
    private static string lastTruncated;
    [ThreadStatic]
    private static float lastWidth;

    private static string TruncateName(string name, float maxWidth) {
        // A non-positive width returns c() without measuring; a change to either the reference or
        // the width recomputes the result.
        if (!ReferenceEquals(name, lastName) || maxWidth != lastWidth) { lastName = name; lastWidth = maxWidth; lastTruncated = maxWidth <= 0 ? c() : WidgetPainter.TruncateWithEllipsis(name, maxWidth, SmallSize, FontWeight.Normal); }
        return lastTruncated;
    }
}
