namespace PedalOverlay;

/// <summary>
/// A widget's default place on its monitor (OverlayLayout.ComputeAnchoredPosition): the edges it keeps to and the
/// margins in DIPs; <see cref="Centre"/> centres it across, moved by <see cref="Shift"/>, and <see cref="Middle"/> down.
/// </summary>
internal readonly record struct WidgetAnchor(bool Right, bool Bottom, int MarginX, int MarginY, bool Middle, bool Centre, int Shift)
{
    /// <summary>Where a widget with no place of its own goes.</summary>
    public static readonly WidgetAnchor RightTop = new(true, false, 24, 24, false, false, 0);

    /// <summary>Centred across, below the top-centre widgets (stream stats, flags); cards stacked above it count up from its margin.</summary>
    public static readonly WidgetAnchor CentreTopOffset = new(false, false, 0, 128, false, true, 0);
}
