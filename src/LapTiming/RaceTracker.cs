/*
 * Turns each telemetry frame into per-car race state: whether the car is on track, where it is
 * around the lap, its pit stops and their timing, tows, class positions, gaps between cars, and
 * for timed races an estimate of when the leader takes the checkered flag. Update must run once
 * per frame before any getter is read. It rebinds the variables and resizes every per-car array
 * when the layout version changes, and resets per-session state on a new session or when time runs
 * backwards. It then runs UpdateCar for each car, and after that the tow judgement, class
 * positions and checkered estimate, in that order, because each later step reads what the earlier
 * ones wrote this frame. Per-car state lives in parallel arrays indexed by car number, all sized
 * by Resize. The public getters read these arrays, and the laps-left getters also feed the two
 * smoothers.
 */
using System;
using App.Fuel.Projection;
using RaceOverlay.Telemetry;
using TwitchAuth;

namespace LapTiming;

/// <summary>
/// Car world state from telemetry frames.
/// </summary>
internal sealed class RaceTracker
{
    /// <summary>
    /// Centilaps per lap: ToCenti multiplies a lap position by this, so position 3.457 falls in
    /// centilap 345.
    /// </summary>
    public const int MaxCenti = 100;

    // Centilap crossings remembered per car.
    private const int HistorySize = 300;

    // Lap fraction near the line within which a jump of more than half a lap is taken as a wrap-around.
    private const double WrapMargin = 0.02;

    // The largest frame-to-frame lap fraction step that counts as forward motion.
    private const double MaxForwardStep = 0.05;

    // A backward step larger than this forgets the measured parts of the current sector.
    private const double BackwardTolerance = 0.01;

    // Metres per second below which a car counts as stationary.
    private const double StationarySpeed = 0.3;

    // The track length when the session info doesn't give one.
    private const double DefaultTrackLength = 5000d;

    // Seconds of session time per unit of replay speed that a frame may advance before it counts as a jump.
    private const double JumpFactor = 2d;

    // Seconds the result feed and the timing marks are given to settle.
    private const double ResultWindow = 3d;

    // Bounds of the window in which a car that vanished from the track counts as towed.
    private const double TowWindowMin = 300d;
    /// <summary>
    /// The tow window is the larger of TowWindowMin and this many seconds per kilometre: a 5000 m
    /// track gives max(300, 150) = 300 s, and a 12000 m track gives 360 s.
    /// </summary>
    private const double TowWindowPerKm = 30d;

    // Seconds within which vanishing cars count as one burst.
    private const double BurstWindow = 1d;

    /// <summary>
    /// Telemetry variable bindings, refreshed by BindVars on each layout change. Any of them may be
    /// null, and every read checks for null and falls back to a default. Per-car reads also check
    /// the car index against Count.
    /// </summary>
    private VarInfo sessionTimeVar;
    private VarInfo sessionNumVar;
    private VarInfo sessionStateVar;
    private VarInfo playerCarIdxVar;
    private VarInfo camCarIdxVar;
    private VarInfo trackTempVar;
    private VarInfo timeRemainVar;
    private VarInfo lapsRemainVar;
    private VarInfo lapsTotalVar;
    private VarInfo myIncidentsVar;
    private VarInfo teamIncidentsVar;
    private VarInfo sessionFlagsVar;
    private VarInfo incidentsFlagVar;
    private VarInfo replaySpeedVar;
    private VarInfo towTimeVar;
    private VarInfo lapDistPctVar;
    private VarInfo lapCompletedVar;
    private VarInfo lapVar;
    private VarInfo estTimeVar;
    private VarInfo classPositionVar;
    private VarInfo positionVar;
    private VarInfo onPitRoadVar;
    private VarInfo trackSurfaceVar;
    private VarInfo lastLapTimeVar;
    private VarInfo bestLapTimeVar;
    private VarInfo carFlagsVar;
    private VarInfo pitCountVar;
    private VarInfo wetnessVar;
    private VarInfo wetFlagVar;

    /// <summary>
    /// Starts at -1, so the first Update binds and resizes unless the source also reports -1.
    /// </summary>
    private int layoutVersion = -1;
    private int sessionVersion = -1;
    /// <summary>
    /// int.MinValue means no session seen yet: the first frame counts as a session change but not
    /// as a new session, so it does not reset or touch the incident baseline.
    /// </summary>
    private int sessionNum = int.MinValue;
    private int[] overallPos = Array.Empty<int>();
    /// <summary>
    /// Negative infinity makes the first frame's gap infinite, so Jumped is true on the first
    /// frame, and no frame can count as a rewind before one is seen.
    /// </summary>
    private double lastTime = double.NegativeInfinity;
    private bool jumped;
    /// <summary>
    /// Recomputed every frame from the replay speed; TrackMotion also uses it as the longest sample
    /// gap that still counts toward standing time.
    /// </summary>
    private double jumpThreshold = JumpFactor;
    /// <summary>
    /// Set once per session when the race first reaches State 4; cleared by ResetState.
    /// </summary>
    private bool gridCaptured;
    /// <summary>
    /// Metres, used to turn lap fractions into speeds and to size the tow window.
    /// </summary>
    private double trackLength = DefaultTrackLength;
    /// <summary>
    /// The centilap of each car's last recorded position. TryGetCentiTime checks against it so that
    /// a slot beyond where the car is now is not read.
    /// </summary>
    private int[] lastCenti = Array.Empty<int>();
    private double[] lastSampleTime = Array.Empty<double>();
    /// <summary>
    /// False until RecordPosition has a first sample for the car. Cleared whenever the car goes off
    /// the track, so the return is taken as a fresh start rather than a jump.
    /// </summary>
    private bool[] anchored = Array.Empty<bool>();
    private bool[] wasOnPitRoad = Array.Empty<bool>();
    /// <summary>
    /// Set once a car has been valid since the last reset. Only cars seen before are remembered as
    /// having vanished.
    /// </summary>
    private bool[] seen = Array.Empty<bool>();
    private bool[] hasMotionSample = Array.Empty<bool>();
    private bool[] towCommitted = Array.Empty<bool>();
    private bool[] leftPitRoad = Array.Empty<bool>();
    private bool[] stopTimed = Array.Empty<bool>();
    private bool[] stationary = Array.Empty<bool>();
    /// <summary>
    /// True while a car is invalid. On its first valid frame UpdateCar reads it as "returning", and
    /// then clears it.
    /// </summary>
    private bool[] gone = Array.Empty<bool>();
    /// <summary>
    /// The lap fraction and session time of TrackMotion's previous sample, used to measure speed.
    /// </summary>
    private double[] motionDist = Array.Empty<double>();
    private double[] motionTime = Array.Empty<double>();
    /// <summary>
    /// The lap position where the current pit stop began. A position more than half a lap past it
    /// after a jump or return counts as a new stop.
    /// </summary>
    private double[] pitEntryPos = Array.Empty<double>();
    /// <summary>
    /// The standing time of the last completed stop, or NaN when the stop was not fully timed.
    /// </summary>
    private double[] lastStopDuration = Array.Empty<double>();
    private bool[] pitInterrupted = Array.Empty<bool>();
    private bool[] offTrack = Array.Empty<bool>();
    private bool[] vanishVetoed = Array.Empty<bool>();
    private bool[] vanishSettled = Array.Empty<bool>();
    private bool[] vanishTow = Array.Empty<bool>();
    private bool[] towPending = Array.Empty<bool>();
    private bool[] towActive = Array.Empty<bool>();
    private bool[] towCarried = Array.Empty<bool>();
    /// <summary>
    /// The moment a car left the track while it was off the surface in a running race with no jump.
    /// In every other case it is NaN, and tow detection ignores the car.
    /// </summary>
    private double[] vanishTime = Array.Empty<double>();
    /// <summary>
    /// A ring buffer of vanish moments, written at burstIndex and sized to the car count. NaN marks
    /// an empty slot, which IsBurst skips.
    /// </summary>
    private double[] burstTimes = Array.Empty<double>();
    private double[] lastBurstTime = Array.Empty<double>();
    /// <summary>
    /// Laps completed when the car vanished, -1 while unknown. A later increase in the results
    /// vetoes the tow.
    /// </summary>
    private int[] vanishLaps = Array.Empty<int>();
    private int[] lapsCompleted = Array.Empty<int>();
    private int burstIndex;
    private bool[] pitExit = Array.Empty<bool>();
    private bool[] pitExitTimed = Array.Empty<bool>();
    private bool[] pitSkipped = Array.Empty<bool>();
    private int[] pitExitLap = Array.Empty<int>();
    /// <summary>
    /// A ring of HistorySize slots per car, at car * 300 + centilap mod 300, holding the time each
    /// centilap was crossed. centiMarks keeps the full centilap number, so a slot last written
    /// three laps earlier does not match.
    /// </summary>
    private double[] centiTimes = Array.Empty<double>();
    private int[] centiMarks = Array.Empty<int>();
    private double[] prevLapTime = Array.Empty<double>();
    private double[] recentLapTime = Array.Empty<double>();
    /// <summary>
    /// NaN while no new lap is settling. When the lap count rises it is set to now + ResultWindow,
    /// so the new last-lap time is only taken in after 3 s.
    /// </summary>
    private double[] lapSettleTime = Array.Empty<double>();
    /// <summary>
    /// Bit 0 marks the current lap as run under caution, and bits 1 and 2 mark the two laps before
    /// it. The bits shift left on each new lap.
    /// </summary>
    private int[] cautionLaps = Array.Empty<int>();
    private bool caution;

