/*
 * Tracks the player's fuel use, stint distance, pit stop progress and laps left in the race from
 * per-frame telemetry plus session data. Update processes one frame. It rebinds variables when the
 * source's layout version changes and resets on a new session number or when time runs backwards.
 * It rereads session data when the session version or number changes. It then runs TrackDistance,
 * TrackLap and TrackPitStop in that order, and only after them derives Average, LapsInRace and
 * MenuCounts. TrackPitStop relies on the SelectedRefuel computed earlier in the same call, so the
 * order matters. Epoch is bumped on notable changes, and MenuCounts is recomputed only when Epoch
 * has moved.
 */
using RaceOverlay.Race;
using RaceOverlay.Telemetry;
using LapTiming;
using App.Fuel.Projection;

namespace TwitchAuth;

/// <summary>
/// Follows the player's fuel from the live telemetry frame and the session YAML: the fuel each
/// lap used, the average over the last clean laps, the laps still to run in the race, and, while
/// the car sits in its pit stall, the fuel added, the fuel ordered and the time until the car is
/// ready again.
/// </summary>
internal sealed class FuelCalculator
{
    /// <summary>The most clean laps the average is taken over.</summary>
    public const int MaxAverageLaps = 10;

    /// <summary>How long a stop must read as finished before it counts as done, in seconds.</summary>
    public const double SampleInterval = 0.1;

    /// <summary>Marks a lap number that has not been read yet.</summary>
    public const int UnsetMarker = int.MinValue;

    /// <summary>
    /// A lap-fraction step larger than this between frames counts as a jump unless the elapsed time
    /// could explain it.
    /// </summary>
    private const double JumpThreshold = 0.05;
    private const double RefuelThreshold = 0.05;
    /// <summary>
    /// Fuel gained in the stall faster than this many units per second is treated as not coming
    /// from service.
    /// </summary>
    private const double MaxFillRate = 20d;
    /// <summary>
    /// Seconds after the last drop in optional repair time during which that repair time still
    /// counts toward Repairs.
    /// </summary>
    private const double RepairHold = 1d;
    /// <summary>
    /// A checkered flag first seen with the lap fraction below this is taken as the line having
    /// just been crossed.
    /// </summary>
    private const double StartLineWindow = 0.02;
    private const int CautionFlags = 0xC000;
    private const int CheckeredFlag = 1;
    /// <summary>
    /// Seconds of off-track surface within one lap before the lap is flagged OffTrack.
    /// </summary>
    private const double OffTrackLimit = 4d;
    private const int StateRacing = 4;
    private const int SurfaceOffTrack = 0;
    private const int SurfaceOnTrack = 3;
    private const int FuelFillFlag = 16;
    /// <summary>
    /// Size of the ring buffer of fuel samples used to measure the fill rate.
    /// </summary>
    private const int RateSamples = 128;
    /// <summary>
    /// The fill rate is measured against the oldest sample no older than this many seconds.
    /// </summary>
    private const double RateWindow = 1d;
    /// <summary>
    /// The shortest plausible lap, used to decide whether a large lap-fraction step could be real
    /// travel over the elapsed time.
    /// </summary>
    private const double MinLapSeconds = 15d;

    private readonly string settingsPath;

    /// <summary>
    /// Bound by BindVariables; any may be null when the telemetry lacks that variable, and every
    /// reader checks for null before use.
    /// </summary>
    private VarInfo sessionTimeVar;
    private VarInfo sessionNumVar;
    private VarInfo sessionStateVar;
    private VarInfo fuelLevelVar;
    private VarInfo lapCompletedVar;
    private VarInfo lapPctVar;
    private VarInfo trackSurfaceVar;
    private VarInfo onPitRoadVar;
    private VarInfo sessionFlagsVar;
    private VarInfo inStallVar;
    private VarInfo raceLapsVar;
    private VarInfo timeRemainVar;
    private VarInfo estLapTimeVar;
    private VarInfo pitFuelVar;
    private VarInfo pitFlagsVar;
    private VarInfo serviceActiveVar;
    private VarInfo serviceStatusVar;
    private VarInfo repairVar;
    private VarInfo optRepairVar;

    /// <summary>
    /// Starting at -1 makes the first Update bind variables and read the session unless the source
    /// reports -1.
    /// </summary>
    private int layoutVersion = -1;
    private int sessionVersion = -1;
    private int lastSessionNum = UnsetMarker;
    /// <summary>
    /// Negative infinity keeps the first frame from looking like time running backwards.
    /// </summary>
    private double lastTime = double.NegativeInfinity;
    private readonly Smoother smoother = new Smoother();
    private int checkeredLap = UnsetMarker;
    private int menuEpoch = -1;

