/*
 * Immutable paint settings: an enable flag, three asset-kind switches that default to on, and a
 * 30-day deletion age.
 */
namespace RaceOverlay.App;

public sealed record PaintOptions
{
    public bool Enabled { get; init; } = true;

    public bool HelmetsAndSuits { get; init; } = true;

    public bool SpecMaps { get; init; } = true;

    public bool NumberDecals { get; init; } = true;

    public int DeleteAfterDays { get; init; } = 30;
}
