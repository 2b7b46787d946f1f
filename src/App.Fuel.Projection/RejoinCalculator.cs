using System;

namespace App.Fuel.Projection
{
    /// <summary>One car on track as the rejoin calculation sees it (distance in laps, pace in seconds per lap).</summary>
    internal readonly record struct CarSample(int Idx, int Color, bool SameClass, double Dist, double Pace, bool InPits, double InLane = double.NaN);

    /// <summary>The own car's pit plan: where it is, its pace, the lane loss and where the lane runs.</summary>
    internal readonly record struct PitInput(double Dist, double Pace, double Loss, double ExitPct, double Window, bool Race, double LapsLeft = double.NaN, double EntryPct = double.NaN);

    /// <summary>A car's predicted spot on the lap when the own car rejoins, in thousandths of a lap.</summary>
    internal readonly record struct TrackMarker(int Permille, int Color);

    /// <summary>Where the own car comes out after a stop and who is around it.</summary>
    internal readonly record struct RejoinOutcome(int ClassPos, int Nearest, double Ahead, double Behind, double RejoinPct, double NowPct, bool EndsFirst);

    internal static class RejoinCalculator
    {
        /// <summary>
        /// Projects every car forward by the time the own car spends reaching and
        /// passing through the lane, then compares them with the rejoin point.
        /// </summary>
        public static RejoinOutcome Rejoin(in PitInput me, ReadOnlySpan<CarSample> cars, Span<TrackMarker> markers, out int markerCount)
        {
            markerCount = 0;
            double nowPct = Fraction(me.Dist);
            // Distance to the entry plus entry to exit, each wrapped. For example, now 0.9, entry
            // 0.95, exit 0.1 gives 0.05 + 0.15 = 0.2 laps.
            double travel = !double.IsFinite(me.ExitPct)
                ? 0
                : double.IsFinite(me.EntryPct)
                    ? Fraction(me.EntryPct - nowPct) + Fraction(me.ExitPct - me.EntryPct)
                    : Fraction(me.ExitPct - nowPct);
            double elapsed = travel * me.Pace + me.Loss;
            double rejoinDist = me.Dist + travel;

            int aheadInClass = 0;
            int nearest = -1;
            double nearestGap = double.PositiveInfinity;
            double gapAhead = double.NaN;
            double gapBehind = double.NaN;

            foreach (var car in cars)
            {
                // Also drops a NaN or zero pace, which would break the division below.
                if (!(car.Pace > 0) || !double.IsFinite(car.Dist))
                    continue;

                // A car already in the lane is held up for the rest of its own stop.
                double held = !car.InPits
                    ? 0
                    : double.IsFinite(car.InLane) ? Math.Max(0, me.Loss - car.InLane) : me.Loss;
                double carDist = car.Dist + Math.Max(0, elapsed - held) / car.Pace;

                if (me.Race && car.SameClass && carDist > rejoinDist)
                    aheadInClass++;

                // Cars in the lane still count for class position but get no marker or gap.
                if (car.InPits)
                    continue;

                // Wraps the distance difference to the nearest lap, from -0.5 to 0.5, then
                // converts it to seconds at the own pace. For example, 12.3 - 10.9 = 1.4 laps,
                // minus 1, gives 0.4 × 90 s = 36 s ahead.
                double gap = (carDist - rejoinDist - Math.Round(carDist - rejoinDist)) * me.Pace;

                if (markerCount < markers.Length)
                    markers[markerCount++] = new TrackMarker(ToPermille(Fraction(carDist)), car.Color);

                // The negated test also passes while the gap is still NaN, so the first car sets
                // it and later cars only shrink it.
                if (gap >= 0 && !(gap >= gapAhead))
                    gapAhead = gap;
                if (gap < 0 && !(-gap >= gapBehind))
                    gapBehind = -gap;

                if (Math.Abs(gap) < me.Window && Math.Abs(gap) < nearestGap)
                {
                    nearestGap = Math.Abs(gap);
                    nearest = car.Idx;
                }
            }

            return new RejoinOutcome(
                me.Race ? aheadInClass + 1 : 0,
                nearest,
                gapAhead,
                gapBehind,
                Fraction(rejoinDist),
                nowPct,
                me.LapsLeft <= 0 || me.LapsLeft < travel);
        }

        public static double Fraction(double value) => value - Math.Floor(value);

        /// <summary>
        /// A fraction of 0.9996 rounds to 1000, so the clamp keeps it on 999.
        /// </summary>
        public static int ToPermille(double fraction) => Math.Clamp((int)Math.Round(fraction * 1000), 0, 999);
    }
}