    private int lapCap;
    private SessionKind sessionKind;
    private FuelQuantity raceLength;
    private double fuelDensity = double.NaN;
    private double estLapTime = double.NaN;
    private double storedFuelPerLap = double.NaN;
    /// <summary>
    /// Compared in ReadSession so the stored fuel figure is loaded again only when the car, track
    /// or density text changes.
    /// </summary>
    private string settingsKey = Localization.Labels.c();

    /// <summary>
    /// Per-lap state for TrackLap, restarted by BeginLap.
    /// </summary>
    private bool lapStarted;
    private bool onPitRoad;
    private LapFlags lapFlags;
    private int lapNumber;
    private double lapLastFuel;
    private double lapLastPct;
    private double lapLastTime;
    private double offTrackTime;
    private double lapStartFuel;
    private double lapStartTime;
    private double lapFuelGained;

    /// <summary>
    /// The previous TrackDistance sample; NaN or UnsetMarker means there is none yet.
    /// </summary>
    private double distLastPct = double.NaN;
    private int distLastLap = UnsetMarker;
    private double distLastTime = double.NaN;
    /// <summary>
    /// Last finite fuel reading and its time, used to spot a refill across a gap of more than a
    /// second. While NaN, the comparisons in Update are false.
    /// </summary>
    private double jumpLastFuel = double.NaN;
    private double jumpLastTime = double.NaN;

    /// <summary>
    /// Parallel ring buffers of clean laps; sampleIndex is the next slot to write and sampleCount
    /// stops growing at MaxAverageLaps.
    /// </summary>
    private readonly double[] fuelSamples = new double[MaxAverageLaps];
    private readonly double[] lapTimeSamples = new double[MaxAverageLaps];
    private int sampleCount;
    private int sampleIndex;
    private int averageLaps = 5;
    private double margin = 0.5;

    private bool inStall;
    private bool serviceSeen;
    private bool orderLatched;
    private bool serviceWasActive;
    private bool finishing;
    private int lastServiceStatus;
    /// <summary>
    /// Fuel level treated as not coming from service; unexplained jumps are folded into it so that
    /// Added excludes them.
    /// </summary>
    private double stallBase;
    /// <summary>
    /// Added value at the start of the current service run, so that a second service in the same
    /// stop orders on top of what was already added.
    /// </summary>
    private double addedBase;
    private double orderedExtra;
    private double lastStallFuel;
    private double lastStallTime;
    private double creepFuel;
    private double finishStart;
    private double lastOptRepair = double.NaN;
    private double optRepairDropTime = double.NegativeInfinity;

    /// <summary>
    /// Parallel ring buffers of times and fuel levels taken while fuel is being added; they feed
    /// the fill rate in EstimateReadyIn.
    /// </summary>
    private readonly double[] rateTimes = new double[RateSamples];
    private readonly double[] rateFuel = new double[RateSamples];
    private int rateCount;
    private int rateIndex;

    private bool hasTracker;
    private double trackerLapsLeft = double.NaN;

    public FuelCalculator(string? settingsPath = null)
    {
        // With no path given, the store's default path is used.
        this.settingsPath = settingsPath ?? FuelPerLapStore.DefaultPath;
    }

    /// <summary>How many of the last clean laps the average covers, 1 to <see cref="MaxAverageLaps"/>.</summary>
    public int AverageLaps
    {
        get => averageLaps;
        // Out-of-range values are pulled in, so 0 becomes 1 and 25 becomes 10.
        set => averageLaps = Math.Clamp(value, 1, MaxAverageLaps);
    }

    /// <summary>The extra fuel kept in hand, never negative.</summary>
    public double Margin
    {
        get => margin;
        // NaN or infinite input falls back to 0.5 and negative input becomes 0.
        set => margin = double.IsFinite(value) ? Math.Max(0d, value) : 0.5;
    }

    public bool FuelAtEndSelected { get; set; }

    public double SelectedRefuel { get; private set; } = double.NaN;

    public double StallEntryLevel { get; private set; } = double.NaN;

    public double Level { get; private set; } = double.NaN;

    public double LastLap { get; private set; } = double.NaN;

    public bool LastLapClean { get; private set; }

    public double Average { get; private set; } = double.NaN;

    public int CleanLaps { get; private set; }

    public double LapsInRace { get; private set; } = double.NaN;

    public double LapPct { get; private set; } = double.NaN;

    public double UsableTank { get; private set; } = double.NaN;

    public int LapCompleted { get; private set; } = -1;

    public int StintStartLap { get; private set; } = UnsetMarker;

    public double StintDistance { get; private set; }

    public int StintLines { get; private set; }

    public bool InPit { get; private set; }

    public bool Done { get; private set; }

    public double Added { get; private set; }

    public double Ordered { get; private set; } = double.NaN;

