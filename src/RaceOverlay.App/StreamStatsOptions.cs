/*
 * Immutable stream stats overlay settings with platform and per-field visibility flags, all
 * defaulting to on.
 */
namespace RaceOverlay.App;

public sealed record StreamStatsOptions
{
    public const int MinWidth = 200;
    public const int MaxWidth = 800;

    /// <summary>
    /// Has no initializer, so it defaults to 0, which is below MinWidth.
    /// </summary>
    public int Width { get; init; }

    public bool Twitch { get; init; } = true;

    public bool YouTube { get; init; } = true;

    public bool Logo { get; init; } = true;

    public bool LiveTime { get; init; } = true;

    public bool Viewers { get; init; } = true;

    public bool Followers { get; init; } = true;

    public bool Problems { get; init; } = true;
}
