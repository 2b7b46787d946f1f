/*
 * Immutable settings for the rev-strip dash; the default of 15 segments lies inside the 8 to 20
 * bounds.
 */
namespace RaceOverlay.App;

/// <summary>The rev-strip dash.</summary>
public sealed record DashOptions
{
    public const int MinSegments = 8, MaxSegments = 20;

    public int Segments { get; init; } = 15;
    public bool Speed { get; init; } = true;
    public bool Rpm { get; init; } = true;
    public bool WhiteBar { get; init; }
}