    /// <summary>
    /// Public per-car arrays written by Update. Resize replaces them, so a reference held across a
    /// layout change points at the old arrays.
    /// </summary>
    public bool[] carValid = Array.Empty<bool>();
    public double[] lapPos = Array.Empty<double>();
    public double[] pitTime = Array.Empty<double>();
    public double[] bestLap = Array.Empty<double>();
    public double[] lastLap = Array.Empty<double>();
    public double[] pitStart = Array.Empty<double>();
    public double[] pitStop = Array.Empty<double>();
    public int[] classPos = Array.Empty<int>();
    public int[] lapCount = Array.Empty<int>();
    /// <summary>
    /// The lap count when the current or last stop began. CloseStop copies it into pitStopLaps, and
    /// InCautionSpan uses it to exclude laps around a stop.
    /// </summary>
    public int[] pitLapMark2 = Array.Empty<int>();
    public int[] pitStopLaps = Array.Empty<int>();
    public int[] gridPos = Array.Empty<int>();
    public bool[] lapDone = Array.Empty<bool>();
    public bool[] pitting = Array.Empty<bool>();
    /// <summary>
    /// Seconds the car stood still during a timed stop, added up in TrackMotion from the first
    /// stationary frame of the stop.
    /// </summary>
    public double[] towAccum = Array.Empty<double>();
    public bool[] inPitWindow = Array.Empty<bool>();
    public bool[] towFlag2 = Array.Empty<bool>();
    public int[] flags = Array.Empty<int>();
    public int[] pitCountRaw = Array.Empty<int>();
    /// <summary>
    /// This frame's computed class position, or 0 when none. It is cleared at the start of each
    /// AssignClassPositions call.
    /// </summary>
    public int[] tmpPos = Array.Empty<int>();
    /// <summary>
    /// Set once a car is valid while State is 4. Only cars that raced are ranked by distance.
    /// </summary>
    public bool[] raced = Array.Empty<bool>();

    private readonly SectorTracker sectors = new SectorTracker();
    /// <summary>
    /// The incident count carried over from the previous session, -1 when it was zero or less. A
    /// count still equal to it is not yet trusted.
    /// </summary>
    private int incidentsBaseline = -1;
    /// <summary>
    /// False from a session change until the incident count is shown to belong to the new session.
    /// </summary>
    private bool incidentsReliable = true;
    /// <summary>
    /// Cars given a fixed class position this frame, in the order they got it. rankedCount is how
    /// many entries are in use, and assignedPos holds each one's position.
    /// </summary>
    private int[] rankedCars = Array.Empty<int>();
    private int[] assignedPos = Array.Empty<int>();
    /// <summary>
    /// When each car turned invalid, or negative infinity when unknown or when it happened during a
    /// jump. A car gone for less than ResultWindow is still ranked by distance.
    /// </summary>
    private double[] invalidSince = Array.Empty<double>();
    private int rankedCount;
    /// <summary>
    /// Latched true once the camera moves from one valid car to another, until ResetState.
    /// </summary>
    private bool camSwitched;
    /// <summary>
    /// The player's laps-left estimate has its own smoother, so that the field's updates do not mix
    /// into it.
    /// </summary>
    private readonly Smoother playerSmoother = new Smoother();
    private readonly Smoother fieldSmoother = new Smoother();
    /// <summary>
    /// State of the checkered-flag estimate: the leader lap it was made on, the car that made it,
    /// when it may next be made, and whether that car has been in the pits or off the track since.
    /// </summary>
    private int markLap = int.MinValue;
    private int markCar = -1;
    /// <summary>
    /// The estimated session time of the checkered flag, NaN when there is none. GetLapsLeft limits
    /// the other cars to it.
    /// </summary>
    private double checkeredTime = double.NaN;
    private double markReadyTime;
    private bool markSet;
    private bool markCarPitted;
    private bool markCarLost;

    /// <summary>
    /// Rebuilt from the session info on each session change, and given the class colours every
    /// frame.
    /// </summary>
    public RaceSnapshot Roster { get; private set; } = RaceSnapshot.Default;
    public ClassColorMap ClassColours { get; set; } = ClassColorMap.Unchanged;

    /// <summary>
    /// Number of cars in the layout.
    /// </summary>
    public int Cars { get; private set; }

    /// <summary>
    /// Seconds of session time at the current frame.
    /// </summary>
    public double Time { get; private set; }

    /// <summary>
    /// iRacing SessionState, <c>-1</c> when unknown.
    /// </summary>
    public int State { get; private set; }

    /// <summary>
    /// True while the track is wet.
    /// </summary>
    public bool Wet { get; private set; }

    /// <summary>
    /// The sector tracker.
    /// </summary>
    public SectorTracker Sectors => sectors;

    /// <summary>
    /// Number of times the per-session state was reinitialized.
    /// </summary>
    public int ResetCount { get; private set; }

    /// <summary>
    /// True when this frame jumped more than a tick past the previous one - a seek in replay or a gap in delivery.
    /// </summary>
    public bool Jumped => jumped;

    /// <summary>
    /// The car index of the driver on this PC.
    /// </summary>
    public int PlayerIdx { get; private set; } = -1;

    /// <summary>
    /// The camera car, -1 when the variable is absent.
    /// </summary>
    public int CamIdx { get; private set; } = -1;
    /// <summary>
    /// -1 when the variable is absent. Raw uses the team count instead in team racing when it is
    /// known.
    /// </summary>
    public int MyIncidents { get; private set; } = -1;
    public int TeamIncidents { get; private set; } = -1;

    /// <summary>
    /// The incident count, <c>-1</c> while it is not known to belong to the current session.
    /// </summary>
    public int Incidents
    {
        get
        {
            // The count stays hidden from a session change until Update finds it reliable again.
            if (!incidentsReliable)
            {
                return -1;
            }
            return Raw;
        }
    }

    /// <summary>
    /// In a team race the team count is used when it is known; otherwise the driver's own count.
    /// </summary>
    private int Raw => Roster.TeamRacing && TeamIncidents >= 0 ? TeamIncidents : MyIncidents;

    /// <summary>
    /// Seconds of tow time the player has left, <c>0</c> when not towed.
    /// </summary>
    public double TowTime { get; private set; }

    /// <summary>
    /// When false, tows are only reported for the player's car, except for a vanish judged as a tow
    /// in UpdateVanishTows.
    /// </summary>
    public bool OtherTows { get; set; }

    /// <summary>
    /// Whole laps left in the session, <c>-1</c> when not reported.
    /// </summary>
    public int LapsRemain { get; private set; } = -1;

    /// <summary>
    /// -1 when the variable is absent. Only values from 1 to 31999 are used as the race length.
    /// </summary>
    public int LapsTotal { get; private set; } = -1;

    /// <summary>
    /// Track surface temperature, NaN when not reported.
    /// </summary>
    public double TrackTemp { get; private set; } = double.NaN;

    /// <summary>
    /// Seconds of session left, <c>-1</c> when not reported.
    /// </summary>
    public double TimeRemain { get; private set; } = -1;

