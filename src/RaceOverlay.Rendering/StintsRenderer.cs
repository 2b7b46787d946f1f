/*
 * Sizes and paints the Stints overlay from a StintsSnapshot: a header of column names, then for
 * each class a badge bar followed by one row per car. Measure adds a 24-unit header, 29.6 per
 * class bar and 28 per row, and takes the width from StintsColumns.Compute. Draw reuses both so
 * the panel and the layout agree. It works in unscaled units under a scale transform that it
 * restores afterwards. Every column but position, number and name is drawn only when its snapshot
 * flag is on, and int.MinValue marks a value that is absent.
 */
using System;
using System.Globalization;
using System.Numerics;
using App.Fuel.Projection;
using LapTiming;
using PedalOverlay;
using RaceOverlay.App;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Labels = Localization.Labels;

namespace RaceOverlay.Rendering;

/// <summary>
/// Paints the Stints window: a header row with the column names, then per class
/// a class bar followed by one row per car.
/// </summary>
internal static partial class StintsRenderer
{
    /// <summary>
    /// Layout sizes in unscaled units; Draw applies the scale through the context transform, so
    /// these never change with scale.
    /// </summary>
    const float HeaderHeight = 9f;
    const float PosWidth = 18f;
    const float NumWidth = 38f;
    const float StintWidth = 40f;
    const float StartedWidth = 40f;
    const float TimeWidth = 56f;
    const float LastWidth = 40f;
    const float BoxLapWidth = 40f;
    const float Padding = 7f;
    const float InnerGap = 4f;
    const float GapBeforeName = 14f;
    const float BoxLapOffset = 46f;
    const float NameMin = 64f;
    const float NameMax = 360f;
    const float BoxInWidth = 84f;

    public static readonly WidgetAnchor DefaultStyle = new WidgetAnchor(false, false, 24, 0, true, false, 0);

    /// <summary>
    /// Forwards to StintsColumns.Compute so callers outside the record get the same layout Draw
    /// uses.
    /// </summary>
    internal static StintsColumns ComputeColumns(in StintsSnapshot snapshot) => StintsColumns.Compute(in snapshot);

    /// <summary>The Stints window's size at its natural scale.</summary>
    public static Vector2 Measure(in StintsSnapshot snapshot)
    {
        float height = 24f;
        // A null class list counts as empty, which leaves only the 24-unit header. Example:
        // classes of 3 and 5 cars give 24 + 2 × 29.6 + 8 × 28 = 307.2.
        foreach (ClassStanding group in snapshot.View.Classes ?? Array.Empty<ClassStanding>())
        {
            // One class bar, then one row per car.
            height += 29.6f + (group.Rows?.Length ?? 0) * 28f;
        }

        return new Vector2(StintsColumns.Compute(in snapshot).Width, height);
    }

    /// <summary>The Stints window's size in pixels at the given scale.</summary>
    public static (int Width, int Height) MeasurePixels(in StintsSnapshot snapshot, float scale)
    {
        Vector2 content = Measure(in snapshot);
        // Each axis is rounded on its own. Example: 307.2 at scale 1.5 is 460.8, which becomes 461
        // pixels.
        return ((int)MathF.Round(content.X * scale), (int)MathF.Round(content.Y * scale));
    }

