/*
 * Maps the live lap position to a time along a reference lap and fills a telemetry buffer with 60
 * Hz input frames up to a horizon that moves with the car. Advance resets everything when the lap
 * or its id changes. It primes the buffer on the first usable position or after a jump of more
 * than a second; otherwise it pushes the horizon forward by the elapsed lap time and lets Emit
 * append the new frames. Reset also precomputes a normalised speed for each lap slot. When the lap
 * has no throttle data, the brake comes from pulse windows instead.
 */
using System;
using App.Fuel.Projection;
using LapTiming;
using TwitchAuth;

namespace RaceOverlay.Rendering
{
    /// <summary>
    /// Generates 60fps trace data for a single car from a recorded lap.
    /// Follows the live lap position and emits frames up to a rolling horizon,
    /// reconstructing the brake from pulses when the lap has no pedal data.
    /// </summary>
    internal sealed class TraceSampler
    {
        /// <summary>Interval between output samples in seconds (1/60s).</summary>
        public const double FrameStep = 1.0 / 60.0;

        public const double UnitScale = 1d;

        /// <summary>
        /// Each slot's speed is measured over the sample times five slots either side of it.
        /// </summary>
        private const int SpeedHalfWindow = 5;

        /// <summary>Speed slots per lap.</summary>
        private const int Capacity = 2000;

        /// <summary>Seconds of trace kept behind the horizon.</summary>
        private const double HistorySeconds = 21.0;

        private LapRecord _lap;
        private bool _lapValid;
        /// <summary>
        /// This is an unwrapped time that keeps growing across laps, and frames are emitted up to
        /// it.
        /// </summary>
        private double _horizon;
        /// <summary>
        /// Frame n sits at n * FrameStep, so this index is the next unwrapped time still to emit.
        /// </summary>
        private long _nextFrame;
        private bool _pedals;

        private readonly TelemetryBuffer _trace = new TelemetryBuffer();
        private readonly float[] _speedNorm = new float[Capacity];
        private long _lapId = -1L;
        private Pulse[] _pulses = Array.Empty<Pulse>();
        /// <summary>
        /// NaN means the sampler has not been primed since the last Reset.
        /// </summary>
        private double _lastTime = double.NaN;

        /// <summary>Current trace buffer. Valid after Advance.</summary>
        public TelemetryBuffer Trace => _trace;

        public LapRecord Lap => _lapValid ? _lap : null;

        public bool Pedals
        {
            get => _pedals;
            private set => _pedals = value;
        }

        public double At => _lastTime;

        /// <summary>
        /// Processes the current track position. Call once per frame with the
        /// reference lap, its id, the brake pulses and the lap position.
        /// </summary>
        public void Advance(LapRecord lap, long lapId, Pulse[] pulses, double position)
        {
            if (lapId != _lapId || !ReferenceEquals(lap, _lap))
                Reset(lap, lapId, pulses);

            // Nothing happens while the lap is invalid or the position cannot be mapped to a lap
            // time.
            if (!_lapValid || !_lap.TimeAt(position, out double time))
                return;

            double lapTime = _lap.End;
            if (double.IsNaN(_lastTime))
            {
                Prime(time, lapTime);
                return;
            }

            double delta = time - _lastTime;
            // The delta is folded into half a lap so that crossing the line is read as forward
            // motion. For example, with a 90 s lap, going from 89.5 to 0.3 gives -89.2, which
            // becomes 0.8.
            if (delta < -lapTime / 2d)
                delta += lapTime;
            else if (delta > lapTime / 2d)
                delta -= lapTime;

            // A jump of more than a second is treated as a discontinuity, so the buffer is cleared
            // and rebuilt from scratch.
            if (delta < -1d || delta > 1d)
            {
                Prime(time, lapTime);
                return;
            }

            // A zero or backward delta emits nothing and leaves _lastTime unchanged.
            if (delta > 0d)
            {
                _lastTime = time;
                _horizon += delta;
                Emit();
            }
        }

