/*
 * Keeps the player's finished laps as the fuel calculator reports them and builds the lap times,
 * lap history and consistency views from them. Add runs on every row read and bumps a version on
 * each new lap or fuel reset. Predict only stores the sim's prediction. The three view getters
 * share Made, which rebuilds all three views together, and only when the format or the version
 * differs from the last build.
 */
using System.Globalization;
using LapTiming;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using TwitchAuth;

namespace PedalOverlay;

internal sealed partial class WidgetHost
{
    /// <summary>
    /// The player's finished laps, as the fuel calculator tells them (time, fuel, why one doesn't count), and the three
    /// lap widgets' views of them: lap times, lap history and consistency. The views are made again only when a lap
    /// finishes or the format changes, so an unchanged view is the same one.
    /// </summary>
    private sealed class LapLog
    {
        // A lap whose time stands: driven whole, on the track.
        private const LapFlags Cut = LapFlags.Partial | LapFlags.Jump | LapFlags.OffTrack | LapFlags.OffTrackAtLine;

        private readonly List<LapResult> laps = [];
        private int finished;
        private int resets;
        /// <summary>
        /// The version -1 can never match, so the first request for a view always builds.
        /// </summary>
        private (DisplayFormat, int) madeFor = (default, -1);
        private int version;
        /// <summary>
        /// NaN until Predict gets a positive best lap with a delta the sim marks as valid.
        /// </summary>
        private double predicted = double.NaN;
        private LapTimesSummary times;
        private LapChart chart;
        private LapStatistics statistics;

        public void Add(FuelCalculator fuel)
        {
            // A new reset count drops every lap and syncs the finished count, so laps from before
            // the reset are not taken as new.
            if (fuel.Resets != resets)
            {
                (resets, finished) = (fuel.Resets, fuel.LapsFinished);
                laps.Clear();
                version++;
            }
            if (fuel.LapsFinished == finished)
                return;
            finished = fuel.LapsFinished;
            // A lap with no positive time still advances the count but is not logged.
            if (fuel.Finished.Seconds > 0)
                laps.Add(fuel.Finished);
            version++;
        }

        // The sim's own prediction: its best lap and the live delta to it, while it says the delta holds.
        public void Predict(float best, float delta, bool ok) =>
            predicted = ok && best > 0 ? best + delta : double.NaN;

        /// <summary>
        /// The prediction changes on every row without a version bump, so it is laid over the
        /// cached summary on each call.
        /// </summary>
        public LapTimesSummary Times(DisplayFormat format) => Made(format).times with { Predicted = Time(predicted, format) };

        public LapChart Chart(DisplayFormat format) => Made(format).chart;

        public LapStatistics Statistics(DisplayFormat format) => Made(format).statistics;

        private LapLog Made(DisplayFormat format)
        {
            if (madeFor == (format, version))
                return this;
            madeFor = (format, version);
            // Timed laps exclude any lap with one of the Cut flags, and the best lap is the
            // fastest of them.
            var timed = laps.Where(l => (l.Flags & Cut) == 0).ToArray();
            double best = timed.Length == 0 ? double.NaN : timed.Min(l => l.Seconds);
            var last = laps.Count == 0 ? default : laps[^1];
            times = new LapTimesSummary(laps.Count == 0 ? WeatherText.MissingText : Time(last.Seconds, format),
                Time(best, format), WeatherText.MissingText, laps.Count > 0 && (last.Flags & Cut) != 0);
            // Rows run newest first, capped at MaxRows. The gap is in hundredths: 83.904 − 83.512
            // = 0.392 s, which rounds to 39. A row is marked best only if it is also timed.
            chart = new LapChart(Time(best, format), laps.AsEnumerable().Reverse().Take(LapHistoryOptions.MaxRows).Select(l => new LapHistoryRow(
                l.Lap.ToString(CultureInfo.InvariantCulture), Time(l.Seconds, format),
                double.IsFinite(best) ? RaceTextFormatter.FormatSignedGap((int)Math.Round((l.Seconds - best) * 100), format.GapDigits, "+") : WeatherText.MissingText,
                double.IsFinite(l.Fuel) ? Units.Fuel(l.Fuel, format.Units).ToString("F" + format.FuelDigits, CultureInfo.InvariantCulture) : WeatherText.MissingText,
                l.Seconds == best && (l.Flags & Cut) == 0, l.Flags != LapFlags.None)).ToArray());
            // Only laps with no flags at all count here, which is stricter than the timed laps
            // above.
            var clean = laps.Where(l => l.Flags == LapFlags.None).Select(l => l.Seconds).Order().ToArray();
            // For the sorted times [83.5, 83.9, 84.6] the median is 83.9. With an even count it is
            // the mean of the two middle times.
            double median = clean.Length == 0 ? double.NaN
                : clean.Length % 2 == 1 ? clean[clean.Length / 2] : (clean[clean.Length / 2 - 1] + clean[clean.Length / 2]) / 2;
            double mean = clean.Length == 0 ? double.NaN : clean.Average();
            double spread = clean.Length == 0 ? double.NaN : clean[^1] - clean[0];
            // The deviation divides by the lap count. The last value places the median within the
            // spread: (83.9 − 83.5) / 1.1 ≈ 0.36, and 0 when every clean lap is equal.
            statistics = new LapStatistics(clean.Length, clean.Length == 0 ? WeatherText.MissingText : Time(clean[0], format),
                Time(median, format), Seconds(clean.Length == 0 ? double.NaN : Math.Sqrt(clean.Average(t => (t - mean) * (t - mean)))),
                clean.Length == 0 ? WeatherText.MissingText : Time(clean[^1], format), Seconds(spread), clean.Length >= 2,
                spread > 0 ? (float)((median - clean[0]) / spread) : 0f);
            return this;
        }

        /// <summary>
        /// 83.512 s becomes 83512 ms. Zero, negative or NaN seconds give the missing-value text.
        /// </summary>
        private static string Time(double seconds, DisplayFormat format) =>
            double.IsFinite(seconds) && seconds > 0 ? RaceTextFormatter.FormatLapTime((int)Math.Round(seconds * 1000), format) : WeatherText.MissingText;

        private static string Seconds(double seconds) =>
            double.IsFinite(seconds) ? seconds.ToString("0.000", CultureInfo.InvariantCulture) : WeatherText.MissingText;
    }
}
