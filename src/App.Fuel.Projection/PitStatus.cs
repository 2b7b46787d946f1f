using RaceOverlay.Race;

namespace App.Fuel.Projection;

/// <summary>A car's pit chip: what it is doing, the lap of the stop and a time in tenths (int.MinValue for none).
/// Mutable, so a copy can be rescaled in place.</summary>
internal record struct PitStatus(PitKind Kind, int Lap, int Tenths);
