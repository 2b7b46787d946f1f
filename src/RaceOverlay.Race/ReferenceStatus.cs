namespace RaceOverlay.Race;

/// <summary>
/// A snapshot of the reference data currently driving the delta, brake points and
/// audio cues. A lap time is <see langword="NaN"/> when that best lap is unknown;
/// <see cref="TrackMetres"/> is below 0 while the track length is unknown.
/// </summary>
public sealed record ReferenceStatus(
    bool InSession, string Key, string CarName, string TrackName, double TrackMetres,
    float AllTime, float Session, float ClassBest, float Garage61,
    string ClassBestDriver, string Garage61Label, string Lap, int BrakePoints, bool Race)
{
    /// <summary>
    /// Used outside a session: every lap time is NaN and TrackMetres is -1, so readers treat them
    /// as unknown rather than as zero.
    /// </summary>
    public static readonly ReferenceStatus None = new(
        false, string.Empty, string.Empty, string.Empty, -1d,
        float.NaN, float.NaN, float.NaN, float.NaN, string.Empty, string.Empty, string.Empty, 0, false);
}
