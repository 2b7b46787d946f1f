using App.Fuel.Projection;
using LapTiming;
using PedalOverlay;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using RaceOverlay.Telemetry;

namespace RaceOverlay.Tests;

/// <summary>
/// A two-minute recording of a two-class race on a 5 km track, one row a second. GT3 (100 s laps):
/// the player #7 (car 0), #12 five seconds ahead of it, and #33, which stops in the pits between 20 and
/// 50 s (standing still from 30 to 40 s). GTP (80 s laps): #1, closing on the player to lap it.
/// </summary>
public sealed class RaceTests : IDisposable
{
    internal const string Yaml = """
        ---
        WeekendInfo:
         TrackName: testring
         TrackDisplayName: Test Ring
         TrackLength: 5.00 km
         TeamRacing: 0
        SessionInfo:
         Sessions:
         - SessionNum: 0
           SessionLaps: unlimited
           SessionTime: 1800.0000 sec
           SessionType: Race
        SplitTimeInfo:
         Sectors:
         - SectorNum: 0
           SectorStartPct: 0.000000
         - SectorNum: 1
           SectorStartPct: 0.330000
         - SectorNum: 2
           SectorStartPct: 0.660000
        DriverInfo:
         DriverCarIdx: 0
         Drivers:
         - CarIdx: 0
           UserName: Ana Lima
           CarNumber: "7"
           CarClassID: 4
           CarClassShortName: GT3
           CarClassEstLapTime: 100.0000
           IRating: 2100
           LicString: A 3.20
         - CarIdx: 1
           UserName: Ben Ward
           CarNumber: "12"
           CarClassID: 4
           CarClassShortName: GT3
           CarClassEstLapTime: 100.0000
           IRating: 2500
           LicString: B 2.10
         - CarIdx: 2
           UserName: Cleo Hart
           CarNumber: "1"
           CarClassID: 8
           CarClassShortName: GTP
           CarClassEstLapTime: 80.0000
           IRating: 4000
           LicString: A 4.99
         - CarIdx: 3
           UserName: Dan Roy
           CarNumber: "33"
           CarClassID: 4
           CarClassShortName: GT3
           CarClassEstLapTime: 100.0000
           IRating: 1800
           LicString: C 1.50
        ...
        """;

    private readonly TempDir dir = new();
    public void Dispose() => dir.Dispose();

    /// <summary>Where each car is at second t, in laps, whether it is on pit road and its track surface.</summary>
    private static (double Dist, bool Pit, int Surface) At(int car, int t)
    {
        var (dist, pit, surface) = car switch
        {
            0 => (0.30 + t / 100d, false, 3),
            1 => (0.35 + t / 100d, false, 3),
            2 => (0.98 + t / 80d, false, 3),
            _ => t switch
            {
                < 20 => (0.20 + t / 100d, false, 3),
                < 30 => (0.40 + (t - 20) * 0.0025, true, 2),
                <= 40 => (0.425, true, 1),
                < 50 => (0.425 + (t - 40) * 0.0025, true, 2),
                _ => (0.45 + (t - 50) / 100d, false, 3),
            },
        };
        // Rounded, so that the lap count and the fraction agree at the line.
        return (Math.Round(dist, 9), pit, surface);
    }

    /// <summary>
    /// The default two-minute recording, written fresh into the test's own folder.
    /// </summary>
    private string Race() => Write(dir.File("race.ibt"));