    /// <summary>
    /// Advances the state to the current frame. Call once per iteration, before reading the state.
    /// </summary>
    public void Update(ITelemetrySource source)
    {
        // The frame is read once, so every value in this update comes from the same sample.
        TelemetryFrame frame = source.Frame;

        // The layout is checked first, because the session number and time below are read through
        // the bindings it sets.
        if (source.LayoutVersion != layoutVersion)
        {
            layoutVersion = source.LayoutVersion;
            BindVars(frame.Vars);
            // Without a lap distance variable the count is 0, and all the per-car loops do
            // nothing.
            Resize(lapDistPctVar?.Count ?? 0);
        }

        int session = sessionNumVar == null ? -1 : frame.GetInt(sessionNumVar, 0);

        // Without a session time variable, estimate the time from the tick counter.
        double now = sessionTimeVar == null
            ? (double)frame.Tick / Math.Max(source.TickRate, 1)
            : frame.GetDouble(sessionTimeVar, 0);

        // A new session info version alone refreshes the roster without resetting per-car state.
        // Only a change of session number or a rewind resets it.
        bool sessionChanged = source.SessionVersion != sessionVersion || session != sessionNum;
        bool newSession = session != sessionNum && sessionNum != int.MinValue;

        if (newSession)
        {
            // The previous session's count is kept as the baseline only if it was trusted, so two
            // quick changes do not set a baseline from an untrusted count.
            if (incidentsReliable)
            {
                incidentsBaseline = Raw > 0 ? Raw : -1;
            }

            incidentsReliable = false;
        }

        // A timestamp moving backwards is a rewind and resets the state, the same as a new session.
        if (newSession || now < lastTime)
        {
            // Resetting comes before the roster is rebuilt and before lastTime moves, so the
            // rewound frame is judged against a clean state.
            ResetState();
        }

        if (sessionChanged)
        {
            sessionVersion = source.SessionVersion;
            sessionNum = session;
            Roster = RaceSnapshot.Create(source.Session, session);
            // A length that does not parse to a positive number falls back to DefaultTrackLength.
            double length = TrackInfo.ParseLength(source.Session?.TrackLength ?? Localization.Labels.c());
            trackLength = length > 0 ? length : DefaultTrackLength;
            Sectors.UpdateClassSectors(source.Session?.Sectors, Roster);
        }

        Roster.ApplyLabels(ClassColours);
        // A replay speed of 8 gives a 16 s threshold. Speeds of 0 or -1 keep the floor of 1, which
        // gives 2 s.
        jumpThreshold = JumpFactor * (replaySpeedVar == null ? 1 : Math.Max(1, Math.Abs(frame.GetInt(replaySpeedVar, 0))));

        // Pit timers started before a jump cannot be trusted, so they are dropped, and any stop
        // under way is marked interrupted.
        jumped = now - lastTime > jumpThreshold;
        if (jumped)
        {
            Array.Fill(pitStart, double.NaN);
            for (int car = 0; car < Cars; car++)
            {
                if (pitting[car])
                {
                    pitInterrupted[car] = true;
                }
            }
        }
        // lastTime is stored only after the jump test, which needs the previous value.
        lastTime = now;
        Time = now;
        State = sessionStateVar == null ? -1 : frame.GetInt(sessionStateVar, 0);
        PlayerIdx = playerCarIdxVar == null ? -1 : frame.GetInt(playerCarIdxVar, 0);
        int cam = camCarIdxVar == null ? -1 : frame.GetInt(camCarIdxVar, 0);
        // A switch between two valid cars means the camera is being directed.
        if (IsCarValid(CamIdx) && IsCarValid(cam) && cam != CamIdx)
        {
            camSwitched = true;
        }
        CamIdx = cam;
        // A non-finite tow time counts as zero, so the tow checks that follow see no tow.
        TowTime = towTimeVar == null || !double.IsFinite(frame.GetDouble(towTimeVar, 0)) ? 0 : frame.GetDouble(towTimeVar, 0);
        MyIncidents = myIncidentsVar == null ? -1 : frame.GetInt(myIncidentsVar, 0);
        TeamIncidents = teamIncidentsVar == null ? -1 : frame.GetInt(teamIncidentsVar, 0);

        if (!incidentsReliable)
        {
            // The count is trusted at once when there is no flag variable. Otherwise it needs the
            // flag on any frame but the change itself, or a count that differs from the baseline:
            // with baseline 7 and a count still at 7, Incidents stays -1.
            incidentsReliable = incidentsFlagVar == null || (!newSession && frame.GetBool(incidentsFlagVar, 0)) || Raw != incidentsBaseline;
        }

        LapsRemain = lapsRemainVar == null ? -1 : frame.GetInt(lapsRemainVar, 0);
        LapsTotal = lapsTotalVar == null ? -1 : frame.GetInt(lapsTotalVar, 0);
        TrackTemp = trackTempVar == null ? double.NaN : frame.GetDouble(trackTempVar, 0);
        TimeRemain = timeRemainVar == null ? -1 : frame.GetDouble(timeRemainVar, 0);
        // Wet when the wetness reading is 3 or more, or the wet flag is set.
        Wet = (wetnessVar != null && frame.GetInt(wetnessVar, 0) >= 3) || (wetFlagVar != null && frame.GetBool(wetFlagVar, 0));
        // Caution is any of the masked session flag bits. UpdateCar records it per lap, and
        // GetEstLapTime later excludes those laps.
        caution = sessionFlagsVar != null && (frame.GetInt(sessionFlagsVar, 0) & 49152) != 0;

        // Each car's best lap also goes to the sector tracker, read directly from telemetry with
        // -1 when absent.
        for (int car = 0; car < Cars; car++)
        {
            UpdateCar(frame, car, now);
            Sectors.UpdateLapTime(car, ReadDouble(frame, bestLapTimeVar, car, -1));
        }

        // Tows are judged after every car is updated, so this frame's vanish times, burst records
        // and flags are all in place.
        UpdateVanishTows();

        // Class positions come before grid capture, because GetRankEstimate reads the tmpPos they
        // produce.
        AssignClassPositions();
        UpdateCheckered();

        // The player's own session flags add to the player's car flags.
        if (sessionFlagsVar != null && PlayerIdx >= 0 && PlayerIdx < Cars)
        {
            // UpdateCar has already rewritten flags for this frame, so the OR does not build up
            // across frames.
            flags[PlayerIdx] |= frame.GetInt(sessionFlagsVar, 0) & 0x1B0000;
        }

        // The grid is captured once, when the race goes green.
        if (!gridCaptured && Roster.Kind == RaceOverlay.Race.SessionKind.Race && State == 4)
        {
            // GetRankEstimate at this moment combines computed, sim and result positions. Roster
            // grid positions take precedence over these in GetPositionsGained.
            gridCaptured = true;
            for (int car = 0; car < Cars; car++)
            {
                gridPos[car] = GetRankEstimate(car);
            }
        }
    }

