/*
 * Writes a small iRacing-style .ibt telemetry file and checks that it reads back: the header's
 * tick rate, the variable list, the session YAML turned into typed session info, and the rows. The
 * IbtFile builder (YAML, variable declarations, then rows) writes the file into a temporary
 * folder. PlaybackSource.Open gives an IbtSource for such a file and a RecordingSource for a file
 * the Recorder wrote, and Rows reads either through ITelemetrySource. Other tests damage the files
 * and check each reader's error, and build the weather model from a frame plus session.
 */
using RaceOverlay.Telemetry;

namespace RaceOverlay.Tests;

public sealed class TelemetryTests : IDisposable
{
    /// <summary>
    /// Session YAML shared by the tests here; internal, so other test classes in the assembly can
    /// use it as well.
    /// </summary>
    internal const string Yaml = """
        ---
        WeekendInfo:
         TrackName: spa up
         TrackDisplayName: Circuit de Spa-Francorchamps
         TrackConfigName: Grand Prix Pits
         TrackLength: 6.93 km
         TrackID: 163
         TeamRacing: 0
         WeekendOptions:
          IncidentLimit: 17
        SessionInfo:
         Sessions:
         - SessionNum: 0
           SessionLaps: unlimited
           SessionTime: 3600.0000 sec
           SessionType: Race
           SessionName: RACE
           SessionTrackRubberState: moderate usage
           ResultsPositions:
           - Position: 1
             ClassPosition: 0
             CarIdx: 1
             Lap: 3
             FastestTime: 138.5000
             LastTime: 139.2500
             LapsComplete: 3
             ReasonOutId: 0
        QualifyResultsInfo:
         Results:
         - Position: 0
           ClassPosition: 0
           CarIdx: 1
        SplitTimeInfo:
         Sectors:
         - SectorNum: 0
           SectorStartPct: 0.000000
         - SectorNum: 1
           SectorStartPct: 0.450000
        DriverInfo:
         DriverCarIdx: 0
         PaceCarIdx: 2
         DriverTires:
         - TireIndex: 0
           TireCompoundType: "Hard"
         - TireIndex: 1
           TireCompoundType: "Wet"
         Drivers:
         - CarIdx: 0
           UserName: Ana Lima
           TeamName: Lima Racing
           CarNumber: "7"
           CarScreenName: Porsche 911 GT3 R
           CarScreenNameShort: 911 GT3 R
           CarClassID: 4
           CarClassShortName: GT3
           CarClassColor: 0xffda59
           CarClassEstLapTime: 137.9000
           IRating: 2140
           LicString: A 3.20
           LicColor: 0x0153db
           FlairName: Brazil
           CarIsPaceCar: 0
           IsSpectator: 0
         - CarIdx: 1
           UserName: Ben Ward
           CarNumber: "12"
           CarClassID: 4
           IRating: 3010
           CarIsPaceCar: 0
           IsSpectator: 0
         - CarIdx: 2
           UserName: Pace Car
           CarIsPaceCar: 1
           IsSpectator: 0
        ...
        """;

    private readonly TempDir dir = new();
    public void Dispose() => dir.Dispose();

    /// <summary>
    /// Two rows at 60 ticks a second; only the second sets OnPitRoad, so the first reads it as
    /// false. CarIdxLap holds three cars, and car 1 goes from lap 2 to lap 3.
    /// </summary>
    private static IbtFile Session() => new IbtFile { Yaml = Yaml, TickRate = 60 }
        .Var("SessionTime", VarType.Double, unit: "s")
        .Var("Speed", VarType.Float, unit: "m/s")
        .Var("Gear", VarType.Int)
        .Var("OnPitRoad", VarType.Bool)
        .Var("CarIdxLap", VarType.Int, 3)
        .Row(("SessionTime", [10.0]), ("Speed", [50.5]), ("Gear", [3]), ("CarIdxLap", [1, 2, 0]))
        .Row(("SessionTime", [10.5]), ("Speed", [51.0]), ("Gear", [4]), ("OnPitRoad", [1]), ("CarIdxLap", [1, 3, 0]));

