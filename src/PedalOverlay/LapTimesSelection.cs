using App.Fuel.Projection;
using RaceOverlay.App;

namespace PedalOverlay;
/// <summary>
/// What a lap-times overlay shows — the three row blocks (last lap, best
/// lap, predicted lap).
/// </summary>
internal readonly record struct LapTimesSelection(LapTimesSummary View, bool Last = true, bool Best = true,
    bool Predicted = true)
{
    /// <summary>
    /// Builds the selection straight off a <see cref="LapTimesOptions"/>.
    /// </summary>
    public static LapTimesSelection FromOptions(in LapTimesSummary v, RaceOverlay.App.LapTimesOptions o) =>
        new(v, o.Last, o.Best, o.Predicted);

    /// <summary>
    /// Number of shown row blocks, from 0 to 3; all three blocks default to shown.
    /// </summary>
    public int Blocks => (Last ? 1 : 0) + (Best ? 1 : 0) + (Predicted ? 1 : 0);
}