    public double TankAfter { get; private set; } = double.NaN;

    public double ReadyIn { get; private set; } = double.NaN;

    public double Repairs { get; private set; } = double.NaN;

    internal double FlagAt { get; set; } = double.NaN;

    /// <summary>
    /// Set only when Epoch changes. It is true unless the current Level covers LapsInRace times
    /// Average; any NaN in that sum also makes it true.
    /// </summary>
    public bool MenuCounts { get; private set; } = true;

    public double BoxPct { get; private set; }

    /// <summary>
    /// Counts notable changes: resets, pit road and stall transitions, lap changes, jumps and a
    /// race tracker appearing or disappearing.
    /// </summary>
    public int Epoch { get; private set; }

    public int LapsFinished { get; private set; }

    public LapResult Finished { get; private set; }

    public int LapsBegun { get; private set; }

    public int Resets { get; private set; }

    /// <summary>Takes the laps left from the race tracker for timed races, or drops it when null.</summary>
    public void UpdateCar(RaceTracker tracker)
    {
        // Epoch moves only when the tracker appears or disappears, not on every call.
        if ((tracker != null) != hasTracker)
        {
            hasTracker = tracker != null;
            Epoch++;
        }

        // Without a tracker the laps left are NaN, and EstimateLapsInRace then falls back to its
        // own pace estimate for timed races.
        trackerLapsLeft = tracker == null ? double.NaN : tracker.GetFinishFraction(tracker.PlayerIdx);
    }

    public void Update(ITelemetrySource source)
    {
        var frame = source.Frame;
        if (source.LayoutVersion != layoutVersion)
        {
            layoutVersion = source.LayoutVersion;
            BindVariables(frame.Vars);
        }

        // Without a session time variable, time is derived from the tick count; Math.Max guards
        // against a tick rate of zero.
        int sessionNum = sessionNumVar == null ? -1 : frame.GetInt(sessionNumVar, 0);
        double time = sessionTimeVar == null
            ? (double)frame.Tick / Math.Max(source.TickRate, 1)
            : frame.GetDouble(sessionTimeVar, 0);
        // The && binds first, so a reset happens when the session number changes after one was
        // already seen, or whenever time goes backwards.
        if (sessionNum != lastSessionNum && lastSessionNum != UnsetMarker || time < lastTime)
        {
            Reset();
        }

        // Runs after any reset so the new session's kind, length and tank data are in place before
        // this frame is processed.
        if (source.SessionVersion != sessionVersion || sessionNum != lastSessionNum)
        {
            sessionVersion = source.SessionVersion;
            lastSessionNum = sessionNum;
            ReadSession(source.Session, sessionNum);
        }

        lastTime = time;
        double fuel = fuelLevelVar == null ? double.NaN : frame.GetDouble(fuelLevelVar, 0);
        int lap = lapCompletedVar == null ? -1 : frame.GetInt(lapCompletedVar, 0);
        double pct = lapPctVar == null ? double.NaN : frame.GetDouble(lapPctVar, 0);
        int flags = sessionFlagsVar == null ? 0 : frame.GetInt(sessionFlagsVar, 0);
        bool onPitRoadNow = onPitRoadVar != null && frame.GetBool(onPitRoadVar, 0);
        Level = fuel;
        LapPct = pct;
        LapCompleted = lap;

        // Fuel rising by more than one unit across a gap of more than one second starts a new
        // stint below.
        bool refilledAfterGap = time - jumpLastTime > 1d && fuel - jumpLastFuel > 1d;
        if (double.IsFinite(fuel))
        {
            jumpLastFuel = fuel;
            jumpLastTime = time;
        }

        TrackDistance(pct, lap, time);
        // A stint also starts on the first frame after construction or a reset, when StintStartLap
        // is still UnsetMarker.
        if ((StintStartLap == UnsetMarker || refilledAfterGap) && lapCompletedVar != null)
        {
            StartStint(lap);
        }

        if (onPitRoadNow != onPitRoad)
        {
            onPitRoad = onPitRoadNow;
            Epoch++;
        }

        // Lap tracking needs fuel, lap count and lap fraction together; a frame missing any of
        // them leaves the lap state untouched.
        if (double.IsFinite(fuel) && lapCompletedVar != null && double.IsFinite(pct))
        {
            int surface = trackSurfaceVar == null ? SurfaceOnTrack : frame.GetInt(trackSurfaceVar, 0);
            TrackLap(fuel, lap, pct, time, surface, onPitRoadNow, flags);
        }

        // NaN when the game gives no refuel amount. With no pit flags, or with the FuelFillFlag
        // bit set, the amount is taken, floored at zero; otherwise the fill is not selected and
        // the amount is 0.
        SelectedRefuel = pitFuelVar == null
            ? double.NaN
            : pitFlagsVar == null || (frame.GetInt(pitFlagsVar, 0) & FuelFillFlag) != 0
                ? Math.Max(0d, frame.GetDouble(pitFuelVar, 0))
                : 0d;
        TrackPitStop(frame, fuel, lap, time);
        // Before any clean lap, the figure loaded from the store for this car and track stands in.
        Average = sampleCount > 0 ? AverageOf(fuelSamples) : storedFuelPerLap;
        LapsInRace = EstimateLapsInRace(frame, lap, pct, flags);
        if (Epoch != menuEpoch)
        {
            menuEpoch = Epoch;
            MenuCounts = !(Level - LapsInRace * Average >= 0d);
        }
    }

