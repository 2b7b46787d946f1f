namespace LapTiming
{
    using System;
    using RaceOverlay.Race;

    /// <summary>
    /// Pure wind math along the track: angle wrapping, wind components, head/tail/cross classification with
    /// hysteresis, and strength levels with hysteresis. No IO, no game access, no globals.
    /// </summary>
    internal static class WindMath
    {
        /// <summary>Wind speed, m/s, below which a calm spell begins.</summary>
        public const double LowSpeedThreshold = 0.5;

        /// <summary>Wind speed, m/s, below which a calm spell continues.</summary>
        public const double HighSpeedThreshold = 0.7;

        /// <summary>Half-width of the head-wind cone, degrees; the tail-wind cone mirrors it.</summary>
        public const double HeadWindLimit = 45d;

        /// <summary>Hysteresis margin, degrees, that keeps a sample in its previous class.</summary>
        public const double WindMarginDeg = 5d;

        /// <summary>Resolution of the wind direction, degrees.</summary>
        public const double SectorDeg = 5d;

        /// <summary>Resolution of the wind speed, m/s.</summary>
        public const double DistanceStep = 0.1;

        /// <summary>Highest wind strength level.</summary>
        public const int MaxLevel = 6;

        public const double ExtraBandDeg = 30d;

        /// <summary>Hysteresis, km/h, that keeps a sample at its previous strength level.</summary>
        public const double HysteresisLevels = 2d;

        public static readonly bool DefaultEnabled = true;

        /// <summary>The direction the wind blows toward; a direction it blows from is turned half a circle.</summary>
        public static double ToAbsoluteAngle(double angle, bool towards)
        {
            return towards ? angle : angle + Math.PI;
        }

        /// <summary>Strength level of a wind component in km/h, 5 km/h per level, staying at the previous level within the hysteresis.</summary>
        public static byte ToLevel(double speed, int previous)
        {
            // A negative previous level means no history, so the level is computed fresh. Level 0
            // has no lower bound and MaxLevel no upper bound. For example, previous 2 holds while
            // speed is in [7.5 − 2, 12.5 + 2) = [5.5, 14.5), so 14 km/h stays at 2 instead of
            // rounding to 3.
            if (previous >= 0
                && (previous == 0 || speed >= ((previous - 0.5) * 5d) - HysteresisLevels)
                && (previous == MaxLevel || speed < ((previous + 0.5) * 5d) + HysteresisLevels))
            {
                return (byte)previous;
            }

            return (byte)Math.Clamp((int)Math.Round(speed / 5d, MidpointRounding.AwayFromZero), 0, MaxLevel);
        }

        /// <summary>Angle from <paramref name="from" /> to <paramref name="to" />, wrapped into (-π, π].</summary>
        public static double WrapAngle(double from, double to)
        {
            // The C# remainder keeps the sign of the dividend, so d lies in (−2π, 2π) and one
            // correction brings it into (−π, π]. For example, 2π − 0.2 becomes −0.2.
            double d = (to - from) % (2 * Math.PI);
            if (d > Math.PI)
            {
                d -= 2 * Math.PI;
            }
            else if (d <= -Math.PI)
            {
                d += 2 * Math.PI;
            }

            return d;
        }

        /// <summary>Splits a wind speed into components along and across the heading.</summary>
        public static void ToVector(double heading, double windAngle, double speed, out double along, out double across)
        {
            double relative = WrapAngle(heading, windAngle);
            along = speed * Math.Cos(relative);
            across = speed * Math.Sin(relative);
        }

        /// <summary>Classifies a relative wind angle, keeping the previous class within the hysteresis margin.</summary>
        public static WindClass ClassifyWind(double relative, WindClass previous)
        {
            double degrees = relative * 180d / Math.PI;
            double magnitude = Math.Abs(degrees);
            double margin = WindMarginDeg;
            // A class is kept up to 5° beyond its own cone. Head holds to 50° but is entered only
            // at 45° or less, and a right crosswind holds from 40° to 140°. None is never kept.
            bool keep = previous switch
            {
                WindClass.Head => magnitude <= HeadWindLimit + margin,
                WindClass.Tail => magnitude >= 135d - margin,
                WindClass.CrossFromRight => degrees >= HeadWindLimit - margin && degrees <= 135d + margin,
                WindClass.CrossFromLeft => degrees <= -(HeadWindLimit - margin) && degrees >= -(135d + margin),
                _ => false,
            };

            if (keep)
            {
                return previous;
            }

            if (magnitude <= HeadWindLimit)
            {
                return WindClass.Head;
            }

            if (magnitude >= 135d)
            {
                return WindClass.Tail;
            }

            // Positive angles are CrossFromRight and negative ones CrossFromLeft; exactly ±180°
            // already counts as Tail.
            return degrees > 0d ? WindClass.CrossFromRight : WindClass.CrossFromLeft;
        }
    }

    /// <summary>Per-point wind classes and strength levels along a track shape, rebuilt only when the shape or the rounded wind changes.</summary>
    internal sealed class WindLevelMap
    {
        private const int PointCount = 512;

        private WindClass[] classes;
        private byte[] levels;
        private TrackShape lastShape;
        private int lastAngleKey = int.MinValue;
        private long lastSpeedKey = long.MinValue;
        private bool calm;

        internal bool Enabled = WindMath.DefaultEnabled;

        public byte[] Levels => this.levels;

        public WindClass[] BuildWindClasses(TrackShape shape, double windAngle, double windSpeed)
        {
            // Non-finite wind drops the cached arrays, so the next finite call rebuilds from
            // scratch.
            if (!double.IsFinite(windAngle) || !double.IsFinite(windSpeed))
            {
                this.levels = null;
                this.classes = null;
                return null;
            }

            // Wind is keyed to 5° sectors and 0.1 m/s steps, so jitter below that reuses the
            // cache. For example, π rad gives key 36, and a negative speed gives key 0.
            int angleKey = (int)Math.Round(windAngle * 180d / Math.PI / WindMath.SectorDeg, MidpointRounding.AwayFromZero);
            long speedKey = (long)Math.Round(Math.Max(windSpeed, 0d) / WindMath.DistanceStep, MidpointRounding.AwayFromZero);
            if (this.classes != null && ReferenceEquals(shape, this.lastShape) && angleKey == this.lastAngleKey && speedKey == this.lastSpeedKey)
            {
                return this.classes;
            }

            // History is per point of one shape; a different shape must not inherit its
            // hysteresis.
            if (!ReferenceEquals(shape, this.lastShape))
            {
                this.classes = null;
                this.levels = null;
            }

            this.lastShape = shape;
            this.lastAngleKey = angleKey;
            this.lastSpeedKey = speedKey;
            // Speed is taken from the key, so levels depend only on the rounded speed.
            double speed = speedKey * WindMath.DistanceStep;
            // Calm begins below 0.5 m/s and lasts until the speed reaches 0.7 m/s.
            this.calm = speed < (this.calm ? WindMath.HighSpeedThreshold : WindMath.LowSpeedThreshold);
            double windHeading = WindMath.ToAbsoluteAngle(angleKey * WindMath.SectorDeg * Math.PI / 180d, this.Enabled);

            WindClass[] nextClasses = new WindClass[PointCount];
            byte[] nextLevels = new byte[PointCount];
            bool sameClasses = this.classes != null;
            bool sameLevels = this.levels != null;
            for (int i = 0; i < nextClasses.Length; i++)
            {
                // shape.Heading needs at least PointCount entries.
                double relative = WindMath.WrapAngle(shape.Heading[i], windHeading);
                WindClass previous = this.classes?[i] ?? WindClass.None;
                nextClasses[i] = this.calm ? WindClass.None : WindMath.ClassifyWind(relative, previous);
                if (nextClasses[i] != WindClass.None)
                {
                    bool longitudinal = nextClasses[i] == WindClass.Head || nextClasses[i] == WindClass.Tail;
                    double component = longitudinal ? Math.Cos(relative) : Math.Sin(relative);
                    // A point that changed class gets no level history, so its level is not held
                    // from the old component.
                    int previousLevel = this.levels == null || previous != nextClasses[i] ? -1 : this.levels[i];
                    // The factor 3.6 converts m/s to km/h, the unit ToLevel expects. Points
                    // classed None keep level 0.
                    nextLevels[i] = WindMath.ToLevel(Math.Abs(component) * speed * 3.6, previousLevel);
                }

                if (sameClasses && this.classes[i] != nextClasses[i])
                {
                    sameClasses = false;
                }

                if (sameLevels && this.levels[i] != nextLevels[i])
                {
                    sameLevels = false;
                }
            }

            // The old array instances are kept when contents match, so an unchanged result is the
            // same reference.
            if (!sameLevels)
            {
                this.levels = nextLevels;
            }

            if (!sameClasses)
            {
                this.classes = nextClasses;
            }

            return this.classes;
        }
    }

    /// <summary>Another car as seen from the player: gap along the lap, lap and class relation, and pit state.</summary>
    internal readonly record struct CarRelative(int Idx, double Ahead, int Laps, int Class, bool InPits);

    /// <summary>The car a traffic callout is about.</summary>
    internal readonly record struct TrafficAlert(TrafficKind Kind, int Car = -1, bool Lapping = false, double Gap = 0d)
    {
        public static readonly TrafficAlert Empty = new TrafficAlert(TrafficKind.None, -1, false, 0d);
    }
}
