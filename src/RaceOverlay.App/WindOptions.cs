namespace RaceOverlay.App;

/// Display options for the Wind widget.
public sealed record WindOptions
{
    /// Shows the wind needle's description line.
    public bool Description { get; init; } = true;

    /// Shows the heading readout.
    public bool Heading { get; init; } = true;

    /// Orients the needle north-up.
    public bool NorthUp { get; init; }
}
