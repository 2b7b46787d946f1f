/*
 * Turns readout slots into text and draws them across an info bar. A settings word parses to a
 * Readout by its position in the enum's names, DrawColumns picks which slots take a place, and
 * Format gives each slot a caption and a value from the RaceSnapshot. ReadoutNames and
 * ReadoutLabels must keep the enum's order, since both are read by the readout's number. A figure
 * that is absent, negative or out of range shows the missing-value placeholder instead of a
 * number.
 */
using System.Globalization;
using LapTiming;
using PedalOverlay;
using RaceOverlay.Telemetry;
using TwitchAuth;
using Vortice.Direct2D1;
using Vortice.DirectWrite;

namespace RaceOverlay.Rendering;

/// <summary>The info bars' readouts: as the settings name them, as the menu shows them, and drawn in a bar.</summary>
internal static class ReadoutFormatter
{
    private const float ValueSize = 13f;
    private const float CaptionSize = 10f;
    private const float CaptionGap = 5f;

    /// <summary>The words a settings file may give a readout slot.</summary>
    public static readonly string[] ReadoutNames = Enum.GetNames<Readout>();

    /// <summary>The readouts as the settings window's menu shows them, in the order of <see cref="ReadoutNames"/>.</summary>
    public static readonly string[] ReadoutLabels =
    [
        "None", "Session", "Time left", "Laps", "Position", "Strength of field", "Track temperature", "Air temperature",
        "Incidents", "Clock", "Last lap", "Best lap", "Track wetness", "Rain", "iRating change", "Time of day in the sim",
        "Fuel", "Fuel laps", "Wind", "Brake bias",
    ];

    /// <summary>The readout a settings word names, in any case; the fallback for an unknown word.</summary>
    public static Readout ParseReadout(string word, Readout fallback) =>
        Array.FindIndex(ReadoutNames, name => string.Equals(name, word, StringComparison.OrdinalIgnoreCase)) is int i and >= 0
            ? (Readout)i : fallback;

    /// <summary>
    /// Draws the slots across the bar from <paramref name="left"/> to <paramref name="right"/>: the first from the left
    /// edge, the last up to the right one, the others centred between. With <paramref name="fixedCells"/> every slot
    /// keeps its place (a blank one leaves its gap); otherwise the shown slots share the width.
    /// </summary>
    public static void DrawColumns(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, OverlayReadouts slots, in RaceSnapshot snapshot,
        DisplayFormat formats, OverlayPainter.OverlayStyle2 style, bool fixedCells, float left, float right, float top)
    {
        // Holds the indices of the slots that get a place; count ends up as the number of places
        // the width is divided among.
        Span<int> shown = stackalloc int[OverlayReadouts.FieldCount];
        int count = 0;
        for (int i = 0; i < OverlayReadouts.FieldCount; i++)
        {
            // With fixed cells every slot, even an empty one, keeps its place, so the others stay
            // put when a slot is cleared.
            if (fixedCells || slots[i] != Readout.Empty)
                shown[count++] = i;
        }
        string font = Localization.Labels.SQ();
        // One baseline for all slots, taken from the value size, so the captions and values of
        // every slot sit on the same line.
        float baseline = WidgetPainter.CenterTextVertically(top, ValueSize, 1.55f, font);
        for (int k = 0; k < count; k++)
        {
            var (caption, value) = Format(slots[shown[k]], in snapshot, formats);
            // A slot with no value draws nothing but still keeps its place in count, so it leaves
            // a gap.
            if (value.Length == 0)
                continue;
            float captionWidth = caption.Length == 0 ? 0f : WidgetPainter.MeasureTextWidth(caption, CaptionSize, FontWeight.Regular, 0.09f, font) + CaptionGap;
            float width = captionWidth + WidgetPainter.MeasureTextWidth(value, ValueSize, FontWeight.SemiBold, 0f, font);
            // Spreads the anchors evenly from left to right; three slots over 0..300 fall at 0,
            // 150 and 300. A single slot sits at the left, which also avoids dividing by count - 1
            // = 0.
            float anchor = count == 1 ? left : left + (right - left) * k / (count - 1);
            // The first slot starts at its anchor, the last ends at it, and the middle ones are
            // centred on it, so the row runs flush to both edges.
            float x = k == 0 ? anchor : k == count - 1 ? anchor - width : anchor - width / 2f;
            if (caption.Length > 0)
                WidgetPainter.DrawText(context, brush, caption, x, baseline, CaptionSize, FontWeight.Regular, 0.09f, style.DimColor, false, style.Shadow, font);
            WidgetPainter.DrawText(context, brush, value, x + captionWidth, baseline, ValueSize, FontWeight.SemiBold, 0f, style.Text, false, style.Shadow, font);
        }
    }

