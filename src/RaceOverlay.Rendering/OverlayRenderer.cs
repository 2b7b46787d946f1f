using System;
using System.Numerics;
using Vortice;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using PedalOverlay;
using RaceOverlay.Race;
using Labels = Localization.Labels;
using RectangleF = System.Drawing.RectangleF;

namespace RaceOverlay.Rendering;

/// <summary>
/// Pedal bars rendering — shared geometry, static chrome, per-frame fill +
/// values + footer, and the rotating steering-wheel picture. Two styles share
/// it: the classic bars and the rounded glass panels.
/// </summary>
internal static class OverlayRenderer
{
    public const float OuterPadding = 8;
    public const float GlyphSize = 19;
    public const float BarTop = 30;
    internal const float ValueTextSize = 12;
    internal const float LabelTextSize = 9;
    internal const float SegmentScale = 0.7f;
    internal const float CornerRadius = 5;
    internal const float MinSpacing = 6;
    internal const float MinPanelHeight = 26;
    internal const float Gap = 8;
    /// <summary>Height of the labels row under the rounded bars.</summary>
    const float LabelRowHeight = 17.95f;

    #region Dimensions

    /// <summary>Pedal column width. Rounded bars get at least the minimum panel
    /// width; the classic ones gain a little extra.</summary>
    static float ColumnWidth(in OverlaySnapshot d) =>
        d.Rounded ? MathF.Max(BarThickness(in d) + MinSpacing, MinPanelHeight) : d.BarWidth + 16;

    /// <summary>
    /// Rounded bars are 30% of the bar height, rounded. BarHeight 100 gives 30. Classic bars use
    /// BarWidth directly.
    /// </summary>
    internal static float BarThickness(in OverlaySnapshot d) =>
        d.Rounded ? MathF.Round(d.BarHeight * 0.3f) : d.BarWidth;

    /// <summary>Gear and speed lines scale off the widget size instead of a
    /// fixed glyph.</summary>
    static float InfoRowHeight(in OverlaySnapshot d) =>
        Math.Clamp(d.BarHeight * 0.55f + 8f, 24f, 44f);

    static float InfoGlyphSize(in OverlaySnapshot d) => FontSizeFor(InfoRowHeight(in d));

    /// <summary>
    /// Footer glyph size for a given info-row height (gear digit, speed
    /// number).
    /// </summary>
    internal static float FontSizeFor(float row) =>
        Math.Clamp(MathF.Round(row * 0.42f), 11, 18);

    /// <summary>Is the footer column showing anything (gear glyph or speed)?</summary>
    internal static bool HasTextColumns(in OverlaySnapshot d) => d.ShowGear || d.ShowSpeed;

    /// <summary>
    /// Width of the combined footer column (gear + speed) — it has to fit
    /// both at the picked glyph sizes.
    /// </summary>
    internal static float TextColumnWidth(in OverlaySnapshot d) => MathF.Max(
        d.ShowGear ? MeasureLabelWidth(InfoRowHeight(in d)) : 0,
        d.ShowSpeed
            ? MathF.Max(WidgetPainter.MeasureTextWidth(Labels.nZ(), InfoGlyphSize(in d),
                                                          FontWeight.SemiBold, 0f, Labels.SQ()),
                        WidgetPainter.MeasureTextWidth(TwitchAuth.Units.SpeedUnit(d.Units), 9f, FontWeight.Normal, 0f, Labels.SQ()))
            : 0);

    /// <summary>The info column width when it's shown.</summary>
    static float InfoColumnWidth(in OverlaySnapshot d) => TextColumnWidth(in d) + 16;

    /// <summary>
    /// Width of the widest gear label at the given glyph size.
    /// </summary>
    internal static float MeasureLabelWidth(float glyph) => MathF.Max(
        WidgetPainter.MeasureTextWidth(Labels.MT(), glyph, FontWeight.SemiBold, 0f, Labels.SQ()),
        MathF.Max(WidgetPainter.MeasureTextWidth(Labels.RL(), glyph, FontWeight.SemiBold, 0f, Labels.SQ()),
                  WidgetPainter.MeasureTextWidth(Labels.Vk(), glyph, FontWeight.SemiBold, 0f, Labels.SQ())));

    /// <summary>Radius of the round steering gauge.</summary>
    internal static float PedalLabelSize(in OverlaySnapshot d) =>
        Math.Clamp(d.BarHeight * 0.3f, 12f, 22f);

