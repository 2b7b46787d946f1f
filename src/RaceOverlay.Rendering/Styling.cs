/*
 * Builds the colour palette that overlay widgets share and draws their common row decorations with
 * Direct2D: row highlights, text labels, pit-status capsules, tyre-code rings and number chips.
 * CreateStyle starts from one of two preset OverlayStyle2 values and layers the user's WidgetStyle
 * overrides on top with `with` copies. The resulting record is passed into the drawing methods,
 * which read its colours, shadow tint and its Box and Badge opacity factors. Text measuring and
 * drawing go through WidgetPainter, mostly with the Localization.Labels.SQ() argument and a 1.55
 * line-height factor. Measurement and drawing must use the same values so that widths agree. Every
 * drawing method reuses one caller-supplied solid brush and sets its Color before each fill or
 * stroke.
 */
using System;
using System.Numerics;
using PedalOverlay;
using StyledRun = PedalOverlay.WidgetPainter.StyledRun;
using TwitchAuth;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace RaceOverlay.Rendering;

internal static class OverlayPainter
{
    /// <summary>
    /// Shared layout values. DrawHighlight and DrawGradientHighlight use the literal 28 and
    /// DrawMarker uses 14 instead of RowHeight, so those literals must change together with
    /// RowHeight.
    /// </summary>
    public const float RowHeight = 28f, PanelHeight = 35.6f, FontSize = 14f, Padding = 6f, IconSize = 16f, SmallFontSize = 7f, BarHeight = 23f, MinColumnWidth = 60f;

    /// <summary>
    /// The Glass style picks GlassStyle and any other style picks FlatStyle. The Box and Badge
    /// opacity factors and the WidgetStyle itself are then copied in. Each override that is not
    /// null replaces only its own fields, and a null override keeps the preset value. OverlayStyle2
    /// is a record struct, so every `with` makes a copy and the static presets never change.
    /// </summary>
    public static OverlayStyle2 CreateStyle(in WidgetStyle look)
    {
        bool isCircuit = look.Style == OverlayStyle.Glass;
        var baseStyle = (isCircuit ? GlassStyle : FlatStyle) with { Box = look.Background, Badge = look.Badges, Look = look };
        var style = baseStyle;
        if (look.Shadow is { } sh)
        {
            // A custom shadow replaces both Shadow and Strong with the same tint, so the preset
            // StrongShadow is also dropped.
            style = style with { Shadow = new OverlayTint(sh, true), Strong = new OverlayTint(sh, true) };
        }
        if (look.Text is { } t)
        {
            style = style with { Text = t };
        }
        if (look.Highlight is { } hl)
        {
            // Only the RGB of the custom highlight is used for the row fill. Its alpha stays the
            // preset's (0.4 for glass, 0.45 for flat), so the row stays translucent, while MeEdge
            // takes the custom colour with its own alpha.
            style = style with
            {
                HighlightColor = new Color4(hl.R, hl.G, hl.B, style.HighlightColor.A),
                MeEdge = hl
            };
        }
        if (look.Gain is { } gn)
        {
            // The contrast variants are derived from the user colour rather than taken from it, so
            // they stay readable under light text.
            style = style with { GainColor = gn, GainContrastColor = DarkenForContrast(gn) };
        }
        if (look.Loss is { } ls)
        {
            style = style with { Down = ls, IrDown = DarkenForContrast(ls) };
        }
        return style;
    }

    /// <summary>
    /// Scales RGB down in 4% steps, with the factor running 1.00, 0.96, … down to 0.04 over the 25
    /// passes. It returns the first candidate whose contrast against SnowColor is at least 3. Alpha
    /// is always forced to 1, so a colour that already passes comes back at factor 1 as an opaque
    /// copy. If no step passes, the result is opaque black.
    /// </summary>
    private static Color4 DarkenForContrast(Color4 u)
    {
        var orig = RelativeLuminance(SnowColor);
        for (int i = 0; i < 25; i++)
        {
            float f = 1f - (float)i * 0.04f;
            var x = new Color4(u.R * f, u.G * f, u.B * f, 1f);
            // This is the WCAG contrast ratio with SnowColor as the lighter side. A candidate
            // brighter than SnowColor gives a ratio below 1 and so keeps being darkened.
            if ((orig + 0.05) / (RelativeLuminance(x) + 0.05) >= 3.0)
            {
                return x;
            }
        } // at least 3:1 against the light text colour
        return new Color4(0f, 0f, 0f, 1f);
    }

