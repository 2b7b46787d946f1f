using System.Numerics;
using App.Fuel.Projection;
using LapTiming;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using RaceOverlay.Streaming;
using RaceOverlay.Telemetry;
using TwitchAuth;
using Vortice.Direct2D1;

namespace PedalOverlay;

/// <summary>
/// The overlay engine. It owns the per-frame state of one telemetry source (the race tracker, fuel, the reference lap,
/// weather, wind, traffic, the pit loss, the lap log and the board builders), reads the source each poll and makes the
/// display of every widget that is turned on and may show, each at its widget's rate. The displays need no window or
/// device: with <see cref="OverlayDependencies"/> they go to the widgets' windows (WidgetHost.Windows.cs), and every
/// display made is handed to <see cref="WidgetRendered"/>.
/// </summary>
internal sealed partial class WidgetHost : IDisposable
{
    /// <summary>
    /// Arrays are sized by this and indexed by (int)kind, which holds only while the enum's values
    /// run from 0 without gaps.
    /// </summary>
    private static readonly WidgetKind[] Kinds = Enum.GetValues<WidgetKind>();

    // Redraws a second per widget group for Settings.Motion Smooth, Balanced and Light (the Performance page's words):
    // the inputs follow every row up to these, the map and the wind arrow move at the second, the boards at the third.
    private static readonly (double Inputs, double Moving, double Boards)[] Rates = [(60, 30, 4), (30, 15, 2), (15, 5, 1)];

    private readonly ITelemetrySource source;
    private readonly Log log;
    private readonly TimeProvider clock;
    private readonly Action<Func<Settings, Settings>>? save;
    private readonly string dataDir;
    private readonly OverlayDependencies? dependencies;
    private readonly EventHub? hub;

    private readonly WidgetVisibility visibility = new();
    private readonly RaceTracker tracker = new();
    private readonly FuelCalculator fuel;
    private readonly ReferenceTracker reference;
    private readonly TraceSampler referenceTrace = new();
    private readonly TelemetryBuffer inputs = new();
    private readonly WeatherReader weather;
    private readonly WindTelemetryReader wind = new();
    private readonly TrafficAdvisor traffic = new();
    private readonly PaceTracker pitLoss;
    private readonly OverlapLayoutBuilder overlap = new();
    private readonly LapLog laps = new();

    private readonly WidgetDisplay?[] displays = new WidgetDisplay?[Kinds.Length];
    /// <summary>
    /// When each kind was last made. 0 makes it due at once.
    /// </summary>
    private readonly long[] madeAt = new long[Kinds.Length];
    private readonly WidgetStyle[] looks = new WidgetStyle[Kinds.Length];

    private Settings settings;
    private (double Inputs, double Moving, double Boards) rates;
    private DisplayFormat format;
    private UnitSystem units;
    private PedalColors colors;
    private string? wheel;
    private FuelPlan lapPlan = FuelPlan.Initial;
    private int planLaps = -1;
    private PitLane? lane;
    /// <summary>
    /// NaN while the car is off pit road, the lap fraction where it entered while on it.
    /// </summary>
    private double laneEntry = double.NaN;
    private string trackKey = "";
    private int sessionVersion = -1;
    private InputFrame frame = InputFrame.Empty;
    private float rpm;
    private ShiftLights lights = DashState.DefaultLightThresholds;
    /// <summary>
    /// NaN while ABS is on, else the time of the first row after it went off.
    /// </summary>
    private double absReleased = double.NaN;
    private long renders;
    private (string Class, int Count)[] sessionClasses = [];

    // The player's inputs and the car's other readings, bound again when the source's layout changes.
    private int layoutVersion = -1;
    private VarInfo? timeVar, throttleVar, brakeVar, clutchVar, steeringVar, steeringMaxVar, gearVar, absVar, speedVar,
        lapDistVar, rpmVar, onPitRoadVar, bestLapVar, deltaVar, deltaOkVar, warningsVar, surfaceVar, yawNorthVar, timeOfDayVar,
        brakeBiasVar;
    private bool onPitRoad, limiter;
    /// <summary>
    /// 3 before any row and when the surface variable is missing.
    /// </summary>
    private int playerSurface = 3;

