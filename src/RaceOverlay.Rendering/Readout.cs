namespace RaceOverlay.Rendering;

/// <summary>What one slot of an info bar shows; <see cref="Empty"/> (0) is a slot left blank, so a default
/// OverlayReadouts is no bar at all. The settings window's readout menu groups them by these numbers.</summary>
internal enum Readout
{
    /// <summary>
    /// Settings name these by member name and the menu labels match them by position, so a new
    /// member goes at the end with its label in the same place in ReadoutLabels.
    /// </summary>
    Empty,
    Session,
    TimeLeft,
    Laps,
    Position,
    Sof,
    TrackTemp,
    AirTemp,
    Incidents,
    Clock,
    LastLap,
    BestLap,
    Wetness,
    Rain,
    IRating,
    GameClock,
    Fuel,
    FuelLaps,
    Wind,
    BrakeBias,
}
