/*
 * Follows a driver's telemetry frame by frame and keeps the fastest complete laps as
 * fixed-resolution input traces, alongside a small tracker that classifies a rain-rate trend.
 * LapTracker receives each frame through ProcessFrame. It rebinds variables when the layout
 * changes and resets when the session identity or the car/track pair changes. It fills a
 * LapRecord's 2000 distance columns by interpolating between consecutive frames. A lap that fills
 * every column before crossing the line waits as pending until the sim's reported lap time
 * confirms it, then may become the session best or the all-time best, which LapStorage persists;
 * Version rises whenever either best changes.
 */
namespace LapTiming;

using System;
using System.IO;
using Labels = Localization.Labels;

/// <summary>
/// Compares the latest rain-rate reading with the oldest sample in a ring of up to 24 readings
/// stored at least 10 s apart, so a full ring spans at least 230 s.
/// </summary>
internal sealed class RainTrendTracker
{
    /// <summary>
    /// Entering Heavier or Lighter needs a change of 0.04, but returning to Steady needs the change
    /// to fall inside ±0.015, so a change hovering near 0.04 does not flip the trend on every
    /// update.
    /// </summary>
    public const double HeavyRateThreshold = 0.04;
    public const double RateHysteresis = 0.015;
    public const int SampleCapacity = 24;
    /// <summary>
    /// Readings closer than 10 s to the newest stored sample are not stored, no trend is given
    /// until the oldest sample is 60 s old, and a 600 s silence discards the history.
    /// </summary>
    private const double SampleIntervalSeconds = 10;
    private const double MinWindowSeconds = 60;
    private const double ResetAfterSeconds = 600;

    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Parallel ring buffers: next is the slot written next and count grows up to SampleCapacity.
    /// </summary>
    private readonly double[] rates;
    private readonly long[] stamps;
    private int count;
    private int next;
    /// <summary>
    /// Timestamp of the last accepted Update call, stored or not, used to detect long silences.
    /// </summary>
    private long lastStamp;

    public RaceOverlay.Race.RainTrend Trend { get => trend; private set => trend = value; }
    private RaceOverlay.Race.RainTrend trend;

    public RainTrendTracker(TimeProvider? timeProvider = null)
    {
        this.timeProvider = timeProvider ?? TimeProvider.System;
        rates = new double[SampleCapacity];
        stamps = new long[SampleCapacity];
    }

    /// <summary>
    /// Only the counters are cleared; old slot contents stay in the arrays but become unreachable
    /// once count is 0.
    /// </summary>
    public void Reset()
    {
        count = next = 0;
        Trend = RaceOverlay.Race.RainTrend.Steady;
    }

    public RaceOverlay.Race.RainTrend Update(double rate)
    {
        // A non-finite reading is ignored entirely, leaving the trend and lastStamp unchanged.
        if (!double.IsFinite(rate))
            return Trend;
        long now = timeProvider.GetTimestamp();
        // A gap of 600 s or more, or a timestamp earlier than the previous one, starts the history
        // afresh.
        if (count > 0 && (timeProvider.GetElapsedTime(lastStamp, now).TotalSeconds >= ResetAfterSeconds || now < lastStamp))
            Reset();
        lastStamp = now;
        // The newest stored slot is the one before next, wrapping from 0 to 23.
        long newest = count == 0 ? 0L : stamps[(next + SampleCapacity - 1) % SampleCapacity];
        if (count == 0 || timeProvider.GetElapsedTime(newest, now).TotalSeconds >= SampleIntervalSeconds)
        {
            rates[next] = rate;
            stamps[next] = now;
            next = (next + 1) % SampleCapacity;
            count = Math.Min(count + 1, SampleCapacity);
        }

        // Once the ring is full, next points at the oldest sample about to be overwritten; before
        // that, the oldest is slot 0.
        int oldest = count == SampleCapacity ? next : 0;
        // Too short a window forces Steady rather than keeping the previous trend.
        if (timeProvider.GetElapsedTime(stamps[oldest], now).TotalSeconds < MinWindowSeconds)
            return Trend = RaceOverlay.Race.RainTrend.Steady;
        // The current reading is compared even when it was not stored, e.g. oldest 0.05 and
        // reading 0.10 gives change 0.05, which turns Steady into Heavier; a later change of 0.02
        // keeps Heavier, and 0.01 drops it to Steady.
        double change = rate - rates[oldest];
        Trend = Trend switch
        {
            RaceOverlay.Race.RainTrend.Heavier => change <= -HeavyRateThreshold ? RaceOverlay.Race.RainTrend.Lighter : change < RateHysteresis ? RaceOverlay.Race.RainTrend.Steady : RaceOverlay.Race.RainTrend.Heavier,
            RaceOverlay.Race.RainTrend.Lighter => change >= HeavyRateThreshold ? RaceOverlay.Race.RainTrend.Heavier : change > -RateHysteresis ? RaceOverlay.Race.RainTrend.Steady : RaceOverlay.Race.RainTrend.Lighter,
            _ => change >= HeavyRateThreshold ? RaceOverlay.Race.RainTrend.Heavier : change <= -HeavyRateThreshold ? RaceOverlay.Race.RainTrend.Lighter : RaceOverlay.Race.RainTrend.Steady,
        };
        return Trend;
    }
}

