/*
 * Parses the command line and routes each recognised command to a headless routine, writing
 * results to the output writer and usage or errors to the error writer. Run matches the first
 * argument against each command using a guard that runs one of the argument parsers. A command
 * whose guard fails falls through to the usage text and exit code 2, and any exception becomes a
 * one-line error with exit code 1. The info path replays a file to its end while feeding
 * standings, fuel and wind readers, then prints a summary. The record path loops on a source,
 * creates the recorder once the source connects, and between updates waits on the data-ready
 * handle or the cancel token.
 */
using System.Globalization;
using System.IO;
using App.Fuel.Projection;
using LapTiming;
using PedalOverlay;
using RaceOverlay.Race;
using RaceOverlay.Telemetry;
using TwitchAuth;
using TwitchStreaming;

namespace RaceOverlay;

/// <summary>Command-line front end for the telemetry sources. It summarises a recorded
/// stream without running the overlay and records the live stream to a file. It also
/// dispatches the other headless tools. A bad argument line prints the usage and returns 2.
///
/// <list type="bullet">
///   <item><term><c>RaceOverlay info &lt;file&gt;</c></term>
///         <description>session identity (track, car, session), frame range, buffer sizing,
///         the current weather, and fuel, wind and standings summaries when the file carries
///         them. Drives a <see cref="PlaybackSource"/> at <see cref="Pace.Fast"/> to the end
///         of the file.</description></item>
///   <item><term><c>RaceOverlay record &lt;file&gt; [--seconds N]</c></term>
///         <description>capture the live stream to a new file. It stops after N seconds when
///         given, or on cancel. It waits on the source's data-ready signal rather than
///         polling.</description></item>
/// </list></summary>
public static partial class Cli
{
    /// <summary>
    /// Returns the exit code of the chosen routine. The optional cancel token, live source and
    /// clock are passed through so record can run without a real connection, and a null clock falls
    /// back to the system clock.
    /// </summary>
    public static int Run(string[] args, TextWriter output, TextWriter error,
        CancellationToken cancel = default, ITelemetrySource? live = null,
        TimeProvider? clock = null)
    {
        try
        {
            // An empty argument list gives an empty command, which matches no case and prints the
            // usage.
            var command = args.Length > 0 ? args[0] : "";
            switch (command)
            {
                // info takes exactly one path that does not start with '-', so both 'info a.ibt
                // --x' and 'info -x' fall through to the usage.
                case "info" when args.Length == 2 && !args[1].StartsWith('-'):
                    return ReportPlayback(args[1], output, error);
                case "record" when ParseWithOptionalLimit(args, out var file, out var seconds):
                    return RecordTelemetry(file, seconds, output, cancel, live, clock ?? TimeProvider.System);
                // --live is removed before parsing so it may appear anywhere without being taken
                // as the positional file. Its presence is read separately, and a missing limit
                // defaults to 60 seconds.
                case "record-sample" when ParseWithOptionalLimit(args.Where(a => a != "--live").ToArray(), out var file, out var seconds):
                    return RunRenderBenchmark(file, seconds ?? 60, output, cancel, args.Contains("--live"));
                case "show-diagnostics" when ParseWithBackground(args, out var file, out var background):
                    return Render(file, background, output);
                case "render" when ParseRaceOptions(args, out var file, out var seconds, out var window, out var start, out var settings, out var scale, out var track):
                    return WriteTrackLapStats(file, seconds, window, start, settings, scale, track, output, cancel);
                case "demo" when args.Length == 1:
                    return App.TrayApp.Run(true, false);
                // The channel argument must be accepted by NormalizeChannel (a non-null result),
                // otherwise the line falls through to the usage. A missing limit defaults to 30
                // seconds.
                case "diag" when ParseWithOptionalLimit(args, out var file, out var seconds) && TwitchStreamSource.NormalizeChannel(file) != null:
                    return CaptureChat(file, seconds ?? 30, output, cancel);
            }
            error.WriteLine("usage: RaceOverlay info <file.idbin|file.ibt>");
            error.WriteLine("       RaceOverlay record <file.idbin> [--seconds N]");
            error.WriteLine("       RaceOverlay record-sample <file|simulation> [--seconds N] [--live]");
            error.WriteLine("       RaceOverlay demo");
            error.WriteLine("       RaceOverlay diag <twitch-channel> [--seconds N]");
            error.WriteLine("       RaceOverlay show-diagnostics <folder> [--background image]");
            error.WriteLine("       RaceOverlay render <folder> [--seconds N] [--window fps] [--lap start-s] [--scale 0.5-4] [--settings data-folder] [--laps recording]");
            return 2;
        }
        catch (Exception ex)
        {
            // A bad file in the user's hand should read, not crash with a stack trace.
            error.WriteLine("error: " + ex.Message.ReplaceLineEndings(" "));
            // Exit code 1 keeps a runtime failure apart from the usage error's 2.
            return 1;
        }
    }

