namespace RaceOverlay.App;

/// <summary>The standings columns, in the order of <see cref="StandingsOptions.DefaultOrder"/>: an order string
/// is read against these names.</summary>
public enum StandingsColumn
{
    /// <summary>
    /// Renaming a member changes the name an order string must use for that column.
    /// </summary>
    Pos, Gained, Number, Flags, Name, Box, Logos, Licence, IRating, Tyres, Gap, Interval, Best, Last,
    FastestBadge, Sectors, Dif,
}
