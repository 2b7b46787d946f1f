using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Telemetry;

namespace LapTiming;

/// <summary>A braking zone of a reference lap: seconds into the lap where the brake goes on and comes off.</summary>
internal readonly record struct Pulse(double OnsetTime, double ReleaseTime);

/// <summary>
/// Finds a reference lap's braking zones: from its brake trace, or, for a lap without pedals, from
/// where its speed (distance over the sample times) falls off.
/// </summary>
internal static class PulseDetector
{
    /// <summary>
    /// A zone opens at 0.15 brake but closes only at 0.05 or less, so a trace wavering around one
    /// level does not split into many zones.
    /// </summary>
    private const float OnThreshold = 0.15f, OffThreshold = 0.05f;
    /// <summary>
    /// Zones shorter than 0.2 s are dropped; a zone starting less than 1 s after the previous one's
    /// release extends that one instead.
    /// </summary>
    private const double MinZoneSeconds = 0.2, MergeSeconds = 1.0;
    // A lap without pedals brakes where its speed drops by this share or more from a peak.
    private const double MinSpeedDrop = 0.08;
    /// <summary>
    /// Speed at a column is measured over up to 10 columns either side, fewer near the lap's ends.
    /// </summary>
    private const int SpeedWindow = 10;

    public static Pulse[] Detect(LapRecord lap, double trackMetres)
    {
        if (!lap.IsValid())
            return [];
        var zones = new List<Pulse>();
        // A NaN brake at column 0 marks a lap without pedals, as LapTracker2 records them.
        if (!float.IsNaN(lap.BrakeAt(0)))
            FromBrake(lap, zones);
        else
            FromSpeed(lap, zones);
        return [.. zones];
    }

    private static void FromBrake(LapRecord lap, List<Pulse> zones)
    {
        int onset = -1;
        // Runs one step past the last column with brake 0, so a zone still open at the end closes
        // at lap.End.
        for (int i = 0; i <= LapRecord.SampleCount; i++)
        {
            float brake = i < LapRecord.SampleCount ? lap.BrakeAt(i) : 0;
            if (onset < 0 && brake >= OnThreshold)
                onset = i;
            else if (onset >= 0 && !(brake > OffThreshold))
            {
                Add(zones, lap.sampleTimes[onset], i < LapRecord.SampleCount ? lap.sampleTimes[i] : lap.End);
                onset = -1;
            }
        }
    }

    private static void FromSpeed(LapRecord lap, List<Pulse> zones)
    {
        // Relative speed per column: the time a window of columns takes, inverted.
        int n = LapRecord.SampleCount;
        var speed = new double[n];
        for (int i = 0; i < n; i++)
        {
            int lo = Math.Max(0, i - SpeedWindow), hi = Math.Min(n - 1, i + SpeedWindow);
            // Columns per second; e.g. 20 columns in 0.5 s gives 40. The 1e-6 floor keeps equal
            // sample times from dividing by zero.
            speed[i] = (hi - lo) / Math.Max(lap.sampleTimes[hi] - lap.sampleTimes[lo], 1e-6);
        }
        int peak = 0;
        for (int i = 1; i < n; i++)
        {
            // With >= the peak moves along a flat stretch, so the zone starts at its last column.
            if (speed[i] >= speed[peak])
            {
                peak = i;
                continue;
            }
            // Past a peak: follow the fall to its lowest point.
            int low = i;
            // Follows the fall while speed does not rise; equal values count as still falling.
            while (low + 1 < n && speed[low + 1] <= speed[low])
                low++;
            // With MinSpeedDrop 0.08, a peak of 50 needs a low of 46 or less to count as braking.
            if (speed[low] <= speed[peak] * (1 - MinSpeedDrop))
                Add(zones, lap.sampleTimes[peak], lap.sampleTimes[low]);
            // Resumes after the low; the for loop's increment makes the next column the new peak
            // candidate.
            peak = low;
            i = low;
        }
    }

    private static void Add(List<Pulse> zones, double onset, double release)
    {
        if (release - onset < MinZoneSeconds)
            return;
        // Zones arrive in lap order, so only the last one can need merging.
        if (zones.Count > 0 && onset - zones[^1].ReleaseTime < MergeSeconds)
            zones[^1] = zones[^1] with { ReleaseTime = release };
        else
            zones.Add(new Pulse(onset, release));
    }
}

/// <summary>
/// The brake cues of a reference lap as points of the lap: the countdown beeps before each braking
/// zone and the tone at it. Hands out each cue once, when the car passes its point, played early by
/// the sound delay.
/// </summary>
internal sealed class CueScheduler
{
    // Jumps larger than this (a reset, a tow) play nothing.
    private const double MaxStep = 0.05;

    /// <summary>
    /// Lap fractions in [0, 1) with their cue, sorted by fraction.
    /// </summary>
    private (double Fraction, Cue Cue)[] points = [];
    private double delaySeconds;
    /// <summary>
    /// -1 while the length is unknown; GetCue then looks ahead by nothing.
    /// </summary>
    private double trackMetres = -1;
    /// <summary>
    /// NaN means the next GetCue only records the position and plays nothing.
    /// </summary>
    private double last = double.NaN;

