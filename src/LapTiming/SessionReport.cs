/*
 * Turns the standings into plain text lines: a full standings view is built, then a session
 * header, one header per class and one padded line per car are yielded. The view is built only
 * when enumeration begins.
 */
using System.Globalization;
using RaceOverlay.App;
using RaceOverlay.Race;

namespace LapTiming;

/// <summary>The standings as text lines, for the <c>info</c> command: every class and every car, in the standings' order.</summary>
internal static class SessionReport
{
    public static IEnumerable<string> Lines(RaceTracker tracker)
    {
        var inv = CultureInfo.InvariantCulture;
        // AllRows for both the focus car's class and the others makes Pick return each class's
        // whole order, so no window around the focus car trims the list.
        var view = new StandingsBuilder().Build(tracker, new StandingsLayout { ClassRows = StandingsLayout.AllRows, OtherRows = StandingsLayout.AllRows });
        yield return string.Create(inv, $"standings: {RaceTextFormatter.FormatSessionName(view.Session)}, {RaceTextFormatter.FormatQuantity(view.Remaining)} left, SOF {view.Sof}");
        foreach (var cls in view.Classes ?? [])
        {
            yield return string.Create(inv, $"  {cls.Name}: {cls.Count} cars, SOF {cls.Sof}");
            foreach (var row in cls.Rows ?? [])
            {
                string pit = RaceTextFormatter.FormatPitStatus(row.Pit);
                yield return string.Create(inv,
                    $"    {(row.ClassPos > 0 ? "P" + row.ClassPos : "-"),-4}#{row.Number,-4} {row.Name,-24} {RaceTextFormatter.FormatGapValue(row.Gap),8}  best {Time(row.BestMs)}  last {Time(row.LastMs)}{(pit.Length > 0 ? "  " + pit : "")}");
            }
        }
    }

    /// <summary>
    /// StandingsBuilder reports a missing lap as 0 ms, which shows here as a dash.
    /// </summary>
    private static string Time(int ms) => ms > 0 ? RaceTextFormatter.FormatLapTime(ms, default) : "-";
}
