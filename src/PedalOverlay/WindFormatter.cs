/*
 * Turns WindReading fields and raw integers into overlay text, substituting "?" wherever a value
 * equals int.MinValue or a compass index is out of range, so callers can format partial readings
 * without checking fields first.
 */
using RaceOverlay.Race;
using TwitchAuth;

namespace PedalOverlay;

internal static class WindFormatter
{
    public static string CompassPoint(int index)
    {
        // The unsigned cast turns negatives into huge values, so one comparison rejects -1, 8 and
        // the int.MinValue marker alike.
        if ((uint)index >= (uint)CompassPoints.Length)
        {
            return "?";
        }
        return CompassPoints[index];
    }

    public static string WindWordText(WindWord word) => word switch
    {
        WindWord.Headwind => "headwind",
        WindWord.Tailwind => "tailwind",
        WindWord.CrossFromRight => "crosswind from right",
        WindWord.CrossFromLeft => "crosswind from left",
        _ => "?"
    };

    public static string BearingText(in WindReading v)
    {
        if (v.FromDeg != int.MinValue)
        {
            // Compass goes through CompassPoint, so the point may read "?" even when the bearing
            // is known; FromDeg 225 with Compass 5 gives "from SW 225°".
            return "from " + CompassPoint(v.Compass) + ' ' + v.FromDeg.ToString(System.Globalization.CultureInfo.InvariantCulture) + DegreeSign;
        }
        return "?";
    }

    public static string NumberText(int v)
    {
        if (v != int.MinValue)
        {
            return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return "?";
    }

    public static string UnitsText(DisplayFormat format = default) => Units.SpeedUnit(format.Units);

    public static string SpeedText(in WindReading v, DisplayFormat format = default)
    {
        if (v.Speed != int.MinValue)
        {
            return NumberText(v.Speed) + ' ' + UnitsText(format) + (v.Compass == int.MinValue ? "?" : ", " + CompassPoint(v.Compass));
        }
        return "?";
    }

    private static readonly string[] CompassPoints = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];
    private static readonly char DegreeSign = '°';
}
