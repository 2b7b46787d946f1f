/*
 * Immutable settings records for the overlay, where each property starts at a default that stays
 * in place when a loaded JSON file omits that key. Several records also publish constants for
 * defaults, allowed ranges and named choices, but these records do no clamping themselves. Pedal
 * colours pass through Look.Colour paired with their matching default, and ABS blink names map to
 * a rate in hertz.
 */
using System.Text.Json.Serialization;

namespace RaceOverlay.App;

public sealed record PedalColorOptions
{
    public const string ThrottleDefault = "#4ADE80";
    public const string BrakeDefault = "#FF6B6B";
    public const string ClutchDefault = "#62A8FF";
    public const string AbsDefault = "#F59E0B";

    public string Throttle { get; init; } = ThrottleDefault;
    public string Brake { get; init; } = BrakeDefault;
    public string Clutch { get; init; } = ClutchDefault;
    public string Abs { get; init; } = AbsDefault;
    public string Tc { get; init; } = "";

    /// <summary>
    /// Builds a new copy in which each colour goes through Look.Colour with its own default. Tc
    /// pairs with an empty string, the same as its initial value.
    /// </summary>
    public PedalColorOptions Normalized() => new()
    {
        Throttle = Look.Colour(Throttle, ThrottleDefault), Brake = Look.Colour(Brake, BrakeDefault),
        Clutch = Look.Colour(Clutch, ClutchDefault), Abs = Look.Colour(Abs, AbsDefault), Tc = Look.Colour(Tc, "")
    };
}

public sealed record AbsOptions
{
    public const string Steady = "Steady", Slow = "Slow", Normal = "Normal", Fast = "Fast";
    public const string DefaultColor = "#F59E0B";
    public string Color { get; init; } = DefaultColor;
    public string Blink { get; init; } = Normal;

    /// <summary>
    /// Any other value, including Normal, null or a misspelling, falls to 4. For example, Slow
    /// gives 2, while "fast" in lower case also gives 4 because string patterns match
    /// case-sensitively.
    /// </summary>
    public static double Hz(string blink) => blink switch { Steady => 0, Slow => 2, Fast => 8, _ => 4 };
}

public sealed record FlagPanelOptions
{
    public const int MaxGreen = 10;
    public bool Caption { get; init; } = true;
    public bool Blink { get; init; } = true;
    public int GreenSeconds { get; init; } = 5;
}

public sealed record TrafficOptions
{
    /// <summary>
    /// The default Window of 3 lies inside the published range of 1 to 5.
    /// </summary>
    public const double MinWindow = 1, MaxWindow = 5;
    public bool Behind { get; init; } = true;
    public bool Ahead { get; init; } = true;
    public double Window { get; init; } = 3;
}

public sealed record PitExitOptions
{
    public const string Always = "Always", PitWindow = "PitWindow";
    public const double MinClear = 0.5, MaxClear = 5;
    public const int MinLength = 200, MaxLength = 600, DefaultLength = 300;
    /// <summary>
    /// Show is expected to hold one of the two named constants, but any other string is stored as
    /// given.
    /// </summary>
    public string Show { get; init; } = Always;
    public double Clear { get; init; } = 2;
    public int Length { get; init; } = DefaultLength;
}

public sealed record InputGraphOptions
{
    public const int MinWidth = 160, MaxWidth = 600, MinHeight = 50, MaxHeight = 240;
    public int History { get; init; } = 10;
    public bool Clutch { get; init; } = false;
    public bool Steering { get; init; } = true;
    public bool Abs { get; init; } = true;
    public bool Tc { get; init; } = true;
    public bool ShowReference { get; init; } = false;
    /// <summary>
    /// Reads and writes the JSON key compareTo. A null value is left out on save, so a file without
    /// that key is written back without it.
    /// </summary>
    [JsonPropertyName("compareTo"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OldCompareTo { get; init; }
    public int Width { get; init; } = 280;
    public int Height { get; init; } = 90;
}

public sealed record ReferenceGraphOptions
{
    public int History { get; init; } = 10;
    public bool Steering { get; init; } = true;
    public bool Speed { get; init; } = true;
    public int Width { get; init; } = 280;
    public int Height { get; init; } = 90;
}
