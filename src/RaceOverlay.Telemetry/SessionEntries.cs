namespace RaceOverlay.Telemetry;

/// <summary>One line of a session's <c>ResultsPositions</c>; <see cref="ClassPosition"/> is one-based.</summary>
public sealed record ResultEntry(int CarIdx, double FastestTime, double LastTime, int Position,
    int LapsComplete, int ClassPosition, int ReasonOutId);

/// <summary>One car of <c>DriverInfo: Drivers</c>; the colours are the yaml's hex values.</summary>
public sealed record DriverEntry(int CarIdx, string UserName, string TeamName, string CarNumber,
    string CarScreenName, int CarClassID, int IRating, string LicString, string? FlairName,
    string CarScreenNameShort, string CarClassShortName, int CarClassColor, double CarClassEstLapTime,
    int LicColor, bool IsPaceCar, bool IsSpectator);

/// <summary>One compound of <c>DriverInfo: DriverTires</c>.</summary>
public sealed record TireEntry(int TireIndex, string Name);

/// <summary>One car of <c>QualifyResultsInfo: Results</c>, its class position one-based.</summary>
public sealed record GridEntry(int CarIdx, int ClassPosition);

/// <summary>One sector of <c>SplitTimeInfo: Sectors</c>.</summary>
public sealed record SectorEntry(int SectorNum, double SectorStartPct);
