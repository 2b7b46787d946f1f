/*
 * Lays out and draws the weather row. Cells turns the options' flags and readings into an ordered
 * list of caption and value pairs. Measure sizes the panel from that list: each cell is as wide as
 * the wider of its two texts, with side margins and gaps added. DrawOverlay sizes the panel the
 * same way, then walks the same list and advances x by the same widths, so the drawn cells line up
 * with the measured size.
 */
using System.Globalization;
using System.Numerics;
using PedalOverlay;
using RaceOverlay.Race;
using RaceOverlay.Telemetry;
using Vortice.Direct2D1;
using Vortice.DirectWrite;

namespace RaceOverlay.Rendering;

/// <summary>
/// The weather row: one cell per shown reading (sky, rain and where it is heading, air and track temperature,
/// humidity, the track's wetness, its usage, and the wind when the wind row is on), a caption over each value.
/// </summary>
internal static class WeatherRowRenderer
{
    public static readonly WidgetAnchor DefaultLayout = new(false, false, 24, 24, false, false, 0);

    private const float Side = 15f;
    private const float CellGap = 18f;
    private const float CaptionTop = 9f;
    private const float ValueTop = 25f;
    private const float Height = 58f;
    private const float CaptionSize = 10f;
    private const float ValueSize = 16f;

    public static Vector2 Measure(in OverlayOptions2 row)
    {
        float width = Side * 2f;
        var cells = Cells(in row);
        foreach (var (caption, value) in cells)
            width += CellWidth(caption, value);
        // Gaps are counted only between cells, and Max keeps an empty row at the two side margins.
        // For example, cells 40 and 60 wide give 30 + 100 + 18 = 148.
        return new Vector2(width + Math.Max(0, cells.Count - 1) * CellGap, Height);
    }

    public static (int Width, int Height) MeasurePixels(in OverlayOptions2 row, float scale)
    {
        Vector2 size = Measure(in row);
        return ((int)MathF.Round(size.X * scale), (int)MathF.Round(size.Y * scale));
    }

    public static void DrawOverlay(ID2D1DeviceContext context, in OverlayOptions2 row, in WidgetStyle look, float scale)
    {
        Matrix3x2 previous = context.Transform;
        // The scale goes before the caller's transform, so everything below is laid out in
        // unscaled units and then placed by the caller.
        context.Transform = Matrix3x2.CreateScale(scale) * previous;
        (int pixelWidth, int pixelHeight) = MeasurePixels(in row, scale);
        // The rounded pixel size is divided back by the scale, so the panel covers whole pixels.
        // For example, 147.3 at scale 1.5 rounds to 221 px, which is drawn as 147.33 units.
        float width = pixelWidth / scale, height = pixelHeight / scale;
        OverlayPainter.OverlayStyle2 style = OverlayPainter.CreateStyle(in look);
        using ID2D1SolidColorBrush brush = context.CreateSolidColorBrush(OverlayPainter.IvoryColor);
        WidgetPainter.DrawPanel(context, brush, in style, width, height, 4f);
        string font = Localization.Labels.SQ();
        float x = Side;
        foreach (var (caption, value) in Cells(in row))
        {
            WidgetPainter.DrawTextWithShadow(context, brush, caption, x, CaptionTop, CaptionSize, FontWeight.Regular, 0.09f, style.DimColor, false, style.Shadow, font, 1.55f);
            WidgetPainter.DrawTextWithShadow(context, brush, value, x, ValueTop, ValueSize, FontWeight.SemiBold, 0f, style.Text, false, style.Shadow, font, 1.55f);
            // The advance must use CellWidth and CellGap exactly as Measure does, or the last cell
            // overruns the panel.
            x += CellWidth(caption, value) + CellGap;
        }
        // The glow is drawn after the text, so it lies over it.
        if (style.Glass)
            WidgetPainter.DrawGlow(context, in style, width, height, 4f);
        // The caller's transform is put back so that later drawing is not scaled again.
        context.Transform = previous;
    }

    private static float CellWidth(string caption, string value) => MathF.Max(
        WidgetPainter.MeasureTextWidth(caption, CaptionSize, FontWeight.Regular, 0.09f, Localization.Labels.SQ()),
        WidgetPainter.MeasureTextWidth(value, ValueSize, FontWeight.SemiBold, 0f, Localization.Labels.SQ()));

    /// <summary>The shown cells, caption and value, left to right; unset readings show the missing mark.</summary>
    private static List<(string Caption, string Value)> Cells(in OverlayOptions2 row)
    {
        var v = row.View;
        // There are eight flags, so there are at most eight cells.
        var cells = new List<(string, string)>(8);
        if (row.Sky)
            cells.Add(("SKY", Word(v.Sky, WeatherModel.SkyNames)));
        if (row.Rain)
            cells.Add(("RAIN", Percent(v.RainPct) + (v.Trend switch { RainTrend.Heavier => " ▲", RainTrend.Lighter => " ▼", _ => "" })));
        if (row.AirTemp)
            cells.Add(("AIR", Degrees(v.Air10, row)));
        if (row.TrackTemp)
            cells.Add(("TRACK", Degrees(v.Track10, row)));
        if (row.Humidity)
            cells.Add(("HUMIDITY", Percent(v.HumidityPct)));
        if (row.TrackState)
            cells.Add((v.DeclaredWet ? "DECLARED WET" : "SURFACE", Word(v.Wetness, WeatherModel.TrackWetnessNames)));
        if (row.TrackUsage)
            cells.Add(("RUBBER", v.Usage.ToUpperInvariant()));
        // A speed of int.MinValue means no wind reading.
        if (row.WindRow)
            cells.Add(("WIND", row.Wind.Speed == int.MinValue ? WeatherText.MissingText : WindFormatter.SpeedText(row.Wind, row.Formats)));
        return cells;

        // The uint cast makes one test reject both negative and too-large indexes: -1 becomes
        // 4294967295.
        static string Word(int index, string[] words) => (uint)index < (uint)words.Length ? words[index].ToUpperInvariant() : WeatherText.MissingText;

        static string Percent(int value) => value == WeatherSnapshot.Unset ? WeatherText.MissingText : value.ToString(CultureInfo.InvariantCulture) + "%";

        // Temperatures arrive in tenths and are formatted by the row's display formats.
        static string Degrees(int tenths, in OverlayOptions2 row) => tenths == WeatherSnapshot.Unset ? WeatherText.MissingText
            : LapTiming.RaceTextFormatter.FormatTemperature(tenths, row.Formats) + "°";
    }
}