/// <summary>
/// One set of driver inputs; NaN in a channel means that channel was not recorded.
/// </summary>
internal readonly record struct DriverInputs(float Throttle, float Brake, float Clutch, float Steering, bool Abs)
{
    public void CopyTo(out float throttle, out float brake, out float clutch, out float steering, out bool abs)
    {
        throttle = Throttle;
        brake = Brake;
        clutch = Clutch;
        steering = Steering;
        abs = Abs;
    }
}

/// <summary>
/// One best lap for one car on one track and layout.
/// </summary>
internal sealed class LapRecord
{
    /// <summary>
    /// Column i covers lap-distance fractions from i/2000 up to (i+1)/2000.
    /// </summary>
    public const int SampleCount = 2_000;
    private float lapTime;

    /// <summary>
    /// Pedals are stored as 0..1 scaled to 0..65534, with 65535 reserved for a missing value;
    /// steering is stored as -1..1 scaled to ±32767, with short.MinValue reserved for missing.
    /// </summary>
    private const ushort NoValue = 65_535;
    private const ushort FullScale = 65_534;
    private const short NoSteering = short.MinValue;

    /// <summary>
    /// Internal so LapStorage and LapTracker can read and fill the columns directly.
    /// </summary>
    internal readonly ushort[] throttleSamples = new ushort[SampleCount];
    internal readonly ushort[] brakeSamples = new ushort[SampleCount];
    internal readonly ushort[] clutchSamples = new ushort[SampleCount];
    internal readonly short[] steeringSamples = new short[SampleCount];
    internal readonly bool[] absSamples = new bool[SampleCount];
    /// <summary>
    /// Seconds from the lap start to the moment the car reached each column's starting fraction.
    /// </summary>
    internal readonly float[] sampleTimes = new float[SampleCount];

    private string label = Labels.Blank();
    /// <summary>
    /// NaN times make IsValid fail until every column has been written.
    /// </summary>
    public LapRecord() => Array.Fill(sampleTimes, float.NaN);

    public float LapTime { get => lapTime; internal set => lapTime = value; }
    public string Label { get => label; internal set => label = value; }

    /// <summary>
    /// Requires a positive finite lap time, finite and non-decreasing column times (FractionAt's
    /// binary search depends on the ordering), and a positive End.
    /// </summary>
    public bool IsValid()
    {
        if (!float.IsFinite(LapTime) || LapTime <= 0)
            return false;
        for (int column = 0; column < SampleCount; column++)
            if (!float.IsFinite(sampleTimes[column]) || column > 0 && sampleTimes[column] < sampleTimes[column - 1])
                return false;
        return End > 0;
    }

    // Column 1999 covers [1999/2000, 1).
    public double End => sampleTimes[SampleCount - 1] + Math.Max(0, sampleTimes[SampleCount - 1] - sampleTimes[SampleCount - 2]);
    /// <summary>
    /// Wraps the fraction into [0,1) and interpolates linearly inside its column, e.g. 0.50025
    /// gives position 1000.5, halfway between sampleTimes[1000] and [1001]; the last column
    /// interpolates toward End, so times 89.95 and 89.99 there give End 90.03.
    /// </summary>
    public bool TimeAt(double fraction, out double time)
    {
        time = double.NaN;
        if (!double.IsFinite(fraction))
            return false;
        double position = (fraction - Math.Floor(fraction)) * SampleCount;
        int column = Math.Min((int)position, SampleCount - 1);
        double start = sampleTimes[column];
        double end = column + 1 < SampleCount ? sampleTimes[column + 1] : End;
        time = start + (end - start) * (position - column);
        return double.IsFinite(time);
    }