    private void UpdateCar(TelemetryFrame frame, int car, double now)
    {
        // The -1 fallback makes a car without a lap distance reading invalid.
        double lapDist = ReadDouble(frame, lapDistPctVar, car, -1);
        int surface = trackSurfaceVar == null || car >= trackSurfaceVar.Count ? 0 : frame.GetInt(trackSurfaceVar, car);

        // The sim positions fall back to 0, and later code reads 0 as "no position".
        classPos[car] = (int)ReadDouble(frame, classPositionVar, car, 0);
        overallPos[car] = (int)ReadDouble(frame, positionVar, car, 0);
        bestLap[car] = ReadDouble(frame, bestLapTimeVar, car, -1);
        lastLap[car] = ReadDouble(frame, lastLapTimeVar, car, -1);

        // Without live times, the results of the session give the lap times.
        if (!(bestLap[car] > 0) && (uint)car < (uint)Roster.ResultBest.Length)
        {
            bestLap[car] = Roster.ResultBest[car];
        }
        if (!(lastLap[car] > 0) && (uint)car < (uint)Roster.ResultLast.Length)
        {
            lastLap[car] = Roster.ResultLast[car];
        }

        pitTime[car] = ReadDouble(frame, estTimeVar, car, 0);
        flags[car] = carFlagsVar == null || car >= carFlagsVar.Count ? 0 : frame.GetInt(carFlagsVar, car);
        // -1 when there is no pit count reading, which matches the fill Resize gives it.
        pitCountRaw[car] = pitCountVar == null || car >= pitCountVar.Count ? -1 : frame.GetInt(pitCountVar, car);

        // A car is valid only with a finite, non-negative lap distance and a non-negative surface
        // value.
        bool valid = lapDist >= 0 && surface >= 0 && double.IsFinite(lapDist);

        if (carValid[car] && !valid)
        {
            // Only the change from valid to invalid stamps the time. A change during a jump is
            // stamped negative infinity, so it never counts as recent.
            invalidSince[car] = jumped ? double.NegativeInfinity : now;
        }
        carValid[car] = valid;

        if (!valid)
        {
            anchored[car] = false;
            Sectors.ClearLap(car);
            lapDone[car] = false;

            // The pit and tow state is dropped when the car leaves the track, except in a team
            // race for a car that was standing still on pit road. That car keeps its stop open
            // while it is off the track.
            if (hasMotionSample[car] && (!Roster.TeamRacing || !wasOnPitRoad[car] || !stationary[car]))
            {
                // A tow that was active is carried across the absence, so it can be restored on
                // return.
                towCarried[car] = towActive[car];
                wasOnPitRoad[car] = false;
                pitting[car] = false;
                towCommitted[car] = false;
                towActive[car] = false;
            }
            hasMotionSample[car] = stationary[car] = towFlag2[car] = false;

            // While the player has tow time left in a running race, the tow stays active even
            // while the car is off the track.
            if (car == PlayerIdx && TowTime > 0 && Roster.Kind == RaceOverlay.Race.SessionKind.Race && State == 4)
            {
                towActive[car] = true;
            }

            // A car leaving the track is remembered, with the moment it left.
            if (!gone[car] && seen[car])
            {
                // A second vanish by the same car within BurstWindow is not counted again. A NaN
                // last time fails the comparison, so the first one is recorded.
                if (!(now - lastBurstTime[car] <= BurstWindow))
                {
                    burstTimes[burstIndex] = now;
                    burstIndex = (burstIndex + 1) % burstTimes.Length;
                    lastBurstTime[car] = now;
                }
                // Only a car that was off the surface when it vanished in a running race, with no
                // jump, gets a vanish time. Every other vanish stores NaN and is never judged as a
                // tow.
                vanishTime[car] = !jumped && offTrack[car] && Roster.Kind == RaceOverlay.Race.SessionKind.Race && State == 4 ? now : double.NaN;
                // The larger of the result laps and the live count, so that either source can show
                // a later increase.
                vanishLaps[car] = Math.Max((uint)car < (uint)Roster.ResultLaps.Length ? Roster.ResultLaps[car] : -1, lapsCompleted[car]);
            }

            // A lap completed after leaving means the car finished the lap rather than being towed.
            if (!double.IsNaN(vanishTime[car]) && lapCompletedVar != null && car < lapCompletedVar.Count)
            {
                // A completed-lap count above the one stored when the car left means it went on
                // lapping, so the vanish is vetoed.
                int laps = frame.GetInt(lapCompletedVar, car);
                if (laps >= 0 && laps > lapsCompleted[car])
                {
                    vanishVetoed[car] = true;
                }
            }

            // gone marks the car for the returning logic on its next valid frame; returning here
            // skips all position and pit work for an invalid car.
            gone[car] = true;
            return;
        }

        bool returning = gone[car];
        bool wasVanishTow = vanishTow[car];
        bool wasOffTrack = offTrack[car];
        // A return counts as a resumed tow when it comes within ResultWindow of the vanish, or
        // while the vanish is still unsettled and other tows are shown. It must also be unvetoed,
        // not part of a burst, and not a jump.
        bool vanishResumed = returning && !jumped && !double.IsNaN(vanishTime[car])
            && (now - vanishTime[car] < ResultWindow || (OtherTows && !vanishSettled[car])) && !vanishVetoed[car]
            && !IsBurst(vanishTime[car]);
        // A carried tow resumes only if the car comes back on surface 1 within ResultWindow of its
        // last recorded vanish.
        if (returning && towCarried[car] && !jumped && surface == 1 && now - lastBurstTime[car] < ResultWindow)
        {
            towActive[car] = true;
        }
        // All vanish state is cleared on every valid frame, after the flags above have been read
        // from it.
        towCarried[car] = false;
        gone[car] = false;
        vanishTime[car] = double.NaN;
        vanishVetoed[car] = vanishSettled[car] = vanishTow[car] = false;

        var racing = Roster.Kind == RaceOverlay.Race.SessionKind.Race && State == 4;

        // Reappearing anywhere but from pit road, or the player having tow time, marks a tow as
        // pending. A pending tow keeps the next pit entry untimed.
        if ((returning && !wasOnPitRoad[car]) || (car == PlayerIdx && TowTime > 0))
        {
            towPending[car] = true;
        }

        if (racing)
        {
            if ((returning && wasVanishTow) || vanishResumed || (car == PlayerIdx && TowTime > 0))
            {
                towActive[car] = true;
            }
        }

        // A car that was off the surface last frame and is on surface 1 now, without a return or
        // jump, is taken as towed in a running race.
        if (racing && !returning && !jumped && wasOffTrack && surface == 1)
        {
            towPending[car] = towActive[car] = true;
        }

        seen[car] = true;

        if (State == 4)
        {
            raced[car] = true;
        }

        // TrackMotion runs before this frame's pit road state is stored, so it sees last frame's
        // pitting and stopTimed.
        TrackMotion(car, lapDist, surface, onPitRoadVar != null && car < onPitRoadVar.Count && frame.GetBool(onPitRoadVar, car), now);

        // A car back on surface 1 in the middle of a stop is held as stationary.
        if (returning && wasOnPitRoad[car] && pitting[car] && surface == 1)
        {
            stationary[car] = true;
        }

        var onPitRoad = onPitRoadVar != null && car < onPitRoadVar.Count && frame.GetBool(onPitRoadVar, car);
        Sectors.MarkPitLap(car, onPitRoad);
        // Without a completed-lap variable, the count is the current lap minus one, and a missing
        // lap variable gives 1 - 1 = 0.
        int completed = lapCompletedVar != null
            ? (int)ReadDouble(frame, lapCompletedVar, car, 0)
            : (int)ReadDouble(frame, lapVar, car, 1) - 1;
        lapsCompleted[car] = completed;
        // Surface 0 or 3 off pit road counts as off track. The vanish logic reads this on the next
        // frame.
        offTrack[car] = !onPitRoad && (surface == 0 || surface == 3);
        int lap = lapVar != null ? (int)ReadDouble(frame, lapVar, car, 0) : completed + 1;
        // On a new lap the caution bits shift left and are masked to bits 1 and 2. For 0b011 this
        // gives 0b110, and bit 0 is then set again below if caution is still on.
        if (lap > lapCount[car] && lapCount[car] > 0)
        {
            lapSettleTime[car] = now + ResultWindow;
            cautionLaps[car] = (cautionLaps[car] << 1) & 0b110;
        }
        if (caution)
        {
            cautionLaps[car] |= 1;
        }
        lapCount[car] = lap;

        // Once the settle time passes, the last lap shifts into recentLapTime and the older value
        // into prevLapTime. This only happens from lap 3 on, and only when the previous lap was
        // clear of caution and pit stops.
        if (now >= lapSettleTime[car])
        {
            lapSettleTime[car] = double.NaN;

            // Only a lap away from caution and pit stops counts as a representative lap time.
            if (lastLap[car] > 0 && lap > 2 && !InCautionSpan(car, 1))
            {
                (prevLapTime[car], recentLapTime[car]) = (recentLapTime[car], lastLap[car]);
            }
        }

        // The lap position is whole laps plus the fraction capped at 1: 12 completed laps at 0.37
        // gives 12.37.
        double position = completed + Math.Min(lapDist, 1);
        RecordPosition(car, position, now, onPitRoad);
        // lapDone mirrors pit road. UpdateCheckered uses it to see that the car setting the
        // estimate has pitted.
        lapDone[car] = onPitRoad;
        bool exitTimed = false;

        if (onPitRoad && !wasOnPitRoad[car])
        {
            pitting[car] = true;
            bool pending = towPending[car];
            // The timer starts only in a running race, for a car that has been off pit road, with
            // no jump and no tow pending. Otherwise pitStart is NaN and the stop shows no running
            // time.
            pitStart[car] = State == 4 && leftPitRoad[car] && !jumped && !pending ? now : double.NaN;
            // A stop is timed if the race is running, no tow is pending, and the car has either
            // finished a lap or has a started timer.
            stopTimed[car] = State == 4 && !pending && (completed >= 1 || !double.IsNaN(pitStart[car]));
            // A race stop that is not timed is marked skipped unless a tow is pending after the
            // first lap or after leaving pit road. A skipped stop gives no pit exit.
            pitSkipped[car] = Roster.Kind == RaceOverlay.Race.SessionKind.Race && !stopTimed[car] && (!pending || (completed < 1 && !leftPitRoad[car]));
            pitLapMark2[car] = lapCount[car];
            pitEntryPos[car] = position;
            pitInterrupted[car] = false;

            if (stopTimed[car])
            {
                inPitWindow[car] = false;
            }
        }
        else if ((jumped || returning) && onPitRoad && pitting[car] && position - pitEntryPos[car] > 0.5)
        {
            if (stopTimed[car])
            {
                CloseStop(car, double.NaN);
            }
            pitStart[car] = double.NaN;
            pitLapMark2[car] = lapCount[car];
            pitEntryPos[car] = position;
            stopTimed[car] = State == 4 && !returning;
            pitSkipped[car] = false;
            pitInterrupted[car] = true;
            towPending[car] = towActive[car] = towCommitted[car] = false;

            if (stopTimed[car])
            {
                inPitWindow[car] = false;
            }
        }
        else if (!onPitRoad && wasOnPitRoad[car] && pitting[car])
        {
            pitting[car] = false;

            if (stopTimed[car])
            {
                // The stop time is exit minus entry: entry at 1200.0 and exit at 1234.6 give 34.6
                // s. An untimed stop, or a car that has just returned, gets NaN.
                CloseStop(car, double.IsNaN(pitStart[car]) | returning ? double.NaN : now - pitStart[car]);
            }

            exitTimed = stopTimed[car] && Roster.Kind == RaceOverlay.Race.SessionKind.Race;
        }

        if (onPitRoad && !wasOnPitRoad[car])
        {
            pitExit[car] = false;
        }
        else if (!onPitRoad && wasOnPitRoad[car])
        {
            // The exit shows only for a real drive-out. In a race it also needs State 4 or later
            // and a stop that was not skipped.
            pitExit[car] = !returning && !jumped && (Roster.Kind != RaceOverlay.Race.SessionKind.Race || (State >= 4 && !pitSkipped[car]));
            pitExitLap[car] = lap;
            pitExitTimed[car] = exitTimed;
        }
        else if (pitExit[car] && lap > pitExitLap[car])
        {
            pitExit[car] = false;
        }

        // A tow pending during a timed stop turns the timing off, so tow time is not shown as a
        // stop.
        if (towPending[car] && pitting[car] && stopTimed[car])
        {
            stopTimed[car] = false;
            pitStart[car] = double.NaN;
        }

        // Going off the surface away from pit road cancels a pending tow.
        if (!onPitRoad && (surface == 0 || surface == 3))
        {
            towPending[car] = false;
        }

        if (surface != 1)
        {
            towActive[car] = false;
        }

        // Stored last, so next frame's entry and exit tests compare against this frame.
        wasOnPitRoad[car] = onPitRoad;
    }

    private void CloseStop(int car, double duration)
    {
        // The stop is filed under the lap it began on. Its standing time is kept only when the car
        // stood in the pit window and the stop was not interrupted.
        pitStopLaps[car] = pitLapMark2[car];
        pitStop[car] = duration;
        lastStopDuration[car] = inPitWindow[car] && !pitInterrupted[car] ? towAccum[car] : double.NaN;
    }

    /// <summary>
    /// Judges the cars that vanished from the track in a race, and whether they count as towed.
    /// </summary>
    private void UpdateVanishTows()
    {
        bool racing = Roster.Kind == RaceOverlay.Race.SessionKind.Race && State == 4;
        // The window grows with track length and never drops below TowWindowMin. It limits how
        // long after vanishing a car can still count as towed.
        double window = Math.Max(TowWindowMin, TowWindowPerKm * trackLength / 1000);
        for (int car = 0; car < Cars; car++)
        {
            // Recomputed from scratch every frame, so a car no longer meeting every condition
            // stops counting as towed at once.
            vanishTow[car] = false;

            if (!racing)
            {
                towActive[car] = false;
            }

            // A car marked out in the results is never towed.
            if ((uint)car < (uint)Roster.ResultOut.Length && Roster.ResultOut[car])
            {
                towActive[car] = towCarried[car] = false;
            }

            if (OtherTows && !double.IsNaN(vanishTime[car]))
            {
                // The first known result lap count becomes the reference. A higher count later
                // means the car went on lapping.
                int laps = (uint)car < (uint)Roster.ResultLaps.Length ? Roster.ResultLaps[car] : -1;

                // A lap added in the results after the car vanished means it was not towed.
                if (vanishLaps[car] < 0)
                {
                    vanishLaps[car] = laps;
                }
                else if (laps > vanishLaps[car])
                {
                    vanishVetoed[car] = true;
                }

                double elapsed = Time - vanishTime[car];
                // The vanish is judged once ResultWindow has passed, with 1e-6 of slack for
                // rounding in the time. A vanish that was part of a burst is vetoed at that point.
                if (!vanishSettled[car] && elapsed >= ResultWindow - 1e-6)
                {
                    vanishSettled[car] = true;
                    if (IsBurst(vanishTime[car]))
                    {
                        vanishVetoed[car] = true;
                    }
                }
                if ((uint)car < (uint)Roster.ResultOut.Length && Roster.ResultOut[car]) { vanishVetoed[car] = true; }
                // A tow needs a running race, a settled and unvetoed vanish within the window, no
                // retirement in the results, and bit 0 of the car flags clear.
                vanishTow[car] = racing && vanishSettled[car] && !vanishVetoed[car] && elapsed <= window
                    && ((uint)car >= (uint)Roster.ResultOut.Length || !Roster.ResultOut[car])
                    && (flags[car] & 1) == 0;
            }
        }
    }