    /// <summary>
    /// In a race, lap counts below zero are raised to 0 for the stint start; other sessions keep
    /// them as they are.
    /// </summary>
    private int StintLap(int lap)
    {
        if (sessionKind != SessionKind.Race)
        {
            return lap;
        }

        return Math.Max(lap, 0);
    }

    private void StartStint(int lap)
    {
        StintStartLap = StintLap(lap);
        StintLines = 0;
        StintDistance = 0d;
    }

    private void TrackDistance(double pct, int lap, double time)
    {
        // Also rejects NaN, since the comparison is false for it.
        if (!(pct >= 0d))
        {
            return;
        }

        // Keeps only the fractional part, so 1.25 becomes 0.25.
        if (pct >= 1d)
        {
            pct -= Math.Floor(pct);
        }

        if (!double.IsNaN(distLastPct))
        {
            int lapDelta = lap - distLastLap;
            double step = pct - distLastPct;
            double elapsed = time - distLastTime;
            // Handles wrapping across the line. Example: last 0.98, now 0.02 with the lap up by
            // one gives -0.96, then +1 = 0.04; that is within JumpThreshold, so it is added, and
            // StintLines gains floor(0.98 + 0.04) = 1.
            if (lapDelta == 1 && pct < distLastPct || step < -0.5)
            {
                step++;
            }
            else if (step > 0.5)
            {
                step--;
            }

            if (lapDelta is 0 or 1)
            {
                // A step that looks like a big move can still be real travel over a gap. Example:
                // last 0.2, now 0.9, one lap later after 30 s gives counted = 1.7, which is at
                // most 30 / 15 = 2, so 1.7 is used instead of the wrapped -0.3.
                double counted = pct - distLastPct + lapDelta;
                if (counted > 0.5 && counted <= elapsed / MinLapSeconds)
                {
                    step = counted;
                }
            }

            // Distance grows only by forward steps that are small or could have been driven in the
            // elapsed time; teleports and reverses are ignored.
            if (step >= 0d && (step <= JumpThreshold || step <= elapsed / MinLapSeconds))
            {
                StintDistance += step;
            }

            // Counts line crossings by how many whole laps the previous fraction plus the step
            // passes.
            if (step > 0d)
            {
                StintLines += (int)Math.Floor(distLastPct + step);
            }
        }

        distLastPct = pct;
        distLastLap = lap;
        distLastTime = time;
    }

    private void TrackLap(double fuel, int lap, double pct, double time, int surface, bool onPitRoadNow, int flags)
    {
        // The first tracked lap is always marked Partial, since it began somewhere mid-lap.
        if (!lapStarted)
        {
            lapStarted = true;
            lapFlags = LapFlags.Partial;
            BeginLap(fuel, lap, pct, time);
            return;
        }

        double step = pct - lapLastPct;
        if (step < -0.5)
        {
            step++;
        }
        else if (step > 0.5)
        {
            step--;
        }

        if (Math.Abs(step) > JumpThreshold)
        {
            // A large forward step on the same lap is allowed if time explains it, for example
            // 0.06 after one second, since 1 / 15 is about 0.067. Anything else, including a
            // backward move, marks a jump.
            if (!(step > 0d) || lap != lapNumber || !(step <= (time - lapLastTime) / MinLapSeconds))
            {
                lapFlags |= LapFlags.Jump;
                Epoch++;
            }
        }

        if (fuel > lapLastFuel)
        {
            // Gains add up over the lap, so several small refills together can exceed
            // RefuelThreshold.
            lapFuelGained += fuel - lapLastFuel;
            if (lapFuelGained > RefuelThreshold)
            {
                lapFlags |= LapFlags.Refuel;
            }
        }

        if (surface == SurfaceOffTrack && lap == lapNumber)
        {
            // Off-track time accumulates across the lap and is reset only by BeginLap.
            if ((offTrackTime += time - lapLastTime) > OffTrackLimit)
            {
                lapFlags |= LapFlags.OffTrack;
            }
        }

        lapFlags |= FlagsFor(onPitRoadNow, surface, flags);
        if (lap != lapNumber)
        {
            Epoch++;
            // Only an increase of exactly one from a non-negative lap finishes the lap. Any other
            // change discards it as a lap and usually starts a new stint.
            bool next = lapNumber >= 0 && lap == lapNumber + 1;
            if (next)
            {
                FinishLap(fuel, time);
            }
            else if (!(sessionKind == SessionKind.Race ? lapNumber <= 0 && !(lap > 0) : lapNumber == -1 && lap == 0))
            {
                StartStint(lap);
            }

            // The new lap starts clean only after a normal increment. In non-race sessions, moving
            // from -1 to 0 marks an out lap; everything else marks it Partial. The surface at the
            // line adds OffTrackAtLine for off track, or PitLane for a positive surface other than
            // SurfaceOnTrack.
            lapFlags = (next
                    ? LapFlags.None
                    : sessionKind != SessionKind.Race && lapNumber == -1 && lap == 0 ? LapFlags.OutLap : LapFlags.Partial)
                | FlagsFor(onPitRoadNow, surface, flags)
                | (surface == SurfaceOffTrack
                    ? LapFlags.OffTrackAtLine
                    : surface > 0 && surface != SurfaceOnTrack ? LapFlags.PitLane : LapFlags.None);
            BeginLap(fuel, lap, pct, time);
            return;
        }

        lapLastFuel = fuel;
        lapLastPct = pct;
        lapLastTime = time;
    }

