using System.Runtime.CompilerServices;
using App.Fuel.Projection;
using LapTiming;
using PedalOverlay;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using RaceOverlay.Streaming;
using RaceOverlay.Telemetry;
using TwitchAuth;
using Vortice.Direct2D1;

namespace RaceOverlay.Tests;

/// <summary>The overlay engine, run with no window or device: the display of each widget, from the telemetry.</summary>
public sealed class EngineTests : IDisposable
{
    private readonly TempDir dir = new();
    public void Dispose() => dir.Dispose();

    private static readonly WidgetKind[] Kinds = Enum.GetValues<WidgetKind>();

    /// <summary>A clock that moves a second a poll, as the recording does.</summary>
    internal sealed class StepClock : TimeProvider
    {
        /// <summary>
        /// Time moves only when a test adds to Ticks.
        /// </summary>
        public long Ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Ticks;
        /// <summary>
        /// A fixed wall-clock base keeps anything that depends on the time of day the same on every
        /// run.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => new DateTimeOffset(2025, 6, 1, 18, 0, 0, TimeSpan.Zero).AddTicks(Ticks);
    }

    private static Settings AllOn() => new Settings() with
    {
        Widgets = Kinds.Aggregate(new WidgetList(), (w, k) => w.With(k, w.Get(k) with { Enabled = true })),
        CarLeftRight = new() { Show = CarLeftRightOptions.Always },
    };

    private static EventHub Stream()
    {
        var hub = new EventHub();
        hub.Chat(new ChatLine(Platform.Twitch, "1", "u1", "viewer", "go go go", DateTime.UtcNow, null, null));
        ((IStreamSink)hub).Stats(new StreamStats(Platform.Twitch, true, 12, 340, DateTime.UtcNow.AddMinutes(-5), null));
        return hub;
    }

    [Fact]
    public void OverARecordingEachWidgetFollowsTheTelemetry()
    {
        using var source = PlaybackSource.Open(RaceTests.Write(dir.File("race.ibt"), 300));
        var clock = new StepClock();
        // Two class colours picked on the Styles page, fastest class first, as the tray hands the settings on.
        var settings = Edition.Effective(AllOn() with { ClassColors = ClassRankColors.Of(["#FF3030", "#30FF30"]) });
        using var engine = new WidgetHost(source, settings, new Log(dir.Path), clock, hub: Stream());
        // Displays is indexed by kind, and an entry is null while its widget shows nothing.
        T Shown<T>(WidgetKind kind) => (T)engine.Displays[(int)kind]!.Display;
        var seen = new HashSet<WidgetKind>();
        var cards = new HashSet<string>();
        engine.WidgetRendered = (kind, display, _) =>
        {
            seen.Add(kind);
            if (kind == WidgetKind.Traffic)
                cards.Add(((TrafficCard)display.Display).Name);
        };
        var lapsLeft = new List<int>();
        // One Refresh per second of the 300-s recording, with the clock advanced in step.
        for (int t = 0; t <= 300; t++, clock.Ticks += TimeSpan.TicksPerSecond)
        {
            engine.Refresh();
            // Full throttle for the first 10 s of each 20, then 80 % brake.
            var pedals = Shown<OverlaySnapshot>(WidgetKind.Pedals);
            Assert.Equal(t % 20 < 10 ? (100, 0) : (0, 80), (pedals.Throttle, pedals.Brake));
            // The samples are taken at 0, 50, … 300 s. lapsLeft[3] is at 150 s, before the average
            // exists at 170 s, and [4] to [6] are at 200, 250 and 300 s.
            if (t % 50 == 0)
                lapsLeft.Add(Shown<FuelDisplay>(WidgetKind.Fuel).View.LapsRemain100);
        }

        // Shown: every widget but those waiting for their moment (a flag, a stop, a spectator's seat), the traffic card
        // while #1 closed in to lap the player.
        Assert.Equal([WidgetKind.PitHelper, WidgetKind.SpectatorStandings, WidgetKind.FlagPanel], Kinds.Except(seen));
        // The traffic card was shown while #1 closed in and is gone again by the end.
        Assert.Null(engine.Displays[(int)WidgetKind.Traffic]);
        Assert.Equal(["C. Hart"], cards);
        var standings = Shown<StandingsOptions2>(WidgetKind.Standings).View.Classes!;
        Assert.Equal([["1"], ["12", "7", "33"]], standings.Select(c => c.Rows!.Select(r => r.Number)));
        Assert.Equal([0xFF3030, 0x30FF30], standings.Select(c => c.Color));
        // Two clean laps of 3 L give the average at 170 s; from there the laps left fall with the fuel.
        Assert.Equal(FuelPlan.Unset, lapsLeft[3]);
        Assert.True(lapsLeft[4] > lapsLeft[5] && lapsLeft[5] > lapsLeft[6], string.Join(",", lapsLeft));
    }

