/*
 * Builds one-line text summaries of a fuel plan and a wind reading by joining localized label
 * prefixes with formatted values. The fuel summary prints the plan's hundredths-scaled fields
 * through the projection formatter, and the wind summary swaps int.MinValue fields for localized
 * placeholders. Bare integers are printed with the invariant culture held in Inv.
 */
using App.Fuel.Projection;
using RaceOverlay.Race;
using PedalOverlay;

namespace TwitchAuth
{
    internal static class TelemetryFormatter
    {
        /// <summary>
        /// Fields ending in 100 go through HundredthsText with a default DisplayFormat, Stops and
        /// StintLaps go through NumberText, and sampleCount is printed directly.
        /// </summary>
        public static string BuildTimingSummary(in FuelPlan r, int sampleCount)
        {
            string section =
                Localization.Labels.FuelLevelPrefix() + ProjectionFormatter.HundredthsText(r.Level100, default(DisplayFormat)) +
                Localization.Labels.LapsInRacePrefix() + ProjectionFormatter.HundredthsText(r.LapsInRace100, default(DisplayFormat)) +
                Localization.Labels.LastLapPrefix() + ProjectionFormatter.HundredthsText(r.LastLap100, default(DisplayFormat)) +
                Localization.Labels.AveragePrefix() + ProjectionFormatter.HundredthsText(r.Average100, default(DisplayFormat)) +
                Localization.Labels.SamplesPrefix() + sampleCount.ToString(Inv) +
                Localization.Labels.LapsRemainPrefix() + ProjectionFormatter.HundredthsText(r.LapsRemain100, default(DisplayFormat)) +
                Localization.Labels.RefuelPrefix() + ProjectionFormatter.HundredthsText(r.Refuel100, default(DisplayFormat)) +
                Localization.Labels.StopsPrefix() + ProjectionFormatter.NumberText(r.Stops) +
                Localization.Labels.FuelAtEndPrefix() + ProjectionFormatter.HundredthsText(r.FuelAtEnd100, default(DisplayFormat)) +
                Localization.Labels.StintLapsPrefix() + ProjectionFormatter.NumberText(r.StintLaps) +
                Localization.Labels.SummaryEnd();

            // The oversized-refuel note comes after the SummaryEnd text, so it is tacked onto the
            // end of the closed summary.
            if (r.RefuelTooBig)
                section += Localization.Labels.RefuelTooBigNote();
            return section;
        }

        public static string BuildArrowSummary(in WindReading r)
        {
            // int.MinValue marks a missing value. For example, Speed of int.MinValue prints
            // NotAvailable, and FromDeg of int.MinValue prints NoBearing. A Word of None prints
            // Blank; any other word is preceded by Separator.
            return Localization.Labels.SpeedPrefix()
                + (r.Speed == int.MinValue ? Localization.Labels.NotAvailable() : r.Speed.ToString(Inv))
                + Localization.Labels.FromPrefix()
                + (r.FromDeg == int.MinValue ? Localization.Labels.NoBearing() : WindFormatter.BearingText(in r))
                + Localization.Labels.ArrowCarPrefix()
                + (r.ArrowCarDeg == int.MinValue ? Localization.Labels.NotAvailable() : r.ArrowCarDeg.ToString(Inv))
                + Localization.Labels.ArrowNorthPrefix()
                + (r.ArrowNorthDeg == int.MinValue ? Localization.Labels.NotAvailable() : r.ArrowNorthDeg.ToString(Inv))
                + Localization.Labels.WordPrefix()
                + (r.Word == WindWord.None ? Localization.Labels.Blank() : Localization.Labels.Separator() + WindFormatter.WindWordText(r.Word));
        }

        /// <summary>
        /// Invariant culture prints these integers the same way whatever the current thread culture
        /// is.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    }
}
