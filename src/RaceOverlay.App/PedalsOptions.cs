/*
 * Immutable settings for the pedals panel: which readouts and flashes show, the bar size, a wheel
 * text with its picture size, and a style name.
 */
namespace RaceOverlay.App;

/// <summary>The pedals panel.</summary>
public sealed record PedalsOptions
{
    public const int MinWidth = 6, MaxWidth = 30;
    public const int MinHeight = 40, MaxHeight = 200;
    /// <summary>
    /// These are the bounds for WheelPictureSize, whose default of 125 sits between 100 and 200.
    /// </summary>
    public const int MinWheelPictureSize = 100, MaxWheelPictureSize = 200;
    public const string Classic = "Classic", Rounded = "Rounded";

    public bool Clutch { get; init; } = true;
    public bool Steering { get; init; } = true;
    public int Width { get; init; } = 10;
    public int Height { get; init; } = 64;
    public bool Gear { get; init; } = true;
    public bool Speed { get; init; } = true;
    public bool FlashAbs { get; init; } = true;
    public bool FlashTc { get; init; } = true;
    public string Wheel { get; init; } = "";
    public int WheelPictureSize { get; init; } = 125;
    public string Style { get; init; } = Classic;
}
