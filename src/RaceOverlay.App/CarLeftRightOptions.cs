/*
 * Immutable settings for the car left/right indicator. Because it is a record with init-only
 * properties, changes are made by copying it with a with expression.
 */
namespace RaceOverlay.App;

/// <summary>How the car left/right indicator shows.</summary>
public sealed record CarLeftRightOptions
{
    public const string Bars = "Bars", Cars = "Cars";
    public const string Beside = "Beside", Always = "Always";
    /// <summary>
    /// These min/max pairs match the bar properties by name, and the defaults of 12, 128 and 300
    /// each fall inside their pair.
    /// </summary>
    public const int MinWidth = 4, MaxWidth = 40;
    public const int MinLength = 40, MaxLength = 400;
    public const int MinGap = 40, MaxGap = 1200;

    public string Style { get; init; } = Bars;
    public int BarWidth { get; init; } = 12;
    public int BarLength { get; init; } = 128;
    public int BarGap { get; init; } = 300;
    public string Show { get; init; } = Beside;
}