    private void BeginLap(double fuel, int lap, double pct, double time)
    {
        LapsBegun++;
        lapNumber = lap;
        lapLastFuel = lapStartFuel = fuel;
        lapLastPct = pct;
        lapLastTime = time;
        lapStartTime = time;
        offTrackTime = 0d;
        lapFuelGained = 0d;
    }

    private static LapFlags FlagsFor(bool onPitRoadNow, int surface, int flags)
    {
        // A negative surface value marks the lap Partial, and any bit of CautionFlags marks it
        // Caution.
        return (onPitRoadNow ? LapFlags.PitLane : LapFlags.None)
            | (surface < 0 ? LapFlags.Partial : LapFlags.None)
            | ((flags & CautionFlags) != 0 ? LapFlags.Caution : LapFlags.None);
    }

    private void FinishLap(double fuel, double time)
    {
        // Fuel used is start minus end. A refuelled lap gives a non-positive figure, so it is
        // reported as NaN and never sampled.
        double used = lapStartFuel - fuel;
        LastLap = used > 0d ? used : double.NaN;
        // The result carries lapNumber + 1, the lap count reached at the line.
        Finished = new LapResult(lapNumber + 1, used > 0d ? used : double.NaN, time - lapStartTime, lapFlags);
        LapsFinished++;
        // Only laps with no flags at all and positive use enter the averages.
        LastLapClean = lapFlags == LapFlags.None && used > 0d;
        if (!LastLapClean)
        {
            return;
        }

        fuelSamples[sampleIndex] = used;
        lapTimeSamples[sampleIndex] = time - lapStartTime;
        sampleIndex = (sampleIndex + 1) % MaxAverageLaps;
        if (sampleCount < MaxAverageLaps)
        {
            sampleCount++;
        }

        CleanLaps++;
    }

    private double AverageOf(double[] samples)
    {
        int count = Math.Min(sampleCount, averageLaps);
        double sum = 0d;
        for (int back = 1; back <= count; back++)
        {
            // Walks back from the newest entry. Example: with sampleIndex 2 and count 3, it reads
            // slots 1, 0 and 9. The count is at least 1 whenever callers reach here, because they
            // check sampleCount > 0 and averageLaps is clamped to at least 1.
            sum += samples[(sampleIndex - back + MaxAverageLaps) % MaxAverageLaps];
        }

        return sum / count;
    }