    /// <summary>Reads the whole source; each row as (session time, speed, gear, pit road, car 1's lap).</summary>
    private static List<(double, float, int, bool, int)> Rows(ITelemetrySource source)
    {
        // Update returns false once the source runs out of rows, which ends the loop.
        var rows = new List<(double, float, int, bool, int)>();
        while (source.Update())
        {
            var f = source.Frame;
            // Each variable is found by name and the last one is read at array index 1, which is
            // car 1's lap.
            rows.Add((f.GetDouble(f.Vars.Find("SessionTime")!), f.GetFloat(f.Vars.Find("Speed")!),
                f.GetInt(f.Vars.Find("Gear")!), f.GetBool(f.Vars.Find("OnPitRoad")!), f.GetInt(f.Vars.Find("CarIdxLap")!, 1)));
        }
        return rows;
    }

    [Fact]
    public void AnIbtFileReadsBackWithItsHeaderVarsSessionAndRows()
    {
        // Opening the written .ibt yields an IbtSource, as the next assertion checks.
        using var source = PlaybackSource.Open(Session().Write(dir.File("spa.ibt")));

        Assert.IsType<IbtSource>(source);
        Assert.Equal(60, source.TickRate);
        // Variables come back in the order they were declared.
        Assert.Equal(new[] { "SessionTime", "Speed", "Gear", "OnPitRoad", "CarIdxLap" }, source.Frame.Vars.Vars.Select(v => v.Name));
        Assert.Equal("m/s", source.Frame.Vars.Find("Speed")!.Unit);

        var s = source.Session!;
        // The display name is the one surfaced; the short TrackName in the YAML is not part of
        // this check.
        Assert.Equal(("Circuit de Spa-Francorchamps", "Grand Prix Pits", "6.93 km", 163), (s.TrackDisplayName, s.TrackConfigName, s.TrackLength, s.TrackId));
        // IncidentLimit is read from WeekendOptions, nested under WeekendInfo.
        Assert.Equal((0, 2, 17), (s.DriverCarIdx, s.PaceCarIdx, s.IncidentLimit));
        var race = Assert.Single(s.Sessions);
        Assert.Equal(("Race", "RACE", "moderate usage"), (race.SessionType, race.SessionName, race.SessionTrackRubberState));
        Assert.Equal(new ResultEntry(1, 138.5, 139.25, 1, 3, 1, 0), Assert.Single(race.Results!));
        Assert.Equal(new[] { "Ana Lima", "Ben Ward", "Pace Car" }, s.Drivers.Select(d => d.UserName));
        var ana = s.Drivers[0];
        // CarClassColor is parsed from its 0x hex text into the integer 0xffda59.
        Assert.Equal(("7", "GT3", 0xffda59, 137.9, "Brazil", false), (ana.CarNumber, ana.CarClassShortName, ana.CarClassColor, ana.CarClassEstLapTime, ana.FlairName, ana.IsPaceCar));
        Assert.True(s.Drivers[2].IsPaceCar);
        Assert.Equal(new[] { new TireEntry(0, "Hard"), new TireEntry(1, "Wet") }, s.Tires);
        Assert.Equal(new[] { new SectorEntry(0, 0), new SectorEntry(1, 0.45) }, s.Sectors);
        // The single qualifying result (Position 0, CarIdx 1) becomes GridEntry(1, 1).
        Assert.Equal(new GridEntry(1, 1), Assert.Single(s.Grid));

        // Car 1's lap reads 2, then 3, as set in the two rows.
        Assert.Equal([(10.0, 50.5f, 3, false, 2), (10.5, 51f, 4, true, 3)], Rows(source));
        // After the last row, the source reports Ended.
        Assert.Equal(SourceState.Ended, source.State);
    }

    [Fact]
    public void TheRecorderWritesWhatASourceGivesAndTheRecordingReadsItBack()
    {
        string path = dir.File("spa.idbin");
        // The using blocks close both the source and the recorder before the recording is opened
        // again below.
        using (var ibt = new IbtSource(Session().Write(dir.File("spa.ibt"))))
        using (var recorder = new Recorder(path))
        {
            // One Record call per row read gives a recording of the same two rows.
            while (ibt.Update())
                recorder.Record(ibt, newRow: true);
            Assert.Equal(2, recorder.Rows);
        }

        using var source = PlaybackSource.Open(path);
        Assert.IsType<RecordingSource>(source);
        Assert.Equal([(10.0, 50.5f, 3, false, 2), (10.5, 51f, 4, true, 3)], Rows(source));
        // The recording keeps the tick rate, and its layout version reads 1.
        Assert.Equal((60, 1), (source.TickRate, source.LayoutVersion));
        Assert.Equal("Circuit de Spa-Francorchamps", source.Session!.TrackDisplayName);
        // A complete recording leaves no error behind.
        Assert.Null(source.LastError);
    }

