namespace RaceOverlay.App;

// How often the app has opened, when it last asked for support, and whether it should never ask again.
public sealed record SupportPrompt
{
    /// <summary>
    /// A new record has no opens, no last ask, and Never false.
    /// </summary>
    public int Opens { get; init; }
    public DateTime? LastAsked { get; init; }
    public bool Never { get; init; }
}
