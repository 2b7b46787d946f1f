using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RaceOverlay.Race;
using RaceOverlay.Telemetry;
using TwitchAuth;

namespace LapTiming;

/// <summary>
/// One resolved session view: the field by car index, its classes, strength of field, grid,
/// result times and session length. <see cref="Default"/> stands in when there is no session info.
/// </summary>
internal sealed class RaceSnapshot {
    /// <summary>
    /// Team racing session: the team name is shown as the primary name.
    /// </summary>
    public bool TeamRacing { get; private set; }
    /// <summary>
    /// Per-car compound letter, indexed by CarIdx.
    /// </summary>
    public char[] TyreLetters { get; private set; } = System.Array.Empty<char>();
    /// <summary>
    /// True when more than one car carries a set, non-alert compound letter.
    /// </summary>
    public bool MultiDry { get; private set; }
    /// <summary>
    /// Per-car entries, null where the car isn't in the field.
    /// </summary>
    public CarEntry[] Cars { get; private set; } = System.Array.Empty<CarEntry>();
    /// <summary>
    /// Classes in sorted order; a car's <see cref="CarEntry.ClassIndex"/> is its index here.
    /// </summary>
    public ClassInfo[] Classes { get; private set; } = System.Array.Empty<ClassInfo>();
    /// <summary>
    /// Session strength of field.
    /// </summary>
    public int Sof { get; private set; } = 0;
    /// <summary>
    /// Start positions by CarIdx; 0 where the car isn't gridded.
    /// </summary>
    public int[] Grid { get; private set; } = System.Array.Empty<int>();
    /// <summary>
    /// Result fields by CarIdx: best (-1 none), last (-1 none), laps (-1 none), retired.
    /// </summary>
    public double[] ResultBest { get; private set; } = System.Array.Empty<double>();
    public double[] ResultLast { get; private set; } = System.Array.Empty<double>();
    public int[] ResultLaps { get; private set; } = System.Array.Empty<int>();
    public bool[] ResultOut { get; private set; } = System.Array.Empty<bool>();
    /// <summary>
    /// Result class position and overall position by CarIdx, never negative.
    /// </summary>
    public int[] ResultClassPos { get; private set; } = System.Array.Empty<int>();
    public int[] ResultPos { get; private set; } = System.Array.Empty<int>();
    /// <summary>
    /// Session kind from the session type text; Unknown when nothing matches.
    /// </summary>
    public SessionKind Kind { get; private set; }
    /// <summary>
    /// The session length: the time budget in seconds when set, else the lap count.
    /// </summary>
    public FuelQuantity Length { get; private set; }
    /// <summary>
    /// The session's lap cap for a timed session; 0 when absent.
    /// </summary>
    public int LapCap { get; private set; } = 0;
    /// <summary>
    /// Incident limit; -1 when not known.
    /// </summary>
    public int IncidentLimit { get; private set; } = -1;
    /// <summary>
    /// The incident warning initial limit; -1 when not known.
    /// </summary>
    public int IncidentFirst { get; private set; } = -1;
    /// <summary>
    /// The player's CarIdx; -1 when unknown.
    /// </summary>
    public int PlayerCarIdx { get; private set; } = -1;
    /// <summary>
    /// The player car class's estimated lap time; -1 when unknown.
    /// </summary>
    public double PlayerEstLap { get; private set; } = -1d;

    /// <summary>
    /// Compound letter for <paramref name="carIdx"/>; 0 for an out-of-range index.
    /// </summary>
    public char TyreLetterAt(int carIdx) => (uint)carIdx < (uint)TyreLetters.Length ? TyreLetters[carIdx] : '\0';

    /// <summary>
    /// The name cell contents, full with <paramref name="fullNames"/>, else abbreviated. In team racing the team
    /// name is the primary text and the driver name the secondary one; otherwise there is no
    /// secondary text.
    /// </summary>
    public (string Primary, string? Secondary) CarLabel(CarEntry car, bool fullNames) {
        var driver = fullNames ? car.DriverName : car.AbbreviatedName;
        if (TeamRacing && car.TeamName.Length > 0)
            return (car.TeamName, driver);
        return (driver, null);
    }

