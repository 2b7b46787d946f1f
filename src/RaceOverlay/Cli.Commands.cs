using System.Diagnostics;
using System.Globalization;
using PedalOverlay;
using RaceOverlay.App;
using RaceOverlay.Rendering;
using RaceOverlay.Telemetry;
using TwitchAuth;
using TwitchStreaming;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace RaceOverlay;

// The commands that draw or listen: the render benchmark, the widget pictures, the clip export and the chat capture.
public static partial class Cli
{
    private sealed partial class RenderContext
    {
        // The wind compass turning with the car, and north up.
        internal WindCompassView Background, Foreground;

        // The --background picture the whole set is placed on.
        internal ID2D1Bitmap Bitmap = null!;

        /// <summary>
        /// Set in Render right after the host is made, before any picture is saved. Draw delegates
        /// read it only when called.
        /// </summary>
        internal GraphicsHost PaintSettings = null!;

        // The relative in imperial units.
        internal OverlayOptions BarTemplateB;

        // The weather row, and with its wind row.
        internal OverlayOptions2 LapLayoutA, LapLayoutB;

        // The fuel table with the car in the pits.
        internal FuelDisplay BoardLayoutB;

        internal TrackMapStyle OverlayBrush;

        // The Style window's looks, by name.
        internal (string, WidgetStyle)[] Layers = [];

        // Every widget's sample: its name, size in pixels, default place and drawing.
        internal (string, (int, int), WidgetAnchor, Action<ID2D1DeviceContext, WidgetStyle>)[] ReferenceEntries = [];

        // The folder the pictures go to, and where each is reported.
        internal string CurrentLabel = "";
        internal TextWriter Log = TextWriter.Null;
    }

    /// <summary>
    /// Each side is at least 1 px, so an empty size still makes a 1x1 target.
    /// </summary>
    private static SizeI Pixels((int W, int H) size) => new(Math.Max(size.W, 1), Math.Max(size.H, 1));

