using App.Fuel.Projection;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using TwitchAuth;

namespace LapTiming;

/// <summary>
/// Assembles the standings' view model from the race state: each class in the roster's order, its cars
/// by class position, the focus car's class around the focus car (after the cars from the top), the
/// other classes from the top. The rows keep their array while nothing in them changed.
/// </summary>
internal sealed class StandingsBuilder
{
    /// <summary>
    /// The view returned last. Its class array is reused while nothing changed, so the caller gets
    /// the same array back.
    /// </summary>
    private TeamCatalog last;

    public TeamCatalog Build(RaceTracker state, StandingsLayout layout, DisplayFormat units = default)
    {
        RaceSnapshot r = state.Roster;
        int focus = state.GetFocusCar();
        // A sector setting that doesn't parse as a SectorMode, ignoring case, turns sectors off.
        var sectors = Enum.TryParse(layout.Sectors, true, out SectorMode mode) ? mode : SectorMode.Off;
        bool fromFastest = string.Equals(layout.SectorLap, "Fastest", StringComparison.OrdinalIgnoreCase);
        var (lap, total, estimated) = state.GetRemainingLapsTuple(focus);
        int focusClass = r.CarAt(focus)?.ClassIndex ?? -1;

        Span<int> focusSectors = stackalloc int[3];
        // The unsigned compare also rejects a negative focus. Without the focus car's sector times
        // the rows get an empty span, and no row shows gains.
        bool focusTimed = (uint)focus < (uint)state.Cars && state.Sectors.SectorTimes(focus, fromFastest, focusSectors);
        var classes = new TeamClass[r.Classes.Length];
        for (int ci = 0; ci < r.Classes.Length; ci++)
        {
            ClassInfo info = r.Classes[ci];
            int[] order = ClassOrder(state, ci);
            // The focus car's class takes its own row counts and keeps its top rows. Other classes
            // get no top rows; the focus isn't in them, so IndexOf gives -1 and Pick takes the
            // first rows.
            int[] shown = Pick(order, Array.IndexOf(order, focus), ci == focusClass ? layout.ClassRows : layout.OtherRows,
                ci == focusClass ? layout.TopRows : 0);
            // The class's fastest best lap in seconds, or -1 when no car has one. DefaultIfEmpty
            // keeps Min from throwing on an empty class.
            double classBest = info.CarIndices.Where(c => c < state.Cars && state.bestLap[c] > 0)
                .Select(c => state.bestLap[c]).DefaultIfEmpty(-1).Min();
            var rows = new StandingsRow[shown.Length];
            for (int k = 0; k < shown.Length; k++)
            {
                // The position in the full order, not in the shown rows. The car ahead is then the
                // one really ahead, even across the jump from the top rows to the window.
                int at = Array.IndexOf(order, shown[k]);
                rows[k] = BuildRow(state, shown[k], order[0], at > 0 ? order[at - 1] : -1, focus, layout, units, sectors, fromFastest,
                    focusTimed ? focusSectors : default, ci, classBest);
            }
            classes[ci] = new TeamClass(info.ClassName, info.Color, info.Sof, info.CarIndices.Length, rows);
        }

        // Incident thresholds of zero or less are passed as -1.
        var view = new TeamCatalog(classes, r.TeamRacing, r.TyreLetters.Length > 0, layout.Dif, layout.SessionFlags, sectors,
            WeatherReader.ConvertToTenths(state.TrackTemp, units.Units, units.WholeTemps), r.Sof, state.Incidents,
            r.IncidentFirst > 0 ? r.IncidentFirst : -1, r.IncidentLimit > 0 ? r.IncidentLimit : -1, state.GetRemainingQuantity(),
            lap, total, estimated, r.Kind, r.Length);
        // Equal rows keep the previous array, so a view rebuilt every frame hands the same
        // reference on until something changes.
        if (last.Classes != null && SameRows(last.Classes, classes))
            view = view with { Classes = last.Classes };
        return last = view;
    }

    /// <summary>The cars of a class, by class position; cars without one follow by distance run.</summary>
    internal static int[] ClassOrder(RaceTracker state, int classIndex) =>
        state.Roster.Classes[classIndex].CarIndices
            .Where(car => car < state.Cars && (state.IsCarValid(car) || state.GetRankEstimate(car) > 0 || state.bestLap[car] > 0))
            .OrderBy(car => state.GetRankEstimate(car) is > 0 and var p ? p : int.MaxValue)
            .ThenByDescending(car => state.lapPos[car])
            .ThenBy(car => car)
            .ToArray();

