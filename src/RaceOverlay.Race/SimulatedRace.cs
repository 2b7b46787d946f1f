/*
 * Produces a complete synthetic telemetry stream for the playback pipeline. The constructor builds
 * a track profile, places the 28 cars on a grid behind the start line, writes a binary variable
 * table that fixes the row layout, and parses generated session YAML. ReadRow then emits rows.
 * Every RowsPerTick-th row is a simulation tick: Advance moves each car by 0.1 s, RefreshPositions
 * re-ranks the field and WriteTick writes the channels. The rows in between only extrapolate
 * positions, wind and the player's inputs from the last tick's lap rate. All randomness comes from
 * one Random drawn in a fixed order, so the seed alone decides the race. Values reach the row
 * buffer only through Put, which needs the slots resolved in DefineVars, and InitCars must run
 * before SessionYaml, whose results list reads the grid.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using App.Fuel.Projection;
using LapTiming;
using RaceOverlay.Telemetry;
using TwitchAuth;
using Labels = Localization.Labels;

namespace RaceOverlay.Race;

/// <summary>
/// Deterministic synthetic race: a <see cref="PlaybackSource"/> that generates every telemetry
/// channel and the session info itself, so all consumers render a designed scenario without the
/// simulator. With a fixed seed two instances produce identical races.
///
/// 28 cars (8 GTP + 20 GT3), each orbiting the track at its own pace, jittered per lap. Cars can
/// be called in for a stop, one car is shown the black flag and one the repair flag, the session
/// flags follow a repeating schedule, and late in the race one car slows down off the racing line.
/// </summary>
public sealed class SimulatedRace : PlaybackSource
{
    /// <summary>
    /// Simulation steps per second. StepSeconds (0.1 s) must stay its reciprocal, and any tick rate
    /// passed to the constructor must be a multiple of it.
    /// </summary>
    public const int Hz = 10;

    /// Row rate of the demo source; each simulation step is split into DemoInputHz / Hz rows.
    public const int DemoInputHz = 60;
    /// <summary>
    /// Length of every per-car telemetry array. Only slots 0 to 27 hold cars; slots 28 to 63 are
    /// written only by DefineVars, which sets some arrays to -1.
    /// </summary>
    public const int ArraySize = 64;
    public const int GtpCars = 8;
    public const int Gt3Cars = 20;
    /// Ego: a GT3 car.
    public const int PlayerCarIdx = 18;
    /// <summary>
    /// One past the last simulated car, so it has no CarState and appears only as an index in the
    /// session YAML.
    /// </summary>
    public const int PaceCarIdx = 28;
    public const int GtpClassId = 4009;
    public const int Gt3ClassId = 2523;
    /// <summary>
    /// Race time in seconds from which a car crossing the line can take the chequered flag; it also
    /// drives the remaining-time channel. The Length field, which can differ, decides when ReadRow
    /// stops.
    /// </summary>
    public const double RaceLength = 2700;
    /// Two dramatic moments in a calm race so the overlay widgets are demonstrable on demand.
    public const int BlackFlagCar = 17;
    public const int RepairCar = 1;
    public const double BlackFrom = 20;
    public const double BlackUntil = 80;
    public const double RepairFrom = 40;
    public const double RepairUntil = 140;
    private const int ServiceableFlag = 0x40000;
    private const double StepSeconds = 0.1;
    /// <summary>
    /// Nominal pit-lane transit in seconds. It seeds each car's PenaltyDistanceLeft (plus up to
    /// ±0.8 s) and, together with PitLaneFraction, sets the pit speed limit.
    /// </summary>
    private const double PitLaneSeconds = 25;
    private const double PitLaneFraction = 0.06;
    /// <summary>
    /// Lap fraction from which a car with a scheduled stop enters the pit lane on its stop lap;
    /// Lane and Advance share it.
    /// </summary>
    private const double PitEntryPct = 0.97;
    private const double PitExitPct = 0.02;

    public const double PitFuel = 20;
    public const double FillRate = 2.6;
    public const double StallBefore = 1.0;
    public const double StallAfter = 1.0;
    /// <summary>
    /// Equals StallBefore + PitFuel / FillRate + StallAfter = 1 + 20 / 2.6 + 1 ≈ 9.692 s, so change
    /// it together with the other three.
    /// </summary>
    public const double StallSeconds = 9.692307692307692;
    /// <summary>
    /// From FrontAt seconds the wind turns FrontTurn degrees and gains FrontGain over FrontSeconds,
    /// following a smoothstep curve in WriteWind.
    /// </summary>
    public const double FrontAt = 900;
    public const double FrontSeconds = 12;
    public const double FrontTurn = 100;
    public const double FrontGain = 3;
    public const int OffCar = 24;          // GT3
    public const double OffFrom = 1800;    // slows down from the next pass of the profile's fast corner after this…
    /// <summary>
    /// Advance turns this into round(3 / 0.1) = 30 simulation steps of slowed running.
    /// </summary>
    public const double OffSeconds = 3;    // …for this many seconds
    public const double OffPace = 0.6;     // at this fraction of its own speed
    /// Lateral weave in metres and the brake modulation of the player's inputs.
    private const double LateralWeave = 14, BrakeModulation = 0.2;
    /// <summary>
    /// Source of every random draw: names, licences, grid jitter, lap-to-lap pace and pit times.
    /// The draws happen in a fixed order, which makes a seeded race repeat exactly.
    /// </summary>
    private readonly Random Rnd;
    private readonly double Length;
    private VarInfo vSessionTime, vSessionNum, vSessionState, vSessionTimeRemain,
        vSessionLapsRemain, vSessionLapsTotal, vPlayerCarIdx, vCamCarIdx, vIncidents, vTeamIncidents,
        vTrackTemp, vSkies, vCloudCover, vAirTemp, vHumidity, vConditionCode, vDeclaredWet, vLap,
        vCarIdxLap, vCarIdxLapCompleted, vCarIdxLapDistPct, vCarIdxEstTime, vCarIdxPosition,
        vCarIdxClassPosition, vCarIdxClass, vCarIdxOnPitRoad, vCarIdxTrackSurface,
        vCarIdxLastLapTime, vCarIdxBestLapTime, vLapDistPct, vSpeed, vYaw, vOnPitRoad,
        vWindDir, vWindVel, vCarLeftRight, vCarIdxSessionFlags, vThrottle, vBrake, vClutch, vGear,
        vSteeringWheelAngle, vSteeringWheelAngleMax, vBrakeAbsActive, vThrottleRaw, vEngineWarnings,
        vPlayerTrackSurface, vPitstopActive, vSessionTimeOfDay, vAltitude, vFuelLevel, vLapCompleted,
        vPitSvFuel, vInPitStall, vPitSvStatus, vLapBestLapTime, vLapDeltaToBestLap, vLapDeltaOk, vRpm;
    private VarInfo? vSessionFlags;
    /// <summary>
    /// Seconds between emitted rows, e.g. 1/60 s for the demo source; sub-tick rows use multiples
    /// of it as their time offset.
    /// </summary>
    private double RowDt => 1.0 / TickRate;
    private readonly CarState[] Cars = new CarState[28];
    private readonly TrackShape Track;
    private readonly TrackProfile Profile;
    private readonly float SteerScale;
    private readonly double[] ProfileV;  // profile speed at each of the 512 nodes
    private readonly double[] ProfileP;  // presum of ProfileV, starting at the S/F
    /// <summary>
    /// Ratio of this track's closed length to the default track's. It scales every base pace and
    /// reference lap time, so a track twice as long gives laps twice as long.
    /// </summary>
    private readonly double TrackScale;  // track length relative to the default track
    /// <summary>
    /// Rounded km/h plus 3. For a 4000 m closed length, 0.06 × 4000 / 25 × 3.6 = 34.56 rounds to
    /// 35, which gives 38.
    /// </summary>
    private readonly double PitSpeedLimit;
    /// <summary>
    /// OffCar's slowdown starts on its first pass of this lap fraction after OffFrom.
    /// </summary>
    private readonly double ProfilePeak; // the profile's fastest node, as a fraction of a lap
    public const double GearHysteresis = 4;

    /// <summary>
    /// Player-only gear state carried across rows. A lastGear of 0 means no gear has been picked
    /// yet, so the first row never starts a shift hold; shiftHold counts rows, not ticks.
    /// </summary>
    private int lastGear, shiftHold;
    /// <summary>
    /// Turns on demo-only extras: a SessionFlags channel, early stops with an 8 s wait for
    /// even-indexed AI cars, and car 7 starting four slots behind the last grid place.
    /// </summary>
    private readonly bool demoBoardCars;
    /// The session flag schedule repeats every FlagCycle seconds.
    public const double FlagCycle = 360;
    public const double HoldSeconds = 8;
    /// <summary>
    /// Rows per simulation tick (tickRate / Hz). Row counts every emitted row, and ReadRow splits
    /// it into a tick and a sub-row.
    /// </summary>
    private readonly int RowsPerTick;
    private int Row;
    /// <summary>
    /// Set by the first car to cross the line as race leader at or after RaceLength; from then on
    /// every car finishes at its next crossing.
    /// </summary>
    private bool leaderFinished;

    /// <summary>
    /// Pit window reported to consumers: from 0.97 across the remaining 0.03 of the lap, the same
    /// stretch where Advance sends cars into the pit.
    /// </summary>
    internal static PitLane Lane => new(ExitPct: PitEntryPct, ExitWidthPct: 1 - PitEntryPct);

    /// Arc-length presum: running[i] is the arc length at node i.
    private static double[] Presum(double[] u)
    {
        var p = new double[u.Length];
        // Trapezoid rule with p[0] = 0, so u = [1, 3, 5] gives [0, 2, 6]. The segment from the
        // last node back to node 0 is not included; Arc adds it.
        for (var i = 1; i < u.Length; i++)
            p[i] = p[i - 1] + (u[i - 1] + u[i]) / 2;
        return p;
    }

    /// <summary>Arc length at lap fraction i, quadratic inside each segment.</summary>
    private double Arc(double i)
    {
        // Node j is the whole part of x, clamped so that i = 1.0 lands in the last segment with f
        // = 1; next wraps to node 0 there.
        var x = i * 512;
        var j = Math.Clamp((int)x, 0, 511);
        var next = (j + 1) % 512;
        var f = x - j;
        // Integral of the linear interpolation from node j up to f. At f = 1 it adds (ProfileV[j]
        // + ProfileV[next]) / 2, matching Presum and keeping the curve continuous at each node.
        return ProfileP[j] + ProfileV[j] * f + (ProfileV[next] - ProfileV[j]) * f * f / 2;
    }

    /// Session flag bits at a race time: the chequered flag once finished, else the schedule.
    internal static int FlagBitsAt(double time, bool finished)
    {
        // A finished car overrides the schedule with bit 1, the same bit WriteTick sets on
        // finished cars.
        if (finished) return 1;
        // Wraps into the 360 s cycle, so a time of 405 gives a phase of 45.
        var phase = time % FlagCycle;
        var bits = 0;
        foreach (var (start, flags) in FlagSchedule)
        {
            // The last entry at or before the phase wins, so the schedule must stay sorted: phase
            // 45 yields 264 from (40, 264). Negative times give a negative phase and no bits.
            if (phase >= start) bits = flags;
        }
        return bits;
    }

    /// <summary>
    /// Real-time demo feed: default track and race length, 60 rows per second, unscaled steering
    /// and the demo-only board cars.
    /// </summary>
    public static SimulatedRace Demo(int seed = 1, TimeProvider? clock = null)
        => new(seed, RaceLength, Pace.RealTime, clock, DemoInputHz, false, null, true);

    internal SimulatedRace(int seed = 1, double length = 2700,
        Pace pace = Pace.Fast, TimeProvider? clock = null, int tickRate = Hz, bool scaleSteering = false,
        TrackShape? track = null, bool demoBoardCars = false)
        : base(pace, clock)
    {
        this.demoBoardCars = demoBoardCars;
        // Each 0.1 s tick must split into a whole number of rows, so 10, 20 and 60 pass while 5
        // and 15 throw.
        if (tickRate < Hz || tickRate % Hz != 0)
            throw new ArgumentOutOfRangeException(Labels.TickRateParamName(), tickRate, Labels.TickRateMessage() + Hz.ToString());
        Track = track ?? DefaultTrack;
        Profile = new TrackProfile(Track);
        SteerScale = scaleSteering ? 2.120575f / Profile.MostWheel : 1f;
        ProfileV = Profile.Speeds();
        ProfileP = Presum(ProfileV);
        // Lap fraction of the largest ProfileV entry, taking the first one if several tie.
        ProfilePeak = Array.IndexOf(ProfileV, ProfileV.Max()) / 512d;
        TrackScale = Track.ClosedLength / DefaultTrack.ClosedLength;
        PitSpeedLimit = Math.Round(PitLaneFraction * Track.ClosedLength / PitLaneSeconds * 3.6) + 3;
        Rnd = new Random(seed);
        Length = length;
        RowsPerTick = tickRate / Hz;
        TickRate = tickRate;
        // InitCars must come before SessionYaml, whose results list sorts cars by grid progress,
        // and DefineVars must come before any Put.
        InitCars();
        DefineVars();
        // The YAML is encoded as Windows-1252 bytes before parsing. The session and layout
        // versions are set to 1 and are not changed again in this class.
        Session = SessionInfo.Parse(SpanReader.Windows1252Encoding.GetBytes(SessionYaml()), 1);
        SessionVersion = 1;
    }

    private void InitCars()
    {
        for (var i = 0; i < Cars.Length; i++)
        {
            var gtp = i < GtpCars;
            // Place within the class: 0–7 for GTP, 0–19 for GT3.
            var pr = gtp ? i : i - GtpCars;
            var c = new CarState { Index = i, ClassId = gtp ? GtpClassId : Gt3ClassId };
            // Base lap time in seconds before TrackScale. GTP is 88.8 + 0.4 per place (pr 7 gives
            // 91.6) and GT3 is 100.5 + 0.28 per place (pr 10 gives 103.3); the last GT3, pr 19, is
            // fixed at 107.5.
            c.BasePace = (gtp ? 88.8 + 0.4 * pr : pr == 19 ? 107.5 : 100.5 + 0.28 * pr) * TrackScale;
            c.CurrentPace = c.BasePace;
            // Seeded as one lap per CurrentPace seconds. The first Advance replaces it with the
            // step's actual lap rate, which ProgressAt uses for extrapolation.
            c.InverseSpeed = 1 / c.CurrentPace;
            c.DriverName = string.Concat(FirstNames[i], Labels.Separator(), i == 9 ? Labels.NameInfix() : Labels.Blank(), LastNames[i]);
            if (i == 3) c.DriverName = Labels.SharedSeatName();
            // GT3 numbers step by 7 modulo 100, so pr 12 gives (20 + 84) % 100 = 4.
            c.CarNumber = gtp ? GtpNumbers[pr] : ((20 + 7 * pr) % 100).ToString(CultureInfo.InvariantCulture);
            c.CarModel = gtp ? GtpModels[pr % GtpModels.Length] : Gt3Models[pr % Gt3Models.Length];
            c.CarBrand = c.CarModel.Split(' ')[0];
            // The random draws below run for every car in the same order whatever demoBoardCars
            // is, so the flag never shifts later draws.
            c.RatedRpm = gtp ? 2800 + Rnd.Next(1400) : 1400 + Rnd.Next(2200);
            var letter = Labels.LicenceLetters()[Rnd.Next(4)];
            c.Registration = string.Concat(letter.ToString(), Labels.Separator(),
                (1 + Rnd.Next(40) / 10.0).ToString(Labels.OneDecimalFormat(), CultureInfo.InvariantCulture));
            // The colour is chosen from the registration's first character, with one fallback for
            // anything other than A, B or C.
            c.ColorRgb = c.Registration[0] switch { 'A' => 0x0153DB, 'B' => 0x00C702, 'C' => 0xFEEC04, _ => 0xFC8A27 };
            // About 70% of cars get a stop on lap 13–17; 0 means no stop.
            c.PenaltyLap = Rnd.NextDouble() < 0.7 ? 13 + Rnd.Next(5) : 0;
            if (demoBoardCars && c.PenaltyLap > 0 && i != PlayerCarIdx && i % 2 == 0)
                c.PenaltyLap = 2 + i / 2 % 4;
            Cars[i] = c;
        }
        // Grid order uses base pace plus up to ±0.8 s of jitter, so closely matched cars can swap;
        // the quickest starts nearest the line.
        var grid = Cars.Select(GridPace).OrderBy(x => x.Pace).ToArray();
        // Every car starts behind the line at negative progress, 0.0006 of a lap apart: P1 at
        // −0.0006, P28 at −0.0168.
        for (var j = 0; j < grid.Length; j++) grid[j].Car.Progress = -(j + 1) * 0.0006;
        // Car 7 is pushed back to −(28 + 4) × 0.0006 = −0.0192.
        if (demoBoardCars) Cars[7].Progress = -(grid.Length + 4) * 0.0006;
        // Lap clocks start at race time 0. The first crossing from the grid only restarts them and
        // records no lap time.
        foreach (var car in Cars) car.LapStartTime = 0;
        RefreshPositions();
    }

    private (CarState Car, double Pace) GridPace(CarState car)
        => (car, car.BasePace + (Rnd.NextDouble() - 0.5) * 1.6);

    private void RefreshPositions()
    {
        // Ties on progress go to the lower index, so positions never collide; positions are
        // 1-based.
        var byRace = Cars.OrderByDescending(x => x.Progress).ThenBy(x => x.Index).ToArray();
        var overall = 0;
        var gtp = 0;
        var gt3 = 0;
        foreach (var c in byRace)
        {
            c.OverallPosition = ++overall;
            // Class positions are counted separately, and any class other than GTP is counted with
            // GT3.
            c.ClassPosition = c.ClassId == GtpClassId ? ++gtp : ++gt3;
        }
    }

    private string SessionYaml()
    {
        var sb = new StringBuilder();
        void P(string s) => sb.Append(s).Append('\n');
        P(Labels.SessionHeader());
        P(Labels.SessionLine01());
        // Demo names are used only when the track is the exact DefaultTrack instance, not merely
        // an equal shape.
        var demo = ReferenceEquals(Track, DefaultTrack);
        P(Labels.TrackNameLine() + (demo ? Labels.DemoTrackName() : Track.Key));
        P(Labels.TrackDisplayNameKey() + (demo ? Labels.DemoTrackDisplayName() : Track.Key));
        if (demo) P(Labels.DemoTrackExtra());
        var km = Track.Length / 1000;
        P(Labels.TrackLengthKey() + km.ToString(Labels.ThreeDecimalsFormat(), CultureInfo.InvariantCulture) + Labels.KilometreSuffix());
        P(Labels.PitSpeedLimitKey() + PitSpeedLimit.ToString(Labels.NoDecimalsFormat(), CultureInfo.InvariantCulture) + Labels.KphSuffix());
        P(Labels.SessionLine02());
        P(Labels.SessionLine03());
        P(Labels.SessionLine04());
        P(Labels.SessionLine05());
        P(Labels.SessionLine06());
        P(Labels.SessionLine07());
        P(Labels.SessionLine08());
        P(Labels.SessionLine09());
        P(Labels.SessionLine10());
        P(Labels.SessionLine11());
        P(Labels.SessionLine12());
        P(Labels.SessionLine13());
        P(Labels.SessionLine14());
        P(Labels.SessionLine15());
        P(Labels.SessionLine16());
        // Results follow the grid as it stands at construction. OrderByDescending is stable, so
        // ties keep index order, as in RefreshPositions.
        var byProgress = Cars.OrderByDescending(c => c.Progress).ToArray();
        var inClass = new Dictionary<int, int>();
        // Positions here are 0-based, unlike the telemetry positions: the leader is written as 0,
        // and each class leader as class position 0.
        for (var pos = 0; pos < byProgress.Length; pos++)
        {
            var car = byProgress[pos];
            var classPos = inClass.GetValueOrDefault(car.ClassId);
            inClass[car.ClassId] = classPos + 1;
            P(Labels.ResultPositionKey() + pos.ToString(CultureInfo.InvariantCulture));
            P(Labels.ResultClassPositionKey() + classPos.ToString(CultureInfo.InvariantCulture));
            P(Labels.ResultCarIdxKey() + car.Index.ToString(CultureInfo.InvariantCulture));
        }
        P(Labels.SessionLine17());
        P(Labels.DriverCarIdxKey() + PlayerCarIdx.ToString(CultureInfo.InvariantCulture));
        P(Labels.PaceCarIdxKey() + PaceCarIdx.ToString(CultureInfo.InvariantCulture));
        // Uses the GT3 reference lap, the same 102 s × TrackScale that WriteCarPosition uses for
        // GT3 estimated times.
        P(Labels.EstLapTimeKey() + (102 * TrackScale).ToString(Labels.LapTimeFormat(), CultureInfo.InvariantCulture));
        P(Labels.FinishEpsilonKey() + FinishEpsilon.ToString(Labels.EpsilonFormat(), CultureInfo.InvariantCulture));
        P(Labels.SessionLine18());
        P(Labels.SessionLine19());
        P(Labels.SessionLine20());
        P(Labels.SessionLine21());
        P(Labels.SessionLine22());
        P(Labels.SessionLine23());
        // Writes one driver block per simulated car, then a bare entry for the pace-car index.
        foreach (var car in Cars) AppendDriver(P, car);
        P(Labels.CarIdxKey() + PaceCarIdx.ToString(CultureInfo.InvariantCulture));
        P(Labels.SessionLine24());
        P(Labels.SessionLine25());
        P(Labels.SessionLine26());
        P(Labels.SessionLine27());
        P(Labels.SessionLine28());
        P(Labels.SessionLine29());
        P(Labels.SessionLine30());
        P(Labels.SessionLine31());
        P(Labels.SessionLine32());
        P(Labels.SessionLine33());
        P(Labels.SessionLine34());
        P(Labels.SessionLine35());
        P(Labels.SessionLine36());
        P(Labels.SessionLine37());
        P(Labels.SessionLine38());
        P(Labels.SessionLine39());
        return sb.ToString();
    }

    private void AppendDriver(Action<string> write, CarState car)
    {
        var gtp = car.ClassId == GtpClassId;
        var inv = CultureInfo.InvariantCulture;
        write(Labels.CarIdxKey() + car.Index.ToString(inv));
        write(Labels.DriverLine01() + car.DriverName);
        write(Labels.DriverLine02() + car.DriverName);
        write(Labels.DriverLine03() + car.DriverName);
        write(Labels.DriverLine04() + car.CarNumber + Labels.CarNumberSuffix());
        write(Labels.DriverLine05() + car.ClassId.ToString(inv));
        write(Labels.DriverLine06());
        write(Labels.SessionLine28());
        write(Labels.SessionLine29());
        write(Labels.DriverLine07() + car.CarModel);
        write(Labels.DriverLine08() + car.CarBrand);
        write(Labels.DriverLine09() + (gtp ? Labels.GtpValue09() : Labels.Gt3Value09()));
        write(Labels.DriverLine10() + (gtp ? Labels.GtpValue10() : Labels.Gt3Value10()));
        write(Labels.DriverLine11() + (gtp ? Labels.GtpValue11() : Labels.Gt3Value11()));
        // Per-class reference lap time, scaled by TrackScale; the same numbers drive
        // CarIdxEstTime.
        write(Labels.DriverLine12() + ((gtp ? 90 : 102) * TrackScale).ToString(Labels.LapTimeFormat(), inv));
        // ClubNames has 18 entries, so car 18 wraps back to the first club.
        write(Labels.DriverLine13() + ClubNames[car.Index % ClubNames.Length]);
        write(Labels.DriverLine14() + car.RatedRpm.ToString(inv));
        write(Labels.DriverLine15() + car.Registration);
        write(Labels.DriverLine16() + car.ColorRgb.ToString(Labels.HexColorFormat(), inv));
    }

    private void DefineVars()
    {
        // Each entry holds a name, an element type and an element count. List order fixes both
        // header order and row offsets, so appending entries keeps existing offsets.
        var vars = new List<(string Name, VarType Type, int Count)>
        {
            (Labels.SessionTime(), VarType.Double, 1), (Labels.SessionNum(), VarType.Int, 1),
            (Labels.SessionState(), VarType.Int, 1), (Labels.SessionTimeRemain(), VarType.Double, 1),
            (Labels.SessionLapsRemain(), VarType.Int, 1), (Labels.SessionLapsTotal(), VarType.Int, 1),
            (Labels.PlayerCarIdx(), VarType.Int, 1), (Labels.CamCarIdx(), VarType.Int, 1),
            (Labels.IncidentCount(), VarType.Int, 1), (Labels.TeamIncidentCount(), VarType.Int, 1),
            (Labels.TrackTemp(), VarType.Float, 1), (Labels.Skies(), VarType.Int, 1),
            (Labels.CloudCover(), VarType.Float, 1), (Labels.AirTemp(), VarType.Float, 1),
            (Labels.Humidity(), VarType.Float, 1), (Labels.ConditionCode(), VarType.Int, 1),
            (Labels.DeclaredWet(), VarType.Bool, 1), (Labels.Lap(), VarType.Int, 1),
            // per-car arrays, indexed by CarIdx
            (Labels.CarIdxLap(), VarType.Int, ArraySize), (Labels.CarIdxLapCompleted(), VarType.Int, ArraySize),
            (Labels.CarIdxLapDistPct(), VarType.Float, ArraySize), (Labels.CarIdxEstTime(), VarType.Float, ArraySize),
            (Labels.CarIdxPosition(), VarType.Int, ArraySize), (Labels.CarIdxClassPosition(), VarType.Int, ArraySize),
            (Labels.CarIdxClass(), VarType.Int, ArraySize), (Labels.CarIdxOnPitRoad(), VarType.Bool, ArraySize),
            (Labels.CarIdxTrackSurface(), VarType.Int, ArraySize), (Labels.CarIdxLastLapTime(), VarType.Float, ArraySize),
            (Labels.CarIdxBestLapTime(), VarType.Float, ArraySize),
            (Labels.LapDistPct(), VarType.Float, 1), (Labels.Speed(), VarType.Float, 1),
            (Labels.Yaw(), VarType.Float, 1), (Labels.OnPitRoad(), VarType.Bool, 1),
            (Labels.WindDir(), VarType.Float, 1), (Labels.WindVel(), VarType.Float, 1),
            (Labels.CarLeftRight(), VarType.Int, 1),
            (Labels.CarIdxSessionFlags(), VarType.BitField, ArraySize),
            (Labels.Throttle(), VarType.Float, 1), (Labels.Brake(), VarType.Float, 1),
            (Labels.Clutch(), VarType.Float, 1), (Labels.Gear(), VarType.Int, 1),
            (Labels.SteeringWheelAngle(), VarType.Float, 1), (Labels.SteeringWheelAngleMax(), VarType.Float, 1),
            (Labels.BrakeAbsActive(), VarType.Bool, 1), (Labels.ThrottleRaw(), VarType.Float, 1),
            (Labels.EngineWarnings(), VarType.BitField, 1), (Labels.PlayerTrackSurface(), VarType.Int, 1),
            (Labels.PitstopActive(), VarType.Bool, 1), (Labels.SessionTimeOfDay(), VarType.Float, 1),
            (Labels.Altitude(), VarType.Float, 1), (Labels.FuelLevel(), VarType.Float, 1),
            (Labels.LapCompleted(), VarType.Int, 1), (Labels.PitSvFuel(), VarType.Float, 1),
            (Labels.InPitStall(), VarType.Bool, 1), (Labels.PitSvStatus(), VarType.Int, 1),
            (Labels.LapBestLapTime(), VarType.Float, 1), (Labels.LapDeltaToBestLap(), VarType.Float, 1),
            (Labels.LapDeltaOk(), VarType.Bool, 1), (Labels.Rpm(), VarType.Float, 1),
        };
        // The optional channel goes last, so every other offset is the same with or without
        // demoBoardCars.
        if (demoBoardCars)
            vars.Add((Labels.SessionFlags(), VarType.BitField, 1));
        // Header records are 144 bytes each: type at 0, offset at 4, count at 8, and up to 32
        // ASCII bytes of name at 16.
        var bytes = new byte[vars.Count * 144];
        var pos = 0;
        for (var k = 0; k < vars.Count; k++)
        {
            var (name, type, count) = vars[k];
            var size = type is VarType.Char or VarType.Bool ? 1 : type == VarType.Double ? 8 : 4;
            // Rounds the offset up to a multiple of the element size: after a bool ending at 11,
            // an int starts at (11 + 3) / 4 × 4 = 12.
            pos = (pos + size - 1) / size * size;
            var e = bytes.AsSpan(k * 144, 144);
            BinaryPrimitives.WriteInt32LittleEndian(e, (int)type);
            BinaryPrimitives.WriteInt32LittleEndian(e[4..], pos);
            BinaryPrimitives.WriteInt32LittleEndian(e[8..], count);
            // A name longer than 32 bytes makes GetBytes throw.
            Encoding.ASCII.GetBytes(name.AsSpan(), e.Slice(16, 32));
            pos += size * count;
        }
        // Row length is rounded up to 16 bytes, so 421 becomes 432.
        var table = VarTable.Parse(bytes, (pos + 15) / 16 * 16);
        VarInfo Var(string name) => table.Find(name);
        // The frame adopts this layout before any Put, because Put addresses its row buffer
        // through these offsets.
        Frame.SetLayout(table);
        LayoutVersion = 1;
        vSessionTime = Var(Labels.SessionTime());
        vSessionNum = Var(Labels.SessionNum());
        vSessionState = Var(Labels.SessionState());
        vSessionTimeRemain = Var(Labels.SessionTimeRemain());
        vSessionLapsRemain = Var(Labels.SessionLapsRemain());
        vSessionLapsTotal = Var(Labels.SessionLapsTotal());
        vPlayerCarIdx = Var(Labels.PlayerCarIdx());
        vCamCarIdx = Var(Labels.CamCarIdx());
        vIncidents = Var(Labels.IncidentCount());
        vTeamIncidents = Var(Labels.TeamIncidentCount());
        vTrackTemp = Var(Labels.TrackTemp());
        vSkies = Var(Labels.Skies());
        vCloudCover = Var(Labels.CloudCover());
        vAirTemp = Var(Labels.AirTemp());
        vHumidity = Var(Labels.Humidity());
        vConditionCode = Var(Labels.ConditionCode());
        vDeclaredWet = Var(Labels.DeclaredWet());
        vLap = Var(Labels.Lap());
        vCarIdxLap = Var(Labels.CarIdxLap());
        vCarIdxLapCompleted = Var(Labels.CarIdxLapCompleted());
        vCarIdxLapDistPct = Var(Labels.CarIdxLapDistPct());
        vCarIdxEstTime = Var(Labels.CarIdxEstTime());
        vCarIdxPosition = Var(Labels.CarIdxPosition());
        vCarIdxClassPosition = Var(Labels.CarIdxClassPosition());
        vCarIdxClass = Var(Labels.CarIdxClass());
        vCarIdxOnPitRoad = Var(Labels.CarIdxOnPitRoad());
        vCarIdxTrackSurface = Var(Labels.CarIdxTrackSurface());
        vCarIdxLastLapTime = Var(Labels.CarIdxLastLapTime());
        vCarIdxBestLapTime = Var(Labels.CarIdxBestLapTime());
        vLapDistPct = Var(Labels.LapDistPct());
        vSpeed = Var(Labels.Speed());
        vYaw = Var(Labels.Yaw());
        vOnPitRoad = Var(Labels.OnPitRoad());
        vWindDir = Var(Labels.WindDir());
        vWindVel = Var(Labels.WindVel());
        vCarLeftRight = Var(Labels.CarLeftRight());
        vCarIdxSessionFlags = Var(Labels.CarIdxSessionFlags());
        vThrottle = Var(Labels.Throttle());
        vBrake = Var(Labels.Brake());
        vClutch = Var(Labels.Clutch());
        vGear = Var(Labels.Gear());
        vSteeringWheelAngle = Var(Labels.SteeringWheelAngle());
        vSteeringWheelAngleMax = Var(Labels.SteeringWheelAngleMax());
        vBrakeAbsActive = Var(Labels.BrakeAbsActive());
        vThrottleRaw = Var(Labels.ThrottleRaw());
        vEngineWarnings = Var(Labels.EngineWarnings());
        vPlayerTrackSurface = Var(Labels.PlayerTrackSurface());
        vPitstopActive = Var(Labels.PitstopActive());
        vSessionTimeOfDay = Var(Labels.SessionTimeOfDay());
        vAltitude = Var(Labels.Altitude());
        vFuelLevel = Var(Labels.FuelLevel());
        vLapCompleted = Var(Labels.LapCompleted());
        vPitSvFuel = Var(Labels.PitSvFuel());
        vInPitStall = Var(Labels.InPitStall());
        vPitSvStatus = Var(Labels.PitSvStatus());
        vLapBestLapTime = Var(Labels.LapBestLapTime());
        vLapDeltaToBestLap = Var(Labels.LapDeltaToBestLap());
        vLapDeltaOk = Var(Labels.LapDeltaOk());
        vRpm = Var(Labels.Rpm());
        // Uses Find rather than Var because the entry exists only with demoBoardCars.
        vSessionFlags = table.Find(Labels.SessionFlags());
        // These five per-car arrays start at -1 in all 64 slots; the simulated cars overwrite
        // their own slots from the first tick.
        for (var i = 0; i < ArraySize; i++)
        {
            Put(vCarIdxLapCompleted, -1.0, i);
            Put(vCarIdxLapDistPct, -1.0, i);
            Put(vCarIdxTrackSurface, -1.0, i);
            Put(vCarIdxLastLapTime, -1.0, i);
            Put(vCarIdxBestLapTime, -1.0, i);
        }
        // Channels that stay constant through the race are written once here, and the per-row
        // writers never touch them.
        Put(vSessionNum, 0.0, 0);
        Put(vSessionState, 4.0, 0);
        Put(vPlayerCarIdx, PlayerCarIdx, 0);
        Put(vCamCarIdx, PlayerCarIdx, 0);
        Put(vSessionLapsTotal, 32767.0, 0);
        Put(vSkies, 1.0, 0);
        Put(vAirTemp, 19.5, 0);
        Put(vHumidity, 0.55, 0);
        Put(vConditionCode, 4.0, 0);
        Put(vDeclaredWet, 1.0, 0);
        Put(vSteeringWheelAngleMax, 4.71238899230957, 0);
        Put(vPitSvFuel, PitFuel, 0);
    }

    private void Put(VarInfo v, double x, int i = 0)
    {
        var span = Frame.rowBuffer.AsSpan(v.Offset + i * v.ElementSize);
        switch (v.Type)
        {
            case VarType.Float:
                BinaryPrimitives.WriteSingleLittleEndian(span, (float)x);
                break;
            case VarType.Double:
                BinaryPrimitives.WriteDoubleLittleEndian(span, x);
                break;
            case VarType.Bool:
                span[0] = (byte)(x != 0 ? 1 : 0);
                break;
            default:
                // Int and bit-field channels are truncated toward zero, so -1.0 stays -1 and 2.9
                // becomes 2.
                BinaryPrimitives.WriteInt32LittleEndian(span, (int)x);
                break;
        }
    }

    protected override bool ReadRow()
    {
        // At 60 rows per second RowsPerTick is 6, so Row 7 is tick 1, sub-row 1: race time 0.1 s
        // plus an offset of 1/60 s.
        var tick = Row / RowsPerTick;
        var row = Row % RowsPerTick;
        var time = tick * StepSeconds;
        // The small margin lets a tick whose time lands on Length, give or take rounding in tick ×
        // 0.1, still be emitted.
        if (time > Length + 1e-9) return false;

        // Sub-rows advance no simulation state; they only extrapolate from the last tick, so
        // order, flags and per-car arrays other than position stay as written at the tick.
        if (row > 0)
        {
            foreach (var car in Cars)
                WriteCarPosition(car, row * RowDt);
            WriteWind(time + row * RowDt);
            WritePlayer(time, Cars[PlayerCarIdx], row * RowDt);
        }
        else
        {
            // Tick 0 writes the grid as built. Later ticks first move every car, then re-rank,
            // then write.
            if (tick > 0)
            {
                foreach (var car in Cars) Advance(car, time);
                RefreshPositions();
            }
            WriteTick(time);
        }

        Frame.Tick = ++Row;
        return true;
    }

    /// One simulation step of a car, ending at race time `time`.
    private void Advance(CarState c, double time)
    {
        // Midpoint step: the lap rate is sampled half a step ahead, using the current rate to find
        // that midpoint.
        var speed = SpeedAt(c, c.Progress + SpeedAt(c, c.Progress) * StepSeconds / 2);
        // The slowdown applies from the step after the trigger, for OffTrackCountdown steps.
        if (c.OffTrackCountdown > 0) { speed *= OffPace; c.OffTrackCountdown--; }
        if (c.InPenalty)
        {
            // In the pit lane: crawl, stop in the box, or wait before driving through.
            speed = 0.0024;
            // PenaltyTime ≥ 0 only for the player stopped in the box. It grows in 0.1 s steps and
            // clears after 97 steps (9.7 s), the first count that reaches StallSeconds.
            if (c.PenaltyTime >= 0)
            {
                speed = 0;
                c.PenaltyTime += StepSeconds;
                if (c.PenaltyTime >= StallSeconds - 1e-9)
                {
                    c.PenaltyTime = -1;
                    c.PenaltyCleared = true;
                }
            }
            else if (c.PenaltyWaitSeconds > 0 && c.PenaltyDistanceLeft <= 12.5) { speed = 0; c.PenaltyWaitSeconds -= StepSeconds; }
            else
            {
                // PenaltyDistanceLeft counts down lane time in seconds. It does not run while the
                // car is stopped or waiting, and demo AI cars wait once 12.5 s or less remains.
                c.PenaltyDistanceLeft -= StepSeconds;
                // Leaving the lane marks the stop as served, so the lap-based entry below cannot
                // fire again.
                if (c.PenaltyDistanceLeft <= 0) { c.InPenalty = false; c.PenaltyServed = true; }
            }
        }
        var now = c.Progress + speed * StepSeconds;
        // Only the player in the lane can meet a finite stop line; reaching it pins the car there
        // and starts the box timer at 0.
        if (now >= StopLine(c)) { now = StopLine(c); speed = 0; c.PenaltyTime = 0; }

        if (Math.Floor(now) > Math.Floor(c.Progress))
        {
            // Interpolate the line crossing inside the step.
            var at = time - StepSeconds * ((now - Math.Floor(now)) / (speed * StepSeconds));
            // A crossing out of the grid (lap −1 to 0) only sets the lap start; lap times count
            // from the second crossing.
            if (Math.Floor(now) >= 1)
            {
                c.GapAhead = at - c.LapStartTime;
                c.BestLapGap = c.BestLapGap < 0 ? c.GapAhead : Math.Min(c.BestLapGap, c.GapAhead);
            }
            c.LapStartTime = at;
            // A new pace is drawn at each crossing, normally distributed about BasePace with a
            // 0.4% standard deviation: a draw of 1.0 turns a 100 s base into 100.4 s.
            c.CurrentPace = c.BasePace * (1 + 0.004 * Gaussian());
            // The chequered flag first goes to a car that is overall P1 in the previous ranking
            // when it crosses at or after RaceLength.
            if (at >= RaceLength && (leaderFinished || c.OverallPosition == 1)) leaderFinished = c.HasFinished = true;
        }

        // Triggers once for OffCar after OffFrom, in the step where it passes ProfilePeak.
        // Subtracting ProfilePeak turns that point into a whole-number boundary.
        if (c.Index == OffCar && !c.OffTrackTriggered && !c.InPenalty && time >= OffFrom && Math.Floor(now - ProfilePeak) > Math.Floor(c.Progress - ProfilePeak))
        { c.OffTrackTriggered = true; c.OffTrackCountdown = (int)Math.Round(OffSeconds / StepSeconds); }

        c.Progress = now;
        // Stores this step's lap rate, which ProgressAt and WritePlayer use between ticks; it is 0
        // while stopped.
        c.InverseSpeed = speed;
        // Enters the pit on lap PenaltyLap (0-based index PenaltyLap − 1) at 0.97 of the lap or
        // beyond, so PenaltyLap 13 enters from progress 12.97.
        if (!c.InPenalty && !c.PenaltyServed && c.PenaltyLap > 0 && Math.Floor(now) == c.PenaltyLap - 1 && now - Math.Floor(now) >= PitEntryPct)
        {
            c.InPenalty = true;
            c.PenaltyDistanceLeft = PitLaneSeconds + (Rnd.NextDouble() - 0.5) * 1.6;
            if (demoBoardCars && c.Index != PlayerCarIdx) c.PenaltyWaitSeconds = 8;
        }
    }

    private double Gaussian()
        => Math.Sqrt(-2 * Math.Log(1 - Rnd.NextDouble())) * Math.Cos(2 * Math.PI * Rnd.NextDouble());

    /// Where the player's car stops for its pit service: just past the next S/F.
    private static double StopLine(CarState c)
    {
        // Returns infinity, meaning no limit, for AI cars, outside the lane, after the service,
        // and while already stopped.
        if (c.Index != PlayerCarIdx || !c.InPenalty || c.PenaltyCleared || c.PenaltyTime >= 0)
            return double.PositiveInfinity;
        var edge = Math.Floor(c.Progress) + FinishEpsilon;
        // The line sits FinishEpsilon past a whole lap. At progress 12.98 it is 13.003; at 12.001
        // it would be 12.003.
        return edge < c.Progress ? edge + 1 : edge;
    }

    /// Laps per second of a car at a progress, from the profile speed there.
    private double SpeedAt(CarState car, double progress)
    {
        var x = (progress - Math.Floor(progress)) * 512;
        var i = Math.Min((int)x, 511);
        var j = (i + 1) % 512;
        var v = ProfileV[i] + (ProfileV[j] - ProfileV[i]) * (x - i);
        // The lap rate is inversely proportional to both the interpolated entry and the car's
        // pace; with every entry at 1/512, a car laps once per CurrentPace seconds.
        return 1 / (512 * v * car.CurrentPace);
    }

    private static double ProgressAt(CarState car, double dt)
        => Math.Min(car.Progress + car.InverseSpeed * dt, StopLine(car));

    private void WriteWind(double time)
    {
        // Smoothstep from FrontAt to FrontAt + FrontSeconds. At 906 s, front is 0.5 before and
        // after smoothing, adding 50° to the direction and 1.5 to the speed.
        var front = Math.Clamp((time - FrontAt) / FrontSeconds, 0, 1);
        front = front * front * (3 - 2 * front);
        // Direction in degrees is 225 ± 20 over a 600 s period plus the front's turn, written in
        // radians.
        Put(vWindDir, (225 + 20 * Math.Sin(2 * Math.PI * time / 600) + FrontTurn * front) * Math.PI / 180);
        Put(vWindVel, 5 + 1.5 * Math.Sin(2 * Math.PI * time / 340) + FrontGain * front);
    }

    private void WriteCarPosition(CarState car, double dt)
    {
        var progress = ProgressAt(car, dt);
        var idx = car.Index;
        // On the grid, progress −0.0006 gives lap completed −1, lap 0 and 0.9994 of a lap.
        var lap = (int)Math.Floor(progress);
        var pct = progress - lap;
        Put(vCarIdxLapCompleted, lap, idx);
        Put(vCarIdxLap, lap + 1, idx);
        Put(vCarIdxLapDistPct, pct, idx);
        // Estimated time into the lap is the Arc share of the class reference lap: 90 s for GTP,
        // 102 s for GT3, scaled by TrackScale.
        Put(vCarIdxEstTime, Arc(pct) * (car.ClassId == GtpClassId ? 90 : 102) * TrackScale, idx);
    }

    /// Cars alongside: within 4.8 m on the same road, even indices on the left, odd on the right.
    private LeftRight CarSides(CarState car)
    {
        var left = 0;
        var right = 0;
        foreach (var other in Cars)
        {
            // Only cars on the same road count: both in the pit lane or both on track.
            if (other == car || other.InPenalty != car.InPenalty) continue;
            var gap = other.Progress - car.Progress;
            // The gap is reduced to the nearest whole lap, so lapped cars count too.
            if (Math.Abs(gap - Math.Round(gap)) * Track.ClosedLength >= 4.8) continue;
            if (other.Index % 2 == 0) left++;
            else right++;
        }
        // Two cars on the left and none on the right gives TwoCarsLeft; cars on both sides give
        // CarLeftRight whatever the counts.
        if (left == 0 && right == 0) return LeftRight.Clear;
        if (right == 0) return left <= 1 ? LeftRight.CarLeft : LeftRight.TwoCarsLeft;
        if (left != 0) return LeftRight.CarLeftRight;
        return right <= 1 ? LeftRight.CarRight : LeftRight.TwoCarsRight;
    }

    private void WriteTick(double time)
    {
        // Session time runs 100 s ahead of race time.
        Put(vSessionTime, 100 + time);
        Put(vSessionTimeRemain, Math.Max(0, RaceLength - time));
        var player = Cars[PlayerCarIdx];
        Put(vSessionLapsRemain, 32767);
        // The incident count rises by one every 300 s.
        var incidents = (int)(time / 300);
        Put(vIncidents, incidents);
        Put(vTeamIncidents, incidents);
        Put(vTrackTemp, 27.4 + 0.2 * Math.Sin(time / 600));
        Put(vCloudCover, 0.3 + 0.15 * Math.Sin(2 * Math.PI * time / 1200));
        WriteWind(time);
        Put(vSessionTimeOfDay, (48600 + time) % 86400);
        Put(vAltitude, 54.2);
        Put(vOnPitRoad, player.InPenalty ? 1 : 0);
        if (vSessionFlags != null)
            Put(vSessionFlags, FlagBitsAt(time, player.HasFinished));
        // Player channels are written before the per-car loop.
        Put(vCarLeftRight, (int)CarSides(player));
        WritePlayer(time, player, 0);
        foreach (var car in Cars)
        {
            var idx = car.Index;
            WriteCarPosition(car, 0);
            Put(vCarIdxPosition, car.OverallPosition, idx);
            Put(vCarIdxClassPosition, car.ClassPosition, idx);
            Put(vCarIdxClass, car.ClassId, idx);
            Put(vCarIdxOnPitRoad, car.InPenalty ? 1 : 0, idx);
            // In the lane this is 1 while a demo car waits and 2 otherwise; on track it is 0
            // during the slowdown and 3 otherwise.
            Put(vCarIdxTrackSurface, car.InPenalty
                ? car.PenaltyWaitSeconds > 0 && car.PenaltyDistanceLeft <= 12.5 ? 1 : 2
                : car.OffTrackCountdown > 0 ? 0 : 3, idx);
            Put(vCarIdxLastLapTime, car.GapAhead, idx);
            Put(vCarIdxBestLapTime, car.BestLapGap, idx);
            // Flags are rebuilt every tick from race time, so the black-flag and repair windows
            // end by themselves.
            var flags = ServiceableFlag | (car.HasFinished ? 1 : 0);
            if (idx == BlackFlagCar && time >= BlackFrom && time < BlackUntil)
                flags |= 0x10000;
            if (idx == RepairCar && time >= RepairFrom && time < RepairUntil)
                flags |= 0x100000;
            Put(vCarIdxSessionFlags, flags, idx);
        }
    }

    private void WritePlayer(double time, CarState car, double dt)
    {
        Put(vSessionTime, 100 + time + dt);
        var progress = ProgressAt(car, dt);
        var pct = progress - Math.Floor(progress);
        // In the lane the speed is the stored crawl rate; on track it comes from the profile at
        // the extrapolated point.
        var rate = car.InPenalty ? car.InverseSpeed : SpeedAt(car, progress);
        Track.SampleAt(pct, out var x, out var y);
        // Heading and speed come from the track points now and one row earlier. A stopped car uses
        // the crawl rate only to find a direction.
        Track.SampleAt(pct - (rate > 0 ? rate : 0.0024) * RowDt, out var px, out var py);
        double dx = x - px;
        double dy = y - py;
        // Displacement over one row; WriteInputs receives it multiplied by 3.6 as km/h.
        var speed = rate > 0 ? Math.Sqrt(dx * dx + dy * dy) / RowDt : 0;
        Put(vLapDistPct, pct);
        Put(vSpeed, speed);
        // Atan2 takes dx first, so yaw is measured from the +y axis.
        Put(vYaw, Math.Atan2(dx, dy));
        Put(vLap, Math.Floor(progress) + 1);
        Put(vLapCompleted, Math.Floor(progress));
        // The surface switches to the pit value from 0.95 of the stop lap, before Advance sends
        // the car into the lane at 0.97.
        var pitEntry = !car.InPenalty && !car.PenaltyServed && car.PenaltyLap > 0 && Math.Floor(progress) == car.PenaltyLap - 1 && pct >= 0.95;
        Put(vPlayerTrackSurface, car.InPenalty | pitEntry ? 2 : 3);
        // Box time interpolated within the tick; -1 when not stopped.
        var stop = car.PenaltyTime < 0 ? -1 : car.PenaltyTime + dt;
        var serviceEnd = StallSeconds - StallBefore;
        // Fuel flows at FillRate after the first StallBefore second: 4 s into the stop adds (4 −
        // 1) × 2.6 = 7.8, and the full 20 is reached at about 8.69 s.
        var added = car.PenaltyCleared ? PitFuel : Math.Clamp((stop - StallBefore) * FillRate, 0, PitFuel);
        // Burns 2.9 per lap from 60, floored at 1, so at progress 10 the level reads 31 before any
        // stop.
        Put(vFuelLevel, Math.Max(1, 60 - 2.9 * progress + added));
        Put(vPitstopActive, stop >= 0 ? 1 : 0);
        Put(vInPitStall, stop >= 0 && stop < serviceEnd + 0.05 ? 1 : 0);
        // Service status is 0 before the stop and during its first second, 1 while filling up to
        // serviceEnd, and 2 after; once cleared it stays 2.
        Put(vPitSvStatus, stop < 0 ? car.PenaltyCleared ? 2 : 0 : stop < 1 ? 0 : stop < serviceEnd ? 1 : 2);
        // Delta is shown only with a best lap, outside the lane, and while the extrapolated point
        // is still on the tick's lap, so it never jumps across the line.
        var delta = car.BestLapGap > 0 && !car.InPenalty && Math.Floor(progress) == Math.Floor(car.Progress);
        Put(vLapBestLapTime, Math.Max(car.BestLapGap, 0));
        // Elapsed lap time minus the best lap's share up to pct. With a 100 s best, Arc(pct) 0.5
        // and 51 s elapsed, the delta is +1 s.
        Put(vLapDeltaToBestLap, delta ? time + dt - car.LapStartTime - car.BestLapGap * Arc(pct) : 0);
        Put(vLapDeltaOk, delta ? 1 : 0);
        WriteInputs(car, pct, progress, speed * 3.6);
    }

    internal static float EngineRpm(int gear, double speed)
        => (float)Math.Clamp(7700 * speed / (gear >= 1 && gear <= GearTops.Length ? GearTops[gear - 1] : 180), 2000, 8000);

    /// Gear for a speed in km/h: up while above the gear's top speed, down only once
    /// `GearHysteresis` below the lower gear's top speed.
    private int GearFor(double speed)
    {
        // Starts from the previous gear, so the initial 0 becomes 1. In gear 3 at 92 km/h it
        // holds, since 92 is not below 95 − 4; at 90 it drops to 2.
        var gear = Math.Clamp(lastGear, 1, 6);
        while (gear < 6 && speed > GearTops[gear - 1]) gear++;
        while (gear > 1 && speed < GearTops[gear - 2] - GearHysteresis) gear--;
        return gear;
    }

    private void WriteInputs(CarState car, double pct, double progress, double kmh)
    {
        float throttle, brake, steer, slip;
        // On track, the profile is sampled at a point weaved along the lap according to progress.
        // In the lane the inputs are fixed: 0.2 throttle while moving, none while stopped.
        if (!car.InPenalty)
        {
            (throttle, brake, steer, _, _, slip) = Profile.Sample(pct + LateralWeave * Math.Sin(2.4 * progress) / Track.ClosedLength);
        }
        else
        {
            throttle = car.PenaltyTime >= 0 ? 0f : 0.2f;
            brake = steer = slip = 0f;
        }
        brake *= (float)(1 - BrakeModulation * (0.5 + 0.5 * Math.Sin(1.7 * progress + 1)));
        var gear = GearFor(kmh);
        // A gear change holds the clutch for about 0.12 s of rows, at least one row: round(0.12 ×
        // 60) = 7 rows at 60 Hz.
        if (lastGear != 0 && gear != lastGear) shiftHold = Math.Max(1, (int)Math.Round(0.12 * TickRate));
        lastGear = gear;
        Put(vThrottleRaw, throttle);
        Put(vThrottle, throttle * (1f - slip));
        Put(vBrake, brake);
        // The clutch reads 0 while the hold counts down and 1 otherwise; the counter drops on
        // every row.
        Put(vClutch, shiftHold-- <= 0 ? 1 : 0);
        Put(vGear, gear);
        Put(vRpm, EngineRpm(gear, kmh));
        Put(vSteeringWheelAngle, steer * SteerScale);
        Put(vBrakeAbsActive, TrackProfile.AbsActive(brake) ? 1 : 0);
        Put(vEngineWarnings, car.InPenalty ? 16 : 0);
    }

    protected override void Close()
    {
    }

    internal static readonly TrackShape DefaultTrack = TrackShape.CreateCircle();
    internal static readonly double FinishEpsilon = 0.0029999999999998916;
    private static readonly string[] FirstNames =
    [
        Labels.FirstName01(), Labels.FirstName02(), Labels.FirstName03(), Labels.FirstName04(),
        Labels.FirstName05(), Labels.FirstName06(), Labels.FirstName07(), Labels.FirstName08(),
        Labels.FirstName09(), Labels.FirstName10(), Labels.FirstName11(), Labels.FirstName12(),
        Labels.FirstName13(), Labels.FirstName14(), Labels.FirstName15(), Labels.FirstName16(),
        Labels.FirstName17(), Labels.FirstName18(), Labels.FirstName19(), Labels.FirstName20(),
        Labels.FirstName21(), Labels.FirstName22(), Labels.FirstName23(), Labels.FirstName24(),
        Labels.FirstName25(), Labels.FirstName26(), Labels.FirstName27(), Labels.FirstName28(),
    ];
    private static readonly string[] LastNames =
    [
        Labels.LastName01(), Labels.LastName02(), Labels.LastName03(), Labels.LastName04(),
        Labels.LastName05(), Labels.LastName06(), Labels.LastName07(), Labels.LastName08(),
        Labels.LastName09(), Labels.LastName10(), Labels.LastName11(), Labels.LastName12(),
        Labels.LastName13(), Labels.LastName14(), Labels.LastName15(), Labels.LastName16(),
        Labels.LastName17(), Labels.LastName18(), Labels.LastName19(), Labels.LastName20(),
        Labels.LastName21(), Labels.LastName22(), Labels.LastName23(), Labels.LastName24(),
        Labels.LastName25(), Labels.LastName26(), Labels.LastName27(), Labels.LastName28(),
    ];
    private static readonly string[] GtpModels =
        [Labels.GtpModel1(), Labels.GtpModel2(), Labels.GtpModel3(), Labels.GtpModel4()];
    private static readonly string[] Gt3Models =
    [
        Labels.Gt3Model1(), Labels.Gt3Model2(), Labels.Gt3Model3(), Labels.Gt3Model4(),
        Labels.Gt3Model5(), Labels.Gt3Model6(), Labels.Gt3Model7(), Labels.Gt3Model8(),
    ];
    private static readonly string[] ClubNames =
    [
        Labels.Club01(), Labels.Club02(), Labels.Club03(), Labels.Club04(), Labels.Club05(), Labels.Club06(),
        Labels.Club07(), Labels.Club08(), Labels.Club09(), Labels.Club03(), Labels.Club11(), Labels.Club12(),
        Labels.Club13(), Labels.Club14(), Labels.Club15(), Labels.Club03(), Labels.Club17(), Labels.Club18(),
    ];
    private static readonly string[] GtpNumbers =
    [
        Labels.GtpNumber1(), Labels.GtpNumber2(), Labels.GtpNumber3(), Labels.GtpNumber4(),
        Labels.GtpNumber5(), Labels.GtpNumber6(), Labels.GtpNumber7(), Labels.GtpNumber8(),
    ];
    /// <summary>
    /// Top speeds in km/h of gears 1–5. Gear 6 has no entry, so GearFor never shifts up out of it.
    /// </summary>
    public static readonly double[] GearTops = [70, 95, 115, 135, 150];
    /// (start second within the cycle, session flag bits) pairs.
    internal static readonly (double Start, int Flags)[] FlagSchedule =
    [
        (0, 4), (8, 0), (30, 8), (40, 264), (50, 0), (60, 32), (72, 0), (90, 64), (100, 0),
        (120, 16384), (132, 32768), (144, 4), (152, 0), (170, 524288), (180, 0), (200, 65536),
        (210, 0), (230, 1048576), (240, 0), (260, 16), (268, 0), (290, 2), (300, 0),
        (320, 131072), (326, 0),
    ];

    /// <summary>
    /// Mutable state for one car, read and written by Advance, RefreshPositions and the writers.
    /// </summary>
    private sealed class CarState
    {
        public int Index;
        public int ClassId;
        public int PenaltyLap;
        public double BasePace;
        public double CurrentPace;
        public double Progress;
        public double LapStartTime;
        /// <summary>
        /// Remaining lane time in seconds, counted down by Advance.
        /// </summary>
        public double PenaltyDistanceLeft;
        public double InverseSpeed;
        public bool InPenalty;
        public bool PenaltyServed;
        public bool HasFinished;
        public bool PenaltyCleared;
        public bool OffTrackTriggered;
        public int OffTrackCountdown;
        public double PenaltyWaitSeconds;
        public int OverallPosition;
        public int ClassPosition;
        public int RatedRpm;
        public int ColorRgb;
        /// <summary>
        /// Last lap time, -1 before the first completed lap; BestLapGap works the same way.
        /// </summary>
        public double GapAhead = -1;
        public double BestLapGap = -1;
        /// <summary>
        /// Seconds stopped in the box, -1 when not stopped.
        /// </summary>
        public double PenaltyTime = -1;
        public string DriverName = Labels.Blank();
        public string CarNumber = Labels.Blank();
        public string CarModel = Labels.Blank();
        public string CarBrand = Labels.Blank();
        public string Registration = Labels.Blank();
    }
}