    /// <summary><c>command file [--background path]</c> — one positional path, one
    /// optional background image for the window.</summary>
    private static bool ParseWithBackground(string[] args, out string file, out string? background)
    {
        file = "";
        background = null;
        for (var i = 1; i < args.Length; i++)
        {
            if (args[i] == "--background")
            {
                // The pre-increment consumes the value. A missing value, a second --background or
                // a value starting with '-' rejects the whole line.
                if (++i >= args.Length || background != null || args[i].StartsWith('-'))
                    return false;
                background = args[i];
            }
            else if (args[i].StartsWith('-') || file.Length > 0)
                return false;
            else
                file = args[i];
        }
        // A line without a positional path is rejected, e.g. 'show-diagnostics --background x.png'
        // returns false.
        return file.Length > 0;
    }

    /// <summary><c>command &lt;file&gt; [--scale N] [--seconds N] [--window N] [--lap N] [--settings dir] [--laps file]</c>.</summary>
    private static bool ParseRaceOptions(string[] args,
        out string file, out double seconds, out double window, out double start,
        out string? settings, out double scale, out string? track)
    {
        // These defaults apply when a flag is absent: 10 seconds, window 30, lap start 60, scale
        // 1.
        file = ""; track = null; settings = null; seconds = 10; window = 30; start = 60; scale = 1;
        // Each numeric flag may appear once. A repeat rejects the line rather than letting the
        // later value win.
        bool sawSeconds = false, sawWindow = false, sawStart = false, sawScale = false;
        for (var i = 1; i < args.Length; i++)
        {
            var a = args[i];
            switch (a)
            {
                case "--scale":
                    if (sawScale) return false;
                    sawScale = true;
                    // The value is read at the already incremented index, so a trailing '--scale'
                    // with nothing after it fails. A scale outside 0.5 to 4, e.g. 5, also rejects
                    // the line.
                    if (!TryParseNumberAt(args, ++i, out scale) || scale is < 0.5 or > 4) return false;
                    break;
                case "--seconds":
                    if (sawSeconds) return false;
                    sawSeconds = true;
                    if (!TryParseNumberAt(args, ++i, out seconds) || seconds <= 0) return false;
                    break;
                case "--window":
                    if (sawWindow) return false;
                    sawWindow = true;
                    if (!TryParseNumberAt(args, ++i, out window) || window <= 0) return false;
                    break;
                case "--lap":
                    if (sawStart) return false;
                    sawStart = true;
                    // Zero is allowed for the lap start, while seconds and window must be
                    // positive.
                    if (!TryParseNumberAt(args, ++i, out start) || start < 0) return false;
                    break;
                case "--settings":
                    // The folder must exist at parse time, so a missing folder prints the usage
                    // rather than an error message.
                    if (settings != null || ++i >= args.Length || !Directory.Exists(args[i])) return false;
                    settings = args[i];
                    break;
                case "--laps":
                    // Like --settings, a second --laps or a path that does not exist rejects the
                    // line.
                    if (track != null || ++i >= args.Length || !File.Exists(args[i])) return false;
                    track = args[i];
                    break;
                default:
                    // An unknown flag or a second positional argument rejects the line.
                    if (a.StartsWith('-') || file.Length > 0) return false;
                    file = a;
                    break;
            }
        }
        return file.Length > 0;
    }

