using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Fuel.Projection;
using RaceOverlay.Race;
using TwitchAuth;

namespace LapTiming;

/// <summary>
/// Shared string formatters driven by <c>DisplayFormat</c> options.
/// </summary>
internal static class RaceTextFormatter
{

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Category tokens searched for, in order, in the lower-cased letters of a series name.
    /// </summary>
    private static readonly string[] CategoryTokens =
    [
        Localization.Labels.Oj(), Localization.Labels.OK(), Localization.Labels.Ok(), Localization.Labels.OL(), Localization.Labels.Ol(), Localization.Labels.OH(), Localization.Labels.OM(), Localization.Labels.Om(), Localization.Labels.ON(), Localization.Labels.On(), Localization.Labels.OI(), Localization.Labels.OO(),
        Localization.Labels.Oo(), Localization.Labels.OP(), Localization.Labels.Op(), Localization.Labels.OQ(), Localization.Labels.Oq(), Localization.Labels.OR(), Localization.Labels.Or(), Localization.Labels.OS(), Localization.Labels.Os(),
        Localization.Labels.OT(), Localization.Labels.Ot(), Localization.Labels.OU(), Localization.Labels.Ou(),
        Localization.Labels.OJ(),
    ];

    /// <summary>
    /// Formats an iRating number. <c>Full</c> shows it whole; otherwise values from 1000 up are shortened,
    /// <c>Long</c> to two decimals and the rest to one.
    /// </summary>
    public static string FormatIRating(int value, DisplayFormat opts = default)
    {
        // Zero and negative values have no rating to show and get the placeholder.
        if (value <= 0)
        {
            return Localization.Labels.c();
        }

        // Below 1000 a shortened form would add nothing, so the value is shown whole.
        if (value < 1000 || opts.IRating == IRatingStyle.Full)
        {
            return value.ToString(Invariant);
        }

        if (opts.IRating == IRatingStyle.Long)
        {

            // Rounds to the nearest ten and keeps the last two digits as the fraction: 1234 gives
            // 123, shown as 1 and 23 with the suffix; 9996 gives 1000, shown as 10 and 00.
            long centi = (value + 5L) / 10;
            return string.Create(Invariant, $"{centi / 100}{Localization.Labels.Lr()}{(centi % 100).ToString(Localization.Labels.nY(), Invariant)}{Localization.Labels.ny()}");
        }

        // Rounds to the nearest hundred: 1250 gives 13, shown as 1 and 3 with the suffix.
        long tenths = (value + 50L) / 100;
        return string.Create(Invariant, $"{tenths / 10}{Localization.Labels.Lr()}{tenths % 10}{Localization.Labels.ny()}");
    }

    /// <summary>A letter and a number in hundredths, shown with two decimals or one depending on <c>SrDigits</c>.</summary>
    public static string FormatCarNumber(char letter, int hundredths, DisplayFormat opts = default)
    {
        // A space letter is what ParseGridCode returns for blank text.
        if (letter == ' ')
        {
            return Localization.Labels.c();
        }

        // A negative number means the rest of the code did not parse, so only the letter is shown.
        if (hundredths < 0)
        {
            return letter.ToString();
        }

        // The one-decimal form truncates rather than rounds: 399 hundredths shows 3 and 9, not 4
        // and 0.
        return opts.SrDigits == 2 ? string.Create(Invariant, $"{letter}{hundredths / 100}{Localization.Labels.Lr()}{(hundredths % 100).ToString(Localization.Labels.nY(), Invariant)}") : string.Create(Invariant, $"{letter}{hundredths / 100}{Localization.Labels.Lr()}{hundredths / 10 % 10}");
    }

    /// <summary>Lap time from milliseconds, the fraction width depending on the <c>LapDigits</c> setting.</summary>
    public static string FormatLapTime(int ms, DisplayFormat opts = default)
    {
        if (ms <= 0)
        {
            return Localization.Labels.c();
        }

        // Fractions are truncated, never rounded: 83456 ms is 1 minute, 23 seconds and 456, 45 or
        // 4. Minutes are not capped at 60.
        int fraction = ms % 1000;
        string digits = opts.LapDigits == 3
            ? fraction.ToString(Localization.Labels.nZ(), Invariant)
            : opts.LapDigits == 2 ? (fraction / 10).ToString(Localization.Labels.nY(), Invariant) : (fraction / 100).ToString(Invariant);
        return string.Create(Invariant, $"{ms / 60000}{Localization.Labels.Fg()}{(ms / 1000 % 60).ToString(Localization.Labels.nY(), Invariant)}{Localization.Labels.Lr()}{digits}");
    }

