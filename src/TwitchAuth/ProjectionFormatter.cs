using System.Globalization;
using RaceOverlay.Rendering;

namespace TwitchAuth;

/// <summary>The fuel plan's numbers as text, the missing mark where a value is unset.</summary>
internal static class ProjectionFormatter
{
    /// <summary>A value in hundredths with the format's fuel decimals: two, else one.</summary>
    public static string HundredthsText(int value, DisplayFormat format) =>
        value == FuelPlan.Unset ? WeatherText.MissingText
            : (value / 100d).ToString(format.FuelDigits >= 2 ? "0.00" : "0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unset gives the missing mark. Any other value, negatives included, is a whole number in the
    /// invariant culture, so 1234 reads "1234" whatever the user's locale.
    /// </summary>
    public static string NumberText(int value) =>
        value == FuelPlan.Unset ? WeatherText.MissingText : value.ToString(CultureInfo.InvariantCulture);

    /// <summary>A value in tenths with its one decimal (the pit screen's litres).</summary>
    public static string TenthsText(int value) =>
        value == FuelPlan.Unset ? WeatherText.MissingText : (value / 10d).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>The fuel unit of the format's units.</summary>
    public static string UnitText(DisplayFormat format) => format.Units == RaceOverlay.Race.UnitSystem.Imperial ? "gal" : "L";
}
