using System;
using System.Collections.Generic;
using RaceOverlay.Telemetry;

namespace LapTiming;

/// <summary>
/// The two sector boundaries of a lap as fractions of its distance, taken from the track's
/// sector list; even thirds where the list is absent or unusable.
/// </summary>
internal static class SectorSplits
{
    public const double DefaultFirstSplit = 1.0 / 3.0;
    public const double DefaultSecondSplit = 2.0 / 3.0;

    /// <summary>
    /// Two increasing fractions in (0, 1): sector two starts at <c>One</c>, sector three at
    /// <c>Two</c>. <c>(1/3, 2/3)</c> where the sector list is absent, too short or malformed.
    /// </summary>
    public static (double One, double Two) ComputeSplitPoints(IReadOnlyList<SectorEntry>? sectors) {
        if (sectors is null || sectors.Count < 3)
            return (DefaultFirstSplit, DefaultSecondSplit);
        // Only finite starts strictly inside (0, 1) count, so a first sector starting at 0 is
        // dropped. Duplicates stay, so two equal starts fail the o < t test.
        var starts = new List<double>();
        foreach (var s in sectors)
            if (double.IsFinite(s.SectorStartPct) && s.SectorStartPct is > 0 and < 1)
                starts.Add(s.SectorStartPct);
        starts.Sort();
        if (sectors.Count == 3) {
            // Three sectors: the two inner starts, in increasing order.
            return starts is [var o, var t] && o < t ? (o, t) : (DefaultFirstSplit, DefaultSecondSplit);
        }
        // More than three sectors: the starts nearest the default thirds.
        if (starts.Count < 2)
            return (DefaultFirstSplit, DefaultSecondSplit);
        double one = Nearest(starts, DefaultFirstSplit, -1d);
        // Every start equal to one is skipped, so two is a different value.
        double two = Nearest(starts, DefaultSecondSplit, one);
        // The nearest picks can come out reversed. For starts 0.2 and 0.25, one is 0.25 and two is
        // 0.2, so they are swapped.
        return one < two ? (one, two) : (two, one);
    }

    /// <summary>
    /// On a tie the earlier, smaller start wins, since only a strictly closer value replaces best.
    /// </summary>
    private static double Nearest(List<double> starts, double target, double exclude) {
        double best = -1d;
        foreach (var s in starts)
            if (s != exclude && (best < 0d || Math.Abs(s - target) < Math.Abs(best - target)))
                best = s;
        return best;
    }
}