    /// <summary>Interval or leader gap, in the configured number of decimals; very large gaps get one decimal.</summary>
    public static string FormatGap(int tenths, DisplayFormat opts = default)
    {
        // Magnitudes of 10000 and up drop to one decimal whatever the setting.
        int digits = tenths is >= 10000 or <= -10000 ? 1 : opts.GapDigits;
        // The prefix is chosen on the rounded value, so a gap that rounds to zero gets none.
        return FormatSignedGap(tenths, digits, FuelMath.RoundHundredths(tenths, digits) > 0 ? Localization.Labels.ES() : Localization.Labels.c());
    }

    /// <summary>
    /// Renders a gap: the leader label for the leader, a signed time for a time gap, a lap count for a
    /// lapped car, and the placeholder otherwise.
    /// </summary>
    public static string FormatGapValue(Gap gap, DisplayFormat opts = default)
    {
        return gap.Kind switch
        {
            GapKind.Leader => Localization.Labels.nz(),
            GapKind.Time => FormatSignedGap(gap.Value, opts.GapDigits, Localization.Labels.ES()),
            GapKind.Laps => Localization.Labels.ES() + gap.Value.ToString(Invariant) + Localization.Labels.Ku(),
            _ => Localization.Labels.c(),
        };
    }

    /// <summary>
    /// Writes a split with one decimal when <paramref name="digits"/> is below two, otherwise with two.
    /// Negative values carry a minus sign; the rest are prefixed with <paramref name="leader"/>.
    /// </summary>
    public static string FormatSignedGap(int ms, int digits, string leader = "")
    {
        int diff = FuelMath.RoundHundredths(ms, digits);
        int ab = Math.Abs(diff);
        // The sign comes from the rounded value, so a small negative that rounds to zero prints
        // without a minus.
        string sign = diff < 0 ? Localization.Labels.Dj() : leader;
        // The value is split into whole part and hundredths: 1234 gives 12 and 3 with one decimal,
        // 12 and 34 with two.
        return digits < 2
            ? string.Create(Invariant, $"{sign}{ab / 100}{Localization.Labels.Lr()}{ab / 10 % 10}")
            : string.Create(Invariant, $"{sign}{ab / 100}{Localization.Labels.Lr()}{(ab % 100).ToString(Localization.Labels.nY(), Invariant)}");
    }

    /// <summary>Words for a car's pit situation, with its time appended where one is known.</summary>
    public static string FormatPitStatus(PitStatus pit)
    {
        switch (pit.Kind)
        {
            // int.MinValue in Tenths means no time is known. Each guarded case must stay above the
            // unguarded case of the same kind, or it is never reached.
            case RaceOverlay.Race.PitKind.Live when pit.Tenths == int.MinValue:
                return Localization.Labels.Oa();
            case RaceOverlay.Race.PitKind.Live:
                return Localization.Labels.OA() + FormatTenths(pit.Tenths, Localization.Labels.c()) + Localization.Labels.mB();
            case RaceOverlay.Race.PitKind.Stop:
                // The lap is always shown; the time part is appended only when one is known.
                return string.Create(Invariant, $"{Localization.Labels.Ku()}{pit.Lap}") + (pit.Tenths == int.MinValue ? Localization.Labels.c() : Localization.Labels.l() + FormatTenths(pit.Tenths, Localization.Labels.c()) + Localization.Labels.mB());
            case RaceOverlay.Race.PitKind.Tow when pit.Tenths != int.MinValue:
                {
                    // Rounds tenths up to whole seconds: 1231 tenths is 124 seconds, shown as 2
                    // and 04.
                    int seconds = (pit.Tenths + 9) / 10;
                    return string.Create(Invariant, $"{Localization.Labels.OB()}{seconds / 60}{Localization.Labels.Fg()}{(seconds % 60).ToString(Localization.Labels.nY(), Invariant)}");
                }
            case RaceOverlay.Race.PitKind.Tow:
                return Localization.Labels.Ob();
            case RaceOverlay.Race.PitKind.Slow:
                return Localization.Labels.OC();
            case RaceOverlay.Race.PitKind.Black:
                return Localization.Labels.Oc();
            case RaceOverlay.Race.PitKind.Out when pit.Tenths == int.MinValue:
                return Localization.Labels.Od();
            case RaceOverlay.Race.PitKind.Out:
                return Localization.Labels.OD() + FormatTenths(pit.Tenths, Localization.Labels.c()) + Localization.Labels.mB();
        }

        return Localization.Labels.c();
    }

