namespace PedalOverlay;

using App.Fuel.Projection;
using RaceOverlay.App;

/// <summary>The lap history panel's content - a view, the shown rows and the header toggles</summary>
internal readonly record struct LapHistoryView(LapChart View, int Rows = 8, bool ToBest = true, bool Fuel = true) {
	/// <summary>The rows and toggles from the persisted settings</summary>
	public static LapHistoryView FromOptions(in LapChart v, LapHistoryOptions aa) => new LapHistoryView(v, aa.Rows, aa.ToBest, aa.Fuel);
}
