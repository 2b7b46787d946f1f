using System;
using RaceOverlay.Race;

namespace LapTiming;

// A car's gap trend: the gap now against the gap about three seconds ago, with hysteresis.
//
// Each car keeps its last 48 well-spaced gap samples.
// Samples over a second apart are treated as a reset.
// A gap crossing zero gives no trend; a change of the focus car or a session reset clears all history.
internal sealed class TrendTracker {
  /// <summary>
  /// Samples closer than MinSampleSpacing are dropped, so 48 samples span at least 47 × 0.09 = 4.23
  /// s, past the 3.5 s edge of the search window.
  /// </summary>
  public const double TargetGapSeconds = 3.0;
  public const double RelationThreshold = 0.5;
  public const double TrendThreshold = 0.1;
  public const double HysteresisThreshold = 0.05;
  private const int SampleCount = 48;
  private const double MinSampleSpacing = 0.09;
  private const double ResetGapSeconds = 1.0;

  public void BeginFrame(RaceTracker state, int me) {
    // A change in car count reallocates every buffer; resetCount -1 forces the clear below.
    if (count.Length != state.Cars) {
      times = new double[state.Cars * SampleCount];
      gaps = new double[state.Cars * SampleCount];
      last = new double[state.Cars];
      count = new int[state.Cars];
      next = new int[state.Cars];
      trends = new Trend[state.Cars];
      resetCount = -1;
    }
    // Time running backwards also clears, so samples from a later time are dropped.
    if (me != focusCar || state.ResetCount != resetCount || state.Time < lastTime) {
      Array.Clear(count);
      Array.Clear(next);
      Array.Clear(trends);
      focusCar = me;
      resetCount = state.ResetCount;
    }
    lastTime = state.Time;
  }

  public void RecordGap(int i, double time, double gap) {
    if ((uint)i >= (uint)count.Length) {
      return;
    }
    if (count[i] > 0 && time - last[i] > 1.0) {
      count[i] = next[i] = 0;
    }
    if (count[i] == 0) {
      trends[i] = Trend.None;
    }
    if (count[i] > 0 && time - last[i] < MinSampleSpacing) {
      return;
    }
    int c = (i * SampleCount) + next[i];
    times[c] = time;
    gaps[c] = gap;
    next[i] = (next[i] + 1) % SampleCount;
    if (count[i] < SampleCount) {
      count[i]++;
    }
    last[i] = time;
  }

  public Trend GetTrend(int i, double time, double gap) {
    if ((uint)i >= (uint)count.Length) {
      return Trend.None;
    }
    // The sample whose age is nearest the target, among those aged within half a second of it.
    double best = double.PositiveInfinity, prev = default;
    int n, k;
    for (n = 0; n < count[i]; n++) {
      k = (i * SampleCount) + n;
      double s = time - times[k];
      // The tiny margins keep exactly 2.5 and 3.5 inside despite rounding; on a tie the earlier
      // slot is kept.
      if (s < 2.499999999 || s > 3.500000001 || !(Math.Abs(s - 3.0) < Math.Abs(best - 3.0))) {
        continue;
      }
      best = s;
      prev = gaps[k];
    }
    // No sample in the window, or a gap that changed sign, gives no trend.
    if (double.IsPositiveInfinity(best) || (prev < 0) != gap < 0) {
      return trends[i] = Trend.None;
    }
    double d = gap - prev;
    Trend was = trends[i];
    // A trend starts at a 0.1 s change and holds down to 0.05 s: a change of 1.00 to 1.07 gives
    // Gaining only if the last trend was Gaining.
    return trends[i] = d switch {
      >= 0.099999999 => Trend.Gaining,
      >= 0.049999999 when was == Trend.Gaining => Trend.Gaining,
      <= -0.099999999 => Trend.Losing,
      <= -0.049999999 when was == Trend.Losing => Trend.Losing,
      _ => Trend.None
    };
  }

  // Per car, ring buffers of the last SampleCount sample times and gaps, and the last reported trend.
  private double[] times = Array.Empty<double>(), gaps = Array.Empty<double>(), last = Array.Empty<double>();
  private int[] count = Array.Empty<int>(), next = Array.Empty<int>();
  private Trend[] trends = Array.Empty<Trend>();
  private int focusCar = -1, resetCount = -1;
  private double lastTime = double.NegativeInfinity;
}