    /// <summary>
    /// The rows to show of a class in order: all of them for <see cref="StandingsLayout.AllRows"/>, else the
    /// first <paramref name="top"/> and the rest of <paramref name="rows"/> around the car at <paramref name="focusAt"/>.
    /// </summary>
    internal static int[] Pick(int[] order, int focusAt, int rows, int top)
    {
        // Everything is shown when the layout asks for all rows or the class has no more cars than
        // rows.
        if (rows >= StandingsLayout.AllRows || rows >= order.Length)
            return order;
        // No focus car in this class, so just the top rows.
        if (focusAt < 0)
            return order[..rows];
        // Clamping top to rows keeps the window from going negative.
        top = Math.Clamp(top, 0, rows);
        int window = rows - top;
        // The window is centred on the focus car. It never starts inside the top rows, so no car
        // shows twice, and never runs past the end. Example: 20 cars, 7 rows and top 3 give a
        // window of 4. With the focus at index 10 it starts at 8 and shows 0, 1, 2 and 8 to 11.
        // With the focus at 1 it starts at 3 and shows 0 to 6.
        int start = Math.Clamp(focusAt - window / 2, top, Math.Max(top, order.Length - window));
        return [.. order[..top], .. order.Skip(start).Take(window)];
    }

    private static StandingsRow BuildRow(RaceTracker state, int car, int leader, int ahead, int focus, StandingsLayout layout,
        DisplayFormat units, SectorMode sectors, bool fromFastest, ReadOnlySpan<int> focusSectors, int classIndex, double classBest)
    {
        RaceSnapshot r = state.Roster;
        CarEntry cfg = r.CarAt(car)!;
        var (name, driver) = r.CarLabel(cfg, units.FullNames);
        bool race = r.Kind == SessionKind.Race;

        Span<int> ms = stackalloc int[3];
        state.Sectors.SectorTimes(car, fromFastest, ms);
        var (classMask, ownMask) = state.Sectors.Marks(car, classIndex, ms);
        // Gained or lost against the focus car, yours minus theirs, in hundredths.
        var gains = new int[3];
        // int.MinValue marks a sector with no gain to show: another mode, the focus car itself, or
        // a missing time on either side. Example: focus 32400 ms and this car 32150 ms give 25,
        // meaning this car is faster.
        for (int s = 0; s < 3; s++)
            gains[s] = sectors == SectorMode.GainedLost && car != focus && focusSectors.Length == 3 && ms[s] > 0 && focusSectors[s] > 0
                ? (focusSectors[s] - ms[s]) / 10 : int.MinValue;

        // Times compare in whole milliseconds, so the best-lap marks don't rest on equal doubles.
        // Zero means no time.
        int lastMs = ToMs(state.lastLap[car]), bestMs = ToMs(state.bestLap[car]);
        int focusLast = (uint)focus < (uint)state.Cars ? ToMs(state.lastLap[focus]) : 0;
        // Dif works like the gains: the focus car's last lap minus this car's, in hundredths.
        return new StandingsRow(cfg.CarNumber, state.GetRankEstimate(car), state.GetPositionsGained(car), cfg.FlagCode, driver, name,
            state.GetPitDisplay(car), cfg.Brand, cfg.LicLetter, cfg.Sr100, cfg.LicColor, cfg.IRating,
            race ? IRatingChange(state, car, classIndex) : int.MinValue, r.TyreLetterAt(state.pitCountRaw[car]),
            GapTo(state, leader, car, units, classBest), ahead < 0 ? default : GapTo(state, ahead, car, units, state.bestLap[ahead]),
            bestMs, lastMs, bestMs > 0 && bestMs == ToMs(classBest), lastMs > 0 && lastMs == bestMs,
            gains[0], gains[1], gains[2], ms[0], ms[1], ms[2], state.Sectors.IsPitLap(car), gains.All(g => g == int.MinValue),
            classMask, ownMask, layout.Dif && car != focus && lastMs > 0 && focusLast > 0 ? (focusLast - lastMs) / 10 : int.MinValue,
            layout.Box ? state.GetPitSignal(car) : default, layout.SessionFlags ? FlagOf(state.flags[car]) : CarFlag.None, car == focus);
    }

