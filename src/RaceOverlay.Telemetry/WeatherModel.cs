/*
 * Builds a display snapshot from one telemetry frame and the parsed session info. Each reading is
 * looked up by variable name, and an absent variable leaves its field null. Integer codes map to
 * fixed word tables, and fractions become clamped percentages. The track-usage text comes from the
 * session list through Usage, keyed by the frame's current session number.
 */
#nullable enable
using RaceOverlay;

namespace RaceOverlay.Telemetry;

/// <summary>Weather and track-state readings for display. Immutable.</summary>
public sealed record WeatherModel(string? Sky, double? RainPct, double? AirC, double? TrackC,
    double? HumidityPct, string? TrackState, bool? DeclaredWet, string TrackUsage)
{
    /// <summary>Rubber state of the last session numbered <paramref name="number"/>. When that one
    /// has none, the latest earlier state is used and marked; empty when there is no such session.</summary>
    internal static string Usage(SessionInfo session, int number)
    {
        if (session is null)
            return "";
        var sessions = session.Sessions;
        // Searches from the end, so when numbers repeat the last session with that number is used.
        int i = sessions.Count - 1;
        while (i >= 0 && sessions[i].SessionNum != number)
            i--;
        if (i < 0)
            return "";
        // Walks back from that session, itself included, skipping blank and "No Grip" states.
        // Example: states ["Moderate", "No Grip"] with number 1 give "Moderate" plus a thin space
        // and "*", marking the state as borrowed.
        for (int j = i; j >= 0; j--)
        {
            string value = sessions[j].SessionTrackRubberState.Trim();
            if (value.Length > 0 && !value.Equals("No Grip", StringComparison.OrdinalIgnoreCase))
                return j == i ? value : value + "\u2009*";
        }
        // When no session qualifies, the found session's own untrimmed value is returned, such as
        // "No Grip" or "".
        return sessions[i].SessionTrackRubberState;
    }

    public static WeatherModel From(TelemetryFrame frame, SessionInfo session)
    {
        int? sessionNum = Int(frame, "SessionNum");
        // Without a SessionNum variable in the frame, the usage is empty.
        string usage = sessionNum is { } n ? Usage(session, n) : "";
        VarInfo rg = frame.Vars.Find("WeatherDeclaredWet");
        bool? declaredWet = rg is not null ? frame.GetBool(rg) : null;
        return new WeatherModel(
            SkyName(Int(frame, "Skies")), Pct(Dbl(frame, "Precipitation")),
            Dbl(frame, "AirTemp"), Dbl(frame, "TrackTemp"),
            Pct(Dbl(frame, "RelativeHumidity")), Rubber(Int(frame, "TrackWetness")),
            declaredWet, usage);
    }

    private static double? Dbl(TelemetryFrame frame, string name)
    {
        VarInfo v = frame.Vars.Find(name);
        return v is null ? null : frame.GetDouble(v);
    }
    private static int? Int(TelemetryFrame frame, string name)
    {
        VarInfo v = frame.Vars.Find(name);
        return v is null ? null : frame.GetInt(v);
    }
    internal static readonly string[] SkyNames = { "clear", "partly cloudy", "mostly cloudy", "overcast" };
    internal static readonly string[] TrackWetnessNames = { "unknown", "dry", "mostly dry", "very lightly wet",
        "lightly wet", "moderately wet", "very wet", "extremely wet" };
    /// <summary>
    /// The unsigned cast also puts negative codes out of range, so -1 gives "unknown"; null stays
    /// null.
    /// </summary>
    private static string? SkyName(int? v) => v is not { } i ? null : (uint)i < (uint)SkyNames.Length ? SkyNames[i] : "unknown";
    private static string? Rubber(int? v) => v is not { } i ? null : (uint)i < (uint)TrackWetnessNames.Length ? TrackWetnessNames[i] : "unknown";
    /// <summary>
    /// Converts a 0–1 fraction to a percentage: 0.45 gives 45, 1.2 clamps to 100 and -0.1 to 0.
    /// </summary>
    private static double? Pct(double? v) => v is { } p ? Math.Clamp(p * 100, 0, 100) : null;
}