    public WidgetHost(ITelemetrySource source, Settings settings, Log log, TimeProvider? clock = null,
        Action<Func<Settings, Settings>>? save = null, string? dataDir = null, string? recordingsFolder = null,
        OverlayDependencies? dependencies = null, RecordingOptions? recordings = null, EventHub? hub = null,
        ICuePlayer? cues = null)
    {
        this.source = source;
        this.log = log;
        this.clock = clock ?? TimeProvider.System;
        this.save = save;
        // Without a folder of its own the engine keeps its data beside its log (a cue export's profile folder).
        this.dataDir = dataDir ?? Path.GetDirectoryName(log.Dir)!;
        this.dependencies = dependencies;
        this.hub = hub;
        // The default store's file name, kept in this engine's data folder.
        fuel = new FuelCalculator(Path.Combine(this.dataDir, Path.GetFileName(FuelPerLapStore.DefaultPath)));
        weather = new WeatherReader(this.clock);
        reference = new ReferenceTracker(this.dataDir, visibility, cues, log.Write);
        pitLoss = new PaceTracker(() => new PitLossStore(Path.Combine(this.dataDir, PitLossFile)));
        this.settings = settings;
        ApplySettings(settings);
        OpenShapes(recordingsFolder, recordings);
    }

    private const string PitLossFile = "pitloss.txt";

    /// <summary>Each display as it is made: its kind, the display, and the least time between two of its kind.</summary>
    public Action<WidgetKind, WidgetDisplay, TimeSpan>? WidgetRendered { get; set; }

    /// <summary>Displays made, counted for the performance readout.</summary>
    public long Renders => Interlocked.Read(ref renders);

    public ReferenceStatus ReferenceStatus => reference.Status;

    /// <summary>The session's classes and their car counts, for the class colour choice.</summary>
    public (string Class, int Count)[] SessionClasses => Volatile.Read(ref sessionClasses);

    public bool Connected => source.State == SourceState.Connected;

    public bool SourceEnded => source.State == SourceState.Ended;

    /// <summary>The poll interval when a widget moves faster than the host's 100 ms; null otherwise.</summary>
    public TimeSpan? FastEvery { get; private set; }

    /// <summary>True when a shown widget follows every row, so the host wakes for each one.</summary>
    public bool EveryRow { get; private set; }

    /// <summary>The source's new-row signal while every row is wanted.</summary>
    public WaitHandle? RowReady => EveryRow ? source.DataReady : null;

    /// <summary>How often to look for a row while every row is wanted and the source does not signal them.</summary>
    public TimeSpan? RowPoll => EveryRow && source.DataReady is null ? TimeSpan.FromSeconds(1d / Math.Max(1, source.TickRate)) : null;

    /// <summary>The displays last made, by kind; null where a widget is not shown.</summary>
    internal IReadOnlyList<WidgetDisplay?> Displays => displays;

    public WidgetStyle DisplayLook(WidgetKind kind) => looks[(int)kind];

    public void ApplySettings(Settings next)
    {
        settings = next;
        units = UnitsOf(next);
        format = FormatOf(next);
        colors = PedalColors.FromOptions(next.PedalColors);
        // Each widget's look, read from its colours here rather than on every frame it is drawn.
        foreach (var kind in Kinds)
            looks[(int)kind] = WidgetStyle.FromSettings(next, kind);
        // An empty name is no picture: the Pedals draw their own wheel.
        wheel = next.Pedals.Wheel.Length == 0 ? null : WheelPicture.Usable(dataDir, next.Pedals.Wheel, log);
        fuel.Margin = next.Fuel.Margin;
        fuel.AverageLaps = next.Fuel.AverageLaps;
        fuel.FuelAtEndSelected = next.Fuel.FuelAtEndMode == "Selected";
        planLaps = -1;
        reference.ApplyOptions(next.Reference);
        tracker.ClassColours = ClassColorMap.FromUserColors(next.ClassColors);
        // An unknown Motion gives -1, raised to 0, so it reads as Smooth.
        rates = Rates[Math.Max(0, Array.IndexOf(["Smooth", "Balanced", "Light"], next.Motion))];
        bool inputs = Kinds.Any(k => GroupOf(k) == 0 && next.Widgets.Get(k).Enabled);
        bool moving = Kinds.Any(k => GroupOf(k) == 1 && next.Widgets.Get(k).Enabled);
        // The fastest group that is turned on. Above 10 a second it shortens the poll: inputs on
        // Balanced give 30, so about 33 ms. Boards on Light give 1, so no fast poll.
        double fastest = inputs ? rates.Inputs : moving ? rates.Moving : rates.Boards;
        FastEvery = fastest > 10 ? TimeSpan.FromSeconds(1 / fastest) : null;
        // Every row once the inputs redraw at least as often as the source ticks, say 60 against
        // 60.
        EveryRow = inputs && rates.Inputs >= source.TickRate;
        // After a settings change every widget is made again at the next poll.
        Array.Clear(madeAt);
        AppliedToWindows();
    }

