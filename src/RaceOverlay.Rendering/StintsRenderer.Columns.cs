/*
 * Places the stint table's columns left to right in the user's order. Columns with no width are
 * skipped, and each shown column's left and right edges are recorded for the StintsColumns it
 * returns.
 */
using RaceOverlay.App;

namespace RaceOverlay.Rendering;

internal static partial class StintsRenderer
{
    internal readonly partial record struct StintsColumns
    {
        /// <summary>
        /// Lays the shown columns out in the user's order. A start time right after the start lap shares its heading,
        /// so it has no heading of its own.
        /// </summary>
        public static StintsColumns Compute(in StintsSnapshot snapshot)
        {
            // Keeps the name column's width within NameMin..NameMax, whatever the snapshot asks
            // for.
            float nameWidth = Math.Clamp(snapshot.NameWidth, NameMin, NameMax);
            StintsColumn[] order = StintsOptions.Places(snapshot.Order ?? StintsOptions.DefaultOrder);
            Span<float> left = stackalloc float[StintsOptions.Count];
            Span<float> right = stackalloc float[StintsOptions.Count];
            float x = Padding;
            StintsColumn previous = StintsColumn.Pos;
            bool timeOwn = true;
            foreach (StintsColumn column in order)
            {
                float width = ColumnWidth(in snapshot, column, nameWidth);
                // A hidden column takes no room and keeps zero edges. It also never becomes
                // previous, so a hidden column between Started and StartTime does not stop them
                // sharing a heading.
                if (width <= 0f)
                    continue;
                // The name column gets GapBeforeName in place of the usual inner gap.
                if (column == StintsColumn.Name)
                    x += GapBeforeName - InnerGap;
                if (column == StintsColumn.StartTime && previous == StintsColumn.Started)
                    timeOwn = false;
                left[(int)column] = x;
                right[(int)column] = x + width;
                x += width + InnerGap;
                previous = column;
            }
            // The total width drops the gap after the last column and adds the right padding.
            return new StintsColumns(left[(int)StintsColumn.Pos], left[(int)StintsColumn.Number], left[(int)StintsColumn.Name], nameWidth,
                right[(int)StintsColumn.Stint], left[(int)StintsColumn.Started], right[(int)StintsColumn.StartTime],
                right[(int)StintsColumn.Last], left[(int)StintsColumn.BoxIn], left[(int)StintsColumn.BoxIn] + BoxLapOffset + BoxLapWidth - InnerGap,
                x - InnerGap + Padding, timeOwn);
        }
    }
}