    // WCAG relative luminance
    internal static double RelativeLuminance(Color4 u) => 0.2126 * LinearizeChannel(u.R) + 0.7152 * LinearizeChannel(u.G) + 0.0722 * LinearizeChannel(u.B);

    /// <summary>
    /// An empty value gives no runs even when a label is given. Otherwise the label and an optional
    /// trailing suffix are drawn dim and Regular, and the value is drawn SemiBold in the text
    /// colour, giving three runs with a suffix and two without.
    /// </summary>
    public static StyledRun[] BuildRuns(string label, string value, OverlayStyle2 pal, string drv = "") =>
        value.Length == 0 ? Array.Empty<StyledRun>() :
        drv.Length != 0 ? new[] { new StyledRun(label, FontWeight.Regular, pal.DimColor), new StyledRun(value, FontWeight.SemiBold, pal.Text), new StyledRun(drv, FontWeight.Regular, pal.DimColor) } :
        new[] { new StyledRun(label, FontWeight.Regular, pal.DimColor), new StyledRun(value, FontWeight.SemiBold, pal.Text) };

    /// <summary>
    /// The letters A, B, C, D and R map to fixed fill and ink pairs, and only C gets dark ink. Any
    /// other character uses idx itself as the RGB value of the fill, with white ink.
    /// </summary>
    public static (Color4 fill, Color4 ink) GetPitColors(char o, int idx) => o switch
    {
        'A' => (WidgetPainter.FromRgb(0x0153DB, 1f), WidgetPainter.WhiteWithAlpha(1f)),
        'B' => (WidgetPainter.FromRgb(0x00A83A, 1f), WidgetPainter.WhiteWithAlpha(1f)),
        'C' => (WidgetPainter.FromRgb(0xE8CF00, 1f), WidgetPainter.FromRgb(0x17191C, 1f)),
        'D' => (WidgetPainter.FromRgb(0xF07A12, 1f), WidgetPainter.WhiteWithAlpha(1f)),
        'R' => (WidgetPainter.FromRgb(0xD71A1A, 1f), WidgetPainter.WhiteWithAlpha(1f)),
        _ => (WidgetPainter.FromRgb(idx, 1f), WidgetPainter.WhiteWithAlpha(1f))
    };

    /// <summary>
    /// A row that is neither the own row nor an alternate row draws nothing. The fill is inset by 1
    /// on each side, and the own row also gets a 3-wide edge strip at the left.
    /// </summary>
    public static void DrawHighlight(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, float rowY, float width, bool isMe, bool alt, OverlayStyle2 pal)
    {
        if (!isMe && !alt)
        {
            return;
        }
        // When a row is both the own row and an alternate row, the own-row colour wins.
        brush.Color = isMe ? pal.HighlightColor : WidgetPainter.ScaleAlpha(pal.Zebra, pal.Box);
        context.FillRectangle(new Rect(1f, rowY, width - 2f, 28f), brush);
        if (!isMe)
        {
            return;
        }
        brush.Color = pal.MeEdge;
        context.FillRectangle(new Rect(1f, rowY, 3f, 28f), brush);
    }

    /// <summary>
    /// The gradient is used only for the own row when shadow is requested and a GraphicsHost is
    /// given. Every other case falls back to DrawHighlight, so alternate rows keep the flat zebra
    /// fill.
    /// </summary>
    public static void DrawGradientHighlight(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, float rowY, float width, bool isMe, bool alt, OverlayStyle2 pal, bool shadow, GraphicsHost gpu)
    {
        if (!(shadow && isMe) || gpu == null)
        {
            DrawHighlight(context, brush, rowY, width, isMe, alt, pal);
            return;
        }
        // The cache is created on first use and stored on the host, so later rows and frames reuse
        // it.
        var g = gpu.fadeAnimator ?? (gpu.fadeAnimator = new GradientBrushCache()); // a Direct2D brush can't be shared across devices, so it is kept per device
        var p = g.GetBrush(context, pal.HighlightColor);
        // The end points are set on every call because one cached brush serves panels of different
        // widths. The gradient runs horizontally across exactly the filled rectangle.
        p.StartPoint = new Vector2(1f, 0f);
        p.EndPoint = new Vector2(width - 1f, 0f);
        context.FillRectangle(new Rect(1f, rowY, width - 2f, 28f), p);
        brush.Color = pal.MeEdge;
        context.FillRectangle(new Rect(1f, rowY, 3f, 28f), brush);
    }