    /// <summary>
    /// Inverse of TimeAt: returns the distance fraction reached at a time into the lap.
    /// </summary>
    public bool FractionAt(double time, out double fraction)
    {
        fraction = double.NaN;
        double end = End;
        if (!double.IsFinite(time) || !(end > 0))
            return false;
        // Wraps the time into [0, End), e.g. End 90 and time 95 become 5.
        time -= Math.Floor(time / end) * end;

        int low = 0;
        int high = SampleCount - 1;
        while (low < high)
        {
            // Finds the last column whose start time is at or before the time; rounding the middle
            // up guarantees low = middle always makes progress, and a time before sampleTimes[0]
            // ends on column 0.
            int middle = low + high + 1 >>> 1;
            if (sampleTimes[middle] <= time)
                low = middle;
            else
                high = middle - 1;
        }

        double start = sampleTimes[low];
        double stop = low + 1 < SampleCount ? sampleTimes[low + 1] : end;
        // The within-column share is clamped to 0..1, and a zero-length column counts as its
        // start.
        fraction = (low + (stop > start ? Math.Clamp((time - start) / (stop - start), 0, 1) : 0)) / SampleCount;
        // A result of exactly 1 wraps to the start of the lap.
        if (fraction >= 1)
            fraction = 0;
        return double.IsFinite(fraction);
    }

    /// <summary>
    /// Unlike TimeAt, the last column interpolates toward column 0, because inputs continue into
    /// the next lap; ABS takes the nearer column, and a missing channel yields NaN.
    /// </summary>
    public bool SampleAt(double fraction, out DriverInputs inputs)
    {
        if (!double.IsFinite(fraction))
        {
            inputs = default;
            return false;
        }

        double position = (fraction - Math.Floor(fraction)) * SampleCount;
        int column = Math.Min((int)position, SampleCount - 1);
        int nextColumn = column + 1 == SampleCount ? 0 : column + 1;
        float weight = (float)(position - column);
        inputs = new
        (
            Interpolate(throttleSamples, column, nextColumn, weight),
            Interpolate(brakeSamples, column, nextColumn, weight),
            Interpolate(clutchSamples, column, nextColumn, weight),
            Dequantize(steeringSamples[column]) + (Dequantize(steeringSamples[nextColumn]) - Dequantize(steeringSamples[column])) * weight,
            weight < 0.5f ? absSamples[column] : absSamples[nextColumn]
        );
        return true;
    }

    /// <summary>
    /// Returns NaN for a column with no brake value.
    /// </summary>
    internal float BrakeAt(int column) => Dequantize(brakeSamples[column]);
    internal void SetSample(int column, float throttle, float brake, float clutch, float steering, bool abs)
    {
        throttleSamples[column] = Quantize(throttle);
        brakeSamples[column] = Quantize(brake);
        clutchSamples[column] = Quantize(clutch);
        this.SetSteering(column, steering);
        absSamples[column] = abs;
    }
    /// <summary>
    /// Clamps to ±1 and rounds, e.g. 0.5 becomes 16384; NaN is stored as NoSteering.
    /// </summary>
    internal void SetSteering(int column, float steering) => steeringSamples[column] = float.IsNaN(steering) ? NoSteering : (short)MathF.Round(Math.Clamp(steering, -1, 1) * 32_767);
    private static float Interpolate(ushort[] samples, int column, int nextColumn, float weight) => Dequantize(samples[column]) + (Dequantize(samples[nextColumn]) - Dequantize(samples[column])) * weight;
    /// <summary>
    /// Clamps to 0..1 and rounds, e.g. 0.5 becomes 32767; NaN is stored as NoValue.
    /// </summary>
    private static ushort Quantize(float value) => float.IsNaN(value) ? NoValue : (ushort)MathF.Round(Math.Clamp(value, 0, 1) * FullScale);

    private static float Dequantize(ushort value) => value == NoValue ? float.NaN : value / (float)FullScale;

    private static float Dequantize(short value) => value == NoSteering ? float.NaN : value / (float)32_767;

}

/// <summary>
/// Stores one best lap per key as a binary file in a directory.
/// </summary>
internal static class LapStorage
{

    /// <summary>
    /// Load rejects files written with any other version.
    /// </summary>
    public const int FormatVersion = 2;

