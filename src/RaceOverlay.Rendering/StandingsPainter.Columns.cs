using RaceOverlay.App;

namespace RaceOverlay.Rendering;

internal static partial class StandingsPainter
{
  internal readonly partial record struct ColumnLayout
  {
    /// <summary>
    /// Lays the shown columns out in the user's order, a small gap between two, the side margins outside; the session
    /// flags hang off the panel's right edge, so the window is that much wider than the panel.
    /// </summary>
    private static ColumnLayout Build(in StandingsOptions2 options, float nameWidth)
    {
      // The rating column is narrower when rating gain is off, and the layout always reports this
      // width, even when the column is hidden.
      float ratingWidth = options.IRatingGain ? IRatingWidth : IRatingMinWidth;
      // Both spans are indexed by column value, so every column value must be below
      // StandingsOptions.Count.
      Span<StandingsColumn> order = stackalloc StandingsColumn[StandingsOptions.Count];
      // A null order falls back to the default order.
      StandingsOptions.Places(options.Order ?? StandingsOptions.DefaultOrder, order);
      Span<float> widths = stackalloc float[StandingsOptions.Count];
      Span<float> left = stackalloc float[StandingsOptions.Count];
      float x = SideMargin;
      foreach (StandingsColumn column in order)
      {
        widths[(int)column] = ColumnWidth(in options, column, nameWidth, ratingWidth);
        // A width of zero or less hides the column: it takes no slot and adds no gap, and its left
        // edge is never set.
        if (GetWidth(widths, column) <= 0f)
          continue;
        left[(int)column] = x;
        // Each shown column adds one SmallGap after it, so the last one leaves a trailing gap.
        x += GetWidth(widths, column) + SmallGap;
      }
      // This removes the trailing gap and adds the right margin. For shown widths 40 and 60 the
      // result is SideMargin + 40 + SmallGap + 60 + SideMargin. With nothing shown it is 2 *
      // SideMargin - SmallGap.
      float width = x - SmallGap + SideMargin;
      // The panel width and the window width differ by LargeGap only when session flags are shown.
      return new ColumnLayout(
        left[(int)StandingsColumn.Pos], left[(int)StandingsColumn.Gained], left[(int)StandingsColumn.Number],
        left[(int)StandingsColumn.Flags], left[(int)StandingsColumn.Name], nameWidth, left[(int)StandingsColumn.Logos],
        left[(int)StandingsColumn.Licence], left[(int)StandingsColumn.IRating], ratingWidth,
        Right(left, widths, StandingsColumn.Gap), Right(left, widths, StandingsColumn.Interval), Right(left, widths, StandingsColumn.Best), Right(left, widths, StandingsColumn.Last),
        width, width + (options.View.SessionFlags ? LargeGap : 0f), left[(int)StandingsColumn.Tyres],
        left[(int)StandingsColumn.FastestBadge],
        // The first sector's right edge; the other two follow a sector spacing apart.
        Right(left, widths, StandingsColumn.Sectors) - 2f * SectorSpacing, Right(left, widths, StandingsColumn.Dif), Right(left, widths, StandingsColumn.Box));
    }

    /// <summary>
    /// For a hidden column this adds whatever its two span slots hold, so callers must not rely on
    /// it.
    /// </summary>
    private static float Right(ReadOnlySpan<float> left, ReadOnlySpan<float> widths, StandingsColumn column) =>
      left[(int)column] + widths[(int)column];
  }
}
