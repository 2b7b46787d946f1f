using System.Globalization;
using RaceOverlay.Race;

namespace LapTiming;

/// <summary>A gap: hundredths of a second for a time gap, whole laps for a lapped car.</summary>
internal readonly record struct Gap(GapKind Kind, int Value);

/// <summary>A length or an amount left: seconds of a timed session, or laps.</summary>
internal readonly record struct FuelQuantity(QuantityKind Kind, int Value);

/// <summary>Rounding of times and amounts to the hundredths the overlays show.</summary>
internal static class FuelMath
{
    /// <summary><paramref name="value"/> in hundredths, rounded to one decimal when <paramref name="digits"/> is below two.</summary>
    public static int ToHundredths(double value, int digits) =>
        digits < 2 ? (int)Math.Round(value * 10, MidpointRounding.AwayFromZero) * 10 : (int)Math.Round(value * 100, MidpointRounding.AwayFromZero);

    /// <summary>Hundredths rounded to the shown precision: tenths when <paramref name="digits"/> is below two.</summary>
    public static int RoundHundredths(int hundredths, int digits) =>
        digits < 2 ? (int)Math.Round(hundredths / 10d, MidpointRounding.AwayFromZero) * 10 : hundredths;

    /// <summary>A time in milliseconds as hundredths of a second, rounded to the shown precision.</summary>
    public static int RoundToHundredths(int ms, int digits) => ToHundredths(ms / 1000d, digits);

    /// <summary>Whether two row arrays hold the same rows.</summary>
    public static bool SameRows(RelativeRow[]? a, RelativeRow[]? b) => ReferenceEquals(a, b) || (a != null && b != null && a.AsSpan().SequenceEqual(b));
}

/// <summary>The laps-left arithmetic of timed sessions, shared by the race tracker and the fuel calculator.</summary>
internal static class PaceMath
{
    /// <summary>
    /// Any state below this counts as before the green.
    /// </summary>
    private const int RacingState = 4;
    private const int LapSentinel = 32_000;

    /// <summary>Seconds left in the session: its whole length before the green, then the time the sim reports; NaN when unknown.</summary>
    public static double ResolveValue(int state, double sessionLength, double timeRemain) =>
        state < RacingState ? (sessionLength > 0 ? sessionLength : double.NaN) : timeRemain >= 0 ? timeRemain : double.NaN;

    /// <summary>The laps still started after the current one: the flag falls on the first line crossing after the clock runs out.</summary>
    public static double EstimateLapsLeft(double fraction, double secondsLeft, double lapTime)
    {
        // A lap time of NaN also fails the !(lapTime > 0) test.
        if (!double.IsFinite(secondsLeft) || !double.IsFinite(fraction) || !(lapTime > 0))
            return double.NaN;
        // For example, fraction 0.25, 300 s left and 100 s laps give (300 - 75) / 100 = 2.25,
        // which rounds up to 3. When the current lap outlasts the clock the result is 0.
        return Math.Max(0, Math.Ceiling((secondsLeft - (1 - fraction) * lapTime) / lapTime));
    }

    /// <summary>The laps left after <paramref name="currentLap"/>, no more than a lap cap or a lap total allows.</summary>
    public static double CapByLaps(double lapsLeft, int lapCap, int lapsTotal, int currentLap)
    {
        // For example, cap 20 on lap 18 allows at most 2 more laps. Caps of zero or below, or from
        // 32000 up, are ignored.
        if (lapCap is > 0 and < LapSentinel)
            lapsLeft = Math.Min(lapsLeft, Math.Max(0, lapCap - currentLap));
        if (lapsTotal is > 0 and < LapSentinel)
            lapsLeft = Math.Min(lapsLeft, Math.Max(0, lapsTotal - currentLap));
        return lapsLeft;
    }

    /// <summary>Once the leader's flag is known the others race until it falls: the time until then, else the session's.</summary>
    public static double ClampNonNegative(double remaining, double untilFlag) =>
        double.IsNaN(untilFlag) ? remaining : Math.Max(0, untilFlag);

