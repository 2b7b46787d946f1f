namespace RaceOverlay.App;

/// Broadcast-only helpers for <see cref="WidgetKind"/>. The kind itself stays a
/// plain data enum (Core) — no UI concerns like display titles live there, so
/// they are not promoted to properties on it.
public static class WidgetKinds
{
    /// <summary>
    /// Kinds without an arm fall back to their enum member name, so Weather shows as "Weather". A
    /// title here changes only the visible text, never the kind or its stored name.
    /// </summary>
    public static string Title(this WidgetKind kind) => kind switch
    {
        WidgetKind.TrackMap => "Track map",
        WidgetKind.CarLeftRight => "Car left/right",
        WidgetKind.Abs => "ABS light",
        WidgetKind.Inputs => "Input graph",
        WidgetKind.Chat => "Stream chat",
        WidgetKind.StreamStats => "Stream stats",
        WidgetKind.ReferenceGraph => "Reference graph",
        WidgetKind.PitHelper => "Pit helper",
        WidgetKind.SpectatorStandings => "Spectator standings",
        WidgetKind.InputsPanel => "Inputs panel",
        WidgetKind.LapTimes => "Lap times",
        WidgetKind.LapHistory => "Lap history",
        WidgetKind.Dash => "Speed · Gear · RPM",
        WidgetKind.FlagPanel => "Flags",
        WidgetKind.Traffic => "Traffic warning",
        WidgetKind.PitExit => "Pit position",
        _ => kind.ToString(),
    };
}
