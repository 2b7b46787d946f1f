using System.Globalization;
using RaceOverlay.Streaming;
using TwitchAuth;

namespace TwitchStreaming;

/// <summary>Turns Twitch chat lines into chat lines and removals on a sink; everything else it is sent is ignored.</summary>
internal static class ChatMessageHandler
{
    public static void Handle(IrcMessage m, IStreamSink sink, DateTime utcNow)
    {
        switch (m.Command)
        {
            case "PRIVMSG":
            case "USERNOTICE":
                // A cheer's bits, or the announcement of a sub, raid or gift, stand out beside the message.
                var highlight = m.Command == "USERNOTICE"
                    ? TextSanitizer.Sanitize(m.Tag("system-msg") ?? "", TextSanitizer.MaxMessageLength)
                    : m.Tag("bits") is { Length: > 0 } bits ? bits + " bits" : "";
                var text = TextSanitizer.Sanitize(m.Trailing ?? "", TextSanitizer.MaxMessageLength);
                // A line without an id is dropped, since a later CLEARMSG names the line to remove
                // by that id. So is a line with neither text nor highlight.
                if (m.Tag("id") is not { Length: > 0 } id || text.Length == 0 && highlight.Length == 0) return;
                var name = m.Tag("display-name") is { Length: > 0 } display ? display : m.Nick ?? "";
                // The name falls back to the prefix nick when display-name is empty. The time
                // falls back to utcNow when tmi-sent-ts is missing or can't be parsed.
                sink.Chat(new ChatLine(Platform.Twitch, id, m.Tag("user-id") ?? "", TextSanitizer.Sanitize(name, TextSanitizer.MaxLabelLength),
                    text, SentAt(m.Tag("tmi-sent-ts")) ?? utcNow, Color(m.Tag("color")), highlight.Length == 0 ? null : highlight));
                break;
            case "CLEARMSG":
                if (m.Tag("target-msg-id") is { Length: > 0 } messageId) sink.Remove(Platform.Twitch, messageId, null);
                break;
            case "CLEARCHAT":
                // with a user: that user's lines (timeout or ban); without: the whole chat was cleared
                sink.Remove(Platform.Twitch, null, m.Tag("target-user-id"));
                break;
        }
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so a sign or any whitespace gives null and the caller
    /// uses its own clock.
    /// </summary>
    private static DateTime? SentAt(string? ms) =>
        long.TryParse(ms, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? DateTimeOffset.FromUnixTimeMilliseconds(value).UtcDateTime
            : null;

    // "#RRGGBB", or empty when the user never chose one
    private static uint? Color(string? hex) =>
        hex is ['#', .. var digits] && uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb) ? rgb : null;
}

/// <summary>The wait before reconnecting: doubling with every attempt up to a minute, the upper half of it at random.</summary>
internal static class BackoffCalculator
{
    public static TimeSpan Delay(int attempt, double random)
    {
        // Examples: attempt 3 gives a ceiling of 8 s and a wait of 4–8 s. From attempt 6 on, the
        // ceiling is 60 s and the wait 30–60 s. random is taken as 0 to 1.
        var ceiling = Math.Min(60d, Math.Pow(2, Math.Min(attempt, 10)));
        return TimeSpan.FromSeconds(ceiling / 2 + random * ceiling / 2);
    }
}
