/*
 * Turns race-tracker state into at most one traffic callout per update. TrafficAdvisor gives each
 * other valid car a time gap wrapped to within about half a lap, plus lap and class relations, and
 * writes them into a reused 64-entry buffer. It passes that buffer to TrafficTracker.Evaluate
 * along with the tracker's time. The tracker keeps per-car state indexed by car number across
 * calls, so calls must come in time order. The chosen car's kind, lapping flag and gap come back
 * as a TrafficAlert.
 */
namespace PedalOverlay
{
    using System;
    using LapTiming;
    using RaceOverlay.Race;

    /// <summary>Stateful traffic callout rule: per-car presence with a far-away timeout, side hysteresis near zero gap, and selection of the nearest car behind or ahead with hysteresis on the current one.</summary>
    internal sealed class TrafficTracker
    {
        public const double SideLimit = 0.3;
        /// <summary>
        /// How long an active car may stay beyond threshold plus ClearanceMargin before it is
        /// dropped.
        /// </summary>
        public const double ResetSeconds = 2d;
        /// <summary>
        /// ClosingTolerance is the band either side of zero where a tracked car keeps its side.
        /// ClearanceMargin both widens the threshold for cars already active and is the lead a car
        /// needs to replace the current one.
        /// </summary>
        public const double ClosingTolerance = 0.2;
        public const double ClearanceMargin = 0.3;
        private const double MaxTimeGap = 1d;

        /// <summary>
        /// All per-car arrays share one length and are indexed by car number. Grow replaces them
        /// together, so growing discards all presence state.
        /// </summary>
        private bool[] active = Array.Empty<bool>();
        private bool[] seen = Array.Empty<bool>();
        private double[] farSince = Array.Empty<double>();
        private double[] distances = Array.Empty<double>();
        private TrafficKind[] kinds = Array.Empty<TrafficKind>();
        private bool[] lapping = Array.Empty<bool>();
        private int current = -1;
        /// <summary>
        /// Starts at negative infinity so the first Evaluate always resets.
        /// </summary>
        private double lastTime = double.NegativeInfinity;

        public void Reset()
        {
            // Only the active flags and the current car are cleared. The other arrays are
            // rewritten before they are read again, because a car must first become active anew.
            Array.Clear(this.active);
            this.current = -1;
        }

        public TrafficAlert Evaluate(ReadOnlySpan<CarRelative> candidates, double time, double threshold, bool traffic = true, bool trailing = true)
        {
            // n is one past the highest car index. Negative indexes are skipped later by the
            // unsigned range check.
            int n = 0;
            foreach (CarRelative c in candidates)
            {
                n = Math.Max(n, c.Idx + 1);
            }

            if (this.active.Length < n)
            {
                this.Grow(n);
            }

            // Time going backwards or jumping forward restarts every presence.
            if (time < this.lastTime || time - this.lastTime > MaxTimeGap)
            {
                this.Reset();
            }

            this.lastTime = time;
            Array.Clear(this.seen);
            int ahead = -1, behind = -1;
            double aheadDist = double.PositiveInfinity, behindDist = double.PositiveInfinity;
            TrafficKind currentKind = TrafficKind.None;

            foreach (CarRelative candidate in candidates)
            {
                int i = candidate.Idx;
                if ((uint)i >= (uint)this.active.Length)
                {
                    continue;
                }

                double d = candidate.Ahead;

                // A tracked car keeps its side while its gap hovers just across zero.
                if (this.active[i] && this.kinds[i] == TrafficKind.Behind && d >= 0 && d <= ClosingTolerance)
                {
                    d = -Math.Max(d, 1e-9);
                }
                else if (this.active[i] && this.kinds[i] == TrafficKind.Ahead && d <= 0 && d >= -ClosingTolerance)
                {
                    d = Math.Max(-d, 1e-9);
                }

                TrafficKind kind = Classify(candidate with { Ahead = d }, traffic, trailing);
                double absAhead = Math.Abs(d);
                if (kind == TrafficKind.None || !double.IsFinite(absAhead))
                {
                    this.Drop(i);
                    continue;
                }

                this.seen[i] = true;
                // Example with threshold 1.0: an untracked car becomes active only at a gap of 1.0
                // or less. Once active, it stays untimed up to 1.3. Beyond that, the first far
                // update starts a timer, and the car drops once more than 2 s have passed. Coming
                // back within 1.3 clears the timer.
                if (!this.active[i])
                {
                    this.active[i] = absAhead <= threshold + 1e-9;
                    this.farSince[i] = double.NaN;
                }
                else if (absAhead <= threshold + ClearanceMargin + 1e-9)
                {
                    this.farSince[i] = double.NaN;
                }
                else if (double.IsNaN(this.farSince[i]))
                {
                    this.farSince[i] = time;
                }
                else if (time - this.farSince[i] > ResetSeconds)
                {
                    this.active[i] = false;
                }

                if (this.active[i])
                {
                    this.kinds[i] = kind;
                    this.distances[i] = absAhead;
                    // True for a car behind that is a lap up, or a car ahead that is a lap down.
                    this.lapping[i] = kind == TrafficKind.Behind ? candidate.Laps > 0 : candidate.Laps < 0;
                    if (i == this.current)
                    {
                        currentKind = kind;
                    }

                    if (kind == TrafficKind.Behind && absAhead < behindDist)
                    {
                        behind = i;
                        behindDist = absAhead;
                    }

                    if (kind == TrafficKind.Ahead && absAhead < aheadDist)
                    {
                        ahead = i;
                        aheadDist = absAhead;
                    }
                }
            }

            // Cars absent from this update, or dropped above, lose their presence at once.
            for (int i = 0; i < this.active.Length; i++)
            {
                if (!this.seen[i])
                {
                    this.Drop(i);
                }
            }

            // Behind wins; the current car is only replaced by one of its own kind that is clearly closer.
            int chosen;
            // currentKind stays None when the current car was not active this update; the nearest
            // behind car then wins, else the nearest ahead car, possibly none. Example: current
            // car behind at 1.0 is kept against a new behind car at 0.8 but loses to one at 0.6.
            // If the current car is Ahead, any active behind car takes over.
            switch (currentKind)
            {
                case TrafficKind.Behind:
                    chosen = behind >= 0 && behindDist < this.distances[this.current] - ClearanceMargin ? behind : this.current;
                    break;
                case TrafficKind.Ahead:
                    chosen = behind >= 0 ? behind : ahead >= 0 && aheadDist < this.distances[this.current] - ClearanceMargin ? ahead : this.current;
                    break;
                default:
                    chosen = behind >= 0 ? behind : ahead;
                    break;
            }

            this.current = chosen;
            return chosen >= 0 ? new TrafficAlert(this.kinds[chosen], chosen, this.lapping[chosen], this.distances[chosen]) : TrafficAlert.Empty;
        }