    /// <summary>Reads the next row and, on one, redraws the widgets that follow the inputs; false when there was none.</summary>
    public bool Update()
    {
        if (!ReadRow())
            return false;
        Make(inputsOnly: true);
        return true;
    }

    /// <summary>A full poll: reads the source, updates everything the engine owns and makes every shown widget's display.</summary>
    public void Refresh()
    {
        // The rest of the poll runs even when no new row came.
        ReadRow();
        reference.Update(source, Connected && source.Session is not null, true);
        if (reference.Lap is { } lap)
            referenceTrace.Advance(lap, reference.Version, reference.Zones, frame.LapDist);
        if (source.SessionVersion != sessionVersion)
            OnSession();
        ReadBoards();
        Make(inputsOnly: false);
    }

    private bool ReadRow()
    {
        if (!source.Update())
            return false;
        visibility.Update(source);
        tracker.Update(source);
        fuel.UpdateCar(tracker);
        // Fuel and the pit loss read the tracker this same row has just updated.
        fuel.Update(source);
        pitLoss.Update(tracker);
        frame = ReadFrame(source.Frame);
        // Before inputs.Add, so Newest is still the previous row: ABS going off is seen on the
        // first row without it.
        if (frame.Abs)
            absReleased = double.NaN;
        else if (double.IsNaN(absReleased) && inputs.Newest.Abs)
            absReleased = frame.Time;
        inputs.Add(in frame);
        reference.UpdateCues(source, in frame);
        laps.Add(fuel);
        // LearnLane and RowRead use onPitRoad and playerSurface, which ReadFrame just set.
        LearnLane();
        RowRead();
        return true;
    }

    private void OnSession()
    {
        sessionVersion = source.SessionVersion;
        var session = source.Session;
        // Without a session the key is empty, which makes LearnLane and RowRead do nothing.
        trackKey = session is null ? "" : TrackInfo.GetTrackKey(session);
        pitLoss.SetStoreKey(trackKey);
        lane = trackKey.Length == 0 ? null : new ReferenceStore(Path.Combine(dataDir, Localization.Labels.tD())).Read(trackKey);
        lights = ShiftLightsOf(session);
        // A new array each session, published with Volatile so SessionClasses can read it on
        // another thread.
        Volatile.Write(ref sessionClasses, tracker.Roster.Classes.Select(c => (c.ClassName, c.CarIndices.Length)).ToArray());
        ReadPits(session);
        SessionChanged(session);
    }

    // The player's lane, learnt as the car drives it and kept for the track, so the pit exit knows it next time.
    private void LearnLane()
    {
        if (onPitRoadVar is null || trackKey.Length == 0 || !double.IsFinite(frame.LapDist))
            return;
        // The lane starts at the first row on pit road and ends at the first row off it.
        if (onPitRoad && double.IsNaN(laneEntry))
            laneEntry = frame.LapDist;
        else if (!onPitRoad && double.IsFinite(laneEntry))
        {
            var learnt = new PitLane(laneEntry, RejoinCalculator.Fraction(frame.LapDist - laneEntry));
            laneEntry = double.NaN;
            // Kept only when the stretch is above 0 and below half a lap and differs from the lane
            // already known.
            if (learnt.ExitWidthPct is > 0 and < 0.5 && learnt != lane)
                new ReferenceStore(Path.Combine(dataDir, Localization.Labels.tD())).Write(trackKey, (lane = learnt).Value);
        }
    }

