namespace RaceOverlay.Rendering;

/// <summary>What one slot of an info bar shows; <see cref="Empty"/> (0) is a slot left blank, so a default
/// OverlayReadouts is no bar at all.</summary>
internal enum Readout
{
    Empty,
    Session,
    TimeLeft,
    Laps,
    TrackTemp,
    Sof,
    Incidents,
}