    /// <summary>A car's lap time to estimate with: its last lap when that was a clean racing lap, else the one before, its best, or the fallback.</summary>
    public static double ChooseValue(double last, double prev, double best, int lapCount, bool settling, bool caution, double fallback)
    {
        // The last lap is trusted only after two laps are done and outside settling and caution.
        if (last > 0 && lapCount > 2 && !settling && !caution)
            return last;
        if (prev > 0)
            return prev;
        return best > 0 ? best : fallback;
    }
}

/// <summary>
/// Laps left after the current one, per car, held through a lap so that a lap time that wobbles does
/// not make the figure flicker: it is worked out again on each new lap and while not racing.
/// </summary>
internal sealed class Smoother
{
    private double[] held = [];
    private int[] heldLap = [];

    public double Update(int car, int lap, double fraction, double secondsLeft, double lapTime, bool notRacing)
    {
        if (car < 0)
            return double.NaN;
        if (car >= held.Length)
        {
            int old = held.Length;
            Array.Resize(ref held, car + 1);
            Array.Resize(ref heldLap, car + 1);
            // New slots start at NaN so that the first call recomputes. heldLap starts at 0, and
            // the NaN forces the estimate anyway.
            Array.Fill(held, double.NaN, old, held.Length - old);
        }
        // With no time figure the held value is returned unchanged and nothing is recomputed.
        if (double.IsNaN(secondsLeft))
            return held[car];
        if (notRacing || lap != heldLap[car] || double.IsNaN(held[car]))
        {
            double estimate = PaceMath.EstimateLapsLeft(fraction, secondsLeft, lapTime);
            // While racing, a failed estimate keeps the previous figure. While not racing even NaN
            // is stored.
            if (double.IsFinite(estimate) || notRacing)
            {
                held[car] = estimate;
                heldLap[car] = lap;
            }
        }
        return held[car];
    }
}

/// <summary>Track facts read from the session info.</summary>
internal static class TrackInfo
{
    /// <summary>The track's key, the sim's own name of the track and its layout: shapes, lanes and pit losses are kept under it.</summary>
    public static string GetTrackKey(RaceOverlay.Telemetry.SessionInfo session) =>
        session.Root[Localization.Labels.TrackSectionKey()]?.Text(Localization.Labels.TrackNameKey()) ?? "";

    /// <summary>Metres from a track length such as "5.51 km" or "3.42 mi"; -1 when unknown.</summary>
    public static double ParseLength(string text)
    {
        string[] parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !(value > 0))
            return -1;
        // A bare number counts as kilometres. For example, "3.42 mi" gives 3.42 × 1609.344 ≈
        // 5503.96 m.
        string unit = parts.Length > 1 ? parts[1].ToLowerInvariant() : "km";
        return unit switch
        {
            "km" => value * 1000,
            "mi" => value * 1609.344,
            "m" => value,
            _ => -1,
        };
    }
}

/// <summary>A track outline: points east (X) and north (Y) in metres, and the heading along it at each point.</summary>
internal sealed class TrackShape
{
    public TrackShape(string key, double length, float[] xPoints, float[] yPoints)
    {
        Key = key;
        Length = length;
        XPoints = xPoints;
        YPoints = yPoints;
        Heading = new float[xPoints.Length];
        for (int i = 0; i < xPoints.Length; i++)
        {
            // The last point joins back to the first, so ClosedLength includes the closing
            // segment.
            int next = (i + 1) % xPoints.Length;
            // Clockwise from north, the sense of the car's yaw.
            Heading[i] = MathF.Atan2(xPoints[next] - xPoints[i], yPoints[next] - yPoints[i]);
            ClosedLength += Math.Sqrt(Math.Pow(xPoints[next] - xPoints[i], 2) + Math.Pow(yPoints[next] - yPoints[i], 2));
        }
    }

    /// <summary>The outline's own length in metres, back to its first point.</summary>
    public double ClosedLength { get; }

    /// <summary>The point at a lap fraction, between the two outline points around it; any fraction wraps onto the lap.</summary>
    public void SampleAt(double pct, out double x, out double y)
    {
        int count = XPoints.Length;
        // Subtracting the floor wraps any fraction onto the lap. For example, -0.25 becomes 0.75.
        double position = (pct - Math.Floor(pct)) * count;
        // The Min guards a position that rounds up to exactly count.
        int i = Math.Min((int)position, count - 1), next = (i + 1) % count;
        double f = position - i;
        x = XPoints[i] + (XPoints[next] - XPoints[i]) * f;
        y = YPoints[i] + (YPoints[next] - YPoints[i]) * f;
    }

