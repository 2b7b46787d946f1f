using System;
using LapTiming;

namespace App.Fuel.Projection;

/// <summary>
/// A ring of the most recent input frames, holding at most <see cref="WindowSeconds"/> of session time. A frame
/// older than the newest one starts the buffer over and counts as a restart.
/// </summary>
internal sealed class TelemetryBuffer
{
    public const double WindowSeconds = 21d;
    /// <summary>
    /// Must stay a power of two, since indexing masks with Capacity - 1. Above about 97 frames per
    /// second, this cap trims before the time window does.
    /// </summary>
    public const int Capacity = 2048;
    public const double DefaultStep = 0.25;

    private readonly InputFrame[] frames = new InputFrame[Capacity];
    private int head;
    private int count;

    public long Version { get; private set; }

    public int Restarts { get; private set; }

    public int Count => count;

    public InputFrame this[int index] => frames[(head + index) & (Capacity - 1)];

    public InputFrame Newest => count != 0 ? this[count - 1] : InputFrame.Empty;

    public bool Add(in InputFrame frame)
    {
        // Non-finite times and repeats of the newest time are refused and leave Version unchanged.
        if (!double.IsFinite(frame.Time)) return false;
        if (count > 0)
        {
            double last = this[count - 1].Time;
            if (frame.Time == last) return false;
            if (frame.Time < last)
            {
                // A time going backwards drops everything held. Head need not move.
                count = 0;
                Restarts++;
            }
        }
        // When full, the oldest frame goes before the write.
        if (count == Capacity)
        {
            head = (head + 1) & (Capacity - 1);
            count--;
        }
        frames[(head + count) & (Capacity - 1)] = frame;
        count++;
        // Drops frames more than WindowSeconds older than the new one; the new frame always stays.
        // For example, at time 100 frames before 79 go.
        while (frames[head].Time < frame.Time - WindowSeconds)
        {
            head = (head + 1) & (Capacity - 1);
            count--;
        }
        Version++;
        return true;
    }

    public void Clear()
    {
        // Clearing an empty buffer is not a restart and leaves Version unchanged.
        if (count == 0) return;
        count = 0;
        Restarts++;
        Version++;
    }

    /// <summary>The index of the first frame whose time is at or after <paramref name="time"/>; <see cref="Count"/> when none is.</summary>
    public int FirstIndexAtOrAfter(double time)
    {
        int low = 0;
        int high = count;
        while (low < high)
        {
            // Times ascend because Add accepts only increasing times. The unsigned shift keeps the
            // midpoint from overflowing.
            int mid = (low + high) >>> 1;
            if (this[mid].Time < time)
                low = mid + 1;
            else
                high = mid;
        }
        return low;
    }

    public static TelemetryBuffer Sample => sample.Value;

    public static LapRecord SampleReference => sampleReference.Value;

    /// <summary>
    /// Built on first access and then shared.
    /// </summary>
    private static readonly Lazy<TelemetryBuffer> sample = new(() => TrackProfile.InputSample(TrackShape.CreateCircle()));

    private static readonly Lazy<LapRecord> sampleReference = new(() => TrackProfile.ReferenceSample(TrackShape.CreateCircle()));
}
