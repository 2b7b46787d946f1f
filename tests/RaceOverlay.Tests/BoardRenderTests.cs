using System.Runtime.CompilerServices;
using LapTiming;
using PedalOverlay;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using RaceOverlay.Telemetry;
using TwitchAuth;
using Vortice.Direct2D1;
using OverlayLayout = PedalOverlay.OverlayLayout;

namespace RaceOverlay.Tests;

/// <summary>
/// The boards' states built from a recorded race and the sizes their renderers measure (through the renderer
/// stand-in, which draws nothing), the flag panel read from the session flags, and the widgets' placement.
/// </summary>
public sealed class BoardRenderTests
{
    /// <summary>
    /// Built without running any constructor, so the host holds no device and its fields start at
    /// their defaults; the renderers only use it as a place to keep caches, as regionCache below
    /// shows.
    /// </summary>
    private static GraphicsHost Host() => (GraphicsHost)RuntimeHelpers.GetUninitializedObject(typeof(GraphicsHost));

    [Fact]
    public void TheStandingsSplitByClassAndGrowWithTheirRows()
    {
        using var race = new RaceTests();
        var tracker = race.Run();
        var layout = new StandingsLayout();
        var all = new StandingsBuilder().Build(tracker, layout);
        var two = new StandingsBuilder().Build(tracker, layout with { ClassRows = 2 });
        var options = StandingsOptions2.Create(in all, layout, default);

        Assert.Equal([("GTP", 1), ("GT3", 3)], all.Classes!.Select(c => (c.Name, c.Rows!.Length)));
        // GT3 has three rows, so capping each class at two drops one GT3 row and the panel comes
        // out one 28-px row shorter.
        Assert.Equal(28, StandingsPainter.ComputeSize(in options, 1f).H - StandingsPainter.ComputeSize(options with { View = two }, 1f).H);
        // The session flags hang off the panel's right edge: the window is wider by one flag.
        var noFlags = StandingsOptions2.Create(all with { SessionFlags = false }, layout, default);
        Assert.Equal(16, StandingsPainter.ComputeSize(in options, 1f).W - StandingsPainter.ComputeSize(in noFlags, 1f).W);
        // The columns follow the user's order.
        var moved = options with { Order = "Pos,Gained,Number,Flags,Name,Gap,Box,Logos,Licence,IRating,Tyres,Interval,Best,Last,FastestBadge,Sectors,Dif" };
        // Gap now comes before Box, Logos, Licence and the rest, so its right edge sits further
        // left.
        Assert.True(StandingsPainter.ComputeLayout(in moved).GapRight < StandingsPainter.ComputeLayout(in options).GapRight);
        StandingsPainter.DrawStandings(new ID2D1DeviceContext(), in options, OverlayStyle.Dark, 1.25f, Host());
    }

    [Fact]
    public void TheStintsTableLaysOutTheSnapshotsColumns()
    {
        using var race = new RaceTests();
        var builder = new StintsBuilder();
        StandingsSnapshot view = default;
        // The callback runs on every step and overwrites view, so after Run it holds the stints as
        // of the race's last frame.
        race.Run(each: tracker => view = builder.Build(tracker, new StintsOptions()));
        var table = StintsSnapshot.FromOptions(in view, new StintsOptions());

        // #33 left the pits on lap 1 at 50 s and is on its stint's second lap; the stint before lasted one lap.
        var dan = view.Classes![1].Rows!.Single(r => r.Number == "33");
        Assert.Equal((2, 1, 50, 1), (dan.Stint.Stint, dan.Stint.StartLap, dan.Stint.StartSeconds, dan.Stint.Last));
        // The header, both class bars, and the rows of the player's class only (no other-class rows by default).
        Assert.Equal(24f + 2 * 29.6f + 3 * 28f, StintsRenderer.Measure(in table).Y, 3);
        // The start time right after the start lap shares its heading; moved away it gets one of its own.
        Assert.False(StintsRenderer.ComputeColumns(in table).TimeOwn);
        Assert.True(StintsRenderer.ComputeColumns(table with { Order = "Pos,Number,Name,StartTime,Stint,Started,Last,BoxIn" }).TimeOwn);
        // At scale 1 the BoxIn column is 88 px wide.
        Assert.Equal(88f, StintsRenderer.Measure(in table).X - StintsRenderer.Measure(table with { BoxIn = false }).X);
        StintsRenderer.Draw(new ID2D1DeviceContext(), in table, OverlayStyle.Glass, 1f);
    }

    [Fact]
    public void TheFlagPanelShowsTheSessionFlags()
    {
        using var dir = new TempDir();
        var file = new IbtFile { Yaml = TelemetryTests.Yaml }.Var("SessionTime", VarType.Double).Var("SessionFlags", VarType.BitField);
        // Green (its bit stays on), then a waving yellow from 10 s, the chequered flag from 15 s; a row every half second.
        for (int i = 0; i < 36; i++)
            file.Row(("SessionTime", [i / 2d]), ("SessionFlags", [i < 20 ? 0x4 : i < 30 ? 0x4 | 0x8 | 0x100 : 0x1]));
        using var source = PlaybackSource.Open(file.Write(dir.File("flags.ibt")));
        var reader = new FlagReader();
        var options = new FlagPanelOptions { GreenSeconds = 3 };
        var shown = new List<FlagPanelState>();
        while (source.Update())
            shown.Add(FlagPanelState.FromState(reader.Read(source, options), options));

        // shown[i] is row i, at i/2 s. Row 2 (1 s) lies inside GreenSeconds = 3. Row 8 (4 s) lies
        // past it, so green is gone although its bit is still set.
        Assert.Equal(BoardFlag.Green, shown[2].Flag);
        Assert.Equal(BoardFlag.None, shown[8].Flag);
        // The waving yellow is lit at row 24 (12 s) and dark at row 25 (12.5 s).
        Assert.Equal((BoardFlag.Yellow, true), (shown[24].Flag, shown[24].Lit));
        Assert.False(shown[25].Lit);
        Assert.Equal(BoardFlag.Chequered, shown[^1].Flag);
        Assert.True(shown[^1].Caption);
        FlagPanelRenderer.DrawFlagPanel(new ID2D1DeviceContext(), shown[^1], OverlayStyle.Dark, 1f, Host());
    }

