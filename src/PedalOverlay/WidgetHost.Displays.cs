using System.Numerics;
using App.Fuel.Projection;
using LapTiming;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using RaceOverlay.Streaming;
using TwitchAuth;
using Vortice.Direct2D1;
using Gauges = RaceOverlay.Rendering.OverlayRenderer; // the pedals; PedalOverlay.OverlayRenderer is the input graph

namespace PedalOverlay;

internal sealed partial class WidgetHost
{
    /// <summary>
    /// What one widget shows, made with no window or device: its size in DIPs, the state its renderer draws (a value,
    /// so a display that has not changed equals the last one), and the drawing of it at a scale.
    /// </summary>
    internal sealed class WidgetDisplay(Vector2 css, object display, Action<ID2D1DeviceContext, WidgetStyle, float, GraphicsHost> draw)
    {
        public Vector2 Css { get; } = css;

        public object Display { get; } = display;

        public void Draw(ID2D1DeviceContext dc, WidgetStyle look, float scale, GraphicsHost host) => draw(dc, look, scale, host);
    }

    /// <summary>
    /// Renderers take their state by in. Func and Action cannot declare in parameters, so these
    /// delegates are needed.
    /// </summary>
    private delegate Vector2 Measure<T>(in T state);

    private delegate void Paint<T>(ID2D1DeviceContext dc, in T state, in WidgetStyle look, float scale, GraphicsHost host);

    /// <summary>
    /// T is a struct, so the display and the lambda each hold their own copy. A later change to the
    /// caller's value does not reach them. The size is measured once, here.
    /// </summary>
    private static WidgetDisplay Of<T>(T state, Measure<T> size, Paint<T> paint) where T : struct =>
        new(size(in state), state, (dc, look, scale, host) => paint(dc, in state, in look, scale, host));

    // Each state to its renderer: one kind of state is drawn by one renderer.
    private static WidgetDisplay Display(object state) => state switch
    {
        OverlaySnapshot d => Of(d, Gauges.OverlaySize, Gauges.RenderOverlay),
        OverlayState d => Of(d, OverlayRenderer.GetContentSize,
            (ID2D1DeviceContext dc, in OverlayState s, in WidgetStyle look, float scale, GraphicsHost host) => OverlayRenderer.DrawOverlay(dc, in s, in look, scale, host)),
        RaceOverlay.Rendering.GraphSnapshot d => Of(d, (in RaceOverlay.Rendering.GraphSnapshot s) => OverlayRenderer.GetContentSize(s.Graph), GraphOverlay.DrawGraph),
        GraphSnapshot d => Of(d, PedalRenderer.MeasureOverlay, PedalRenderer.Render),
        DashState d => Of(d, GaugeOverlayRenderer.ComputeSize, GaugeOverlayRenderer.DrawOverlay),
        Highlight d => Of(d, WheelMarker.GetMarkerSize, WheelMarker.Draw),
        LapTimesSelection d => Of(d, LapTimesRenderer.ComputeSize,
            (ID2D1DeviceContext dc, in LapTimesSelection s, in WidgetStyle look, float scale, GraphicsHost _) => LapTimesRenderer.Draw(dc, in s, in look, scale)),
        LapSummary d => Of(d, DashPainter.GetPanelSize,
            (ID2D1DeviceContext dc, in LapSummary s, in WidgetStyle look, float scale, GraphicsHost _) => DashPainter.Draw(dc, in s, in look, scale)),
        CarBarLayout d => Of(d, LabelRenderer.ComputeSize, LabelRenderer.Draw),
        ChatView d => Of(d, ChatRenderer.ComputeSize, ChatRenderer.Draw),
        ChartWindow d => Of(d, ChartRenderer.ComputeSize, ChartRenderer.Draw),
        _ => BoardDisplay(state),
    };

    // The live state of a kind, from the telemetry of this poll.
    private object? State(WidgetKind kind) => kind switch
    {
        WidgetKind.Pedals => OverlaySnapshot.FromOptions(in frame, settings.Pedals, units, wheel, colors),
        WidgetKind.Inputs => OverlayState.FromOptions(inputs, settings.Inputs, reference.Lap, reference.Version, ReferenceLabel(), colors),
        WidgetKind.ReferenceGraph => RaceOverlay.Rendering.GraphSnapshot.Create(referenceTrace.Trace, settings.ReferenceGraph, ReferenceLabel(),
            reference.Lap is not null, colors),
        WidgetKind.InputsPanel => GraphSnapshot.Create(inputs, in frame, settings.InputsPanel, units, wheel, colors),
        WidgetKind.Dash => DashState.Create(in frame, rpm, lights, settings.Dash, units),
        WidgetKind.Abs => Highlight.FromSample(in frame, settings.Abs, absReleased),
        WidgetKind.LapTimes => LapTimesSelection.FromOptions(laps.Times(format), settings.LapTimes),
        WidgetKind.LapHistory => LapHistoryView.FromOptions(laps.Chart(format), settings.LapHistory),
        WidgetKind.Consistency => LapSummary.FromView(laps.Statistics(format)),
        WidgetKind.CarLeftRight => CarBarLayout.FromOptions(carLayout, settings.CarLeftRight),
        WidgetKind.Chat => ChatView.FromOptions(hub?.Lines ?? [], settings.Chat, clock.GetUtcNow().UtcDateTime),
        WidgetKind.PitExit => PitExit(),
        _ => BoardState(kind),
    };