    /// <summary>
    /// The race, <paramref name="seconds"/> long, with the player's own channels: its inputs (full throttle, then
    /// braking for the last 10 s of each 20) at 50 m/s in 4th, and 100 L of fuel going at 3 L a lap; other
    /// <paramref name="yaml"/> and <paramref name="constant"/> channels where given.
    /// </summary>
    internal static string Write(string path, int seconds = 120, string yaml = Yaml, params (string Name, VarType Type, double Value)[] constant)
    {
        // The CarIdx channels hold four entries, one per car index.
        var file = new IbtFile { Yaml = yaml }
            .Var("SessionTime", VarType.Double).Var("SessionNum", VarType.Int).Var("SessionState", VarType.Int)
            .Var("PlayerCarIdx", VarType.Int).Var("SessionTimeRemain", VarType.Double)
            .Var("CarIdxLapDistPct", VarType.Float, 4).Var("CarIdxLapCompleted", VarType.Int, 4).Var("CarIdxLap", VarType.Int, 4)
            .Var("CarIdxEstTime", VarType.Float, 4).Var("CarIdxOnPitRoad", VarType.Bool, 4).Var("CarIdxTrackSurface", VarType.Int, 4)
            .Var("CarIdxLastLapTime", VarType.Float, 4).Var("CarIdxBestLapTime", VarType.Float, 4)
            .Var("Throttle", VarType.Float).Var("Brake", VarType.Float).Var("Gear", VarType.Int).Var("Speed", VarType.Float)
            .Var("LapDistPct", VarType.Float).Var("LapCompleted", VarType.Int).Var("FuelLevel", VarType.Float)
            .Var("PlayerTrackSurface", VarType.Int).Var("IsOnTrack", VarType.Bool);
        // Extra constant channels come after the standard ones and hold the same value in every
        // row.
        foreach (var (name, type, _) in constant)
            file.Var(name, type);
        // Inclusive, so 120 seconds give 121 rows, from t = 0 to t = 120.
        for (int t = 0; t <= seconds; t++)
        {
            var cars = Enumerable.Range(0, 4).Select(c => At(c, t)).ToArray();
            double[] Of(Func<(double Dist, bool Pit, int Surface), int, double> f) => cars.Select((c, i) => f(c, i)).ToArray();
            // #1 finished a lap of 80 s at 81.6 s.
            double[] lapTime = [-1, -1, t >= 82 ? 80 : -1, -1];
            // LapCompleted is the floor of the distance and Lap is one more. EstTime is the lap
            // fraction times the class lap. Fuel at 0.03 L/s is 3 L per 100 s lap.
            file.Row([("SessionTime", [t]), ("SessionState", [4]), ("SessionTimeRemain", [1800 - t]),
                ("CarIdxLapDistPct", Of((c, _) => c.Dist % 1)), ("CarIdxLapCompleted", Of((c, _) => Math.Floor(c.Dist))),
                ("CarIdxLap", Of((c, _) => Math.Floor(c.Dist) + 1)), ("CarIdxEstTime", Of((c, i) => c.Dist % 1 * (i == 2 ? 80 : 100))),
                ("CarIdxOnPitRoad", Of((c, _) => c.Pit ? 1 : 0)), ("CarIdxTrackSurface", Of((c, _) => c.Surface)),
                ("CarIdxLastLapTime", lapTime), ("CarIdxBestLapTime", lapTime),
                ("Throttle", [t % 20 < 10 ? 1 : 0]), ("Brake", [t % 20 < 10 ? 0 : 0.8]), ("Gear", [4]), ("Speed", [50]),
                ("LapDistPct", [cars[0].Dist % 1]), ("LapCompleted", [Math.Floor(cars[0].Dist)]), ("FuelLevel", [100 - 0.03 * t]),
                ("PlayerTrackSurface", [3]), ("IsOnTrack", [1]), .. constant.Select(c => (c.Name, new[] { c.Value }))]);
        }
        return file.Write(path);
    }

    /// <summary>Feeds the tracker (and whatever follows it each frame) up to second <paramref name="until"/>.</summary>
    internal RaceTracker Run(int until = 120, Action<RaceTracker>? each = null)
    {
        // Stops at the first row at or past until, so with the default that is the row at 120 s.
        using var source = PlaybackSource.Open(Race());
        var tracker = new RaceTracker();
        while (source.Update())
        {
            tracker.Update(source);
            each?.Invoke(tracker);
            if (tracker.Time >= until)
                break;
        }
        return tracker;
    }

    [Fact]
    public void TheTrackerGivesPositionsLapsAndGapsByClass()
    {
        var tracker = Run();

        // Only the order of the classes is checked here: GTP comes first.
        Assert.Equal(["GTP", "GT3"], tracker.Roster.Classes.Select(c => c.ClassName));
        // Class positions: #1 leads GTP; in GT3, #12 is first, #7 second and #33 third.
        Assert.Equal([2, 1, 1, 3], Enumerable.Range(0, 4).Select(tracker.GetRankEstimate));
        Assert.Equal([2, 2, 3, 2], tracker.lapCount);
        // Gaps are in hundredths of a second. #12 at 1.55 laps against #7 at 1.50 is 0.05 × 100 s
        // = 500.
        Assert.Equal(new Gap(GapKind.Time, 500), tracker.GetGap(1, 0, tracker.GetEstLapTime(0)));
        // #7 at 1.50 laps against #33 at 1.15 is 0.35 lap = 35 s = 3500.
        Assert.Equal(new Gap(GapKind.Time, 3500), tracker.GetGap(0, 3, tracker.GetEstLapTime(3)));
        // #1 at 2.48 laps against #33 at 1.15 is 1.33 laps, shown as one whole lap.
        Assert.Equal(new Gap(GapKind.Laps, 1), tracker.GetGap(2, 3, tracker.GetEstLapTime(3)));
        // 1800 s of session less 120 s run.
        Assert.Equal(new FuelQuantity(QuantityKind.Seconds, 1680), tracker.GetRemainingQuantity());
    }

