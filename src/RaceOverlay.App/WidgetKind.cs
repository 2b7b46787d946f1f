namespace RaceOverlay.App;

/// <summary>The overlay widgets, in the order of <see cref="WidgetList.Unread"/>. <see cref="Settings.Normalized"/>
/// indexes arrays by the number, so the values stay 0–23, one name each.</summary>
public enum WidgetKind
{
    /// <summary>
    /// Add new kinds only at the end. The numbers index arrays, so reordering would shift every
    /// entry.
    /// </summary>
    Weather, Relative, Standings, Fuel, Wind, TrackMap, CarLeftRight, Pedals,
    Abs, Inputs, ReferenceGraph, Chat, StreamStats, PitHelper, SpectatorStandings,
    Stints, InputsPanel, LapTimes, LapHistory, Consistency, Dash, FlagPanel, Traffic,
    PitExit,
}