    /// <summary>A readout's caption and value; an empty value draws nothing.</summary>
    private static (string Caption, string Value) Format(Readout readout, in RaceSnapshot s, DisplayFormat f)
    {
        var inv = CultureInfo.InvariantCulture;
        RaceStats r = s.Stats;
        // Each readout gives a fixed caption and its value; e.g. lap 5 of an estimated 20 shows
        // 5/~20, and a brake bias of 565 tenths shows 56.5%. Empty, or any number without a case,
        // falls to the default with an empty value.
        return readout switch
        {
            Readout.Session => ("", RaceTextFormatter.FormatSessionName(s.Session).ToUpperInvariant()),
            Readout.TimeLeft => ("LEFT", Or(RaceTextFormatter.FormatQuantity(s.Remaining))),
            Readout.Laps => ("LAP", s.Lap <= 0 ? WeatherText.MissingText
                : s.TotalLaps > 0 ? string.Create(inv, $"{s.Lap}/{(s.LapsEstimated ? "~" : "")}{s.TotalLaps}") : s.Lap.ToString(inv)),
            Readout.Position => ("POS", r.ClassPos > 0 ? r.ClassPos.ToString(inv) : WeatherText.MissingText),
            Readout.Sof => ("SOF", s.Sof > 0 ? RaceTextFormatter.FormatIRating(s.Sof, f).ToUpperInvariant() : WeatherText.MissingText),
            Readout.TrackTemp => ("TRACK", Degrees(s.TrackTemp10, f)),
            Readout.AirTemp => ("AIR", Degrees(r.AirTemp10 ?? int.MinValue, f)),
            Readout.Incidents => ("INC", Incidents(s.Incidents)),
            Readout.Clock => ("", TimeOfDay(r.Clock)),
            Readout.LastLap => ("LAST", Or(RaceTextFormatter.FormatLapTime(r.LastMs, f))),
            Readout.BestLap => ("BEST", Or(RaceTextFormatter.FormatLapTime(r.BestMs, f))),
            Readout.Wetness => ("TRACK", r.TrackWetness is int w && (uint)w < (uint)WeatherModel.TrackWetnessNames.Length
                ? WeatherModel.TrackWetnessNames[w].ToUpperInvariant() : WeatherText.MissingText),
            Readout.Rain => ("RAIN", r.RainPct is int rain and >= 0 ? rain.ToString(inv) + "%" : WeatherText.MissingText),
            Readout.IRating => ("IR", r.IRatingChange is int change and not int.MinValue
                ? (change > 0 ? "+" : "") + change.ToString(inv) : WeatherText.MissingText),
            Readout.GameClock => ("SIM", TimeOfDay(r.GameClock)),
            Readout.Fuel => ("FUEL", r.Fuel100 is int fuel ? ProjectionFormatter.HundredthsText(fuel, f) + " " + ProjectionFormatter.UnitText(f)
                : WeatherText.MissingText),
            Readout.FuelLaps => ("FUEL", r.FuelLaps100 is int laps ? ProjectionFormatter.HundredthsText(laps, f) + " LAPS" : WeatherText.MissingText),
            Readout.Wind => ("WIND", r.Wind is WindReading wind ? WindFormatter.SpeedText(in wind, f) : WeatherText.MissingText),
            Readout.BrakeBias => ("BIAS", r.BrakeBias10 is int bias and > 0
                ? string.Create(inv, $"{bias / 10}.{bias % 10}%") : WeatherText.MissingText),
            _ => ("", ""),
        };

        // The formatters return an empty string when there is no value; this swaps it for the
        // placeholder so the slot still draws.
        static string Or(string text) => text.Length == 0 ? WeatherText.MissingText : text;

        // int.MinValue stands for no temperature, which is why a missing air temperature is passed
        // in as that value.
        static string Degrees(int tenths, DisplayFormat f) =>
            tenths == int.MinValue ? WeatherText.MissingText : RaceTextFormatter.FormatTemperature(tenths, f) + "°";

        // Minutes wrap at a day: 1505 minutes gives 25 % 24 = 1 hours and 1505 % 60 = 5 minutes,
        // so 1:05.
        static string TimeOfDay(int? minutes) => minutes is int m and >= 0
            ? string.Create(CultureInfo.InvariantCulture, $"{m / 60 % 24}:{m % 60:00}") : WeatherText.MissingText;

        // A negative own count means none is known. A penalty or limit of zero is left out, so 3
        // incidents with a limit of 17 and no penalty read 3x / 17.
        static string Incidents((int Mine, int Penalty, int Limit) inc) =>
            inc.Mine < 0 ? WeatherText.MissingText
                : inc.Mine.ToString(CultureInfo.InvariantCulture) + "x"
                  + (inc.Penalty > 0 ? " / " + inc.Penalty.ToString(CultureInfo.InvariantCulture) : "")
                  + (inc.Limit > 0 ? " / " + inc.Limit.ToString(CultureInfo.InvariantCulture) : "");
    }
}
