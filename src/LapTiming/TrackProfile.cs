using App.Fuel.Projection;

namespace LapTiming;

/// <summary>
/// A lap of a track outline as a model car drives it, at 512 points evenly spaced along the lap: each point's
/// speed as the corner's grip allows it, reached by full acceleration out of the corners and full braking into
/// them, and the pedals and steering that go with it. The demo race drives its cars and its player by it.
/// </summary>
internal sealed class TrackProfile
{
    private const int Nodes = 512;
    // The model car: top speed (m/s), cornering grip, acceleration and braking (m/s²), wheelbase (m) and steering ratio.
    private const double TopSpeed = 75, Grip = 15, Acceleration = 5, Braking = 14, WheelBase = 2.7, SteeringRatio = 14;
    // Curvature is averaged over this many points each side, so a recorded outline's noise reads as no corner.
    private const int Smoothing = 2;
    // The wheel's lock in the demo's telemetry, which lap records and input frames hold the steering as a share of.
    private const float WheelLock = 4.712389f;
    private const float AbsFrom = 0.9f;

    private readonly double lapSeconds;
    private readonly double[] speed = new double[Nodes];
    private readonly double[] seconds = new double[Nodes];
    private readonly float[] throttle = new float[Nodes], brake = new float[Nodes], steer = new float[Nodes],
        lateral = new float[Nodes], slip = new float[Nodes];

    public TrackProfile(TrackShape shape)
    {
        // The distance between neighbouring points along the closed outline.
        double step = shape.ClosedLength / Nodes;
        var heading = new double[Nodes];
        for (int i = 0; i < Nodes; i++)
        {
            // The heading comes from the points on either side. Atan2(dx, dy) measures from the y
            // axis and turns clockwise.
            shape.SampleAt((i - 1d) / Nodes, out double x0, out double y0);
            shape.SampleAt((i + 1d) / Nodes, out double x1, out double y1);
            heading[i] = Math.Atan2(x1 - x0, y1 - y0);
        }
        var curvature = new double[Nodes];
        for (int i = 0; i < Nodes; i++)
        {
            // Wrapping into ±π keeps a heading that crosses ±π from reading as a full turn.
            double turn = Wrap(heading[(i + Smoothing) % Nodes] - heading[(i - Smoothing + Nodes) % Nodes]);
            // The heading change across 2 × Smoothing steps, per unit of length.
            curvature[i] = turn / (2 * Smoothing * step);
        }

        // Each point as fast as its corner allows, then no faster than the car accelerates to or brakes from.
        for (int i = 0; i < Nodes; i++)
            speed[i] = Math.Min(TopSpeed, Math.Sqrt(Grip / Math.Max(Math.Abs(curvature[i]), 1e-9)));
        // Two passes are needed because the lap is a loop: a limit near the end reaches the start
        // only on the second pass. Both passes follow v² = u² + 2as. The corner cap is v = √(grip
        // / curvature), so curvature 0.01 gives about 38.7 m/s. The 1e-9 floor keeps a straight
        // from dividing by zero.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 1; i <= Nodes; i++)
                speed[i % Nodes] = Math.Min(speed[i % Nodes], Math.Sqrt(speed[i - 1] * speed[i - 1] + 2 * Acceleration * step));
            for (int i = Nodes - 1; i >= 0; i--)
                speed[i] = Math.Min(speed[i], Math.Sqrt(speed[(i + 1) % Nodes] * speed[(i + 1) % Nodes] + 2 * Braking * step));
        }

