using App.Fuel.Projection;
using RaceOverlay.Race;

namespace TwitchAuth;

/// <summary>
/// The fuel projection: what the fuel panel and the info command show, worked out from a
/// <see cref="FuelCalculator"/>'s level, use per lap, laps in the race, usable tank and margin.
/// </summary>
internal static class Analysis
{
    /// <summary>
    /// This is the same sentinel as FuelPlan's, so a plan field reads as unknown wherever Scaled
    /// gets a value that is not finite.
    /// </summary>
    private const int Unset = FuelPlan.Unset;

    /// <summary>
    /// The plan in hundredths of litres and laps (tenths and thousandths where the field says so), in the
    /// format's units and digits when <paramref name="inUnits"/>; <see cref="FuelPlan.Unset"/> where unknown.
    /// </summary>
    public static FuelPlan Project(FuelCalculator fuel, DisplayFormat format, bool inUnits)
    {
        double level = fuel.Level, average = fuel.Average, tank = fuel.UsableTank;
        var (remain, refuel, atEnd, tooBig) = Figures(fuel, average);
        // Zero stops when nothing needs adding. Unset when the refuel is not finite or the tank
        // size is unknown. Example: 130 L to add into a 60 L tank gives ceil(2.17) = 3 stops.
        int stops = refuel <= 0 ? 0 : double.IsFinite(refuel) && tank > 0 ? (int)Math.Ceiling(refuel / tank) : Unset;
        // The order matters. Unknown laps give Off before anything else. The 2- and 3-lap checks
        // come before the one-stop check, so a one-stop plan still shows red when under 2 laps
        // remain.
        var light = !double.IsFinite(remain) ? PitLight.Off
            : refuel <= 0 ? PitLight.Green
            : remain < 2 ? PitLight.Red
            : remain < 3 ? PitLight.Yellow
            : stops == 1 && !tooBig ? PitLight.Green
            : PitLight.Off;
        // Laps on this fuel: driven since the stop plus what the tank still reaches.
        double stint = fuel.StintStartLap != FuelCalculator.UnsetMarker ? fuel.StintDistance + remain : double.NaN;
        // Halves round up, so 12.5 laps shows as 13.
        int stintLaps = double.IsFinite(stint) ? (int)Math.Round(stint, MidpointRounding.AwayFromZero) : Unset;
        // Past one stop the panel shows the stint's laps instead of what to add.
        bool longRace = stops != Unset && stops > 1 && stintLaps != Unset;

        // Example: 20 laps in the race, 8.4 laps in the tank and extra = 1 give ceil(10.6) = 11
        // laps of fuel to add. The use per lap to reach that is level / 9.4.
        FuelForecast Forecast(int extra)
        {
            // Stretched by saving, the tank lasts `extra` laps more; the rest of the race then needs whole laps of fuel.
            double add = Math.Max(0, Math.Ceiling(fuel.LapsInRace - remain - extra)) * average;
            return new FuelForecast(Scaled(add), Scaled(level + add), Scaled(level / (remain + extra)), longRace ? stintLaps + extra : Unset);
        }

        // The same figures, worked at the last lap's use. They only go into the plan as a LapBasis
        // when that lap's use is finite.
        var (lastRemain, lastRefuel, lastAtEnd, lastTooBig) = Figures(fuel, fuel.LastLap);
        bool pit = fuel.InPit;
        // Pit fields are Unset outside the pit. A finished refuel shows as full, 1000. A zero
        // order gives a ratio that is not finite, so Scaled makes it Unset.
        var plan = new FuelPlan(
            Scaled(level), Scaled(fuel.LapsInRace), Scaled(fuel.LastLap), stops, Scaled(average), Scaled(remain), Scaled(refuel), Scaled(atEnd), tooBig,
            Forecast(1), Forecast(2), Forecast(3),
            Scaled(level / tank, 1000), Scaled((level + refuel) / tank, 1000), light, stintLaps,
            pit,
            pit ? Scaled(fuel.Added, 10) : Unset,
            pit ? Scaled(fuel.Ordered, 10) : Unset,
            pit ? fuel.Done ? 1000 : Scaled(fuel.Added / fuel.Ordered, 1000) : Unset,
            pit ? Scaled(fuel.ReadyIn, 10) : Unset,
            pit ? Scaled(fuel.Repairs, 10) : Unset,
            pit && fuel.Done,
            pit ? Scaled(fuel.TankAfter, 10) : Unset,
            pit ? Scaled(fuel.TankAfter / average, 10) : Unset,
            Scaled(stint),
            double.IsFinite(fuel.LastLap) ? new LapBasis(Scaled(lastRemain), Scaled(lastRefuel), Scaled(lastAtEnd), lastTooBig) : null);
        // Conversion to display units comes after scaling, so both forms share the same Unset
        // markers.
        return inUnits ? FuelPlan.ToUnits(in plan, format) : plan;
    }

    /// <summary>
    /// At a use per lap: the laps the fuel lasts, the fuel to add for the finish with the margin in hand, the fuel
    /// at the finish (with the refuel selected in the sim, or in the plan with the refuel added) and whether the
    /// refuel is more than the tank takes now.
    /// </summary>
    private static (double Remain, double Refuel, double AtEnd, bool TooBig) Figures(FuelCalculator fuel, double perLap)
    {
        double level = fuel.Level, tank = fuel.UsableTank;
        // A use per lap that is zero or negative gives NaN instead of a division result. Every
        // figure derived from it then ends up Unset.
        double remain = perLap > 0 ? level / perLap : double.NaN;
        double need = fuel.LapsInRace * (perLap > 0 ? perLap : double.NaN);
        // A negative result means the fuel already covers the race plus the margin. Example: 20
        // laps × 2.5 L + 1 L margin − 30 L = 21 L.
        double refuel = need + fuel.Margin - level;
        // Without a selected refuel in the sim, the plan's own refuel is used, never below zero.
        // In the pit, the tank's known fill is used. Otherwise the selected refuel is capped to
        // the room left, or used as is when the tank size is unknown.
        double added = !fuel.FuelAtEndSelected ? Math.Max(0, refuel)
            : fuel.InPit && double.IsFinite(fuel.TankAfter) ? fuel.TankAfter - level
            : tank > 0 ? Math.Min(fuel.SelectedRefuel, Math.Max(0, tank - level)) : fuel.SelectedRefuel;
        // A NaN refuel compares false, so an unknown use never reports too big.
        return (remain, refuel, level + added - need, refuel > tank - level);
    }

    /// <summary>A value in hundredths (or another scale), rounded; unset when not a number.</summary>
    private static int Scaled(double value, int scale = 100) =>
        double.IsFinite(value) ? (int)Math.Round(value * scale, MidpointRounding.AwayFromZero) : Unset;
}
