namespace PedalOverlay;

/// <summary>Where widgets go among the monitors.</summary>
internal static partial class WindowPlacement
{
    /// <summary>The monitor a rectangle overlaps most; off every monitor, the one whose centre is nearest.</summary>
    public static MonitorInfo FindClosestWindow(ScreenRect rect, IReadOnlyList<MonitorInfo> displays)
    {
        MonitorInfo best = displays[0];
        long bestArea = -1, bestDistance = long.MaxValue;
        foreach (MonitorInfo display in displays)
        {
            long area = rect.IntersectionArea(display.Area);
            long dx = rect.X + rect.Width / 2 - (display.Area.X + display.Area.Width / 2L);
            long dy = rect.Y + rect.Height / 2 - (display.Area.Y + display.Area.Height / 2L);
            long distance = dx * dx + dy * dy;
            if (area > bestArea || area == bestArea && area == 0 && distance < bestDistance)
                (best, bestArea, bestDistance) = (display, area, distance);
        }
        return best;
    }
}
