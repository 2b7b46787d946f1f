/*
 * Immutable records for formatting and weather-display settings, whose initializer defaults
 * survive when JSON omits a property.
 */
using System.Text.Json;

namespace RaceOverlay.App;

public sealed record FormatOptions
{
    public string IRating { get; init; } = "Short";
    /// <summary>
    /// The decimal counts are plain ints with no range check here.
    /// </summary>
    public int SrDecimals { get; init; } = 1;
    public int LapDecimals { get; init; } = 3;
    public int GapDecimals { get; init; } = 1;
    public int FuelDecimals { get; init; } = 2;
    public int TempDecimals { get; init; } = 1;
    public string DriverNames { get; init; } = "Short";
}

public sealed record WeatherOptions
{
    public bool Rain { get; init; } = true;
    public bool Sky { get; init; } = true;
    public bool AirTemp { get; init; } = true;
    public bool TrackTemp { get; init; } = true;
    public bool Humidity { get; init; } = true;
    public bool TrackState { get; init; } = true;
    public bool TrackUsage { get; init; } = true;
    /// <summary>
    /// WindRow has no initializer, so it defaults to false, unlike the other weather toggles, which
    /// start true.
    /// </summary>
    public bool WindRow { get; init; }
}