    [Fact]
    public void TheRelativeAndTheStandingsAreBuiltFromTheTracker()
    {
        var tracker = Run();

        var board = new RelativeBuilder().Build(tracker, new BoardOptions(3, 3));
        // On track, #1 sits at 0.48 of a lap and the player at 0.50, 2 s behind but a lap up. #33
        // at 0.15 is 35 s behind. Negative deltas are ahead.
        Assert.Equal([("12", -500, LapRelation.Same), ("7", 0, LapRelation.Same), ("1", 200, LapRelation.Ahead), ("33", 3500, LapRelation.Same)],
            board.Rows.Select(r => (r.Number, r.Delta100, r.Lap)));
        Assert.True(board.Rows[1].IsFocus);
        Assert.Equal((1800, SessionKind.Race), (board.Length.Value, board.Session));

        var builder = new StandingsBuilder();
        var standings = builder.Build(tracker, new StandingsLayout());
        var gt3 = standings.Classes![1];
        Assert.Equal(("GT3", 3), (gt3.Name, gt3.Count));
        // #33's gap to the leader is 1.55 − 1.15 = 0.40 lap = 40 s; its interval to #7 is 35 s.
        Assert.Equal([("12", 1, GapKind.Leader, 0), ("7", 2, GapKind.Time, 500), ("33", 3, GapKind.Time, 4000)],
            gt3.Rows!.Select(r => (r.Number, r.ClassPos, r.Gap.Kind, r.Gap.Value)));
        Assert.Equal(new Gap(GapKind.Time, 3500), gt3.Rows![2].Interval);
        // The name is shortened to an initial and a surname.
        Assert.Equal(("A. Lima", true), (gt3.Rows[1].Name, gt3.Rows[1].IsFocus));
        // Unchanged rows keep their array: the standings' row animation tells a change by it.
        Assert.Same(standings.Classes, builder.Build(tracker, new StandingsLayout()).Classes);

        Assert.Contains(SessionReport.Lines(tracker), line => line.Contains("#7") && line.Contains("+5.0"));
    }

    [Fact]
    public void SectorsAndLapsAreTimedAtTheirLines()
    {
        var tracker = Run();
        Span<int> ms = stackalloc int[3];

        // The player ran sector two whole (0.33 to 0.66 of a 100 s lap).
        tracker.Sectors.SectorTimes(0, false, ms);
        // Milliseconds: 0.33 of 100 s.
        Assert.Equal(33000, ms[1]);

        // #1 ran a whole 80 s lap from 81.6 s back, and the sim's best lap names it the fastest.
        tracker.Sectors.SectorTimes(2, true, ms);
        // 0.33, 0.33 and 0.34 of an 80 s lap: 26.4 s, 26.4 s and 27.2 s.
        Assert.Equal([26400, 26400, 27200], ms.ToArray());
        Assert.Equal((3, 80d), (tracker.lapCount[2], tracker.GetEstLapTime(2)));
        // All three sector bits are set.
        Assert.Equal(0b111, tracker.Sectors.Marks(2, 0, ms).ClassBest);
    }

    [Fact]
    public void ACarEnteringPitRoadShowsItsTimeInTheLane()
    {
        var tracker = Run(25);

        Assert.True(tracker.lapDone[3]);
        var pit = tracker.GetPitDisplay(3);
        // #33 entered the lane at 20 s, so at 25 s it has spent 5.0 s there; 50 is that time in
        // tenths.
        Assert.Equal(new PitStatus(PitKind.Live, 1, 50), pit);
        Assert.Equal("PIT 5.0s", RaceTextFormatter.FormatPitStatus(pit));
        // The player is never on pit road.
        Assert.Equal(default, tracker.GetPitDisplay(0));
    }