    /// <summary>
    /// The demo race's track: a closed loop of 4 km whose radius swells and narrows round the lap, so that it has
    /// fast sweeps and slow corners to brake for. 512 points, evenly spaced along it.
    /// </summary>
    public static TrackShape CreateCircle()
    {
        const int Fine = 4096;
        const double Metres = 4000;
        double[] x = new double[Fine], y = new double[Fine];
        for (int k = 0; k < Fine; k++)
        {
            double t = 2 * Math.PI * k / Fine;
            // The radius never drops below 1 - 0.28 - 0.14 - 0.07 = 0.51, so the loop never passes
            // through its centre.
            double r = 1 + 0.28 * Math.Cos(2 * t) + 0.14 * Math.Sin(3 * t) + 0.07 * Math.Cos(5 * t + 1);
            (x[k], y[k]) = (r * Math.Sin(t), r * Math.Cos(t));
        }
        double around = 0;
        for (int k = 0; k < Fine; k++)
            around += Math.Sqrt(Math.Pow(x[(k + 1) % Fine] - x[k], 2) + Math.Pow(y[(k + 1) % Fine] - y[k], 2));
        // Scaling by 4000 / perimeter makes the fine loop exactly 4 km around before it is
        // resampled.
        for (int k = 0; k < Fine; k++)
            (x[k], y[k]) = (x[k] * Metres / around, y[k] * Metres / around);
        return Even(Localization.Labels.DemoTrackName(), Metres, x, y);
    }

    /// <summary>A closed outline's points laid evenly round it, as many as a traced lap has.</summary>
    public static TrackShape Even(string key, double metres, double[] x, double[] y)
    {
        // along[^1] is the full closed length, including the segment back to the first point.
        var along = new double[x.Length + 1];
        for (int i = 0; i < x.Length; i++)
            along[i + 1] = along[i] + Math.Sqrt(Math.Pow(x[(i + 1) % x.Length] - x[i], 2) + Math.Pow(y[(i + 1) % x.Length] - y[i], 2));
        const int Points = RaceOverlay.Telemetry.RecordingFolders.Points;
        var xs = new float[Points];
        var ys = new float[Points];
        for (int k = 0, i = 0; k < Points; k++)
        {
            double at = along[^1] * k / Points;
            // Because at only grows, i only moves forward. The whole walk is a single pass.
            while (i < x.Length - 1 && along[i + 1] < at)
                i++;
            // A zero-length segment takes f = 0 rather than dividing by zero.
            double f = along[i + 1] > along[i] ? (at - along[i]) / (along[i + 1] - along[i]) : 0;
            int next = (i + 1) % x.Length;
            xs[k] = (float)(x[i] + (x[next] - x[i]) * f);
            ys[k] = (float)(y[i] + (y[next] - y[i]) * f);
        }
        return new TrackShape(key, metres, xs, ys);
    }

    public string Key { get; }
    public double Length { get; }
    public float[] XPoints { get; }
    public float[] YPoints { get; }
    public float[] Heading { get; }
}

/// <summary>The flag shown for a driver's flair.</summary>
internal static class FlairFormatting
{
    private static readonly Lazy<Dictionary<string, string>> Countries = new(() =>
    {
        var codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Cultures whose name does not make a RegionInfo throw ArgumentException and are skipped.
        // TryAdd keeps the first code per English name.
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
        {
            try
            {
                var region = new RegionInfo(culture.Name);
                codes.TryAdd(region.EnglishName, region.TwoLetterISORegionName.ToLowerInvariant());
            }
            catch (ArgumentException)
            {
            }
        }
        return codes;
    });

    /// <summary>The flag code (the country's two letters) for an iRacing flair name; null for none or an unknown name.</summary>
    public static string? FlagCode(string? flairName) =>
        flairName is { Length: > 0 } name && Countries.Value.TryGetValue(name.Trim(), out var code) ? code : null;
}
