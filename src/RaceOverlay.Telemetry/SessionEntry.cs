namespace RaceOverlay.Telemetry;

/// <summary>One session of the event as the session yaml lists it.</summary>
/// <param name="SessionNum">
/// The yaml's session number.
/// </param>
/// <param name="SessionType">
/// The yaml's session type.
/// </param>
/// <param name="SessionName">
/// The yaml's session name.
/// </param>
/// <param name="SessionLaps">
/// The yaml's session laps text.
/// </param>
/// <param name="SessionTime">
/// The yaml's session time text.
/// </param>
/// <param name="SessionTrackRubberState">
/// The yaml's track rubber state.
/// </param>
/// <param name="Results">
/// The session's results, when listed.
/// </param>
public sealed record SessionEntry(int SessionNum, string SessionType, string SessionName,
    string SessionLaps, string SessionTime, string SessionTrackRubberState,
    IReadOnlyList<ResultEntry>? Results = null);
