using System.Numerics;
using App.Fuel.Projection;
using RaceOverlay.App;
using RaceOverlay.Rendering;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using RectangleF = System.Drawing.RectangleF;

namespace PedalOverlay;
// The single-column silhouette: a narrow vertical tower with one block
// per row block the caller picked, stacked with a fixed gap between them.
internal static class LapTimesRenderer
{
    // ----- Sizing. -------------------------------------------------------
    // Width and every block's height are fixed; only the block count
    // drives the height.
    private const float Pad = 10f;
    private const float Width = 150f;

    // One block's height, and the gap between two blocks.
    private const float Block = 42f;
    private const float BlockGap = 6f;

    // The time's offset below the label, the spine's width and the
    // text's left edge.
    private const float TimeOffset = 17f;
    private const float SpineWidth = 3f;
    private const float TextX = 21f;

    public static Vector2 ComputeSize(in LapTimesSelection d)
    {
        var blocks = d.Blocks;
        // 28 is the header strip, and the first block starts one BlockGap below it. Three blocks:
        // 28 + 6 + 126 + 12 + 10 = 182. No blocks: 38.
        var h = 28f + (blocks > 0 ? BlockGap + blocks * Block + (blocks - 1) * BlockGap : 0f) + Pad;
        return new Vector2(Width, h);
    }

    /// <summary>
    /// The pixel size of the canvas at <paramref name="scale"/>.
    /// </summary>
    public static (int W, int H) ComputeScaledSize(in LapTimesSelection d, float scale)
    {
        var s = ComputeSize(in d);
        return ((int)MathF.Round(s.X * scale), (int)MathF.Round(s.Y * scale));
    }

    // ----- Drawing. ------------------------------------------------------
    public static void Draw(ID2D1DeviceContext dc, in LapTimesSelection d,
        in WidgetStyle look, float scale)
    {
        var prevTr = dc.Transform;
        dc.Transform = Matrix3x2.CreateScale(scale) * prevTr;

        var (pxW, pxH) = ComputeScaledSize(in d, scale);
        var w = pxW / scale;
        var h = pxH / scale;

        // The shared panel background.
        var style = OverlayPainter.CreateStyle(in look);
        using var brush = dc.CreateSolidColorBrush(OverlayPainter.IvoryColor);
        WidgetPainter.DrawPanel(dc, brush, in style, w, h, 4f);

        // The column header.
        WidgetPainter.DrawTextWithShadow(dc, brush, Strings.LapTimesColumn, Pad, 10f,
            11f, FontWeight.SemiBold, 0.08f, style.DimColor, false, style.Shadow, AppStrings.FontUI, 1.55f);

        var view = d.View;
        // 34 = 28 + BlockGap, matching where ComputeSize starts the first block.
        var blockY = 34f;
        // ComputeSize sizes the panel from d.Blocks. That count must equal the number of the Last,
        // Best and Predicted flags set, or the stack and the panel disagree.
        if (d.Last)
        {
            // A cut last lap changes its label and colour and gets the highlight box.
            DrawBlock(dc, brush, view.LastInvalid ? Strings.LastInvalid : AppStrings.LastLabel,
                view.Last, view.LastInvalid ? style.Down : style.DimColor, view.LastInvalid, blockY, w, scale, style);
            blockY += Block + BlockGap;
        }
        if (d.Best)
        {
            DrawBlock(dc, brush, AppStrings.BestLabel, view.Best, style.Purple, false, blockY, w, scale, style);
            blockY += Block + BlockGap;
        }
        if (d.Predicted)
        {
            DrawBlock(dc, brush, Strings.PredLabel, view.Predicted, OverlayPainter.BlueAccent, false,
                blockY, w, scale, style);
        }

        // The glow, last over everything else.
        if (style.Glass) WidgetPainter.DrawGlow(dc, in style, w, h, 4f);

        dc.Transform = prevTr;
    }

    // One block: an optional highlight box, the spine, the label and the
    // time below it.
    private static void DrawBlock(ID2D1DeviceContext dc, ID2D1SolidColorBrush brush,
        string label, string time, Color4 fill, bool emphasise,
        float top, float w, float scale, OverlayPainter.OverlayStyle2 style)
    {
        if (emphasise)
        {
            brush.Color = WidgetPainter.ScaleAlpha(fill, 0.18f);
            // The box starts 3 above the block and is 48 tall, so it also reaches 3 past the
            // block's 42 height. It is inset 4 from each panel side.
            dc.FillRoundedRectangle(
                new RoundedRectangle(new RectangleF(4f, top - 3f, w - 8f, 48f), 3f, 3f),
                brush);
        }

        // The block's spine — a vertical bar on the left edge.
        brush.Color = fill;
        // The spine runs from Pad to Pad + 3, the block's full height.
        dc.FillRectangle(new Vortice.RawRectF(Pad, top, Pad + SpineWidth, top + Block), brush);

        // Label.
        WidgetPainter.DrawTextWithShadow(dc, brush, label, TextX, top, 11f,
            FontWeight.Normal, 0.06f, emphasise ? fill : style.DimColor, false,
            style.Shadow, AppStrings.FontUI, 1.55f);

        // Time.
        WidgetPainter.DrawTextWithShadow(dc, brush, time, TextX, top + TimeOffset, 22f,
            FontWeight.SemiBold, 0f, emphasise ? fill : style.Text, false,
            style.Shadow, AppStrings.FontUI, 1.1f);
    }

    public static readonly WidgetAnchor LapTimesStyle =
        new(true, true, 24, 329, false, false, 0);
}