    /// <summary>
    /// Whether three cars vanished within a second of each other around this moment - a burst that is no tow.
    /// </summary>
    private bool IsBurst(double time)
    {
        // Each recorded time from BurstWindow before the query up to the query itself is taken as
        // a window start, and the entries within one window of it are counted. For times 10.0,
        // 10.4 and 10.9 and a query at 10.4, the start 10.0 covers all three, so it is a burst.
        // NaN slots fail every comparison.
        for (int index = 0; index < burstTimes.Length; index++)
        {
            double start = burstTimes[index];
            if (double.IsNaN(start) || start > time || start < time - BurstWindow)
            {
                continue;
            }
            int count = 0;
            for (int other = 0; other < burstTimes.Length; other++)
            {
                if (burstTimes[other] >= start && burstTimes[other] <= start + BurstWindow)
                {
                    count++;
                }
            }
            if (count >= 3)
            {
                return true;
            }
        }
        return false;
    }

    private bool IsTowed(int car, out int tenths)
    {
        // tenths stays int.MinValue for every case but the player's own tow, where no remaining
        // time is known.
        tenths = int.MinValue;
        if ((uint)car >= (uint)Cars)
        {
            return false;
        }
        if (car == PlayerIdx && TowTime > 0)
        {
            // The tow time rounds up to whole seconds, capped at 3600 and at least 1, then is
            // given in tenths: 42.3 s gives 43 and so 430.
            tenths = Math.Max(1, (int)Math.Ceiling(Math.Min(TowTime, 3600) - 1e-6)) * 10;
            return true;
        }
        // Other cars count as towed either by the vanish judgement, or by an active tow while they
        // are on track and not retired. The second case also needs OtherTows, unless the car is
        // the player's.
        return vanishTow[car] || (towActive[car] && carValid[car] && (OtherTows || car == PlayerIdx)
            && ((uint)car >= (uint)Roster.ResultOut.Length || !Roster.ResultOut[car]));
    }

    /// <summary>
    /// Tracks whether the car stands still and adds the standing time of a timed pit stop.
    /// </summary>
    private void TrackMotion(int car, double lapDist, int surface, bool onPitRoad, double time)
    {
        bool still = false;
        bool stopped = false;
        bool race = Roster.Kind == RaceOverlay.Race.SessionKind.Race;
        bool racing = race && State == 4;

        // Once a car has been off pit road, or on surface 3, in a running race, leftPitRoad stays
        // set until the next reset.
        if (racing && (!onPitRoad || surface == 3))
        {
            leftPitRoad[car] = true;
        }

        if (hasMotionSample[car] && time == motionTime[car])
        {
            // A frame delivered twice.
            return;
        }

        // Speed is only measured on surface 1, and only in a running race or during a timed race
        // stop.
        if (hasMotionSample[car] && surface == 1)
        {
            if (racing || (race && pitting[car] && stopTimed[car]))
            {
                double elapsed = time - motionTime[car];
                double moved = Math.Abs(lapDist - motionDist[car]);

                // The distance moved takes the shorter way round the lap, so crossing the line
                // reads as a small move. A move of 0.00005 of a 5000 m lap in 0.1 s is 2.5 m/s,
                // which is not stationary.
                still = elapsed > 0 && Math.Min(moved, 1 - moved) * trackLength / elapsed < StationarySpeed;

                // Standing time counts only in a timed stop after the car has left pit road once,
                // and only across gaps no longer than the jump threshold.
                stopped = still && leftPitRoad[car] && elapsed <= jumpThreshold && pitting[car] && stopTimed[car];
                if (stopped)
                {
                    // The first stationary frame of a stop starts the count from zero, so time
                    // from an earlier stop is not added.
                    if (!towCommitted[car])
                    {
                        towCommitted[car] = true;
                        towAccum[car] = 0;
                    }
                    towAccum[car] += elapsed;
                    inPitWindow[car] = true;
                }
            }
        }

        // The sample is stored even when no speed was measured, so the next frame has a starting
        // point.
        hasMotionSample[car] = true;
        motionDist[car] = lapDist;
        motionTime[car] = time;
        stationary[car] = still;
        towFlag2[car] = stopped;

        // Leaving pit road, or moving again while on it, lets the next standstill start a new
        // count.
        if (!onPitRoad && !stopped)
        {
            towCommitted[car] = false;
        }
    }

    /// <summary>
    /// The pit state of a car in a race: the running stop while in the pits, else the last completed stop.
    /// </summary>
    public PitStatus GetPitSignal(int car)
    {
        // Outside a race, or for a towed car, there is no pit signal.
        if (Roster.Kind != RaceOverlay.Race.SessionKind.Race || (uint)car >= (uint)Cars || IsTowed(car, out _))
        {
            return default;
        }
        if (pitting[car])
        {
            // A running stop shows only when it is timed, inside the pit window and not
            // interrupted. Standing time is given in tenths: 27.35 s gives 274.
            return carValid[car] && stopTimed[car] && inPitWindow[car] && !pitInterrupted[car]
                ? new PitStatus(towFlag2[car] ? RaceOverlay.Race.PitKind.Stop : RaceOverlay.Race.PitKind.Live, 0, (int)Math.Round(towAccum[car] * 10, MidpointRounding.AwayFromZero))
                : default;
        }
        if (pitExit[car] && !(carValid[car] && pitExitTimed[car]))
        {
            return default;
        }
        // The flag test that makes GetPitDisplay show a black or slow state here suppresses the
        // last-stop signal.
        if ((uint)car < (uint)flags.Length && (flags[car] & 0x020001) == 0 && (flags[car] & 0x090000) != 0)
        {
            return default;
        }

        // With no open stop, the last completed stop shows if its standing time was kept.
        return pitStopLaps[car] > 0 && !double.IsNaN(lastStopDuration[car])
            ? new PitStatus(RaceOverlay.Race.PitKind.Stop, 0, (int)Math.Round(lastStopDuration[car] * 10, MidpointRounding.AwayFromZero))
            : default;
    }

    /// <summary>
    /// Records the car's position and the session time of each centilap it crossed since the previous frame.
    /// </summary>
    private void RecordPosition(int car, double position, double time, bool onPitRoad)
    {
        // The first sample after a reset or a return only anchors the car, because there is
        // nothing to take crossings between.
        if (!anchored[car])
        {
            anchored[car] = true;
            lapPos[car] = position;
            lastSampleTime[car] = time;
            lastCenti[car] = ToCenti(position);
            return;
        }

        double previous = lapPos[car];
        double delta = position - previous;
        double fraction = position - Math.Floor(position);
        // A jump of more than half a lap right at the line is read as a wrap. If the previous
        // position was 7.99 and the raw new one is 7.01, the delta of -0.98 becomes +0.02 and the
        // position becomes 8.01.
        if (Math.Abs(delta) > 0.5 && (fraction < WrapMargin || fraction > 0.98))
        {
            double wrapped = delta > 0 ? delta - 1 : delta + 1;
            if (Math.Abs(wrapped) < 0.5)
            {
                delta = wrapped;
                position = previous + delta;
            }
        }

        // Crossings are recorded only for a small forward step with time moving forward. A step
        // forward with no time passed records nothing and clears nothing.
        if (delta > 0 && delta <= MaxForwardStep && time > lastSampleTime[car])
        {
            double elapsed = time - lastSampleTime[car];

            // One entry per centilap crossed, interpolated between the two samples.
            int last = ToCenti(position);
            for (int centi = ToCenti(previous) + 1; centi <= last; centi++)
            {
                int slot = car * HistorySize + WrapCenti(centi);
                // Each crossing time is taken in proportion along the step. With 3.448 at 100.0 s
                // and 3.462 at 100.1 s, centilap 345 gets 100.0 + 0.1 × (0.002 / 0.014) ≈ 100.014.
                centiTimes[slot] = lastSampleTime[car] + elapsed * ((centi / (double)MaxCenti - previous) / delta);
                centiMarks[slot] = centi;
            }

            Sectors.ProcessSectors(car, Roster.CarAt(car)?.ClassIndex ?? -1, previous, position, lastSampleTime[car], time, onPitRoad, wasOnPitRoad[car]);
        }
        else if (delta < -BackwardTolerance || delta > MaxForwardStep)
        {
            // A jump or seek forgets the measured parts of the current sector.
            Sectors.ClearLap(car);
        }

        // The position and time are updated on every path, so the next step is measured from here.
        lapPos[car] = position;
        lastSampleTime[car] = time;
        lastCenti[car] = ToCenti(position);
    }

    private static int ToCenti(double position)
    {
        // Floor keeps negative positions in the right centilap.
        return (int)Math.Floor(position * MaxCenti);
    }

    private static int WrapCenti(int centi)
    {
        // The double modulo keeps the slot non-negative, so -1 maps to 299.
        return ((centi % HistorySize) + HistorySize) % HistorySize;
    }

    private static double ReadDouble(TelemetryFrame frame, VarInfo variable, int index, double fallback)
    {
        // The fallback covers both a missing variable and a car index beyond what it reports.
        return variable == null || index >= variable.Count ? fallback : frame.GetDouble(variable, index);
    }

    /// <summary>
    /// The session time at which a car last crossed the given centilap. False if it is not in the history.
    /// </summary>
    private bool TryGetCentiTime(int car, int centi, out double time)
    {
        int slot = car * HistorySize + WrapCenti(centi);
        time = centiTimes[slot];
        // A slot is valid only if it still holds this exact centilap and the car has already
        // reached it.
        return centiMarks[slot] == centi && lastCenti[car] >= centi;
    }