    /// <summary>
    /// A kind with no state this poll gets no display.
    /// </summary>
    private WidgetDisplay? Build(WidgetKind kind) => State(kind) is { } state ? Display(state) : null;

    /// <summary>
    /// Written by MayShow and read by State for CarLeftRight, so MayShow must run first in a poll.
    /// </summary>
    private OverlapLayout carLayout;

    // Whether a kind has anything to show now, beyond its settings and the session.
    private bool MayShow(WidgetKind kind) => kind switch
    {
        WidgetKind.CarLeftRight => (carLayout = overlap.BuildLayout(source)).Any || settings.CarLeftRight.Show == CarLeftRightOptions.Always,
        WidgetKind.PitExit => settings.PitExit.Show != PitExitOptions.PitWindow || planNow.Light != PitLight.Off,
        _ => BoardMayShow(kind),
    };

    /// <summary>
    /// Version -1 never matches a real version, so the first call builds the text.
    /// </summary>
    private (long Version, DisplayFormat Format, string Text) referenceLabel = (-1, default, "");

    // The reference lap's card: its time, and whose it is where it is someone else's. The inputs ask for it on every
    // row: it is made again only when the lap or the format changes.
    private string ReferenceLabel()
    {
        // E.g. 83.5124 s rounds to 83512 ms before formatting. No lap gives an empty label, and an
        // empty lap label adds no trailing space.
        if (referenceLabel.Version != reference.Version || referenceLabel.Format != format)
            referenceLabel = (reference.Version, format, reference.Lap is not { } lap ? ""
                : RaceTextFormatter.FormatLapTime((int)MathF.Round(lap.LapTime * 1000f), format)
                  + (string.IsNullOrEmpty(lap.Label) ? "" : " " + lap.Label));
        return referenceLabel.Text;
    }

    // The fuel plan: live, or held for the lap and only its pit part live.
    private FuelPlan Plan()
    {
        // The projection runs every poll, even while the held plan is used.
        var live = Analysis.Project(fuel, format, true);
        // A newly finished lap replaces the held plan, even in the held mode.
        if (settings.Fuel.UpdateNumbers == FuelOptions.Live || fuel.LapsFinished != planLaps)
        {
            (lapPlan, planLaps) = (live, fuel.LapsFinished);
            return live;
        }
        return lapPlan.WithLive(live);
    }

    private TrackMarker[] markers = [];

    // Where the car would rejoin if it pitted now: the lane loss learnt for its class, the lane kept for the track.
    private ChartWindow PitExit()
    {
        // Without a valid player car and class, the box gets only its length.
        int me = tracker.PlayerIdx;
        var roster = tracker.Roster;
        if (!tracker.IsCarValid(me) || roster.CarAt(me) is not { } car || (uint)car.ClassIndex >= (uint)roster.Classes.Length)
            return new ChartWindow(ChartView.Fuel, settings.PitExit.Length);
        // The loss may not be finite; the last ChartWindow argument tells the box whether it is
        // known.
        double loss = pitLoss.GetPace(car.ClassIndex, roster.Classes[car.ClassIndex].ClassName);
        var others = new List<CarSample>();
        for (int i = 0; i < tracker.Cars; i++)
        {
            // Skips the player, invalid cars and cars whose class index is out of range; flags
            // cars in the player's class.
            if (i != me && tracker.IsCarValid(i) && roster.CarAt(i) is { } other && (uint)other.ClassIndex < (uint)roster.Classes.Length)
                others.Add(new CarSample(i, roster.Classes[other.ClassIndex].Color, other.ClassIndex == car.ClassIndex,
                    tracker.lapPos[i], tracker.GetEstLapTime(i), tracker.lapDone[i]));
        }
        var entry = lane?.ExitPct ?? double.NaN;
        var me2 = new PitInput(tracker.lapPos[me], tracker.GetEstLapTime(me), loss,
            lane is { } l ? RejoinCalculator.Fraction(l.ExitPct + l.ExitWidthPct) : double.NaN, settings.PitExit.Clear,
            roster.Kind == SessionKind.Race, tracker.GetFinishFraction(me), entry);
        // Sized for every other car; Rejoin reports in count how many it filled.
        var found = new TrackMarker[others.Count];
        var rejoin = RejoinCalculator.Rejoin(in me2, [.. others], found, out int count);
        // A new array only when the markers moved, so that an unchanged box is the same display.
        if (!found.AsSpan(0, count).SequenceEqual(markers))
            markers = found[..count];
        return new ChartWindow(ChartView.Fuel, settings.PitExit.Length, rejoin, markers, double.IsFinite(loss));
    }

