/*
 * Draws the pedal input graph overlay with Direct2D. OverlayState gathers one frame's inputs from
 * the preset, and OverlayRenderer turns them into pixel sizes and draw calls. DrawOverlay picks
 * the left or right TraceRenderer on the host and redraws the panel background and grid into a
 * cached bitmap only when that cache asks for it. It then blits the scrolling trace bitmap and,
 * when a label is present, a separately cached lap-card. The sizing helpers take unscaled sizes
 * and round to whole pixels at the given scale, so the background, trace and card all share one
 * set of padded bounds.
 */
namespace PedalOverlay;

using App.Fuel.Projection;
using LapTiming;
using RaceOverlay.App;
using RaceOverlay.Rendering;
using TwitchAuth;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using System.Numerics;

/// <summary>
/// Everything <see cref="OverlayRenderer"/> needs to know to draw one frame of the input graph.
/// </summary>
/// <param name="Trace">the telemetry to draw.</param>
/// <param name="Version">the trace version this frame was built for.</param>
/// <param name="Seconds">the preset's history length.</param>
/// <param name="Clutch">whether the clutch channel is wanted.</param>
/// <param name="Steering">whether the steering channel is wanted.</param>
/// <param name="Width">the panel's width as the preset asks for it.</param>
/// <param name="Height">the panel's height as the preset asks for it.</param>
/// <param name="Abs">whether the ABS channel is wanted.</param>
/// <param name="TractionControl">whether the traction-control channel is wanted.</param>
/// <param name="Reference">the reference lap to overlay, when the preset's <see cref="InputGraphOptions.ShowReference"/>
/// is on; `null` when it's off.</param>
/// <param name="ReferenceVersion">the reference lap's version.</param>
/// <param name="Label">the lap-card state. When <c>null</c>, no lap-card is drawn.</param>
/// <param name="SpeedLine">whether the speed line is drawn.</param>
/// <param name="Bands">whether the telemetry rule is drawn as bands.</param>
/// <param name="Lit">whether the lap-card caption is lit.</param>
/// <param name="Colors">the theme's colors.</param>
readonly record struct OverlayState(
    TelemetryBuffer Trace, long Version, int Seconds, bool Clutch, bool Steering, int Width = 280, int Height = 90,
    bool Abs = true, bool TractionControl = true, LapRecord? Reference = null, long ReferenceVersion = 0, string? Label = null, bool SpeedLine = false,
    bool Bands = false, bool Lit = false, PedalColors Colors = default) {

    /// <summary>
    /// The frame as the preset describes it: the reference lap, its version and the label are only kept
    /// when the preset ticks Reference.
    /// </summary>
    public static OverlayState FromOptions(
        TelemetryBuffer trace,
        InputGraphOptions o,
        LapRecord? reference = null,
        long referenceVersion = 0,
        string? label = null,
        PedalColors theme = default) {
        // When ShowReference is off, the reference, its version and the label are dropped
        // together. SpeedLine, Bands and Lit are always false here, and Version is read from the
        // trace at construction time.
        bool showRef = o.ShowReference;
        return new(
            trace, trace.Version,
            o.History, o.Clutch, o.Steering, o.Width, o.Height, o.Abs, o.Tc,
            showRef ? reference : null, showRef ? referenceVersion : 0, showRef ? label : null,
            false, false, false,
            theme);
    }
}

static class OverlayRenderer {
    public const float Padding = 8f;
    public const float SmallPadding = 2f;
    public const string NoCleanLapText = "No clean lap yet";
    public const float DimAlpha = 0.35f;
    public const float MidAlpha = 0.6f;
    private const float LabelFontSize = 10f;
    private const float OuterMargin = 16f;
    private const float CornerRadius = 3f;
    private const float TagFontSize = 9f;
    private const float TagGap = 4f;
    internal const string ReferenceLabel = "REFERENCE";
    public static readonly WidgetAnchor DefaultLayout = new(false, true, 0, 48, false, true, 0);

    /// <summary>
    /// The outer margin is added once per axis, so the default 280x90 preset yields 296x106 units.
    /// </summary>
    public static Vector2 GetContentSize(in OverlayState state) {
        return new(state.Width + OuterMargin, state.Height + OuterMargin);
    }

    /// <summary>
    /// Each axis is rounded on its own: 296x106 at scale 1.5 gives 444x159 pixels.
    /// </summary>
    public static (int, int) GetScaledSize(in OverlayState state, float scale) {
        Vector2 size = GetContentSize(in state);
        return ((int)MathF.Round(size.X * scale), (int)MathF.Round(size.Y * scale));
    }

    /// <summary>
    /// Left and top are the 8-unit inset rounded to pixels. Width and height run to the rounded far
    /// inset, so the plot also keeps an 8-unit right margin. At scale 1.5 with 280x90 this gives
    /// left 12, top 12, width 432-12=420 and height 147-12=135.
    /// </summary>
    internal static (int, int, int, int) GetPaddedBounds(in OverlayState state, float scale) {
        int left = (int)MathF.Round(8f * scale);
        int top = (int)MathF.Round(8f * scale);
        return (left, top, (int)MathF.Round((state.Width + 8f) * scale) - left, (int)MathF.Round((state.Height + 8f) * scale) - top);
    }