    /// <summary>
    /// Side length of the (square) steering-wheel picture. The percentage
    /// scales on top of the default size.
    /// </summary>
    internal static float WheelDiameter(in OverlaySnapshot d) =>
        ScaleByPercent(PedalLabelSize(in d), d.WheelPictureSize);

    /// <summary>
    /// The size is 13/6 of w, scaled by the percentage. With w = 12 and x = 100 the result is 26.
    /// </summary>
    internal static float ScaleByPercent(float w, int x) => (2f * w + w / 6f) * x / 100f;

    /// <summary>
    /// √2 times the side, so a square picture fits at any rotation. A 26-unit side needs about
    /// 36.8.
    /// </summary>
    internal static float ScaleByPercentDiagonal(float w, int x) => ScaleByPercent(w, x) * 1.4142135f;

    /// <summary>
    /// Largest footprint of the rotating picture — its diagonal.
    /// </summary>
    static float WheelExtent(in OverlaySnapshot d)
        => ScaleByPercentDiagonal(PedalLabelSize(in d), d.WheelPictureSize);

    /// <summary>
    /// Width of the steering-widget column. A wheel picture can rotate to a
    /// larger diagonal footprint, so never allocate less than that.
    /// </summary>
    static float SteeringWidth(in OverlaySnapshot d) =>
        (d.Wheel == null ? 2f * PedalLabelSize(in d) : WheelExtent(in d)) + 16;

    public static Color4 PurpleColor(in OverlayPainter.OverlayStyle2 p) => p.Purple;

    internal static int ColumnCount(in OverlaySnapshot d) => d.ShowClutch ? 3 : 2;

    /// <summary>
    /// Overlay size in device-independent units.
    /// </summary>
    public static Vector2 OverlaySize(in OverlaySnapshot d)
    {
        // Padding of 8, the pedal columns, then the info and steering columns only when shown,
        // then padding of 8. For classic bars with BarWidth 20, two pedals and nothing else: 8 +
        // 2·36 + 8 = 88.
        float width = 8f + ColumnCount(in d) * ColumnWidth(in d)
                    + (HasTextColumns(in d) ? InfoColumnWidth(in d) : 0)
                    + (d.ShowSteering ? SteeringWidth(in d) : 0) + 8f;
        // Height is set by the bars and the rounded labels row, or by the wheel picture's diagonal
        // when that is taller.
        float height = MathF.Max(30 + d.BarHeight + 8f + (d.Rounded ? LabelRowHeight : 0),
            d.ShowSteering && d.Wheel != null ? 30 + WheelExtent(in d) + 8 : 0);
        return new Vector2(width, height);
    }

    public static (int, int) ScaledOverlaySize(in OverlaySnapshot d, float screenScaling)
    {
        Vector2 size = OverlaySize(in d);
        return ((int)MathF.Round(size.X * screenScaling), (int)MathF.Round(size.Y * screenScaling));
    }

    #endregion
    #region Panel geometry

    /// <summary>The bar of column <paramref name="i"/>, snapped to the device grid.</summary>
    internal static RectangleF ColumnBounds(in OverlaySnapshot d, int i, float screenScaling)
    {
        // The bar is centred in its column; a 36-wide column with a 20-wide bar gives an 8-unit
        // inset. Each edge is snapped separately, so width and height are whole device pixels.
        float x = 8 + i * ColumnWidth(in d) + (ColumnWidth(in d) - BarThickness(in d)) / 2;
        float left = SnapToGrid(x, screenScaling);
        float top = SnapToGrid(30, screenScaling);
        return new RectangleF(left, top,
                              SnapToGrid(x + BarThickness(in d), screenScaling) - left,
                              SnapToGrid(30 + d.BarHeight, screenScaling) - top);
    }

    /// <summary>
    /// Returns the x where the info column starts and its width, which is 0 when it is hidden.
    /// </summary>
    internal static (float, float) ColumnOffsets(in OverlaySnapshot d)
        => (8 + ColumnCount(in d) * ColumnWidth(in d), HasTextColumns(in d) ? InfoColumnWidth(in d) : 0);

