using RaceOverlay.Telemetry;
using TwitchAuth;

namespace RaceOverlay.Tests;

/// <summary>The fuel projection the fuel widget and the info command show, over a recorded stint.</summary>
public sealed class FuelTests : IDisposable
{
    private const string Yaml = """
        ---
        WeekendInfo:
         TrackName: testring
         TrackLength: 5.00 km
        SessionInfo:
         Sessions:
         - SessionNum: 0
           SessionLaps: 20
           SessionTime: unlimited
           SessionType: Race
        DriverInfo:
         DriverCarIdx: 0
         DriverCarFuelKgPerLtr: 0.750
         DriverCarFuelMaxLtr: 60.000
         DriverCarMaxFuelPct: 1.000
         Drivers:
         - CarIdx: 0
           CarScreenName: Test GT3
        ...
        """;

    private readonly TempDir dir = new();
    public void Dispose() => dir.Dispose();

    [Fact]
    public void TheProjectionAveragesTheCleanLapsAndPlansTheStop()
    {
        // 60 s laps of 2.4 L from 40 L in a 20-lap race, a row every 2 s, ending half way round lap 9. Lap 3 takes
        // on 1 L half way round, lap 4 ends in the pit lane and lap 5 is driven down it on 1 L: none may count.
        var file = new IbtFile { Yaml = Yaml, TickRate = 1 }
            .Var("SessionTime", VarType.Double).Var("SessionNum", VarType.Int).Var("SessionState", VarType.Int)
            .Var("FuelLevel", VarType.Float).Var("LapCompleted", VarType.Int).Var("LapDistPct", VarType.Float)
            .Var("OnPitRoad", VarType.Bool).Var("PlayerTrackSurface", VarType.Int);
        double fuel = 40;
        // 30 rows a lap (60 s at 2 s a row). 9 laps plus 15 rows end half way round lap 9, after
        // 286 rows.
        for (int row = 0; row <= 30 * 9 + 15; row++)
        {
            int lap = row / 30;
            // One litre is taken on at the lap's midpoint.
            if (lap == 3 && row % 30 == 15)
                fuel += 1;
            file.Row(("SessionTime", [2 * row]), ("SessionState", [4]), ("FuelLevel", [fuel]), ("LapCompleted", [lap]),
                ("LapDistPct", [row % 30 / 30d]), ("OnPitRoad", [lap == 5 ? 1 : 0]), ("PlayerTrackSurface", [lap == 5 ? 2 : 3]));
            // The burn is subtracted after the row is written, so each row shows the level at its
            // own start: 2.4/30 L a row, or 1/30 L on lap 5.
            fuel -= lap == 5 ? 1.0 / 30 : 2.4 / 30;
        }
        using var source = PlaybackSource.Open(file.Write(dir.File("stint.ibt")));
        // Ten laps is more than the five clean ones, so all five go into the average.
        var calculator = new FuelCalculator(dir.File("fuel.txt")) { AverageLaps = 10 };
        while (source.Update())
            calculator.Update(source);

        var plan = Analysis.Project(calculator, default, false);
        Assert.Equal(5, calculator.CleanLaps); // laps 1, 2, 6, 7, 8
        Assert.Equal(240, plan.Average100);
        // 20 laps less the 9.5 done leaves 10.5, in hundredths.
        Assert.Equal(1050, plan.LapsInRace100);
        // 19.6 L left lasts 8.17 laps; 10.5 laps at 2.4 L and the 0.5 L margin need 6.1 L more, in one stop.
        Assert.Equal(817, plan.LapsRemain100);
        Assert.Equal(610, plan.Refuel100);
        Assert.Equal(1, plan.Stops);
        Assert.Equal(50, plan.FuelAtEnd100);
        // Stretching the fuel a lap further takes 2.14 L a lap, and then two whole laps of fuel.
        Assert.Equal(new global::App.Fuel.Projection.FuelForecast(480, 2440, 214, FuelPlan.Unset), plan.Plus1);
        Assert.Contains("average 2.4 over clean laps: 5", TelemetryFormatter.BuildTimingSummary(in plan, calculator.CleanLaps));
    }
}