        for (int i = 0; i < Nodes; i++)
        {
            double next = speed[(i + 1) % Nodes];
            // The acceleration over the step. Anything within ±0.5 m/s² counts as holding speed.
            double change = (next * next - speed[i] * speed[i]) / (2 * step);
            // The time over the step, at the mean of the speeds at its two ends.
            seconds[i] = step / ((speed[i] + next) / 2);
            brake[i] = change < -0.5 ? (float)Math.Clamp(-change / Braking, 0, 1) : 0f;
            // Throttle rises from 0.55 with acceleration and reaches full at 80% of the car's.
            // Holding speed uses 0.6, or full throttle at top speed.
            throttle[i] = change < -0.5 ? 0f
                : change > 0.5 ? (float)Math.Clamp(0.55 + 0.45 * change / (0.8 * Acceleration), 0, 1)
                : speed[i] >= TopSpeed - 0.5 ? 1f : 0.6f;
            // iRacing's wheel angle is positive to the left; the heading turns clockwise.
            steer[i] = (float)(-Math.Atan(curvature[i] * WheelBase) * SteeringRatio);
            // Lateral load is v² × curvature, in g.
            lateral[i] = (float)(speed[i] * speed[i] * curvature[i] / 9.81);
            // Wheelspin happens only under near-full throttle while accelerating below 30 m/s. It
            // is 0.12 from rest and falls to none at 30, so 15 m/s gives 0.06.
            slip[i] = throttle[i] >= 0.95f && change > 0.5 && speed[i] < 30 ? (float)(0.12 * (1 - speed[i] / 30)) : 0f;
            MostWheel = Math.Max(MostWheel, Math.Abs(steer[i]));
        }
        // The lap time is the sum of the point times.
        lapSeconds = seconds.Sum();
    }

    /// <summary>The most the wheel turns on the lap, in radians.</summary>
    public float MostWheel { get; }

    /// <summary>Each point's share of the lap time (they sum to one): the time from it to the next over the lap's.</summary>
    public double[] Speeds() => [.. seconds.Select(s => s / lapSeconds)];

    /// <summary>
    /// The inputs at a lap fraction (any fraction wraps onto the lap), between the points around it: throttle and
    /// brake (0 to 1), the wheel angle (radians, left positive), the speed (m/s), the lateral load (g) and the share
    /// of wheelspin the throttle loses.
    /// </summary>
    public (float Throttle, float Brake, float Steer, float Speed, float Lateral, float Slip) Sample(double pct)
    {
        // Any fraction folds onto the lap: −0.25 reads as 0.75.
        double position = (pct - Math.Floor(pct)) * Nodes;
        // The clamp guards a position that rounds to exactly Nodes. The last point blends into the
        // first.
        int i = Math.Min((int)position, Nodes - 1), next = (i + 1) % Nodes;
        float f = (float)(position - i);
        float Mix(float[] values) => values[i] + (values[next] - values[i]) * f;
        return (Mix(throttle), Mix(brake), Mix(steer), (float)(speed[i] + (speed[next] - speed[i]) * f), Mix(lateral), Mix(slip));
    }

    /// <summary>Whether a brake this hard brings in the ABS.</summary>
    public static bool AbsActive(float brake) => brake >= AbsFrom;

    /// <summary>Twenty-one seconds of input frames, 60 a second, of the model car on a track: the inputs graph's sample.</summary>
    internal static TelemetryBuffer InputSample(TrackShape shape)
    {
        var profile = new TrackProfile(shape);
        var buffer = new TelemetryBuffer();
        // The bound is inclusive, giving one frame more than the window's seconds times 60.
        for (int k = 0; k <= TelemetryBuffer.WindowSeconds * 60; k++)
        {
            double time = k / 60d, fraction = profile.FractionAt(time);
            var (throttle, brake, steer, speed, _, slip) = profile.Sample(fraction);
            // The gear is one plus the number of gear tops the speed in km/h has passed.
            int gear = 1 + RaceOverlay.Race.SimulatedRace.GearTops.Count(top => speed * 3.6 > top);
            // The throttle recorded is net of the wheelspin share.
            buffer.Add(new InputFrame(time, throttle * (1 - slip), brake, 0f, steer, WheelLock, gear, AbsActive(brake),
                slip > 0, speed, (float)fraction));
        }
        return buffer;
    }

    /// <summary>A lap of the model car on a track as a reference lap: the reference graph's sample.</summary>
    internal static LapRecord ReferenceSample(TrackShape shape)
    {
        var profile = new TrackProfile(shape);
        var lap = new LapRecord { LapTime = (float)profile.lapSeconds };
        for (int column = 0; column < LapRecord.SampleCount; column++)
        {
            double fraction = (double)column / LapRecord.SampleCount;
            var (throttle, brake, steer, _, _, _) = profile.Sample(fraction);
            // Steering is stored as a share of the wheel's lock.
            lap.SetSample(column, throttle, brake, 0f, steer / WheelLock, AbsActive(brake));
            lap.sampleTimes[column] = (float)profile.TimeAt(fraction);
        }
        return lap;
    }

    /// <summary>Seconds into the lap at a fraction of it.</summary>
    private double TimeAt(double fraction)
    {
        double position = fraction * Nodes;
        int i = Math.Min((int)position, Nodes - 1);
        double time = 0;
        for (int k = 0; k < i; k++)
            time += seconds[k];
        return time + seconds[i] * (position - i);
    }

    /// <summary>The fraction of the lap at a time since the line, the lap repeating.</summary>
    private double FractionAt(double time)
    {
        // The time is folded into one lap, then the points are walked until the time left falls
        // inside one of them.
        time -= Math.Floor(time / lapSeconds) * lapSeconds;
        int i = 0;
        while (i < Nodes - 1 && time >= seconds[i])
            time -= seconds[i++];
        // The clamp keeps time past the last point at the end of the lap.
        return (i + Math.Min(time / seconds[i], 1)) / Nodes;
    }

    private static double Wrap(double angle) => Math.IEEERemainder(angle, 2 * Math.PI);
}
