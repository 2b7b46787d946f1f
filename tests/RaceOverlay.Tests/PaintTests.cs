/*
 * Checks the paint downloader end to end. Paints are uploaded to the stub server over HTTP, then a
 * recorded session is played through PaintFeedSource, and the downloader fetches that session's
 * paints into a temporary paint folder. Counting wraps the real HttpPaintServer and tallies list
 * and download calls, which shows that a second session lists the paints again but fetches nothing
 * already on disk. PaintState keeps its records in a JSON file and is given a check for whether a
 * path relative to the root exists. Until polls a condition because the downloads complete
 * asynchronously.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using RaceOverlay.App;
using RaceOverlay.Paints;
using RaceOverlay.Telemetry;

namespace RaceOverlay.Tests;

[Collection(StubServicesCollection.Name)]
public sealed class PaintTests(StubServicesFixture stub) : IDisposable
{
    /// <summary>
    /// Users 501 and 502 drive the same car, and car 2 is flagged as the pace car; only 501's and
    /// 502's paints end up on disk.
    /// </summary>
    private const string Yaml = """
        ---
        WeekendInfo:
         SeriesID: 228
         SubSessionID: 70000001
         TeamRacing: 0
         WeekendOptions:
          TimeOfDay: 2:00 pm
        DriverInfo:
         DriverCarIdx: 0
         DriverUserID: 501
         Drivers:
         - CarIdx: 0
           UserID: 501
           CarPath: porsche992rgt3
           CarNumber: "7"
           CarIsPaceCar: 0
         - CarIdx: 1
           UserID: 502
           CarPath: porsche992rgt3
           CarNumber: "12"
           CarIsPaceCar: 0
         - CarIdx: 2
           UserID: -1
           CarPath: safety pcporsche911cup
           CarIsPaceCar: 1
        ...
        """;

    private readonly TempDir dir = new();
    public void Dispose() => dir.Dispose();

    // Counts what the downloader asks of the real HTTP client.
    private sealed class Counting(IPaintServer inner) : IPaintServer
    {
        /// <summary>
        /// The counters are raised with Interlocked because the calls can arrive from more than one
        /// thread.
        /// </summary>
        public int Lists, Downloads;
        public Task<List<PaintFile>> ListAsync(IEnumerable<KeyValuePair<string, string>> form, CancellationToken token)
        {
            Interlocked.Increment(ref Lists);
            return inner.ListAsync(form, token);
        }
        public Task DownloadAsync(Uri url, Stream target, CancellationToken token)
        {
            Interlocked.Increment(ref Downloads);
            return inner.DownloadAsync(url, target, token);
        }
    }

    /// <summary>
    /// Stores a zero-filled file of the given size for the user and paint type; the helmet is
    /// uploaded with an empty car because it isn't kept per car.
    /// </summary>
    private async Task Upload(long user, string type, string car, int size) =>
        (await stub.Http.PutAsync($"/stub/paints/{user}/{type}?car={car}", new ByteArrayContent(new byte[size]))).EnsureSuccessStatusCode();

    /// <summary>
    /// Polls every 20 ms and fails the test after 20 s, so a stuck download can't hang the run.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task ASessionsPaintsAreDownloadedOnceAndOnlyThisAppsLeftoversAreCleaned()
    {
        await Upload(501, "car", "porsche992rgt3", 3000);
        await Upload(501, "car_spec", "porsche992rgt3", 700);
        await Upload(501, "helmet", "", 500);
        await Upload(502, "car", "porsche992rgt3", 2000);
        // User 503 isn't in the session YAML, so this paint must never be fetched.
        await Upload(503, "car", "porsche992rgt3", 1000); // not in this session
        var root = dir.File("paint");
        var car = Path.Combine(root, "porsche992rgt3");
        Directory.CreateDirectory(car);
        // A part file with the downloader's own suffix, which cleanup must remove; car_9.tga has
        // no such suffix and must survive.
        File.WriteAllText(Path.Combine(car, "car_502.tga.trofeo-download"), "a part file left by a crash");
        File.WriteAllText(Path.Combine(car, "car_9.tga"), "a paint of the user's");

        // Two rows are enough: the first Update starts the session, and running out of rows ends
        // it.
        var recording = new IbtFile { Yaml = Yaml }.Var("SessionTime", VarType.Double)
            .Row(("SessionTime", [1.0])).Row(("SessionTime", [2.0])).Write(dir.File("race.ibt"));
        var server = new Counting(new HttpPaintServer());
        var reloaded = new ConcurrentBag<int>();
        // The reload callback collects the car indexes it is given, and they are later expected to
        // be 0 and 1.
        using var paints = new PaintDownloader(server, root,
            new PaintState(dir.File("paints.json"), rel => File.Exists(Path.Combine(root, rel)), _ => { }),
            reloaded.Add, () => false, _ => { });
        paints.Start();

        // A session starts, its paints come, it ends.
        async Task Session()
        {
            using var source = new PaintFeedSource(PlaybackSource.Open(recording), paints);
            source.Update();
            // Done with a count of 2 means the paints of both drivers with uploads are ready.
            await Until(() => paints.Status == new PaintStatus(PaintKind.Done, 2));
            while (source.Update()) { }
            // Playing the remaining rows ends the session, and the downloader then returns to
            // Waiting.
            await Until(() => paints.Status.Kind == PaintKind.Waiting);
        }

        await Session();
        // One list call and four downloads: the three files of user 501 and the car of user 502.
        Assert.Equal((1, 4), (server.Lists, server.Downloads));
        // The spec map is stored with a .mip name, the leftover part file is gone, and the user's
        // car_9.tga is untouched.
        Assert.Equal(
            ["helmet_501.tga", "porsche992rgt3/car_501.tga", "porsche992rgt3/car_502.tga", "porsche992rgt3/car_9.tga", "porsche992rgt3/car_spec_501.mip"],
            Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).Order(StringComparer.Ordinal));
        // The stored file has the full 3000 bytes that were uploaded.
        Assert.Equal(3000, new FileInfo(Path.Combine(car, "car_501.tga")).Length);
        Assert.Equal([0, 1], reloaded.Order());

        await Session(); // the next session with the same cars asks again and fetches nothing
        // List calls rise to 2 while downloads stay at 4, because every file is already present.
        Assert.Equal((2, 4), (server.Lists, server.Downloads));
    }
}