    /// <summary>
    /// Returns the top of a text box whose line height is width × 1.55, centred in a RowHeight row.
    /// For the default 14: 14 × 1.55 = 21.7, (28 − 21.7) / 2 = 3.15, so the result is cz + 3.15.
    /// </summary>
    public static float CenterOffset(float cz, float width = FontSize) => cz + (RowHeight - width * 1.55f) / 2f;

    public static void DrawLabel(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, string text, float right, float cy, FontWeight weight, Color4 color, OverlayStyle2 pal, bool mono = false)
    {
        // Empty text is skipped so that no shadowed draw call is made for it.
        if (text.Length > 0)
        {
            WidgetPainter.DrawTextWithShadow(context, brush, text, right, CenterOffset(cy, FontSize), FontSize, weight, 0f, color, mono, pal.Shadow, Localization.Labels.SQ(), 1.55f);
        }
    }

    /// <summary>
    /// A live pit stop is drawn SemiBold in PaleGray, and other phases are drawn Regular in the dim
    /// colour. Both use monospaced digits.
    /// </summary>
    public static void DrawPitBadge(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, global::App.Fuel.Projection.PitStatus phase, float x, float cy, OverlayStyle2 pal)
    {
        var pit = phase.Kind == RaceOverlay.Race.PitKind.Live;
        DrawLabel(context, brush, global::LapTiming.RaceTextFormatter.FormatPitDuration(phase), x, cy, pit ? FontWeight.SemiBold : FontWeight.Regular, pit ? PaleGray : pal.DimColor, pal, true);
    }

