namespace LapTiming;

/// <summary>
/// Which entries a relative tower shows: how many rows ahead and behind, and whether pitting entries
/// join them.
/// </summary>
internal readonly record struct BoardOptions(int? Ahead = null,
    int? Behind = null,
    bool? PitCars = null,
    bool Box = false)
{
    /// <summary>
    /// Used when Ahead is null. Explicit values are still clamped to 1..5 by AheadCount, so 0 shows
    /// one row and 9 shows five.
    /// </summary>
    public const int DefaultAheadCount = 3;
    public const int DefaultBehindCount = 5;

    /// <summary>Rows ahead inside the tower, clamped to the renderer limit.</summary>
    public int AheadCount => Math.Clamp(Ahead ?? DefaultAheadCount, 1, 5);

    /// <summary>Rows behind inside the tower, clamped to the renderer limit.</summary>
    public int BehindCount => Math.Clamp(Behind ?? 3, 1, 5);

    /// <summary>Whether pit/service/travelling rows are shown.</summary>
    public bool PitCarsShown => PitCars ?? true;
}