    public void Reset() => last = double.NaN;

    public void Rebuild(LapRecord? lap, Pulse[] zones, ReferenceOptions options, double trackMetres)
    {
        this.trackMetres = trackMetres;
        delaySeconds = options.DelayMs / 1000d;
        var cues = new List<(double, Cue)>();
        if (lap != null)
        {
            // Out-of-range options are clamped rather than rejected.
            int beeps = Math.Clamp(options.Beeps, ReferenceOptions.MinBeeps, ReferenceOptions.MaxBeeps);
            double lead = Math.Clamp(options.Lead, ReferenceOptions.MinLead, ReferenceOptions.MaxLead);
            foreach (var zone in zones)
            {
                for (int k = 0; k < beeps; k++)
                    AddAt(zone.OnsetTime - lead + k * lead / beeps, Cue.Beep);
                if (options.BrakeTone)
                    AddAt(zone.OnsetTime, Cue.Brake);
            }
        }
        points = [.. cues.OrderBy(c => c.Item1)];
        // Without this the first call after a rebuild could play every cue between the old and new
        // position.
        Reset();

        void AddAt(double time, Cue cue)
        {
            // A time FractionAt cannot place on the lap gives no cue.
            if (lap.FractionAt(time, out double fraction))
                cues.Add((fraction, cue));
        }
    }

    /// <summary>The cue whose point the car passed since the last call; none when not allowed.</summary>
    public Cue GetCue(float lapDist, float speed, bool allowed)
    {
        // A missing or negative distance breaks the run; the next valid frame only re-primes.
        if (!float.IsFinite(lapDist) || lapDist < 0)
        {
            Reset();
            return Cue.None;
        }
        // Looking ahead by the sound delay at the car's speed.
        double now = lapDist + (trackMetres > 0 && float.IsFinite(speed) ? Math.Max(0, speed) * delaySeconds / trackMetres : 0);
        double from = last;
        // Updated even when cues are not allowed, so cues passed while silent are never played
        // later.
        last = now;
        if (!allowed || double.IsNaN(from))
            return Cue.None;
        double step = now - from;
        // Crossing the line: 0.99 to 0.01 gives -0.98, plus 1 is 0.02.
        if (step < -0.5)
            step += 1;
        // Standing still, going backwards or jumping more than 0.05 of a lap plays nothing.
        if (step <= 0 || step > MaxStep)
            return Cue.None;
        Cue due = Cue.None;
        foreach (var (fraction, cue) in points)
        {
            // Distance from the last position to the point, in (0, 1]; a point exactly at the last
            // position counts as a full lap away so it does not play twice.
            double ahead = fraction - from;
            if (ahead <= 0)
                ahead += 1;
            // When several points fall in one step, the greatest Cue value wins.
            if (ahead <= step && cue > due)
                due = cue;
        }
        return due;
    }
}

/// <summary>
/// The class best: the fastest clean lap another driver runs in the player's car on this track,
/// recorded from where the car is each frame (no pedals; the times of its 2000 points).
/// </summary>
internal sealed class LapTracker2
{
    // A lap is clean when it stays on track (irsdk_TrkLoc OnTrack) and its frames follow closely.
    private const int OnTrackSurface = 3;
    /// <summary>
    /// MaxFrameGap is seconds between frames; MaxStep is the largest lap fraction a car may move in
    /// one frame.
    /// </summary>
    private const double MaxFrameGap = 1, MaxStep = 0.05;

    /// <summary>
    /// -1 makes the first call read the layout and the session.
    /// </summary>
    private int layoutVersion = -1, sessionVersion = -1;
    private VarInfo? timeVar, lapDistVar, surfaceVar, onPitRoadVar;
    private string carName = "", trackName = "";
    private bool[] sameCar = [];
    private string[] names = [];
    private LapRecord?[] captures = [];
    private bool[] capturing = [];
    private int[] column = [];
    private double[] lapStart = [], prevTime = [], prevDist = [];

    public LapRecord? ClassBest { get; private set; }

    public long Version { get; private set; }

