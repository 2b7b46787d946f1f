using System.Text.RegularExpressions;

namespace RaceOverlay.Streaming;

internal enum YouTubeKind { Unknown, Handle, Channel, Video }

/// <summary>
/// What the YouTube field on the Streaming page points at: a handle, a channel id or one stream (video).
/// <see cref="StreamHint"/> marks an address that looked like a stream link but held no video id.
/// </summary>
internal readonly record struct YouTubeTarget(YouTubeKind Kind, string Value, bool StreamHint = false)
{
    private static readonly YouTubeTarget None = new(YouTubeKind.Unknown, "");
    /// <summary>
    /// A video id is exactly 11 characters; a channel id is "UC" and 22 more.
    /// </summary>
    private static readonly Regex VideoId = new("^[A-Za-z0-9_-]{11}$", RegexOptions.CultureInvariant);
    private static readonly Regex ChannelId = new("^UC[A-Za-z0-9_-]{22}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A handle is 3 to 30 characters; letters from U+00C0 up are allowed.
    /// </summary>
    private static readonly Regex Handle = new(@"^[A-Za-z0-9._\-\u00C0-\uFFFF]{3,30}$", RegexOptions.CultureInvariant);

    // Accepts @handle, a bare handle, UC… and the channel, @handle, watch?v=, live/ and youtu.be/ links.
    public static YouTubeTarget Parse(string? input)
    {
        var text = (input ?? "").Trim();
        // The 9 skips "youtu.be/": "youtu.be/abc?t=5" gives the segment "abc".
        var at = text.IndexOf("youtu.be/", StringComparison.OrdinalIgnoreCase);
        if (at >= 0) return Video(Segment(text[(at + 9)..]));
        at = text.IndexOf("youtube.com/", StringComparison.OrdinalIgnoreCase);
        // With no youtube.com address a leading @ means a handle, a UC id a channel, and anything
        // else is tried as a handle.
        if (at < 0) return text.StartsWith('@') ? Named(text[1..]) : ChannelId.IsMatch(text) ? new(YouTubeKind.Channel, text) : Named(text);

        var path = text[(at + 12)..];
        if (path.StartsWith('@')) return Named(Segment(path[1..]));
        if (path.StartsWith("channel/", StringComparison.OrdinalIgnoreCase))
            return Segment(path[8..]) is var id && ChannelId.IsMatch(id) ? new(YouTubeKind.Channel, id) : None;
        if (path.StartsWith("live/", StringComparison.OrdinalIgnoreCase)) return Video(Segment(path[5..]));
        if (path.StartsWith("watch", StringComparison.OrdinalIgnoreCase))
        {
            // "v=" is searched anywhere after "watch" and with case; a watch link without it comes
            // back as a stream hint.
            var v = path.IndexOf("v=", StringComparison.Ordinal);
            return Video(v < 0 ? "" : Segment(path[(v + 2)..]));
        }
        return None;
    }

    private static YouTubeTarget Named(string handle) => Handle.IsMatch(handle) ? new(YouTubeKind.Handle, handle) : None;

    private static YouTubeTarget Video(string id) =>
        VideoId.IsMatch(id) ? new(YouTubeKind.Video, id) : new(YouTubeKind.Unknown, "", true);

    // the path segment up to the next '/', '?', '&' or '#'
    private static string Segment(string s) => s.IndexOfAny(['/', '?', '&', '#']) is var end and >= 0 ? s[..end] : s;
}
