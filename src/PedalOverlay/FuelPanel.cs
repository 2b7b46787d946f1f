/*
 * Builds and paints a fixed-width fuel table with Direct2D. MeasureSize sizes the panel from the
 * display flags. Draw then lays out up to four value columns, an optional preamble strip and a
 * rule, and fills the table body from FillRows. FillRows turns the FuelPlan into pre-formatted
 * FuelRow values in a per-thread five-slot buffer, which holds the driver row, the last-lap row
 * and at most three cell rows. Draw keeps no state between calls apart from that reused buffer.
 */
using System;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using App.Fuel.Projection;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using TwitchAuth;
using static Localization.Labels;

namespace PedalOverlay;

/// <summary>
/// One pre-formatted row of the fuel panel.
/// </summary>
internal readonly record struct FuelRow(string Label, Color4 Colour, string Use, string FuelLaps, string Refuel, string AtEnd, bool RefuelOk = false, bool RefuelRed = false, int Needed100 = int.MinValue, bool Tinted = false);

/// <summary>
/// The fuel panel: the driver's own row, an optional last-lap row and optional per-tank
/// rows showing that tank's fuel needed and its add-to-tank. A Needed100 of
/// <c>int.MinValue</c> means no data yet.
/// </summary>
internal static class FuelPanel
{
    private const float HeadingHeight = 15f, PreambleHeight = 26f;
    private const float PreambleRowGap = 14f, UnitsRowGap = 11f;
    private const float RowHeight = 22f;
    private const float LabelW = 70f, ValueLabelGap = 8f;
    private const float ValueRefuelTop = 17.05f;
    private const float UnitLabelH = 35.6f, UnitLabelTop = 45.6f;
    private const float RefuelValueH = 45.65f;

    /// <summary>
    /// Each thread gets its own array, so concurrent Draw calls never share row slots; five covers
    /// the driver row, the last-lap row and the three CellLabels.
    /// </summary>
    [ThreadStatic]
    private static FuelRow[] buffer;

    private static FuelRow[] Buffer => buffer ??= new FuelRow[5];

    private static bool LapsAnySet(in FuelDisplay ctx) => ctx.FuelLevel || ctx.LapsInRace || ctx.PitLight;
    /// <summary>
    /// Without fuel level, laps in race or pit light, the preamble is skipped and the table starts
    /// at UnitLabelTop (45.6) instead of DrawH (101.25).
    /// </summary>
    private static float UnitsRowTop(in FuelDisplay ctx) => LapsAnySet(ctx) ? DrawH : UnitLabelTop;

    private const float DrawH = 101.25f;
    private static readonly string[] GoingInLabels = [CellGoingIn, CellStint, CellLapsRemainPreamble, CellRefuelPreamble];

    private static readonly string[] CellLabels = [CellCell0, CellCell1, CellCell2];

    private static readonly Color4 LastLapColour = OverlayPainter.DarkRedColor;

    private static readonly Color4 CellColour = OverlayPainter.PaleGray;

    /// <summary>
    /// Writes rows into slots in display order and returns how many it wrote; a row whose data is
    /// hidden gets DashValue in that cell.
    /// </summary>
    internal static int FillRows(in FuelDisplay ctx, Span<FuelRow> slots)
    {
        FuelPlan calc = ctx.View;
        string[] fmtUse = FuelPanelRenderer.FormatValues(in calc, ctx.Formats);
        int n = 0;
        if (ctx.Average || ctx.LapsRemain || ctx.Refuel || ctx.FuelAtEnd)
        {
            // Shown when any of the four driver-row columns is enabled. RefuelOk marks a known
            // Refuel100 of zero or less, where no fuel needs adding.
            slots[n++] = new(
                Label: DriverRowLabel,
                Colour: OverlayPainter.IvoryColor,
                Use: ctx.Average ? fmtUse[4] : DashValue,
                FuelLaps: ctx.LapsRemain ? fmtUse[5] : DashValue,
                Refuel: ctx.Refuel ? fmtUse[6] : DashValue,
                AtEnd: ctx.FuelAtEnd ? fmtUse[7] : DashValue,
                RefuelOk: ctx.Refuel && calc.Refuel100 != int.MinValue && calc.Refuel100 <= 0,
                RefuelRed: calc.RefuelTooBig);
        }
        // The last-lap row needs both a LastLap100 value and a basis, so it can be left out even
        // when ctx.LastLap is set.
        if (ctx.LastLap && calc.LastLap100 != int.MinValue && calc.LastLapBasis.HasValue)
        {
            LapBasis? basis = calc.LastLapBasis;
            DisplayFormat formats = ctx.Formats;
            string last100(int h) => basis.HasValue ? FuelPanelRenderer.FormatLaps(h, formats) : DashValue;
            slots[n++] = new(
                Label: LastLapLabel,
                Colour: LastLapColour,
                Use: fmtUse[2],
                FuelLaps: ctx.LapsRemain ? last100(basis?.Laps100 ?? 0) : DashValue,
                Refuel: ctx.Refuel ? last100(basis?.Refuel100 ?? 0) : DashValue,
                AtEnd: ctx.FuelAtEnd ? last100(basis?.AtEnd100 ?? 0) : DashValue,
                RefuelOk: ctx.Refuel && basis?.Refuel100 is int refuel100 && refuel100 != int.MinValue && refuel100 <= 0,
                RefuelRed: basis?.TooBig ?? false,
                Tinted: true);
        }
        // Cell rows are shown when Needed is set, or when ExtraAdd is set outside a stint.
        // ForecastFor is called with one-based indices 1..Cells, and CellLabels limits Cells to
        // three.
        if (ctx.Needed || (ctx.ExtraAdd && !ctx.Stint))
        {
            int cells = ctx.Cells;
            for (int i = 0; i < cells; i++)
            {
                FuelForecast pt = calc.ForecastFor(i + 1);
                slots[n++] = new(
                    Label: CellLabels[i],
                    Colour: CellColour,
                    Use: ctx.Needed ? FuelPanelRenderer.FormatLaps(pt.Needed100, ctx.Formats) : DashValue,
                    FuelLaps: DashValue,
                    Refuel: ctx.ExtraAdd && !ctx.Stint ? FuelPanelRenderer.FormatLaps(pt.Add100, ctx.Formats) : DashValue,
                    AtEnd: DashValue,
                    RefuelOk: ctx.ExtraAdd && !ctx.Stint && pt.Add100 != int.MinValue && pt.Add100 <= 0,
                    Needed100: ctx.Needed ? pt.Needed100 : int.MinValue);
            }
        }
        return n;
    }