    /// <summary>
    /// The field entry at <paramref name="carIdx"/>, or null.
    /// </summary>
    public CarEntry? CarAt(int carIdx) => (uint)carIdx < (uint)Cars.Length ? Cars[carIdx] : null;

    /// <summary>
    /// The session whose SessionNum equals <paramref name="sessionIndex"/>; for a negative index
    /// without a match, the last session.
    /// </summary>
    public static SessionEntry? FindSession(SessionInfo? sessions, int sessionIndex) {
        // A null SessionInfo gives null. A non-negative index with no match also gives null rather
        // than falling back.
        var entry = sessions?.Sessions.FirstOrDefault(e => e.SessionNum == sessionIndex);
        if (entry is null && sessions is not null && sessionIndex < 0 && sessions.Sessions.Count > 0)
            entry = sessions.Sessions[^1];
        return entry;
    }

    /// <summary>
    /// The resolved session's kind; <see cref="SessionKind.Unknown"/> where the lookup misses.
    /// </summary>
    public static SessionKind FindSessionKind(SessionInfo? sessions, int sessionIndex) {
        var entry = FindSession(sessions, sessionIndex);
        return entry is null ? SessionKind.Unknown : KindOf(entry.SessionType);
    }

    /// <summary>
    /// Builds a snapshot from the session info for the session at <paramref name="sessionIndex"/>.
    /// </summary>
    public static RaceSnapshot Create(SessionInfo? s, int sessionIndex) {
        // Every call without session info returns the same shared instance.
        if (s is null)
            return Default;

        var field = new RaceSnapshot {
            PlayerCarIdx = s.DriverCarIdx,
            IncidentLimit = s.IncidentLimit,
            IncidentFirst = s.IncidentWarningInitialLimit,
            PlayerEstLap = s.Root[Localization.Labels.EK()]?.Num(Localization.Labels.Pr()) ?? -1d,
            TeamRacing = s.TeamRacing,
            TyreLetters = TireCodes.BuildTireLetters(s.Tires),
        };
        // This counts cars, not distinct compounds, so two cars on the same non-alert letter
        // already make MultiDry true and keep their letters.
        field.MultiDry = field.TyreLetters.Count(c => c != '\0' && !TireCodes.IsAlertLetter(c)) > 1;
        // Without a mix, every set non-alert letter shows as D.
        if (!field.MultiDry)
            for (int i = 0; i < field.TyreLetters.Length; i++)
                if (field.TyreLetters[i] != '\0' && !TireCodes.IsAlertLetter(field.TyreLetters[i]))
                    field.TyreLetters[i] = 'D';

        var entry = FindSession(s, sessionIndex);
        if (entry is not null) {
            field.Kind = KindOf(entry.SessionType);
            field.Length = LengthOf(entry);
            // A lap cap is kept only for a timed session. A lap-count session carries its laps in
            // Length instead.
            if (field.Length.Kind == QuantityKind.Seconds
                && int.TryParse(entry.SessionLaps, NumberStyles.Integer, CultureInfo.InvariantCulture, out var laps)
                && laps > 0 && laps < Sentinel)
                field.LapCap = laps;
        }

        // CarIdx can exceed the driver count, so size the arrays by the highest index.
        var maxIdx = -1;
        foreach (var d in s.Drivers)
            maxIdx = Math.Max(maxIdx, d.CarIdx);
        field.Cars = new CarEntry[maxIdx + 1];

        var classLists = GroupByClass(s);
        field.Classes = classLists.Select(c => c.Entry).ToArray();
        for (int ci = 0; ci < classLists.Count; ci++)
            foreach (var d in classLists[ci].Cars) {
                var (abbrev, code) = RaceTextFormatter.ParseGridCode(d.LicString);
                // GroupByClass has already dropped negative indices, and every index is at most
                // maxIdx, so each car lands inside the array.
                field.Cars[d.CarIdx] = new CarEntry {
                    CarIndex = d.CarIdx,
                    CarNumber = d.CarNumber,
                    AbbreviatedName = RaceTextFormatter.FormatAbbreviatedName(d.UserName),
                    DriverName = d.UserName.Trim(),
                    TeamName = d.TeamName.Trim(),
                    Brand = RaceTextFormatter.ResolveCategory(d.CarScreenName),
                    LicLetter = abbrev,
                    Sr100 = code,
                    LicColor = d.LicColor,
                    IRating = d.IRating,
                    ClassEstLapTime = d.CarClassEstLapTime,
                    FlagCode = FlairFormatting.FlagCode(d.FlairName),
                    ClassColor = classLists[ci].Entry.Color,
                    ClassIndex = ci,
                };
            }

        // The strength of field covers only classed cars, because pace cars and spectators were
        // never placed in Cars.
        field.Sof = RaceTextFormatter.ComputeSkillRating(field.Cars.Where(c => c is not null).Select(c => c.IRating));

        field.Grid = new int[field.Cars.Length];
        foreach (var g in s.Grid)
            if ((uint)g.CarIdx < (uint)field.Grid.Length && g.ClassPosition > 0)
                field.Grid[g.CarIdx] = g.ClassPosition;

        field.ResultBest = new double[field.Cars.Length];
        field.ResultLast = new double[field.Cars.Length];
        Array.Fill(field.ResultBest, -1d);
        Array.Fill(field.ResultLast, -1d);
        field.ResultLaps = new int[field.Cars.Length];
        field.ResultOut = new bool[field.Cars.Length];
        field.ResultClassPos = new int[field.Cars.Length];
        field.ResultPos = new int[field.Cars.Length];
        Array.Fill(field.ResultLaps, -1);
        // With no resolved session, or no results, the result arrays keep their unset values: -1
        // for best, last and laps, and 0 for positions.
        foreach (var rr in entry?.Results ?? Array.Empty<ResultEntry>())
            if ((uint)rr.CarIdx < (uint)field.Cars.Length) {
                // A time of zero or below reads as no time, the same as a car missing from the
                // results.
                field.ResultBest[rr.CarIdx] = rr.FastestTime > 0 ? rr.FastestTime : -1d;
                field.ResultLast[rr.CarIdx] = rr.LastTime > 0 ? rr.LastTime : -1d;
                field.ResultLaps[rr.CarIdx] = rr.LapsComplete;
                field.ResultOut[rr.CarIdx] = rr.ReasonOutId > 0;
                // Negative positions clamp to 0, so a 0 here means no position, as it does in
                // Grid.
                field.ResultClassPos[rr.CarIdx] = Math.Max(0, rr.ClassPosition);
                field.ResultPos[rr.CarIdx] = Math.Max(0, rr.Position);
            }
        return field;
    }