    internal static (float gear, float speed, float units, float top, float bottom) RowLayout(in OverlaySnapshot d)
    {
        // Each shown element reserves 70% of its glyph or row size, and hidden ones take no space.
        float gearSize = d.ShowGear ? InfoRowHeight(in d) * SegmentScale : 0;
        float speedSize = d.ShowSpeed ? InfoGlyphSize(in d) * SegmentScale : 0;
        float unitsSize = d.ShowSpeed ? LabelTextSize * SegmentScale : 0;
        const float gap = 3;
        // The gap between gear and speed exists only when both are shown.
        float unitsGap = d.ShowGear && d.ShowSpeed ? MathF.Round(InfoRowHeight(in d) / 6) : 0;
        float total = gearSize + unitsGap + speedSize + (d.ShowSpeed ? gap + unitsSize : 0);
        // centred on the bars block
        float y = (30 + d.BarHeight + 8) / 2 - total / 2;
        // Returned y values mark the bottom of each element, and NaN marks one that is hidden.
        // With only the gear at BarHeight 40: the row is 30, the gear takes 21, top = 39 − 10.5 =
        // 28.5, and gear = 49.5.
        float speedY = d.ShowSpeed ? y + gearSize + unitsGap + speedSize : float.NaN;

        return (d.ShowGear ? y + gearSize : float.NaN,
                speedY,
                d.ShowSpeed ? speedY + gap + unitsSize : float.NaN,
                y, y + total);
    }

    /// <summary>
    /// Centre of the steering gauge: in its own column after the info column,
    /// centred on the bars or, for a picture, on the whole overlay height.
    /// </summary>
    internal static Vector2 CenterPoint(in OverlaySnapshot d)
    {
        (float infoX, float infoWidth) = ColumnOffsets(in d);
        // A wheel picture is centred between the bar top and the bottom padding of the full
        // height. The drawn gauge centres on the bars block.
        return new Vector2(infoX + infoWidth + SteeringWidth(in d) / 2, d.Wheel == null
            ? (30 + d.BarHeight + 8) / 2
            : (30 + OverlaySize(in d).Y - 8) / 2);
    }

    /// <summary>
    /// For example, at scale 1.5, 10.3 becomes 15.45, rounds to 15 and comes back as 10.
    /// </summary>
    internal static float SnapToGrid(float value, float screenScaling)
        => MathF.Round(value * screenScaling) / screenScaling;

    internal static bool HasRoundedSteeringLabel(in OverlaySnapshot d) =>
        d.ShowSteering && d.Rounded && d.Wheel == null;

    #endregion
    #region Rendering

    /// <summary>
    /// Render the pedals into Direct2D context.
    /// </summary>
    public static void RenderOverlay(ID2D1DeviceContext dc, in OverlaySnapshot d, in WidgetStyle look, float screenScale, GraphicsHost data)
    {
        // Static chrome goes into its own bitmap: key is the piece set +
        // geometry + scale, which almost never change.
        RenderCache<(bool, bool, int, int)> plateBmp = d.Rounded
            ? data.boundsCache ??= new RenderCache<(bool, bool, int, int)>()
            : data.flagsCache ??= new RenderCache<(bool, bool, int, int)>();
        (int pw, int ph) = ScaledOverlaySize(in d, screenScale);
        var plateKey = (d.ShowClutch, d.ShowSteering, d.BarWidth, d.BarHeight);
        // The plates are drawn only when Refresh returns true. Restore must follow that drawing
        // before DrawTo.
        if (plateBmp.Refresh(dc, in plateKey, in look, screenScale, pw, ph, look.GetBoxShadowMargin(screenScale)))
        {
            DrawStaticPlates(dc, plateBmp.Brush, in d, in look, screenScale,
                             pw / screenScale, ph / screenScale);
            plateBmp.Restore(dc);
        }
        plateBmp.DrawTo(dc);

        // Per-frame fill, values and footer.
        var transform = dc.Transform;
        // The gauges are drawn per frame over the cached bitmap, in unscaled units. The transform
        // is restored afterwards.
        dc.Transform = Matrix3x2.CreateScale(screenScale) * transform;
        OverlayPainter.OverlayStyle2 pal = OverlayPainter.CreateStyle(in look);
        DrawGauges(dc, plateBmp.Brush, in d, screenScale, in pal, data);
        dc.Transform = transform;
    }

