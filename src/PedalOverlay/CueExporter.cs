/*
 * Renders each listed overlay widget over a simulated race into its own folder of numbered frame
 * images, and writes a CSV of the audio cues played during the clip along with the WAV files it
 * names. Simulate drives a race and widget host on a FakeClock in a temporary profile folder,
 * steps refreshes up to each frame's instant, and reports which render each widget shows at that
 * frame. BuildWidgetCueFiles runs Simulate twice. The first pass measures sizes and maps each
 * render to the first frame that shows it. The second pass draws each render once into that
 * frame's file and copies files for repeated or blank frames. Both passes must report identical
 * render counts, which the fixed clock makes possible; a mismatch throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Vortice.Direct2D1;

namespace PedalOverlay;

internal static class CueExporter
{
    public const double ShortSpanSeconds = 10;

    public const double MediumSpanSeconds = 30;

    public const double LongSpanSeconds = 60;

    /// <summary>
    /// Upper bound on frames per clip; a longer request throws before any files are touched, so at
    /// 30 fps a clip can last at most 1200 seconds.
    /// </summary>
    private const int MaxFrames = 36_000;

    public const double BlendFactor = 0.5;

    public const double SettleSeconds = 4;

    public const string CuesFileName = "cues.csv";

    /// <summary>
    /// Widgets that are exported, each paired with the subfolder its frames go into; only these are
    /// enabled, cleared, saved and returned, while the per-kind arrays below are sized for every
    /// enum value and indexed by its integer value.
    /// </summary>
    private static readonly (RaceOverlay.App.WidgetKind Kind, string Folder)[] WidgetFolders =
    [
        (RaceOverlay.App.WidgetKind.Standings, Localization.Labels.cT()),
        (RaceOverlay.App.WidgetKind.Relative, Localization.Labels.cs()),
        (RaceOverlay.App.WidgetKind.Fuel, Localization.Labels.ct()),
        (RaceOverlay.App.WidgetKind.TrackMap, Localization.Labels.cu()),
        (RaceOverlay.App.WidgetKind.Weather, Localization.Labels.cS()),
        (RaceOverlay.App.WidgetKind.Wind, Localization.Labels.cU()),
        (RaceOverlay.App.WidgetKind.CarLeftRight, Localization.Labels.cV()),
        (RaceOverlay.App.WidgetKind.Pedals, Localization.Labels.bF()),
        (RaceOverlay.App.WidgetKind.Abs, Localization.Labels.tF()),
        (RaceOverlay.App.WidgetKind.Inputs, Localization.Labels.bO()),
        (RaceOverlay.App.WidgetKind.InputsPanel, Localization.Labels.tf()),
        (RaceOverlay.App.WidgetKind.ReferenceGraph, Localization.Labels.Lk()),
        (RaceOverlay.App.WidgetKind.PitHelper, Localization.Labels.CK()),
        (RaceOverlay.App.WidgetKind.Dash, Localization.Labels.cQ())
    ];

    /// <summary>Renders every widget of a simulated race into numbered image sequences, one folder per widget.</summary>
    public static (string outputFolder, int frames, int width, int height)[] BuildWidgetCueFiles(
        string folder,
        double seconds,
        double framesPerSecond,
        double startSeconds,
        CancellationToken cancellationToken,
        RaceOverlay.App.Settings? settings = null,
        float scale = 1f,
        LapTiming.TrackShape? circuit = null)
    {
        // Turns on every listed widget through with-expressions, so a passed settings object keeps
        // its own values and a null one is replaced by defaults.
        settings = WidgetFolders.Aggregate(settings ?? new(), (s, w) => s with { Widgets = s.Widgets.With(w.Kind, s.Widgets.Get(w.Kind) with { Enabled = true }) });
        var culture = CultureInfo.InvariantCulture;
        var frames = Math.Round(seconds * framesPerSecond);            // clip of the given seconds at the given frame rate
        if (frames > MaxFrames)
        {
            throw new InvalidOperationException(frames.ToString(Localization.Labels.aD(), culture) + Localization.Labels.TZ() + MaxFrames.ToString(culture) + Localization.Labels.aQ());
        }
        // A request that rounds to zero frames is raised to one, so each widget still gets at
        // least one image.
        var frameCount = (int)Math.Max(frames, 1);
        // The last frame's instant must not pass 2700 seconds; starting at 2695 s, 300 frames at
        // 30 fps end at 2695 + 299/30 ≈ 2704.97 s and throw.
        if (startSeconds + (frameCount - 1) / framesPerSecond > 2700)
        {
            throw new InvalidOperationException(
                Localization.Labels.Tz() + 2700.0.ToString(Localization.Labels.aD(), culture) + Localization.Labels.tA() + frameCount.ToString(culture) + Localization.Labels.ta() + framesPerSecond.ToString(culture) + Localization.Labels.tB() + startSeconds.ToString(culture) + Localization.Labels.tb());
        }
        foreach (var (_, folderName) in WidgetFolders)
        {
            // Creates the widget's folder if needed, then removes only files whose names are all
            // digits and carry the frame extension, so frames left by a longer earlier export
            // cannot trail the new sequence while other files stay.
            foreach (var file in Directory.EnumerateFiles(Directory.CreateDirectory(Path.Combine(folder, folderName)).FullName, Localization.Labels.tC())
                .Where(f => f.EndsWith(Localization.Labels.DK(), StringComparison.OrdinalIgnoreCase) && Path.GetFileNameWithoutExtension(f).All(char.IsAsciiDigit)))
            {
                File.Delete(file);
            }
        }
        // Per-kind arrays are indexed by (int)kind, which works only while the enum's values run
        // from zero without gaps.
        var kinds = Enum.GetValues<RaceOverlay.App.WidgetKind>().Length;
        var size = new System.Numerics.Vector2[kinds];
        // frameOf[kind][f] is the render count a widget shows at frame f, with 0 meaning it did
        // not render in the refresh just before that frame.
        var frameOf = new int[kinds][];
        for (var kind = 0; kind < kinds; kind++)
        {
            frameOf[kind] = new int[frameCount];
        }
        // Largest rounded size each widget reached over the frames where it showed; every frame of
        // that widget is saved at this one size.
        var (maxWidth, maxHeight) = (new int[kinds], new int[kinds]);
        // First pass: nothing is drawn, only sizes and per-frame render counts are recorded.
        Simulate(settings, circuit, frameCount, framesPerSecond, startSeconds, cancellationToken, OnRender, OnFrame);
        // A widget that never rendered during the clip is measured on its own and that size is used instead.
        foreach (var (kind, _) in WidgetFolders)
        {
            if (maxWidth[(int)kind] <= 0)
            {
                var css = WidgetHost.Make(kind, settings, false, null, false, false).Css * scale;
                (maxWidth[(int)kind], maxHeight[(int)kind]) = ((int)MathF.Round(css.X), (int)MathF.Round(css.Y));
            }
        }
        // Maps each (kind, render count) to the earliest frame showing that render; TryAdd keeps
        // the first, so a render shown on frames 4 to 9 maps to 4 and is drawn only into file
        // number 5.
        var firstRender = new Dictionary<(int, int), int>();
        for (var kind = 0; kind < kinds; kind++)
        {
            for (var f = 0; f < frameCount; f++)
            {
                if (frameOf[kind][f] > 0)
                {
                    firstRender.TryAdd((kind, frameOf[kind][f]), f);
                }
            }
        }
        // Frame index of each widget's first blank image, or -1 until one is written; later blank
        // frames copy that file.
        var savedFrame = new int[kinds];
        Array.Fill(savedFrame, -1);
        var renderer = new GraphicsHost(false);
        try
        {
            // Second pass replays the same race on a fresh FakeClock: OnPlay draws renders as they
            // happen, OnSaved fills every frame's file, and the cues recorded in this pass feed
            // the cue file.
            var played = Simulate(settings, circuit, frameCount, framesPerSecond, startSeconds, cancellationToken, OnPlay, OnSaved);
            // The clip start is passed in 100 ns clock ticks, so a start of 5 s becomes
            // 50,000,000, and the length is passed in seconds.
            WriteCues(folder, settings.Reference, played, (long)Math.Round(startSeconds * 10_000_000), frameCount / framesPerSecond);
            return [.. WidgetFolders.Select(w => (w.Folder, frameCount, maxWidth[(int)w.Kind], maxHeight[(int)w.Kind]))];
        }
        finally
        {
            renderer?.Dispose();
        }

        // File numbers are 1-based, so frame index 0 is saved as number 1.
        string FileOf(RaceOverlay.App.WidgetKind kind, int frame)
        {
            return Path.Combine(folder, WidgetFolders.First(w => w.Kind == kind).Folder, (frame + 1).ToString(Localization.Labels.yJ(), culture) + Localization.Labels.DK());
        }

        Vortice.Mathematics.SizeI SizeOf(RaceOverlay.App.WidgetKind kind)
        {
            return new Vortice.Mathematics.SizeI(maxWidth[(int)kind], maxHeight[(int)kind]);
        }

        // Only keeps the latest scaled size; OnFrame decides whether that size counts.
        void OnRender(RaceOverlay.App.WidgetKind kind, int count, WidgetHost.WidgetDisplay snapshot, RaceOverlay.Rendering.WidgetStyle style)
        {
            size[(int)kind] = snapshot.Css * scale;
        }

        // Called once per frame after the refreshes up to its instant; a widget's size counts
        // toward its maximum only on frames where it showed.
        void OnFrame(int frame, int[] order)
        {
            for (var kind = 0; kind < kinds; kind++)
            {
                frameOf[kind][frame] = order[kind];
                if (order[kind] != 0)
                {
                    maxWidth[kind] = Math.Max(maxWidth[kind], (int)MathF.Round(size[kind].X));
                    maxHeight[kind] = Math.Max(maxHeight[kind], (int)MathF.Round(size[kind].Y));
                }
            }
        }

        // Draws a render only if the first pass saw it on some frame; renders replaced before any
        // frame was taken are never drawn.
        void OnPlay(RaceOverlay.App.WidgetKind kind, int count, WidgetHost.WidgetDisplay snapshot, RaceOverlay.Rendering.WidgetStyle style)
        {
            if (firstRender.TryGetValue(((int)kind, count), out var frame))
            {
                renderer.SaveBitmapToFile(FileOf(kind, frame), SizeOf(kind), context => snapshot.Draw(context, style, scale, renderer));
            }
        }

        // Runs after each frame's refreshes in the second pass; a render count that differs from
        // the first pass throws, naming the 1-based frame, because the mapping to saved files
        // would no longer hold.
        void OnSaved(int frame, int[] order)
        {
            foreach (var (kind, _) in WidgetFolders)
            {
                var index = (int)kind;
                var count = order[index];
                if (count != frameOf[index][frame])
                {
                    throw new InvalidOperationException(Localization.Labels.yj() + (frame + 1).ToString());
                }
                var file = FileOf(kind, frame);
                // A widget's first blank frame gets an empty image at the widget's size; each
                // later blank frame copies that file.
                if (count == 0 && savedFrame[index] < 0)
                {
                    renderer.SaveBitmapToFile(file, SizeOf(kind), _ => { });
                    savedFrame[index] = frame;
                }
                else
                {
                    // Repeated content is copied from the frame where it was first saved; when
                    // that frame is this one, OnPlay has already written the file and nothing is
                    // copied.
                    var source = count == 0 ? savedFrame[index] : firstRender[(index, count)];
                    if (source != frame)
                    {
                        File.Copy(FileOf(kind, source), file, true);
                    }
                }
            }
        }
    }

    /// <summary>The simulated race a clip is rendered from: one car at a real-time pace.</summary>
    internal static RaceOverlay.Race.SimulatedRace CreateSimulatedRace(TimeProvider time, LapTiming.TrackShape? circuit = null)
    {
        return new(1, 2700, RaceOverlay.Telemetry.Pace.RealTime, time, 60, true, circuit, false);
    }

    /// <summary>
    /// Creates the simulated race and the widget host that renders it, with the given folder as its profile.
    /// </summary>
    internal static (RaceOverlay.Race.SimulatedRace race, WidgetHost overlays) CreateSession(RaceOverlay.App.Settings settings, string folder, TimeProvider time, RaceOverlay.App.ICuePlayer cues, LapTiming.TrackShape? circuit = null)
    {
        var race = CreateSimulatedRace(time, circuit);
        // Reference data and, when given, the track shape are written into the profile folder
        // before the WidgetHost is created on it.
        WriteSessionInfo(folder, race.Session);
        // A given circuit is stored under the session's track key with its length and points; a
        // failed save throws with the folder in the message.
        if (circuit != null && !LapTiming.TrackFileStore.Save(Path.Combine(folder, Localization.Labels.RB()), new LapTiming.TrackShape(LapTiming.TrackInfo.GetTrackKey(race.Session), circuit.Length, circuit.XPoints, circuit.YPoints)))
        {
            throw new IOException(Localization.Labels.tc() + folder);
        }
        var overlays = new WidgetHost(race, settings, new RaceOverlay.App.Log(folder), time, null, null, null, null, null, null, cues);
        return (race, overlays);
    }

    /// <summary>Stores the simulated race's lane for the session's track in the given folder.</summary>
    internal static void WriteSessionInfo(string folder, RaceOverlay.Telemetry.SessionInfo session)
    {
        new global::App.Fuel.Projection.ReferenceStore(Path.Combine(folder, Localization.Labels.tD())).Write(LapTiming.TrackInfo.GetTrackKey(session), RaceOverlay.Race.SimulatedRace.Lane);
    }

    private sealed class RecordingCuePlayer : RaceOverlay.App.ICuePlayer       // Records the cues played, and when
    {
        /// <summary>
        /// Each entry holds the FakeClock's tick count when the cue was played, in 100 ns units
        /// from the clock's zero.
        /// </summary>
        public readonly List<(long Time, RaceOverlay.Race.Cue Cue)> Cues;
        private FakeClock clock;

        public RecordingCuePlayer(FakeClock time)
        {
            clock = time;
            Cues = [];
        }

        public void Play(RaceOverlay.Race.Cue cue) => Cues.Add((clock.Ticks, cue));

        /// <summary>
        /// Volume and sound choices are ignored; only which cues play and when they play is kept.
        /// </summary>
        public double Volume { set { } }

        public void Sounds(string beepSound, string brakeSound)
        {
        }
    }
    
    private sealed class FakeClock : TimeProvider         // A TimeProvider that only moves when told to, so a render is reproducible.
    {
        private static readonly DateTimeOffset Epoch = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        public long Ticks = 0;

        /// <summary>
        /// A frequency of 10,000,000 makes timestamps equal TimeSpan ticks, so Ticks is both the
        /// timestamp and the offset from the fixed epoch.
        /// </summary>
        public override long TimestampFrequency => 10_000_000;

        public override long GetTimestamp() => Ticks;

        public override DateTimeOffset GetUtcNow() => Epoch.AddTicks(Ticks);

        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }
    
    private static void WriteCues(string folder, RaceOverlay.App.ReferenceOptions options, List<(long Time, RaceOverlay.Race.Cue Cue)> played, long start, double seconds)
    {
        var file = Path.Combine(folder, Localization.Labels.td());
        // With cues turned off, any existing cue file is removed and no sounds are written.
        if (!options.Cues)
        {
            File.Delete(file);
            return;
        }
        // Only cues in [start, end) are kept, timed from the clip start; start 50,000,000 and 2 s
        // give end 70,000,000, and a cue at 61,500,000 is written as 1.15 seconds.
        var end = start + (long)Math.Round(seconds * 10_000_000);
        var culture = CultureInfo.InvariantCulture;
        File.WriteAllLines(file, [Localization.Labels.tE(), .. played.Where(p => p.Time >= start && p.Time < end).Select(p => ((p.Time - start) / 10_000_000.0).ToString(Localization.Labels.mC(), culture) + Localization.Labels.mO() + p.Cue.ToString().ToLowerInvariant() + Localization.Labels.mO() + SoundName(p.Cue))]);
        // Both sound files are written whether or not either cue occurs, using the chosen beep and
        // brake sounds at the configured volume.
        foreach (var cue in new[] { RaceOverlay.Race.Cue.Beep, RaceOverlay.Race.Cue.Brake })
        {
            File.WriteAllBytes(Path.Combine(folder, SoundName(cue)), RaceOverlay.App.CueSound.Wav(cue == RaceOverlay.Race.Cue.Brake ? options.BrakeSound : options.BeepSound, options.Volume));
        }
        // A cue's file name is built from its chosen sound in lower case and is used both in the
        // CSV rows and for the WAV files.
        string SoundName(RaceOverlay.Race.Cue cue) => Localization.Labels.yK() + (cue == RaceOverlay.Race.Cue.Brake ? options.BrakeSound : options.BeepSound).ToLowerInvariant() + Localization.Labels.yk();
    }
    
    private static List<(long Time, RaceOverlay.Race.Cue Cue)> Simulate(RaceOverlay.App.Settings settings, LapTiming.TrackShape? circuit, int frames, double framesPerSecond, double startSeconds, CancellationToken cancellationToken,
        Action<RaceOverlay.App.WidgetKind, int, WidgetHost.WidgetDisplay, RaceOverlay.Rendering.WidgetStyle> onRender, Action<int, int[]> onFrame)
    {
        // Each run gets its own temporary profile folder, which the outer finally removes.
        var folder = Path.Combine(Path.GetTempPath(), Localization.Labels.te() + Guid.NewGuid().ToString(Localization.Labels.RL()));
        int tickRate = 0;
        try
        {
            var time = new FakeClock();
            var player = new RecordingCuePlayer(time);
            var (race, overlays) = CreateSession(settings, folder, time, player, circuit);
            using (race)
            {
                try
                {
                    tickRate = race.TickRate;
                    var kinds = Enum.GetValues<RaceOverlay.App.WidgetKind>().Length;
                    var widgets = new WidgetHost.WidgetDisplay?[kinds];         // last render per widget
                    var since = new long[kinds];             // when each widget's current render started
                    var count = new int[kinds];                // renders per widget
                    var pending = new bool[kinds];          // rendered since the current frame was taken
                    var order = new int[kinds];              // render count per widget at the current frame
                    overlays.WidgetRendered = Rendered;
                    long next = 0;
                    // Clock ticks per telemetry tick, by integer division; a tick rate of 60 gives
                    // 166,666.
                    var real = TimeSpan.TicksPerSecond / tickRate;
                    for (var f = 0; f < frames; f++)
                    {
                        // Frame f takes in every refresh up to two clock ticks past its instant,
                        // so a refresh that Seam places one tick past a telemetry tick at that
                        // instant still belongs to that frame.
                        var last = (long)Math.Round((startSeconds + f / framesPerSecond) * 10_000_000) + 2;
                        while (next <= last)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            time.Ticks = next;
                            // Cleared before every refresh, so at frame time pending marks only
                            // widgets that rendered in the last refresh.
                            Array.Clear(pending);
                            overlays.Refresh();
                            // The first refresh waits for the track shape to load, so the shape is
                            // present from the first step instead of whenever the background load
                            // finishes.
                            if (next == 0)
                            {
                                overlays.Shapes.GetLoadTask(LapTiming.TrackInfo.GetTrackKey(race.Session))?.Wait(cancellationToken);
                            }
                            long step = TimeSpan.FromMilliseconds(OverlayHost.ComputeWaitMs(overlays.Connected, overlays.FastEvery)).Ticks;
                            // When the host wants every row, or is connected and would poll faster
                            // than telemetry ticks, the clock jumps to just past the next
                            // telemetry tick; otherwise it advances by the host's wait.
                            next = overlays.EveryRow || (overlays.Connected && step < real) ? Seam(next) : next + step;
                        }
                        for (var kind = 0; kind < kinds; kind++)
                        {
                            // A widget not rendered in the last refresh reports 0, which the
                            // callbacks treat as showing nothing.
                            order[kind] = pending[kind] ? count[kind] : 0;
                        }
                        onFrame(f, order);
                    }
                    return player.Cues;

                    void Rendered(RaceOverlay.App.WidgetKind kind, WidgetHost.WidgetDisplay snapshot, TimeSpan elapsed)
                    {
                        int file = (int)kind;
                        pending[file] = true;
                        // A snapshot whose display matches the previous one, or that arrives
                        // before elapsed has passed since the previous counted render began, is
                        // not counted, although the widget is still marked pending.
                        if (widgets[file] is { } previous && (snapshot.Display.Equals(previous.Display) || time.GetElapsedTime(since[file]) < elapsed))
                        {
                            return;
                        }
                        widgets[file] = snapshot;
                        since[file] = time.GetTimestamp();
                        onRender(kind, ++count[file], snapshot, overlays.DisplayLook(kind));
                    }
                }
                finally
                {
                    overlays?.Dispose();
                }
            }
        }
        finally
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Left for the OS to clear up.
            }
        }

        // Ceiling of the telemetry tick's instant in clock ticks, plus one; at a tick rate of 60,
        // tick 1 gives 166,667 + 1 = 166,668.
        long Cut(long tick) => (tick * 10_000_000 + tickRate - 1) / tickRate + 1;     // Just past the given tick, in clock ticks

        long Seam(long instant)              // The first tick past this instant
        {
            // Starts from the telemetry tick at or before the instant and moves forward until its
            // cut lies past it; at a tick rate of 60, Seam(0) returns 1 and Seam(1) returns
            // 166,668.
            var next = instant * tickRate / 10_000_000;
            while (Cut(next) <= instant)
            {
                next++;
            }
            return Cut(next);
        }
    }
}