        private void Reset(LapRecord lap, long lapId, Pulse[] pulses)
        {
            _lap = lap;
            _lapId = lapId;
            _pulses = pulses;
            _lastTime = double.NaN;
            _trace.Clear();
            _lapValid = lap != null && lap.IsValid();
            // Pedal data is detected by checking whether the mid-lap sample has a throttle value.
            Pedals = lap != null && lap.SampleAt(0.5, out DriverInputs inputs) && !float.IsNaN(inputs.Throttle);
            if (!_lapValid)
                return;

            float min = float.MaxValue;
            float max = float.MinValue;
            double lapTime = lap.End;
            for (int i = 0; i < Capacity; i++)
            {
                int lo = i - SpeedHalfWindow;
                int hi = i + SpeedHalfWindow;
                // The window wraps around the lap ends, so the times taken from the other end are
                // shifted by one lap. For example, slot 2 uses sampleTimes[1997] minus lapTime.
                double timeLo = lo < 0 ? lap.sampleTimes[lo + Capacity] - lapTime : lap.sampleTimes[lo];
                double timeHi = hi >= Capacity ? lap.sampleTimes[hi - Capacity] + lapTime : lap.sampleTimes[hi];
                // The 1e-06 floor keeps a zero or negative span from dividing by zero.
                _speedNorm[i] = (float)(10d / Math.Max(timeHi - timeLo, 1e-06));
                min = Math.Min(min, _speedNorm[i]);
                max = Math.Max(max, _speedNorm[i]);
            }

            for (int i = 0; i < Capacity; i++)
                _speedNorm[i] = max > min ? (_speedNorm[i] - min) / (max - min) : 0.5f;
        }

        private void Prime(double time, double lapTime)
        {
            _trace.Clear();
            _lastTime = time;
            // The horizon is placed whole laps ahead, at least one lap plus the history span. With
            // a 90 s lap, Math.Ceiling(21/90 + 1) is 2, so the horizon sits at time + 180 and the
            // first Emit writes about 1260 frames.
            _horizon = time + Math.Ceiling(HistorySeconds / lapTime + 1d) * lapTime;
            _nextFrame = (long)Math.Ceiling((_horizon - HistorySeconds) / FrameStep);
            Emit();
        }

        private void Emit()
        {
            LapRecord lap = _lap;
            double lapTime = lap.End;
            while (_nextFrame * FrameStep <= _horizon)
            {
                double time = _nextFrame * FrameStep;
                if (lap.FractionAt(time, out double fraction) && lap.SampleAt(fraction, out DriverInputs inputs))
                {
                    // The clamp keeps a fraction of exactly 1 inside the last slot.
                    int slot = Math.Min((int)(fraction * Capacity), Capacity - 1);
                    float brake = Pedals ? inputs.Brake : InPulse(WrapTime(time, lapTime), lapTime) ? 1 : 0;
                    _trace.Add(new InputFrame(
                        time,
                        Pedals ? inputs.Throttle : float.NaN,
                        brake,
                        inputs.Clutch,
                        inputs.Steering,
                        1f,
                        int.MinValue,
                        Pedals && inputs.Abs,
                        false,
                        _speedNorm[slot],
                        (float)fraction));
                }
                // The index advances even when a lookup fails, so the frame at that time is simply
                // skipped.
                _nextFrame++;
            }
        }

        private bool InPulse(double time, double lapTime)
        {
            foreach (Pulse pulse in _pulses)
            {
                // Both the offset from the onset and the pulse length are wrapped to the lap, so
                // pulses that cross the line still work. For example, with a 90 s lap, onset 89
                // and release 1 give a length of 2, and time 0.5 gives an offset of 1.5, which
                // counts as inside the pulse.
                if (WrapTime(time - pulse.OnsetTime, lapTime) <= WrapTime(pulse.ReleaseTime - pulse.OnsetTime, lapTime))
                    return true;
            }
            return false;
        }

        internal static double WrapTime(double time, double period)
        {
            // For a positive period the result falls in [0, period). For example, -3 with a period
            // of 90 gives 87.
            return time - Math.Floor(time / period) * period;
        }
    }
}