    /// <summary>
    /// Lowercases ASCII letters and digits and turns every other character into '_', so different
    /// keys can share a file name; Load guards against this by comparing the key stored inside the
    /// file.
    /// </summary>
    public static string BuildFilePath(string directory, string key)
    {
        System.Text.StringBuilder name = new(key.Length);
        foreach (char character in key)
            name.Append(char.IsAsciiLetterOrDigit(character) ? char.ToLowerInvariant(character) : '_');
        return Path.Combine(directory, name + Labels.LapFileExtension());
    }

    /// <summary>
    /// Loads a stored lap for one key, or null when there is none to use.
    ///
    /// A file with a bad header, an unknown version, the wrong key or truncated
    /// data is ignored: the caller falls back to acquiring fresh data, so a damaged file can
    /// cost a lap of setup but never crashes the timing loop.
    /// </summary>
    public static LapRecord? Load(string directory, string key, Action<string>? log = null)
    {
        string path = BuildFilePath(directory, key);

        try
        {
            using FileStream stream = File.OpenRead(path);
            using BinaryReader reader = new(stream, System.Text.Encoding.UTF8);
            // Checks the magic bytes, the version and the stored key in that order, returning null
            // silently on a mismatch.
            if
            (
                !reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic)
                || reader.ReadInt32() != FormatVersion
                || reader.ReadString() != key
            )
                return null;
            // Field order must match Save exactly: label, then lap time.
            LapRecord lap = new()
            {
                Label = reader.ReadString(),
                LapTime = reader.ReadSingle()
            };
            // The count must equal 2000 because the record's arrays have a fixed size.
            if (!float.IsFinite(lap.LapTime) || lap.LapTime <= 0 || reader.ReadInt32() != LapRecord.SampleCount)
                return null;
            // Each column takes 13 bytes: three ushort pedals, a short steering value, an ABS byte
            // and a float time.
            for (int column = 0; column < LapRecord.SampleCount; column++)
            {
                lap.throttleSamples[column] = reader.ReadUInt16();
                lap.brakeSamples[column] = reader.ReadUInt16();
                lap.clutchSamples[column] = reader.ReadUInt16();
                lap.steeringSamples[column] = reader.ReadInt16();
                lap.absSamples[column] = reader.ReadByte() != 0;
                lap.sampleTimes[column] = reader.ReadSingle();
            }

            // Bytes left over after the last column also reject the file.
            return stream.Position == stream.Length ? lap : null;
        }
        catch (Exception missing) when (missing is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or FormatException)
        {
        }

        // Reached only from the catch above, because every other path returns inside the try.
        log?.Invoke(Labels.LogPrefix() + Path.GetFileName(path) + Labels.LapFileIgnored());
        return null;
    }

    /// <summary>
    /// Writes atomically. A half-written best lap must never replace a good one.
    /// </summary>
    public static bool Save(string directory, string key, LapRecord lap, Action<string>? log = null)
    {
        string path = BuildFilePath(directory, key);
        // The temporary file sits beside the target, so the final move stays within one directory.
        string tempPath = path + Labels.TempFileSuffix();
        try
        {
            Directory.CreateDirectory(directory);
            // The using block closes the file before the move; the rename must see complete,
            // unlocked data.
            using (BinaryWriter writer = new(File.Create(tempPath), System.Text.Encoding.UTF8))
            {
                // Field order must mirror Load exactly.
                writer.Write(Magic);
                writer.Write(FormatVersion);
                writer.Write(key);
                writer.Write(lap.Label);
                writer.Write(lap.LapTime);
                writer.Write(LapRecord.SampleCount);
                for (int column = 0; column < LapRecord.SampleCount; column++)
                {
                    writer.Write(lap.throttleSamples[column]);
                    writer.Write(lap.brakeSamples[column]);
                    writer.Write(lap.clutchSamples[column]);
                    writer.Write(lap.steeringSamples[column]);
                    writer.Write(lap.absSamples[column] ? (byte)1 : (byte)0);
                    writer.Write(lap.sampleTimes[column]);
                }
            }

            // The replace happens only after the temporary file is fully written, so an earlier
            // failure leaves the old file untouched.
            File.Move(tempPath, path, overwrite: true);
            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            log?.Invoke(Labels.LogPrefix() + Path.GetFileName(path) + Labels.LapFileWriteFailed() + failure.Message);
            return false;
        }
    }

    /// <summary>
    /// Eight bytes that begin every lap file.
    /// </summary>
    private static readonly byte[] Magic = "TRREFLAP"u8.ToArray();
}