    /// <summary>
    /// Non-pace, non-spectator drivers grouped by <c>CarClassID</c>, each group with its class
    /// info; classes with an estimated lap time come first, fastest first, then by class id.
    /// </summary>
    internal static List<(ClassInfo Entry, List<DriverEntry> Cars)> GroupByClass(SessionInfo s) {
        // The sorted dictionary gives ascending class ids. Within a class, cars keep their roster
        // order.
        var byClass = new SortedDictionary<int, List<DriverEntry>>();
        foreach (var d in s.Drivers) {
            // The pace car is dropped both by its flag and by PaceCarIdx, so either one is enough.
            if (d.CarIdx < 0 || d.IsPaceCar || d.IsSpectator || d.CarIdx == s.PaceCarIdx) continue;
            if (!byClass.TryGetValue(d.CarClassID, out var list))
                byClass[d.CarClassID] = list = [];
            list.Add(d);
        }

        var result = new List<(ClassInfo Entry, List<DriverEntry> Cars)>();
        foreach (var (classId, cars) in byClass) {
            var classEntry = new ClassInfo {
                Id = classId,
                CarIndices = cars.Select(d => d.CarIdx).ToArray(),
                Sof = RaceTextFormatter.ComputeSkillRating(cars.Select(d => d.IRating)),
            };
            // The name falls back from the class short name, to the car's short screen name, to a
            // label followed by the class id.
            classEntry.ClassName = cars.Select(d => d.CarClassShortName).FirstOrDefault(n => n.Length > 0)
                ?? cars.Select(d => d.CarScreenNameShort).FirstOrDefault(n => n.Length > 0)
                ?? Localization.Labels.PS() + classId.ToString(CultureInfo.InvariantCulture);
            var color = cars
                .Select(d => d.CarClassColor)
                .FirstOrDefault(c => c >= 0, 16777215);
            classEntry.SessionColor = color;
            classEntry.Color = color;
            classEntry.EstimatedLapTime = cars
                .Select(d => d.CarClassEstLapTime)
                .FirstOrDefault(l => l > 0d, -1d);
            result.Add((classEntry, cars));
        }
        // Class ids are unique dictionary keys, so ties always end on Id and the unstable
        // List.Sort still gives a fixed order.
        result.Sort((a, b) => {
            // Classes with an estimated lap time first, fastest first; the rest by class id.
            bool aTimed = a.Entry.EstimatedLapTime > 0d, bTimed = b.Entry.EstimatedLapTime > 0d;
            if (aTimed != bTimed) return aTimed ? -1 : 1;
            if (a.Entry.EstimatedLapTime != b.Entry.EstimatedLapTime) return a.Entry.EstimatedLapTime.CompareTo(b.Entry.EstimatedLapTime);
            return a.Entry.Id.CompareTo(b.Entry.Id);
        });
        return result;
    }