    /// <summary>
    /// Maps a fraction to a position measured from the far edge. Fraction 0 lands at extent -
    /// inset/2 and fraction 1 at inset/2, keeping half the inset clear at both ends. DrawGrid uses
    /// it for vertical positions.
    /// </summary>
    internal static float ComputeLeftOffset(float fraction, int extent, float inset) {
        return (1f - fraction) * (extent - inset) + inset / 2f;
    }

    /// <summary>
    /// Fraction 0 gives the centre of the extent and fraction 1 gives inset/2, so it spans from the
    /// middle to the near edge.
    /// </summary>
    internal static float ComputeTopOffset(float fraction, int extent, float inset) {
        return extent / 2f - fraction * (extent - inset) / 2f;
    }

    internal static string GetLapLabel(string state, LapRecord? reference, DisplayFormat format) {
        string text;
        if (reference == null) {
            text = "No reference.";
        } else {
            string tag;
            // Any state other than "set", "got" or "lap3" falls through to the SET tag.
            if (state == "set") {
                tag = "REFERENCE";
            } else if (state == "got") {
                tag = "🏆 GOT";
            } else if (state == "lap3") {
                tag = "🏁 LAP 3";
            } else {
                tag = "🔥 SET";
            }

            // The lap time is scaled by 1000 and rounded to an int before formatting.
            text = tag + RaceTextFormatter.FormatLapTime((int)MathF.Round(reference.LapTime * 1000f), format);
        }
        return text;
    }

    // The width the lap-card's tag pill occupies, shared by the pill's drawing and the card's sizing.
    private static float TagW {
        // The 8 units added to the measured bold caption width are the pill's horizontal padding.
        get {
            return WidgetPainter.MeasureTextWidth(Localization.Labels.Ut(), 9f, FontWeight.Bold, 0.06f, Localization.Labels.SQ()) + 8f;
        }
    }

    internal static (float, float) MeasureLabel(string label, bool withTag = false) {
        float textWidth = label.Length == 0 ? 0f : WidgetPainter.MeasureTextWidth(label, LabelFontSize, FontWeight.SemiBold, 0f, Localization.Labels.SQ());
        // With a tag, the width is 2 + tag pill + (4 + text + 4), or just 2 after the pill when
        // the text is empty. With tag width 40 and text 50 that gives 100. Without a tag it is
        // text + 8. The height is always 16.
        return (withTag ? 2f + TagW + (textWidth > 0f ? 4f + textWidth + 4f : 2f) : textWidth + 8f, OuterMargin);
    }