    /// <summary>
    /// The bar fills and values, then the gear, speed and steering gauge.
    /// </summary>
    internal static void DrawGauges(
        ID2D1DeviceContext dc, ID2D1SolidColorBrush b,
        in OverlaySnapshot d, float screenScaling, in OverlayPainter.OverlayStyle2 p, GraphicsHost host)
    {
        // Clutch is drawn only when its pedal is switched on; the column
        // count shifts the remaining bars.
        int ci = 0;
        PedalColors wp = d.Colors;
        // Columns are filled in order: clutch, brake, throttle. Without the clutch, brake takes
        // column 0.
        if (d.ShowClutch)
            DrawPedalColumn(dc, b, in d, ci++, d.Clutch, wp.ClutchIn, screenScaling, in p);
        // While ABS or TC is active, the brake or throttle fill switches to its own colour.
        DrawPedalColumn(dc, b, in d, ci++, d.Brake, d.Abs ? wp.AbsIn : wp.BrakeIn, screenScaling, in p);
        DrawPedalColumn(dc, b, in d, ci, d.Throttle, d.Tc ? wp.ResolveTc(in p) : wp.ThrottleIn, screenScaling, in p);

        (float infoX, float infoWidth) = ColumnOffsets(in d);
        var cx = infoX + infoWidth / 2;

        (float gearY, float speedY, float unitsY, float _, float _) = RowLayout(in d);

        if (d.ShowGear)
        {
            DrawGearLabel(dc, b, d.Gear, cx, gearY, InfoRowHeight(in d), in p);
        }

        if (d.ShowSpeed)
        {
            DrawSpeedLabel(dc, b, d.Speed, d.Units, cx, speedY, unitsY, InfoGlyphSize(in d), in p);
        }

        if (d.ShowSteering)
        {
            DrawSteeringWheel(dc, b, CenterPoint(in d), PedalLabelSize(in d), d.Steering,
                d.Wheel, d.WheelPictureSize, 8f, in p, host);
        }

        // The text label is drawn only for the rounded look with no picture; a picture leaves no
        // room for it.
        if (HasRoundedSteeringLabel(in d))
        {
            float sx = CenterPoint(in d).X;
            WidgetPainter.DrawTextWithShadow(dc, b, Labels.VL(),
                sx - WidgetPainter.MeasureTextWidth(Labels.VL(), 9f, FontWeight.Normal, 0.06f, Labels.SQ()) / 2,
                30 + d.BarHeight + 4, 9f, FontWeight.Normal, 0.06f, p.DimColor, false, p.Shadow, Labels.SQ(), 1.55f);
        }
    }

    /// <summary>
    /// The gear: a single glyph for reverse, neutral and 1–9, digits above.
    /// </summary>
    internal static void DrawGearLabel(ID2D1DeviceContext dc, ID2D1SolidColorBrush b,
        int gear, float cx, float y, float size, in OverlayPainter.OverlayStyle2 p)
    {
        float top = y - WidgetPainter.CenterTextVertically(0f, size, 1.55f, Labels.SQ());
        // -1 and 0 have their own labels, 1–9 index the digit table, and gears above 9 are drawn
        // as a number. Anything below -1 shows the missing text in the dim colour.
        if (gear >= -1 && gear <= 9)
        {
            DrawCenteredText(dc, b, gear == -1 ? Labels.Vk() : gear == 0 ? Labels.RL() : Digits[gear],
                             cx, top, size, p.Text, in p);
            return;
        }
        if (gear > 9)
        {
            DrawNumber(dc, b, gear, cx, top, size, p.Text, in p, Labels.c());
            return;
        }
        DrawCenteredText(dc, b, WeatherText.MissingText, cx, top, size, p.DimColor, in p);
    }

    /// <summary>
    /// The speed number, then the units centred below it.
    /// </summary>
    internal static void DrawSpeedLabel(ID2D1DeviceContext dc, ID2D1SolidColorBrush b,
        int speed, UnitSystem units, float cx, float y, float unitsY, float size, in OverlayPainter.OverlayStyle2 p)
    {
        float top = y - WidgetPainter.CenterTextVertically(0f, size, 1.55f, Labels.SQ());
        // int.MinValue means no speed value. The units are still drawn below.
        if (speed == int.MinValue)
        {
            DrawCenteredText(dc, b, WeatherText.MissingText, cx, top, size, p.DimColor, in p);
        }
        else
        {
            DrawNumber(dc, b, speed, cx, top, size, p.Text, in p, Labels.c());
        }
        string un = TwitchAuth.Units.SpeedUnit(units);
        WidgetPainter.DrawTextWithShadow(dc, b, un,
            cx - WidgetPainter.MeasureTextWidth(un, 9f, FontWeight.Normal, 0f, Labels.SQ()) / 2,
            unitsY - WidgetPainter.CenterTextVertically(0f, 9f, 1.55f, Labels.SQ()),
            9f, FontWeight.Normal, 0f, p.DimColor, false, p.Shadow, Labels.SQ(), 1.55f);
    }

