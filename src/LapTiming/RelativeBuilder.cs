/*
 * Builds the relative timing board around the focus car, showing nearby cars ahead and behind
 * ordered by on-track gap in seconds. Build gathers rows through CollectRows, which computes each
 * car's wrapped gap, records it with the TrendTracker and keeps the nearest ones with
 * InsertSorted. BuildRow then turns each kept car into a RelativeRow. Rows live in reused fixed
 * buffers, and Build returns the previous board when nothing has changed.
 */
using System;
using TwitchAuth;
using RaceOverlay.Race;
using RaceOverlay.Rendering;

namespace LapTiming;

// Assembles the Field overlay's view model from the race state.
internal sealed class RelativeBuilder {
  private TimingBoard last;
  private int sizeDigits;
  private bool fullNames;
  private bool box;

  public TimingBoard Build(RaceTracker state, BoardOptions o = default, DisplayFormat units = default) {
    RaceSnapshot r = state.Roster;
    int idx = state.GetFocusCar();
    int aheadCount = o.AheadCount;
    int behindCount = o.BehindCount;
    sizeDigits = units.GapDigits;
    fullNames = units.FullNames;
    box = o.Box;
    // This must run before CollectRows records gaps, because it sizes the trend buffers and clears
    // their history when the focus car or session resets.
    trends.BeginFrame(state, idx);
    int n = 0;
    // A negative focus index gives a board with no rows.
    if (idx >= 0) {
      n = CollectRows(state, idx, aheadCount, behindCount, o.PitCarsShown);
    }
    var (lap, totalLaps, lapsEstimated) = state.GetRemainingLapsTuple(idx);
    int decs = WeatherReader.ConvertToTenths(state.TrackTemp, units.Units, units.WholeTemps);
    var view = new TimingBoard(decs, r.Sof, state.Incidents, r.IncidentFirst > 0 ? r.IncidentFirst : -1, r.IncidentLimit > 0 ? r.IncidentLimit : -1, state.GetRemainingQuantity(), lap, totalLaps, lapsEstimated, r.Kind, r.Length, null, aheadCount, behindCount, r.TyreLetters.Length > 0, r.TeamRacing);
    // The cached board is returned when the header fields and every row match, so an unchanged
    // frame allocates no new row array.
    if (last.Rows != null && last.EqualsFields(in view) && last.Rows.AsSpan().SequenceEqual(rows.AsSpan(0, n))) {
      return last;
    }
    last = view with {
      Rows = rows.AsSpan(0, n).ToArray()
    };
    return last;
  }

  private int CollectRows(RaceTracker state, int me, int aheadCount, int behindCount, bool pit) {
    RaceSnapshot r = state.Roster;
    CarEntry cfg = r.CarAt(me);
    // This is one lap of the focus car's class in seconds, used to turn lap fractions into
    // seconds; with no pace at all, 100 seconds is assumed.
    double gap = Pace(r, cfg);
    if (gap <= 0.0) {
      gap = 100.0;
    }
    int aheadRows = 0;
    int behindRows = 0;
    for (int i = 0; i < state.Cars; i++) {
      if (i == me || !state.IsCarValid(i)) {
        continue;
      }
      CarEntry o = r.CarAt(i);
      // For the same class, the other car's pitTime is scaled by the focus pace over its own pace,
      // minus the focus car's; for other classes, the lap-position difference is multiplied by
      // gap, so 0.25 laps at 100 s is 25 s.
      double raw = o.ClassIndex == cfg.ClassIndex ? state.pitTime[i] * (gap / PaceOr(r, o, gap)) - state.pitTime[me] : (state.lapPos[i] - state.lapPos[me]) * gap;
      if (!double.IsFinite(raw)) {
        continue;
      }
      // Wraps the gap into about half a lap either way: with gap 100, raw 130 becomes 30 and raw
      // -70 becomes -70 + 100 = 30.
      raw -= gap * Math.Round(raw / gap);
      double diff = -raw;
      trends.RecordGap(i, state.Time, diff);
      // Trend samples are recorded before this skip, so lapDone cars hidden when pit is off still
      // keep their history.
      if (!pit && state.lapDone[i]) {
        continue;
      }
      if (diff < 0.0) {
        InsertSorted(ahead, aheadGaps, aheadCount, ref aheadRows, i, diff, ascending: true);
      } else {
        InsertSorted(behind, behindGaps, behindCount, ref behindRows, i, diff, ascending: false);
      }
    }
    int n = 0;
    // Cars ahead from the furthest to the nearest, then yourself, then the cars behind from the nearest.
    for (int k = aheadRows - 1; k >= 0; k--) {
      rows[n++] = BuildRow(state, ahead[k], aheadGaps[k], me);
    }
    // Yourself is always drawn.
    rows[n++] = BuildRow(state, me, 0.0, me);
    for (int m = 0; m < behindRows; m++) {
      rows[n++] = BuildRow(state, behind[m], behindGaps[m], me);
    }
    return n;
  }

