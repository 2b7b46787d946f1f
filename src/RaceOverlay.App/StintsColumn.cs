namespace RaceOverlay.App;

/// <summary>The stints columns, in the order of <see cref="StintsOptions.DefaultOrder"/>: an order string is read
/// against these names.</summary>
public enum StintsColumn
{
    /// <summary>
    /// Renaming a member changes the name an order string must use for that column.
    /// </summary>
    Pos, Number, Name, Stint, Started, StartTime, Last, BoxIn,
}
