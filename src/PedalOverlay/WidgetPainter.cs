/*
 * Draws the overlay's text, panels, shadows, chips and edit badges onto a Direct2D device context,
 * and caches the DirectWrite and bitmap objects these need. Each text call goes through
 * GetTextLayout, which builds its layout from a shared, lock-guarded text format and stores it per
 * thread. DrawText then places the layout so its first baseline lands on a requested y. DrawPanel
 * fills the panel body, calls DrawBoxShadow, and strokes the border through a PanelDrawState
 * passed by ref. DrawBoxShadow renders each shadow once into an offscreen bitmap, keeps it per
 * thread and per device context, and reuses it while the size, look and scale stay the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using RaceOverlay.Rendering;
using Vortice;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using BitmapInterpolationMode = Vortice.Direct2D1.BitmapInterpolationMode;
using DashStyle = Vortice.Direct2D1.DashStyle;
using RectangleF = System.Drawing.RectangleF;

namespace PedalOverlay;

internal static class WidgetPainter
{
    /// <summary>
    /// Line box height as a multiple of font size; CenterTextVertically centres the glyphs inside
    /// this box.
    /// </summary>
    public const float LineHeightFactor = 1.55f;
    public const string DefaultFontFamily = "Bahnschrift";
    public const float SubtitleFontSize = 14f;
    public const float TitleFontSize = 20f;

    /// <summary>
    /// When the per-thread layout cache reaches this count, every cached layout is disposed and the
    /// cache starts empty again.
    /// </summary>
    private const int LayoutCacheLimit = 1024;
    /// <summary>
    /// Per-thread layout cache keyed by text, size, weight, spacing and family. It needs no lock,
    /// because each thread only ever sees its own dictionary.
    /// </summary>
    [ThreadStatic] private static Dictionary<(string, float, FontWeight, float, string), IDWriteTextLayout>? layoutCache;
    /// <summary>
    /// The device context that the cached shadow bitmaps were created for. A different context
    /// causes every cached bitmap to be disposed.
    /// </summary>
    [ThreadStatic] private static ID2D1DeviceContext? shadowTarget;
    /// <summary>
    /// Shadow bitmaps keyed by size, radius, softness, distance, effective colour and device scale.
    /// The cache is emptied at 64 entries.
    /// </summary>
    [ThreadStatic] private static Dictionary<(float, float, float, float, float, Color4, float), ID2D1Bitmap1>? shadowCache;

    /// <summary>
    /// Guards textFormats and fontMetricsCache, which, unlike the thread-static caches, are shared
    /// by all threads.
    /// </summary>
    private static readonly object formatLock = new object();

    /// <summary>
    /// Text formats are created once for each family, size and weight and are never evicted.
    /// </summary>
    private static readonly Dictionary<(string, float, FontWeight), IDWriteTextFormat> textFormats = new();
    /// <summary>
    /// Ascent and descent per family, stored as fractions of the em so that they scale to any font
    /// size.
    /// </summary>
    private static readonly Dictionary<string, (float, float)> fontMetricsCache = new();
    /// <summary>
    /// One typography object with tabular figures switched on, so digits share a width and numbers
    /// that change don't jitter.
    /// </summary>
    private static readonly IDWriteTypography tabularTypography = CreateTypography();
    /// <summary>
    /// Dash pattern for the badge outline.
    /// </summary>
    private static readonly ID2D1StrokeStyle dashedStroke = GraphicsHost.d2dFactory.CreateStrokeStyle(
        new StrokeStyleProperties { DashStyle = DashStyle.Custom, MiterLimit = 10f }, new[] { 3f, 2f });
    private static readonly Color4 badgeBlue = FromRgb(5211903);
    /// <summary>
    /// Shadow offsets used when a tint asks for a drop shadow: the eight neighbouring pixels plus
    /// one further down and right.
    /// </summary>
    private static readonly Vector2[] haloOffsets = [
        new(-1, -1),
        new(0, -1),
        new(1, -1),
        new(-1, 0),
        new(1, 0),
        new(-1, 1),
        new(0, 1),
        new(1, 1),
        new(2, 2)
    ];
    /// <summary>
    /// Offset used when a tint has no drop shadow: one copy of the text, one unit lower.
    /// </summary>
    private static readonly Vector2[] singleOffset = [new(0, 1)];

    public const float BodyFontSize = 12f, LetterSpacing = 0.07f;

    /// <summary>
    /// Picks the shadow offsets from the tint's Drop flag. DrawText draws one tinted copy of the
    /// text at each offset.
    /// </summary>
    public static Vector2[] GetShadowOffsets(in OverlayTint tint) => tint.Drop ? haloOffsets : singleOffset;

    /// <summary>
    /// Unpacks 0xRRGGBB into 0–1 channels. For example, 0x336699 gives R 51/255 = 0.2, G 102/255 =
    /// 0.4 and B 153/255 = 0.6.
    /// </summary>
    public static Color4 FromRgb(int rgb, float alpha = 1f) => new(((rgb >> 16) & 0xFF) / 255f,
        ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, alpha);

    public static Color4 FromRgba(int red, int green, int blue, float alpha) => new(red / 255f, green / 255f, blue / 255f, alpha);

    public static Color4 WhiteWithAlpha(float alpha) => new(1f, 1f, 1f, alpha);

    public static Color4 ScaleAlpha(Color4 color, float factor) => new(color.R, color.G, color.B, color.A * factor);

    /// <summary>
    /// Takes the top of a line box instead of a baseline, converts it with CenterTextVertically,
    /// and returns the drawn width.
    /// </summary>
    public static float DrawTextWithShadow(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, string text, float x, float top, float fontSize,
        FontWeight weight, float spacing, Color4 color, bool alignRight = false, OverlayTint? shadow = null, string family = DefaultFontFamily, float lineHeight = 1.55f) =>
        DrawText(context, brush, text, x, CenterTextVertically(top, fontSize, lineHeight, family), fontSize, weight, spacing, color, alignRight, shadow, family);

    /// <summary>
    /// Draws text whose first baseline sits at the given y. With alignRight, x is the right edge.
    /// Returns the advance width so callers can chain runs.
    /// </summary>
    public static float DrawText(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, string text, float x, float baseline, float fontSize,
        FontWeight weight, float spacing, Color4 color, bool alignRight = false, OverlayTint? shadow = null, string family = DefaultFontFamily)
    {
        // Comes from the per-thread cache, so the layout must not be disposed here.
        IDWriteTextLayout layout = GetTextLayout(text, fontSize, weight, spacing, family);
        // The width includes trailing spaces, so a run ending in a space still moves the next run
        // along.
        float width = layout.Metrics.WidthIncludingTrailingWhitespace;
        // Subtracts the layout's own first-line baseline from the requested baseline, so text of
        // any size lines up on the same y.
        var origin = new Vector2(alignRight ? x - width : x, baseline - layout.LineMetrics[0].Baseline);
        // Shadows are drawn first so the main text paints over them. The shared brush is
        // recoloured for each pass.
        if (shadow is { } tint)
        {
            brush.Color = tint.Color;
            foreach (var offset in GetShadowOffsets(in tint)) context.DrawTextLayout(origin + offset, layout, brush);
        }

        brush.Color = color;
        context.DrawTextLayout(origin, layout, brush);
        return width;
    }

    /// <summary>
    /// Returns a baseline y. Worked example with the fallback ratios 0.9 and 0.25: size 12 gives
    /// ascent 11 and descent 3, and a box of 18.6. The gap is floor((18.6 − 14) / 2) = 2, so the
    /// baseline is top + 2 + 11 = top + 13.
    /// </summary>
    public static float CenterTextVertically(float top, float fontSize, float lineHeight = LineHeightFactor, string family = DefaultFontFamily)
    {
        (float ascent, float descent) = GetScaledFontMetrics(fontSize, family);
        // Flooring the half gap keeps the offset whole, and the ascent moves the result from the
        // top of the glyphs down to the baseline.
        return top + MathF.Floor((fontSize * lineHeight - (ascent + descent)) / 2f) + ascent;
    }

    public static (float, float) GetScaledFontMetrics(float fontSize, string family = DefaultFontFamily)
    {
        (float ascent, float descent) = GetFontMetrics(family);
        // Metrics are rounded to whole units, so the centring arithmetic above works on whole-unit
        // ascent and descent.
        return (MathF.Round(ascent * fontSize), MathF.Round(descent * fontSize));
    }

    public static float MeasureTextWidth(string text, float fontSize, FontWeight weight, float spacing, string family = DefaultFontFamily) =>
        GetTextLayout(text, fontSize, weight, spacing, family).Metrics.WidthIncludingTrailingWhitespace;

    /// <summary>
    /// Binary search for the longest prefix that fits with an ellipsis appended. If no prefix fits,
    /// only the ellipsis is returned. Text that fits whole comes back unchanged.
    /// </summary>
    public static string TruncateWithEllipsis(string text, float maxWidth, float fontSize, FontWeight weight)
    {
        if (MeasureTextWidth(text, fontSize, weight, 0f, Localization.Labels.SQ()) <= maxWidth) return text;
        string ellipsis = '…'.ToString();
        // Invariant: a prefix of length low always fits (low = 0 gives the ellipsis alone), and
        // any prefix longer than high does not.
        int low = 0, high = text.Length;
        while (low < high)
        {
            // Rounding up makes mid greater than low, so "low = mid" always narrows the range. For
            // example, with low 4 and high 5, mid is 5 and the loop ends.
            int mid = (low + high + 1) / 2;
            // Trailing spaces are trimmed before the ellipsis is added, so it sits against the
            // last visible character.
            if (MeasureTextWidth(text[..mid].TrimEnd() + ellipsis, fontSize, weight, 0f, Localization.Labels.SQ()) <= maxWidth) low = mid;
            else high = mid - 1;
        }

        return text[..low].TrimEnd() + ellipsis;
    }

    /// <summary>
    /// Snaps a one-device-pixel horizontal bar to the pixel grid. With scale 1.5 and y 10.3, the
    /// top is round(15.45) / 1.5 = 10 and the height is 2 / 1.5 ≈ 1.33.
    /// </summary>
    public static void FillSnappedRect(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, float left, float right, float y, float scale,
        Color4 color)
    {
        float top = MathF.Round(y * scale) / scale, height = MathF.Max(1f, MathF.Round(scale)) / scale;
        brush.Color = color;
        var rect = new Rect(left, top, right - left, height);
        context.FillRectangle(ref rect, brush);
    }

    /// <summary>
    /// A BoxSize of 0 or less draws nothing. Otherwise BoxSize scales every alpha used below, so it
    /// works as the panel's opacity.
    /// </summary>
    public static void DrawPanel(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in OverlayPainter.OverlayStyle2 style, float width, float height, float radius)
    {
        var state = new PanelDrawState { Brush = brush, Target = context, BoxSize = style.Box };
        if (state.BoxSize <= 0f) return;
        state.Look = style.Look;
        // Lets the look override the radius that was passed in. The shadow and the fill both use
        // the resulting value.
        radius = state.Look.GetCornerRadius(radius);

        // The shadow is drawn before the body so the body covers it.
        DrawBoxShadow(state.Target, state.Brush, state.Look, width, height, radius);

        var shape = new RoundedRectangle(new RectangleF(0, 0, width, height), radius, radius);
        state.BorderWidth = state.Look.BorderWidth;
        // The border rectangle is inset by half the stroke width, so the centred stroke stays
        // inside the panel. Its radius shrinks by the same amount.
        float innerRadius = MathF.Max(0, radius - state.BorderWidth / 2f);
        state.BorderRect = new RoundedRectangle(new RectangleF(state.BorderWidth / 2f, state.BorderWidth / 2f, width - state.BorderWidth,
            height - state.BorderWidth), innerRadius, innerRadius);

        // Solid style: the body is fairly opaque (0.84 × BoxSize), drawn in the look's Box colour
        // or a dark default, with a faint border.
        if (!style.Glass)
        {
            state.Brush.Color = state.Look.Box is { } solidColor
                ? new Color4(solidColor.R, solidColor.G, solidColor.B, 0.84f * state.BoxSize)
                : FromRgba(12, 15, 20, 0.84f * state.BoxSize);
            state.Target.FillRoundedRectangle(shape, state.Brush);
            DrawBorder(WhiteWithAlpha(0.09f), ref state);
            return;
        }

        // Glass style: a much more transparent body (0.20 × BoxSize), with a sheen, a highlight
        // and a brighter border layered on top.
        state.Brush.Color = state.Look.Box is { } boxColor
            ? new Color4(boxColor.R, boxColor.G, boxColor.B, 0.20f * state.BoxSize)
            : FromRgba(14, 18, 24, 0.20f * state.BoxSize);
        state.Target.FillRoundedRectangle(shape, state.Brush);

        using ID2D1GradientStopCollection stops = state.Target.CreateGradientStopCollection(
        [
            new GradientStop(0f, WhiteWithAlpha(0.09f * state.BoxSize)),
            new GradientStop(0.45f, WhiteWithAlpha(0.02f * state.BoxSize))
        ]);
        using ID2D1LinearGradientBrush sheen = state.Target.CreateLinearGradientBrush(
            new LinearGradientBrushProperties(Vector2.Zero, new Vector2(0f, height)),
            stops);
        // The sheen fades from the top edge to 45% of the height and holds its end value below
        // that.
        state.Target.FillRoundedRectangle(shape, sheen);

        // Starts the highlight one radius in from each side, so it stays on the straight part of
        // the top edge.
        float highlightWidth = MathF.Max(1f, radius);
        state.Brush.Color = WhiteWithAlpha(0.45f * state.BoxSize);
        var highlight = new Rect(highlightWidth, state.BorderWidth, width - 2f * highlightWidth, 1f);
        state.Target.FillRectangle(ref highlight, state.Brush);
        DrawBorder(WhiteWithAlpha(0.28f), ref state);
    }

    /// <summary>
    /// Does nothing when the look has no shadow colour or its Background is 0 or less. The shadow
    /// colour's alpha is multiplied by Background and clamped to 0–1.
    /// </summary>
    public static void DrawBoxShadow(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, in WidgetStyle look, float width,
        float height, float radius)
    {
        if (look.BoxShadow is not { } shadowColor || look.Background <= 0) return;

        float softness = look.Softness, distance = look.Distance, margin = softness + distance;
        // Uses M11 of the current transform as the device scale, so the bitmap is rasterised at
        // the size it will be shown.
        float scale = context.Transform.M11;
        var effectiveColor = new Color4(shadowColor.R, shadowColor.G, shadowColor.B, Math.Clamp(shadowColor.A * look.Background, 0f, 1f));
        // Cached bitmaps belong to one device context. They are disposed when another context is
        // used or when 64 are held.
        if (!ReferenceEquals(shadowTarget, context) || shadowCache!.Count >= 64)
        {
            if (shadowCache is not null)
                foreach (ID2D1Bitmap1 cached in shadowCache.Values) cached.Dispose();
            (shadowTarget, shadowCache) = (context, new Dictionary<(float, float, float, float, float, Color4, float), ID2D1Bitmap1>());
        }

        // The scale is part of the key, so a change in zoom builds a fresh, sharp bitmap instead
        // of stretching an old one.
        var key = (width, height, radius, softness, distance, effectiveColor, scale);
        if (!shadowCache.TryGetValue(key, out ID2D1Bitmap1? image))
        {
            // The bitmap spans the box plus softness + distance on every side, so the blur and the
            // offset stay inside it.
            int pixelWidth = Math.Max(1, (int)MathF.Ceiling((width + 2 * margin) * scale));
            int pixelHeight = Math.Max(1, (int)MathF.Ceiling((height + 2 * margin) * scale));
            image = context.CreateBitmap(new SizeI(pixelWidth, pixelHeight), nint.Zero, 0u,
                new BitmapProperties1(GraphicsHost.pixelFormat, 96f, 96f, BitmapOptions.Target));
            // Saves the current target and transform, because the bitmap is drawn with its own
            // transform, and restores both afterwards.
            Matrix3x2 previousTransform = context.Transform;
            using (ID2D1Image previousTarget = context.Target)
            {
                context.Target = image;
                context.Transform = Matrix3x2.Identity;
                context.Clear(new Color4(0f, 0f, 0f, 0f));
                // With row-vector matrices the margin translation is applied first and the scale
                // second, so (0,0) of the box lands margin DIPs into the scaled bitmap.
                context.Transform = Matrix3x2.CreateTranslation(margin, margin) * Matrix3x2.CreateScale(scale);

                ID2D1Geometry[] rings = CreateShadowRings(width, height, radius, softness, distance);
                // Each of the n rings uses alpha 1 − (1 − A)^(1/n), so stacking all n reaches
                // exactly A. For A 0.5 and n 4, that is about 0.159 per ring. The outer edge is
                // covered by only one ring, which gives the soft falloff.
                brush.Color = new Color4(shadowColor.R, shadowColor.G, shadowColor.B,
                    1f - MathF.Pow(1f - effectiveColor.A, 1f / rings.Length));
                foreach (ID2D1Geometry ring in rings)
                {
                    context.FillGeometry(ring, brush);
                    ring.Dispose();
                }

                // Switches back to the original target before the using block disposes the
                // reference obtained from the getter.
                context.Target = previousTarget;
            }

            context.Transform = previousTransform;
            shadowCache[key] = image;
        }

        var size = image.PixelSize;
        // Draws the bitmap back at −margin in DIPs. Dividing pixels by scale turns the pixel size
        // into DIPs under the restored transform.
        context.DrawBitmap(image, new RawRectF(-margin, -margin, -margin + size.Width / scale, -margin + size.Height / scale),
            1f, BitmapInterpolationMode.Linear);
    }

    /// <summary>
    /// Builds ceil(softness) nested rings, at least one. The caller owns the returned geometries
    /// and disposes them.
    /// </summary>
    private static ID2D1Geometry[] CreateShadowRings(float width, float height, float radius, float softness, float distance)
    {
        int count = Math.Max(1, (int)MathF.Ceiling(softness));
        var rings = new ID2D1Geometry[count];
        using var box = GraphicsHost.d2dFactory.CreateRoundedRectangleGeometry(
            new RoundedRectangle(new RectangleF(0, 0, width, height), radius, radius));
        for (int index = 0; index < count; index++)
        {
            // For softness 3 the spreads are 0.5, 1.5 and 2.5. For softness 0 there is one ring
            // with spread 0, which is just the offset box.
            float spread = MathF.Max(0, softness * (index + 1) / count - (softness > 0 ? 0.5f : 0));
            // Each outer rectangle is moved down by distance and grown by spread on every side,
            // with the corner radius grown to match.
            using var outer = GraphicsHost.d2dFactory.CreateRoundedRectangleGeometry(
                new RoundedRectangle(new RectangleF(-spread, distance - spread, width + 2 * spread, height + 2 * spread), radius + spread, radius + spread));
            ID2D1PathGeometry1 ring = GraphicsHost.d2dFactory.CreatePathGeometry();
            using (ID2D1GeometrySink sink = ring.Open())
            {
                // Cuts the panel shape out of the ring, so the shadow never shows through a
                // translucent panel body.
                outer.CombineWithGeometry(box, CombineMode.Exclude, 0.25f, sink);
                sink.Close();
            }

            rings[index] = ring;
        }

        return rings;
    }

    /// <summary>
    /// Adds a faint radial shine from the top-left corner, inset 1 unit, fading out by 55% of the
    /// gradient radius. Skipped when Box is 0 or less.
    /// </summary>
    public static void DrawGlow(ID2D1DeviceContext context, in OverlayPainter.OverlayStyle2 style, float width, float height, float radius)
    {
        if (style.Box <= 0) return;
        radius = style.Look.GetCornerRadius(radius);
        float innerRadius = MathF.Max(0, radius - 1f);

        using ID2D1GradientStopCollection stops = context.CreateGradientStopCollection(
        [
            new GradientStop(0, WhiteWithAlpha(0.09f * style.Box)),
            new GradientStop(0.55f, WhiteWithAlpha(0f))
        ]);
        using ID2D1RadialGradientBrush shine = context.CreateRadialGradientBrush(
            new RadialGradientBrushProperties(new Vector2(1f, 1f), Vector2.Zero, 1.2f * (width - 2), 0.7f * (height - 2)),
            stops);
        context.FillRoundedRectangle(new RoundedRectangle(new RectangleF(1f, 1f, width - 2, height - 2), innerRadius, innerRadius), shine);
    }

    /// <summary>
    /// Spreads the non-empty groups across left to right. The first group starts at left and the
    /// last group ends at right, with equal gaps between groups.
    /// </summary>
    public static void DrawRichTextLines(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, IReadOnlyList<StyledRun[]> lines, float left,
        float right, float top, OverlayTint? shadow)
    {
        // Empty groups are dropped first so they add neither width nor a gap.
        var groups = lines.Where(line => line.Length != 0).ToArray();
        float totalWidth = 0;
        foreach (StyledRun[] group in groups)
        foreach (StyledRun run in group)
            totalWidth += MeasureTextWidth(run.Text.ToUpperInvariant(), 12f, run.Weight, 0.07f, Localization.Labels.SQ());

        // The gap is the space left over divided among the spaces between groups. A single group
        // gets no gap and stays left-aligned.
        float gap = groups.Length > 1 ? (right - left - totalWidth) / (groups.Length - 1) : 0;
        float x = left;
        foreach (StyledRun[] group in groups)
        {
            foreach (StyledRun run in group)
                x += DrawTextWithShadow(context, brush, run.Text.ToUpperInvariant(), x, top, 12f, run.Weight, 0.07f,
                    run.Color, false, shadow, Localization.Labels.SQ());

            x += gap;
        }
    }

    /// <summary>
    /// Draws a centred label, with an optional suffix, on a rounded chip. Empty text draws nothing,
    /// not even the background.
    /// </summary>
    public static void DrawLabelChip(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, string text, float x,
        float width, float top, Color4 background, Color4 foreground, string suffix = "", Color4 suffixColor = default, OverlayTint? shadow = null)
    {
        if (text.Length == 0) return;
        var chip = new RectangleF(x, top + 5.125f, width, 17.75f);
        if (background.A > 0)
        {
            brush.Color = background;
            context.FillRoundedRectangle(new RoundedRectangle(chip, 3, 3), brush);
        }

        float textWidth = MeasureTextWidth(text, 11f, FontWeight.Bold, 0f, Localization.Labels.SQ());
        float suffixWidth = suffix.Length == 0 ? 0 : 3 + MeasureTextWidth(suffix, 11f, FontWeight.Bold, 0f, Localization.Labels.SQ());
        // Centres the text and the suffix together. The suffix width already includes its 3-unit
        // gap.
        float textX = x + (width - textWidth - suffixWidth) / 2;
        // The chip is centred with a tighter line height of 1.25, starting 2 units below the
        // chip's top.
        float baseline = CenterTextVertically(chip.Y + 2f, 11f, 1.25f, Localization.Labels.SQ());

        DrawText(context, brush, text, textX, baseline, 11f, FontWeight.Bold, 0f, foreground, false, shadow, Localization.Labels.SQ());
        if (suffix.Length > 0)
            DrawText(context, brush, suffix, textX + textWidth + 3, baseline, 11f, FontWeight.Bold, 0f, suffixColor, false, shadow,
                Localization.Labels.SQ());
    }

    /// <summary>
    /// Edit-mode decoration: a dashed outline, a name tag at the bottom left and a square handle at
    /// the bottom right.
    /// </summary>
    public static void DrawBadge(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, string label, float width, float height)
    {
        brush.Color = badgeBlue;
        context.DrawRectangle(new RawRectF(1, 1, width - 1, height - 1), brush, 2f, dashedStroke);

        const float tagHeight = 23.05f;
        // The tag is as wide as the label plus 7 units of padding on each side. The text below is
        // drawn at tag.X + 7 to match.
        var tag = new RectangleF(6f, height - 6f - tagHeight,
            MeasureTextWidth(label, 11f, FontWeight.SemiBold, 0f, Localization.Labels.Vb()) + 14, tagHeight);
        context.FillRoundedRectangle(new RoundedRectangle(tag, 4f, 4f), brush);
        DrawTextWithShadow(context, brush, label, tag.X + 7, tag.Y + 3, 11f, FontWeight.SemiBold, 0f, WhiteWithAlpha(1f), false, null,
            Localization.Labels.Vb());

        // The 14-unit handle is inset 4 units from the bottom-right corner, then outlined in white
        // 1 unit inside its edge.
        var handle = new RectangleF(width - 4 - 14, height - 4 - 14, 14f, 14f);
        brush.Color = badgeBlue;
        context.FillRoundedRectangle(new RoundedRectangle(handle, 3f, 3f), brush);
        brush.Color = WhiteWithAlpha(1f);
        context.DrawRoundedRectangle(new RoundedRectangle(RectangleF.Inflate(handle, -1f, -1f), 2f, 2f),
            brush, 2f);
    }

    /// <summary>
    /// Counts only the calling thread's cache.
    /// </summary>
    internal static int CachedLayouts => layoutCache?.Count ?? 0;

    /// <summary>
    /// Returns a cached layout, or builds and stores one. A layout may be disposed by a later call
    /// on the same thread once the limit is reached, so it must not be held across calls.
    /// </summary>
    private static IDWriteTextLayout GetTextLayout(string text, float fontSize, FontWeight weight, float spacing, string family)
    {
        var cache = layoutCache ??= new Dictionary<(string, float, FontWeight, float, string),
            IDWriteTextLayout>();
        var key = (text, fontSize, weight, spacing, family);
        if (cache.TryGetValue(key, out IDWriteTextLayout? layout)) return layout;
        // Clears everything at once instead of evicting one entry.
        if (cache.Count >= LayoutCacheLimit)
        {
            foreach (IDWriteTextLayout stale in cache.Values) stale.Dispose();
            cache.Clear();
        }

        // NoWrap formatting and a 4096 × 4096 box keep each string on one line.
        layout = GraphicsHost.dwriteFactory.CreateTextLayout(text, GetTextFormat(family, fontSize, weight), 1_024f * 4, 1_024f * 4);
        var range = new TextRange(0, (uint)text.Length);
        // Applies tabular figures to the whole string.
        layout.SetTypography(tabularTypography, range);
        // Spacing is a fraction of the em and goes after each character: 0.07 at size 12 adds 0.84
        // units.
        if (spacing != 0)
        {
            using IDWriteTextLayout1 spacedLayout = layout.QueryInterface<IDWriteTextLayout1>();
            spacedLayout.SetCharacterSpacing(0f, spacing * fontSize, 0f, range);
        }

        cache[key] = layout;
        return layout;
    }

    /// <summary>
    /// Formats are shared across threads, so creation and lookup happen under the lock.
    /// </summary>
    private static IDWriteTextFormat GetTextFormat(string family, float fontSize, FontWeight weight)
    {
        lock (formatLock)
        {
            if (!textFormats.TryGetValue((family, fontSize, weight), out IDWriteTextFormat? format))
            {
                format = GraphicsHost.dwriteFactory.CreateTextFormat(family, weight, FontStyle.Normal, FontStretch.Normal, fontSize);
                format.WordWrapping = WordWrapping.NoWrap;
                textFormats.Add((family, fontSize, weight), format);
            }

            return format;
        }
    }

    private static (float, float) GetFontMetrics(string family)
    {
        lock (formatLock)
        {
            if (fontMetricsCache.TryGetValue(family, out (float, float) metrics)) return metrics;
            // These fallback ratios stay in use, and are cached, when the family is not installed.
            metrics = (.9f, .25f);
            using IDWriteFontCollection fonts = GraphicsHost.dwriteFactory.GetSystemFontCollection(false);
            if (fonts.FindFamilyName(family, out uint familyIndex))
                using (IDWriteFontFamily fontFamily = fonts.GetFontFamily(familyIndex))
                using (IDWriteFont font = fontFamily.GetFirstMatchingFont(FontWeight.Normal, FontStretch.Normal, FontStyle.Normal))
                {
                    FontMetrics fontMetrics = font.Metrics;
                    // Divides by design units per em so the values can later be scaled by any font
                    // size.
                    metrics = ((float)fontMetrics.Ascent / fontMetrics.DesignUnitsPerEm, (float)fontMetrics.Descent / fontMetrics.DesignUnitsPerEm);
                }

            fontMetricsCache[family] = metrics;
            return metrics;
        }
    }

    private static IDWriteTypography CreateTypography()
    {
        IDWriteTypography typography = GraphicsHost.dwriteFactory.CreateTypography();
        typography.AddFontFeature(new FontFeature
        {
            NameTag = FontFeatureTag.TabularFigures, Parameter = 1
        });
        return typography;
    }

    /// <summary>
    /// Strokes the border rectangle prepared by DrawPanel. A border width of 0 or less is skipped.
    /// The look's Border colour, or the fallback, has its alpha scaled by BoxSize.
    /// </summary>
    private static void DrawBorder(Color4 fallback, ref PanelDrawState state)
    {
        if (state.BorderWidth <= 0) return;
        state.Brush.Color = ScaleAlpha(state.Look.Border ?? fallback, state.BoxSize);
        state.Target.DrawRoundedRectangle(state.BorderRect, state.Brush, state.BorderWidth);
    }

    /// <summary>
    /// One styled piece of text for DrawRichTextLines. Equality and hashing compare text, weight
    /// and colour.
    /// </summary>
    public readonly struct StyledRun(string text, FontWeight weight, Color4 color) : IEquatable<StyledRun>
    {
        private readonly string runText = text;
        private readonly FontWeight runWeight = weight;
        private readonly Color4 runColor = color;

        public string Text
        {
            get => runText;
            init => runText = value;
        }

        public FontWeight Weight
        {
            get => runWeight;
            init => runWeight = value;
        }

        public Color4 Color
        {
            get => runColor;
            init => runColor = value;
        }

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(Localization.Labels.yW());
            builder.Append(Localization.Labels.Dz());
            if (PrintMembers(builder)) builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append(Localization.Labels.yw());
            builder.Append(Text);
            builder.Append(Localization.Labels.yX());
            builder.Append(Weight.ToString());
            builder.Append(Localization.Labels.ep());
            builder.Append(Color.ToString());
            return true;
        }

        public static bool operator !=(StyledRun left, StyledRun right) => !(left == right);

        public static bool operator ==(StyledRun left, StyledRun right) => left.Equals(right);

        /// <summary>
        /// Combines the three field hashes with a fixed multiplier, so equal runs always hash
        /// alike.
        /// </summary>
        public override int GetHashCode() => ((EqualityComparer<string>.Default.GetHashCode(runText) * -1521134295 + runWeight.GetHashCode()) * -1521134295) +
                                             runColor.GetHashCode();

        public override bool Equals(object? obj) => obj is StyledRun && Equals((StyledRun)obj);

        public bool Equals(StyledRun other) => runText == other.runText && runWeight == other.runWeight && runColor == other.runColor;

        public void Deconstruct(out string text, out FontWeight weight, out Color4 color)
        {
            text = Text;
            weight = Weight;
            color = Color;
        }
    }

    /// <summary>
    /// Holds the values DrawPanel works out once and DrawBorder reads. It is passed by ref so the
    /// struct is not copied.
    /// </summary>
    private struct PanelDrawState
    {
        public float BorderWidth;
        public ID2D1SolidColorBrush Brush;
        public WidgetStyle Look;
        public float BoxSize;
        public ID2D1DeviceContext Target;
        public RoundedRectangle BorderRect;
    }
}
