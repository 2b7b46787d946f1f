#nullable enable
using System.Text.Json.Serialization;

namespace RaceOverlay.Streaming;

/// <summary>
/// The credentials the streaming features use: the Twitch access and refresh tokens and the
/// YouTube stream key.
/// </summary>
public sealed record Secrets
{
    public string? TwitchAccess { get; init; }

    public string? TwitchRefresh { get; init; }

    public string? YouTubeKey { get; init; }

    /// <summary>Whether we hold a Twitch authorization.</summary>
    [JsonIgnore]
    public bool TwitchSignedIn => !string.IsNullOrEmpty(TwitchRefresh);

    /// <summary>
    /// Records print every property by default; this override keeps the tokens and key out of any
    /// text built from the object.
    /// </summary>
    public override string ToString() => "Secrets";
}
