/*
 * Drives the command line through Cli.Run with its output and error text captured, and checks the
 * exit codes and printed lines of the info, record and diag commands and of malformed input.
 * Recordings are written fresh into a per-test temp folder. The record test passes one stepping
 * clock to both the playback source and the command, so the recorded length depends on clock reads
 * rather than wall time. The diag test sets a process-wide data-folder variable and talks to the
 * shared stub services as a chat viewer.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using RaceOverlay.Telemetry;

namespace RaceOverlay.Tests;

/// <summary>The command line through its own seam, Cli.Run, as Main calls it once the checks have passed.</summary>
[Collection(StubServicesCollection.Name)]
public sealed class CliTests(StubServicesFixture stub) : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so every test gets an
    /// empty folder of its own.
    /// </summary>
    private readonly TempDir dir = new();
    public void Dispose() => dir.Dispose();

    /// <summary>
    /// Returns the exit code with everything written to the two writers; live and clock stay null
    /// unless a test supplies a source or time to record from.
    /// </summary>
    private static (int Code, string Output, string Error) Run(string[] args, ITelemetrySource? live = null, TimeProvider? clock = null)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        int code = Cli.Run(args, output, error, default, live, clock);
        return (code, output.ToString(), error.ToString());
    }

    // The two-class race with the player's car named and the weather of a warm, cloudy day.
    private string Race(string name) => RaceTests.Write(dir.File(name), 120,
        RaceTests.Yaml.Replace("   UserName: Ana Lima", "   UserName: Ana Lima\n   CarScreenName: Ferrari 296 GT3"),
        ("Skies", VarType.Int, 2), ("AirTemp", VarType.Float, 24.5), ("TrackTemp", VarType.Float, 38));

    /// <summary>A clock that moves 10 ms each time it is read.</summary>
    private sealed class StepClock : TimeProvider
    {
        /// <summary>
        /// Starts at zero, and Interlocked.Add returns the sum, so the first read already gives 10
        /// ms.
        /// </summary>
        private long ticks;
        /// <summary>
        /// One timestamp unit is one TimeSpan tick, so each read moves the clock 100,000 units.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Interlocked.Add(ref ticks, TimeSpan.TicksPerMillisecond * 10);
    }

    [Fact]
    public void InfoSummarisesARecording()
    {
        var (code, output, _) = Run(["info", Race("race.ibt")]);

        Assert.Equal(0, code);
        Assert.Contains("track:   Test Ring / —, 5.00 km", output);
        Assert.Contains("car:     Ferrari 296 GT3", output);
        Assert.Contains("session: Race #0, 4 drivers, 3 sectors", output);
        Assert.Contains("frames:  121 @ 60 Hz, 120.0 s", output);
        Assert.Contains("weather: mostly cloudy, rain —%, air 24.5°C, track 38.0°C", output);
        // The laps left of a timed race come from the race tracker.
        Assert.Contains("fuel:    level 96.4, laps in race 17.5", output);
        Assert.Contains("standings: Race, 28:00 left", output);
        Assert.Contains("GT3: 3 cars", output);
        // Spaces of any width between the position, car number, shortened name and the +5.0 gap.
        Assert.Matches(@"P2 +#7 +A\. Lima +\+5\.0", output);
    }

    [Fact]
    public void RecordWritesWhatTheLiveSourceSendsForTheSecondsAsked()
    {
        var recording = dir.File("live.idbin");
        var clock = new StepClock();
        // RealTime pace plays the recording against this clock, and the command stops after one
        // second on the same clock.
        var (code, output, _) = Run(["record", recording, "--seconds", "1"], PlaybackSource.Open(Race("race.ibt"), Pace.RealTime, clock), clock);

        Assert.Equal(0, code);
        // The row count the command reports must match the frame count info later reads back from
        // the file.
        var rows = Regex.Match(output, @"recorded (\d+) rows").Groups[1].Value;
        var (_, info, _) = Run(["info", recording]);
        Assert.Contains("car:     Ferrari 296 GT3", info);
        // A second of the 60 Hz source, 60 of its rows (a session second each), not the whole two minutes of it.
        var frames = Regex.Match(info, @"frames:  (\d+) @ 60 Hz, ([\d.]+) s");
        Assert.Equal(rows, frames.Groups[1].Value);
        // Sixty rows at a session second each span about 60 s; the range leaves a few rows of
        // slack.
        Assert.InRange(double.Parse(frames.Groups[2].Value, CultureInfo.InvariantCulture), 57, 63);
    }

    [Fact]
    public void RecordRefusesAFileThatIsThere()
    {
        var existing = Race("race.ibt");
        var before = File.ReadAllBytes(existing);
        var (code, _, error) = Run(["record", existing], PlaybackSource.Open(Race("other.ibt")));

        Assert.Equal(1, code);
        Assert.StartsWith("error: refusing to overwrite", error);
        // The existing file keeps every byte it had.
        Assert.Equal(before, File.ReadAllBytes(existing));
    }

    [Fact]
    public void ABadLineGetsTheUsageAndABadFileAnError()
    {
        // The empty line, zero seconds, scale 9 and a channel with spaces and a '!' all fail
        // parsing, so each gets exit code 2 and the usage.
        foreach (var line in (string[][])[[], ["record", "a.idbin", "--seconds", "0"], ["render", "out", "--scale", "9"], ["diag", "not a channel!"]])
        {
            var (code, _, error) = Run(line);
            Assert.Equal(2, code);
            Assert.StartsWith("usage: RaceOverlay info", error);
        }

        // Three hundred bytes of 7 are not a valid recording: parsing fails, giving exit code 1
        // and an error rather than the usage.
        File.WriteAllBytes(dir.File("broken.ibt"), [.. Enumerable.Repeat((byte)7, 300)]);
        var (badCode, _, badError) = Run(["info", dir.File("broken.ibt")]);
        Assert.Equal(1, badCode);
        Assert.StartsWith("error: ", badError);
    }

    [Fact]
    public async Task DiagPrintsTheChatItHears()
    {
        // The data folder holds the Twitch sign-in the capture would use.
        Environment.SetEnvironmentVariable("RACEOVERLAY_DATA_DIR", dir.Path);
        try
        {
            (await stub.Http.PutAsJsonAsync("/stub/twitch/channels/cli_racer", new { })).EnsureSuccessStatusCode();
            // Runs on a worker thread for three seconds while this thread plays the viewer.
            var diag = Task.Run(() => Run(["diag", "cli_racer", "--seconds", "3"]));
            var address = new Uri(stub.Host.Chat);
            using var viewer = new TcpClient();
            await viewer.ConnectAsync(address.Host, address.Port);
            async Task Say(string line) => await viewer.GetStream().WriteAsync(System.Text.Encoding.UTF8.GetBytes(line + "\r\n"));
            // Any token is accepted; these lines sign the viewer in and join the channel the
            // capture listens on.
            await Say("PASS oauth:anything");
            await Say("NICK alice");
            await Say("JOIN #cli_racer");
            // Said until the capture ends, as it joins in its own time.
            while (!diag.IsCompleted)
            {
                await Say("PRIVMSG #cli_racer :hello");
                await Task.Delay(100);
            }
            var (code, output, _) = await diag;

            Assert.Equal(0, code);
            Assert.Contains("twitch sign-in: none", output);
            Assert.Matches(@"chat lines: [1-9]\d*, removed: 0", output);
            Assert.Contains("first: alice: hello", output);
        }
        finally
        {
            // The variable is process-wide, so it is cleared even when an assertion fails.
            Environment.SetEnvironmentVariable("RACEOVERLAY_DATA_DIR", null);
        }
    }
}
