namespace RaceOverlay.Streaming;

// What the chat and stream-stats widgets show, as the Twitch and YouTube sources hand it over.

public enum Platform { Twitch, YouTube }

/// <summary>One chat message. A class, not a value: the chat renderer keys its cached layouts on the instance.</summary>
public sealed record ChatLine(Platform Platform, string Id, string AuthorId, string Author, string Text, DateTime Time, uint? Color, string? Highlight);

/// <summary>A channel's state for the stream-stats widget; <paramref name="Problem"/> is the line shown when something is wrong.</summary>
public sealed record StreamStats(Platform Platform, bool Live, int? Viewers, int? Followers, DateTime? LiveSinceUtc, string? Problem);

/// <summary>Where a source delivers: new lines, removed ones (by message, every line of an author, or with neither
/// all of the platform's lines: a cleared chat) and its stats.</summary>
public interface IStreamSink
{
    void Chat(ChatLine line);

    /// <summary>
    /// Both ids null removes every line of the platform.
    /// </summary>
    void Remove(Platform platform, string? messageId, string? authorId);

    /// <summary>
    /// A later report for the same platform replaces the earlier one in the hub.
    /// </summary>
    void Stats(StreamStats stats);
}

/// <summary>A channel watched until the token is cancelled.</summary>
public interface IStreamSource
{
    /// <summary>
    /// It picks the source's stats slot in the hub and names it in the log.
    /// </summary>
    Platform Platform { get; }

    /// <summary>
    /// Returning without cancellation ends the source for good; throwing has StreamManager start it
    /// again after a minute.
    /// </summary>
    Task RunAsync(IStreamSink sink, CancellationToken ct);
}