    /// <summary>
    /// Re-maps the class colors through <paramref name="table"/> and copies them onto the cars;
    /// applying the same table again does nothing.
    /// </summary>
    public void ApplyLabels(ClassColorMap table) {
        // _nameTable starts as ClassColorMap.Unchanged, so applying that table first does nothing.
        // Only a different table instance re-maps the colours.
        if (ReferenceEquals(table, _nameTable))
            return;
        _nameTable = table;
        for (int ci = 0; ci < Classes.Length; ci++)
            Classes[ci].Color = table.ColorOrDefault(ci, Classes[ci].SessionColor);
        foreach (var car in Cars)
            if (car is not null && (uint)car.ClassIndex < (uint)Classes.Length)
                car.ClassColor = Classes[car.ClassIndex].Color;
    }

    /// <summary>
    /// Session kind by keyword in the session type; the first hit wins.
    /// </summary>
    private static SessionKind KindOf(string type) {
        // The checks run in order and the first keyword found wins. A type holding two keywords
        // gets the earlier kind.
        if (type.Contains(Localization.Labels.ch(), StringComparison.OrdinalIgnoreCase)) return SessionKind.Race;
        if (type.Contains(Localization.Labels.Ps(), StringComparison.OrdinalIgnoreCase)) return SessionKind.Qualify;
        if (type.Contains(Localization.Labels.ci(), StringComparison.OrdinalIgnoreCase)) return SessionKind.Practice;
        if (type.Contains(Localization.Labels.PT(), StringComparison.OrdinalIgnoreCase)) return SessionKind.Practice;
        if (type.Contains(Localization.Labels.Pt(), StringComparison.OrdinalIgnoreCase)) return SessionKind.Practice;
        return SessionKind.Unknown;
    }

    /// <summary>
    /// The seconds budget from SessionTime (below one week), else the lap count from SessionLaps.
    /// </summary>
    private static FuelQuantity LengthOf(SessionEntry entry) {
        // Only the first word is parsed. For example, "1800.0 sec" gives 1800 seconds.
        var mins = entry.SessionTime.Split(' ')[0];
        // Text that does not parse, is zero or below, or reaches one week (604800 s) falls through
        // to the lap count.
        if (double.TryParse(mins, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            && double.IsFinite(seconds) && seconds > 0 && seconds < 604_800d)
            return new(QuantityKind.Seconds, (int)Math.Round(seconds));
        if (int.TryParse(entry.SessionLaps, NumberStyles.Integer, CultureInfo.InvariantCulture, out var laps)
            && laps > 0 && laps < Sentinel)
            return new(QuantityKind.Laps, laps);
        // Neither field is usable, so the default quantity with a value of 0 is returned.
        return default;
    }

    /// <summary>
    /// Exclusive upper bound for a session lap count.
    /// </summary>
    private const int Sentinel = 32_000;

    /// <summary>
    /// The empty snapshot returned when there is no session info.
    /// </summary>
    public static readonly RaceSnapshot Default = new();

    /// <summary>
    /// The last table applied by <see cref="ApplyLabels"/>.
    /// </summary>
    private ClassColorMap _nameTable = ClassColorMap.Unchanged;
}