  // A car's pace: the sim's estimated lap for its class, else the class's own estimate, else the player's estimate.
  private static double Pace(RaceSnapshot roster, CarEntry cls) => (cls.ClassEstLapTime > 0.0) ? cls.ClassEstLapTime : (roster.Classes[cls.ClassIndex].EstimatedLapTime > 0.0) ? roster.Classes[cls.ClassIndex].EstimatedLapTime : roster.PlayerEstLap;

  // The car's pace, or gap when it has none.
  private static double PaceOr(RaceSnapshot roster, CarEntry cls, double gap) {
    double own = Pace(roster, cls);
    return own > 0.0 ? own : gap;
  }

  // Inserts i into the parallel arrays in gap order, keeping at most cap entries.
  private static void InsertSorted(int[] idx, double[] gaps, int cap, ref int count, int i, double gap, bool ascending) {
    // Both lists stay nearest first: inserting -3 into ahead gaps [-1, -5] gives [-1, -3, -5].
    int pos = count;
    while (pos > 0 && (ascending ? gaps[pos - 1] < gap : gaps[pos - 1] > gap)) {
      pos--;
    }
    // The car is farther than every kept car and the list is full, so it is dropped.
    if (pos >= cap) {
      return;
    }
    // When the list is full, the shift starts at cap - 1, so the farthest entry falls off the end.
    for (int j = System.Math.Min(count, cap - 1); j > pos; j--) {
      idx[j] = idx[j - 1];
      gaps[j] = gaps[j - 1];
    }
    idx[pos] = i;
    gaps[pos] = gap;
    if (count < cap) {
      count++;
    }
  }

  private RelativeRow BuildRow(RaceTracker state, int i, double gap, int me) {
    CarEntry cfg = state.Roster.CarAt(i);
    // In a race, a car half a lap or more away is marked as laps ahead or behind.
    LapRelation relation = LapRelation.Same;
    if (state.Roster.Kind == SessionKind.Race) {
      double laps = state.lapPos[i] - state.lapPos[me];
      // For example, lapPos 3.6 against 3.0 is 0.6 laps, which gives Ahead.
      relation = laps >= 0.5 ? LapRelation.Ahead : laps <= -0.5 ? LapRelation.Behind : LapRelation.Same;
    }
    var (car, pilot) = state.Roster.CarLabel(cfg, fullNames);
    Trend trend = i == me ? Trend.None : trends.GetTrend(i, state.Time, gap);
    // The pit signal is filled only when the Box option is on.
    return new RelativeRow(state.GetRankEstimate(i), cfg.CarNumber, car, cfg.LicLetter, cfg.Sr100, cfg.LicColor, cfg.IRating, cfg.ClassColor,
      FuelMath.ToHundredths(gap, sizeDigits), relation, state.lapDone[i], state.GetPitDisplay(i), i == me, trend, cfg.FlagCode,
      state.Roster.TyreLetterAt(state.pitCountRaw[i]), pilot, cfg.Brand, box ? state.GetPitSignal(i) : default);
  }

  /// <summary>
  /// Sized for five ahead, the focus car and five behind; Build copies rows out, so this buffer is
  /// reused every frame.
  /// </summary>
  private readonly RelativeRow[] rows = new RelativeRow[11];
  private readonly int[] ahead = new int[5];
  private readonly int[] behind = new int[5];
  private readonly double[] aheadGaps = new double[5];
  private readonly double[] behindGaps = new double[5];
  private readonly TrendTracker trends = new TrendTracker();
}