    /// <summary>
    /// A widget's display from sample data, for the settings preview and the command line: the Standings as in
    /// practice or for a spectator, the Fuel with the car in the pits where asked.
    /// </summary>
    public static WidgetDisplay Make(WidgetKind kind, Settings settings, bool practice, string? lang, bool pit, bool spectating) =>
        Display(Sample(kind, settings, practice, pit, spectating));

    /// <summary>A display for the command line's pictures; <paramref name="showSession"/> makes the Standings practice's.</summary>
    public static WidgetDisplay ForFixture(WidgetKind kind, Settings settings, bool showSession, string? lang) =>
        Make(kind, settings, showSession, lang, false, false);

    /// <summary>
    /// Built once, on first use, and shared by every reference-graph preview.
    /// </summary>
    private static readonly Lazy<TelemetryBuffer> SampleReferenceTrace = new(() =>
    {
        var sampler = new TraceSampler();
        sampler.Advance(TelemetryBuffer.SampleReference, 1, [], 0.5);
        return sampler.Trace;
    });

    /// <summary>
    /// Fixed example data, no telemetry. Kinds not listed go to SampleBoard, which throws for a
    /// kind with neither.
    /// </summary>
    private static object Sample(WidgetKind kind, Settings s, bool practice, bool pit, bool spectating)
    {
        var units = UnitsOf(s);
        var colors = PedalColors.FromOptions(s.PedalColors);
        var example = InputFrame.ExampleFrame;
        return kind switch
        {
            WidgetKind.Pedals => OverlaySnapshot.FromOptions(in example, s.Pedals, units, null, colors),
            WidgetKind.Inputs => OverlayState.FromOptions(TelemetryBuffer.Sample, s.Inputs, TelemetryBuffer.SampleReference, 1, "1:40.120", colors),
            WidgetKind.ReferenceGraph => RaceOverlay.Rendering.GraphSnapshot.Create(SampleReferenceTrace.Value, s.ReferenceGraph, "1:40.120", true, colors),
            WidgetKind.InputsPanel => GraphSnapshot.Create(TelemetryBuffer.Sample, in example, s.InputsPanel, units, null, colors),
            WidgetKind.Dash => DashState.CreateSample(s.Dash, units),
            WidgetKind.Abs => Highlight.FromOptions(s.Abs),
            WidgetKind.LapTimes => LapTimesSelection.FromOptions(new LapTimesSummary("1:24.100", "1:23.512", "1:23.900", false), s.LapTimes),
            WidgetKind.LapHistory => LapHistoryView.FromOptions(SampleChart, s.LapHistory),
            WidgetKind.Consistency => LapSummary.FromView(new LapStatistics(12, "1:23.512", "1:23.904", "0.281", "1:24.622", "1.110", true, 0.35f)),
            WidgetKind.CarLeftRight => CarBarLayout.FromOptions(OverlapLayout.SampleLayout, s.CarLeftRight),
            WidgetKind.Chat => ChatView.FromOptions(SampleChat, s.Chat, SampleChat[^1].Time),
            WidgetKind.PitExit => new ChartWindow(ChartView.Fuel, s.PitExit.Length, new RejoinOutcome(4, -1, 3.2, 5.8, 0.08, 0.91, false),
                [new(40, 0xFFDA59), new(150, 0x33CEFF), new(520, 0xFFDA59), new(770, 0x33CEFF)], true),
            _ => SampleBoard(kind, s, practice, pit, spectating),
        };
    }

    private static readonly LapChart SampleChart = new("1:23.512",
    [
        new("12", "1:23.904", "+0.39", "2.41", false, false),
        new("11", "1:23.512", "+0.00", "2.43", true, false),
        new("10", "1:25.080", "+1.57", "2.38", false, true),
        new("9", "1:23.790", "+0.28", "2.44", false, false),
    ]);

    /// <summary>
    /// The newest line's time serves as the clock for the chat preview, so the ages shown stay
    /// fixed.
    /// </summary>
    private static readonly ChatLine[] SampleChat =
    [
        new(Platform.Twitch, "1", "1", "turn1_tom", "great start!", new DateTime(2025, 1, 1, 20, 0, 0, DateTimeKind.Utc), 0x9146FF, null),
        new(Platform.YouTube, "2", "2", "Lena R", "what tyres are you on?", new DateTime(2025, 1, 1, 20, 0, 20, DateTimeKind.Utc), null, null),
        new(Platform.Twitch, "3", "3", "pitwall", "gap to P3 is closing", new DateTime(2025, 1, 1, 20, 0, 40, DateTimeKind.Utc), null, null),
    ];
}
