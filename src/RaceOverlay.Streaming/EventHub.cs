namespace RaceOverlay.Streaming;

/// <summary>
/// Where the streams meet the overlay: the sources deliver here from their own threads, the chat and stream-stats
/// widgets read it every frame. Each change puts a new array in place, so a widget sees a change by reference
/// and never reads a half-made one.
/// </summary>
internal sealed class EventHub : IStreamSink
{
    // more than the tallest chat widget holds
    public const int MaxLines = 50;

    private readonly object gate = new();
    /// <summary>
    /// Always replaced and never changed in place, so a reader holding the old array keeps a whole
    /// snapshot.
    /// </summary>
    private ChatLine[] lines = [];
    /// <summary>
    /// One slot per Platform value, indexed by its number; a new platform needs a bigger array here
    /// and in Reset.
    /// </summary>
    private StreamStats?[] stats = new StreamStats?[2];

    /// <summary>The latest chat lines of every platform, oldest first.</summary>
    public ChatLine[] Lines => Volatile.Read(ref lines);

    /// <summary>Each platform's last stats, indexed by <see cref="Platform"/>; null for one not running.</summary>
    public StreamStats?[] Stats => Volatile.Read(ref stats);

    public void Chat(ChatLine line)
    {
        // Once full, the oldest line drops as the new one comes in, so there are never more than
        // MaxLines.
        lock (gate) Volatile.Write(ref lines, lines.Length < MaxLines ? [.. lines, line] : [.. lines.AsSpan(1), line]);
    }

    public void Remove(Platform platform, string? messageId, string? authorId)
    {
        lock (gate)
        {
            // Lines of other platforms stay. On this platform a line goes when it matches every id
            // given, a null id matching any, so with both null the whole platform clears.
            var kept = Array.FindAll(lines, l => l.Platform != platform || messageId != null && l.Id != messageId || authorId != null && l.AuthorId != authorId);
            // When nothing matched, the array is left as it was and widgets see no change.
            if (kept.Length != lines.Length) Volatile.Write(ref lines, kept);
        }
    }

    // explicit, so the widgets' snapshot can be the property Stats
    void IStreamSink.Stats(StreamStats s)
    {
        lock (gate)
        {
            // Copied rather than written in place, so a widget reading the old array never sees
            // the new entry appear mid-frame.
            var next = (StreamStats?[])stats.Clone();
            next[(int)s.Platform] = s;
            Volatile.Write(ref stats, next);
        }
    }

    /// <summary>Forgets the stats when the sources are rebuilt: a platform no longer watched drops its row.</summary>
    public void Reset()
    {
        lock (gate) Volatile.Write(ref stats, new StreamStats?[2]);
    }
}