    /// <summary><c>record-sample</c>: the engine run as the overlay runs it, on a recording (<c>simulation</c>: the
    /// demo race) or with <paramref name="live"/> on the sim, for <paramref name="seconds"/>; each poll's displays are
    /// drawn off-screen, and the time a poll takes, with its drawing, is reported as percentiles.</summary>
    private static int RunRenderBenchmark(string file, double seconds, TextWriter output, CancellationToken cancel, bool live)
    {
        var dataDir = App.TrayApp.DataDir();
        using var source = live ? new LiveSource() : OpenSource(file);
        using var engine = new WidgetHost(source, DefaultSettings, new Log(dataDir), dataDir: dataDir);
        var made = new List<(WidgetKind Kind, WidgetHost.WidgetDisplay Display)>();
        // Collects the displays that Refresh rendered. It is cleared each poll so only that poll's
        // displays are drawn.
        engine.WidgetRendered = (kind, display, _) => made.Add((kind, display));
        using var host = new GraphicsHost();
        var times = new List<double>();
        var run = Stopwatch.StartNew();
        // Ends on cancel, at the time limit, or when the source runs out.
        while (!cancel.IsCancellationRequested && run.Elapsed.TotalSeconds < seconds && !engine.SourceEnded)
        {
            long start = Stopwatch.GetTimestamp();
            made.Clear();
            engine.Refresh();
            foreach (var (kind, display) in made)
                host.ReadPixels(Pixels(RoundToPixels(display.Css)), dc => display.Draw(dc, engine.DisplayLook(kind), 1f, host), (_, _) => 0);
            // Polls that drew nothing are left out, so the percentiles cover only polls that drew.
            if (made.Count > 0)
                times.Add(Stopwatch.GetElapsedTime(start).TotalMilliseconds);
            // Paces polls as the overlay does. Cancelling sets the wait handle, so the wait ends
            // early.
            cancel.WaitHandle.WaitOne((int)OverlayHost.ComputeWaitMs(engine.Connected, engine.FastEvery));
        }
        if (times.Count == 0)
        {
            // Still exits with 0; the source's last error, if any, explains the empty run.
            output.WriteLine("no frames drawn" + (source.LastError is { } problem ? ": " + problem : ""));
            return 0;
        }
        // Sorted ascending for SampleFraction; the last element is the maximum.
        var sorted = times.Order().ToArray();
        output.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"{sorted.Length} frames in {run.Elapsed.TotalSeconds:F1} s, {engine.Renders} widget draws"));
        output.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"frame ms: p50 {SampleFraction(0.5, sorted):F2}, p90 {SampleFraction(0.9, sorted):F2}, p99 {SampleFraction(0.99, sorted):F2}, max {sorted[^1]:F2}"));
        return 0;
    }

    /// <summary><c>show-diagnostics</c>: every widget's sample drawn to a picture in <paramref name="folder"/> in each
    /// of the Style window's looks, with the other states of some; with a <paramref name="background"/>, the whole
    /// set placed on it as on the screen, in each look.</summary>
    private static int Render(string folder, string? background, TextWriter output)
    {
        var context = new RenderContext
        {
            CurrentLabel = Directory.CreateDirectory(folder).FullName,
            Log = output,
            Layers = [.. Look.Presets.Select(p => (p.Name, WidgetStyle.FromLook(p.Style)))],
        };
        // The boards first, stacked down the right as the overlay stacks them.
        var entries = new List<(string, (int, int), WidgetAnchor, Action<ID2D1DeviceContext, WidgetStyle>)>();
        int stacked = 0;
        // Union keeps the stacked boards first, in their order, then the other kinds once each.
        // That way the boards get their stacking offsets before the rest.
        foreach (var kind in WidgetHost.StackedBoards.Union(Enum.GetValues<WidgetKind>()))
        {
            var display = WidgetHost.ForFixture(kind, DefaultSettings, showSession: false, lang: null);
            var size = RoundToPixels(display.Css);
            entries.Add((kind.ToString(), size, WidgetHost.DefaultAnchor(kind, stacked), (dc, look) => display.Draw(dc, look, 1f, context.PaintSettings)));
            if (WidgetHost.StackedBoards.Contains(kind))
                stacked += size.Item2 + PedalOverlay.OverlayLayout.LargeSpacing;
        }
        context.ReferenceEntries = [.. entries];
        context.Background = (WindCompassView)WidgetHost.ForFixture(WidgetKind.Wind, DefaultSettings, false, null).Display;
        // A copy differing only in NorthUp.
        context.Foreground = context.Background with { NorthUp = true };
        context.BarTemplateB = (OverlayOptions)WidgetHost.ForFixture(WidgetKind.Relative, DefaultSettings with { Units = "Imperial" }, false, null).Display;
        context.LapLayoutA = (OverlayOptions2)WidgetHost.ForFixture(WidgetKind.Weather, DefaultSettings, false, null).Display;
        context.LapLayoutB = context.LapLayoutA with { WindRow = true };
        context.BoardLayoutB = (FuelDisplay)WidgetHost.Make(WidgetKind.Fuel, DefaultSettings, false, null, true, false).Display;
        context.OverlayBrush = (TrackMapStyle)WidgetHost.ForFixture(WidgetKind.TrackMap, DefaultSettings, false, null).Display;
        var others = new List<(string, (int, int), Action<ID2D1DeviceContext, WidgetStyle>)>
        {
            context.CreateGearEntry(("InputsPanel-Stack", CreateInputsPanel(new InputsPanelOptions { Layout = InputsPanelOptions.Stack }))),
        };
        foreach (var layout in StandingsOptions.SpectatorLayouts)
            others.Add(context.CreateGearEntry(("SpectatorStandings-" + layout, CreateSpectatorStandings(layout))));

        using var host = new GraphicsHost();
        context.PaintSettings = host;
        int pictures = 0;
        // One picture per look and widget, named "widget-look.png".
        foreach (var (lookName, look) in context.Layers)
        {
            // Room round each widget for the look's box shadow.
            var selector = new LookDraw { Current = look, Context = context };
            foreach (var (name, size, _, draw) in context.ReferenceEntries)
            {
                // 16 px on every side for the shadow: the content moves by Offset and the canvas
                // grows by 32 in each direction.
                var scope = new LookScope { Offset = 16, Size = Pixels((size.Item1 + 32, size.Item2 + 32)), Selector = selector };
                context.SaveImage($"{name}-{lookName}.png", scope.Size, new LookElementDraw { Painter = draw, Translation = scope }.Draw);
                pictures++;
            }
        }
        foreach (var (name, size, draw) in others)
        {
            // These are drawn once, in the Glass style only.
            context.SaveImage(name + ".png", Pixels(size), new PresetDraw { Painter = draw, Holder = new PresetScope { Style = OverlayStyle.Glass } }.Draw);
            pictures++;
        }
        (string, SizeI, Action<ID2D1DeviceContext>)[] states =
        [
            ("Wind-Car.png", Pixels(CompassRenderer.GetScaledSize(in context.Background, 1f)), context.DrawFrame),
            ("Wind-North.png", Pixels(CompassRenderer.GetScaledSize(in context.Foreground, 1f)), context.DrawBackground),
            ("Relative-Empty.png", Pixels(LeaderboardRenderer.DefaultScaledSize(1f)), context.DrawOverlay),
            ("Relative-Imperial.png", Pixels(LeaderboardRenderer.MeasureScaledSize(in context.BarTemplateB, 1f)), context.DrawBorder),
            ("Weather-Row.png", Pixels(WeatherRowRenderer.MeasurePixels(in context.LapLayoutA, 1f)), context.DrawHeader),
            ("Weather-Wind.png", Pixels(WeatherRowRenderer.MeasurePixels(in context.LapLayoutB, 1f)), context.DrawForeground),
            ("Fuel-Pit.png", Pixels(RoundToPixels(FuelPanelRenderer.MeasureSize(in context.BoardLayoutB))), context.DrawShadow),
            ($"TrackMap-{context.Layers[0].Item1}-Cached.png", Pixels(RoundToPixels(TrackOverlayRenderer.GetLegendSize(in context.OverlayBrush))), context.DrawOutline),
        ];
        foreach (var (name, size, draw) in states)
        {
            context.SaveImage(name, size, draw);
            pictures++;
        }
        if (background != null)
        {
            // DrawEntries draws Bitmap first, so it must be loaded before any Screen picture.
            context.Bitmap = host.LoadBitmapFromFile(background);
            foreach (var (lookName, look) in context.Layers)
            {
                // Each screen picture has the background's own pixel size.
                var screen = new LookScope { Size = context.Bitmap.PixelSize, Selector = new LookDraw { Current = look, Context = context } };
                context.SaveImage($"Screen-{lookName}.png", screen.Size, screen.Draw);
                pictures++;
            }
        }
        output.WriteLine($"{pictures} pictures in {context.CurrentLabel}");
        return 0;
    }

    /// <summary><c>render</c>: the clip of each widget and the cue track of the simulated race
    /// (<see cref="CueExporter.BuildWidgetCueFiles"/>) into <paramref name="folder"/>: <paramref name="seconds"/> from
    /// <paramref name="start"/> s into the race at <paramref name="window"/> frames a second, at
    /// <paramref name="scale"/>, with the settings of a data folder and the outline of a recording's first lap
    /// where given.</summary>
    private static int WriteTrackLapStats(string folder, double seconds, double window, double start, string? settingsDir,
        double scale, string? track, TextWriter output, CancellationToken cancel)
    {
        var store = settingsDir is null ? null : new SettingsStore(settingsDir, new Log(settingsDir), false);
        // A settings load problem is only reported; the run goes on with whatever the store holds.
        if (store?.LoadProblem is { } problem)
            output.WriteLine("warning: " + problem);
        var circuit = track is null ? null
            : Telemetry.RecordingFolders.TraceShape(track, true, cancel) ?? throw new InvalidDataException("no whole lap on the track in " + track);
        foreach (var (clip, frames, width, height) in CueExporter.BuildWidgetCueFiles(folder, seconds, window, start, cancel,
                     store?.Current, (float)scale, circuit))
            output.WriteLine($"{Path.Combine(folder, clip)}: {frames} frames, {width}x{height}");
        return 0;
    }

    /// <summary><c>diag</c>: the Twitch chat of <paramref name="channel"/> listened to for <paramref name="seconds"/>,
    /// then what came: the lines, the removals, the first line and the last problem reported.</summary>
    private static int CaptureChat(string channel, double seconds, TextWriter output, CancellationToken cancel)
    {
        var dataDir = App.TrayApp.DataDir();
        var secrets = new SecretStore(dataDir, new Log(dataDir));
        // Only a masked form of the token is printed.
        output.WriteLine("twitch sign-in: " + (secrets.Current.TwitchAccess is { } token ? MaskSecret(token) : "none"));
        // The normalized name is only for the message; the source gets the channel as given.
        output.WriteLine(string.Create(CultureInfo.InvariantCulture, $"listening to #{TwitchStreamSource.NormalizeChannel(channel)} for {seconds} s"));
        var capture = new ChatCapture();
        // Linked, so either the caller's cancel or the timer ends the listening.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        stop.CancelAfter(TimeSpan.FromSeconds(seconds));
        try
        {
            // Blocks this thread until the stream source finishes or is cancelled.
            new TwitchStreamSource(channel, ServiceHub.Create(secrets), true, false).RunAsync(capture, stop.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // The time is up.
        }
        output.WriteLine($"chat lines: {capture.ChatCount}, removed: {capture.RemoveCount}");
        if (capture.FirstChatLine is { } first)
            output.WriteLine($"first: {first.Author}: {first.Text}");
        if (capture.LastProblem != null)
            output.WriteLine("problem: " + capture.LastProblem);
        return 0;
    }
}