    /// <summary>
    /// Bitmask of shown columns: bit 0 Use (always set), bit 1 fuel laps, bit 2 refuel, bit 3 fuel
    /// at end. With all four shown the value is 15, and PopCount gives 4.
    /// </summary>
    private static int VisibleColumns(in FuelDisplay ctx)
    {
        return 1 // Use - always
        | (ctx.LapsRemain ? 2 : 0)
        | ((ctx.Refuel || (ctx.ExtraLaps && ctx.ExtraAdd)) ? 4 : 0)
        | (ctx.FuelAtEnd ? 8 : 0);
    }

    /// <summary>
    /// Counts rows from the flags alone. It does not check whether data exists or whether Stint is
    /// set, so it can reserve space for rows FillRows leaves out.
    /// </summary>
    private static int RowCount(in FuelDisplay ctx)
    {
        int rows = (ctx.Average || ctx.LapsRemain || ctx.Refuel || ctx.FuelAtEnd ? 1 : 0) + (ctx.LastLap ? 1 : 0);
        if (ctx.Needed || ctx.ExtraAdd)
        {
            rows += ctx.Cells;
        }
        return rows;
    }

    /// <summary>
    /// Width is fixed at 372. Example: preamble shown and 3 rows gives 101.25 + (27.05 + 3 × 22 +
    /// 6) + 10 + 1 = 211.3.
    /// </summary>
    public static Vector2 MeasureSize(in FuelDisplay ctx)
    {
        int rows = RowCount(in ctx);
        float rowsH = rows == 0 ? 0f : 27.05f + (rows * RowHeight) + 6f;
        return new(372f, UnitsRowTop(in ctx) + rowsH + (rows == 0 ? 0 : 10) + 1f);
    }