    // Each kind when it is due: its display is made, handed on and shown; a kind that may not show loses its display.
    private void Make(bool inputsOnly)
    {
        long now = clock.GetTimestamp();
        foreach (var kind in Kinds)
        {
            int group = GroupOf(kind);
            if (inputsOnly && group != 0)
                continue;
            bool live = IsShown(kind);
            // In edit mode every widget turned on shows, with its sample where it has nothing of its own, to be placed.
            if (!live && !(EditMode && settings.Widgets.Get(kind).Enabled))
            {
                // A kind that may not show is hidden once, when its display is dropped.
                if (displays[(int)kind] is not null)
                {
                    displays[(int)kind] = null;
                    Show(kind, null);
                }
                continue;
            }
            // Boards at 4 a second are due every 250 ms.
            var every = TimeSpan.FromSeconds(1 / (group == 0 ? rates.Inputs : group == 1 ? rates.Moving : rates.Boards));
            // A kind without a display is made at once, whatever its timer.
            if (displays[(int)kind] is not null && clock.GetElapsedTime(madeAt[(int)kind], now) < every)
                continue;
            // In edit mode, a widget with nothing to show takes its sample. When neither exists,
            // madeAt stays and it is tried again next poll.
            var display = (live ? Build(kind) : null) ?? (EditMode ? Make(kind, settings, false, null, false, false) : null);
            if (display is null)
                continue;
            madeAt[(int)kind] = now;
            displays[(int)kind] = display;
            Interlocked.Increment(ref renders);
            WidgetRendered?.Invoke(kind, display, every);
            Show(kind, display);
        }
    }

    private bool IsShown(WidgetKind kind) =>
        settings.Widgets.Get(kind).Enabled && !hidden && Connected && source.Session is not null
        && visibility.IsWidgetVisible(kind, settings) && MayShow(kind);

    // 0: follows the inputs; 1: moves (the map, the wind arrow, the flags' blink); 2: a board.
    private static int GroupOf(WidgetKind kind) => kind switch
    {
        WidgetKind.Pedals or WidgetKind.Inputs or WidgetKind.InputsPanel or WidgetKind.ReferenceGraph or WidgetKind.Dash
            or WidgetKind.Abs or WidgetKind.CarLeftRight => 0,
        WidgetKind.TrackMap or WidgetKind.Wind or WidgetKind.FlagPanel => 1,
        _ => 2,
    };

    private InputFrame ReadFrame(TelemetryFrame row)
    {
        // The variables are looked up again only when the source's layout changes.
        if (source.LayoutVersion != layoutVersion)
        {
            layoutVersion = source.LayoutVersion;
            var vars = row.Vars;
            timeVar = vars.Find(Localization.Labels.SessionTime());
            throttleVar = vars.Find(Localization.Labels.Throttle());
            brakeVar = vars.Find(Localization.Labels.Brake());
            clutchVar = vars.Find(Localization.Labels.Clutch());
            steeringVar = vars.Find(Localization.Labels.SteeringWheelAngle());
            steeringMaxVar = vars.Find(Localization.Labels.SteeringWheelAngleMax());
            gearVar = vars.Find(Localization.Labels.Gear());
            absVar = vars.Find(Localization.Labels.BrakeAbsActive());
            speedVar = vars.Find(Localization.Labels.Speed());
            lapDistVar = vars.Find(Localization.Labels.LapDistPct());
            rpmVar = vars.Find(Localization.Labels.Rpm());
            onPitRoadVar = vars.Find(Localization.Labels.OnPitRoad());
            bestLapVar = vars.Find(Localization.Labels.LapBestLapTime());
            deltaVar = vars.Find(Localization.Labels.LapDeltaToBestLap());
            deltaOkVar = vars.Find(Localization.Labels.LapDeltaOk());
            warningsVar = vars.Find(Localization.Labels.EngineWarnings());
            surfaceVar = vars.Find(Localization.Labels.PlayerTrackSurface());
            yawNorthVar = vars.Find(Localization.Labels.Yaw());
            timeOfDayVar = vars.Find(Localization.Labels.SessionTimeOfDay());
            brakeBiasVar = vars.Find("dcBrakeBias");
        }
        // A missing variable reads as NaN.
        float Read(VarInfo? v) => v is null ? float.NaN : row.GetFloat(v);
        rpm = rpmVar is null ? 0 : row.GetFloat(rpmVar);
        onPitRoad = onPitRoadVar is not null && row.GetBool(onPitRoadVar);
        // The pit speed limiter (irsdk_pitSpeedLimiter) is on: the car is on its way into the pits.
        limiter = warningsVar is not null && (row.GetInt(warningsVar) & 0x10) != 0;
        playerSurface = surfaceVar is null ? 3 : row.GetInt(surfaceVar);
        laps.Predict(Read(bestLapVar), Read(deltaVar), deltaOkVar is not null && row.GetBool(deltaOkVar));
        // Without a session time, the tick over the tick rate: tick 600 at 60 gives 10 s. Max
        // keeps a zero rate from dividing.
        return new InputFrame(timeVar is null ? row.Tick / (double)Math.Max(1, source.TickRate) : row.GetDouble(timeVar),
            Read(throttleVar), Read(brakeVar), 1 - Read(clutchVar), Read(steeringVar), Read(steeringMaxVar),
            gearVar is null ? InputFrame.NoGear : row.GetInt(gearVar), absVar is not null && row.GetBool(absVar), false,
            Read(speedVar), Read(lapDistVar));
    }

