using System.Numerics;
using App.Fuel.Projection;
using RaceOverlay.App;
using RaceOverlay.Rendering;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace PedalOverlay;
internal static class LapTableRenderer
{
    // ----- Sizing. -------------------------------------------------------
    private const float Pad = 10f;
    private const float Accent = 28f;
    private const float RowH = 24f;

    // Widths of the two optional columns, right of the time column.
    private const float ColToBest = 62f;
    private const float ColFuel = 52f;

    // The rows' font size.
    private const float CellFont = 14f;

    // Alpha of the rows flagged as dimmed.
    private const float DimAlpha = 0.45f;

    public static Vector2 ComputeSize(in LapHistoryView d)
    {
        // 114 is the time column's right edge. The optional columns come next, then Pad and 4
        // more. With both columns shown: 114 + 62 + 52 + 10 + 4 = 242.
        var w = 114f + (d.ToBest ? ColToBest : 0f) + (d.Fuel ? ColFuel : 0f) + Pad + 4f;
        // The title and the column header above, then one row per lap.
        var h = 51f + d.Rows * RowH + 4f + 1f;
        return new Vector2(w, h);
    }

    /// <summary>
    /// The pixel size of the canvas at <paramref name="scale"/>.
    /// </summary>
    public static (int W, int H) ComputeScaledSize(in LapHistoryView d, float scale)
    {
        var s = ComputeSize(in d);
        // Both sides are rounded to whole pixels, and Draw divides them back by scale. This keeps
        // the panel exactly the size of the canvas.
        return ((int)MathF.Round(s.X * scale), (int)MathF.Round(s.Y * scale));
    }

    // ----- Drawing. ------------------------------------------------------
    public static void Draw(ID2D1DeviceContext dc, in LapHistoryView d,
        in WidgetStyle look, float scale)
    {
        var prevTr = dc.Transform;
        dc.Transform = Matrix3x2.CreateScale(scale) * prevTr;

        // w and h come from the rounded pixel size rather than ComputeSize, so the panel and its
        // edge rules reach the canvas edges at any scale.
        var (pxW, pxH) = ComputeScaledSize(in d, scale);
        var w = pxW / scale;
        var h = pxH / scale;

        // Same panel background as every other overlay kind.
        var style = OverlayPainter.CreateStyle(in look);
        using var brush = dc.CreateSolidColorBrush(OverlayPainter.IvoryColor);
        WidgetPainter.DrawPanel(dc, brush, in style, w, h, 4f);

        var view = d.View;

        // The title, top-left.
        const float titleY = 5.700001f;
        WidgetPainter.DrawTextWithShadow(dc, brush, Strings.LapTimesTables, Pad, titleY,
            12f, FontWeight.SemiBold, 0.08f, style.DimColor, false, style.Shadow, AppStrings.FontUI, 1.55f);

        // The standing best lap, top-right, with its label to its left.
        if (view.Best.Length > 0)
        {
            // The returned width places the label a further 6 units left of the right-aligned best
            // time.
            var bw = WidgetPainter.DrawTextWithShadow(dc, brush, view.Best, w - Pad, titleY,
                12f, FontWeight.SemiBold, 0f, style.Purple, true,
                style.Shadow, AppStrings.FontUI, 1.55f);
            WidgetPainter.DrawTextWithShadow(dc, brush, AppStrings.BestLabel, w - Pad - bw - 6f,
                titleY,
                12f, FontWeight.Normal, 0.08f, style.DimColor, true,
                style.Shadow, AppStrings.FontUI, 1.55f);
        }

        // This is the rule under the title, at y = Accent.
        WidgetPainter.FillSnappedRect(dc, brush, 1f, w - 1f, Accent, scale, style.Rule);

        // Right edges of the time column and the two optional columns;
        // every cell under a header is right-aligned to it.
        var timeRight = 114f;
        var toBestRight = timeRight + (d.ToBest ? ColToBest : 0f);
        var fuelRight = toBestRight + (d.Fuel ? ColFuel : 0f);

        // The header's text is centred on this y.
        var headerTop = 29f;
        var headerY = headerTop + 2.75f;

        StandingsPainter.DrawHeaderText(dc, brush, Strings.LapColumn, Pad, headerY, style, false);
        StandingsPainter.DrawHeaderText(dc, brush, Strings.TimeHeader, timeRight, headerY, style, true);
        if (d.ToBest)
        {
            StandingsPainter.DrawHeaderText(dc, brush, Strings.ToBest, toBestRight, headerY, style, true);
        }
        if (d.Fuel)
        {
            StandingsPainter.DrawHeaderText(dc, brush, Strings.Fuel, fuelRight, headerY, style, true);
        }

        // The header's lower rule sits 1 above rowsTop, so the first row starts just below it.
        WidgetPainter.FillSnappedRect(dc, brush, 1f, w - 1f, headerTop + 22f - 1f, scale, style.Rule);

        var rowsTop = headerTop + 22f;
        const float cellHeaderGap = 1.1500006f;
        // Null rows draw nothing. Only d.Rows rows are drawn, because the height was sized from
        // d.Rows. With fewer rows the rest of the panel stays empty.
        var rows = view.Rows ?? Array.Empty<LapHistoryRow>();
        for (int i = 0; i < Math.Min(rows.Length, d.Rows); i++)
        {
            var row = rows[i];

            // Every second row gets the zebra fill.
            if (i % 2 == 1)
            {
                // The zebra colour's alpha is scaled by the style's box alpha.
                brush.Color = WidgetPainter.ScaleAlpha(style.Zebra, style.Box);
                dc.FillRectangle(new Rect(1f, rowsTop, w - 2f, RowH), brush);
            }

            // A dimmed row scales the alpha of every cell, including a best time's purple.
            var alpha = row.Dim ? DimAlpha : 1f;

            WidgetPainter.DrawTextWithShadow(dc, brush, row.Lap, Pad, rowsTop + cellHeaderGap,
                CellFont, FontWeight.Normal, 0f, WidgetPainter.ScaleAlpha(style.DimColor, alpha), false, style.Shadow,
                AppStrings.FontUI, 1.55f);
            WidgetPainter.DrawTextWithShadow(dc, brush, row.Time, timeRight, rowsTop + cellHeaderGap,
                CellFont, FontWeight.SemiBold, 0f, WidgetPainter.ScaleAlpha(row.IsBest ? style.Purple : style.Text, alpha), true, style.Shadow,
                AppStrings.FontUI, 1.55f);
            // An empty ToBest leaves its cell blank; the Fuel cell is drawn even when empty.
            if (d.ToBest && row.ToBest.Length > 0)
            {
                WidgetPainter.DrawTextWithShadow(dc, brush, row.ToBest, toBestRight, rowsTop + cellHeaderGap,
                    CellFont, FontWeight.Normal, 0f, WidgetPainter.ScaleAlpha(style.Down, alpha), true, style.Shadow,
                    AppStrings.FontUI, 1.55f);
            }
            if (d.Fuel)
            {
                WidgetPainter.DrawTextWithShadow(dc, brush, row.Fuel, fuelRight, rowsTop + cellHeaderGap,
                    CellFont, FontWeight.Normal, 0f, WidgetPainter.ScaleAlpha(style.Text, alpha), true, style.Shadow,
                    AppStrings.FontUI, 1.55f);
            }
            rowsTop += RowH;
        }
        // The glow is drawn last over everything else.
        if (style.Glass) WidgetPainter.DrawGlow(dc, in style, w, h, 4f);

        dc.Transform = prevTr;
    }

    public static readonly WidgetAnchor DefaultTableStyle =
        new(false, true, 0, 24, false, true, 377);
}
