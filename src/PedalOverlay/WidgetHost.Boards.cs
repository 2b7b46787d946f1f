using RaceOverlay.App;

namespace PedalOverlay;

internal sealed partial class WidgetHost
{
    // The boards' renderers join with issue 7: until then their kinds make no display.
    private static WidgetDisplay BoardDisplay(object state) => throw new ArgumentException(state.GetType().Name);

    private object? BoardState(WidgetKind kind) => null;

    private bool BoardMayShow(WidgetKind kind) => true;

    private static object SampleBoard(WidgetKind kind, Settings s, bool practice, bool pit, bool spectating) =>
        throw new ArgumentOutOfRangeException(nameof(kind));
}