/// <summary>
/// Builds lap traces from telemetry frames and decides which completed laps become session or
/// all-time bests.
/// </summary>
internal sealed class LapTracker
{
    /// <summary>
    /// Between two frames, moving forward more than 5% of a lap, backward more than 1%, or a gap
    /// over 1 s breaks the capture.
    /// </summary>
    private const double MaxForwardStep = 0.05;
    private const double MaxBackwardStep = 0.01;
    private const double MaxFrameGapSeconds = 1;
    /// <summary>
    /// A pending lap is confirmed by a reported lap time that changed no earlier than 1 s before
    /// the finish and is within 0.5 s of the measured duration; 5 s after the finish it is dropped.
    /// </summary>
    private const double ReportLeadSeconds = 1;
    private const double StaleAfterSeconds = 5;
    private const double LapTimeTolerance = 0.5;
    /// <summary>
    /// Track-surface value required to count as on track.
    /// </summary>
    private const int OnTrackSurface = 3;

    private readonly string storeDirectory;
    private readonly Action<string>? logSink;
    private RaceOverlay.Telemetry.VarInfo? sessionTimeVar;
    private RaceOverlay.Telemetry.VarInfo? sessionIdVar;
    private RaceOverlay.Telemetry.VarInfo? lapDistanceVar;
    private RaceOverlay.Telemetry.VarInfo? onPitRoadVar;
    private RaceOverlay.Telemetry.VarInfo? trackSurfaceVar;
    private RaceOverlay.Telemetry.VarInfo? onTrackVar;
    private RaceOverlay.Telemetry.VarInfo? lastLapTimeVar;
    private RaceOverlay.Telemetry.VarInfo? carLastLapTimesVar;
    private RaceOverlay.Telemetry.VarInfo? throttleVar;
    private RaceOverlay.Telemetry.VarInfo? brakeVar;
    private RaceOverlay.Telemetry.VarInfo? clutchVar;
    private RaceOverlay.Telemetry.VarInfo? steeringVar;
    private RaceOverlay.Telemetry.VarInfo? steeringMaxVar;
    private RaceOverlay.Telemetry.VarInfo? absVar;
    /// <summary>
    /// Three LapRecord slots are recycled: capture is being filled, pendingLap awaits confirmation
    /// and spareLap is reused for the next capture.
    /// </summary>
    private LapRecord? pendingLap;
    private LapRecord? spareLap;
    private bool capturing;
    /// <summary>
    /// Next column of capture to fill; reaching 2000 means the lap is complete.
    /// </summary>
    private int column;
    /// <summary>
    /// Session time of the line crossing that began the capture; sample times are relative to it.
    /// </summary>
    private double lapStartTime;
    private double pendingFinishTime;
    private double pendingLapDuration;
    /// <summary>
    /// Values from the last processed frame, which FillColumns interpolates from.
    /// </summary>
    private bool hasPrevious;
    private double previousTime;
    private double previousFraction;
    private float previousThrottle;
    private float previousBrake;
    private float previousClutch;
    private float previousSteering;
    private bool previousAbs;

    private LapRecord? sessionBest;
    private LapRecord? allTimeBest;
    /// <summary>
    /// Incremented whenever a best lap or the session/key changes, so readers can detect updates.
    /// </summary>
    private long version;
    private int layoutVersion = -1;
    private int sessionVersion = -1;
    /// <summary>
    /// int.MinValue means no session id has been seen yet.
    /// </summary>
    private int sessionId = -2147483648;
    private int carIndex = -1;
    public LapRecord? SessionBest { get => sessionBest; private set => sessionBest = value; }
    public LapRecord? AllTimeBest { get => allTimeBest; private set => allTimeBest = value; }
    public long Version { get => version; private set => version = value; }

    private string carName = Labels.Blank();
    private string trackName = Labels.Blank();
    private string key = Labels.Blank();
    private LapRecord capture = new();

    /// <summary>
    /// Last reported lap time and the session time when it last changed, used to confirm pending
    /// laps.
    /// </summary>
    private float lastLapTime = float.NaN;
    private double lastLapTimeChangedAt = double.NegativeInfinity;
    public string Key => key;

    public LapTracker(string baseDirectory, Action<string>? log = null)
    {
        storeDirectory = Path.Combine(baseDirectory, Labels.LapFolderName());
        logSink = log;
    }

