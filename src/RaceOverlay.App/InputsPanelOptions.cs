/*
 * Immutable settings for the inputs panel: a layout name, a history count, which channels show,
 * and the panel and bar sizes.
 */
namespace RaceOverlay.App;

/// <summary>The inputs panel.</summary>
public sealed record InputsPanelOptions
{
    public const string Strip = "Strip", Stack = "Stack";
    public const int MinBarLength = 40, MaxBarLength = 300;

    public string Layout { get; init; } = Strip;
    public int History { get; init; } = 10;
    public bool Clutch { get; init; }
    public bool Steering { get; init; } = true;
    public bool SteeringLine { get; init; } = true;
    public bool Gear { get; init; } = true;
    public bool Speed { get; init; } = true;
    public bool Abs { get; init; } = true;
    public bool Tc { get; init; } = true;
    /// <summary>
    /// This default is tied to MaxBarLength, so changing that bound also changes the default width,
    /// which is 300 now.
    /// </summary>
    public int Width { get; init; } = MaxBarLength;
    public int Height { get; init; } = 90;
    public int BarWidth { get; init; } = 10;
    public int BarLength { get; init; } = 130;
}