    [Fact]
    public void TheTrackMapFitsTheOutlineToItsCanvasAndColoursItByWind()
    {
        var shape = TrackShape.CreateCircle();
        var view = new RaceSnapshot2(shape, 100, [WindClass.Head, WindClass.Tail], [6, 3], MapSource.Recorded, null, 0.33, 0.66,
            [new CarState("7", 1, 0xFF0000, 0.25, true)], 1);
        var host = Host();
        TrackOverlayRenderer.DrawCachedBitmap(new ID2D1DeviceContext(), TrackMapStyle.Create(in view, new TrackMapOptions()), OverlayStyle.Dark, 1f, host);
        // DrawCachedBitmap leaves its cache on the host, and the asserts read the segments and the
        // canvas mapping from there.
        var map = host.regionCache!;

        // The first half of the lap into a headwind at full strength, the second into a tailwind at half.
        Assert.Equal([(WindClass.Head, 6), (WindClass.Tail, 3)],
            Enumerable.Range(0, map.Lines.Length).Where(i => map.Lines[i] != null).Select(TrackMapCache.SegmentWind));
        var points = shape.XPoints.Select((x, i) => map.ToCanvas(x, shape.YPoints[i])).ToArray();
        Assert.All(points, p => Assert.InRange(p.X, 1f, 299f));
        // On the 300-px canvas the outline's larger extent spans 300 − 2 × 24 = 252 px, which
        // keeps a 24-px margin on each side.
        Assert.Equal(300f - 2 * 24f, MathF.Max(points.Max(p => p.X) - points.Min(p => p.X), points.Max(p => p.Y) - points.Min(p => p.Y)), 2);
    }

    [Fact]
    public void AWidgetIsPlacedOnItsMonitorAndSnapsToANeighbour()
    {
        var left = new MonitorInfo("1", new ScreenRect(0, 0, 1920, 1080), 96, true);
        var right = new MonitorInfo("2", new ScreenRect(1920, 0, 2560, 1440), 144, false);
        // SizeAt scales 200 × 100 at 96 dpi to 300 × 150 at 144 dpi. On the 144-dpi monitor a
        // 24-px margin becomes 36, so x = 1920 + 2560 − 300 − 36 = 4144. On the 96-dpi one the
        // margin stays 24, so x = 1920 − 200 − 24 = 1696.
        MonitorInfo[] displays = [left, right];
        (int, int) SizeAt(uint dpi) => ((int)(200 * dpi / 96), (int)(100 * dpi / 96));

        // The default spot: the anchor's margins in the monitor's own pixels.
        Assert.Equal((4144, 36), OverlayLayout.ComputeAnchoredPosition(300, 150, right.Area, right.Dpi, WidgetAnchor.RightTop));
        // A saved spot on the second monitor takes its DPI and size there.
        Assert.Equal((new ScreenRect(3000, 500, 300, 150), 144u, false, false),
            OverlayLayout.LayoutOverlay(3000, 500, SizeAt, displays, left, WidgetAnchor.RightTop));
        // A spot off every monitor falls back to the anchored default on the shown one.
        Assert.Equal((new ScreenRect(1696, 24, 200, 100), 96u, true, true),
            OverlayLayout.LayoutOverlay(9000, 500, SizeAt, displays, left, WidgetAnchor.RightTop));

        var neighbour = new ScreenRect(100, 100, 200, 200);
        // The left edge at 305 is within 8 px of the neighbour's right edge at 300, so it snaps to
        // touch it.
        Assert.Equal(new ScreenRect(300, 120, 100, 50),
            OverlayLayout.SnapToNeighbours(new ScreenRect(305, 120, 100, 50), left.Area, [neighbour], 8));
        // At 320 the gap is 20 px, more than 8, so the rectangle stays where it is.
        Assert.Equal(new ScreenRect(320, 120, 100, 50),
            OverlayLayout.SnapToNeighbours(new ScreenRect(320, 120, 100, 50), left.Area, [neighbour], 8));
    }

    [Fact]
    public void MoreLapHistoryRowsMakeItTaller()
    {
        var chart = new LapChart("1:23.512", []);
        var five = LapHistoryView.FromOptions(in chart, new LapHistoryOptions { Rows = 5 });
        var twelve = LapHistoryView.FromOptions(in chart, new LapHistoryOptions { Rows = 12 });

        // 12 − 5 = 7 extra rows of 24 px each.
        Assert.Equal(7 * 24f, LapTableRenderer.ComputeSize(in twelve).Y - LapTableRenderer.ComputeSize(in five).Y);
    }
}
