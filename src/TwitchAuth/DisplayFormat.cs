using RaceOverlay.Race;

namespace TwitchAuth;

/// <summary>How an iRating is written: shortened to one decimal of thousands, to two, or whole.</summary>
internal enum IRatingStyle { Short, Long, Full }

/// <summary>The user's number formats: decimals of safety ratings, lap times, gaps and fuel, the units,
/// whole-degree temperatures and full driver names.</summary>
internal readonly record struct DisplayFormat(IRatingStyle IRating, int SrDigits, int LapDigits, int GapDigits, int FuelDigits,
    UnitSystem Units, bool WholeTemps, bool FullNames);

/// <summary>Conversions from the sim's metric values into the chosen units.</summary>
internal static class Units
{
    /// <summary>A temperature from degrees Celsius.</summary>
    public static double Temperature(double celsius, UnitSystem units) => units == UnitSystem.Imperial ? celsius * 9 / 5 + 32 : celsius;

    /// <summary>A speed from km/h.</summary>
    public static double Speed(double kmh, UnitSystem units) => units == UnitSystem.Imperial ? kmh / 1.609344 : kmh;

    /// <summary>A fuel volume from litres: US gallons in imperial units.</summary>
    public static double Fuel(double litres, UnitSystem units) => units == UnitSystem.Imperial ? litres / 3.785411784 : litres;

    /// <summary>The speed unit.</summary>
    public static string SpeedUnit(UnitSystem units) => units == UnitSystem.Imperial ? "mph" : "km/h";
}