    public Gap GetGap(int leader, int follower, double lapTime, int decimals = 1)
    {
        if ((uint)leader >= (uint)Cars || (uint)follower >= (uint)Cars || !seen[leader] || !carValid[follower])
        {
            return default;
        }

        // The gap in laps from the lap positions. Any whole lap or more shows as a lap gap,
        // truncated: 2.7 laps shows as 2.
        double laps = lapPos[leader] - lapPos[follower];

        if (laps >= 1)
        {
            return new Gap(RaceOverlay.Race.GapKind.Laps, (int)laps);
        }

        double seconds;

        // Both cars are compared at the follower's current centilap. If the leader crossed it at
        // 500.2 s and the follower at 503.9 s, the gap is 3.7 s.
        if (TryGetCentiTime(leader, lastCenti[follower], out double leaderTime) && TryGetCentiTime(follower, lastCenti[follower], out double followerTime))
        {
            seconds = followerTime - leaderTime;
        }
        else if (lapTime > 0)
        {
            if (laps < 0 && !carValid[leader])
            {
                return default;
            }

            // Without crossing times, the gap is estimated from the lap difference times the given
            // lap time. A leader that is behind and off the track gives no gap.
            seconds = laps * lapTime;
        }
        else
        {
            return default;
        }

        // A negative time, such as a follower ahead on the road, is clamped to zero.
        return new Gap(RaceOverlay.Race.GapKind.Time, Math.Max(0, FuelMath.ToHundredths(seconds, decimals)));
    }

    /// <summary>
    /// The pit state to display for a car: towed, in the pits, flagged, just out or its last stop.
    /// </summary>
    public PitStatus GetPitDisplay(int car)
    {
        bool race = Roster.Kind == RaceOverlay.Race.SessionKind.Race;

        // A tow takes precedence over every other state, and it carries the player's remaining
        // seconds in tenths.
        if (IsTowed(car, out int tenths))
        {
            return new PitStatus(RaceOverlay.Race.PitKind.Tow, 0, tenths);
        }

        if (race && pitting[car] && !carValid[car])
        {
            return default;
        }

        if (pitting[car])
        {
            // A stop under way shows its lap and, in a race with a started timer, the elapsed time
            // in tenths: started at 1000.0 with Time 1012.34 gives 123.
            return new PitStatus(RaceOverlay.Race.PitKind.Live, pitLapMark2[car],
                !race || double.IsNaN(pitStart[car]) ? int.MinValue : (int)Math.Round((Time - pitStart[car]) * 10, MidpointRounding.AwayFromZero));
        }

        // Flags are only read when the 0x020001 bits are clear. The 0x010000 bit gives Black and
        // the 0x080000 bit gives Slow.
        if ((uint)car < (uint)flags.Length && (flags[car] & 0x020001) == 0)
        {
            if ((flags[car] & 0x010000) != 0)
            {
                return new PitStatus(RaceOverlay.Race.PitKind.Black, 0, int.MinValue);
            }

            if ((flags[car] & 0x080000) != 0)
            {
                return new PitStatus(RaceOverlay.Race.PitKind.Slow, 0, int.MinValue);
            }
        }

        if (pitExit[car])
        {
            // A pit exit shows only while the car is valid. It carries the stop's lap and duration
            // only when the exit was timed.
            return carValid[car]
                ? pitExitTimed[car] ? new PitStatus(RaceOverlay.Race.PitKind.Out, pitStopLaps[car], double.IsNaN(pitStop[car]) ? int.MinValue : (int)Math.Round(pitStop[car] * 10, MidpointRounding.AwayFromZero)) : new PitStatus(RaceOverlay.Race.PitKind.Out, 0, int.MinValue)
                : default;
        }

        return race && pitStopLaps[car] > 0
            ? new PitStatus(RaceOverlay.Race.PitKind.Stop, pitStopLaps[car], double.IsNaN(pitStop[car]) ? int.MinValue : (int)Math.Round(pitStop[car] * 10, MidpointRounding.AwayFromZero))
            : default;
    }

    /// <summary>
    /// The car's class position: the computed one, else the sim's, else the grid position before the start.
    /// </summary>
    public int GetRankEstimate(int car)
    {
        if ((uint)car >= (uint)Cars)
        {
            return 0;
        }
        // Precedence runs computed position, then the sim's class position, then the grid, which
        // is used only before a race reaches State 4.
        if (tmpPos[car] > 0)
        {
            return tmpPos[car];
        }
        if (classPos[car] > 0)
        {
            return classPos[car];
        }
        if (Roster.Kind != RaceOverlay.Race.SessionKind.Race || State >= 4 || (uint)car >= (uint)Roster.Grid.Length)
        {
            return 0;
        }
        return Roster.Grid[car];
    }

    /// <summary>
    /// Computes the class positions of all cars while a race is running.
    /// Cars no longer running keep the position given to them, the running cars rank by distance around them.
    /// </summary>
    private void AssignClassPositions()
    {
        // Cleared before the race check, so outside a running race every computed position is 0.
        Array.Clear(tmpPos, 0, Cars);

        if (Roster.Kind != RaceOverlay.Race.SessionKind.Race || State != 4)
        {
            return;
        }

        rankedCount = 0;
        Array.Clear(assignedPos, 0, Cars);

        double furthest = double.NegativeInfinity;
        for (int car = 0; car < Cars; car++)
        {
            if (raced[car] && carValid[car] && Roster.CarAt(car) != null && lapPos[car] > furthest) { furthest = lapPos[car]; }
        }
        // Until the furthest running car reaches lap position 2, a third pass also places cars by
        // grid position.
        bool earlyRace = furthest < 2;

        for (int pass = 0; pass < (earlyRace ? 3 : 2); pass++)
        {
            for (int car = 0; car < Cars; car++)
            {
                CarEntry entry = Roster.CarAt(car);
                // Cars that raced and are on track, or left less than ResultWindow ago, are ranked
                // by distance later. Cars already placed are skipped too.
                if (entry == null || (raced[car] && (carValid[car] || Time - invalidSince[car] < ResultWindow)) || assignedPos[car] > 0)
                {
                    continue;
                }

                // Result positions are used only for cars without a live class position.
                int resultPos = classPos[car] > 0 || (uint)car >= (uint)Roster.ResultClassPos.Length ? 0 : Roster.ResultClassPos[car];

                int position = pass switch
                {
                    0 => classPos[car],
                    1 => resultPos,
                    _ => classPos[car] <= 0 && resultPos <= 0 && seen[car] && (uint)car < (uint)Roster.Grid.Length ? Roster.Grid[car] : 0,
                };

                // The first car to claim a position in its class keeps it, and a later car
                // claiming the same one gets nothing in this pass.
                if (position > 0 && !IsPositionTaken(entry.ClassIndex, position))
                {
                    rankedCars[rankedCount++] = car;
                    tmpPos[car] = assignedPos[car] = position;
                }
            }
        }

        for (int car = 0; car < Cars; car++)
        {
            CarEntry entry = Roster.CarAt(car);
            if (entry == null || !raced[car] || assignedPos[car] > 0)
            {
                continue;
            }

            int ahead = 0;
            for (int other = 0; other < Cars; other++)
            {
                // A car counts as ahead if it is a same-class raced car with no fixed position and
                // is further round, with ties broken by RanksAhead.
                if (other != car && raced[other] && assignedPos[other] == 0 && Roster.CarAt(other)?.ClassIndex == entry.ClassIndex
                    && (lapPos[other] > lapPos[car] || (lapPos[other] == lapPos[car] && RanksAhead(other, car))))
                {
                    ahead++;
                }
            }

            int position = 0;
            // The car takes the (ahead + 1)-th position not held by a fixed car. With positions 1
            // and 3 fixed and one car ahead, the free positions are 2 and 4, so it gets 4.
            for (int free = 0; free <= ahead; position++)
            {
                if (!IsPositionTaken(entry.ClassIndex, position + 1))
                {
                    free++;
                }
            }

            tmpPos[car] = position;
        }
    }

    /// <summary>
    /// Whether another car already holds this class position.
    /// </summary>
    private bool IsPositionTaken(int classIndex, int position)
    {
        for (int index = 0; index < rankedCount; index++)
        {
            // This checks only the cars placed so far this frame, so the order of the passes
            // decides who keeps a contested position.
            if (assignedPos[rankedCars[index]] == position && Roster.CarAt(rankedCars[index]).ClassIndex == classIndex) { return true; }
        }
        return false;
    }

    private bool RanksAhead(int car, int other)
    {
        // A missing sim position sorts last, and equal positions fall back to the lower car index.
        int carPos = classPos[car] > 0 ? classPos[car] : int.MaxValue;
        int otherPos = classPos[other] > 0 ? classPos[other] : int.MaxValue;

        return carPos < otherPos || (carPos == otherPos && car < other);
    }

    /// <summary>
    /// Positions the car gained since the start of the race. <c>int.MinValue</c> when there is nothing to compare.
    /// </summary>
    public int GetPositionsGained(int car)
    {
        int current = GetRankEstimate(car);
        if (Roster.Kind != RaceOverlay.Race.SessionKind.Race || current <= 0)
        {
            return int.MinValue;
        }
        // Without a live or computed position, a grid-only estimate would compare the grid with
        // itself, so nothing is returned.
        if (classPos[car] <= 0 && tmpPos[car] <= 0)
        {
            return int.MinValue;
        }
        // The grid in the roster takes precedence. The grid captured at the green serves
        // otherwise: starting 8th and now 5th gives +3.
        int start = (uint)car < (uint)Roster.Grid.Length && Roster.Grid[car] > 0 ? Roster.Grid[car] : gridPos[car];
        if (start <= 0)
        {
            return int.MinValue;
        }
        return start - current;
    }

