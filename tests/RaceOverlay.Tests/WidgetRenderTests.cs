/*
 * Builds each overlay widget's state from its options and an example input frame and checks the
 * values derived from it and the sizes its renderer measures. Most size checks compare two option
 * sets, for example with and without a part, instead of fixing absolute sizes. Some tests also
 * call a renderer's Draw to check that it runs with the given style and scale. The chat test reads
 * the layout entries a draw leaves on the graphics host, and the last test follows the settings'
 * per-widget look through to the painter's colours.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using App.Fuel.Projection;
using PedalOverlay;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using RaceOverlay.Streaming;
using TwitchAuth;
using Vortice.Direct2D1;
using Gauges = RaceOverlay.Rendering.OverlayRenderer;

namespace RaceOverlay.Tests;

/// <summary>
/// The widgets' states built from their options and a frame, and the sizes the renderers measure from them
/// (text through the renderer stand-in, which measures roughly and draws nothing).
/// </summary>
public sealed class WidgetRenderTests
{
    // 18 % throttle, 72 % brake, clutch in, 3rd gear, ABS on, 32.8 m/s, at 100 s.
    private static readonly InputFrame Frame = InputFrame.ExampleFrame;

    [Fact]
    public void PedalsCarryTheFrameAndNarrowWithoutTheClutch()
    {
        // In imperial units 32.8 m/s is about 73.4 mph, shown as 73; clutch in reads as 100.
        var all = OverlaySnapshot.FromOptions(in Frame, new PedalsOptions(), UnitSystem.Imperial);
        var noClutch = OverlaySnapshot.FromOptions(in Frame, new PedalsOptions { Clutch = false });
        var taller = OverlaySnapshot.FromOptions(in Frame, new PedalsOptions { Height = 120 });

        Assert.Equal((18, 72, 100, 3, 73, true), (all.Throttle, all.Brake, all.Clutch, all.Gear, all.Speed, all.Abs));
        // Turning the clutch bar off narrows the widget; a larger Height makes it taller.
        Assert.True(Gauges.OverlaySize(in noClutch).X < Gauges.OverlaySize(in all).X);
        Assert.True(Gauges.OverlaySize(in taller).Y > Gauges.OverlaySize(in all).Y);
    }

    [Fact]
    public void InputsPanelMeasuresItsLayout()
    {
        // All three snapshots share one trace buffer and differ only in their options.
        var trace = new TelemetryBuffer();
        var strip = PedalOverlay.GraphSnapshot.Create(trace, in Frame, new InputsPanelOptions());
        var narrow = PedalOverlay.GraphSnapshot.Create(trace, in Frame, new InputsPanelOptions { Width = 200 });
        var stack = PedalOverlay.GraphSnapshot.Create(trace, in Frame, new InputsPanelOptions { Layout = InputsPanelOptions.Stack });

        // The default strip measures exactly 100 wider than the one with Width set to 200.
        Assert.Equal(100f, PedalRenderer.MeasureOverlay(in strip).X - PedalRenderer.MeasureOverlay(in narrow).X);
        Assert.True(stack.Stack);
        Assert.True(PedalRenderer.MeasureOverlay(in stack).Y > PedalRenderer.MeasureOverlay(in strip).Y);
    }

    [Fact]
    public void DashLightsTheStripAsTheRevsRise()
    {
        var lights = DashState.DefaultLightThresholds;
        var options = new DashOptions();
        // Builds the dash state at the given rpm and time (100 s by default) and returns how many
        // segments are lit.
        int Lit(float rpm, double time = 100) => DashState.Create(Frame with { Time = time }, rpm, lights, options, UnitSystem.Metric).Lit;

        Assert.Equal(0, Lit(4000f));
        Assert.True(Lit(6000f) < Lit(7500f) && Lit(7500f) < options.Segments);
        // Past the blink rpm the whole strip flashes, four times a second.
        Assert.Equal(options.Segments, Lit(8100f));
        // Blinking four times a second gives a 0.25 s cycle; at 100.125 s, half a cycle later, the
        // strip is dark.
        Assert.Equal(0, Lit(8100f, 100.125));
        // Blue, then green, amber and red at the top of the strip.
        Assert.Equal([0, 1, 2, 3], new[] { 10, 11, 13, 14 }.Select(i => lights.GetSegmentState(i, options.Segments)));

        var dash = DashState.Create(in Frame, 6573f, lights, options, UnitSystem.Imperial);
        var noSpeed = DashState.Create(in Frame, 6573f, lights, options with { Speed = false }, UnitSystem.Imperial);
        // 6573 rpm is shown as 6570, a multiple of ten; the speed is the same 73 mph as on the
        // pedals.
        Assert.Equal((73, 6570), (dash.Speed, dash.Rpm));
        Assert.True(GaugeOverlayRenderer.ComputeSize(in noSpeed).X < GaugeOverlayRenderer.ComputeSize(in dash).X);
    }

    [Fact]
    public void AbsLampBlinksAtTheChosenRate()
    {
        var steady = new AbsOptions { Blink = AbsOptions.Steady };
        var fast = new AbsOptions { Blink = AbsOptions.Fast, Color = "#FF0000" };
        // At 100.0625 s the fast blink is in its off phase; at exactly 100 s it is on, while a
        // steady lamp is on at both.
        var braking = Frame with { Abs = true, Time = 100.0625 };

        Assert.True(Highlight.FromSample(in braking, steady).Lit);
        Assert.False(Highlight.FromSample(in braking, fast).Lit);
        Assert.True(Highlight.FromSample(braking with { Time = 100 }, fast).Lit);
        // The colour string "#FF0000" is parsed to the integer 0xFF0000.
        Assert.Equal(0xFF0000, Highlight.FromSample(in braking, fast).Rgb);
        // Once ABS lets go the lamp stays on for the blink window only.
        var released = Frame with { Abs = false, Time = 100.1 };
        // The third argument is when ABS was last active: 0.1 s before the frame the lamp is still
        // on, 0.6 s before it is off.
        Assert.True(Highlight.FromSample(in released, steady, 100.0).Lit);
        Assert.False(Highlight.FromSample(in released, steady, 99.5).Lit);
    }

    [Fact]
    public void LapWidgetsGrowWithWhatTheyShow()
    {
        var times = new LapTimesSummary("1:24.100", "1:23.512", "1:23.900", false);
        var three = LapTimesSelection.FromOptions(in times, new LapTimesOptions());
        var two = LapTimesSelection.FromOptions(in times, new LapTimesOptions { Predicted = false });
        // Turning off the predicted time removes one row, 48 high.
        Assert.Equal(48f, LapTimesRenderer.ComputeSize(in three).Y - LapTimesRenderer.ComputeSize(in two).Y);

        var stats = new LapStatistics(1, "1:23.512", "1:23.512", "0.000", "1:23.512", "0.000", false, 0f);
        // One clean lap is singular; twelve gets the plural.
        Assert.Equal("1 clean lap", LapSummary.FromView(in stats).Laps);
        Assert.Equal("12 clean laps", LapSummary.FromView(stats with { Clean = 12 }).Laps);
    }

    [Fact]
    public void CarLeftRightSizesFromItsOptionsAndDraws()
    {
        var bars = CarBarLayout.FromOptions(OverlapLayout.SampleLayout, new CarLeftRightOptions { BarGap = 200, BarWidth = 10, BarLength = 100 });
        var cars = CarBarLayout.FromOptions(OverlapLayout.SampleLayout, new CarLeftRightOptions { Style = CarLeftRightOptions.Cars });

        // Two 10-wide bars with a gap of 200 make 220 across; the bar length gives the height of
        // 100.
        Assert.Equal(new Vector2(220, 100), LabelRenderer.ComputeSize(in bars));
        // In the car style the gap is not part of the layout, so changing BarGap still counts as
        // the same layout.
        Assert.True(cars.Cars && cars.IsSameLayout(cars with { BarGap = 999 }));
        // A host of null! is passed; these calls check only that Draw runs without throwing for
        // each style and scale.
        LabelRenderer.Draw(new ID2D1DeviceContext(), in bars, OverlayStyle.Glass, 1.5f, null!);
        LabelRenderer.Draw(new ID2D1DeviceContext(), in cars, OverlayStyle.Dark, 1f, null!);
    }

    [Fact]
    public void ChatLaysOutOnlyTheHubsLinesThatHaveNotFaded()
    {
        var now = new DateTime(2025, 1, 1, 20, 0, 0, DateTimeKind.Utc);
        ChatLine Line(string id, int secondsAgo) =>
            new(Platform.Twitch, id, "u" + id, "viewer" + id, "hello", now.AddSeconds(-secondsAgo), null, null);
        // Lines written 90, 20 and 5 s before "now"; with a 60 s fade only the last two are laid
        // out.
        var lines = new[] { Line("1", 90), Line("2", 20), Line("3", 5) };
        // The host is created without running its constructor, and the test reads the chat's
        // layout entries from its footer layer.
        var host = (GraphicsHost)RuntimeHelpers.GetUninitializedObject(typeof(GraphicsHost));
        var dc = new ID2D1DeviceContext();

        ChatRenderer.Draw(dc, ChatView.FromOptions(lines, new ChatOptions { FadeSeconds = 60 }, now), OverlayStyle.Dark, 1f, host);
        Assert.Equal(2, host.footerLayer!.Entries);
        // A line that left the hub (its window moved on) takes its layout with it.
        ChatRenderer.Draw(dc, ChatView.FromOptions(lines[2..], new ChatOptions(), now), OverlayStyle.Dark, 1f, host);
        Assert.Equal(1, host.footerLayer.Entries);
    }

    [Fact]
    public void TheLookInTheSettingsGivesThePalette()
    {
        // Only the Dash gets a look of its own; the gain/loss colours are set for the whole
        // settings.
        var settings = new Settings().WithLookOf(WidgetKind.Dash, l => l with { Style = "Dark", TextColor = "#FFCC00" })
            with { GainLoss = GainLoss.Of("#56B4E9", "#E69F00") };
        var pedals = OverlayPainter.CreateStyle(WidgetStyle.FromSettings(settings, WidgetKind.Pedals));
        var dash = OverlayPainter.CreateStyle(WidgetStyle.FromSettings(settings, WidgetKind.Dash));

        // The Pedals keep the default look, glass with ivory text, while the Dash takes the dark
        // style and its own text colour.
        Assert.True(pedals.Glass);
        Assert.False(dash.Glass);
        Assert.Equal(OverlayPainter.IvoryColor, pedals.Text);
        Assert.Equal(WidgetPainter.FromRgb(0xFFCC00), dash.Text);
        // The gain colour comes from the shared GainLoss setting even for a widget with no look of
        // its own.
        Assert.Equal(WidgetPainter.FromRgb(0x56B4E9), pedals.GainColor);
    }
}