    [Fact]
    public void AWidgetTurnedOffLosesItsDisplay()
    {
        using var race = new SimulatedRace(length: 60);
        var clock = new StepClock();
        var settings = AllOn();
        using var engine = new WidgetHost(race, settings, new Log(dir.Path), clock);
        engine.Refresh();
        Assert.NotNull(engine.Displays[(int)WidgetKind.Pedals]);

        engine.ApplySettings(settings with { Widgets = settings.Widgets with { Pedals = settings.Widgets.Pedals with { Enabled = false } } });
        engine.Refresh();
        Assert.Null(engine.Displays[(int)WidgetKind.Pedals]);
        Assert.NotNull(engine.Displays[(int)WidgetKind.Standings]);
    }

    [Fact]
    public void OnTheDemoRaceEveryWidgetIsDrawn()
    {
        using var race = new SimulatedRace(1, 2700, Pace.Fast, null, 60, false, null, true);
        var clock = new StepClock();
        using var engine = new WidgetHost(race, AllOn(), new Log(dir.Path), clock, hub: Stream());
        var seen = new HashSet<WidgetKind>();
        engine.WidgetRendered = (kind, display, _) => seen.Add(kind);
        // 60 refreshes per simulated second, for 120 s: 7200 steps.
        for (int row = 0; row < 60 * 120; row++, clock.Ticks += TimeSpan.TicksPerSecond / 60)
            engine.Refresh();
        // The flags' schedule, the traffic and the chat all come round; the player neither stops nor gets out.
        Assert.Equal([WidgetKind.PitHelper, WidgetKind.SpectatorStandings], Kinds.Except(seen));
    }

    [Fact]
    public void TheTrackMapIsLearntFromTheFirstCleanLap()
    {
        using var race = new SimulatedRace(length: 400);
        var clock = new StepClock();
        using var engine = new WidgetHost(race, AllOn(), new Log(dir.Path), clock, recordings: new RecordingOptions(false));
        var learning = new List<int>();
        RaceSnapshot2 map = default;
        // The loop also stops once the source disconnects, so it cannot run past the race's end.
        while (map.Shape is null && race.State == SourceState.Connected)
        {
            engine.Refresh();
            clock.Ticks += TimeSpan.TicksPerSecond / race.TickRate;
            map = ((TrackMapStyle)engine.Displays[(int)WidgetKind.TrackMap]!.Display).View;
            learning.Add(map.Learning);
        }

        // Mapped as the lap goes from the line, then the outline: the demo track, followed by speed and heading.
        Assert.Contains(50, learning);
        Assert.Equal(MapSource.Recorded, map.Source);
        Assert.InRange(map.Shape!.ClosedLength, 3960, 4040);
        foreach (double pct in new[] { 0.25, 0.5, 0.75 })
        {
            map.Shape.SampleAt(pct, out double x, out double y);
            SimulatedRace.DefaultTrack.SampleAt(pct, out double tx, out double ty);
            SimulatedRace.DefaultTrack.SampleAt(0, out double x0, out double y0);
            // The recorded outline starts at the line, so the demo track's points are shifted by
            // its point at 0 before comparing. 25 is the allowed distance.
            Assert.InRange(Math.Sqrt(Math.Pow(x - (tx - x0), 2) + Math.Pow(y - (ty - y0), 2)), 0, 25);
        }
    }

    [Fact]
    public void MakeGivesEveryKindASample()
    {
        var settings = new Settings();
        // Built without running a constructor, as in the board tests, so the host has no device.
        var host = (GraphicsHost)RuntimeHelpers.GetUninitializedObject(typeof(GraphicsHost));
        foreach (var kind in Kinds)
        {
            var sample = WidgetHost.Make(kind, settings, false, null, false, false);
            Assert.True(sample.Css.X > 0 && sample.Css.Y > 0, kind.ToString());
            if (kind is WidgetKind.PitExit or WidgetKind.PitHelper)
                sample.Draw(new ID2D1DeviceContext(), WidgetStyle.FromSettings(settings, kind), 1.5f, host);
        }
    }
}
