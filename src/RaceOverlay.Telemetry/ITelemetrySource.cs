namespace RaceOverlay.Telemetry;

/// <summary>
/// A stream of telemetry rows: the sim's shared memory, a recording on disk, or the demo race.
/// Readers poll <see cref="Update"/> and rebind their vars whenever <see cref="LayoutVersion"/> moves.
/// </summary>
public interface ITelemetrySource : IDisposable
{
    SourceState State { get; }
    int TickRate { get; }
    TelemetryFrame Frame { get; }
    SessionInfo? Session { get; }
    int SessionVersion { get; }
    /// <summary>
    /// A change means the vars' positions may have moved, so any var found before it must be looked
    /// up again.
    /// </summary>
    int LayoutVersion { get; }
    /// <summary>Signalled when a new row is published; null where the reader must poll.</summary>
    WaitHandle? DataReady { get; }
    string? LastError { get; }
    /// <summary>Reads the next row; true when <see cref="Frame"/> holds a new one.</summary>
    bool Update();
}

public enum SourceState { Disconnected, Connected, Ended }

/// <summary>How fast a recording plays: as fast as it is read, or at the session's tick rate.</summary>
public enum Pace { Fast, RealTime }

/// <summary>irsdk_VarType: the numbers are the ones stored in the var headers.</summary>
public enum VarType { Char = 0, Bool = 1, Int = 2, BitField = 3, Float = 4, Double = 5 }