    public static void Draw(ID2D1DeviceContext context, in StintsSnapshot snapshot, in WidgetStyle look, float scale)
    {
        Matrix3x2 previous = context.Transform;
        context.Transform = Matrix3x2.CreateScale(scale) * previous;
        StintsColumns columns = StintsColumns.Compute(in snapshot);
        (int pixelWidth, int pixelHeight) = MeasurePixels(in snapshot, scale);
        // The size is taken back from the rounded pixel size rather than from Measure, so the
        // panel fills whole pixels. Example: 461 / 1.5 ≈ 307.33.
        float width = pixelWidth / scale;
        float height = pixelHeight / scale;
        OverlayPainter.OverlayStyle2 style = OverlayPainter.CreateStyle(in look);
        using ID2D1SolidColorBrush brush = context.CreateSolidColorBrush(OverlayPainter.IvoryColor);

        WidgetPainter.DrawPanel(context, brush, in style, width, height, 0f);

        float headerY = 3.75f;
        StandingsPainter.DrawHeaderText(context, brush, Labels.Wi(), columns.Pos, headerY, style, false);
        StandingsPainter.DrawHeaderText(context, brush, Labels.WF(), columns.Num, headerY, style, false);
        StandingsPainter.DrawHeaderText(context, brush, snapshot.View.TeamRacing ? Labels.Wp() : Labels.WJ(), columns.Name, headerY, style, false);
        if (snapshot.Stint)
        {
            StandingsPainter.DrawHeaderText(context, brush, Labels.WQ(), columns.StintRight, headerY, style, true);
        }

        if (snapshot.Started)
        {
            StandingsPainter.DrawHeaderText(context, brush, Labels.Wq(), columns.Lap, headerY, style, false);
        }

        if (snapshot.StartTime && columns.TimeOwn)
        {
            StandingsPainter.DrawHeaderText(context, brush, Labels.WR(), columns.TimeRight, headerY, style, true);
        }

        if (snapshot.Last)
        {
            StandingsPainter.DrawHeaderText(context, brush, Labels.ub(), columns.LastRight, headerY, style, true);
        }

        if (snapshot.BoxIn)
        {
            StandingsPainter.DrawHeaderText(context, brush, Labels.Wr(), columns.BoxIn, headerY, style, false);
        }

        // The header rule is drawn at y 22, right under the names, and is snapped to device pixels
        // for the current scale.
        WidgetPainter.FillSnappedRect(context, brush, 1f, width - 1f, 22f, scale, style.Rule);

        // Rows start just below the rule. Each class bar then takes 29.6 units and each car row
        // 28, matching Measure.
        float y = 23f;
        foreach (ClassStanding group in snapshot.View.Classes ?? Array.Empty<ClassStanding>())
        {
            StandingsPainter.DrawBadgeCell(context, brush, group.Name, group.Color, group.StrengthOfField, group.Count, snapshot.Formats, y, width, scale, style, false);
            y += 29.6f;

            DriverRow[] rows = group.Rows ?? Array.Empty<DriverRow>();
            for (int i = 0; i < rows.Length; i++)
            {
                // Striping uses the index within the class, so it starts again with an unstriped
                // first row after every class bar.
                DrawRow(context, brush, in rows[i], group.Color, in snapshot, in columns, y, width, i % 2 == 1, style);
                y += 28f;
            }
        }

        // The glow is drawn after all rows, so it lies over the content.
        if (style.Glass)
        {
            WidgetPainter.DrawGlow(context, in style, width, height, 0f);
        }

        context.Transform = previous;
    }