        private static TrafficKind Classify(in CarRelative candidate, bool trafficAllowed, bool trailingAllowed)
        {
            // Behind needs a faster class or a lap up, and Ahead needs a slower class or a lap
            // down. So same-class cars on the same lap, and a gap of exactly zero, never produce a
            // callout.
            if (candidate.InPits)
            {
                return TrafficKind.None;
            }

            if (trafficAllowed && candidate.Ahead < 0 && (candidate.Class < 0 || candidate.Laps > 0))
            {
                return TrafficKind.Behind;
            }

            if (trailingAllowed && candidate.Ahead > 0 && (candidate.Class > 0 || candidate.Laps < 0))
            {
                return TrafficKind.Ahead;
            }

            return TrafficKind.None;
        }

        private void Drop(int i) => this.active[i] = false;

        private void Grow(int capacity)
        {
            // At least 64 entries. Resizing also forgets the current car.
            int n = Math.Max(capacity, 64);
            this.active = new bool[n];
            this.seen = new bool[n];
            this.farSince = new double[n];
            this.distances = new double[n];
            this.kinds = new TrafficKind[n];
            this.lapping = new bool[n];
            this.current = -1;
        }
    }

    /// <summary>Builds the relative view of every other car from the race tracker (time gap, lap and class relation) and feeds it to the traffic rule.</summary>
    internal sealed class TrafficAdvisor
    {
        /// <summary>
        /// Only tracker states 4 through 5 count as driving; any other state makes the advisor
        /// idle.
        /// </summary>
        private const int FirstDrivingState = 4;
        private const int LastDrivingState = 5;

        /// <summary>Candidate buffer shared by all calls.</summary>
        private readonly CarRelative[] candidates = new CarRelative[64];

        private readonly TrafficTracker tracker = new TrafficTracker();

        private int lastReset = -1;

        private int lastPlayer = -1;

        internal TrafficTracker Rule => this.tracker;

