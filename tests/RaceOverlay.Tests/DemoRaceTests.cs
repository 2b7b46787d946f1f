using LapTiming;
using RaceOverlay.Race;
using TwitchAuth;

namespace RaceOverlay.Tests;

/// <summary>The demo race that <c>demo</c>, the settings preview and <c>render</c> run on.</summary>
public sealed class DemoRaceTests
{
    [Fact]
    public void TheDemoRaceFeedsTheRaceTrackerAndTheFuelCalculator()
    {
        // Five minutes from a rolling grid just short of the line: the GTP cars lap in about 89 s, the GT3 cars in about 101 s.
        using var race = new SimulatedRace(length: 300);
        var tracker = new RaceTracker();
        var fuel = new FuelCalculator(Path.Combine(Path.GetTempPath(), "no-such-fuel-store.txt"));
        var laps = new List<int>();
        while (race.Update())
        {
            tracker.Update(race);
            fuel.Update(race);
            // Adding each new lap count once is what lets the assert below catch a skipped or
            // repeated lap.
            if (laps.Count == 0 || laps[^1] != tracker.lapCount[SimulatedRace.PlayerCarIdx])
                laps.Add(tracker.lapCount[SimulatedRace.PlayerCarIdx]);
        }

        Assert.Equal("Trofeo Ring", race.Session.TrackDisplayName);
        Assert.Equal(SimulatedRace.PlayerCarIdx, tracker.PlayerIdx);
        Assert.Equal(["GTP:8", "GT3:20"], tracker.Roster.Classes.Select(c => c.ClassName + ":" + c.CarIndices.Length));
        Assert.Equal([0, 1, 2, 3], laps);
        Assert.All(Enumerable.Range(0, SimulatedRace.GtpCars), car => Assert.True(tracker.lapCount[car] >= 3));
        // The player's fuel, read under iRacing's names: 2.9 L a lap from a 100 L tank.
        Assert.Equal(290, Analysis.Project(fuel, default, false).Average100);
        Assert.Equal(100, fuel.UsableTank);
    }
}