    /// <summary>
    /// The static chrome: panel, glow and, for the rounded look, the column
    /// frames with their names below.
    /// </summary>
    static void DrawStaticPlates(ID2D1DeviceContext w, ID2D1SolidColorBrush b,
        in OverlaySnapshot d, in WidgetStyle lk, float screenScaling,
        float pedalW, float pedalH)
    {
        OverlayPainter.OverlayStyle2 plate = OverlayPainter.CreateStyle(in lk);
        WidgetPainter.DrawPanel(w, b, in plate, pedalW, pedalH, 4f);
        if (plate.Glass)
            WidgetPainter.DrawGlow(w, in plate, pedalW, pedalH, 4f);

        if (!d.Rounded)
        {
            DrawCellBackgrounds(w, b, in d, screenScaling);
            return;
        }

        float labelsY = 30 + d.BarHeight + 4;
        for (int i = 0; i < ColumnCount(in d); i++)
        {
            RectangleF r = ColumnBounds(in d, i, screenScaling);
            DrawCellFrame(w, b, r, screenScaling, CornerRadius);

            // The label table starts with the clutch, so without it each column's index is shifted
            // by one.
            string cell = PedalLabels[d.ShowClutch ? i : i + 1];
            WidgetPainter.DrawTextWithShadow(w, b, cell,
                         r.X + r.Width / 2 - WidgetPainter.MeasureTextWidth(cell, 9f, FontWeight.Normal, 0.06f, Labels.SQ()) / 2,
                         labelsY, 9f, FontWeight.Normal, 0.06f, plate.DimColor, false, plate.Shadow, Labels.SQ(), 1.55f);
        }
    }

    /// <summary>The backing tracks of the classic bars.</summary>
    internal static void DrawCellBackgrounds(ID2D1DeviceContext w, ID2D1SolidColorBrush b,
        in OverlaySnapshot d, float screenScaling)
    {
        for (int i = 0; i < ColumnCount(in d); i++)
        {
            DrawCellFrame(w, b, ColumnBounds(in d, i, screenScaling), screenScaling, 3f);
        }
    }

    /// <summary>
    /// One glass column: translucent fill and a device-pixel outline.
    /// </summary>
    internal static void DrawCellFrame(ID2D1DeviceContext w, ID2D1SolidColorBrush b,
        RectangleF r, float screenScaling, float radius = 3f)
    {
        // The stroke is at least one device pixel and a whole number of them. At scale 1.5 it is
        // 2/1.5 ≈ 1.33 units.
        float stroke = MathF.Max(1f, MathF.Round(screenScaling)) / screenScaling;
        b.Color = WidgetPainter.WhiteWithAlpha(0.1f);
        w.FillRoundedRectangle(new RoundedRectangle(r, radius, radius), b);
        b.Color = WidgetPainter.WhiteWithAlpha(0.14f);
        // The outline is inset by half the stroke so it stays inside the fill.
        w.DrawRoundedRectangle(new RoundedRectangle(
            new RectangleF(r.X + stroke / 2, r.Y + stroke / 2, r.Width - stroke, r.Height - stroke),
            radius - stroke / 2, radius - stroke / 2), b, stroke);
    }

    /// <summary>
    /// One pedal: its fill and percentage above the bar, or the missing
    /// marker when the value is absent.
    /// </summary>
    static void DrawPedalColumn(ID2D1DeviceContext w, ID2D1SolidColorBrush b,
        in OverlaySnapshot d, int column, int percent, Color4 color, float screenScaling, in OverlayPainter.OverlayStyle2 p)
    {
        RectangleF r = ColumnBounds(in d, column, screenScaling);
        float centerX = r.X + r.Width / 2;
        // A missing value draws the marker in place of both the number and the fill.
        if (percent == int.MinValue)
        {
            DrawCenteredText(w, b, WeatherText.MissingText, centerX, 8f, ValueTextSize, p.DimColor, in p);
            return;
        }
        FillBar(w, b, r, percent, color, screenScaling, false, d.Rounded ? CornerRadius : 3f);
        DrawNumber(w, b, percent, centerX, 8f, ValueTextSize, p.Text, in p, Labels.c());
    }

