namespace PedalOverlay;

/// <summary>A rectangle on the desktop in physical pixels: a monitor's area or a widget's window.</summary>
internal record struct ScreenRect(int X, int Y, int Width, int Height)
{
    public readonly int Right => X + Width;

    public readonly int Bottom => Y + Height;

    /// <summary>The overlap in square pixels; 0 when the two don't touch (placement keeps a widget on the monitor it overlaps most).</summary>
    public readonly long IntersectionArea(ScreenRect other) =>
        (long)Math.Max(0, Math.Min(Right, other.Right) - Math.Max(X, other.X))
        * Math.Max(0, Math.Min(Bottom, other.Bottom) - Math.Max(Y, other.Y));
}