        public TrafficAlert Advise(RaceTracker input, double threshold, bool trafficAllowed, bool trailingAllowed, int MemoryFlags = 0, bool observe = true, double Distance = double.NaN)
        {
            int player = input.PlayerIdx;
            // A new reset count or a different player restarts the tracker's presence.
            if (input.ResetCount != this.lastReset || player != this.lastPlayer)
            {
                this.lastReset = input.ResetCount;
                this.lastPlayer = player;
                this.tracker.Reset();
            }

            RaceSnapshot roster = input.Roster;
            // Bit 0 of MemoryFlags, or of the player's flags entry when the index is in range,
            // suppresses callouts. Distance overrides this only when it is positive; the NaN
            // default does not.
            bool flagged = ((MemoryFlags | ((uint)player < (uint)input.flags.Length ? input.flags[player] : 0)) & 1) != 0 && !(Distance > 0d);
            bool idle = !observe || !input.IsCarValid(player) || input.lapDone[player];
            if (!idle)
            {
                int state = input.State;
                idle = !(state >= FirstDrivingState && state <= LastDrivingState);
            }

            // Every suppressed update resets the tracker, so presence starts fresh when callouts
            // resume. Any bit in 0xC000 always suppresses.
            if (idle | flagged || (MemoryFlags & 0xC000) != 0)
            {
                this.tracker.Reset();
                return TrafficAlert.Empty;
            }

            CarEntry self = roster.CarAt(player);
            double lapTime = EstimateLap(roster, self);
            if (lapTime <= 0d)
            {
                // 100 s is used only when the car, class and player estimates are all unknown or
                // non-positive.
                lapTime = 100d;
            }

            double classLap = roster.Classes[self.ClassIndex].EstimatedLapTime;
            // Lap relations count only in a race once the player's lapPos reaches 1. Before that,
            // every candidate gets Laps 0.
            bool racing = roster.Kind == SessionKind.Race && input.lapPos[player] >= 1d;
            int count = 0;
            for (int car = 0; car < input.Cars && count < this.candidates.Length; car++)
            {
                if (car == player || !input.IsCarValid(car))
                {
                    continue;
                }

                CarEntry other = roster.CarAt(car);
                double gap;
                // Cars in other classes use the lap-position difference times the player's lap.
                // Same-class cars scale their pitTime value by the ratio of the two lap estimates.
                if (other.ClassIndex != self.ClassIndex)
                {
                    gap = (input.lapPos[car] - input.lapPos[player]) * lapTime;
                }
                else
                {
                    double otherLap = EstimateLap(roster, other);
                    gap = (input.pitTime[car] * (lapTime / (otherLap > 0d ? otherLap : lapTime))) - input.pitTime[player];
                }

                if (!double.IsFinite(gap))
                {
                    continue;
                }

                // Wraps the gap by whole laps. With lapTime 100, 130 becomes 30 and 70 becomes
                // -30. Math.Round rounds halves to even, so 50 stays 50 and 150 becomes -50.
                gap -= lapTime * Math.Round(gap / lapTime);
                double lapDelta = input.lapPos[car] - input.lapPos[player];
                double fraction = lapDelta - Math.Round(lapDelta);
                // Example: lapDelta 0.8 gives fraction -0.2, which is -20 s at lapTime 100. A gap
                // of +15 then has the other sign and differs by 35 s, so Laps is forced to 0.
                // Without a mismatch, 0.8 gives +1.
                bool mismatch = fraction < 0d != gap < 0d && Math.Abs(gap - (fraction * lapTime)) > 1d;
                int laps = !racing | mismatch ? 0 : lapDelta >= 0.5 ? 1 : lapDelta <= -0.5 ? -1 : 0;
                double otherClassLap = roster.Classes[other.ClassIndex].EstimatedLapTime;
                // -1 marks a class with a shorter lap estimate and +1 a longer one. The !(x > 0)
                // tests also treat NaN estimates as unknown, giving 0.
                int cls = other.ClassIndex == self.ClassIndex || !(otherClassLap > 0d) || !(classLap > 0d)
                    ? 0
                    : otherClassLap < classLap ? -1 : otherClassLap > classLap ? 1 : 0;
                // The car's lapDone flag fills InPits, so Classify ignores such cars. Cars past
                // the 64-entry buffer are never considered.
                this.candidates[count++] = new CarRelative(car, gap, laps, cls, input.lapDone[car]);
            }

            return this.tracker.Evaluate(this.candidates.AsSpan(0, count), input.Time, threshold, trafficAllowed, trailingAllowed);
        }

        private static double EstimateLap(RaceSnapshot roster, CarEntry entry)
        {
            // Prefers the car's own class estimate, then the roster's class entry, then the
            // player's estimate.
            if (entry.ClassEstLapTime > 0d)
            {
                return entry.ClassEstLapTime;
            }

            double classLap = roster.Classes[entry.ClassIndex].EstimatedLapTime;
            return classLap > 0d ? classLap : roster.PlayerEstLap;
        }
    }
}