    /// <summary>
    /// Fills <paramref name="percent"/> of the bar, from the bottom up or,
    /// when <paramref name="horizontal"/>, from the left.
    /// </summary>
    internal static void FillBar(ID2D1DeviceContext w, ID2D1SolidColorBrush b,
        RectangleF r, int percent, Color4 color, float screenScaling, bool horizontal, float radius = 3f)
    {
        if (horizontal)
        {
            float right = SnapToGrid(r.X + percent / 100f * r.Width, screenScaling);
            // No fill is drawn when the snapped fill has no width.
            if (right <= r.X)
                return;
            // The corner radius is limited to half the filled length, so a short fill never has
            // overlapping corners.
            float hr = MathF.Min(3f, (right - r.X) / 2);
            b.Color = color;
            w.FillRoundedRectangle(new RoundedRectangle(new RectangleF(r.X, r.Y, right - r.X, r.Height), hr, hr), b);
            return;
        }
        float top = SnapToGrid(r.Bottom - percent / 100f * r.Height, screenScaling);
        // A snapped fill of zero height draws nothing.
        if (top < r.Bottom)
        {
            float vr = MathF.Min(radius, (r.Bottom - top) / 2);
            b.Color = color;
            w.FillRoundedRectangle(new RoundedRectangle(new RectangleF(r.X, top, r.Width, r.Bottom - top), vr, vr), b);
        }
    }

    /// <summary>
    /// The steering angle and the wheel rotated by it — the user's picture
    /// when one loads, otherwise a drawn rim with spokes and a top marker.
    /// </summary>
    internal static void DrawSteeringWheel(ID2D1DeviceContext w, ID2D1SolidColorBrush b,
        Vector2 center, float radius, int angle, string wheel, int pictureSize, float valueY,
        in OverlayPainter.OverlayStyle2 p, GraphicsHost host)
    {
        // A NaN valueY hides the angle number. The missing marker then centres on the gauge.
        bool showValue = !float.IsNaN(valueY);
        if (angle == int.MinValue)
        {
            DrawCenteredText(w, b, WeatherText.MissingText, center.X,
                showValue ? valueY : center.Y + 4.2f - WidgetPainter.CenterTextVertically(0f, 12f, 1.55f, Labels.SQ()),
                12f, p.DimColor, in p);
            return;
        }
        if (showValue)
        {
            // Only the magnitude is shown; direction comes from the rotation alone.
            DrawNumber(w, b, Math.Abs(angle), center.X, valueY, 12f, p.Text, in p, OverlayPainter.DegreeSign);
        }

        float rim = radius / 6f;
        float spoke = rim * 0.85f;
        Matrix3x2 transform = w.Transform;
        // The angle is negated, so in the y-down space a positive angle turns the wheel
        // anticlockwise on screen.
        w.Transform = Matrix3x2.CreateRotation(-angle * MathF.PI / 180f, center) * transform;

        if (wheel != null)
        {
            ID2D1Bitmap1 picture = host.LoadCurrentBitmap(wheel);
            if (picture is not null)
            {
                var size = picture.Size;
                // The picture's longer side is scaled to the percentage size, keeping its aspect
                // ratio.
                float scale = ScaleByPercent(radius, pictureSize) / MathF.Max(size.Width, size.Height);
                float halfW = size.Width * scale / 2;
                float halfH = size.Height * scale / 2;
                w.DrawBitmap(picture, new RawRectF(center.X - halfW, center.Y - halfH, center.X + halfW, center.Y + halfH),
                             1f, InterpolationMode.HighQualityCubic, null, null);
                // The transform must be restored on both return paths.
                w.Transform = transform;
                return;
            }
        }

        if (p.Shadow is OverlayTint shadow)
        {
            b.Color = shadow.Color;
            // The shadow is the same rim offset one unit down, drawn first so the rim covers it.
            w.DrawEllipse(new Ellipse(center + new Vector2(0f, 1f), radius, radius), b, rim);
        }
        b.Color = OverlayPainter.IvoryColor;
        w.DrawEllipse(new Ellipse(center, radius, radius), b, rim);
        w.DrawLine(new Vector2(center.X - radius, center.Y), new Vector2(center.X + radius, center.Y), b, spoke);
        w.DrawLine(center, new Vector2(center.X, center.Y + radius), b, spoke);
        w.FillEllipse(new Ellipse(center, radius / 4, radius / 4), b);
        b.Color = AccentColor;
        w.FillRoundedRectangle(new RoundedRectangle(
            new RectangleF(center.X - rim / 2 - 0.25f, center.Y - radius - rim / 2, rim + 0.5f, rim + 2f), 1f, 1f), b);
        w.Transform = transform;
    }

