using PedalOverlay;
using RaceOverlay.Race;
using TwitchAuth;

namespace RaceOverlay.Rendering;

/// <summary>
/// Race figures shown by the readout slots.
/// </summary>
internal readonly record struct RaceStats(
    int ClassPos = 0,
    int LastMs = 0,
    int BestMs = 0,
    int? IRatingChange = null,
    int? AirTemp10 = null,
    int? Clock = null,
    WindReading? Wind = null,
    int? RainPct = null,
    (int, int, int)? Incidents = null,
    int? GameClock = null,
    int? Fuel100 = null,
    int? FuelLaps100 = null,
    int? TrackWetness = null,
    int? BrakeBias10 = null)
{
    /// <summary>Sample figures for previews, expressed in the given units.</summary>
    public static RaceStats ForUnits(UnitSystem units) => new(
        3,
        101512,
        101512,
        17,
        WeatherSnapshot.ConvertUnits(units).Air10,
        845,
        WindReading.WithUnits(units),
        0,
        (0, 17, 25),
        580,
        FuelPlan.ToUnits(in FuelPlan.Initial, new DisplayFormat(IRatingStyle.Short, 0, 0, 0, 0, units, false, false)).Level100,
        FuelPlan.Initial.LapsRemain100,
        4,
        542);
}