    /// <summary>The pit time on its own, or the placeholder when there is no pit state or no time.</summary>
    public static string FormatPitDuration(PitStatus pit)
    {
        return pit.Kind != RaceOverlay.Race.PitKind.None && pit.Tenths != int.MinValue ? FormatTenths(pit.Tenths, Localization.Labels.c()) + Localization.Labels.mB() : Localization.Labels.c();
    }

    /// <summary>A number of seconds as minutes and seconds, or hours, minutes and seconds from one hour up.</summary>
    public static string FormatDuration(int seconds)
    {
        // Negative durations get the placeholder.
        if (seconds < 0)
        {
            return Localization.Labels.c();
        }

        // 125 seconds shows as 2 and 05; 3725 seconds takes the hour form, 1, 02 and 05.
        if (seconds < 3600)
        {
            return string.Create(Invariant, $"{seconds / 60}{Localization.Labels.Fg()}{(seconds % 60).ToString(Localization.Labels.nY(), Invariant)}");
        }

        return string.Create(Invariant, $"{seconds / 3600}{Localization.Labels.Fg()}{(seconds / 60 % 60).ToString(Localization.Labels.nY(), Invariant)}{Localization.Labels.Fg()}{(seconds % 60).ToString(Localization.Labels.nY(), Invariant)}");
    }

    /// <summary>A quantity as a duration for a timed value or as a lap count.</summary>
    public static string FormatQuantity(FuelQuantity quantity)
    {
        switch (quantity.Kind)
        {
            case RaceOverlay.Race.QuantityKind.Seconds:
                return FormatDuration(quantity.Value);
            case RaceOverlay.Race.QuantityKind.Laps:
                return string.Create(Invariant, $"{quantity.Value}{Localization.Labels.kC()}");
            default:
                return Localization.Labels.c();
        }
    }

    /// <summary>
    /// A quantity in short form - rounded minutes for a timed value, a lap count otherwise - or the placeholder.
    /// </summary>
    public static string FormatQuantityShort(FuelQuantity quantity)
    {
        switch (quantity.Kind)
        {
            case RaceOverlay.Race.QuantityKind.Seconds:
                // Adding 30 rounds to the nearest minute with halves going up: 89 seconds is 1, 90
                // is 2.
                return string.Create(Invariant, $"{(quantity.Value + 30) / 60}{Localization.Labels.OE()}");
            case RaceOverlay.Race.QuantityKind.Laps:
                return string.Create(Invariant, $"{quantity.Value}{Localization.Labels.kC()}");
            default:
                return Localization.Labels.c();
        }
    }

    /// <summary>Two lap counts joined together, or only the first when the second is not positive.</summary>
    public static string FormatPitLaps(int flagLaps, int agreedLaps, bool byTime)
    {
        // byTime adds one extra label in front of the second count.
        return agreedLaps > 0
            ? string.Create(Invariant, $"{Localization.Labels.Oe()}{flagLaps}{Localization.Labels.OF()}{(byTime ? Localization.Labels.ne() : Localization.Labels.c())}{agreedLaps}")
            : string.Create(Invariant, $"{Localization.Labels.Oe()}{flagLaps}");
    }

    /// <summary>A temperature in whole degrees or with one decimal, or the placeholder when there's no reading.</summary>
    public static string FormatTemperature(int raw, DisplayFormat opts)
    {
        if (raw == int.MinValue)
        {
            return Localization.Labels.c();
        }

        // Raw is in tenths of a degree. The whole form truncates toward zero, so 235 is 23 and -15
        // is -1; the tenths form gives 23.5.
        return opts.WholeTemps ? (raw / 10).ToString(Invariant) : FormatTenths(raw, Localization.Labels.c());
    }