    /// <summary>
    /// Returns null for any id other than the two best-lap ids.
    /// </summary>
    public LapRecord? GetBestLap(string id) => id == Labels.SessionBestId() ? SessionBest : id == Labels.AllTimeBestId() ? AllTimeBest : null;

    public void UpdateFromSource(RaceOverlay.Telemetry.ITelemetrySource source)
    {
        RaceOverlay.Telemetry.TelemetryFrame frame = source.Frame;
        // A new variable layout rebinds every variable and drops the capture in progress.
        if (source.LayoutVersion != layoutVersion)
        {
            layoutVersion = source.LayoutVersion;
            BindVars(frame.Vars);
            ResetCapture();
        }

        // Without a session id variable the id is -1.
        int id = sessionIdVar == null ? -1 : frame.GetInt(sessionIdVar, 0);
        if (source.SessionVersion != sessionVersion || id != sessionId)
        {
            // Only a real identity change interrupts a capture, not the SDK's periodic repost of the same points.
            bool identityChanged = id != sessionId && sessionId != int.MinValue;
            sessionVersion = source.SessionVersion;
            sessionId = id;
            OnSessionChanged(source.Session, identityChanged);
        }
    }

    public void ProcessFrame(RaceOverlay.Telemetry.ITelemetrySource source)
    {
        UpdateFromSource(source);

        RaceOverlay.Telemetry.TelemetryFrame frame = source.Frame;
        // Session time, lap distance, throttle and brake are required; without them no frame is
        // processed.
        if (sessionTimeVar == null || lapDistanceVar == null || throttleVar == null || brakeVar == null)
            return;

        double time = frame.GetDouble(sessionTimeVar, 0);
        double fraction = frame.GetDouble(lapDistanceVar, 0);
        // A repeated session time is skipped entirely, leaving the previous values untouched.
        if (hasPrevious && time == previousTime)
            return;

        // A non-finite or negative fraction, or time running backwards, discards the capture and
        // the pending lap.
        if (!double.IsFinite(time) || !double.IsFinite(fraction) || fraction < 0 || hasPrevious && time < previousTime)
        {
            ResetCapture();
            return;
        }

        // Uses the player's own last-lap variable if present, otherwise the per-car array at the
        // player's car index.
        float reportedLapTime = lastLapTimeVar != null ? frame.GetFloat(lastLapTimeVar, 0) : carLastLapTimesVar != null && carIndex >= 0 && carIndex < carLastLapTimesVar.Count ? frame.GetFloat(carLastLapTimesVar, carIndex) : float.NaN;
        // float.Equals treats NaN as equal to NaN, so a time that stays NaN does not register as a
        // change.
        if (!reportedLapTime.Equals(lastLapTime))
        {
            lastLapTime = reportedLapTime;
            lastLapTimeChangedAt = time;
        }

        float throttle = ReadPedal(frame, throttleVar);
        float brake = ReadPedal(frame, brakeVar);
        // The clutch reading is stored inverted, as 1 minus the clamped value.
        float clutch = clutchVar == null ? float.NaN : 1 - ReadPedal(frame, clutchVar);
        float steering = float.NaN;
        if (steeringVar != null)
        {
            float steeringMax = steeringMaxVar == null ? 0 : frame.GetFloat(steeringMaxVar, 0);
            // Divides by the steering maximum when positive, otherwise by π, e.g. an angle of
            // 3.925 with a maximum of 7.85 gives 0.5.
            steering = Math.Clamp(frame.GetFloat(steeringVar, 0) / (steeringMax > 0 ? steeringMax : MathF.PI), -1, 1);
        }

        bool abs = absVar != null && frame.GetBool(absVar, 0);
        bool excluded = onPitRoadVar != null && frame.GetBool(onPitRoadVar, 0) ||
                          trackSurfaceVar != null && frame.GetInt(trackSurfaceVar, 0) != OnTrackSurface || onTrackVar != null && !frame.GetBool(onTrackVar, 0);
        // Advance interpolates from the previous frame, so it runs before the previous values are
        // overwritten.
        if (hasPrevious)
            Advance(time, fraction, excluded, throttle, brake, clutch, steering, abs);

        double nextTime = time;
        double nextFraction = fraction;
        float nextThrottle = throttle;
        float nextBrake = brake;
        float nextClutch = clutch;
        float nextSteering = steering;
        bool nextAbs = abs;
        hasPrevious = true;
        previousTime = nextTime;
        previousFraction = nextFraction;
        previousThrottle = nextThrottle;
        previousBrake = nextBrake;
        previousClutch = nextClutch;
        previousSteering = nextSteering;
        previousAbs = nextAbs;
        // Pending laps are checked every frame until confirmed or stale.
        if (pendingLap != null)
            ResolvePending(time);
    }

