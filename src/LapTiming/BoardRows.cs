using App.Fuel.Projection;
using RaceOverlay.Race;

namespace LapTiming;

/// <summary>One row of the relative tower. Delta100 is the gap to the focus car in hundredths.</summary>
internal readonly record struct RelativeRow(int ClassPos, string Number, string Name, char LicLetter, int Sr100, int LicColor,
    int IRating, int ClassColor, int Delta100, LapRelation Lap, bool InPit, PitStatus Pit, bool IsFocus, Trend Trend,
    string? Flag, char Tyre, string? Driver, string? Brand, PitStatus Box);

/// <summary>
/// One row of the standings. Times are in milliseconds, gains and Dif100 in hundredths (int.MinValue
/// when there is nothing to show); the sector masks hold bit 1 &lt;&lt; sector.
/// </summary>
internal readonly record struct StandingsRow(string Number, int ClassPos, int Gained, string? Flag, string? Driver, string Name,
    PitStatus Pit, string? Brand, char LicLetter, int Sr100, int LicColor, int IRating, int IRatingChange, char Tyre,
    Gap Gap, Gap Interval, int BestMs, int LastMs, bool ClassBest, bool PersonalBest,
    int Gain1, int Gain2, int Gain3, int Sector1, int Sector2, int Sector3, bool SectorStandIn, bool SectorDimmed,
    int SectorClassBest, int SectorPersonalBest, int Dif100, PitStatus Box, CarFlag SessionFlag, bool IsFocus);

/// <summary>A class of the standings: its colour, strength of field, car count and the rows shown.</summary>
internal sealed record TeamClass(string Name, int Color, int Sof, int Count, StandingsRow[]? Rows);

/// <summary>
/// Everything the standings paint for a frame: the session figures of the top bar and the classes.
/// A new Classes array stands for a change of the rows; the same array for none.
/// </summary>
internal readonly record struct TeamCatalog(TeamClass[]? Classes, bool TeamRacing, bool HasTyres, bool Dif, bool SessionFlags,
    SectorMode Sectors, int TrackTemp10, int Sof, int IncMine, int IncPenalty, int IncLimit, FuelQuantity Remaining,
    int Lap, int TotalLaps, bool LapsEstimated, SessionKind Session, FuelQuantity Length);

/// <summary>A car's stints: laps into this stint, its start (race lap, seconds of race time), the laps of the
/// stint before, and when it would box at that length (in laps, on lap). int.MinValue where unknown.</summary>
internal readonly record struct StintData(int Stint, int StartLap, int StartSeconds, int Last, int BoxIn, int BoxLap, bool InPit);

/// <summary>One row of the stints table.</summary>
internal readonly record struct DriverRow(bool IsFocus, int ClassPos, string Number, string Name, StintData Stint);

/// <summary>A class of the stints table.</summary>
internal sealed record ClassStanding(string Name, int Color, int StrengthOfField, int Count, DriverRow[]? Rows);

/// <summary>What the stints table paints for a frame.</summary>
internal readonly record struct StandingsSnapshot(ClassStanding[]? Classes, bool TeamRacing);

/// <summary>A car dot on the track map: its label, class colour (negative: none), lap fraction, whether it is the
/// focus car and whether it is off the track.</summary>
internal readonly record struct CarState(string Number, int ClassPos, int ClassColor, double Pct = 0, bool IsFocus = false,
    bool OffTrack = false);

/// <summary>What the track map paints for a frame: the outline and its wind, the corners, the sector ends and the cars.</summary>
internal readonly record struct RaceSnapshot2(TrackShape? Shape, int Learning, WindClass[]? Classes, byte[]? Levels, MapSource Source,
    (double P, string S)[]? Corners, double Sector1End, double Sector2End, CarState[]? Cars, int CarsVersion);