    /// <summary>One car's row: its ground, then the enabled columns.</summary>
    static void DrawRow(
        ID2D1DeviceContext context,
        ID2D1SolidColorBrush brush,
        in DriverRow row,
        int classColor,
        in StintsSnapshot snapshot,
        in StintsColumns columns,
        float top,
        float width,
        bool striped,
        OverlayPainter.OverlayStyle2 style)
    {
        CultureInfo invariant = CultureInfo.InvariantCulture;
        StintData stint = row.Stint;
        // The row ground goes down first so every label of the row is painted over it.
        OverlayPainter.DrawHighlight(context, brush, top, width, row.IsFocus, striped, style);

        // A class position of zero or less shows the placeholder label instead of a number.
        OverlayPainter.DrawLabel(
            context,
            brush,
            row.ClassPos > 0 ? row.ClassPos.ToString(invariant) : Labels.c(),
            columns.Pos,
            top,
            FontWeight.Normal,
            style.DimColor,
            style,
            false);

        // The car number, bold and tinted in its class colour.
        OverlayPainter.DrawLabel(context, brush, Labels.WF() + row.Number, columns.Num, top, FontWeight.Bold, WidgetPainter.FromRgb(classColor, 1f), style, false);

        // The name gets a default PitStatus and is limited to the computed name width.
        OverlayPainter.DrawPitLabel(context, brush, row.Name, default(PitStatus), columns.Name, columns.NameW, top, style.Text, style, null, false, null);

        if (snapshot.Stint)
        {
            OverlayPainter.DrawLabel(context, brush, FormatValue(stint.Stint), columns.StintRight, top, FontWeight.SemiBold, style.Text, style, true);
        }

        // int.MinValue is the "no value" mark. With it the cell stays empty, even when the column
        // is on.
        if (snapshot.Started && stint.StartLap != int.MinValue)
        {
            OverlayPainter.DrawLabel(context, brush, Labels.Ku() + stint.StartLap.ToString(invariant), columns.Lap, top, FontWeight.Normal, style.Text, style, false);
        }

        if (snapshot.StartTime && stint.StartSeconds != int.MinValue)
        {
            OverlayPainter.DrawLabel(context, brush, RaceTextFormatter.FormatDuration(stint.StartSeconds), columns.TimeRight, top, FontWeight.Normal, style.DimColor, style, true);
        }

        if (snapshot.Last)
        {
            OverlayPainter.DrawLabel(context, brush, FormatValue(stint.Last), columns.LastRight, top, FontWeight.Normal, style.Text, style, true);
        }

        // When the box-in column is off, both box-in and box-lap cells are skipped.
        if (!snapshot.BoxIn)
        {
            return;
        }

        // A car in the pit shows only the pit label and returns, so no box lap is drawn for it.
        if (stint.InPit)
        {
            OverlayPainter.DrawLabel(context, brush, Labels.Oa(), columns.BoxIn, top, FontWeight.SemiBold, OverlayPainter.PaleGray, style, false);
            return;
        }

        if (stint.BoxIn != int.MinValue)
        {
            OverlayPainter.DrawLabel(context, brush, FormatPlace(stint.BoxIn), columns.BoxIn, top, FontWeight.Normal, style.Text, style, false);
        }

        if (stint.BoxLap != int.MinValue)
        {
            OverlayPainter.DrawLabel(context, brush, Labels.Ku() + stint.BoxLap.ToString(invariant), columns.BoxLapRight, top, FontWeight.Normal, style.DimColor, style, true);
        }
    }

    /// <summary>
    /// Positive places get a prefix label before the number, for example 3 gives Labels.WS() + "3".
    /// Zero or less gives the Labels.Ws() text instead.
    /// </summary>
    internal static string FormatPlace(int value) =>
        value > 0 ? Labels.WS() + value.ToString(CultureInfo.InvariantCulture) : Labels.Ws();

    /// <summary>
    /// Only int.MinValue turns into the placeholder. Any other value, negatives included, prints as
    /// invariant digits.
    /// </summary>
    static string FormatValue(int value) =>
        value != int.MinValue ? value.ToString(CultureInfo.InvariantCulture) : Labels.c();

    /// <summary>Where each column of the Stints window sits.</summary>
    internal readonly partial record struct StintsColumns(
        float Pos,
        float Num,
        float Name,
        float NameW,
        float StintRight,
        float Lap,
        float TimeRight,
        float LastRight,
        float BoxIn,
        float BoxLapRight,
        float Width,
        bool TimeOwn)
    {
        /// <summary>
        /// Gives each column a fixed width, or 0 when its flag is off, so disabled columns take no
        /// room. The name column uses the width passed in. Any column value without its own case
        /// falls to the box-in width.
        /// </summary>
        static float ColumnWidth(in StintsSnapshot snapshot, StintsColumn column, float nameWidth)
        {
            float width;
            switch (column)
            {
                case StintsColumn.Pos:
                    width = PosWidth;
                    break;
                case StintsColumn.Number:
                    width = NumWidth;
                    break;
                case StintsColumn.Name:
                    width = nameWidth;
                    break;
                case StintsColumn.Stint:
                    width = snapshot.Stint ? StintWidth : 0f;
                    break;
                case StintsColumn.Started:
                    width = snapshot.Started ? StartedWidth : 0f;
                    break;
                case StintsColumn.StartTime:
                    width = snapshot.StartTime ? TimeWidth : 0f;
                    break;
                case StintsColumn.Last:
                    width = snapshot.Last ? LastWidth : 0f;
                    break;
                default:
                    width = snapshot.BoxIn ? BoxInWidth : 0f;
                    break;
            }

            return width;
        }
    }
}
