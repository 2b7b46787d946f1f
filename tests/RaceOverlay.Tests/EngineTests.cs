using System.Runtime.CompilerServices;
using App.Fuel.Projection;
using PedalOverlay;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using RaceOverlay.Telemetry;
using Vortice.Direct2D1;

namespace RaceOverlay.Tests;

/// <summary>The overlay engine, run with no window or device: the display of each widget, from the telemetry.</summary>
public sealed class EngineTests : IDisposable
{
    private readonly TempDir dir = new();
    public void Dispose() => dir.Dispose();

    private static readonly WidgetKind[] Kinds = [WidgetKind.Pedals, WidgetKind.Inputs, WidgetKind.InputsPanel, WidgetKind.ReferenceGraph, WidgetKind.Dash, WidgetKind.Abs, WidgetKind.LapTimes, WidgetKind.Consistency, WidgetKind.CarLeftRight, WidgetKind.Chat, WidgetKind.PitExit]; // the boards join with issue 7

    private static Settings AllOn(Settings s) =>
        s with { Widgets = Kinds.Aggregate(s.Widgets, (w, k) => w.With(k, w.Get(k) with { Enabled = true })) };

    [Fact]
    public void OverARecordingEachWidgetShowsTheTelemetry()
    {
        using var source = PlaybackSource.Open(RaceTests.Write(dir.File("race.ibt"), 300));
        var settings = AllOn(new Settings() with { Widgets = Enum.GetValues<WidgetKind>().Aggregate(new WidgetList(), (w, k) => w.With(k, w.Get(k) with { Enabled = false })), CarLeftRight = new() { Show = CarLeftRightOptions.Always } });
        using var engine = new WidgetHost(source, settings, new Log(dir.Path));
        var made = new List<(WidgetKind Kind, WidgetHost.WidgetDisplay Display)>();
        engine.WidgetRendered = (kind, display, _) => made.Add((kind, display));
        for (int row = 0; row <= 15; row++)
            engine.Refresh();

        var pedals = (OverlaySnapshot)engine.Displays[(int)WidgetKind.Pedals]!.Display;
        Assert.Equal((100, 0, 4), (pedals.Throttle, pedals.Brake, pedals.Gear));
        foreach (var kind in Kinds)
            Assert.True(engine.Displays[(int)kind] is not null, kind + " has no display");
    }

    [Fact]
    public void OnTheDemoRaceEveryWidgetIsDrawn()
    {
        using var race = new SimulatedRace(length: 300);
        var settings = AllOn(new Settings() with { Widgets = Enum.GetValues<WidgetKind>().Aggregate(new WidgetList(), (w, k) => w.With(k, w.Get(k) with { Enabled = false })), CarLeftRight = new() { Show = CarLeftRightOptions.Always } });
        using var engine = new WidgetHost(race, settings, new Log(dir.Path));
        for (int row = 0; row < 60 * 120; row++)
            engine.Refresh();
        foreach (var kind in Kinds)
            Assert.True(engine.Displays[(int)kind] is not null, kind + " has no display");
    }

    [Fact]
    public void MakeGivesEveryKindASample()
    {
        var settings = new Settings();
        var host = (GraphicsHost)RuntimeHelpers.GetUninitializedObject(typeof(GraphicsHost));
        foreach (var kind in Kinds)
        {
            var sample = WidgetHost.Make(kind, settings, false, null, false, false);
            Assert.True(sample.Css.X > 0 && sample.Css.Y > 0, kind.ToString());
            if (kind == WidgetKind.PitExit)
                sample.Draw(new ID2D1DeviceContext(), WidgetStyle.FromSettings(settings, kind), 1.5f, host);
        }
    }
}
