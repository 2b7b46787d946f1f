/*
 * Builds the two snapshots an inputs panel draws from, both from the same options and colors: the
 * history-graph state over the telemetry buffer, and the pedal-bar snapshot of one input frame.
 * When the layout equals Localization.Labels.bw(), Stack is set and bars use BarLength. Otherwise
 * the bar length is PedalRenderer.OffsetByMargin of the panel height.
 */
using App.Fuel.Projection;

namespace PedalOverlay;

internal readonly record struct GraphSnapshot(OverlayState Graph, OverlaySnapshot Pedals, bool Stack)
{
    public static GraphSnapshot Create(TelemetryBuffer t, in InputFrame s, RaceOverlay.App.InputsPanelOptions o,
        RaceOverlay.Race.UnitSystem units = RaceOverlay.Race.UnitSystem.Metric, string? wheel = null,
        PedalColors colors = default, int columns = 125) =>
        new(new OverlayState(t, t.Version, o.History,
                o.Clutch, o.SteeringLine, o.Width, o.Height, o.Abs, o.Tc,
                null, 0L, null, false, false, false, colors),
            OverlaySnapshot.FromFrame(in s, o.Clutch, o.Steering, o.Gear, o.Speed, o.Abs, o.Tc, o.BarWidth,
                o.Layout == Localization.Labels.bw() ? o.BarLength : PedalRenderer.OffsetByMargin(o.Height),
                units, wheel, colors, columns),
            o.Layout == Localization.Labels.bw());
}

/// <summary>
/// Value record of layout flags, units and bar and panel sizes, compared member by member.
/// </summary>
internal readonly record struct OverlayLayout2(
    bool Stack,
    bool Clutch,
    bool Steering,
    bool Gear,
    bool Speed,
    RaceOverlay.Race.UnitSystem Units,
    int BarWidth,
    int BarLength,
    int Width,
    int Height);