    // The car's shift lights from the session: first light, shift, last light and blink; the dash's own without them.
    private static ShiftLights ShiftLightsOf(SessionInfo? session)
    {
        var driver = session?.Root["DriverInfo"];
        double first = driver?.Num("DriverCarSLFirstRPM") ?? -1, shift = driver?.Num("DriverCarSLShiftRPM") ?? -1,
            last = driver?.Num("DriverCarSLLastRPM") ?? -1, blink = driver?.Num("DriverCarSLBlinkRPM") ?? -1;
        // Every value must exist (a missing one is -1) and they must be in order, first strictly
        // below shift.
        if (!(first > 0 && shift > first && last >= shift && blink >= last))
            return DashState.DefaultLightThresholds;
        // Green as far below the shift point as the last light is above it: the dash's own thresholds have that shape.
        return new((float)first, (float)Math.Max(first, 2 * shift - last), (float)shift, (float)last, (float)blink);
    }

    /// <summary>
    /// Anything but "Imperial" is metric.
    /// </summary>
    internal static UnitSystem UnitsOf(Settings s) => s.Units == "Imperial" ? UnitSystem.Imperial : UnitSystem.Metric;

    /// <summary>
    /// An unknown iRating style reads as Short.
    /// </summary>
    internal static DisplayFormat FormatOf(Settings s) => new(
        Enum.TryParse<IRatingStyle>(s.Formats.IRating, out var rating) ? rating : IRatingStyle.Short,
        s.Formats.SrDecimals, s.Formats.LapDecimals, s.Formats.GapDecimals, s.Formats.FuelDecimals, UnitsOf(s),
        s.Formats.TempDecimals == 0, s.Formats.DriverNames == "Full");

    public void Dispose()
    {
        ReleaseWindows();
        CloseShapes();
    }

    // Presentation, in WidgetHost.Windows.cs where there are windows; these do nothing without.
    private bool hidden;

    public bool EditMode { get; private set; }

    public void SetEditMode(bool on)
    {
        // Setting the same mode again changes nothing.
        if (on == EditMode)
            return;
        EditMode = on;
        EditModeSet();
    }

    /// <summary>Hides every widget, or shows them again (Ctrl+Shift+H).</summary>
    public void ToggleHidden()
    {
        hidden = !hidden;
        // Every widget is due at the next poll.
        Array.Clear(madeAt);
    }

    partial void AppliedToWindows();
    partial void Show(WidgetKind kind, WidgetDisplay? display);
    partial void EditModeSet();
    partial void ReleaseWindows();
    partial void RowRead();
    partial void SessionChanged(SessionInfo? session);
    partial void OpenShapes(string? recordingsFolder, RecordingOptions? recordings);
    partial void CloseShapes();
}