    /// <summary>In a race the distance to the car ahead, else the difference of best laps.</summary>
    private static Gap GapTo(RaceTracker state, int ahead, int car, DisplayFormat units, double aheadBest)
    {
        // The leader's gap to itself.
        if (ahead == car)
            return new Gap(GapKind.Leader, 0);
        if (state.Roster.Kind == SessionKind.Race)
            return state.GetGap(ahead, car, state.GetEstLapTime(car), units.GapDigits);
        // Outside a race the gap is the difference of best laps, and nothing when either is
        // missing. For the leader column, aheadBest is the class best.
        return state.bestLap[car] > 0 && aheadBest > 0
            ? new Gap(GapKind.Time, FuelMath.ToHundredths(state.bestLap[car] - aheadBest, units.GapDigits))
            : default;
    }

    /// <summary>
    /// Zero or negative seconds map to 0, which the rows read as no time.
    /// </summary>
    private static int ToMs(double seconds) => seconds > 0 ? (int)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero) : 0;

    /// <summary>The flag beside a car from its CarIdxSessionFlags bits (irsdk_Flags), the gravest first.</summary>
    internal static CarFlag FlagOf(int flags) =>
        (flags & 0x20000) != 0 ? CarFlag.DqF
        : (flags & 0x10000) != 0 ? CarFlag.Black
        : (flags & 0x1) != 0 ? CarFlag.Checkered
        : (flags & 0x20) != 0 ? CarFlag.Blue
        : (flags & 0x40) != 0 ? CarFlag.Debris
        : (flags & (0x8 | 0x100 | 0x4000 | 0x8000)) != 0 ? CarFlag.Yellow
        : CarFlag.None;

    /// <summary>
    /// The iRating the car would gain or lose if the race ended now, by the usual estimate from the
    /// class's ratings and running order; int.MinValue without a rating or a position.
    /// </summary>
    internal static int IRatingChange(RaceTracker state, int car, int classIndex)
    {
        // Scale is 1600 over ln 2.
        const double Scale = 1600 / 0.69314718055994531;
        var field = state.Roster.Classes[classIndex].CarIndices
            .Where(c => c < state.Cars && state.Roster.CarAt(c)!.IRating > 0 && state.GetRankEstimate(c) > 0)
            .Select(c => (Car: c, Rating: (double)state.Roster.CarAt(c)!.IRating, Pos: state.GetRankEstimate(c)))
            .ToArray();
        // A car needs a rating and a position to be in the field. A field of one has no one to
        // gain from.
        int n = field.Length, me = Array.FindIndex(field, f => f.Car == car);
        if (me < 0 || n < 2)
            return int.MinValue;
        // The chance that a car rated a beats one rated b; equal ratings give 0.5.
        double Chance(double a, double b) =>
            (1 - Math.Exp(-a / Scale)) * Math.Exp(-b / Scale)
            / ((1 - Math.Exp(-b / Scale)) * Math.Exp(-a / Scale) + (1 - Math.Exp(-a / Scale)) * Math.Exp(-b / Scale));
        // Expected wins over the class. The sum includes the car against itself, which adds 0.5,
        // so that is taken off.
        double expected = field.Sum(f => Chance(field[me].Rating, f.Rating)) - 0.5;
        double fudge = (n / 2d - field[me].Pos) / 100;
        // Actual wins (cars behind) minus expected, scaled by 200 over the field size. Example:
        // two cars of equal rating with this one first give expected 0.5 and fudge 0, so (2 − 1 −
        // 0.5) × 100 = 50.
        return (int)Math.Round((n - field[me].Pos - expected - fudge) * 200 / n, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Rows compare element by element with the rows' own equality.
    /// </summary>
    private static bool SameRows(TeamClass[] a, TeamClass[] b) =>
        a.Length == b.Length && a.Zip(b).All(p => p.First.Name == p.Second.Name && p.First.Color == p.Second.Color
            && p.First.Sof == p.Second.Sof && p.First.Count == p.Second.Count && p.First.Rows!.AsSpan().SequenceEqual(p.Second.Rows));
}
