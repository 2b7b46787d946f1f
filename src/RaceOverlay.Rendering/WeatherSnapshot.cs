using System;
using RaceOverlay.Race;
using TwitchAuth;
using static Localization.Labels;

namespace RaceOverlay.Rendering;

// Immutable weather snapshot for display.
internal readonly record struct WeatherSnapshot(int Sky, int RainPct, int Air10, int Track10, int HumidityPct, int Wetness, bool DeclaredWet,
                             string Usage, RainTrend Trend = RainTrend.Steady) {
    /// <summary>
    /// Marks a reading that is absent or invalid; the row shows the missing mark for it.
    /// </summary>
    public const int Unset = int.MinValue;
    /// <summary>
    /// Temperatures are in tenths, so 190 is 19.0 and 274 is 27.4.
    /// </summary>
    public static readonly WeatherSnapshot DefaultSnapshot = new(2, 0, 190, 274, 71, 1, false, wN(), RainTrend.Steady);
    /// <summary>Copy of <see cref="DefaultSnapshot"/> with the two temperatures converted into <paramref name="units"/>; the stored values stay canonical Celsius.</summary>
    public static WeatherSnapshot ConvertUnits(UnitSystem units) => DefaultSnapshot with {
        Air10 = (int)Math.Round(Units.Temperature(DefaultSnapshot.Air10 / 10d, units) * 10, MidpointRounding.AwayFromZero),
        Track10 = (int)Math.Round(Units.Temperature(DefaultSnapshot.Track10 / 10d, units) * 10, MidpointRounding.AwayFromZero),
    };
}