    /// <summary>
    /// The car in focus - the camera car, else the local player's, else <c>-1</c>.
    /// </summary>
    public int GetFocusCar()
    {
        if (IsCarValid(CamIdx))
        {
            return CamIdx;
        }
        return IsCarValid(PlayerIdx) ? PlayerIdx : -1;
    }

    /// <summary>
    /// The player's car, unless the camera has been switched between cars or there is no player car.
    /// </summary>
    public int GetDisplayCar()
    {
        // Once the camera has been moved between cars, the display follows the focus car instead
        // of the player.
        return camSwitched || (uint)PlayerIdx >= (uint)Cars || Roster.CarAt(PlayerIdx) == null ? GetFocusCar() : PlayerIdx;
    }

    public bool IsCarValid(int car)
    {
        return (uint)car < (uint)Cars && carValid[car] && Roster.CarAt(car) != null;
    }

    /// <summary>
    /// The lap the car is on, the last lap of the session for it, and whether the last lap is estimated.
    /// </summary>
    public (int Lap, int Last, bool Counted) GetRemainingLapsTuple(int car)
    {
        var lap = (uint)car < (uint)Cars ? lapCount[car] : 0;
        // A timed race with LapsRemain reported gives the last lap as lap + LapsRemain: lap 14
        // with 6 left gives 20. Without it, the laps-left estimate is truncated and added to the
        // lap. A lap race takes LapsTotal, or else the roster length.
        return Roster.Length.Kind switch
        {
            RaceOverlay.Race.QuantityKind.Seconds when LapsRemain is >= 0 and < 32000 && lap > 0 => (lap, lap + LapsRemain, true),
            RaceOverlay.Race.QuantityKind.Seconds when lap > 0 && GetLapsLeft(car) is double left && left >= 0 => (lap, lap + (int)left, true),
            RaceOverlay.Race.QuantityKind.Laps => (lap, LapsTotal is > 0 and < 32000 ? LapsTotal : Roster.Length.Value, false),
            _ => (lap, 0, false),
        };
    }

    /// <summary>
    /// The car that will take the checkered flag first, <c>-1</c> when there is none.
    /// </summary>
    private int FindLeader()
    {
        int furthest = -1;
        int leader = -1;
        bool anyPosition = false;

        for (int car = 0; car < Cars; car++)
        {
            // Retired cars that are off the track are ignored, both as leader and as furthest car.
            if (!InSession(car))
            {
                continue;
            }

            if (overallPos[car] > 0)
            {
                anyPosition = true;
            }
            if (overallPos[car] == 1)
            {
                leader = car;
            }

            // The furthest car is the fallback leader. A team car standing in the pits off track
            // still counts.
            if ((IsCarValid(car) || IsTeamStandIn(car)) && (furthest < 0 || lapPos[car] > lapPos[furthest]))
            {
                furthest = car;
            }
        }

        // Without live positions, the results name the leader.
        if (leader < 0 && !anyPosition)
        {
            for (int car = 0; car < Cars; car++)
            {
                if (InSession(car) && (uint)car < (uint)Roster.ResultPos.Length && Roster.ResultPos[car] == 1) { leader = car; break; }
            }
        }

        // A leader off the track is still returned, so UpdateCheckered can keep the estimate that
        // car set.
        if (leader >= 0 && !carValid[leader])
        {
            return leader;
        }

        // With no named leader, the car that set the estimate stays leader while it is off the
        // track.
        if (leader < 0 && InSession(markCar) && !carValid[markCar])
        {
            return markCar;
        }

        // When positions are reported but none is 1, there is no leader rather than a guess.
        if (leader < 0 && anyPosition)
        {
            return -1;
        }

        return furthest;
    }

    /// <summary>
    /// Whether a car still belongs to the session - on track, or off it and not retired in the results.
    /// </summary>
    private bool InSession(int car)
    {
        // A car with no result entry, or not marked out, stays in the session while off the track.
        return (uint)car < (uint)Cars && Roster.CarAt(car) != null
            && (carValid[car] || (uint)car >= (uint)Roster.ResultOut.Length || !Roster.ResultOut[car]);
    }

    /// <summary>
    /// A team car off the track but still in the pits in a team race.
    /// </summary>
    private bool IsTeamStandIn(int car)
    {
        return Roster.TeamRacing && !carValid[car] && pitting[car] && Roster.CarAt(car) != null;
    }

    /// <summary>
    /// Estimates the moment the leader takes the checkered flag in a timed race. NaN when there is none.
    /// </summary>
    private void UpdateCheckered()
    {
        // The estimate exists only in a timed race at State 4 with a leader. Every other case
        // clears it.
        int leader = State == 4 && Roster.Length.Kind == RaceOverlay.Race.QuantityKind.Seconds ? FindLeader() : -1;
        if (leader < 0)
        {
            checkeredTime = double.NaN;
            markLap = int.MinValue;
            markSet = false;
            return;
        }

        if (!carValid[leader] && !IsTeamStandIn(leader))
        {
            markCarLost = true;

            // The estimate stands for the car that set it, while it has not run out.
            if (leader != markCar || jumped || Time - lastSampleTime[leader] > ResultWindow || !(checkeredTime > Time))
            {
                checkeredTime = double.NaN;
                markLap = int.MinValue;
                markSet = false;
            }
            return;
        }

        // After the leader returns, markLap is cleared, so the next frame treats it as a new lap
        // and the estimate is redone.
        if (markCarLost)
        {
            markLap = int.MinValue;
            markCarLost = false;
        }

        int lap = (int)Math.Floor(lapPos[leader]);
        double fraction = lapPos[leader] - lap;
        double lapTime = GetEstLapTime(leader);

        if (lap != markLap)
        {
            // A new lap - the estimate waits until the lap has run for a few seconds.
            double intoLap = fraction * lapTime;
            // On a new lap the estimate waits until ResultWindow seconds into it: at a 90 s lap
            // and fraction 0.01, 0.9 s in, it is ready 2.1 s later. The very first mark is ready
            // at once.
            double ready = markLap == int.MinValue || !(intoLap < ResultWindow) ? Time : Time + ResultWindow - intoLap;
            markReadyTime = ready;
            markLap = lap;
            markSet = false;
        }
        else if (markSet && (uint)markCar < (uint)Cars)
        {
            // The estimate is redone once its car has been in the pits and is back, or another car leads.
            if (lapDone[markCar])
            {
                markCarPitted = true;
            }
            else if (markCarPitted && carValid[markCar])
            {
                markSet = false;
            }

            if (markCarPitted && leader != markCar)
            {
                markSet = false;
            }
        }

        // Nothing is recomputed while an estimate stands, before the ready time, or while the
        // leader's last lap is still settling.
        if (markSet || Time < markReadyTime - 1e-6 || !double.IsNaN(lapSettleTime[leader]))
        {
            return;
        }

        double lapFraction = fraction;
        int state = State;
        double lapsLeft = PaceMath.EstimateLapsLeft(lapFraction, PaceMath.ResolveValue(state, (double)Roster.Length.Value, TimeRemain), lapTime);

        // The flag time is the rest of this lap plus the capped laps left, times the lap time. At
        // fraction 0.4, a capped value of 3 and a 90 s lap, that is Time + 324 s.
        checkeredTime = double.IsFinite(lapsLeft) ? Time + (1 - fraction + PaceMath.CapByLaps(lapsLeft, Roster.LapCap, LapsTotal, lap + 1)) * lapTime : double.NaN;

        // A non-finite laps-left value leaves no estimate and markSet false, so it is tried again
        // on the next frame.
        markSet = double.IsFinite(lapsLeft);
        markCar = leader;
        markCarPitted = lapDone[leader];
    }

    /// <summary>
    /// The car's estimated laps left after the current one in a timed session, <c>NaN</c> when not estimable.
    /// </summary>
    private double GetLapsLeft(int car)
    {
        // Only timed sessions, known cars and cars with a lap count get an estimate.
        if (Roster.Length.Kind != RaceOverlay.Race.QuantityKind.Seconds || (uint)car >= (uint)Cars || lapCount[car] <= 0)
        {
            return double.NaN;
        }

        double remaining = PaceMath.ResolveValue(State, (double)Roster.Length.Value, TimeRemain);
        double fraction = lapPos[car] - Math.Floor(lapPos[car]);
        bool racing = State == 4;
        Smoother smoother = car == PlayerIdx ? playerSmoother : fieldSmoother;

        // In a running race with no flag estimate, the smoother is given NaN for the remaining
        // time.
        if (racing && !double.IsFinite(checkeredTime))
        {
            return smoother.Update(car, lapCount[car], fraction, double.NaN, GetEstLapTime(car), false);
        }

        // Each call for a non-leader runs FindLeader again. The remaining time is limited by the
        // checkered estimate, because a car stops when the leader finishes.
        if (racing && double.IsFinite(checkeredTime) && car != FindLeader())
        {
            // The other cars run until the leader takes the flag.
            remaining = PaceMath.ClampNonNegative(remaining, checkeredTime - Time);
        }

        return PaceMath.CapByLaps(smoother.Update(car, lapCount[car], fraction, remaining, GetEstLapTime(car), !racing), Roster.LapCap, LapsTotal, lapCount[car]);
    }

    /// <summary>
    /// The estimated laps from this frame to the car's checkered flag, <c>NaN</c> when not estimable.
    /// </summary>
    public double GetFinishFraction(int car)
    {
        double lapsLeft = GetLapsLeft(car);
        // The rest of the current lap plus the laps after it: fraction 0.25 with 4 laps left gives
        // 4.75.
        return !double.IsFinite(lapsLeft) ? double.NaN : 1 - (lapPos[car] - Math.Floor(lapPos[car])) + lapsLeft;
    }

