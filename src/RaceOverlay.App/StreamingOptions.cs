/*
 * Immutable Twitch and YouTube channel names, empty by default, alongside a declared 200-character
 * limit.
 */
namespace RaceOverlay.App;

public sealed record StreamingOptions
{
    public const int MaxLength = 200;

    public string TwitchChannel { get; init; } = "";

    public string YouTubeChannel { get; init; } = "";
}
