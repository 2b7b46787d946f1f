/*
 * Follows each car's stints and builds the stints table from them. Each Build first runs Follow,
 * which updates the per-car stint state from the edges of state.lapDone, read here as the car
 * being on pit road. It then orders and windows each class as the standings do. When names,
 * colours and rows all match the previous result, that earlier snapshot object is returned.
 */
using RaceOverlay.App;

namespace LapTiming;

/// <summary>
/// Follows each car's stints through the race: a stint begins at the green flag and whenever the car
/// leaves pit road, and ends when it enters; and builds the stints table from it, in the standings' order.
/// </summary>
internal sealed class StintsBuilder
{
    /// <summary>
    /// Stints begin only while state.State equals this and the session is a race.
    /// </summary>
    private const int RacingState = 4;
    /// <summary>
    /// A change in the tracker's ResetCount discards all stint state.
    /// </summary>
    private int resetCount = -1;
    /// <summary>
    /// The session time of the first racing sample; stint start times count from it.
    /// </summary>
    private double greenTime = double.NaN;
    /// <summary>
    /// int.MinValue means no stint started, or no finished stint.
    /// </summary>
    private int[] startLap = [], lastStint = [];
    private double[] startTime = [];
    /// <summary>
    /// Each car's pit flag at the previous Build, so entries and exits show as changes.
    /// </summary>
    private bool[] onPitRoad = [];
    private StandingsSnapshot last;

    public StandingsSnapshot Build(RaceTracker state, StintsOptions options)
    {
        Follow(state);
        RaceSnapshot r = state.Roster;
        int focus = state.GetFocusCar();
        int focusClass = r.CarAt(focus)?.ClassIndex ?? -1;
        var classes = new ClassStanding[r.Classes.Length];
        for (int ci = 0; ci < r.Classes.Length; ci++)
        {
            ClassInfo info = r.Classes[ci];
            int[] order = StandingsBuilder.ClassOrder(state, ci);
            int[] shown = StandingsBuilder.Pick(order, Array.IndexOf(order, focus), ci == focusClass ? options.ClassRows : options.OtherRows, 0);
            classes[ci] = new ClassStanding(info.ClassName, info.Color, info.Sof, info.CarIndices.Length,
                [.. shown.Select(car => new DriverRow(car == focus, state.GetRankEstimate(car), r.CarAt(car)!.CarNumber,
                    r.CarLabel(r.CarAt(car)!, false).Primary, StintOf(state, car)))]);
        }
        var view = new StandingsSnapshot(classes, r.TeamRacing);
        // A matching result keeps the earlier snapshot.
        if (last.Classes != null && last.Classes.Length == classes.Length && last.Classes.Zip(classes).All(p => p.First.Name == p.Second.Name
            && p.First.Color == p.Second.Color && p.First.Rows!.AsSpan().SequenceEqual(p.Second.Rows)))
            return last;
        return last = view;
    }

    /// <summary>A car's stint now: laps into it, where and when it began, the stint before, and when a stint as long would end.</summary>
    private StintData StintOf(RaceTracker state, int car)
    {
        // Without a started stint, only the previous stint and the pit flag are known.
        if (startLap[car] == int.MinValue)
            return new StintData(int.MinValue, int.MinValue, int.MinValue, lastStint[car], int.MinValue, int.MinValue, state.lapDone[car]);
        // Counts the starting lap: a stint begun on lap 5 is 3 laps long on lap 7.
        int stint = state.lapCount[car] - startLap[car] + 1;
        bool known = lastStint[car] != int.MinValue;
        // With a previous stint of 20 laps, started on lap 5 and now on lap 7: 17 laps remain
        // (never below 0) and a stint as long ends on lap 25.
        return new StintData(stint, startLap[car], double.IsNaN(startTime[car]) ? int.MinValue : (int)startTime[car], lastStint[car],
            known ? Math.Max(0, lastStint[car] - stint) : int.MinValue, known ? startLap[car] + lastStint[car] : int.MinValue, state.lapDone[car]);
    }

    private void Follow(RaceTracker state)
    {
        if (startLap.Length != state.Cars || state.ResetCount != resetCount)
        {
            resetCount = state.ResetCount;
            greenTime = double.NaN;
            startLap = new int[state.Cars];
            lastStint = new int[state.Cars];
            startTime = new double[state.Cars];
            onPitRoad = new bool[state.Cars];
            Array.Fill(startLap, int.MinValue);
            Array.Fill(lastStint, int.MinValue);
        }
        bool racing = state.State == RacingState && state.Roster.Kind == RaceOverlay.Race.SessionKind.Race;
        // Set once per reset, at the first racing sample.
        if (racing && double.IsNaN(greenTime))
            greenTime = state.Time;
        for (int car = 0; car < state.Cars; car++)
        {
            if (!state.IsCarValid(car))
                continue;
            bool pit = state.lapDone[car];
            // A first stint starts at green for a car off pit road; a rising pit flag records the
            // finished stint's length; a falling flag while racing starts a new stint.
            if (racing && startLap[car] == int.MinValue && !pit)
                Begin(car);
            else if (pit && !onPitRoad[car] && startLap[car] != int.MinValue)
                lastStint[car] = state.lapCount[car] - startLap[car] + 1;
            else if (!pit && onPitRoad[car] && racing)
                Begin(car);
            // Stored after the checks so the next Build sees only changes.
            onPitRoad[car] = pit;
        }

        void Begin(int car)
        {
            // Before the first lap is counted, the stint starts at lap 1.
            startLap[car] = Math.Max(1, state.lapCount[car]);
            // Begin runs only while racing, so greenTime is set by now.
            startTime[car] = state.Time - greenTime;
        }
    }
}