    private void Advance(double time, double fraction, bool excluded, float throttle, float brake, float clutch, float steering, bool abs)
    {
        double elapsed = time - previousTime;
        double step = fraction - previousFraction;
        // A drop from above 0.9 to below 0.1 counts as crossing the line, and a full lap is added
        // to the step.
        bool wrapped = previousFraction > 0.9 && fraction < 0.1;
        if (wrapped)
            step++;
        bool broken = step < -MaxBackwardStep || step > MaxForwardStep || elapsed > MaxFrameGapSeconds;
        if (broken || excluded)
            capturing = false;
        if (capturing)
            FillColumns(previousFraction, fraction + (wrapped ? 1 : 0), time, throttle, brake, clutch, steering, abs);
        if (!wrapped)
            return;
        // Interpolates when the fraction reached 1, e.g. 0.99 at 100.0 s and 0.01 at 100.2 s give
        // step 0.02 and crossing 100.1 s.
        double crossing = previousTime + elapsed * (1 - previousFraction) / step;
        // Only a lap with all 2000 columns filled becomes pending.
        if (capturing && column == LapRecord.SampleCount)
            FinishCapture(crossing);
        // A new capture starts only at a crossing, so after a break the rest of that lap is never
        // recorded.
        capturing = !broken && !excluded;
        column = 0;
        lapStartTime = crossing;
        // Fills the new lap's first columns from the crossing, e.g. from -0.01 to 0.01, which
        // covers columns 0 through 20.
        if (capturing)
            FillColumns(previousFraction - 1, fraction, time, throttle, brake, clutch, steering, abs);
    }

    /// <summary>
    /// Fills every unfilled column whose fraction lies up to endFraction, weighting each between
    /// the previous frame and this one.
    /// </summary>
    private void FillColumns(double startFraction, double endFraction, double time, float throttle, float brake, float clutch, float steering, bool abs)
    {
        while (column < LapRecord.SampleCount)
        {
            double columnFraction = column / (double)LapRecord.SampleCount;
            if (columnFraction > endFraction)
                break;
            // A column halfway between the two fractions gets weight 0.5; equal fractions use
            // weight 1.
            double weight = endFraction > startFraction ? (columnFraction - startFraction) / (endFraction - startFraction) : 1;
            float weightF = (float)weight;

            capture.SetSample(column, previousThrottle + (throttle - previousThrottle) * weightF, previousBrake + (brake - previousBrake) * weightF, previousClutch + (clutch - previousClutch) * weightF, previousSteering + (steering - previousSteering) * weightF,
                weightF < 0.5f ? previousAbs : abs);
            // The interpolated session time is stored relative to the lap start.
            capture.sampleTimes[column] = (float)(previousTime + (time - previousTime) * weight - lapStartTime);
            column++;
        }
    }

    private void FinishCapture(double crossing)
    {
        // An unconfirmed pending lap is displaced and recycled.
        if (pendingLap != null)
            spareLap = pendingLap;
        pendingLap = capture;

        pendingFinishTime = crossing;
        pendingLapDuration = crossing - lapStartTime;
        // The next capture reuses the spare record when one exists.
        capture = spareLap ?? new();
        spareLap = null;
    }

    private void ResolvePending(double time)
    {
        // Commits with the reported lap time, not the measured duration.
        if (IsSameLap(lastLapTimeChangedAt, lastLapTime, pendingFinishTime, pendingLapDuration))
        {
            CommitLap(lastLapTime);
            return;
        }

        if (IsStale(time, pendingFinishTime))
        {
            spareLap = pendingLap;
            pendingLap = null;
        }
    }

    /// <summary>
    /// E.g. finish at 100.1 s with duration 90.2 s is confirmed by 90.25 s reported at 100.4 s.
    /// </summary>
    internal static bool IsSameLap(double lapTimeChangedAt, double lapTime, double finishTime, double lapDuration) =>
        lapTimeChangedAt >= finishTime - ReportLeadSeconds && Math.Abs(lapTime - lapDuration) <= LapTimeTolerance;