    /// <summary>The session's kind as its keyword.</summary>
    public static string FormatSessionName(SessionKind kind)
    {
        switch (kind)
        {
            case SessionKind.Race:
                return Localization.Labels.ch();
            case SessionKind.Practice:
                return Localization.Labels.ci();
            case SessionKind.Qualify:
                return Localization.Labels.Of();
            default:
                return Localization.Labels.c();
        }
    }

    private static string FormatTenths(int signed, string leader)
    {

        // The sign is written apart from the magnitude so values from -9 to -1, whose whole part
        // is 0, still show a minus.
        int magnitude = Math.Abs(signed);
        return string.Create(Invariant, $"{(signed < 0 ? Localization.Labels.Dj() : leader)}{magnitude / 10}{Localization.Labels.Lr()}{magnitude % 10}");
    }

    /// <summary>
    /// Shortens the first word of a name to its initial; a single word is returned trimmed.
    /// </summary>
    public static string FormatAbbreviatedName(string license)
    {
        // Empty entries are dropped, so repeated spaces don't count as words and parts[0] always
        // has a first character; the rest is rejoined with single spaces.
        string[] parts = license.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
        {

            char letter = parts[0][0];
            return string.Concat(new ReadOnlySpan<char>(in letter), Localization.Labels.OG(), string.Join(' ', parts, 1, parts.Length - 1));
        }

        return license.Trim();
    }

    /// <summary>
    /// Maps a series name to a category token by its lower-cased letters, or <c>null</c> when none matches.
    /// </summary>
    public static string ResolveCategory(string series)
    {

        // Only letters are kept, so spaces, digits and punctuation never affect a match.
        string letters = new([.. series.Where(char.IsLetter)]);
        letters = letters.ToLowerInvariant();
        // These three checks run before the token list and take precedence over it.
        if (letters.Contains(Localization.Labels.Og(), StringComparison.Ordinal))
        {
            return Localization.Labels.OH();
        }

        if (letters.StartsWith(Localization.Labels.Oh(), StringComparison.Ordinal))
        {
            return Localization.Labels.OI();
        }

        if (letters.StartsWith(Localization.Labels.Oi(), StringComparison.Ordinal))
        {
            return Localization.Labels.OJ();
        }

        // The first token contained in the letters wins, so list order decides between overlapping
        // tokens.
        foreach (string token in CategoryTokens)
        {
            if (letters.Contains(token, StringComparison.Ordinal))
            {
                return token;
            }
        }

        return null;
    }

    /// <summary>
    /// Combines the positive ratings of a field into one figure using a base-2 exponential average on a
    /// 1600-point scale; zero when there are none.
    /// </summary>
    public static int ComputeSkillRating(IEnumerable<int> sampleOfWeeks)
    {
        // Scale is 1600 over ln 2, so every 1600 points halves a value's weight in the sum.
        const double Scale = 1600.0 / 0.69314718055994531;
        double sum = 0;
        int count = 0;
        foreach (int weeks in sampleOfWeeks)
        {
            // Non-positive entries are skipped and don't count toward the average.
            if (weeks > 0)
            {
                count++;
                sum += Math.Exp(-weeks / Scale);
            }
        }

        // Inverts the weighted average: equal inputs return that value, and one input of 2000
        // returns 2000. Lower values carry more weight, so the result is never above the plain
        // mean.
        return count == 0 ? 0 : (int)Math.Round(Scale * Math.Log(count / sum), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Splits a code into an upper-cased first character and the rest as a number in hundredths; ('
    /// ', -1) for blank text and -1 hundredths when the rest isn't a finite non-negative number.
    /// </summary>
    public static (char Letter, int Hundredths) ParseGridCode(string lic)
    {
        string text = lic.Trim();
        if (text.Length == 0)
        {
            return (' ', -1);
        }

        char letter = char.ToUpperInvariant(text[0]);
        // The small nudge before Floor keeps a value like 3.99, whose product with 100 can land
        // just under 399 in floating point, from dropping to 398.
        return double.TryParse(text[1..].Trim(), System.Globalization.NumberStyles.Float, Invariant, out double rating) && double.IsFinite(rating) && rating >= 0
            ? (letter, (int)Math.Floor((rating * 100) + 1e-6))
            : (letter, -1);
    }
}