    public void UpdateFromSource(ITelemetrySource source)
    {
        if (source.LayoutVersion != layoutVersion)
        {
            layoutVersion = source.LayoutVersion;
            var vars = source.Frame.Vars;
            timeVar = vars.Find(Localization.Labels.p());
            lapDistVar = vars.Find(Localization.Labels.Q());
            surfaceVar = vars.Find(Localization.Labels.ly());
            onPitRoadVar = vars.Find(Localization.Labels.lY());
            // The per-car arrays are sized by the number of cars lapDistVar holds.
            Resize(lapDistVar?.Count ?? 0);
        }
        if (source.SessionVersion == sessionVersion)
            return;
        sessionVersion = source.SessionVersion;
        var session = source.Session;
        var player = session?.Drivers.FirstOrDefault(d => d.CarIdx == session.DriverCarIdx);
        string car = player?.CarScreenName ?? "", track = session?.TrackDisplayName ?? "";
        // A new car or track drops the class best and any lap in progress; the Version bump makes
        // ReferenceTracker rebuild its zones.
        if (car != carName || track != trackName)
        {
            (carName, trackName) = (car, track);
            ClassBest = null;
            Array.Clear(capturing);
            Version++;
        }
        // Rebuilt every session update; the player, pace cars and spectators are never marked, and
        // an empty car name matches nobody.
        Array.Clear(sameCar);
        foreach (var d in session?.Drivers ?? [])
            if ((uint)d.CarIdx < (uint)sameCar.Length && d.CarIdx != session!.DriverCarIdx && !d.IsPaceCar && !d.IsSpectator)
            {
                sameCar[d.CarIdx] = car.Length > 0 && d.CarScreenName == car;
                names[d.CarIdx] = d.UserName;
            }
    }

    public void Process(ITelemetrySource source)
    {
        UpdateFromSource(source);
        if (timeVar == null || lapDistVar == null)
            return;
        var frame = source.Frame;
        double time = frame.GetDouble(timeVar);
        for (int car = 0; car < sameCar.Length; car++)
        {
            if (!sameCar[car])
                continue;
            double dist = frame.GetDouble(lapDistVar, car);
            bool clean = dist >= 0 && (surfaceVar == null || frame.GetInt(surfaceVar, car) == OnTrackSurface)
                && (onPitRoadVar == null || !frame.GetBool(onPitRoadVar, car));
            Advance(car, time, dist, clean);
        }
    }

    private void Advance(int car, double time, double dist, bool clean)
    {
        double from = prevDist[car], before = prevTime[car];
        prevDist[car] = dist;
        prevTime[car] = time;
        if (!clean || double.IsNaN(from) || !(time > before) || time - before > MaxFrameGap)
        {
            // Capturing survives only a clean frame repeating the same time; any other break
            // discards the lap in progress.
            capturing[car] = clean && capturing[car] && time == before;
            return;
        }
        // A jump from above 0.9 to below 0.1 counts as crossing the line, carried on past 1 so the
        // step stays positive.
        bool wrapped = from > 0.9 && dist < 0.1;
        double to = wrapped ? dist + 1 : dist;
        // Going backwards or moving more than 0.05 of a lap in one frame discards the lap in
        // progress.
        if (to - from < 0 || to - from > MaxStep)
        {
            capturing[car] = false;
            return;
        }
        var lap = captures[car] ??= new LapRecord();
        if (capturing[car])
            Fill(lap, car, from, Math.Min(to, 1), before, time, to);
        if (!wrapped)
            return;
        // Linear crossing time; e.g. 10 s to 10.1 s from 0.98 to 1.02 crosses at 10.05 s.
        double crossing = before + (time - before) * (1 - from) / (to - from);
        // Only a capture that filled every column, line to line without a break, becomes a
        // candidate.
        if (capturing[car] && column[car] == LapRecord.SampleCount)
            Finish(car, (float)(crossing - lapStart[car]));
        capturing[car] = true;
        column[car] = 0;
        lapStart[car] = crossing;
        // Finish may have taken the record, so a fresh one is made; from - 1 keeps the step's
        // interpolation measured from the line.
        Fill(captures[car] ??= new LapRecord(), car, from - 1, dist, before, time, dist);
    }

    private void Fill(LapRecord lap, int car, double from, double until, double before, double time, double to)
    {
        // Each column's time is interpolated between the two frames and stored relative to the lap
        // start; pedal values stay NaN so PulseDetector uses the speed path.
        while (column[car] < LapRecord.SampleCount && column[car] / (double)LapRecord.SampleCount <= until)
        {
            double at = column[car] / (double)LapRecord.SampleCount;
            lap.SetSample(column[car], float.NaN, float.NaN, float.NaN, float.NaN, false);
            lap.sampleTimes[column[car]] = (float)(before + (time - before) * (at - from) / (to - from) - lapStart[car]);
            column[car]++;
        }
    }

    private void Finish(int car, float lapTime)
    {
        var lap = captures[car]!;
        // The capture is given up either way, so a slower lap never reuses the record.
        captures[car] = null;
        // Only a strictly faster lap replaces the class best; a NaN time never does.
        if (ClassBest != null && !(lapTime < ClassBest.LapTime))
            return;
        lap.LapTime = lapTime;
        lap.Label = names[car];
        ClassBest = lap;
        Version++;
    }

    private void Resize(int cars)
    {
        sameCar = new bool[cars];
        names = new string[cars];
        Array.Fill(names, "");
        captures = new LapRecord?[cars];
        capturing = new bool[cars];
        column = new int[cars];
        lapStart = new double[cars];
        prevTime = new double[cars];
        prevDist = new double[cars];
        Array.Fill(prevDist, double.NaN);
        // Forces the session pass to refill the new arrays.
        sessionVersion = -1;
    }
}