    private void TrackPitStop(TelemetryFrame frame, double fuel, int lap, double time)
    {
        // Leaving the stall, or losing the fuel reading, ends the stop and starts a new stint from
        // the current lap.
        if (!(inStallVar != null && frame.GetBool(inStallVar, 0) && double.IsFinite(fuel)))
        {
            if (inStall)
            {
                Epoch++;
                StartStint(lap);
            }

            StallEntryLevel = double.NaN;
            InPit = inStall = Done = finishing = false;
            return;
        }

        bool serviceActive = serviceActiveVar != null && frame.GetBool(serviceActiveVar, 0);
        int status = serviceStatusVar == null ? 0 : frame.GetInt(serviceStatusVar, 0);
        // Status 1 means servicing, and an active flag means servicing unless status is 2.
        bool servicing = status == 1 || serviceActive && !(status == 2);
        bool noServiceVars = serviceActiveVar == null && serviceStatusVar == null;
        // On stall entry, the current fuel becomes the base for Added, and a service already
        // running counts as seen.
        if (!inStall)
        {
            inStall = true;
            StartStint(lap);
            StallEntryLevel = stallBase = lastStallFuel = fuel;
            lastStallTime = time;
            serviceSeen = serviceActive || status == 1;
            Done = orderLatched = finishing = false;
            serviceWasActive = serviceActive;
            lastServiceStatus = status;
            Added = addedBase = creepFuel = 0d;
            rateCount = rateIndex = 0;
            lastOptRepair = double.NaN;
            optRepairDropTime = double.NegativeInfinity;
        }
        else
        {
            // A new service run after the stop was finishing or done reopens it. addedBase keeps
            // what was already added, so Ordered builds on it.
            if (servicing && (Done || finishing || lastServiceStatus == 1 && status == 0))
            {
                Done = orderLatched = finishing = serviceWasActive = false;
                addedBase = Added;
            }

            if (serviceActive)
            {
                serviceWasActive = true;
            }

            // Finishing begins when status first becomes 2 or when an active service stops. Done
            // follows once SampleInterval passes, or at once when both service variables confirm
            // completion.
            if (!servicing && !Done && !finishing
                && (status == 2 && lastServiceStatus != 2 || !serviceActive && serviceWasActive))
            {
                finishing = true;
                finishStart = time;
            }

            if (serviceActive || status == 1 || status == 2 && lastServiceStatus != 2)
            {
                serviceSeen = true;
            }

            lastServiceStatus = status;
            double gained = fuel - lastStallFuel;
            double elapsed = time - lastStallTime;
            // Gains too fast for MaxFillRate (example: 5 units in 0.1 s exceeds the 2-unit cap),
            // or gains before any service is seen when service variables exist, go into stallBase
            // and clear the rate samples.
            if (gained > 0d && (gained > MaxFillRate * Math.Max(elapsed, 0.001) || !serviceSeen && !noServiceVars))
            {
                stallBase += gained;
                rateCount = rateIndex = 0;
            }
            else if (gained > 0d && noServiceVars)
            {
                if ((creepFuel += gained) > 0.05)
                {
                    serviceSeen = true;
                }
            }

            lastStallFuel = fuel;
            lastStallTime = time;
        }

        bool completeNow = serviceActiveVar != null && serviceStatusVar != null && !serviceActive && status == 2;
        if (finishing && (completeNow || time - finishStart >= SampleInterval - 1e-9))
        {
            Done = true;
            finishing = false;
        }

        // Added never falls during a stop, so a dip in the fuel reading does not undo it.
        Added = Math.Max(Added, fuel - stallBase);
        if (!orderLatched)
        {
            // The ordered amount follows the game's selection until fueling shows it has started
            // or the stop is done, then stays fixed.
            orderedExtra = SelectedRefuel;
            if (status == 1 || Added - addedBase > 0.05 || Done)
            {
                orderLatched = true;
            }
        }

        Ordered = addedBase + orderedExtra;
        if (double.IsFinite(Ordered) && double.IsFinite(UsableTank))
        {
            // The order is capped at the space left in the usable tank. Example: tank 100 and base
            // 30 cap an order of 80 at 70.
            Ordered = Math.Min(Ordered, Math.Max(0d, UsableTank - stallBase));
        }

        TankAfter = stallBase + Ordered;
        double optRepair = optRepairVar == null ? double.NaN : Math.Max(0d, frame.GetDouble(optRepairVar, 0));
        // A falling optional repair time during service shows it is being worked on; it counts for
        // RepairHold seconds after each drop.
        if (servicing && optRepair < lastOptRepair - 1e-06)
        {
            optRepairDropTime = time;
        }

        lastOptRepair = optRepair;
        bool optRepairRunning = servicing && time - optRepairDropTime <= RepairHold;
        // NaN when there is no repair variable and no optional repair in progress; otherwise the
        // sum of both parts.
        Repairs = repairVar == null && !optRepairRunning
            ? double.NaN
            : (repairVar == null ? 0d : Math.Max(0d, frame.GetDouble(repairVar, 0))) + (optRepairRunning ? optRepair : 0d);
        ReadyIn = EstimateReadyIn(fuel, time);
        // Pit figures are reported as in pit only once service has been seen on this stop.
        InPit = serviceSeen;
    }

