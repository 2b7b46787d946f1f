using System.Buffers.Binary;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Telemetry;

namespace RaceOverlay.Tests;

/// <summary>The tray app's start, where it runs without a window: the old folder's move, the demo's source, the wheel picture.</summary>
public sealed class TrayAppTests : IDisposable
{
    private readonly TempDir dir = new();
    public void Dispose() => dir.Dispose();

    [Fact]
    public void TheOldFolderMovesInAndAStuckSettingsFileMakesTheRunSaveNothing()
    {
        string old = dir.File("RaceOverlay"), now = dir.File("TrofeoOverlays");
        string Old(string name) => Path.Combine(old, name);
        string Now(string name) => Path.Combine(now, name);
        Directory.CreateDirectory(Old("profiles"));
        Directory.CreateDirectory(now);
        File.WriteAllText(Old("settings.json"), """{"theme":"Light"}""");
        File.WriteAllText(Old(Path.Combine("profiles", "race.json")), "{}");
        File.WriteAllText(Old("paints.json"), "old");
        File.WriteAllText(Now("paints.json"), "new"); // already in the new folder: the old one keeps its copy
        var log = new Log(now);

        TrayApp.MoveOldData(old, now, log);
        Assert.False(TrayApp.SettingsStuck(old, now));
        using (var moved = new SettingsStore(now, log, false))
            Assert.Equal("Light", moved.Current.Theme);
        Assert.True(File.Exists(Now(Path.Combine("profiles", "race.json"))));
        // A file already in the new folder wins, and the old folder keeps its own copy.
        Assert.Equal(("new", "old"), (File.ReadAllText(Now("paints.json")), File.ReadAllText(Old("paints.json"))));

        // The settings file left behind in the old folder (the old app held it): this run starts from the defaults, saves nothing.
        File.Move(Now("settings.json"), Old("settings.json"));
        // A settings.json left in the old folder is what makes the settings stuck.
        Assert.True(TrayApp.SettingsStuck(old, now));
        using (var stuck = new SettingsStore(now, log, TrayApp.SettingsStuck(old, now)))
        {
            Assert.NotNull(stuck.LoadProblem);
            stuck.Update(s => s with { Theme = "Dark" });
        }
        Assert.False(File.Exists(Now("settings.json")));
    }

    [Fact]
    public void TheDemoStartsAFreshRaceWhenItsRaceEnds()
    {
        var clock = new EngineTests.StepClock();
        using var demo = new DemoSource(clock);
        Assert.True(demo.Update());
        // One clock jump past the race length plus 60 s; the loop then updates until
        // SessionVersion moves off 1.
        clock.Ticks += TimeSpan.FromSeconds(SimulatedRace.RaceLength + 60).Ticks; // the whole race at once, to its end
        while (demo.SessionVersion == 1) Assert.True(demo.Update());
        Assert.Equal((SourceState.Connected, 2), (demo.State, demo.LayoutVersion));
        Assert.True(demo.Frame.Tick < SimulatedRace.DemoInputHz); // the new race is at its start
        // Disposed inside the using, so Dispose must also bear the second call at the end of the
        // test.
        demo.Dispose();
        Assert.Equal(SourceState.Ended, demo.State);
        Assert.False(demo.Update());
    }

    [Fact]
    public void AnImportedWheelPictureIsScaledDownUnderAFreshNameAndReplacesTheLastOne()
    {
        // Only the signature and the IHDR size fields; the import reads the picture's size from
        // these 24 bytes.
        static byte[] Png(int width, int height) // the signature and the IHDR chunk's size, as a decoder reads them first
        {
            var head = new byte[24];
            new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(head, 0);
            BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(16), width);
            BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(20), height);
            return head;
        }
        File.WriteAllBytes(dir.File("wheel.png"), Png(2048, 1024));
        // The name is "custom-" and the time down to milliseconds, as in 18:00:00.005 → 180000005.
        var first = WheelPicture.Import(dir.File("wheel.png"), dir.Path, new DateTime(2025, 6, 1, 18, 0, 0, 5));
        Assert.Equal("custom-20250601180000005.png", first);
        var second = WheelPicture.Import(dir.File("wheel.png"), dir.Path, new DateTime(2025, 6, 1, 18, 0, 1));

        // The second import removes the first, so one picture is left.
        Assert.Equal([second], Directory.GetFiles(Path.Combine(dir.Path, WheelPicture.Folder)).Select(Path.GetFileName));
        var kept = File.ReadAllBytes(WheelPicture.Usable(dir.Path, second, new Log(dir.Path))!);
        // 2048×1024 comes out 512×256, a quarter each way with the 2:1 shape kept.
        Assert.Equal((512, 256), (BinaryPrimitives.ReadInt32BigEndian(kept.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(kept.AsSpan(20))));

        File.WriteAllText(dir.File("notes.txt"), "not a picture");
        // A file that is not a picture throws and leaves the last picture in place.
        Assert.Throws<InvalidDataException>(() => WheelPicture.Import(dir.File("notes.txt"), dir.Path, DateTime.Now));
        Assert.Equal([second], Directory.GetFiles(Path.Combine(dir.Path, WheelPicture.Folder)).Select(Path.GetFileName));
    }
}
