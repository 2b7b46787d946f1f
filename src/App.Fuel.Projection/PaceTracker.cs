/*
 * Measures how much time cars lose driving through the pit lane and keeps the results per class,
 * both for this session and, when a store key is set, in a PitLossStore. Update is called
 * repeatedly with a RaceTracker and keeps per-car pit-road flags, entry lap positions and entry
 * times between calls. When a car leaves pit road after an entry that matches the tracker's pit
 * timing, the stop is turned into a loss by EstimateGap and recorded by AddSample. GetPace and
 * Standing turn the collected samples into medians. Changing the store key, or a change in the
 * tracker's ResetCount, clears the session samples and all per-car state.
 */
using System;
using System.Collections.Generic;
using LapTiming;
using RaceOverlay.Race;

namespace App.Fuel.Projection
{
    /// <summary>Pit-lane time loss per class, measured from each car's completed pit stops.</summary>
    internal sealed class PaceTracker
    {
        /// <summary>
        /// A lap-position change of more than half a lap between entry and exit makes EstimateGap
        /// return NaN.
        /// </summary>
        private const double MaxLaneFraction = 0.5;

        /// <summary>
        /// Number of session samples needed before GetPace uses a class's own median, or the pooled
        /// median of all classes.
        /// </summary>
        public const int MinSamples = 3;

        private readonly Func<PitLossStore> _store;

        private PitLossStore _cache;

        /// <summary>
        /// The factory runs on first access, when a sample is recorded or GetPace reaches the
        /// store, and its result is reused after that.
        /// </summary>
        private PitLossStore Store => _cache ??= _store();

        /// <summary>
        /// Keyed by class name. Clear empties the lists but keeps the keys.
        /// </summary>
        private readonly Dictionary<string, List<double>> _losses = new();
        private readonly List<double> _standing = new();
        private readonly List<double> _pool = new();
        /// <summary>
        /// Scratch buffer shared by every Median call, so at most the first 1024 values of a set
        /// are used.
        /// </summary>
        private readonly double[] _work = new double[1024];
        private bool[] _onPitRoad = Array.Empty<bool>();
        private bool[] _seen = Array.Empty<bool>();
        private double[] _entryLapPos = Array.Empty<double>();
        private double[] _entryTime = Array.Empty<double>();
        /// <summary>
        /// Starts at -1, so the first Update clears state unless the tracker's ResetCount is also
        /// -1.
        /// </summary>
        private int _resetCount = -1;
        private string _storeKey = global::Localization.Labels.c();

        public PaceTracker(Func<PitLossStore> store) => _store = store;

        /// <summary>
        /// Time lost in the lane: the whole stop minus the time standing still and the
        /// share of a lap the lane covers. NaN when the inputs or the result are implausible.
        /// </summary>
        public static double EstimateGap(double pitTime, double stationary, double laneFraction, double lapTime)
        {
            // The `!(x > 0)` form also rejects NaN. For example, pitTime 40, stationary 12, lane
            // fraction 0.05 and lap time 90 give 40 − 12 − 4.5 = 23.5 s.
            if (!double.IsFinite(pitTime) || !(stationary > 0) || !(laneFraction > 0) || laneFraction > MaxLaneFraction || !(lapTime > 0))
                return double.NaN;

            double loss = pitTime - stationary - laneFraction * lapTime;
            if (!(loss > 0) || !(loss <= 300))
                return double.NaN;
            return loss;
        }

        public void SetStoreKey(string key)
        {
            // Setting the same key again keeps the samples. A new key clears them so that losses
            // from different keys never mix.
            if (key == _storeKey)
                return;
            _storeKey = key;
            Clear();
        }

        private void Clear()
        {
            foreach (var losses in _losses.Values)
                losses.Clear();
            _standing.Clear();
            Array.Clear(_onPitRoad);
            // With _seen cleared, the next Update only re-reads each car's flag, so a stop already
            // under way produces no sample.
            Array.Clear(_seen);
            Array.Fill(_entryTime, double.NaN);
        }

        internal void AddSample(int classIndex, string classKey, double loss, double standing)
        {
            // This drops the NaN that EstimateGap returns for rejected stops. Standing time is
            // kept only when its loss is accepted.
            if (!double.IsFinite(loss) || loss <= 0 || loss > 300)
                return;

            if (double.IsFinite(standing) && standing > 0)
                _standing.Add(standing);

            if (!_losses.TryGetValue(classKey, out var losses))
                _losses[classKey] = losses = new List<double>();
            losses.Add(loss);

            if (_storeKey.Length > 0)
                Store.Record(PitLossStore.KeyOf(_storeKey, classKey), loss);
        }