    /// <summary>
    /// Draws the name, then an optional second part in tt or the dim colour, then a rounded capsule
    /// holding the pit-status text. The text must be drawn first because the capsule's x position
    /// comes from the returned text widths.
    /// </summary>
    public static void DrawPitLabel(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, string text, global::App.Fuel.Projection.PitStatus phase, float x, float width, float cy, Color4 color, OverlayStyle2 pal, string driver = null, bool mono = false, Color4? tt = null)
    {
        string chipText = global::LapTiming.RaceTextFormatter.FormatPitStatus(phase);
        if (phase.Kind == RaceOverlay.Race.PitKind.Stop)
        {
            // For a stop, only the first space of the formatted status is swapped for
            // StopSeparator.
            chipText = ReplaceFirst(chipText, ' ', StopSeparator);
        }
        var chipStyle = FontWeight.Bold;
        float chipWidth = chipText.Length == 0 ? 0f : WidgetPainter.MeasureTextWidth(chipText, 10f, chipStyle, 0.04f, Localization.Labels.SQ()) + 8f; // the chip's width (0 = none): text width plus padding
        float textTop = CenterOffset(cy, FontSize);
        // The capsule's width plus a 6 gap is reserved before the text is split, so the truncated
        // text leaves room for the capsule.
        var split = SplitTwoLines(text, driver, width - (chipWidth > 0f ? chipWidth + 6f : 0f), mono);
        string first = split.Item1;
        string second2 = split.Item2;
        // DrawTextWithShadow returns the drawn width, and textRight accumulates the x where the
        // next piece starts.
        float textRight = x + WidgetPainter.DrawTextWithShadow(context, brush, first, x, textTop, FontSize, FontWeight.Medium, 0f, color, false, pal.Shadow, Localization.Labels.SQ(), 1.55f);
        if (second2 != null)
        {
            float secondWidth = WidgetPainter.DrawTextWithShadow(context, brush, second2, textRight + Padding, textTop, FontSize, FontWeight.Regular, 0f, tt ?? pal.DimColor, false, pal.Shadow, Localization.Labels.SQ(), 1.55f);
            textRight += Padding + secondWidth;
        }
        // An empty status text means no capsule is drawn.
        if (chipWidth == 0f)
        {
            return;
        }
        // capsuleTop is used as the chip text's baseline. The capsule spans the 10-size ascent
        // above it and the descent below it, plus 1 on each side.
        float capsuleTop = WidgetPainter.CenterTextVertically(textTop, FontSize, 1.55f, Localization.Labels.SQ()) - 1f;
        var (ascent, descent) = WidgetPainter.GetScaledFontMetrics(10f, Localization.Labels.SQ());
        var badgeRect = new System.Drawing.RectangleF(textRight + Padding, capsuleTop - ascent - 1f, chipWidth, ascent + descent + 2f);
        // Dark capsules (Slow and Black) get white ink and the others get DarkGray. Both inks pass
        // through ContrastOrFallback in case the badge is mostly transparent.
        bool chipDark = phase.Kind is RaceOverlay.Race.PitKind.Slow or RaceOverlay.Race.PitKind.Black;
        brush.Color = WidgetPainter.ScaleAlpha(phase.Kind == RaceOverlay.Race.PitKind.Slow ? YellowColor : phase.Kind == RaceOverlay.Race.PitKind.Black ? DarkBackground : PaleGray, pal.Badge);
        context.FillRoundedRectangle(new RoundedRectangle(badgeRect, 3f, 3f), brush);
        if (phase.Kind == RaceOverlay.Race.PitKind.Black)
        {
            // hairline border so the dark capsule stands out on a dark background
            brush.Color = WidgetPainter.ScaleAlpha(WidgetPainter.WhiteWithAlpha(0.6f), pal.Badge);
            // The outline is inset by half a unit and its radius reduced to match, so the 1-wide
            // stroke lies inside the filled capsule.
            context.DrawRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(badgeRect.X + 0.5f, badgeRect.Y + 0.5f, badgeRect.Width - 1f, badgeRect.Height - 1f), 2.5f, 2.5f), brush, 1f);
        }
        WidgetPainter.DrawText(context, brush, chipText, badgeRect.X + 4f, capsuleTop, 10f, chipStyle, 0.04f, pal.ContrastOrFallback(chipDark ? WidgetPainter.WhiteWithAlpha(1f) : DarkGray), false, pal.ChipShadow, Localization.Labels.SQ());
    }

    /// <summary>
    /// Fits the first part, plus an optional second part, into width x, and returns null for a
    /// second part that is not shown. In mono mode the second part's full width is reserved first,
    /// but the first part always keeps at least 42, and the second part is then truncated to
    /// whatever is left after Padding.
    /// </summary>
    public static (string first, string second) SplitTwoLines(string v, string second, float x, bool mono = false)
    {
        bool twoPart = !string.IsNullOrEmpty(second);
        if (twoPart && mono)
        {
            float gap = WidgetPainter.MeasureTextWidth(second, 14f, FontWeight.Regular, 0f, Localization.Labels.SQ());
            string firstM = WidgetPainter.TruncateWithEllipsis(v, MathF.Max(x - Padding - gap, 42f), 14f, FontWeight.Medium);
            float secondWM = x - WidgetPainter.MeasureTextWidth(firstM, 14f, FontWeight.Medium, 0f, Localization.Labels.SQ()) - Padding;
            return (firstM, WidgetPainter.TruncateWithEllipsis(second, secondWM, 14f, FontWeight.Regular));
        }

        string first = WidgetPainter.TruncateWithEllipsis(v, x, FontSize, FontWeight.Medium);
        float secondW = x - WidgetPainter.MeasureTextWidth(first, FontSize, FontWeight.Medium, 0f, Localization.Labels.SQ()) - Padding;
        // The second part appears only if the first part was not truncated and more than 28
        // remains. For example, with x = 200 and the first part measuring 150, secondW = 44, so
        // the second part is shown, truncated to 44.
        return (first, twoPart && first == v && secondW > 28f ? WidgetPainter.TruncateWithEllipsis(second, secondW, FontSize, FontWeight.Regular) : null);
    }

    /// <summary>
    /// Alert letters get BlueAccent and the c() label. Other codes get SnowColor and show the
    /// character itself, except 'D', which also shows c().
    /// </summary>
    public static (Color4 color, string text) GetCharColor(char code) =>
        global::LapTiming.TireCodes.IsAlertLetter(code)
            ? (BlueAccent, Localization.Labels.c())
            : (SnowColor, code == 'D' ? Localization.Labels.c() : code.ToString());

    /// <summary>
    /// The default char draws nothing. The ring, with radius 6.25 and stroke 2.5, is centred 8 to
    /// the right of x and 14 below cy. The shadow ring is drawn first, 1 unit lower, so the
    /// coloured ring covers it.
    /// </summary>
    public static void DrawMarker(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, char code, float x, float cy, OverlayStyle2 pal)
    {
        if (code == default)
        {
            return;
        }
        var (ringColor, chipText) = GetCharColor(code);
        Vector2 center = new Vector2(x + 8f, cy + 14f);
        if (pal.Shadow is { } csi)
        {
            brush.Color = csi.Color;
            context.DrawEllipse(new Ellipse(center + new Vector2(0, 1f), 6.25f, 6.25f), brush, 2.5f);
        }
        brush.Color = ringColor;
        context.DrawEllipse(new Ellipse(center, 6.25f, 6.25f), brush, 2.5f);
        // An empty chip text leaves only the ring.
        if (chipText.Length == 0)
        {
            return;
        }
        float textWidth = WidgetPainter.MeasureTextWidth(chipText, 7.5f, FontWeight.Bold, 0f, Localization.Labels.SQ());
        WidgetPainter.DrawText(context, brush, chipText, center.X - textWidth / 2f, center.Y + 2.7f, 7.5f, FontWeight.Bold, 0f, ringColor, false, pal.Shadow, Localization.Labels.SQ());
    }

    /// <summary>
    /// The fill alpha is scaled by Badge, and the ink goes through ContrastOrFallback so that dark
    /// ink does not vanish when the badge fill is faint.
    /// </summary>
    public static void DrawCharChip(ID2D1DeviceContext dc, ID2D1SolidColorBrush brush, char signed, int kart, int idx, float cx, float cy, float bgs, DisplayFormat look, in OverlayStyle2 pal)
    {
        var (fill, ink) = GetPitColors(signed, idx);
        WidgetPainter.DrawLabelChip(dc, brush, global::LapTiming.RaceTextFormatter.FormatCarNumber(signed, kart, look), cx, cy, bgs, WidgetPainter.ScaleAlpha(fill, pal.Badge), pal.ContrastOrFallback(ink), Localization.Labels.c(), default, pal.ChipShadow);
    }

    /// <summary>
    /// Uses a fixed SnowColor fill and DarkText ink. The flank text and colour are passed straight
    /// to DrawLabelChip.
    /// </summary>
    public static void DrawNumberChip(ID2D1DeviceContext dc, ID2D1SolidColorBrush brush, int kart, float cx, float cy, float bg, DisplayFormat look, in OverlayStyle2 pal, string flankC = "", Color4 flanks = default)
    {
        WidgetPainter.DrawLabelChip(dc, brush, global::LapTiming.RaceTextFormatter.FormatIRating(kart, look), cx, cy, bg, WidgetPainter.ScaleAlpha(SnowColor, pal.Badge), pal.ContrastOrFallback(DarkText), flankC, flanks, pal.ChipShadow);
    }

    /// <summary>
    /// Replaces only the first match, and returns the input unchanged when there is none. For
    /// example, "a b c" with ' ' and "-" gives "a-b c".
    /// </summary>
    private static string ReplaceFirst(string text, char find, string replacement)
    {
        int index = text.IndexOf(find);
        if (index >= 0)
        {
            return string.Concat(text.AsSpan(0, index), replacement.AsSpan(), text.AsSpan(index + 1));
        }
        return text;
    }

    /// <summary>
    /// These colours are opaque and referenced by name elsewhere, so the RGB value, not the name,
    /// decides what is shown. IvoryColor and SnowColor share the same value.
    /// </summary>
    public static readonly Color4 IvoryColor = WidgetPainter.FromRgb(0xF2F4F7, 1f);
    public static readonly Color4 DarkRedColor = WidgetPainter.FromRgb(0x4ADE80, 1f);
    public static readonly Color4 OrangeColor = WidgetPainter.FromRgb(0xFF6B6B, 1f);
    public static readonly Color4 BlueAccent = WidgetPainter.FromRgb(0x62A8FF, 1f);
    public static readonly Color4 BlueHighlight = WidgetPainter.FromRgb(0x6B97FF, 1f);
    public static readonly Color4 SnowColor = WidgetPainter.FromRgb(0xF2F4F7, 1f);
    public static readonly Color4 DarkText = WidgetPainter.FromRgb(0x14171C, 1f);
    public static readonly Color4 PaleGray = WidgetPainter.FromRgb(0xF59E0B, 1f);
    public static readonly Color4 DarkGray = WidgetPainter.FromRgb(0x141414, 1f);
    public static readonly Color4 YellowColor = WidgetPainter.FromRgb(0xE5383B, 1f);
    public static readonly Color4 DarkBackground = WidgetPainter.FromRgb(0x0D0D0D, 1f);
    private static readonly Color4 IrGainColor = WidgetPainter.FromRgb(0x15803D, 1f);
    private static readonly Color4 IrLossColor = WidgetPainter.FromRgb(0xC0262D, 1f);
    public static readonly string DegreeSign = '°'.ToString();
    /// <summary>
    /// Read once when the type initialises and inserted by DrawPitLabel into stop statuses.
    /// </summary>
    private static readonly string StopSeparator = Localization.Labels.DX();
    /// <summary>
    /// This shared 85% black tint is the Strong shadow of both presets.
    /// </summary>
    private static readonly OverlayTint StrongShadow = new OverlayTint(new Color4(0f, 0f, 0f, 0.85f), false);
    /// <summary>
    /// The positional order is Glass, DimColor, Faint, Line, Zebra, HighlightColor, Purple, Shadow,
    /// Strong, Box and Badge. Only the glass preset has a Shadow, so the flat style draws text and
    /// rings without a shadow unless the user sets one.
    /// </summary>
    private static readonly OverlayStyle2 GlassStyle = new OverlayStyle2(true, WidgetPainter.FromRgb(0xD3D9E0, 1f), WidgetPainter.FromRgb(0xBCC4CE, 1f), WidgetPainter.WhiteWithAlpha(0.16f), WidgetPainter.WhiteWithAlpha(0.05f), WidgetPainter.FromRgba(70, 128, 255, 0.4f), WidgetPainter.FromRgb(0xD7A6FF, 1f), new OverlayTint(new Color4(0f, 0f, 0f, 0.75f), false), StrongShadow, 1f, 1f);
    private static readonly OverlayStyle2 FlatStyle = new OverlayStyle2(false, WidgetPainter.FromRgb(0xA3ACB8, 1f), WidgetPainter.FromRgb(0x717A86, 1f), WidgetPainter.WhiteWithAlpha(0.09f), WidgetPainter.WhiteWithAlpha(0.04f), WidgetPainter.FromRgba(48, 104, 255, 0.45f), WidgetPainter.FromRgb(0xC58CFF, 1f), null, StrongShadow, 1f, 1f);

    /// <summary>
    /// Converts an sRGB channel in the 0–1 range to linear light, using a linear segment at or
    /// below 0.04045 and a 2.4 power curve above it. For example, 0.5 gives (0.555 / 1.055)^2.4 ≈
    /// 0.214.
    /// </summary>
    internal static double LinearizeChannel(float channel)
    {
        if (channel <= 0.04045)
        {
            return channel / 12.92;
        }
        return Math.Pow((channel + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Box scales the alpha of the zebra fill and rule lines. Badge scales the chip fills and
    /// decides whether the chip ink and shadow need adjusting. The init properties give the
    /// defaults that CreateStyle can override.
    /// </summary>
    public readonly record struct OverlayStyle2(bool Glass, Color4 DimColor, Color4 Faint, Color4 Line, Color4 Zebra, Color4 HighlightColor, Color4 Purple, OverlayTint? Shadow, OverlayTint Strong, float Box = 1f, float Badge = 1f)
    {
        public Color4 Text { get; init; } = IvoryColor;

        public Color4 MeEdge { get; init; } = BlueHighlight;

        public Color4 GainColor { get; init; } = DarkRedColor;

        public Color4 Down { get; init; } = OrangeColor;

        public Color4 GainContrastColor { get; init; } = IrGainColor;

        public Color4 IrDown { get; init; } = IrLossColor;

        public WidgetStyle Look { get; init; }

        /// <summary>
        /// The divider colour is the Line alpha scaled by the Box opacity.
        /// </summary>
        public Color4 Rule => WidgetPainter.ScaleAlpha(Line, Box);

        // on a light badge a dark ink stays as it is; otherwise a dark ink is swapped for the fallback or the text colour
        public Color4 ContrastOrFallback(Color4 color, Color4? fallback = null) =>
            Badge < 0.5f && 0.2126f * color.R + 0.7152f * color.G + 0.0722f * color.B < 0.5f
                ? fallback ?? Text
                : color;

        /// <summary>
        /// Chip text gets a shadow only when Badge is below 0.5, meaning the chip fill is mostly
        /// transparent. Even then the shadow is null if the style has no Shadow.
        /// </summary>
        public OverlayTint? ChipShadow => Badge < 0.5f ? Shadow : null;
    }
}