    private double EstimateReadyIn(double fuel, double time)
    {
        // Rate samples are kept only after fuel has started flowing, so the rate ignores the wait
        // before fueling.
        if (Added <= 0.05)
        {
            rateCount = rateIndex = 0;
        }
        else
        {
            rateTimes[rateIndex] = time;
            rateFuel[rateIndex] = fuel;
            rateIndex = (rateIndex + 1) % RateSamples;
            if (rateCount < RateSamples)
            {
                rateCount++;
            }
        }

        if (Done)
        {
            return 0d;
        }

        double remaining = Ordered - Added;
        if (!double.IsFinite(remaining))
        {
            return double.NaN;
        }

        double fuelSeconds;
        if (remaining < 0.05)
        {
            fuelSeconds = 0d;
        }
        else
        {
            double rate = 0d;
            // Scans from oldest to newest and uses the first sample within RateWindow. That sample
            // must be more than 0.2 s old to give a rate, since the newest sample is this frame.
            for (int back = rateCount; back > 0; back--)
            {
                int slot = (rateIndex - back + RateSamples) % RateSamples;
                if (!(rateTimes[slot] < time - RateWindow))
                {
                    if (time - rateTimes[slot] > 0.2)
                    {
                        rate = (fuel - rateFuel[slot]) / (time - rateTimes[slot]);
                    }

                    break;
                }
            }

            // No measurable flow gives NaN rather than a huge estimate.
            if (rate <= 0.05)
            {
                return double.NaN;
            }

            fuelSeconds = remaining / rate;
        }

        // Fuel and repairs are taken as running together, so the longer one decides. Example: 10
        // units left at 2 per second is 5 s, and 8 s of repairs make it 8.
        double ready = double.IsFinite(Repairs) ? Math.Max(fuelSeconds, Repairs) : fuelSeconds;
        // A result of zero means nothing is left to wait for, and it is reported as NaN.
        return ready > 0d ? ready : double.NaN;
    }

    private double EstimateLapsInRace(TelemetryFrame frame, int lap, double pct, int flags)
    {
        // Only races have a laps-left figure, and it needs both a lap count and a lap fraction.
        if (sessionKind != SessionKind.Race || lapCompletedVar == null || !double.IsFinite(pct))
        {
            return double.NaN;
        }

        bool checkered = (flags & CheckeredFlag) != 0;
        if (checkered)
        {
            if (checkeredLap == UnsetMarker)
            {
                // The lap at the flag is fixed once. Just past the line outside the stall, the
                // counter has already moved, so one is taken off; after that lap is exceeded, no
                // laps remain.
                checkeredLap = pct < StartLineWindow && !inStall ? lap - 1 : lap;
            }

            if (lap > checkeredLap)
            {
                return 0d;
            }
        }

        // Distance done in laps. Example: lap 12 at 0.4 gives 12.4, and 20 total laps leaves 7.6.
        double done = Math.Max(lap, 0) + pct;
        int totalLaps = raceLapsVar == null ? -1 : frame.GetInt(raceLapsVar, 0);
        if (raceLength.Kind == QuantityKind.Laps)
        {
            if (raceLapsVar == null)
            {
                // The telemetry lap total wins when present; otherwise the session's race length
                // is used.
                totalLaps = raceLength.Value;
            }

            // Non-positive or very large totals are rejected as NaN.
            if (totalLaps <= 0 || totalLaps >= 32000)
            {
                return double.NaN;
            }

            // Under the checkered flag only the rest of the current lap remains.
            return Math.Max(0d, checkered ? Math.Min(totalLaps - done, 1d - pct) : totalLaps - done);
        }

        if (raceLength.Kind != QuantityKind.Seconds)
        {
            return double.NaN;
        }

        // In timed races, the tracker's figure replaces the estimate below entirely.
        if (hasTracker)
        {
            return trackerLapsLeft;
        }

        // Lap time comes from the clean lap average, then the session's estimate, then the
        // telemetry estimate.
        double lapTime = sampleCount > 0
            ? AverageOf(lapTimeSamples)
            : estLapTime > 0d
                ? estLapTime
                : estLapTimeVar != null ? frame.GetDouble(estLapTimeVar, 0) : double.NaN;
        int state = sessionStateVar == null ? StateRacing : frame.GetInt(sessionStateVar, 0);
        double timeLeft = PaceMath.ResolveValue(
            state,
            (double)raceLength.Value,
            timeRemainVar == null ? double.NaN : frame.GetDouble(timeRemainVar, 0));
        // When FlagAt is set while racing, timeLeft is passed through PaceMath.ClampNonNegative
        // along with the seconds from the last frame to FlagAt.
        if (state == StateRacing && double.IsFinite(FlagAt))
        {
            timeLeft = PaceMath.ClampNonNegative(timeLeft, FlagAt - lastTime);
        }

        // The rest of the current lap plus the smoother's result, passed through
        // PaceMath.CapByLaps with the lap cap, the lap total and the next lap number.
        return 1d - pct + PaceMath.CapByLaps(
            smoother.Update(0, lap, pct, timeLeft, lapTime, !(state == StateRacing)),
            lapCap,
            totalLaps,
            Math.Max(lap, 0) + 1);
    }