    public static void DrawOverlay(ID2D1DeviceContext ctx, in OverlayState state, in WidgetStyle look, float scale, GraphicsHost host, bool right = false) {
        // Each side keeps its own renderer, created on first use and stored on the host, so the
        // two panels never share caches.
        TraceRenderer panel = right ? (host.rightPanel ??= new()) : (host.leftPanel ??= new());
        var (width, height) = GetScaledSize(in state, scale);
        var (left, top, _, _) = GetPaddedBounds(in state, scale);
        // The background is only repainted when Refresh returns true. DrawBackground receives the
        // pixel size divided by scale, so it draws in unscaled units.
        if (panel.ColumnCache.Refresh(ctx, (state.Width, state.Height), in look, scale, width, height, look.GetBoxShadowMargin(scale))) {
            DrawBackground(ctx, panel.ColumnCache.Brush, in state, in look, scale, (float)width / scale, (float)height / scale);
            panel.ColumnCache.Restore(ctx);
        }

        panel.ColumnCache.DrawTo(ctx);
        DrawCachedBitmap(ctx, panel, in state, in look, scale, host);
        string? label = state.Label;
        if (label == null) {
            return;
        }

        // The right panel is the only one that gets the tag pill, because the same flag drives
        // both measuring and drawing.
        var (labelWidth, labelHeight) = MeasureLabel(label, right);
        RenderCache<(string, bool)> nameCache = panel.NameCache;
        int pixelWidth = (int)MathF.Ceiling(labelWidth * scale);
        int pixelHeight = (int)MathF.Ceiling(labelHeight * scale);
        // The caption is drawn faint only when there is no reference and the frame is not lit.
        // Because faint is part of the cache key, changing it forces a redraw.
        bool faint = state.Reference == null && !state.Lit;
        if (nameCache.Refresh(ctx, (label, faint), in look, scale, pixelWidth, pixelHeight, 0)) {
            OverlayPainter.OverlayStyle2 style = OverlayPainter.CreateStyle(in look);
            ID2D1SolidColorBrush brush = nameCache.Brush;
            brush.Color = new(0f, 0f, 0f, 0.45f);
            ctx.FillRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(0f, 0f, labelWidth, labelHeight), 3f, 3f), brush);
            float textX = 4f;
            // The tag pill sits 2 units in from the card's corner, and the label text starts 4
            // units after it instead of at the default x of 4.
            if (right) {
                float tagWidth = TagW;
                brush.Color = OverlayPainter.SnowColor;
                ctx.FillRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(2f, 2f, tagWidth, 12f), 2f, 2f), brush);
                WidgetPainter.DrawTextWithShadow(ctx, brush, Localization.Labels.Ut(), 6f, 1.0250001f, 9f, FontWeight.Bold, 0.06f, OverlayPainter.DarkText, false, null, Localization.Labels.SQ(), 1.55f);
                textX = 2f + tagWidth + 4f;
            }

            if (label.Length > 0) {
                WidgetPainter.DrawTextWithShadow(ctx, brush, label, textX, 0.25f, LabelFontSize, FontWeight.SemiBold, 0f, faint ? style.Faint : style.Text, false, null, Localization.Labels.SQ(), 1.55f);
            }

            nameCache.Restore(ctx);
        }

        // The card sits 3 units inside the plot's top-left corner. That offset is rounded on its
        // own, so the card starts on a whole pixel.
        float cardX = left + MathF.Round(3f * scale);
        float cardY = top + MathF.Round(3f * scale);
        // The destination is exactly the cached bitmap's pixel size and uses nearest-neighbour
        // sampling, so the card is copied one-to-one without resampling.
        ctx.DrawBitmap(nameCache.Bitmap, new RawRectF(cardX, cardY, cardX + (float)pixelWidth, cardY + (float)pixelHeight), 1f, BitmapInterpolationMode.NearestNeighbor, null);
    }

    internal static void DrawCachedBitmap(ID2D1DeviceContext ctx, TraceRenderer trace, in OverlayState state, in WidgetStyle look, float scale, GraphicsHost host) {
        var (left, top, width, height) = GetPaddedBounds(in state, scale);
        ID2D1Bitmap1? bitmap = trace.Render(ctx, host, in state, in look, scale, width, height, out long head, out float offset);
        if (bitmap == null) {
            return;
        }

        // The head is wrapped into [period, 2*period), where period is width+2. With width 420 and
        // head -5, -5 % 422 = -5, then (-5+422) % 422 = 417, plus 422 gives 839.
        int period = width + 2;
        int column = (int)((head % period + period) % period) + period;
        // The source window runs from column-width to column+1, one column wider than the plot.
        // The destination is shifted left by the fractional offset for smooth scrolling, and the
        // clip hides the extra column. The window never starts below column 2 and can reach column
        // 2*width+4, so Render's bitmap has to be at least that wide.
        float x = left - offset;
        ctx.PushAxisAlignedClip(new RawRectF((float)left, (float)top, (float)(left + width), (float)(top + height)), AntialiasMode.Aliased);
        ctx.DrawBitmap(bitmap, new RawRectF(x, top, x + width + 1f, top + height), 1f, BitmapInterpolationMode.Linear, new RawRectF(column - width, 0f, column + 1, height));
        ctx.PopAxisAlignedClip();
    }

    private static void DrawBackground(ID2D1DeviceContext ctx, ID2D1SolidColorBrush brush, in OverlayState state, in WidgetStyle look, float scale, float width, float height) {
        OverlayPainter.OverlayStyle2 style = OverlayPainter.CreateStyle(in look);
        WidgetPainter.DrawPanel(ctx, brush, in style, width, height, 4f);
        // The glow is added only for glass styles. The grid is drawn last, on top of the panel.
        if (style.Glass) {
            WidgetPainter.DrawGlow(ctx, in style, width, height, 4f);
        }

        DrawGrid(ctx, brush, in state, in style, scale);
    }

    internal static void DrawGrid(ID2D1DeviceContext ctx, ID2D1SolidColorBrush brush, in OverlayState state, in OverlayPainter.OverlayStyle2 style, float scale) {
        var (left, top, width, height) = GetPaddedBounds(in state, scale);
        // The two-unit inset keeps the outer grid lines from sitting exactly on the plot's top and
        // bottom edges.
        float inset = 2f * scale;
        for (int i = 0; i <= 4; i++) {
            // Five lines are drawn at quarter steps, from i=0 at the bottom to i=4 at the top.
            // Each pixel position is converted back to units and raised half a pixel. At scale 1.5
            // with height 135, i=2 lands at (12 + 67.5)/1.5 - 0.33, which is about 52.67.
            float lineY = ((float)top + ComputeLeftOffset((float)i / 4f, height, inset)) / scale - 0.5f / scale;
            // Even lines (bottom, middle and top) use the full rule colour, and the quarter lines
            // use half its alpha.
            WidgetPainter.FillSnappedRect(ctx, brush, (float)left / scale, (float)(left + width) / scale, lineY, scale, (i % 2 == 0) ? style.Rule : WidgetPainter.ScaleAlpha(style.Rule, 0.5f));
        }
    }
}