    /// <summary>
    /// The table layout (under the panel the caller drew): the column headings on top, the fuel level and the laps in
    /// the race below them with the pit light's chip at the right, then a row per basis (average, last lap, each extra
    /// lap) with its use, fuel laps, refuel and fuel at end right-aligned under the headings.
    /// </summary>
    public static void Draw(ID2D1DeviceContext deviceContext, ID2D1SolidColorBrush brush, in FuelDisplay ctx, float width, float scale, in OverlayPainter.OverlayStyle2 p)
    {
        FuelPlan calc = ctx.View;
        const float left = 15f;
        int visible = VisibleColumns(in ctx);
        // The space after the left margin, label column and gap is shared equally among visible
        // columns. Example: width 372 with all four columns shown gives (372 − 30 − 70 − 8) / 4 =
        // 66.
        float column = (width - 2 * left - LabelW - ValueLabelGap) / BitOperations.PopCount((uint)visible);
        Span<float> right = stackalloc float[4];
        float edge = left + LabelW + ValueLabelGap;
        for (int i = 0; i < right.Length; i++)
        {
            // Only visible columns advance edge. With the 66-wide example, starting from 93 the
            // right edges are 159, 225, 291 and 357.
            right[i] = (visible & (1 << i)) != 0 ? edge += column : float.NaN; // a hidden column's NaN is skipped by DrawHeading
            DrawHeading(deviceContext, brush, GoingInLabels[i], right[i], 10f + (UnitLabelH - 14f * 1.55f) / 2f, p.DimColor, in p);
        }

        if (LapsAnySet(in ctx))
        {
            string[] values = FuelPanelRenderer.FormatValues(in calc, ctx.Formats);
            float x = left;
            if (ctx.FuelLevel)
                x += DrawRow(deviceContext, brush, tm(), values[0], x, p.Text, in p) + 2 * PreambleRowGap;
            if (ctx.LapsInRace)
                DrawRow(deviceContext, brush, tN(), values[1], x, p.Text, in p);
            // No chip is drawn while the light is Off. Red uses orange fill, yellow uses yellow
            // fill, and any other state uses the green pair.
            if (ctx.PitLight && calc.Light != PitLight.Off)
            {
                var (fill, text) = calc.Light switch
                {
                    PitLight.Red => (OverlayPainter.OrangeColor, FuelPanelRenderer.DarkPitColor),
                    PitLight.Yellow => (FuelPanelRenderer.YellowPitColor, FuelPanelRenderer.DarkPitColor),
                    _ => (FuelPanelRenderer.GreenPitColor, FuelPanelRenderer.DarkGreenPitColor)
                };
                // The chip is anchored at the right margin and centred in the value band: 45.6 +
                // (45.65 − 21.05) / 2 = 57.9.
                FuelPanelRenderer.DrawChip(deviceContext, brush, Oa(), width - left, UnitLabelTop + (RefuelValueH - 21.05f) / 2f,
                    WidgetPainter.ScaleAlpha(fill, p.Badge), p.ContrastOrFallback(text, null), p.ChipShadow);
            }
        }

        // The rule sits 11 below the units row, and the first table row starts 14 below the rule.
        float top = UnitsRowTop(in ctx) + UnitsRowGap;
        WidgetPainter.FillSnappedRect(deviceContext, brush, 1f, width - 1f, top, scale, p.Rule);
        top += PreambleRowGap;
        // FillRows writes into the same thread-static array that is then sliced, so only the
        // freshly written rows are iterated.
        Span<FuelRow> rows = Buffer.AsSpan(0, FillRows(in ctx, Buffer));
        foreach (ref readonly FuelRow row in rows)
        {
            WidgetPainter.DrawTextWithShadow(deviceContext, brush, row.Label, left, top, 14f, FontWeight.Normal, 0f, row.Colour, false, p.Shadow, CanvasFoot, 1.55f);
            Color4 value = row.Tinted ? row.Colour : p.Text;
            // A cell row with a Needed100 value has its Use colour picked by comparing it with
            // calc.Average100; other rows use the row colour when tinted, otherwise p.Text.
            DrawHeading(deviceContext, brush, row.Use, right[0], top,
                row.Needed100 != int.MinValue ? FuelPanelRenderer.ColorForLaps(row.Needed100, calc.Average100, in p) : value, in p);
            DrawHeading(deviceContext, brush, row.FuelLaps, right[1], top, value, in p);
            // RefuelRed takes precedence over RefuelOk, so orange wins over the gain colour.
            DrawHeading(deviceContext, brush, row.Refuel, right[2], top,
                row.RefuelRed ? OverlayPainter.OrangeColor : row.RefuelOk ? p.GainColor : value, in p);
            DrawHeading(deviceContext, brush, row.AtEnd, right[3], top, value, in p);
            top += RowHeight;
        }
    }

    /// <summary>
    /// Draws nothing for empty text or a NaN position; a NaN position means the column is hidden. x
    /// is the right edge that the text is placed against.
    /// </summary>
    private static void DrawHeading(ID2D1DeviceContext deviceContext, ID2D1SolidColorBrush brush, string text, float x, float y, Color4 colour, in OverlayPainter.OverlayStyle2 p)
    {
        if (text.Length > 0 && !float.IsNaN(x))
        {
            WidgetPainter.DrawTextWithShadow(deviceContext, brush, text, x, y, 14f, FontWeight.SemiBold, 0f, colour, true, p.Shadow, CanvasFoot, 1.55f);
        }
    }

    /// <summary>
    /// Returns the wider of the label's and the value's rendered widths
    /// </summary>
    private static float DrawRow(ID2D1DeviceContext deviceContext, ID2D1SolidColorBrush brush, string label, string value, float x, Color4 valueColour, in OverlayPainter.OverlayStyle2 p)
    {
        // Small dim label on the UnitLabelTop line with a larger value beneath it at 62.65.
        float widthLabel = WidgetPainter.DrawTextWithShadow(deviceContext, brush, label, x, UnitLabelTop, 11f, FontWeight.Normal, 0.06f, p.DimColor, false, p.Shadow, CanvasFoot, 1.55f);
        float widthValue = WidgetPainter.DrawTextWithShadow(deviceContext, brush, value, x, 62.649998f, 26f, FontWeight.SemiBold, 0f, valueColour, false, p.Shadow, CanvasFoot, 1.1f);
        return MathF.Max(widthLabel, widthValue);
    }
}
