using App.Fuel.Projection;
using PedalOverlay;
using RaceOverlay.App;
using Vortice.Direct2D1;

namespace RaceOverlay.Rendering;

/// <summary>
/// The reference graph: the reference lap's inputs at the spot where you are now (<see cref="TraceSampler.Trace"/>,
/// speed already a 0..1 share), drawn as an input graph with the reference card; its braking shows as zones, and speed
/// as a line for a lap without pedals.
/// </summary>
internal readonly record struct GraphSnapshot(OverlayState Graph)
{
    public static GraphSnapshot Create(TelemetryBuffer reference, ReferenceGraphOptions o, string? label = null, bool lit = false,
        PedalColors colors = default) =>
        new(new OverlayState(reference, reference.Version, o.History, false, o.Steering, o.Width, o.Height, false, false,
            null, 0L, label, o.Speed, true, lit, colors));
}

/// <summary>
/// DefaultLayout's offset follows the inputs graph's default width (plus 16, rounded up, plus 12),
/// not a width the user has set.
/// </summary>
internal static class GraphOverlay
{
    // Beside the inputs graph, on its right.
    public static readonly WidgetAnchor DefaultLayout = new(false, true, 0, 48, false, true,
        (int)MathF.Ceiling(new InputGraphOptions().Width + 16f) + 12);

    // The right-hand panel of the host: the inputs graph keeps the left one, so both can be on screen.
    public static void DrawGraph(ID2D1DeviceContext dc, in GraphSnapshot d, in WidgetStyle look, float scale, GraphicsHost host) =>
        PedalOverlay.OverlayRenderer.DrawOverlay(dc, d.Graph, in look, scale, host, true);
}
