using LapTiming;
using RaceOverlay.App;
using TwitchAuth;

namespace RaceOverlay.Rendering;

/// <summary>
/// What the Stints window paints at one point in time: the standings and the
/// columns the user turned on.
/// </summary>
internal readonly record struct StintsSnapshot(
    StandingsSnapshot View,
    bool StartTime = true,
    bool BoxIn = true,
    DisplayFormat Formats = default,
    int NameWidth = 142,
    bool Stint = true,
    bool Started = true,
    bool Last = true,
    string? Order = null)
{
    /// <summary>
    /// The arguments are positional, so they must follow the record's order, where formats sits
    /// between BoxIn and NameWidth.
    /// </summary>
    public static StintsSnapshot FromOptions(in StandingsSnapshot view, StintsOptions options, DisplayFormat formats = default) =>
        new(
            view,
            options.StartTime,
            options.BoxIn,
            formats,
            options.NameWidth,
            options.Stint,
            options.Started,
            options.Last,
            options.Order);
}