    [Fact]
    public void TruncatedAndForeignFilesFailWithTheirOwnError()
    {
        string ibt = Session().Write(dir.File("spa.ibt"));
        // Keeps only the first 100 bytes, too few for the header.
        File.WriteAllBytes(dir.File("short.ibt"), File.ReadAllBytes(ibt)[..100]);
        Assert.Equal(Localization.Labels.FileTruncatedHeader,
            Assert.Throws<InvalidDataException>(() => PlaybackSource.Open(dir.File("short.ibt"))).Message);

        // Opening an .ibt file as a recording is refused with its own message.
        Assert.Equal(Localization.Labels.NotARecording,
            Assert.Throws<InvalidDataException>(() => new RecordingSource(ibt)).Message);

        // A file cut inside its last row stops at the rows before it, saying why.
        byte[] whole = File.ReadAllBytes(ibt);
        // Zeroes four bytes at offset 140, then drops the last 5 bytes, so the second row is
        // incomplete and only the first reads.
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(whole.AsSpan(140), 0);
        File.WriteAllBytes(dir.File("cut.ibt"), whole[..^5]);
        using (var cut = PlaybackSource.Open(dir.File("cut.ibt")))
            Assert.Single(Rows(cut));

        string idbin = dir.File("spa.idbin");
        using (var source = new IbtSource(ibt))
        using (var recorder = new Recorder(idbin))
            while (source.Update())
                recorder.Record(source, newRow: true);
        // The first 8 bytes of a recording are read as they are; the gzip stream starts after
        // them.
        byte[] zipped = File.ReadAllBytes(idbin);
        using var gz = new System.IO.Compression.GZipStream(new MemoryStream(zipped[8..]), System.IO.Compression.CompressionMode.Decompress);
        var chunks = new MemoryStream();
        gz.CopyTo(chunks);
        using (var file = File.Create(dir.File("cut.idbin")))
        {
            // The new file keeps the original 8 leading bytes and a valid gzip stream whose
            // content ends 3 bytes short, inside the last row.
            file.Write(zipped[..8]);
            using var write = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionLevel.Fastest);
            write.Write(chunks.ToArray()[..^3]);
        }
        using var cutRecording = PlaybackSource.Open(dir.File("cut.idbin"));
        // Reading stops after the one whole row and reports the cut-off in LastError rather than
        // throwing.
        Assert.Single(Rows(cutRecording));
        Assert.Equal(Localization.Labels.RecordingCutOff, cutRecording.LastError);
    }

    [Fact]
    public void WeatherValuesComeOutOfAFrame()
    {
        // SessionNum is declared but never set in the row; the expected model carries the first
        // session's rubber state.
        var file = new IbtFile { Yaml = Yaml }
            .Var("SessionNum", VarType.Int).Var("Skies", VarType.Int).Var("Precipitation", VarType.Float)
            .Var("AirTemp", VarType.Float).Var("TrackTemp", VarType.Float).Var("RelativeHumidity", VarType.Float)
            .Var("TrackWetness", VarType.Int).Var("WeatherDeclaredWet", VarType.Bool)
            .Row(("Skies", [1]), ("Precipitation", [0.25]), ("AirTemp", [18.5]), ("TrackTemp", [27]),
                ("RelativeHumidity", [0.6]), ("TrackWetness", [4]), ("WeatherDeclaredWet", [1]));
        using var source = PlaybackSource.Open(file.Write(dir.File("wet.ibt")));
        Assert.True(source.Update());

        // Combines the frame's weather values with the session info.
        var weather = WeatherModel.From(source.Frame, source.Session!);

        // Precipitation 0.25 comes out as 25 and humidity 0.6 as 60; humidity is rounded before
        // comparing because 0.6 stored as a float does not scale to exactly 60. Skies 1 and
        // TrackWetness 4 come out as the words shown.
        Assert.Equal(new WeatherModel("partly cloudy", 25, 18.5, 27, 60, "lightly wet", true, "moderate usage"),
            weather with { HumidityPct = Math.Round(weather.HumidityPct!.Value) });
    }
}