    /// <summary>
    /// The estimated lap time of the car in seconds, <c>-1</c> for an unknown car.
    /// </summary>
    public double GetEstLapTime(int car)
    {
        if ((uint)car >= (uint)Cars)
        {
            return -1;
        }

        CarEntry entry = Roster.CarAt(car);
        // The fallback lap time is the car class's estimate, then the class table's, then the
        // player's.
        double fallback = entry == null ? Roster.PlayerEstLap :
            entry.ClassEstLapTime > 0 ? entry.ClassEstLapTime
            : Roster.Classes[entry.ClassIndex].EstimatedLapTime > 0 ? Roster.Classes[entry.ClassIndex].EstimatedLapTime
            : Roster.PlayerEstLap;

        bool settling = !double.IsNaN(lapSettleTime[car]);

        // Caution or a pit stop on the last lap, or while settling on the lap before it, tells
        // PaceMath to avoid those laps.
        return PaceMath.ChooseValue(lastLap[car], prevLapTime[car], bestLap[car], lapCount[car], settling, InCautionSpan(car, 1) || (settling && InCautionSpan(car, 2)), fallback);
    }

    /// <summary>
    /// Whether the lap the given number of laps back ran under caution or around a pit stop.
    /// </summary>
    private bool InCautionSpan(int car, int lapsBack)
    {
        bool underCaution = (cautionLaps[car] & (1 << lapsBack)) != 0;
        // A lap near a stop counts if it is 0 or 1 laps after the stop's lap: with the stop on lap
        // 10, lapsBack 1 covers lap counts 11 and 12.
        return underCaution || (pitLapMark2[car] > 0 && lapCount[car] - lapsBack - pitLapMark2[car] is <= 1 and >= 0);
    }

    public FuelQuantity GetRemainingQuantity()
    {
        // Out-of-range readings count as unknown. A session with no length kind prefers laps over
        // time, and time is given in whole seconds, rounded down.
        bool lapsKnown = LapsRemain is >= 0 and < 32000;
        double seconds = TimeRemain;
        bool timeKnown = seconds is >= 0 and < 600000;

        return Roster.Length.Kind switch
        {
            RaceOverlay.Race.QuantityKind.Seconds when timeKnown => new FuelQuantity(RaceOverlay.Race.QuantityKind.Seconds, (int)Math.Floor(TimeRemain)),
            RaceOverlay.Race.QuantityKind.Laps when lapsKnown => new FuelQuantity(RaceOverlay.Race.QuantityKind.Laps, LapsRemain),
            RaceOverlay.Race.QuantityKind.None when lapsKnown => new FuelQuantity(RaceOverlay.Race.QuantityKind.Laps, LapsRemain),
            RaceOverlay.Race.QuantityKind.None when timeKnown => new FuelQuantity(RaceOverlay.Race.QuantityKind.Seconds, (int)Math.Floor(TimeRemain)),
            _ => default,
        };
    }

    private void BindVars(VarTable vars)
    {
        // The names come from Localization.Labels. Every reader of these bindings handles a null
        // binding.
        sessionTimeVar = vars.Find(Localization.Labels.p());
        sessionNumVar = vars.Find(Localization.Labels.S());
        sessionStateVar = vars.Find(Localization.Labels.kK());
        playerCarIdxVar = vars.Find(Localization.Labels.lX());
        camCarIdxVar = vars.Find(Localization.Labels.lx());
        trackTempVar = vars.Find(Localization.Labels.Eu());
        timeRemainVar = vars.Find(Localization.Labels.kM());
        lapsRemainVar = vars.Find(Localization.Labels.OY());
        lapsTotalVar = vars.Find(Localization.Labels.kl());
        myIncidentsVar = vars.Find(Localization.Labels.lp());
        teamIncidentsVar = vars.Find(Localization.Labels.Oy());
        incidentsFlagVar = vars.Find(Localization.Labels.Iu());
        replaySpeedVar = vars.Find(Localization.Labels.OZ());
        towTimeVar = vars.Find(Localization.Labels.Oz());
        lapDistPctVar = vars.Find(Localization.Labels.Q());
        lapCompletedVar = vars.Find(Localization.Labels.oA());
        lapVar = vars.Find(Localization.Labels.oa());
        estTimeVar = vars.Find(Localization.Labels.oB());
        classPositionVar = vars.Find(Localization.Labels.lZ());
        positionVar = vars.Find(Localization.Labels.ob());
        onPitRoadVar = vars.Find(Localization.Labels.lY());
        trackSurfaceVar = vars.Find(Localization.Labels.ly());
        lastLapTimeVar = vars.Find(Localization.Labels.lP());
        bestLapTimeVar = vars.Find(Localization.Labels.oC());
        carFlagsVar = vars.Find(Localization.Labels.oc());
        sessionFlagsVar = vars.Find(Localization.Labels.KM());
        pitCountVar = vars.Find(Localization.Labels.oD());
        wetnessVar = vars.Find(Localization.Labels.Ev());
        wetFlagVar = vars.Find(Localization.Labels.Es());
    }

    private void Resize(int count)
    {
        // Every per-car array is replaced, so state from the old layout is not carried over. The
        // centilap history gets HistorySize slots per car.
        Cars = count;
        lastCenti = new int[count];
        lastSampleTime = new double[count];
        anchored = new bool[count];
        wasOnPitRoad = new bool[count];
        seen = new bool[count];
        hasMotionSample = new bool[count];
        towCommitted = new bool[count];
        leftPitRoad = new bool[count];
        stopTimed = new bool[count];
        stationary = new bool[count];
        gone = new bool[count];
        pitEntryPos = new double[count];
        lastStopDuration = new double[count];
        pitInterrupted = new bool[count];
        offTrack = new bool[count];
        vanishVetoed = new bool[count];
        vanishSettled = new bool[count];
        vanishTow = new bool[count];
        towPending = new bool[count];
        towActive = new bool[count];
        towCarried = new bool[count];
        lastBurstTime = new double[count];
        vanishTime = new double[count];
        burstTimes = new double[count];
        vanishLaps = new int[count];
        lapsCompleted = new int[count];
        motionDist = new double[count];
        motionTime = new double[count];
        towAccum = new double[count];
        inPitWindow = new bool[count];
        towFlag2 = new bool[count];
        centiTimes = new double[count * HistorySize];
        centiMarks = new int[count * HistorySize];
        prevLapTime = new double[count];
        recentLapTime = new double[count];
        lapSettleTime = new double[count];
        cautionLaps = new int[count];
        carValid = new bool[count];
        lapPos = new double[count];
        pitTime = new double[count];
        bestLap = new double[count];
        lastLap = new double[count];
        pitStart = new double[count];
        pitStop = new double[count];
        classPos = new int[count];
        overallPos = new int[count];
        lapCount = new int[count];
        pitLapMark2 = new int[count];
        pitStopLaps = new int[count];
        gridPos = new int[count];
        lapDone = new bool[count];
        pitting = new bool[count];
        raced = new bool[count];
        flags = new int[count];
        pitCountRaw = new int[count];
        // -1 means no pit count, matching the fallback UpdateCar writes when the variable is
        // absent.
        Array.Fill(pitCountRaw, -1);
        tmpPos = new int[count];
        rankedCars = new int[count];
        assignedPos = new int[count];
        invalidSince = new double[count];
        pitExit = new bool[count];
        pitExitTimed = new bool[count];
        pitSkipped = new bool[count];
        pitExitLap = new int[count];
        Sectors.Allocate(count);
        // ResetState runs at the end, so the fresh arrays get their sentinel values rather than
        // zeros where a sentinel matters.
        ResetState();
    }

    private void ResetState()
    {
        camSwitched = false;
        // int.MinValue marks every history slot empty, so no centilap matches it until it is
        // written again.
        Array.Fill(centiMarks, int.MinValue);
        Array.Clear(anchored);
        Array.Clear(wasOnPitRoad);
        Array.Clear(seen);
        Array.Clear(hasMotionSample);
        Array.Clear(towCommitted);
        Array.Clear(leftPitRoad);
        Array.Clear(stopTimed);
        Array.Clear(stationary);
        Array.Clear(gone);
        // NaN sentinels mean "no time". Fields such as vanishTime and lapSettleTime are only acted
        // on once they hold a real time.
        Array.Fill(lastStopDuration, double.NaN);
        Array.Clear(pitInterrupted);
        Array.Clear(offTrack);
        Array.Clear(vanishVetoed);
        Array.Clear(vanishSettled);
        Array.Clear(vanishTow);
        Array.Clear(towPending);
        Array.Clear(towActive);
        Array.Clear(towCarried);
        Array.Fill(lastBurstTime, double.NaN);
        Array.Fill(vanishTime, double.NaN);
        Array.Fill(burstTimes, double.NaN);
        Array.Fill(vanishLaps, -1);
        Array.Clear(lapsCompleted);
        burstIndex = 0;
        Array.Clear(towAccum);
        Array.Clear(inPitWindow);
        Array.Clear(towFlag2);
        Array.Clear(pitting);
        Array.Clear(lapDone);
        Array.Clear(pitStopLaps);
        Array.Clear(pitStop);
        Array.Clear(gridPos);
        Array.Clear(raced);
        Array.Clear(pitExit);
        Array.Fill(invalidSince, double.NegativeInfinity);
        Array.Clear(pitExitTimed);
        Array.Clear(pitSkipped);
        Sectors.ResetArrays();
        // ResetCount rises on every reset, including the one inside Resize.
        ResetCount++;
        gridCaptured = false;
        markLap = int.MinValue;
        markCar = -1;
        checkeredTime = double.NaN;
        markSet = markCarLost = markCarPitted = false;
        // -1 marks the representative lap times as unknown until a clean lap settles.
        Array.Fill(prevLapTime, -1);
        Array.Fill(recentLapTime, -1);
        Array.Fill(lapSettleTime, double.NaN);
        Array.Clear(cautionLaps);
        Array.Clear(pitLapMark2);
        Array.Clear(lapCount);
    }
}
