using System;
using RaceOverlay.Streaming;

namespace RaceOverlay.Rendering;

/// <summary>
/// A stream's state as the overlay shows it: whether it is live, its audience and
/// how long it has been running.
/// </summary>
internal readonly record struct StreamSummary(
    Platform Platform,
    bool Live,
    bool Known,
    int? Viewers,
    int? Followers,
    int Minutes,
    string? Problem)
{
    public static StreamSummary FromStats(StreamStats stats, DateTime nowUtc)
    {
        // Minutes count only while live with a known start. They are truncated (89.9 becomes 89),
        // and a start after nowUtc clamps to 0.
        int minutes = stats.Live && stats.LiveSinceUtc is DateTime since
            ? Math.Max(0, (int)(nowUtc - since).TotalMinutes)
            : 0;
        // An offline stream with no counts and a problem is the only case treated as unknown.
        bool known = stats.Live || stats.Viewers.HasValue || stats.Followers.HasValue || stats.Problem == null;
        return new StreamSummary(stats.Platform, stats.Live, known, stats.Viewers, stats.Followers, minutes, stats.Problem);
    }
}
