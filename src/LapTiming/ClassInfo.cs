using System;

namespace LapTiming;

// A roster class's summary.
internal sealed class ClassInfo {
  /// <summary>
  /// ApplyLabels re-maps Color, and SessionColor keeps the session's value to fall back on.
  /// </summary>
  public int Color = 0xFFFFFF;
  public int SessionColor = 0xFFFFFF;
  public string ClassName = Localization.Labels.c();
  public int Id;
  public int Sof;
  // The class's estimated lap time, or -1 when unknown.
  public double EstimatedLapTime = -1.0;
  public int[] CarIndices = Array.Empty<int>();
}