    private void ReadSession(SessionInfo session, int sessionNum)
    {
        var snapshot = RaceSnapshot.Create(session, sessionNum);
        sessionKind = snapshot.Kind;
        raceLength = snapshot.Length;
        lapCap = snapshot.LapCap;
        estLapTime = snapshot.PlayerEstLap;

        YamlNode driverInfo = session?.Root[Localization.Labels.EK()];
        double maxLitres = driverInfo?.Num(Localization.Labels.kG()) ?? -1d;
        double maxPct = driverInfo?.Num(Localization.Labels.kg()) ?? -1d;
        double density = driverInfo?.Num(Localization.Labels.kH()) ?? -1d;
        // The usable tank is the product of the two values and is NaN unless both are positive.
        UsableTank = maxLitres > 0d && maxPct > 0d ? maxLitres * maxPct : double.NaN;
        double? pitPct = driverInfo?.Num(Localization.Labels.kh());
        // BoxPct falls back to 0 unless the value lies in [0, 1).
        BoxPct = pitPct is double boxPct && boxPct >= 0d && boxPct < 1d ? boxPct : 0d;
        fuelDensity = density > 0d ? density : double.NaN;

        string carName = Localization.Labels.c();
        YamlNode drivers = driverInfo?[Localization.Labels.El()];
        if (drivers != null)
        {
            foreach (YamlNode driver in drivers.Items)
            {
                // If more than one entry matches the player's car index, the last match wins.
                if (driver.Int(Localization.Labels.kI()) == session.DriverCarIdx)
                {
                    carName = driver.Text(Localization.Labels.ki());
                }
            }
        }

        string track = FuelPerLapStore.TrackKey(
            session?.Root[Localization.Labels.EF()]?.Text(Localization.Labels.kJ()) ?? Localization.Labels.c());
        string key = carName + Localization.Labels.kj() + track + Localization.Labels.kj() + fuelDensity.ToString();
        // The same car, track and density as before keep the loaded figure without touching the
        // store.
        if (key == settingsKey)
        {
            return;
        }

        settingsKey = key;
        // The stored figure is divided by the density; without a valid density it is NaN.
        storedFuelPerLap = double.IsFinite(fuelDensity)
            ? FuelPerLapStore.LoadFuelPerLap(settingsPath, carName, track) / fuelDensity
            : double.NaN;
    }

    /// <summary>
    /// Each lookup may yield null, which disables every feature that depends on that variable.
    /// </summary>
    private void BindVariables(VarTable vars)
    {
        sessionTimeVar = vars.Find(Localization.Labels.p());
        sessionNumVar = vars.Find(Localization.Labels.S());
        sessionStateVar = vars.Find(Localization.Labels.kK());
        fuelLevelVar = vars.Find(Localization.Labels.q());
        lapCompletedVar = vars.Find(Localization.Labels.IW());
        lapPctVar = vars.Find(Localization.Labels.kk());
        trackSurfaceVar = vars.Find(Localization.Labels.kL());
        onPitRoadVar = vars.Find(Localization.Labels.IV());
        sessionFlagsVar = vars.Find(Localization.Labels.KM());
        inStallVar = vars.Find(Localization.Labels.Iv());
        raceLapsVar = vars.Find(Localization.Labels.kl());
        timeRemainVar = vars.Find(Localization.Labels.kM());
        estLapTimeVar = vars.Find(Localization.Labels.km());
        pitFuelVar = vars.Find(Localization.Labels.kN());
        pitFlagsVar = vars.Find(Localization.Labels.kn());
        serviceActiveVar = vars.Find(Localization.Labels.kO());
        serviceStatusVar = vars.Find(Localization.Labels.ko());
        repairVar = vars.Find(Localization.Labels.kP());
        optRepairVar = vars.Find(Localization.Labels.kp());
    }

    /// <summary>
    /// Clears lap, sample, stint and stall state but leaves settings, session data and the stored
    /// per-lap figure. lapStarted = false makes the next lap tracked start Partial.
    /// </summary>
    private void Reset()
    {
        Epoch++;
        Resets++;
        lapStarted = false;
        sampleCount = sampleIndex = CleanLaps = 0;
        LastLap = double.NaN;
        LastLapClean = false;
        InPit = inStall = Done = finishing = false;
        StallEntryLevel = double.NaN;
        StintStartLap = UnsetMarker;
        StintLines = 0;
        StintDistance = 0d;
        distLastPct = double.NaN;
        distLastLap = UnsetMarker;
        distLastTime = jumpLastFuel = jumpLastTime = double.NaN;
        checkeredLap = UnsetMarker;
    }
}