    internal static bool IsStale(double time, double finishTime) => time > finishTime + StaleAfterSeconds;

    private void CommitLap(float lapTime)
    {
        LapRecord lap = pendingLap!;
        pendingLap = null;
        lap.LapTime = lapTime;

        bool changed = false;
        // A lap can become both session and all-time best, sharing one record.
        if (SessionBest == null || lapTime < SessionBest.LapTime)
        {
            SessionBest = lap;
            changed = true;
        }

        if (key.Length > 0 && (AllTimeBest == null || lapTime < AllTimeBest.LapTime))
        {
            AllTimeBest = lap;
            changed = true;
            // Only a new all-time best is written to disk, and only when a key exists.
            LapStorage.Save(storeDirectory, key, lap, logSink);
        }

        // A lap that beat neither best is recycled as the spare.
        if (changed)
            Version++;
        else
            spareLap = lap;
    }

    private void ResetCapture()
    {
        // Clearing hasPrevious makes the next frame only seed the previous values.
        capturing = hasPrevious = false;
        if (pendingLap != null)
            spareLap = pendingLap;
        pendingLap = null;
        lastLapTime = float.NaN;
        lastLapTimeChangedAt = double.NegativeInfinity;
    }

    private void OnSessionChanged(RaceOverlay.Telemetry.SessionInfo? session, bool identityChanged)
    {
        // -1 when there is no session, which matches no driver.
        carIndex = session?.DriverCarIdx ?? -1;
        string car = Labels.Blank();
        RaceOverlay.Telemetry.YamlNode? drivers = session?.Root[Labels.DriverSectionKey()]?[Labels.DriverListKey()];
        if (drivers != null)
            foreach (RaceOverlay.Telemetry.YamlNode driver in drivers.Items)
                if (driver.Int(Labels.CarIndexKey()) == carIndex)
                    car = driver.Text(Labels.CarNameKey());

        string track = session?.Root[Labels.TrackSectionKey()]?.Text(Labels.TrackNameKey()) ?? Labels.Blank();

        // Returns early when a repost changes neither the session identity nor the car/track pair.
        bool keyChanged = car != carName || track != trackName;
        if (!identityChanged && !keyChanged)
            return;

        ResetCapture();
        SessionBest = null;
        if (keyChanged)
        {
            (carName, trackName) = (car, track);
            // The key is built only when both names are non-empty.
            key = car.Length > 0 && track.Length > 0 ? car + Labels.KeySeparator() + track : Labels.Blank();
            // A new car/track pair loads its stored all-time best, or null if none is usable.
            AllTimeBest = key.Length > 0 ? LapStorage.Load(storeDirectory, key, logSink) : null;
        }

        Version++;
    }

    private void BindVars(RaceOverlay.Telemetry.VarTable vars)
    {
        sessionTimeVar = vars.Find(Labels.SessionTimeVar());
        sessionIdVar = vars.Find(Labels.SessionIdVar());
        lapDistanceVar = vars.Find(Labels.LapDistanceVar());
        onPitRoadVar = vars.Find(Labels.OnPitRoadVar());
        trackSurfaceVar = vars.Find(Labels.TrackSurfaceVar());
        onTrackVar = vars.Find(Labels.OnTrackVar());
        lastLapTimeVar = vars.Find(Labels.LastLapTimeVar());
        carLastLapTimesVar = vars.Find(Labels.CarLastLapTimesVar());
        // Several inputs fall back to an alternate variable name when the first is absent.
        throttleVar = vars.Find(Labels.ThrottleVar()) ?? vars.Find(Labels.ThrottleVarAlt());
        brakeVar = vars.Find(Labels.BrakeVar()) ?? vars.Find(Labels.BrakeVarAlt());
        clutchVar = vars.Find(Labels.ClutchVar()) ?? vars.Find(Labels.ClutchVarAlt());
        steeringVar = vars.Find(Labels.SteeringVar());
        steeringMaxVar = vars.Find(Labels.SteeringMaxVar());
        absVar = vars.Find(Labels.AbsVar());
    }

    /// <summary>
    /// Clamps the reading to 0..1.
    /// </summary>
    private static float ReadPedal(RaceOverlay.Telemetry.TelemetryFrame frame, RaceOverlay.Telemetry.VarInfo variable) =>
        Math.Clamp(frame.GetFloat(variable, 0), 0, 1);
}
