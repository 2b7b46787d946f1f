namespace TwitchAuth;

/// <summary>Why a lap's fuel use does not count towards the average; a lap with none of them is clean.</summary>
[Flags]
internal enum LapFlags
{
    None = 0,
    /// <summary>Not driven from line to line: the first lap seen, or a jump in the lap count.</summary>
    Partial = 1,
    /// <summary>The car moved further than it could drive: a reset or a tow.</summary>
    Jump = 2,
    /// <summary>Fuel went in during the lap.</summary>
    Refuel = 4,
    /// <summary>
    /// More than OffTrackLimit seconds off track in all during the lap.
    /// </summary>
    OffTrack = 8,
    /// <summary>Driven under a yellow or the caution flag.</summary>
    Caution = 16,
    /// <summary>
    /// On pit road during the lap, or on a pit surface at the line.
    /// </summary>
    PitLane = 32,
    /// <summary>The lap out of the pits before a session's first timed lap.</summary>
    OutLap = 64,
    /// <summary>
    /// Off track when the line was crossed.
    /// </summary>
    OffTrackAtLine = 128,
}

/// <summary>A finished lap: its number, the fuel it used (NaN when none), its time and why it may not count.</summary>
internal readonly record struct LapResult(int Lap, double Fuel, double Seconds, LapFlags Flags);