    /// <summary>Semibold text centred on <paramref name="cx"/>.</summary>
    internal static void DrawCenteredText(ID2D1DeviceContext w, ID2D1SolidColorBrush b,
        string text, float cx, float y, float size, Color4 color, in OverlayPainter.OverlayStyle2 p)
    {
        WidgetPainter.DrawTextWithShadow(w, b, text,
            cx - WidgetPainter.MeasureTextWidth(text, size, FontWeight.SemiBold, 0f, Labels.SQ()) / 2,
            y, size, FontWeight.SemiBold, 0f, color, false, p.Shadow, Labels.SQ(), 1.55f);
    }

    /// <summary>
    /// A number drawn digit by digit at a fixed digit width, so it doesn't
    /// jitter as it changes, plus an optional suffix.
    /// </summary>
    internal static void DrawNumber(ID2D1DeviceContext w, ID2D1SolidColorBrush b,
        int value, float cx, float y, float size, Color4 color, in OverlayPainter.OverlayStyle2 p, string suffix = "")
    {
        // Counts the digits of value; 123 gives divisor 100 and digits 3. Value must be
        // non-negative, since each digit indexes Digits directly.
        int digits = 1;
        int divisor = 1;
        while (value / divisor >= 10)
        {
            divisor *= 10;
            digits++;
        }
        float digitWidth = WidgetPainter.MeasureTextWidth(Digits[0], size, FontWeight.SemiBold, 0f, Labels.SQ());
        // The width is centred using the width of the first digit label times the digit count, so
        // the start x stays fixed as the value changes.
        float x = cx - (digits * digitWidth
                        + (suffix.Length == 0 ? 0f : WidgetPainter.MeasureTextWidth(suffix, size, FontWeight.SemiBold, 0f, Labels.SQ()))) / 2;
        for (; divisor > 0; divisor /= 10)
        {
            // Each digit advances x by the width the draw returns, and the suffix follows the last
            // digit.
            x += WidgetPainter.DrawTextWithShadow(w, b, Digits[value / divisor % 10], x, y, size,
                FontWeight.SemiBold, 0f, color, false, p.Shadow, Labels.SQ(), 1.55f);
        }
        if (suffix.Length > 0)
        {
            WidgetPainter.DrawTextWithShadow(w, b, suffix, x, y, size,
                FontWeight.SemiBold, 0f, color, false, p.Shadow, Labels.SQ(), 1.55f);
        }
    }

    #endregion
    #region Colors and defaults

    public static readonly Color4 FrameColor = OverlayPainter.BlueAccent;
    public static readonly Color4 TrackColor = OverlayPainter.OrangeColor;
    public static readonly Color4 HighlightColor = OverlayPainter.DarkRedColor;
    public static readonly Color4 AccentColor = OverlayPainter.PaleGray;

    public static readonly WidgetAnchor DefaultOptions =
        new(false, true, 0, 48 + (int)MathF.Ceiling(new RaceOverlay.App.InputGraphOptions().Height + 16f) + 12, false, true, 0);

    /// <summary>
    /// Indexed by digit value 0–9. DrawNumber measures entry 0 to centre the whole number.
    /// </summary>
    static readonly string[] Digits = [Labels.Vl(), Labels.LV(), Labels.VM(), Labels.QK(), Labels.Vm(),
        Labels.PD(), Labels.pw(), Labels.MV(), Labels.MT(), Labels.MR()];

    static readonly string[] PedalLabels = [Labels.VN(), Labels.Vn(), Labels.VO()];

    #endregion
}