        public void Update(RaceTracker tracker)
        {
            // New arrays start with every car unseen and with no entry time.
            if (_onPitRoad.Length != tracker.Cars)
            {
                _onPitRoad = new bool[tracker.Cars];
                _seen = new bool[tracker.Cars];
                _entryLapPos = new double[tracker.Cars];
                _entryTime = new double[tracker.Cars];
                Array.Fill(_entryTime, double.NaN);
            }

            if (tracker.ResetCount != _resetCount)
            {
                _resetCount = tracker.ResetCount;
                Clear();
            }

            for (int i = 0; i < tracker.Cars; i++)
            {
                bool onPitRoad = tracker.lapDone[i] && tracker.carValid[i];

                // A car that is first seen on pit road only has its state recorded and yields no
                // sample for that stop.
                if (!_seen[i])
                {
                    _seen[i] = true;
                    _onPitRoad[i] = onPitRoad;
                    _entryTime[i] = double.NaN;
                }
                else if (onPitRoad && !_onPitRoad[i])
                {
                    _entryLapPos[i] = tracker.lapPos[i];
                    // The entry time is kept only when the tracker's pitStart equals the current
                    // Time within 1e-6.
                    _entryTime[i] = Math.Abs(tracker.pitStart[i] - tracker.Time) < 1e-6 ? tracker.pitStart[i] : double.NaN;
                }
                else if (!onPitRoad && _onPitRoad[i] && double.IsFinite(_entryTime[i]) && tracker.carValid[i]
                         && tracker.pitStart[i] == _entryTime[i] && double.IsFinite(tracker.pitStop[i])
                         && Math.Abs(tracker.Time - _entryTime[i] - tracker.pitStop[i]) < 1e-6)
                {
                    // The exit counts only if pitStart is unchanged and Time minus the entry time
                    // equals pitStop. For example, entry 100, Time 135 and pitStop 35 are
                    // accepted.
                    CarEntry car = tracker.Roster.CarAt(i);
                    if (car != null)
                    {
                        PitStatus pit = tracker.GetPitSignal(i);
                        // For example, Tenths 123 gives 12.3 s. Any other signal gives NaN, and
                        // the sample is then dropped.
                        double stationary = pit.Kind == PitKind.Stop && pit.Tenths > 0 ? pit.Tenths / 10.0 : double.NaN;
                        AddSample(
                            car.ClassIndex,
                            tracker.Roster.Classes[car.ClassIndex].ClassName,
                            EstimateGap(tracker.pitStop[i], stationary, tracker.lapPos[i] - _entryLapPos[i], tracker.GetEstLapTime(i)),
                            stationary);
                    }
                }

                // Clearing the entry time when the car is off pit road means every exit needs a
                // fresh entry.
                if (!onPitRoad)
                    _entryTime[i] = double.NaN;
                _onPitRoad[i] = onPitRoad;
            }
        }

        /// <summary>
        /// Median loss for a class: this session's samples once there are enough, else the
        /// store's figure for the class, else every class of this session, else the store's
        /// samples for the track, else whatever this session has. NaN with nothing at all.
        /// </summary>
        public double GetPace(int classIndex, string classKey)
        {
            var losses = _losses.GetValueOrDefault(classKey);
            if (losses != null && losses.Count >= MinSamples)
                return Median(losses, _work);

            // The stored figure for the class is used only if this key is non-empty and the store
            // holds losses for it.
            string key = _storeKey.Length > 0 ? PitLossStore.KeyOf(_storeKey, classKey) : global::Localization.Labels.c();
            if (key.Length > 0 && Store.Losses(key).Count > 0)
                return Store.MedianLoss(key);

            _pool.Clear();
            foreach (var classLosses in _losses.Values)
                _pool.AddRange(classLosses);
            if (_pool.Count >= MinSamples)
                return Median(_pool, _work);

            if (_storeKey.Length > 0)
            {
                _pool.Clear();
                foreach (string storedKey in Store.KeysForTrack(_storeKey))
                    _pool.AddRange(Store.Losses(storedKey));
                if (_pool.Count > 0)
                    return Median(_pool, _work);

                // This is reached only when the store has nothing for the track, so the pool ends
                // up holding fewer than MinSamples session losses.
                foreach (var classLosses in _losses.Values)
                    _pool.AddRange(classLosses);
            }
            else
            {
                foreach (var classLosses in _losses.Values)
                    _pool.AddRange(classLosses);
            }

            if (_pool.Count <= 0)
                return double.NaN;
            return Median(_pool, _work);
        }

        /// <summary>Median time standing still in the box, NaN before the first stop.</summary>
        public double Standing => _standing.Count != 0 ? Median(_standing, _work) : double.NaN;

        /// <summary>
        /// Median of up to work.Length values. Sorts in the caller's buffer.
        /// </summary>
        internal static double Median(IReadOnlyList<double> values, double[] work)
        {
            // Values are copied, so the caller's list keeps its order. Standing and GetPace
            // overwrite the same buffer.
            int count = Math.Min(values.Count, work.Length);
            for (int i = 0; i < count; i++)
                work[i] = values[i];

            var span = work.AsSpan(0, count);
            span.Sort();

            // For example, [3, 5, 8, 10] gives (5 + 8) / 2 = 6.5, and [3, 5, 8] gives 5.
            return span.Length % 2 == 1
                ? span[span.Length / 2]
                : (span[span.Length / 2 - 1] + span[span.Length / 2]) / 2.0;
        }
    }
}
