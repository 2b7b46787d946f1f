using System.Globalization;
using System.Text;
using App.Fuel.Projection;
using LapTiming;
using RaceOverlay.App;
using RaceOverlay.Race;
using TwitchAuth;

namespace RaceOverlay.Tests;

/// <summary>The reference lap: a Garage 61 lap imported for the session's car and track, and its brake cues.</summary>
public sealed class ReferenceTests : IDisposable
{
    private readonly TempDir dir = new();
    public void Dispose() => dir.Dispose();

    /// <summary>Records the cues and where the car was, as the cue export's recorder does.</summary>
    private sealed class CueRecorder : ICuePlayer
    {
        /// <summary>
        /// Each cue is paired with the lap fraction the car was at when the cue played.
        /// </summary>
        public readonly List<(Cue Cue, float LapDist)> Cues = [];
        public float At;
        public void Play(Cue cue) => Cues.Add((cue, At));
        public double Volume { set { } }
        public void Sounds(string beep, string brake) { }
    }

    /// <summary>A 100 s lap of the 4 km demo track at 60 rows a second, braking from 50 % to 55 % of the lap.</summary>
    private string Garage61Csv(string name, string header = "Speed,LapDistPct,Brake,Throttle,Clutch,ABSActive")
    {
        var csv = new StringBuilder(header + "\n");
        // 6000 rows make one lap. The 30 extra rows wrap into the next lap, at fractions 0 to
        // 0.005.
        for (int row = 0; row < 6030; row++)
        {
            double pct = row / 6000d % 1;
            bool braking = pct is >= 0.5 and < 0.55;
            // Invariant culture keeps the decimal point whatever the machine's locale; "R" writes
            // the fraction exactly.
            csv.Append(string.Create(CultureInfo.InvariantCulture, $"40,{pct:R},{(braking ? 1 : 0)},{(braking ? 0 : 1)},1,false\n"));
        }
        File.WriteAllText(dir.File(name), csv.ToString());
        return dir.File(name);
    }

    [Fact]
    public void AnImportedLapIsTheReferenceAndItsBrakeCuesPlayBeforeTheZone()
    {
        using var race = new SimulatedRace();
        race.Update();
        var visibility = new WidgetVisibility();
        visibility.Update(race);
        var player = new CueRecorder();
        var tracker = new ReferenceTracker(dir.Path, visibility, player);
        tracker.Update(race, true, false);

        var result = LapFileImporter.ImportGarage61Lap(
            Garage61Csv("Garage 61 - Ana Lima - Porsche 911 GT3 R - Trofeo Ring - 1.40.120 - 7.csv"), tracker.Status, dir.Path);
        Assert.True(result.Ok, result.Message);
        Assert.Contains("Ana Lima", result.Message);
        tracker.ApplyOptions(new ReferenceOptions { Lap = ReferenceOptions.Garage61, Cues = true, InRaces = true, Garage61Stamp = result.Stamp });
        tracker.Update(race, true, false);
        Assert.Equal(100.12f, tracker.Status.Garage61);
        Assert.Equal(1, tracker.Status.BrakePoints);

        // Two beeps in the second before the brakes go on at 50 s, then the brake tone, each 50 ms early at 40 m/s
        // for the sound's delay.
        for (int i = 0; i < 1000; i++)
        {
            player.At = 0.4f + i * 0.0002f;
            tracker.UpdateCues(race, new InputFrame(0, 1, 0, 0, 0, 1, 3, false, false, 40, player.At));
        }
        Assert.Equal([Cue.Beep, Cue.Beep, Cue.Brake], player.Cues.Select(c => c.Cue));
        Assert.InRange(player.Cues[0].LapDist, 0.489f, 0.4899f);
        Assert.InRange(player.Cues[1].LapDist, 0.494f, 0.4949f);
        Assert.InRange(player.Cues[2].LapDist, 0.499f, 0.4999f);

        Assert.True(LapFileImporter.DeleteReference(tracker.Status, dir.Path));
    }

    [Fact]
    public void ACsvWithoutTheInputsIsRefused()
    {
        // A session key and track length are set, so the only reason to refuse is the header.
        var status = ReferenceStatus.None with { InSession = true, Key = "car @ track", TrackMetres = 4000 };
        // This header has no Throttle and no ABSActive column.
        var result = LapFileImporter.ImportGarage61Lap(Garage61Csv("lap.csv", "Speed,LapDistPct,Brake,Clutch"), status, dir.Path);
        Assert.False(result.Ok);
        Assert.Equal(Resources.R.IngestNoHeader, result.Message);
        // A refused import leaves no folder behind.
        Assert.False(Directory.Exists(LapFileImporter.BuildFolderPath(dir.Path)));
    }
}