    /// <summary>
    /// Reads args[index] as an invariant-culture float, so '1.5' parses the same under any locale.
    /// An index past the end, unparseable text, NaN or infinity returns false with the value left
    /// at 0.
    /// </summary>
    private static bool TryParseNumberAt(string[] args, int index, out double value)
    {
        value = 0;
        return index < args.Length
            && double.TryParse(args[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && double.IsFinite(value);
    }

    /// <summary><c>command file [--seconds N]</c> — one positional argument and an
    /// optional positive limit in seconds.</summary>
    private static bool ParseWithOptionalLimit(string[] args, out string file, out double? seconds)
    {
        file = "";
        seconds = null;
        var sawFile = false;
        for (var i = 1; i < args.Length; i++)
        {
            // Unlike the race options, a repeated --seconds is accepted and the last value wins.
            if (args[i] == "--seconds")
            {
                // Rejects a missing value, NaN, infinity, zero and negatives, so '--seconds 0'
                // returns false.
                if (++i >= args.Length
                    || !double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
                    || !double.IsFinite(s) || s <= 0)
                    return false;
                seconds = s;
            }
            else
            {
                // Any token starting with '-' other than --seconds, or a second positional
                // argument, rejects the line.
                if (args[i].StartsWith('-') | sawFile) return false;
                file = args[i];
                sawFile = true;
            }
        }
        return sawFile;
    }

    private static int ReportPlayback(string path, TextWriter output, TextWriter error)
    {
        // Fast pace drains the file as quickly as Update returns frames. The using disposes the
        // source on every exit, including exceptions that Run catches.
        using var source = PlaybackSource.Open(path, Pace.Fast, null);
        long frames = 0;
        double firstTime = 0;
        double lastTime = 0;
        // -1 matches no layout version, so the first frame always triggers the variable lookups
        // below.
        var layout = -1;
        VarInfo? timeVar = null;
        RaceTracker? tracker = null;
        FuelCalculator? fuel = null;
        WindTelemetryReader? wind = null;
        while (source.Update())
        {
            // Variables are looked up again whenever the layout version changes, so SessionTime is
            // still found if the variable set changes mid-stream. Each reader is created at most
            // once, the first time its variable appears, and is kept afterwards.
            if (source.LayoutVersion != layout)
            {
                layout = source.LayoutVersion;
                timeVar = source.Frame.Vars.Find("SessionTime");
                if (source.Frame.Vars.Find("CarIdxLapDistPct") != null && tracker == null)
                    tracker = new RaceTracker();
                if (source.Frame.Vars.Find("FuelLevel") != null && fuel == null)
                    fuel = new FuelCalculator(null);
                if (source.Frame.Vars.Find("WindVel") != null && wind == null)
                    wind = new WindTelemetryReader();
            }
            // The tracker is updated before the fuel calculator reads it, so each frame's fuel
            // update sees that frame's standings.
            tracker?.Update(source);
            if (tracker != null)
                fuel?.UpdateCar(tracker); // a timed race's laps left come from the leader, as in the overlay
            fuel?.Update(source);
            if (timeVar != null)
            {
                // Only the first frame sets firstTime. Later frames move only lastTime, so the
                // duration spans first to last SessionTime.
                lastTime = source.Frame.GetDouble(timeVar, 0);
                if (frames == 0)
                    firstTime = lastTime;
            }
            frames++;
        }
        // A playback error ends the loop, but a summary of what was read is still printed after
        // the warning.
        if (source.LastError != null)
            error.WriteLine("warning: " + source.LastError);

        var frame = source.Frame;
        var session = source.Session;
        // Without SessionTime the duration is frame intervals divided by tick rate, e.g. 601
        // frames at 60 Hz give 600 / 60 = 10.0 s. Zero frames give 0, and the Max keeps a zero
        // tick rate from dividing by zero.
        var duration = timeVar != null
            ? lastTime - firstTime
            : Math.Max(frames - 1, 0) / (double)Math.Max(source.TickRate, 1);
        var inv = CultureInfo.InvariantCulture;
        var carIndex = session?.DriverCarIdx ?? -1;
        var driver = session?.Drivers.FirstOrDefault(d => d.CarIdx == carIndex);
        var sessionNum = -1;
        // Prefers the session number from the last frame. With no frames or no such variable, it
        // falls back to the last session listed in the session info, and stays -1 when there is
        // none.
        var sessionVar = frame.Vars.Find("SessionNum");
        if (sessionVar != null && frames > 0)
            sessionNum = frame.GetInt(sessionVar, 0);
        else if (session != null && session.Sessions.Count > 0)
            sessionNum = session.Sessions[session.Sessions.Count - 1].SessionNum;
        var sessionEntry = session?.Sessions.FirstOrDefault(s => s.SessionNum == sessionNum);

        output.WriteLine("file:    " + Path.GetFileName(path));
        output.WriteLine($"track:   {TextOrPlaceholder(session?.TrackDisplayName)} / {TextOrPlaceholder(session?.TrackConfigName)}, {TextOrPlaceholder(session?.TrackLength)}");
        output.WriteLine("car:     " + TextOrPlaceholder(driver?.CarScreenName));
        // Invariant culture keeps the counts and decimals formatted the same on every locale.
        output.WriteLine(string.Create(inv,
            $"session: {TextOrPlaceholder(sessionEntry?.SessionType)} #{sessionNum}, {session?.Drivers.Count ?? 0} drivers, {session?.Sectors.Count ?? 0} sectors"));
        output.WriteLine(string.Create(inv, $"frames:  {frames} @ {source.TickRate} Hz, {duration:F1} s"));
        output.WriteLine(string.Create(inv, $"vars:    {frame.Vars.Count}, buffer {frame.Vars.BufLen} bytes"));
        // Weather, fuel, wind and standings print only when frames were read, because each is
        // built from the state left by the last frame.
        output.WriteLine(frames > 0 ? DescribeWeather(WeatherModel.From(frame, session)) : "weather: (no frames)");
        if (fuel != null && frames > 0)
        {
            var plan = Analysis.Project(fuel, default(DisplayFormat), false);
            output.WriteLine(TelemetryFormatter.BuildTimingSummary(in plan, fuel.CleanLaps));
        }
        if (wind != null && frames > 0)
        {
            var reading = wind.Read(source, UnitSystem.Metric);
            output.WriteLine(TelemetryFormatter.BuildArrowSummary(in reading));
        }
        if (tracker == null || frames == 0)
            output.WriteLine("standings: (no data)");
        else
            foreach (var line in SessionReport.Lines(tracker))
                output.WriteLine(line);
        return 0;
    }

    /// <summary>
    /// Builds one line of weather fields, with a dash for each value the model lacks. The wet flag
    /// is added only when it is explicitly true, so both null and false leave it out.
    /// </summary>
    private static string DescribeWeather(WeatherModel weather)
    {
        var parts = new List<string>
        {
            weather.Sky ?? "—",
            "rain " + FormatOptional(weather.RainPct, "F0") + "%",
            "air " + FormatOptional(weather.AirC, "F1") + SecondaryLabel,
            "track " + FormatOptional(weather.TrackC, "F1") + SecondaryLabel,
            "humidity " + FormatOptional(weather.HumidityPct, "F0") + "%",
            weather.TrackState ?? "—",
        };
        if (weather.DeclaredWet == true)
            parts.Add("declared wet");
        if (weather.TrackUsage.Length > 0)
            parts.Add(weather.TrackUsage);
        return "weather: " + string.Join(ListSeparator, parts);
    }

    /// <summary>
    /// For example, 21.46 with "F1" gives "21.5", and null gives "—".
    /// </summary>
    private static string FormatOptional(double? value, string format) =>
        value is { } v ? v.ToString(format, CultureInfo.InvariantCulture) : "—";

    private static string TextOrPlaceholder(string? text) =>
        string.IsNullOrEmpty(text) ? "—" : text;

    private static int RecordTelemetry(string path, double? seconds, TextWriter output,
        CancellationToken cancel, ITelemetrySource? injected, TimeProvider clock)
    {
        // An injected source replaces the live connection when given, and the using disposes
        // whichever one is used.
        using var source = injected ?? new LiveSource("Local\\IRSDKMemMapFileName", "Local\\IRSDKDataValidEvent", clock);
        // These checks run before any recorder exists, so an existing file is never opened for
        // writing. Both exceptions reach Run's catch and become exit code 1.
        if (File.Exists(path))
            throw new IOException("refusing to overwrite " + path + " (file exists)");
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (folder != null && !Directory.Exists(folder))
            throw new DirectoryNotFoundException("no such folder: " + folder + "");

        Recorder? recorder = null;
        long started = 0;
        try
        {
            // The freshness flag from the first Update feeds the first Record call. Each later
            // pass takes it from the Update at the end of the loop.
            var fresh = source.Update();
            if (source.State != SourceState.Connected)
                output.WriteLine("waiting for the sim…");
            while (true)
            {
                // The recorder and the limit timer start only when the source first reports
                // Connected, so time spent waiting for the sim does not count against --seconds.
                if (recorder == null && source.State == SourceState.Connected)
                {
                    recorder = new Recorder(path, clock);
                    started = clock.GetTimestamp();
                    output.WriteLine("recording to " + path);
                }
                recorder?.Record(source, fresh);
                // Cancellation is checked after the current frame is recorded, so the last frame
                // read is still written.
                if (cancel.IsCancellationRequested)
                    break;
                // The limit is measured on the injected clock, so a fake TimeProvider can end the
                // recording deterministically. With --seconds 5, the loop stops on the first pass
                // at least 5 s after connection.
                if (recorder != null && seconds is { } limit && clock.GetElapsedTime(started).TotalSeconds >= limit)
                    break;
                WaitForData(source, cancel);
                fresh = source.Update();
            }
        }
        finally
        {
            // Disposal in finally runs even if Record or Update throws, and it happens before the
            // file size is read below.
            recorder?.Dispose();
        }
        // The size is in MiB, e.g. 3,145,728 bytes / 1,048,576 = 3.0 MB. With no recorder no file
        // was created, so the size is 0 and the path is not touched.
        var megabytes = recorder == null ? 0 : new FileInfo(path).Length / 1048576.0;
        output.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"recorded {recorder?.Rows ?? 0} rows, {megabytes:F1} MB"));
        return 0;
    }

    private static void WaitForData(ITelemetrySource source, CancellationToken cancel)
    {
        // The data-ready handle is used only while connected.
        var ready = source.State == SourceState.Connected ? source.DataReady : null;
        if (ready == null)
        {
            // Without a handle, the wait sleeps on the cancel handle: 20 ms when connected and 250
            // ms while waiting for the sim. A cancel wakes it early.
            cancel.WaitHandle.WaitOne(source.State == SourceState.Connected ? 20 : 250);
            return;
        }
        // Wakes on new data, on cancel, or after 20 ms, whichever comes first, so a missed signal
        // delays the loop by at most 20 ms.
        WaitHandle.WaitAny(new WaitHandle[] { ready, cancel.WaitHandle }, 20);
    }

    /// <summary>
    /// The literal "simulation" selects a simulated race instead of a file. Any other path is
    /// played back at real-time pace on the given clock.
    /// </summary>
    internal static ITelemetrySource OpenSource(string path, TimeProvider? clock = null) =>
        path == "simulation"
            ? SimulatedRace.Demo(1, clock)
            : PlaybackSource.Open(path, Pace.RealTime, clock);
}
