/*
 * Computes on-screen rectangles for overlay windows from monitor areas, DPI and anchors.
 * SnapToNeighbours and FindScaleToFit pull a dragged or resized rectangle onto nearby monitor or
 * neighbour edges through Consider, which keeps the smallest offset within a threshold.
 * ComputeAnchoredPosition places a window by its anchor and DPI-scaled margins, while Align and
 * the keep modes choose which edge stays put when the size changes. LayoutOverlay restores a saved
 * position by sizing at the shown display's DPI, placing the window, then resizing at the DPI of
 * the display it lands on and placing it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaceOverlay.Overlay;

namespace PedalOverlay;

/// <summary>Places overlays on the monitors: anchored defaults, snapping to neighbours and re-sizing when a saved position lands on another DPI.</summary>
internal static class OverlayLayout
{
    public const double MinScale = 0.5;
    public const double MaxScale = 2.5;
    public const int SmallSpacing = 12;
    public const int LargeSpacing = 24;

    /// <summary>Moves the rectangle so its edges line up with the nearest bounds or neighbour edge within the threshold.</summary>
    public static ScreenRect SnapToNeighbours(ScreenRect rect, ScreenRect bounds, ReadOnlySpan<ScreenRect> neighbours, int threshold)
    {
        int deltaX = 0;
        int deltaY = 0;
        // Starting one above the threshold means only offsets of at most threshold pixels are
        // taken. Each axis is handled on its own.
        int bestX = threshold + 1;
        int bestY = threshold + 1;

        // Bounds are considered before neighbours, and Consider replaces only on a strictly
        // smaller distance, so ties keep the earlier target.
        Consider(rect.X, bounds.X, ref bestX, ref deltaX);
        Consider(rect.Right, bounds.Right, ref bestX, ref deltaX);
        Consider(rect.Y, bounds.Y, ref bestY, ref deltaY);
        Consider(rect.Bottom, bounds.Bottom, ref bestY, ref deltaY);

        foreach (ScreenRect other in neighbours)
        {
            Consider(rect.X, other.X, ref bestX, ref deltaX);
            Consider(rect.X, other.Right, ref bestX, ref deltaX);
            Consider(rect.Right, other.X, ref bestX, ref deltaX);
            Consider(rect.Right, other.Right, ref bestX, ref deltaX);
            Consider(rect.Y, other.Y, ref bestY, ref deltaY);
            Consider(rect.Y, other.Bottom, ref bestY, ref deltaY);
            Consider(rect.Bottom, other.Y, ref bestY, ref deltaY);
            Consider(rect.Bottom, other.Bottom, ref bestY, ref deltaY);
        }

        // Only the position changes. Example with threshold 10: rect.X 105 and bounds.X 100 give
        // delta −5, then a neighbour's right edge at 103 gives −2, so X becomes 103.
        ScreenRect snapped = rect;
        snapped.X = rect.X + deltaX;
        snapped.Y = rect.Y + deltaY;
        return snapped;
    }

    /// <summary>Projects the cursor onto the resize direction and returns the scale, snapped to a nearby edge when one is in reach.</summary>
    public static double FindScaleToFit(ScreenRect rect, double directionX, double directionY, int cursorX, int cursorY,
        ScreenRect bounds, ReadOnlySpan<ScreenRect> neighbours, int threshold)
    {
        double offsetX = cursorX - rect.X;
        double offsetY = cursorY - rect.Y;
        // Projects the cursor offset onto the direction, the offset from the origin to the moving
        // corner at scale 1. Direction (200, 100) and cursor offset (300, 150) give 75000 / 50000
        // = 1.5.
        double scale = Math.Clamp((offsetX * directionX + offsetY * directionY) / (directionX * directionX + directionY * directionY), MinScale, MaxScale);

        // The origin stays fixed, so only this scaled corner is tested: against the bounds' right
        // and bottom edges and against both edges of each neighbour.
        int edgeX = rect.X + (int)Math.Round(directionX * scale);
        int edgeY = rect.Y + (int)Math.Round(directionY * scale);

        int deltaX = 0;
        int deltaY = 0;
        int bestX = threshold + 1;
        int bestY = threshold + 1;

        Consider(edgeX, bounds.Right, ref bestX, ref deltaX);
        Consider(edgeY, bounds.Bottom, ref bestY, ref deltaY);

        foreach (ScreenRect other in neighbours)
        {
            Consider(edgeX, other.X, ref bestX, ref deltaX);
            Consider(edgeX, other.Right, ref bestX, ref deltaX);
            Consider(edgeY, other.Y, ref bestY, ref deltaY);
            Consider(edgeY, other.Bottom, ref bestY, ref deltaY);
        }

        // The nearer snap wins, and a tie goes to the horizontal one. The scale is then recomputed
        // so that edge lands on the target: with edgeX 4 short of it and directionX 200, 1.5
        // becomes 304 / 200 = 1.52.
        if (bestX <= threshold && bestX <= bestY)
        {
            scale = (edgeX + deltaX - rect.X) / directionX;
        }
        else if (bestY <= threshold)
        {
            scale = (edgeY + deltaY - rect.Y) / directionY;
        }

        // Clamped again because snapping can push the scale past the limits.
        return Math.Clamp(scale, MinScale, MaxScale);
    }

    public static (int, int) GetDefaultPosition(int width, ScreenRect area, uint dpi)
    {
        return ComputeAnchoredPosition(width, 0, area, dpi, WidgetAnchor.RightTop);
    }

    public static (int, int) ComputeAnchoredPosition(int width, int height, ScreenRect area, uint dpi, WidgetAnchor anchor)
    {
        // Margins are in 96-DPI units, so 24 at 144 DPI becomes 36 pixels. The long cast keeps the
        // product in 64-bit arithmetic.
        int marginX = (int)Math.Round(anchor.MarginX * (long)dpi / 96d);
        int marginY = (int)Math.Round(anchor.MarginY * (long)dpi / 96d);

        // The shift applies only when the window is centred horizontally; otherwise a right anchor
        // measures its margin from the right edge.
        int x = anchor.Centre
            ? area.X + (area.Width - width) / 2 + (int)Math.Round(anchor.Shift * (long)dpi / 96d)
            : anchor.Right ? area.Right - marginX - width : area.X + marginX;
        int y = anchor.Middle
            ? area.Y + (area.Height - height) / 2
            : anchor.Bottom ? area.Bottom - marginY - height : area.Y + marginY;

        return (x, y);
    }

    public static (int, int) ResolveKeepPosition(ScreenRect previous, int width, int height, WidgetAnchor anchor, ScreenRect bounds)
    {
        // Passes the auto label for both axes with followAnchor set, so the keep modes come from
        // the anchor unless that label equals an explicit one.
        return ClampToBounds(previous, width, height, GetKeepModes(Localization.Labels.KeepAuto(), Localization.Labels.KeepAuto(), anchor, true), bounds);
    }

    public static (int, int) ClampToBounds(ScreenRect previous, int width, int height, (Keep, Keep) keep, ScreenRect bounds)
    {
        int x = Align(previous.X, previous.Width, width, keep.Item1);
        int y = Align(previous.Y, previous.Height, height, keep.Item2);
        // If the size exceeds the bounds, Math.Max wins and the rectangle is pinned to the left or
        // top edge.
        return (Math.Max(bounds.X, Math.Min(x, bounds.Right - width)), Math.Max(bounds.Y, Math.Min(y, bounds.Bottom - height)));
    }

    public static (Keep, Keep) GetKeepModes(string horizontal, string vertical, WidgetAnchor anchor, bool followAnchor)
    {
        // An explicit right or left label wins. Without one, followAnchor false keeps the start
        // edge; otherwise a centred anchor keeps the centre and a right anchor the end.
        Keep keepX = horizontal == Localization.Labels.KeepRight() ? Keep.End
            : horizontal == Localization.Labels.KeepLeft() || !followAnchor ? Keep.Start
            : anchor.Centre ? Keep.Centre
            : anchor.Right ? Keep.End
            : Keep.Start;
        // Vertically only Bottom maps to End; every other anchor, Middle included, keeps the top
        // edge.
        Keep keepY = vertical == Localization.Labels.KeepBottom() ? Keep.End
            : vertical == Localization.Labels.KeepTop() || !followAnchor ? Keep.Start
            : anchor.Bottom ? Keep.End
            : Keep.Start;
        return (keepX, keepY);
    }

    private static int Align(int start, int extent, int size, Keep keep)
    {
        // Example with start 100, extent 200 and new size 300: Centre gives 100 + (−100) / 2 = 50,
        // and End gives 0.
        return keep switch
        {
            Keep.Centre => start + (extent - size) / 2,
            Keep.End => start + extent - size,
            _ => start,
        };
    }

    /// <summary>Keeps a saved position on the monitor it overlaps most, or falls back to the anchored default.</summary>
    public static (int, int) FindBestMonitorPosition(int? x, int? y, int width, int height, IReadOnlyList<ScreenRect> monitors,
        ScreenRect fallbackArea, uint dpi, WidgetAnchor? anchor = null)
    {
        if (x is int left && y is int top)
        {
            ScreenRect rect = new ScreenRect(left, top, width, height);
            ScreenRect? best = null;
            long bestArea = 0L;
            // Strict > means a monitor with no overlap is never chosen, and ties keep the earlier
            // monitor.
            foreach (ScreenRect monitor in monitors)
            {
                long area = rect.IntersectionArea(monitor);
                if (area > bestArea)
                {
                    bestArea = area;
                    best = monitor;
                }
            }

            if (best is ScreenRect target)
            {
                // Clamps the rectangle into the chosen monitor, pinning it to the left or top edge
                // when it is larger.
                return (Math.Max(target.X, Math.Min(left, target.Right - width)), Math.Max(target.Y, Math.Min(top, target.Bottom - height)));
            }
        }

        return ComputeAnchoredPosition(width, height, fallbackArea, dpi, anchor ?? WidgetAnchor.RightTop);
    }

    /// <summary>Works out an overlay's rectangle and DPI; the flags tell whether the shown display's DPI was used and whether the saved spot lay off every display.</summary>
    public static (ScreenRect, uint, bool, bool) LayoutOverlay(int? x, int? y, Func<uint, (int, int)> sizeAt,
        IReadOnlyList<MonitorInfo> displays, MonitorInfo shown, WidgetAnchor anchor, int? savedWidth = null, int? savedHeight = null,
        (Keep, Keep) keep = default)
    {
        ScreenRect[] areas = displays.Select(display => display.Area).ToArray();
        (int width, int height) = sizeAt(shown.Dpi);

        // Without a saved position the overlay is anchored on the shown display. Otherwise Align
        // first moves the saved corner so the kept edge stays put under the new size.
        if (x is not int savedX || y is not int savedY)
        {
            (int anchoredX, int anchoredY) = ComputeAnchoredPosition(width, height, shown.Area, shown.Dpi, anchor);
            return (new ScreenRect(anchoredX, anchoredY, width, height), shown.Dpi, true, false);
        }

        (int left, int top) = FindBestMonitorPosition(
            Align(savedX, savedWidth ?? width, width, keep.Item1),
            Align(savedY, savedHeight ?? height, height, keep.Item2),
            width, height, areas, shown.Area, shown.Dpi, anchor);

        // The off-display test uses the saved rectangle at its saved size, not the aligned and
        // clamped one.
        ScreenRect saved = new ScreenRect(savedX, savedY, savedWidth ?? width, savedHeight ?? height);
        if (!areas.Any(area => area.IntersectionArea(saved) > 0L))
        {
            return (new ScreenRect(left, top, width, height), shown.Dpi, true, true);
        }

        (int defaultX, int defaultY) = ComputeAnchoredPosition(width, height, shown.Area, shown.Dpi, anchor);
        // Landing exactly on the anchored default keeps the shown display's DPI and size.
        if (left == defaultX && top == defaultY)
        {
            return (new ScreenRect(left, top, width, height), shown.Dpi, true, false);
        }

        // The size is recomputed at the DPI of the display FindClosestWindow picks. The rectangle
        // is then aligned from its previous size and placed again, so the kept edge survives the
        // DPI change.
        uint dpi = WindowPlacement.FindClosestWindow(new ScreenRect(left, top, width, height), displays).Dpi;
        int previousWidth = width;
        int previousHeight = height;
        (width, height) = sizeAt(dpi);

        (left, top) = FindBestMonitorPosition(
            Align(left, previousWidth, width, keep.Item1),
            Align(top, previousHeight, height, keep.Item2),
            width, height, areas, shown.Area, shown.Dpi, anchor);

        return (new ScreenRect(left, top, width, height), dpi, false, false);
    }

    private static void Consider(int value, int target, ref int bestDistance, ref int delta)
    {
        // Callers seed bestDistance with threshold + 1. Delta keeps its sign, so adding it moves
        // value onto target.
        int difference = target - value;
        if (Math.Abs(difference) < bestDistance)
        {
            bestDistance = Math.Abs(difference);
            delta = difference;
        }
    }
}
