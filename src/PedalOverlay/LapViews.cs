namespace PedalOverlay;

/// <summary>The lap-times tower's three times, already formatted; <see cref="LastInvalid"/> when the last lap was cut.</summary>
internal readonly record struct LapTimesSummary(string Last, string Best, string Predicted, bool LastInvalid);

/// <summary>The lap history: the standing best and the rows, newest lap first.</summary>
internal readonly record struct LapChart(string Best, LapHistoryRow[]? Rows);

/// <summary>One lap of the history as shown; <see cref="Dim"/> for a lap that doesn't count (cut, pit).</summary>
internal readonly record struct LapHistoryRow(string Lap, string Time, string ToBest, string Fuel, bool IsBest, bool Dim);

/// <summary>
/// The consistency panel: clean laps counted, best / median / spread of them as shown, and where the median
/// sits between the best and the slowest (0..1) for the bar, drawn once there are laps to compare.
/// </summary>
internal readonly record struct LapStatistics(int Clean, string Best, string Median, string StdDev, string Slowest, string Spread, bool Bar, float MedianAt);