    [Fact]
    public void TheTrafficAdvisorWarnsOfAFasterCarClosingFromBehind()
    {
        var advisor = new TrafficAdvisor();
        var alerts = new List<TrafficAlert>();
        // The tracker is run once per row from t = 0, so alerts[i] belongs to second i.
        Run(each: t => alerts.Add(advisor.Advise(t, 3, true, true)));

        // #1 is 4.5 s behind at 110 s and 2 s behind at the end, a lap up.
        Assert.Equal(TrafficKind.None, alerts[110].Kind);
        var last = alerts[^1];
        Assert.Equal((TrafficKind.Behind, 2, true), (last.Kind, last.Car, last.Lapping));
        Assert.Equal(2, last.Gap, 1);
    }

    [Fact]
    public void TheLaneLossOfAStopPredictsWhereThePlayerWouldRejoin()
    {
        var pace = new PaceTracker(() => new PitLossStore(dir.File("pitloss.txt")));
        var tracker = Run(each: pace.Update);

        // #33's stop: 30 s in the lane, 10 s of it standing, over 0.05 of a 100 s lap.
        int gt3 = tracker.Roster.CarAt(0)!.ClassIndex;
        double loss = pace.GetPace(gt3, "GT3");
        // 15 s is the 30 s in the lane, less the 10 s standing, less the 5 s that 0.05 of a 100 s
        // lap takes at race pace.
        Assert.Equal(15, loss, 1);

        var cars = Enumerable.Range(1, 3).Select(c => new CarSample(c, 0, tracker.Roster.CarAt(c)!.ClassIndex == gt3,
            tracker.lapPos[c], tracker.GetEstLapTime(c), tracker.lapDone[c])).ToArray();
        // The lane runs from 0.40 to 0.45, where #33 entered and left it.
        var me = new PitInput(tracker.lapPos[0], tracker.GetEstLapTime(0), loss, 0.45, 2, true, EntryPct: 0.40);
        var outcome = RejoinCalculator.Rejoin(me, cars, new TrackMarker[4], out int markers);

        // Out of the lane 110 s from now: #12 20 s ahead, #33 20 s behind, #1 further on.
        Assert.Equal((2, 3, -1), (outcome.ClassPos, markers, outcome.Nearest));
        Assert.Equal(20, outcome.Ahead, 1);
        Assert.Equal(20, outcome.Behind, 1);
        Assert.Equal(0.45, outcome.RejoinPct, 3);
    }

    [Fact]
    public void WeatherAndWindAreReadFromAFrame()
    {
        var file = new IbtFile { Yaml = TelemetryTests.Yaml }
            .Var("SessionNum", VarType.Int).Var("Skies", VarType.Int).Var("Precipitation", VarType.Float)
            .Var("AirTemp", VarType.Float).Var("TrackTemp", VarType.Float).Var("RelativeHumidity", VarType.Float)
            .Var("TrackWetness", VarType.Int).Var("WeatherDeclaredWet", VarType.Bool)
            .Var("WindDir", VarType.Float).Var("WindVel", VarType.Float).Var("YawNorth", VarType.Float)
            .Row(("Skies", [3]), ("Precipitation", [0.4]), ("AirTemp", [18.46]), ("TrackTemp", [21.0]), ("RelativeHumidity", [0.9]),
                ("TrackWetness", [9]), ("WeatherDeclaredWet", [1]), ("WindDir", [Math.PI / 2]), ("WindVel", [5]), ("YawNorth", [Math.PI / 2]));
        using var source = PlaybackSource.Open(file.Write(dir.File("weather.ibt")));
        Assert.True(source.Update());

        var weather = new WeatherReader().Read(source, UnitSystem.Imperial);
        // Temperatures in tenths of °F; an out-of-range wetness reads as the count (unknown).
        Assert.Equal(new WeatherSnapshot(3, 40, 652, 698, 90, WeatherText.WetnessCount, true, "Moderate usage", RainTrend.Steady), weather);

        // Wind from the east on a car heading east: a headwind of 18 km/h.
        var wind = new WindTelemetryReader().Read(source);
        // 5 m/s is 18 km/h. Both angles of π/2 read as 90°.
        Assert.Equal(new WindReading(18, 0, 90, 90, 2, WindWord.Headwind), wind);
        Assert.Equal("18 km/h, E", WindFormatter.SpeedText(in wind));
    }
}
